/*
 * Finds and starts Roblox Player and Studio and opens a place's web page. FindExe searches version
 * folders under local app data and then Program Files (x86). The Installed checks also accept a
 * registered protocol key as proof of installation. The launch methods return null on success and
 * otherwise a message meant for the user, and they catch exceptions instead of throwing them.
 */
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace RobloShaders.Engine;

// Launch Roblox Player / Studio.
//   Studio: launched directly from its install folder (%LOCALAPPDATA%\Roblox\Versions\version-*\
//           RobloxStudioBeta.exe), with the roblox-studio: protocol handler as fallback.
//   Player: started through its registered roblox:// protocol handler.
public static class RobloxLauncher
{
    private static string Versions => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Roblox", "Versions");
    private static string ProgFiles => Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);

    private static string? FindExe(string exe)
    {
        // A root that is missing or cannot be read is skipped, so the search moves on to the next
        // root and returns null only after every root fails.
        foreach (var root in new[] { Versions, Path.Combine(ProgFiles, "Roblox", "Versions") })
        {
            try
            {
                if (!Directory.Exists(root)) continue;
                // Several version folders can hold the exe; the copy with the latest write time
                // wins.
                var hit = Directory.GetDirectories(root).Select(d => Path.Combine(d, exe))
                    .Where(File.Exists).OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault();
                if (hit != null) return hit;
            }
            catch { }
        }
        return null;
    }
    public static string? PlayerPath => FindExe("RobloxPlayerBeta.exe");
    public static string? StudioPath => FindExe("RobloxStudioBeta.exe");

    // A registered protocol handler counts as installed, even when the exe is not found.
    private static bool Protocol(string scheme)
    {
        // A key found under HKEY_CLASSES_ROOT counts as registered; any registry error is read as
        // not registered.
        try { using var k = Registry.ClassesRoot.OpenSubKey(scheme); return k != null; } catch { return false; }
    }
    public static bool PlayerInstalled => PlayerPath != null || Protocol("roblox-player") || Protocol("roblox");
    public static bool StudioInstalled => StudioPath != null || Protocol("roblox-studio");

    public static string? LaunchExperience(long placeId)
    {
        // Zero and negative ids are rejected before the install check, so that message is returned
        // even when the Player is missing.
        if (placeId <= 0) return "Invalid place id.";
        if (!PlayerInstalled) return "Roblox Player is not installed. Install it from roblox.com, then try again.";
        try
        {
            // UseShellExecute passes the URI to its registered handler; without it Process.Start
            // would try to run the string as a file.
            Process.Start(new ProcessStartInfo($"roblox://experiences/start?placeId={placeId}") { UseShellExecute = true });
            return null;
        }
        catch (Exception e) { return "Could not start Roblox: " + e.Message; }
    }

    public static string? LaunchPlayer()
    {
        if (!PlayerInstalled) return "Roblox Player is not installed.";
        try { Process.Start(new ProcessStartInfo("roblox://") { UseShellExecute = true }); return null; }
        catch (Exception e) { return e.Message; }
    }

    public static string? LaunchStudio()
    {
        try
        {
            var exe = StudioPath;
            // A found exe takes priority, and the protocol handler is used only when no exe turns
            // up in either root.
            if (exe != null) { Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true }); return null; }
            if (Protocol("roblox-studio")) { Process.Start(new ProcessStartInfo("roblox-studio:") { UseShellExecute = true }); return null; }
            return "Roblox Studio is not installed.";
        }
        catch (Exception e) { return e.Message; }
    }

    public static void OpenPage(long placeId)
    {
        // Failures to open the browser are ignored, and the caller gets no result.
        try { Process.Start(new ProcessStartInfo($"https://www.roblox.com/games/{placeId}") { UseShellExecute = true }); }
        catch { }
    }
}
