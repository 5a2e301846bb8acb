using System.Runtime.InteropServices;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX.Direct3D11;
using Vortice.Direct3D11;
using Vortice.DXGI;
using WinRT;

namespace RobloShaders.Engine;

// Interop glue for Windows.Graphics.Capture from a desktop Win32 .NET 8 app.
static class WgcInterop
{
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("A9B3D012-3DF2-4EE3-B8D1-8695F457D3C1")]
    interface IDirect3DDxgiInterfaceAccess { IntPtr GetInterface([In] ref Guid iid); }

    [DllImport("combase.dll", PreserveSig = true)]
    static extern int RoGetActivationFactory(
        IntPtr activatableClassId,
        [In] ref Guid iid, out IntPtr factory);

    static readonly Guid IID_Interop = new("3628E81B-3CAC-4C60-B7F4-23CE0E0C3356");
    static readonly Guid IID_Item = new("79C3F95B-31F7-4EC2-A464-632EF5D30760");
    static readonly Guid IID_Texture2D = new("6f15aaf2-d208-4e89-9ab4-489535d34f9c");

    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("3628E81B-3CAC-4C60-B7F4-23CE0E0C3356")]
    interface IGraphicsCaptureItemInterop
    {
        IntPtr CreateForWindow(IntPtr window, [In] ref Guid iid);
        IntPtr CreateForMonitor(IntPtr monitor, [In] ref Guid iid);
    }

    public static GraphicsCaptureItem CreateItemForWindow(IntPtr hwnd)
    {
        const string id = "Windows.Graphics.Capture.GraphicsCaptureItem";
        // The activation factory is looked up by an HSTRING class name, released in finally.
        WindowsCreateString(id, id.Length, out IntPtr hstr);
        try
        {
            Guid iidInterop = IID_Interop;
            // The factory is requested directly as the interop interface, which exposes
            // CreateForWindow.
            Marshal.ThrowExceptionForHR(RoGetActivationFactory(hstr, ref iidInterop, out IntPtr factory));
            // The wrapper takes its own reference, so the one the activation returned is released.
            var interop = (IGraphicsCaptureItemInterop)Marshal.GetObjectForIUnknown(factory);
            Marshal.Release(factory);
            Guid iidItem = IID_Item;
            // FromAbi wraps the raw interface pointer returned for the window as a projected
            // GraphicsCaptureItem; it takes its own reference, so the returned one is released.
            IntPtr item = interop.CreateForWindow(hwnd, ref iidItem);
            try { return MarshalInterface<GraphicsCaptureItem>.FromAbi(item); } finally { Marshal.Release(item); }
        }
        finally { WindowsDeleteString(hstr); }
    }

    [DllImport("combase.dll", PreserveSig = true)]
    static extern int WindowsCreateString([MarshalAs(UnmanagedType.LPWStr)] string src, int len, out IntPtr hstr);
    [DllImport("combase.dll", PreserveSig = true)]
    static extern int WindowsDeleteString(IntPtr hstr);

    [DllImport("d3d11.dll")]
    static extern int CreateDirect3D11DeviceFromDXGIDevice(IntPtr dxgiDevice, out IntPtr graphicsDevice);

    public static IDirect3DDevice CreateWinRtDevice(ID3D11Device device)
    {
        using var dxgi = device.QueryInterface<IDXGIDevice>();
        // Wraps the D3D11 device's DXGI interface as a WinRT IDirect3DDevice for use by the
        // capture frame pool. FromAbi takes its own reference, so the returned one is released and
        // the wrapper made on each pool resize is freed with it.
        Marshal.ThrowExceptionForHR(CreateDirect3D11DeviceFromDXGIDevice(dxgi.NativePointer, out IntPtr ptr));
        try { return MarshalInterface<IDirect3DDevice>.FromAbi(ptr); } finally { Marshal.Release(ptr); }
    }

    public static bool IsSupported => GraphicsCaptureSession.IsSupported();

    public static ID3D11Texture2D GetTexture(IDirect3DSurface surface)
    {
        // The WinRT surface is cast to the DXGI access interface to reach the underlying native
        // texture.
        var access = (IDirect3DDxgiInterfaceAccess)Marshal.GetObjectForIUnknown(MarshalInterface<IDirect3DSurface>.FromManaged(surface));
        Guid iid = IID_Texture2D;
        // The returned pointer is wrapped as a Vortice texture; the caller owns and must dispose
        // it.
        return new ID3D11Texture2D(access.GetInterface(ref iid));
    }
}
