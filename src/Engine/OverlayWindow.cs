using System.Runtime.InteropServices;

namespace RobloShaders.Engine;

/// <summary>
/// The window FilterEngine presents into: a plain Win32 popup of its own class (a WPF window's
/// rendering would fight the swap chain), borderless, topmost, click-through and never activated.
/// It is created and moved in a per-monitor DPI context, so its rectangle is in the same physical
/// pixels as the game's DWM frame bounds that capture frames show.
/// </summary>
public sealed class OverlayWindow : IDisposable
{
    const int WS_POPUP = unchecked((int)0x80000000);
    const int WS_EX_LAYERED = 0x80000, WS_EX_TRANSPARENT = 0x20, WS_EX_TOOLWINDOW = 0x80, WS_EX_NOACTIVATE = 0x8000000, WS_EX_TOPMOST = 0x8;
    const uint SWP_NOACTIVATE = 0x10, SWP_SHOWWINDOW = 0x40, SWP_NOZORDER = 0x4, LWA_ALPHA = 0x2;
    static readonly IntPtr HWND_TOPMOST = new(-1), PerMonitorV2 = new(-4);

    delegate IntPtr WndProc(IntPtr h, uint m, IntPtr w, IntPtr l);
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct WNDCLASSEX { public int cbSize, style; public WndProc lpfnWndProc; public int cbClsExtra, cbWndExtra; public IntPtr hInstance, hIcon, hCursor, hbrBackground; public string? lpszMenuName, lpszClassName; public IntPtr hIconSm; }
    [StructLayout(LayoutKind.Sequential)] public struct RECT { public int Left, Top, Right, Bottom; }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern ushort RegisterClassEx(ref WNDCLASSEX c);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern IntPtr CreateWindowEx(int ex, string cls, string name, int style, int x, int y, int w, int h, IntPtr parent, IntPtr menu, IntPtr inst, IntPtr param);
    [DllImport("user32.dll")] static extern IntPtr DefWindowProc(IntPtr h, uint m, IntPtr w, IntPtr l);
    [DllImport("user32.dll")] static extern bool DestroyWindow(IntPtr h);
    [DllImport("user32.dll")] static extern bool SetLayeredWindowAttributes(IntPtr h, uint key, byte alpha, uint flags);
    [DllImport("user32.dll")] static extern bool SetWindowPos(IntPtr h, IntPtr after, int x, int y, int w, int cy, uint flags);
    [DllImport("user32.dll")] static extern bool ShowWindow(IntPtr h, int cmd);
    [DllImport("user32.dll")] static extern IntPtr SetThreadDpiAwarenessContext(IntPtr ctx);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] static extern IntPtr GetModuleHandle(string? name);
    [DllImport("dwmapi.dll")] static extern int DwmGetWindowAttribute(IntPtr h, int attr, out RECT r, int size);

    static readonly WndProc Proc = DefWindowProc;   // held in a static so the GC never frees the thunk
    static bool _registered;
    public IntPtr Handle { get; }
    public bool Visible { get; private set; }

    public OverlayWindow()
    {
        var inst = GetModuleHandle(null);
        if (!_registered)
        {
            var wc = new WNDCLASSEX { cbSize = Marshal.SizeOf<WNDCLASSEX>(), lpfnWndProc = Proc, hInstance = inst, lpszClassName = "RobloShadersOverlay" };
            if (RegisterClassEx(ref wc) == 0) throw new InvalidOperationException("overlay window class not registered");
            _registered = true;
        }
        Handle = InDpiContext(() => CreateWindowEx(WS_EX_LAYERED | WS_EX_TRANSPARENT | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE | WS_EX_TOPMOST,
            "RobloShadersOverlay", "RobloShaders overlay", WS_POPUP, 0, 0, 2, 2, IntPtr.Zero, IntPtr.Zero, inst, IntPtr.Zero));
        if (Handle == IntPtr.Zero) throw new InvalidOperationException("overlay window not created");
        SetLayeredWindowAttributes(Handle, 0, 255, LWA_ALPHA);
    }

    /// <summary>The rectangle capture frames show: the window's DWM extended frame bounds, physical pixels.</summary>
    public static RECT? FrameBounds(IntPtr hwnd) =>
        DwmGetWindowAttribute(hwnd, 9 /* DWMWA_EXTENDED_FRAME_BOUNDS */, out var r, Marshal.SizeOf<RECT>()) == 0 && r.Right > r.Left ? r : null;

    /// <summary>Covers r; raised to the top of the topmost band only when it was hidden, so a
    /// window the user brought over it stays there.</summary>
    public void ShowAt(RECT r)
    {
        InDpiContext(() => SetWindowPos(Handle, HWND_TOPMOST, r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top,
            SWP_NOACTIVATE | SWP_SHOWWINDOW | (Visible ? SWP_NOZORDER : 0)));
        Visible = true;
    }

    public void Hide() { if (Visible) ShowWindow(Handle, 0 /* SW_HIDE */); Visible = false; }

    static T InDpiContext<T>(Func<T> f)
    {
        var old = SetThreadDpiAwarenessContext(PerMonitorV2);
        try { return f(); } finally { SetThreadDpiAwarenessContext(old); }
    }

    public void Dispose() => DestroyWindow(Handle);
}
