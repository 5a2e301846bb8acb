/*
 * Check settings, the filter schema, presets and the preset store; disk-backed tests wipe the test
 * folders first and read back through a fresh Load or a new PresetStore, so a pass means the data
 * reached disk, while preset tests work in memory on the effect groups.
 */
using System.Text.Json.Nodes;
using RobloShaders.Models;
using Xunit;

namespace RobloShaders.Tests;

public class SettingsTests
{
    [Fact]
    public void Load_GivesDefaults_WhenFileMissingOrCorrupt()
    {
        TestData.Fresh();
        Assert.Equal("Midnight Bloom", AppSettings.Load().LastPreset);
        // A corrupt file falls back to the same defaults rather than throwing, including the
        // default game profiles such as Studio mapped to Natural.
        File.WriteAllText(Path.Combine(TestData.AppDir, "settings.json"), "{ not json");
        var s = AppSettings.Load();
        Assert.Equal(60, s.TargetFps);
        Assert.Equal("Natural", s.GameProfiles["RobloxStudioBeta"]);
    }

    [Fact]
    public void Save_ThenLoad_KeepsEveryChange()
    {
        TestData.Fresh();
        var s = new AppSettings { AccentColor = "#112233", TargetFps = 144, DepthMode = true, ToggleHotkey = "Ctrl+F10", SoundVolume = 0.25 };
        s.GameProfiles["RobloxPlayerBeta"] = "Natural";
        s.Save();
        var back = AppSettings.Load();
        Assert.Equal(("#112233", 144, true, "Ctrl+F10", 0.25), (back.AccentColor, back.TargetFps, back.DepthMode, back.ToggleHotkey, back.SoundVolume));
        Assert.Equal("Natural", back.GameProfiles["RobloxPlayerBeta"]);
    }
}

public class SchemaTests
{
    [Fact]
    public void EveryDefault_LiesInItsRange_AndKeysAreUnique()
    {
        // Counting distinct keys against the array length fails on any duplicate group key; the
        // loop does the same for parameter keys within each group.
        Assert.Equal(FilterSchema.Groups.Length, FilterSchema.Groups.Select(g => g.Key).Distinct().Count());
        foreach (var g in FilterSchema.Groups)
        {
            Assert.Equal(g.Params.Length, g.Params.Select(p => p.Key).Distinct().Count());
            Assert.All(g.Params, p => Assert.InRange(p.Default, p.Min, p.Max));
        }
    }
}

public class PresetTests
{
    [Fact]
    public void MissingGroupOrFlag_CountsAsEnabled_AndGetFallsBackToDefault()
    {
        var p = new Preset();
        // With no bloom group at all the preset reports it enabled; setting a parameter does not
        // add a disabled flag, and only SetEnabled turns it off.
        Assert.True(p.Enabled("bloom"));
        p.Set("bloom", "intensity", 0.5f);
        Assert.True(p.Enabled("bloom"));
        p.SetEnabled("bloom", false);
        Assert.False(p.Enabled("bloom"));
        Assert.Equal(0.5f, p.Get("bloom", "intensity"));
        // The fallback applies both when the group exists but lacks the key and when the group is
        // missing.
        Assert.Equal(0.7f, p.Get("bloom", "threshold", 0.7f));
        Assert.Equal(0.7f, p.Get("glow", "intensity", 0.7f));
    }

    [Fact]
    public void ResetGroup_CopiesFromDefaults_OrClearsWhenTheyLackIt()
    {
        var d = new Preset();
        d.Set("vignette", "amount", 0.3f);
        var p = new Preset();
        p.Set("vignette", "amount", 0.9f);
        p.Set("grain", "amount", 0.2f);
        // vignette is copied from the defaults preset, while grain, absent there, is cleared, so
        // its Get below returns 0 as the default fallback.
        p.ResetGroup("vignette", d);
        p.ResetGroup("grain", d);
        Assert.Equal(0.3f, p.Get("vignette", "amount"));
        Assert.Equal(0f, p.Get("grain", "amount"));
        d.Set("vignette", "amount", 0.1f);   // a copy, not a shared node
        Assert.Equal(0.3f, p.Get("vignette", "amount"));
    }

    [Fact]
    public void Clone_IsDeep_AndNeverBuiltIn()
    {
        var p = new Preset { Name = "A", IsBuiltIn = true, GpuCost = 3 };
        p.Set("tonemap", "amount", 0.4f);
        // Clone copies effects deeply and keeps name and GPU cost, but the copy is never built-in.
        var c = p.Clone();
        c.Set("tonemap", "amount", 0.9f);
        Assert.Equal(0.4f, p.Get("tonemap", "amount"));
        Assert.False(c.IsBuiltIn);
        Assert.Equal(("A", 3), (c.Name, c.GpuCost));
    }
}

public class PresetStoreTests
{
    static string UserFile(string name) => Path.Combine(PresetStore.UserDir, name + ".json");
    /// <summary>
    /// Wiping the folders before constructing matters because a store reads built-ins and user
    /// files when created, as the new store later shows.
    /// </summary>
    static PresetStore FreshStore() { TestData.Fresh(); return new PresetStore(); }

    [Fact]
    public void BuiltIns_Load_AndFitTheSchema()
    {
        var builtIns = FreshStore().All.Where(p => p.IsBuiltIn).ToList();
        Assert.Contains(builtIns, p => p.Name == "Midnight Bloom");   // the default LastPreset and Player profile
        Assert.Contains(builtIns, p => p.Name == "Natural");          // the Studio profile
        foreach (var p in builtIns)
            foreach (var (group, node) in p.Effects)
            {
                var g = Assert.Single(FilterSchema.Groups, x => x.Key == group);
                // Every key in an effect node is either enabled, which must read as a bool, or a
                // parameter of the matching schema group whose float lies in range.
                foreach (var (key, value) in node!.AsObject())
                {
                    if (key == "enabled") { _ = value!.GetValue<bool>(); continue; }
                    var prm = Assert.Single(g.Params, x => x.Key == key);
                    Assert.InRange(value!.GetValue<float>(), prm.Min, prm.Max);
                }
            }
    }

    [Fact]
    public void Save_IsSeenByANewStore_BesideTheBuiltInOfThatName()
    {
        var store = FreshStore();
        // The clone keeps the name Natural, so saving it yields a user preset beside the built-in
        // rather than replacing it, and a new store lists both.
        var mine = store.All.First(p => p.Name == "Natural").Clone();
        mine.Set("sharpen", "amount", 0.8f);
        var saved = store.Save(mine);
        Assert.False(saved.IsBuiltIn);
        var again = new PresetStore().All.Where(p => p.Name == "Natural").ToList();
        Assert.Equal(2, again.Count);
        Assert.Equal(0.8f, again.Single(p => !p.IsBuiltIn).Get("sharpen", "amount"));
    }

    [Fact]
    public void DuplicateAndRename_FollowTheirRules()
    {
        var store = FreshStore();
        var builtIn = store.All.First(p => p.Name == "Midnight Bloom");
        // Duplicating a built-in produces a user preset in the Custom category under the given
        // name.
        var copy = store.Duplicate(builtIn, "Night copy");
        Assert.Equal("Custom", copy.Category);

        // Renaming a user preset moves its file to the new name and drops the old name from All.
        var renamed = store.Rename(copy, "Night two");
        Assert.False(File.Exists(UserFile("Night copy")));
        Assert.True(File.Exists(UserFile("Night two")));
        Assert.DoesNotContain(store.All, p => p.Name == "Night copy");

        // A built-in is not renamed in place: a copy is made and the built-in stays listed.
        store.Rename(store.All.First(p => p.Name == "Natural" && p.IsBuiltIn), "Natural mine");
        Assert.Contains(store.All, p => p.Name == "Natural" && p.IsBuiltIn);
        Assert.Contains(store.All, p => p.Name == "Natural mine" && !p.IsBuiltIn);
        Assert.Equal("Night two", renamed.Name);
    }

    [Fact]
    public void Delete_RemovesUserPresets_ButNeverABuiltIn()
    {
        var store = FreshStore();
        var builtIn = store.All.First(p => p.IsBuiltIn);
        // Deleting a built-in has no effect; it stays listed.
        store.Delete(builtIn);
        Assert.Contains(store.All, p => p.IsBuiltIn && p.Name == builtIn.Name);
        // Save returns the stored preset, and Delete removes both its file and its entry.
        store.Delete(store.Save(new Preset { Name = "Gone" }));
        Assert.False(File.Exists(UserFile("Gone")));
        Assert.DoesNotContain(store.All, p => p.Name == "Gone");
    }

    [Fact]
    public void ExportThenImport_RoundTrips_AsCustom()
    {
        var store = FreshStore();
        var p = new Preset { Name = "Shared", Category = "Cinematic", Description = "d", GpuCost = 2 };
        p.Set("fade", "amount", 0.1f);
        var file = Path.Combine(TestData.Root, "shared.json");
        store.Export(p, file);
        // Import forces the category to Custom, keeps the other fields and effects, and also saves
        // the result as a user file.
        var back = store.Import(file);
        Assert.Equal(("Shared", "Custom", "d", 2, 0.1f), (back.Name, back.Category, back.Description, back.GpuCost, back.Get("fade", "amount")));
        Assert.True(File.Exists(UserFile("Shared")));

        File.WriteAllText(file, "[1, 2]");
        Assert.ThrowsAny<Exception>(() => store.Import(file));
    }

    [Fact]
    public void RestoreDefaults_DropsUserCopiesOfBuiltIns_Only()
    {
        var store = FreshStore();
        store.Save(store.All.First(p => p.Name == "Natural").Clone());
        store.Save(new Preset { Name = "Keep me" });
        // Only user presets named like a built-in are dropped; others such as Keep me survive.
        store.RestoreDefaults();
        Assert.Single(store.All, p => p.Name == "Natural");
        Assert.Contains(store.All, p => p.Name == "Keep me");
    }

    [Fact]
    public void MalformedUserFile_IsSkipped()
    {
        TestData.Fresh();
        Directory.CreateDirectory(PresetStore.UserDir);
        // A user file cut off mid-JSON is skipped while the valid one written with ToJson still
        // loads.
        File.WriteAllText(UserFile("broken"), "{ \"name\": ");
        File.WriteAllText(UserFile("fine"), new Preset { Name = "Fine" }.ToJson());
        Assert.Equal("Fine", Assert.Single(new PresetStore().All, p => !p.IsBuiltIn).Name);
    }
}
