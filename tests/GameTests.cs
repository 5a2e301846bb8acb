/*
 * Test the game library and Roblox launcher against throwaway folders: each test calls
 * TestData.Fresh for an empty app directory, library tests reload from disk to check what
 * persisted, and launcher tests fake installs with empty executables whose write times they set.
 */
using RobloShaders.Engine;
using RobloShaders.Models;
using Xunit;

namespace RobloShaders.Tests;

public class GameLibraryTests
{
    [Theory]
    [InlineData("920587237", 920587237L)]
    [InlineData("  https://www.roblox.com/games/606849621/Some-Game  ", 606849621L)]
    [InlineData("https://www.roblox.com/en-us/games/286090429/Other-Game", 286090429L)]
    [InlineData("roblox://experiences/start?placeId=1818", 1818L)]
    [InlineData("0", 0L)]
    [InlineData("", 0L)]
    [InlineData("1234567890123456", 0L)]
    [InlineData("https://www.roblox.com/home", 0L)]
    public void TryParsePlaceId_TakesIdsAndLinks(string input, long expected)
    {
        // Parsing succeeds exactly when a nonzero id is expected, so "0", empty text, a 16-digit
        // number and a link without a games segment all fail, leaving id at 0.
        Assert.Equal(expected != 0, GameLibrary.TryParsePlaceId(input, out long id));
        Assert.Equal(expected, id);
    }

    [Fact]
    public void Add_NamesNewEntries_KeepsExisting_AndRefusesNonsense()
    {
        TestData.Fresh();
        var lib = GameLibrary.Load();
        var named = lib.Add("https://www.roblox.com/games/42/x", "  Obby ");
        Assert.Equal("Obby", named!.Name);
        Assert.Equal("Place 7", lib.Add("7")!.Name);
        // Re-adding a known id returns that same entry and keeps its name.
        Assert.Same(named, lib.Add("42", "Other name"));
        Assert.Equal("Obby", named.Name);
        Assert.Null(lib.Add("not a game"));
        Assert.Equal(2, lib.Items.Count);

        lib.Remove(named);
        // A fresh Load sees only place 7 though Save was never called, so adds and removals reach
        // the file themselves.
        Assert.Equal(new long[] { 7 }, GameLibrary.Load().Items.Select(e => e.PlaceId));
    }

    [Fact]
    public void SaveThenLoad_RoundTrips()
    {
        TestData.Fresh();
        var lib = GameLibrary.Load();
        var e = lib.Add("99", "Tower")!;
        e.Favorite = true; e.Notes = "night server"; e.LastPlayed = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);
        lib.Save();
        var back = Assert.Single(GameLibrary.Load().Items);
        Assert.Equal(("Tower", 99L, true, "night server", e.LastPlayed), (back.Name, back.PlaceId, back.Favorite, back.Notes, back.LastPlayed));
    }

    [Fact]
    public void Load_OfACorruptFile_MovesItAside()
    {
        TestData.Fresh();
        var file = Path.Combine(TestData.AppDir, "library.json");
        // Bad JSON loads as an empty library and the file is renamed with a .bad suffix, its text
        // unchanged.
        File.WriteAllText(file, "{ broken");
        Assert.Empty(GameLibrary.Load().Items);
        Assert.False(File.Exists(file));
        Assert.Equal("{ broken", File.ReadAllText(file + ".bad"));
    }
}

public class LauncherTests
{
    static string Versions => Path.Combine(TestData.Root, "data", "Roblox", "Versions");

    [Fact]
    public void LaunchExperience_RefusesBadIds_AndReportsMissingRoblox()
    {
        TestData.Fresh();
        Assert.Equal("Invalid place id.", RobloxLauncher.LaunchExperience(0));
        Assert.Contains("not installed", RobloxLauncher.LaunchExperience(920587237));
        Assert.Contains("not installed", RobloxLauncher.LaunchPlayer());
        Assert.Contains("not installed", RobloxLauncher.LaunchStudio());
    }

    [Fact]
    public void Paths_PickTheNewestVersionFolder()
    {
        TestData.Fresh();
        string Exe(string version, string exe, int daysAgo)
        {
            var f = Path.Combine(Versions, version, exe);
            Directory.CreateDirectory(Path.GetDirectoryName(f)!);
            File.WriteAllText(f, "");
            File.SetLastWriteTimeUtc(f, DateTime.UtcNow.AddDays(-daysAgo));
            return f;
        }
        // Names sort differently from ages and creation is out of order, so only write time can
        // single out version-new.
        Exe("version-old", "RobloxPlayerBeta.exe", 10);
        var newest = Exe("version-new", "RobloxPlayerBeta.exe", 1);
        Exe("version-mid", "RobloxPlayerBeta.exe", 5);
        // No Studio executable exists yet; StudioPath is resolved on each read, since the last
        // assertion finds a file made afterwards.
        Assert.Null(RobloxLauncher.StudioPath);
        Assert.Equal(newest, RobloxLauncher.PlayerPath);
        Assert.True(RobloxLauncher.PlayerInstalled);
        // Studio resolves to version-mid though the newest player is in version-new, so each
        // executable is searched for separately.
        Assert.Equal(Exe("version-mid", "RobloxStudioBeta.exe", 5), RobloxLauncher.StudioPath);
    }
}
