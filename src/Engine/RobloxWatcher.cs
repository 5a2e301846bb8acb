using System.Diagnostics;
using System.Windows.Threading;

namespace RobloShaders.Engine;

public sealed record GameInfo(string Process, string Title, IntPtr Hwnd, int Pid);

// Polls once a second for RobloxPlayerBeta / RobloxStudioBeta main windows and reports changes.
public sealed class RobloxWatcher
{
    public const string Player = "RobloxPlayerBeta";
    public const string Studio = "RobloxStudioBeta";

    /// <summary>
    /// DispatcherTimer ticks on the thread that created it, so the events are raised there.
    /// </summary>
    private readonly DispatcherTimer _t = new() { Interval = TimeSpan.FromSeconds(1) };
    public GameInfo? PlayerInfo { get; private set; }
    public GameInfo? StudioInfo { get; private set; }
    public event Action<GameInfo?>? PlayerChanged;
    public event Action<GameInfo?>? StudioChanged;

    public void Start()
    {
        // Calling Start twice adds a second handler and doubles polling.
        _t.Tick += (_, _) => Poll();
        _t.Start();
        Poll();
    }
    public void Stop() => _t.Stop();

    private static GameInfo? Find(string name)
    {
        foreach (var p in Process.GetProcessesByName(name))
        {
            try
            {
                // Refresh is needed so MainWindowHandle reflects a window created since the
                // Process object was read.
                p.Refresh();
                // The first process with a visible main window is taken; processes without one are
                // skipped.
                if (p.MainWindowHandle != IntPtr.Zero) return new(name, p.MainWindowTitle, p.MainWindowHandle, p.Id);
            }
            catch { }
        }
        return null;
    }

    private void Poll()
    {
        var player = Find(Player);
        var studio = Find(Studio);
        // Each fires on a new pid or a new window handle, so a main window replaced in the same
        // process (Studio's splash, for one) is reported too.
        if (player?.Pid != PlayerInfo?.Pid || player?.Hwnd != PlayerInfo?.Hwnd) { PlayerInfo = player; PlayerChanged?.Invoke(player); }
        if (studio?.Pid != StudioInfo?.Pid || studio?.Hwnd != StudioInfo?.Hwnd) { StudioInfo = studio; StudioChanged?.Invoke(studio); }
    }
}
