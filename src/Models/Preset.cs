/*
 * Models a preset as name, category, description, GPU cost and a JSON object of effect groups.
 * PresetStore loads presets from a folder beside the executable and from a user folder. Saving,
 * deleting and importing write or remove one JSON file named after the preset and then reload the
 * whole list, so the store returns fresh instances.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RobloShaders.Models;

/// <summary>
/// A preset is simply the "effects" JSON object of the capture core's preset format:
/// { "effect": { "param": value }, ... }.
/// </summary>
public sealed class Preset
{
    public string Name { get; set; } = "Untitled";
    public string Category { get; set; } = "Custom";
    public string Description { get; set; } = "";
    public int GpuCost { get; set; } = 1;
    public JsonObject Effects { get; set; } = new();

    public bool IsBuiltIn { get; set; }

    /// <summary>
    /// A missing group or enabled key counts as on: with Effects {"bloom":{"intensity":0.5}},
    /// Enabled("bloom") is true and Get("bloom","threshold",0.7f) returns 0.7.
    /// </summary>
    public bool Enabled(string group) => Effects[group]?["enabled"]?.GetValue<bool>() ?? true;

    public float Get(string group, string p, float def = 0f) => Effects[group]?[p]?.GetValue<float>() ?? def;

    /// <summary>
    /// The group object is created on the first write, so Set on an empty preset builds
    /// {"bloom":{"intensity":v}}.
    /// </summary>
    public void Set(string group, string p, float v)
        => (Effects[group] ??= new JsonObject())[p] = v;

    public void SetEnabled(string group, bool on)
        => (Effects[group] ??= new JsonObject())["enabled"] = on;

    /// <summary>Copies one group's parameters from another preset.</summary>
    public void ResetGroup(string group, Preset defaults)
    {
        // A JSON node can have only one parent, hence the clone; if defaults lacks the group, the
        // key is set to null, which Get and Enabled treat as missing.
        Effects[group] = defaults.Effects[group]?.DeepClone();
    }

    /// <summary>
    /// The JSON round trip makes a deep copy, and because IsBuiltIn is not serialized the copy is
    /// never built-in.
    /// </summary>
    public Preset Clone() => FromJson(ToJson());

    public string ToJson()
    {
        // Effects is cloned so it never gets obj as a parent, which would make the next ToJson
        // call throw.
        var obj = new JsonObject
        {
            ["version"] = 1,
            ["name"] = Name,
            ["category"] = Category,
            ["description"] = Description,
            ["gpuCost"] = GpuCost,
            ["effects"] = Effects.DeepClone()
        };
        return obj.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }

    public static Preset FromJson(string json)
    {
        // Non-object JSON or a wrongly typed property throws here, and Reload skips such files.
        var node = JsonNode.Parse(json)!.AsObject();
        return new Preset
        {
            Name = node["name"]?.GetValue<string>() ?? "Imported",
            Category = node["category"]?.GetValue<string>() ?? "Custom",
            Description = node["description"]?.GetValue<string>() ?? "",
            GpuCost = node["gpuCost"]?.GetValue<int>() ?? 1,
            Effects = node["effects"]?.DeepClone() as JsonObject ?? new JsonObject()
        };
    }
}

public sealed class PresetStore
{
    public static readonly string UserDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RobloShaders", "presets");

    static readonly string BuiltInDir = Path.Combine(AppContext.BaseDirectory, "presets");

    public List<Preset> All { get; } = new();

    public PresetStore()
    {
        // Creating the user folder lets Reload list it unchecked, while the built-in folder may be
        // absent and is tested first.
        Directory.CreateDirectory(UserDir);
        Reload();
    }

    public void Reload()
    {
        All.Clear();
        // Built-ins come before user presets, each in path order, so a user file sharing a
        // built-in's name adds a second entry.
        if (Directory.Exists(BuiltInDir))
            foreach (var f in Directory.GetFiles(BuiltInDir, "*.json").OrderBy(x => x))
                TryLoad(f, builtIn: true);
        foreach (var f in Directory.GetFiles(UserDir, "*.json").OrderBy(x => x))
            TryLoad(f, builtIn: false);

        void TryLoad(string f, bool builtIn)
        {
            try { var p = Preset.FromJson(File.ReadAllText(f)); p.IsBuiltIn = builtIn; All.Add(p); }
            catch { /* skip malformed preset files rather than failing the whole load */ }
        }
    }

    static string FileFor(string name)
    {
        // Invalid file name characters become underscores, so "A/B" is stored as A_B.json while
        // Name keeps the slash.
        var safe = new string(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
        return Path.Combine(UserDir, safe + ".json");
    }

    /// <summary>Saves to the user store. Returns the stored instance (which has IsBuiltIn=false) so callers don't hold a duplicate reference.</summary>
    public Preset Save(Preset p)
    {
        p.IsBuiltIn = false;
        File.WriteAllText(FileFor(p.Name), p.ToJson());
        Reload();
        // The lookup matches the Name inside the file, so it finds the entry just written, and p
        // itself is not in All.
        return All.First(x => x.Name == p.Name && !x.IsBuiltIn);
    }

    public Preset Duplicate(Preset src, string newName)
    {
        var p = src.Clone();
        p.Name = newName;
        p.Category = "Custom";
        return Save(p);
    }

    public void Delete(Preset p)
    {
        if (!p.IsBuiltIn) { File.Delete(FileFor(p.Name)); Reload(); }
    }

    /// <summary>Built-ins can't be renamed in place; rename of a user preset saves a copy with the new name and deletes the old file.</summary>
    public Preset Rename(Preset p, string newName)
    {
        // A built-in stays and gets a Custom copy, while a user preset keeps its category.
        if (p.IsBuiltIn) return Duplicate(p, newName);
        Delete(p);
        p.Name = newName;
        return Save(p);
    }

    public void Export(Preset p, string path) => File.WriteAllText(path, p.ToJson());

    public Preset Import(string path)
    {
        var p = Preset.FromJson(File.ReadAllText(path));
        p.Category = "Custom";
        return Save(p);
    }

    /// <summary>Deletes user-store files that share a built-in preset's name, leaving the built-in versions.</summary>
    public void RestoreDefaults()
    {
        // Only user files whose sanitized name matches a built-in's are removed, and other user
        // presets stay.
        foreach (var b in All.Where(x => x.IsBuiltIn).ToList())
        {
            var f = FileFor(b.Name);
            if (File.Exists(f)) File.Delete(f);
        }
        Reload();
    }
}
