/*
 * Holds user preferences and persists them as indented JSON in settings.json under the per-user
 * application data folder. Load reads that file and falls back to a fresh default instance, and
 * Save writes the current values back after creating the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace RobloShaders.Models;

public sealed class AppSettings
{
    static readonly string PathJson = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RobloShaders", "settings.json");

    public string LastPreset { get; set; } = "Midnight Bloom";
    public string AccentColor { get; set; } = "#39FF14";
    public string PerformanceProfile { get; set; } = "Auto";
    public bool ProcessOnlyWhenRobloxRunning { get; set; } = true;
    public bool AutoApplyOnLaunch { get; set; } = true;
    public int TargetFps { get; set; } = 60;
    public bool Animations { get; set; } = true;
    public bool Sounds { get; set; } = true;
    public double SoundVolume { get; set; } = 0.5;
    public int DepthFps { get; set; } = 12;
    public bool DepthMode { get; set; }
    public string ToggleHotkey { get; set; } = "F9";
    public string OverlayHotkey { get; set; } = "Alt+F3";
    public string NextPresetHotkey { get; set; } = "Alt+Right";
    public string PrevPresetHotkey { get; set; } = "Alt+Left";

    /// <summary>Per-game preset memory: game kind name ("RobloxPlayerBeta","RobloxStudioBeta") -> preset name.</summary>
    public Dictionary<string, string> GameProfiles { get; set; } = new() { ["RobloxPlayerBeta"] = "Midnight Bloom", ["RobloxStudioBeta"] = "Natural" };

    /// <summary>
    /// Properties absent from the file keep their initializer values, because the serializer builds
    /// the object with the parameterless constructor and only sets the properties it finds.
    /// </summary>
    public static AppSettings Load()
    {
        try
        {
            if (File.Exists(PathJson))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(PathJson)) ?? new AppSettings();
        }
        catch { }
        // A missing file or any read or parse failure is swallowed here and yields defaults.
        return new AppSettings();
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(PathJson)!);
        // Unlike Load, Save lets exceptions reach the caller.
        File.WriteAllText(PathJson, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }
}
