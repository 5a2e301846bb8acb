/*
 * Keeps a list of saved game places, each identified by a numeric place id, stored as library.json
 * under application data. TryParsePlaceId turns typed digits or a pasted page address into that
 * id, Add relies on it, and Add and Remove each write the whole list back through Save.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace RobloShaders.Models;

public sealed class GameEntry
{
    public string Name { get; set; } = "";          // display name (optional, defaults to Place {id})
    public long PlaceId { get; set; }
    public string Notes { get; set; } = "";
    public bool Favorite { get; set; }
    public DateTime Added { get; set; } = DateTime.UtcNow;
    public DateTime? LastPlayed { get; set; }

    public string Url => $"https://www.roblox.com/games/{PlaceId}";
}

public sealed class GameLibrary
{
    static readonly string PathJson = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RobloShaders", "library.json");

    /// <summary>
    /// An optional locale segment of two letters, or two letters, a hyphen and two more such as
    /// pt-br, may precede games; group 1 captures the digits.
    /// </summary>
    static readonly Regex Games = new(@"roblox\.com/(?:[a-z]{2}(?:-[a-z]{2})?/)?games/(\d+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    static readonly Regex PlaceQuery = new(@"[?&]placeId=(\d+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public List<GameEntry> Items { get; private set; } = new();

    /// <summary>Accepts a raw place id (1..15 digits) or any Roblox place URL.</summary>
    public static bool TryParsePlaceId(string? input, out long id)
    {
        id = 0;
        if (string.IsNullOrWhiteSpace(input)) return false;
        input = input.Trim();
        // Fifteen digits always fit in a long, so this parse cannot overflow; only 0 is rejected
        // here.
        if (Regex.IsMatch(input, @"^\d{1,15}$"))
            return long.TryParse(input, out id) && id > 0;
        var m = Games.Match(input);
        m = m.Success ? m : PlaceQuery.Match(input);
        // URL digits are unbounded, so an id too long for a long fails TryParse and returns false.
        return m.Success && long.TryParse(m.Groups[1].Value, out id) && id > 0;
    }

    public static GameLibrary Load()
    {
        var lib = new GameLibrary();
        try
        {
            if (File.Exists(PathJson))
                lib.Items = JsonSerializer.Deserialize<List<GameEntry>>(File.ReadAllText(PathJson)) ?? new List<GameEntry>();
        }
        catch
        {
            // quarantine a corrupt library instead of crashing
            try { File.Move(PathJson, PathJson + ".bad", overwrite: true); } catch { }
            // A read or parse failure renames the file to .bad, replacing any earlier .bad, so the
            // next Save starts fresh instead of overwriting the damaged data.
            lib.Items = new List<GameEntry>();
        }
        return lib;
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(PathJson)!);
        var tmp = PathJson + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(Items, new JsonSerializerOptions { WriteIndented = true }));
        // Writing a temporary file first means library.json is replaced only after the new content
        // is completely written.
        File.Move(tmp, PathJson, overwrite: true);
    }

    /// <summary>Add or update by place id. Returns the entry, or null if the input is not a valid place id.</summary>
    public GameEntry? Add(string input, string? name = null)
    {
        if (!TryParsePlaceId(input, out long id)) return null;
        // An existing entry with the same id is returned unchanged and the name argument is
        // ignored; the list is saved either way.
        var e = Items.FirstOrDefault(x => x.PlaceId == id);
        if (e == null) { e = new GameEntry { PlaceId = id, Name = string.IsNullOrWhiteSpace(name) ? $"Place {id}" : name.Trim() }; Items.Add(e); }
        Save();
        return e;
    }

    public void Remove(GameEntry e) { Items.Remove(e); Save(); }
}
