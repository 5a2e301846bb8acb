/*
 * Captures frames from one window with Windows Graphics Capture, filters them through a Direct3D
 * 11 pixel-shader chain and presents the result on a flip-model swap chain bound to a second
 * window. Start builds the swap chain, the half-size work targets and the capture session. Each
 * arriving frame is reduced to the newest one, optionally throttled, copied into a shader-readable
 * texture and drawn by Render, whose passes depend on the preset and QualityCap. An optional depth
 * path shrinks the frame, reads it back through two staging textures and runs DepthEstimator on a
 * worker task, uploading its result on a later frame. _lock keeps the free-threaded capture
 * callback from overlapping Start, Stop and SetEnabled.
 */
using System.Diagnostics;
using System.IO;
using System.Numerics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Vortice.D3DCompiler;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
using Windows.Graphics;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX.Direct3D11;
using Windows.Graphics.DirectX;
using Windows.Foundation;
using Windows.Foundation.Metadata;
using RobloShaders.Models;

namespace RobloShaders.Engine;

public sealed class FilterEngine : IDisposable
{
    /// <summary>
    /// Constant buffer mirrored by the shader, so field order and packing must match its cbuffer.
    /// Two Vector2 (16 bytes) plus eleven Vector4 (176 bytes) give 192 bytes, a multiple of 16 as
    /// constant buffers require.
    /// </summary>
    private struct CB
    {
        public Vector2 Texel, Dir;
        public Vector4 A, B, C, D, E, F, G;   // exposure ... split tone hues
        public Vector4 H;                      // gloss: intensity glossiness highlight softness
        public Vector4 Q;                      // floorBrightness horizon streak samples
        public Vector4 R;                      // rim light: strength offset adaptive threshold
        public Vector4 Dp;                     // depth mode (zero when off)
    }

    private ID3D11Device _dev;
    private ID3D11DeviceContext _ctx;
    private IDXGISwapChain1 _sc;
    private ID3D11RenderTargetView _backRtv;
    private ID3D11VertexShader _vs;
    private ID3D11PixelShader _psBright, _psPlain, _psBlur, _psFinal;
    private ID3D11SamplerState _samp;
    private ID3D11Buffer _cb;
    /// <summary>
    /// _bA/_bB are the bloom ping-pong pair and _pA/_pB the blur-pyramid pair, all at half the
    /// overlay size.
    /// </summary>
    private ID3D11Texture2D _src, _bA, _bB, _pA, _pB;
    private ID3D11ShaderResourceView _srcSrv, _bASrv, _bBSrv, _pASrv, _pBSrv;
    private ID3D11RenderTargetView _bARtv, _bBRtv, _pARtv, _pBRtv;
    /// <summary>
    /// A 1x1 view bound to texture slots that a pass leaves unused, so all four slots always hold a
    /// view.
    /// </summary>
    private ID3D11ShaderResourceView _black;

    private Direct3D11CaptureFramePool _pool;
    private GraphicsCaptureSession _session;
    private GraphicsCaptureItem _item;
    private SizeInt32 _poolSize;
    private IntPtr _target;
    private int _w, _h;
    /// <summary>
    /// Volatile because these are written by the caller's thread and read by the capture callback
    /// thread.
    /// </summary>
    private volatile Preset _preset;
    private volatile bool _enabled;
    private readonly object _lock = new();
    /// <summary>
    /// Time of the last accepted frame, used only by the software throttle when MinUpdateInterval
    /// could not be set.
    /// </summary>
    private long _lastTick;
    private bool _minIntervalSet;
    public PerfMetrics Metrics { get; } = new();
    public bool MinUpdateIntervalSupported => _minIntervalSet;
    public int TargetFps { get; set; } = 60;
    public int QualityCap { get; set; } = 3;   // 1=off 2=Mid 3=High
    public double LastFrameMs { get; private set; }
    public event Action<string> Error;

    /// <summary>
    /// Device creation or shader compilation failures throw here. All five shaders come from one
    /// HLSL file in the Shaders folder beside the executable.
    /// </summary>
    public FilterEngine()
    {
        D3D11.D3D11CreateDevice(null, DriverType.Hardware, DeviceCreationFlags.BgraSupport,
            new[] { FeatureLevel.Level_11_0 }, out _dev, out _ctx).CheckError();

        var src = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Shaders", "post.hlsl"));
        _vs = _dev.CreateVertexShader(Compile(src, "VS", "vs_5_0"));
        _psBright = _dev.CreatePixelShader(Compile(src, "PS_DownBright", "ps_5_0"));
        _psPlain = _dev.CreatePixelShader(Compile(src, "PS_DownPlain", "ps_5_0"));
        _psBlur = _dev.CreatePixelShader(Compile(src, "PS_Blur", "ps_5_0"));
        _psFinal = _dev.CreatePixelShader(Compile(src, "PS_Final", "ps_5_0"));
        _samp = _dev.CreateSamplerState(new SamplerDescription(Filter.MinMagMipLinear,
            TextureAddressMode.Clamp, TextureAddressMode.Clamp, TextureAddressMode.Clamp,
            0, 1, ComparisonFunction.Never, float.MinValue, float.MaxValue));
        _cb = _dev.CreateBuffer(new BufferDescription((uint)Marshal.SizeOf<CB>(), BindFlags.ConstantBuffer));
        var black = _dev.CreateTexture2D(new Texture2DDescription(Format.B8G8R8A8_UNorm, 1, 1, 1, 1,
            BindFlags.ShaderResource, ResourceUsage.Default, CpuAccessFlags.None, 1, 0, ResourceOptionFlags.None));
        _black = _dev.CreateShaderResourceView(black);
    }

    /// <summary>
    /// On failure the compiler yields no bytecode, and the compiler's error text becomes the
    /// exception message.
    /// </summary>
    private static byte[] Compile(string src, string entry, string profile)
    {
        Compiler.Compile(src, entry, "post.hlsl", profile, out var bytes, out var err);
        if (bytes == null) throw new InvalidOperationException(err?.AsString() ?? "shader compile failed");
        return bytes.AsBytes();
    }

    public void SetPreset(Preset p) => _preset = p;

    /// <summary>
    /// Clearing happens under the lock so it cannot interleave with a frame being rendered and
    /// presented.
    /// </summary>
    public void SetEnabled(bool on)
    {
        _enabled = on;
        if (!on) lock (_lock) ClearBackBuffer();
    }

    /// <summary>
    /// Calls Stop first, so calling Start again replaces the previous session and swap chain. Sizes
    /// are clamped to at least 2 so the swap chain and the half-size targets are never zero wide.
    /// </summary>
    public void Start(IntPtr gameHwnd, IntPtr overlayHwnd, int w, int h)
    {
        Stop();
        lock (_lock)
        {
            _target = overlayHwnd;
            _w = Math.Max(w, 2); _h = Math.Max(h, 2);
            CreateSwapChain();
            CreateTargets();
            _item = WgcInterop.CreateItemForWindow(gameHwnd);
            _poolSize = _item.Size;
            var winrtDev = WgcInterop.CreateWinRtDevice(_dev);
            // A free-threaded pool raises FrameArrived on a worker thread, which is why OnFrame
            // takes _lock. Three buffers let the capture run ahead while one frame is being
            // processed.
            _pool = Direct3D11CaptureFramePool.CreateFreeThreaded(winrtDev,
                DirectXPixelFormat.B8G8R8A8UIntNormalized, 3, _poolSize);
            _pool.FrameArrived += OnFrame;
            _session = _pool.CreateCaptureSession(_item);
            // Each setter may throw on systems without the property; the error is ignored and
            // capture keeps its default.
            try { _session.IsCursorCaptureEnabled = false; } catch { }
            try { _session.IsBorderRequired = false; } catch { }
            _minIntervalSet = false;
            try
            {
                // The interval is 0.8 of a frame period: at TargetFps 60 it is 0.8/60 = 13.3 ms,
                // shorter than the 16.7 ms period, so capture is not held below the target rate.
                // TargetFps below 10 counts as 10.
                var pi = typeof(GraphicsCaptureSession).GetProperty("MinUpdateInterval");
                if (pi != null && ApiInformation.IsPropertyPresent("Windows.Graphics.Capture.GraphicsCaptureSession", "MinUpdateInterval"))
                {
                    pi.SetValue(_session, TimeSpan.FromSeconds(0.8 / Math.Max(TargetFps, 10))); // 25% запас
                    _minIntervalSet = true;
                }
            }
            catch { }
            Metrics.Reset();
            _lastTick = 0;
            // Resetting depth state makes the first depth sample after a restart fill a staging
            // texture before any is read.
            _depthConf = 0;
            _stageFull = false;
            _session.StartCapture();
        }
    }

    /// <summary>
    /// Every step is null-checked, so Stop is harmless before Start or when called twice. The
    /// handler is removed under the lock so no further frames reach OnFrame through this pool.
    /// </summary>
    public void Stop()
    {
        GraphicsCaptureSession s; Direct3D11CaptureFramePool p;
        lock (_lock) { s = _session; p = _pool; _session = null; _pool = null; _item = null;
            if (p != null) p.FrameArrived -= OnFrame; }
        s?.Dispose(); p?.Dispose();
        // D3D11 destroys released objects late, and a window takes a new flip-model swap chain only
        // once the old one is gone: ClearState drops the pipeline's hold on the back buffer and
        // Flush destroys it, so Start can rebind to the same overlay.
        lock (_lock) { _backRtv?.Dispose(); _backRtv = null; _sc?.Dispose(); _sc = null; _ctx.ClearState(); _ctx.Flush(); }
    }

    /// <summary>
    /// The factory comes from the device's own adapter, so the swap chain is created on the same
    /// device that renders into it. Buffer 0 is the back buffer the render target view draws into.
    /// </summary>
    private void CreateSwapChain()
    {
        using var dxgiDev = _dev.QueryInterface<IDXGIDevice>();
        using var adapter = dxgiDev.GetAdapter();
        using var factory = adapter.GetParent<IDXGIFactory2>();
        var desc = new SwapChainDescription1
        {
            Width = (uint)_w, Height = (uint)_h, Format = Format.B8G8R8A8_UNorm,
            BufferCount = 2, BufferUsage = Usage.RenderTargetOutput,
            SampleDescription = new SampleDescription(1, 0),
            SwapEffect = SwapEffect.FlipDiscard, Scaling = Scaling.None,
            AlphaMode = AlphaMode.Ignore,
        };
        _sc = factory.CreateSwapChainForHwnd(_dev, _target, desc);
        using var bb = _sc.GetBuffer<ID3D11Texture2D>(0);
        _backRtv = _dev.CreateRenderTargetView(bb);
    }

    /// <summary>
    /// Targets are half the overlay size with a floor of 2: 1920x1080 gives 960x540, and a width of
    /// 3 gives Math.Max(1, 2) = 2.
    /// </summary>
    private void CreateTargets()
    {
        // The old views are released with their textures, so a restart does not leak them.
        _bASrv?.Dispose(); _bARtv?.Dispose(); _bBSrv?.Dispose(); _bBRtv?.Dispose(); _pASrv?.Dispose(); _pARtv?.Dispose(); _pBSrv?.Dispose(); _pBRtv?.Dispose();
        Dispose(ref _bA, ref _bB, ref _pA, ref _pB);
        uint hw = (uint)Math.Max(_w / 2, 2), hh = (uint)Math.Max(_h / 2, 2);
        var fmt = Format.B8G8R8A8_UNorm;
        ID3D11Texture2D Mk() => _dev.CreateTexture2D(new Texture2DDescription(fmt, hw, hh, 1, 1,
            BindFlags.ShaderResource | BindFlags.RenderTarget, ResourceUsage.Default,
            CpuAccessFlags.None, 1, 0, ResourceOptionFlags.None));
        _bA = Mk(); _bB = Mk(); _pA = Mk(); _pB = Mk();
        (_bASrv, _bARtv) = (_dev.CreateShaderResourceView(_bA), _dev.CreateRenderTargetView(_bA));
        (_bBSrv, _bBRtv) = (_dev.CreateShaderResourceView(_bB), _dev.CreateRenderTargetView(_bB));
        (_pASrv, _pARtv) = (_dev.CreateShaderResourceView(_pA), _dev.CreateRenderTargetView(_pA));
        (_pBSrv, _pBRtv) = (_dev.CreateShaderResourceView(_pB), _dev.CreateRenderTargetView(_pB));
    }

    /// <summary>
    /// The references are nulled so a second call does not dispose the same textures again.
    /// </summary>
    private static void Dispose(ref ID3D11Texture2D a, ref ID3D11Texture2D b, ref ID3D11Texture2D c, ref ID3D11Texture2D d)
    { a?.Dispose(); b?.Dispose(); c?.Dispose(); d?.Dispose(); a = b = c = d = null; }

    /// <summary>
    /// Does nothing before the swap chain exists. Otherwise it clears to zero and presents, so the
    /// last filtered frame no longer stays on the overlay.
    /// </summary>
    private void ClearBackBuffer()
    {
        if (_backRtv == null) return;
        _ctx.ClearRenderTargetView(_backRtv, new Color4(0, 0, 0, 0));
        _sc.Present(0);
    }

    /// <summary>
    /// Drains the pool and keeps only the newest frame, disposing older ones so their buffers
    /// return to the pool. With three frames queued, two are dropped and coalesced is 2.
    /// </summary>
    private void OnFrame(Direct3D11CaptureFramePool pool, object _)
    {
        var frame = pool.TryGetNextFrame();
        if (frame == null) return;
        // только последний кадр
        int coalesced = 0;
        while (true)
        {
            var next = pool.TryGetNextFrame();
            if (next == null) break;
            frame.Dispose();
            frame = next;
            coalesced++;
        }
        using var current = frame;
        Metrics.OnCapture(coalesced);
        if (!_enabled || _preset == null) return;
        // Software throttle: at TargetFps 60 the minimum gap is 750/60 = 12.5 ms, and earlier
        // frames are dropped. The first frame always passes because _lastTick is 0.
        if (!_minIntervalSet)
        {
            long now0 = Stopwatch.GetTimestamp();
            double elapsedMs = (now0 - _lastTick) * 1000.0 / Stopwatch.Frequency;
            if (_lastTick != 0 && elapsedMs < 750.0 / Math.Max(TargetFps, 10))
            { Metrics.OnCapDrop(); return; }
            _lastTick = now0;
        }
        long t0 = Stopwatch.GetTimestamp();
        // Any failure during copy, render or present is reported through Error instead of escaping
        // the capture thread.
        try
        {
            lock (_lock)
            {
                // _enabled is read again under the lock: SetEnabled(false) may have cleared the
                // overlay since the check above, and this frame must not be shown after it.
                if (_sc == null || !_enabled) return;
                // When the captured window changes size, only the pool is recreated at the new
                // size and this frame is skipped; later frames arrive at the new size.
                if (frame.ContentSize.Width != _poolSize.Width || frame.ContentSize.Height != _poolSize.Height)
                { _poolSize = frame.ContentSize; pool.Recreate(WgcInterop.CreateWinRtDevice(_dev), DirectXPixelFormat.B8G8R8A8UIntNormalized, 3, _poolSize); return; }
                using var tex = WgcInterop.GetTexture(frame.Surface);
                // _src is rebuilt only when the captured size changes. The copy is needed because
                // the captured texture goes back to the pool when the frame is disposed.
                if (_src == null || _src.Description.Width != tex.Description.Width || _src.Description.Height != tex.Description.Height)
                {
                    _src?.Dispose(); _srcSrv?.Dispose();
                    var td = tex.Description; td.BindFlags = BindFlags.ShaderResource; td.MiscFlags = ResourceOptionFlags.None; td.Usage = ResourceUsage.Default;
                    _src = _dev.CreateTexture2D(td);
                    _srcSrv = _dev.CreateShaderResourceView(_src);
                }
                _ctx.CopyResource(_src, tex);
                Render(_preset);
                _sc.Present(0);
            }
            long t2 = Stopwatch.GetTimestamp();
            double gpu = (t2 - t0) * 1000.0 / Stopwatch.Frequency;
            // SystemRelativeTime and Stopwatch both count on the performance counter, so their
            // difference in milliseconds is the delay from capture to present.
            double capToPres = t2 * 1000.0 / Stopwatch.Frequency - frame.SystemRelativeTime.TotalMilliseconds; // capture→present
            LastFrameMs = gpu;
            Metrics.OnPresent(gpu, capToPres);
        }
        catch (Exception ex) { Error?.Invoke(ex.Message); }
    }

    /// <summary>
    /// QualityCap gates effects: at 1 only gloss can run among the blur-pyramid effects, 2 adds
    /// bloom, glow and rim light, and 3 adds tilt-shift. An effect also needs its group enabled and
    /// a positive amount.
    /// </summary>
    private void Render(Preset p)
    {
        bool bloomOn = QualityCap >= 2 && p.Enabled("bloom") && p.Get("bloom", "intensity") > 0;
        bool glowOn = QualityCap >= 2 && p.Enabled("glow") && p.Get("glow", "intensity") > 0;
        bool tsOn = QualityCap >= 3 && p.Enabled("tiltShift") && p.Get("tiltShift", "strength") > 0;
        bool glossOn = p.Enabled("gloss") && p.Get("gloss", "intensity") > 0;
        bool rimOn = QualityCap >= 2 && p.Enabled("rimLight") && p.Get("rimLight", "strength") > 0;
        // The blur pyramid is built once and shared by every effect that needs it.
        bool pyramidOn = glowOn || tsOn || rimOn || glossOn;

        // E returns the neutral default for a group that is switched off. Fields read with p.Get
        // directly keep their values and rely on the shader to ignore them while their amount is 0.
        float E(string g, string k, float def = 0) => p.Enabled(g) ? p.Get(g, k, def) : def;

        // F.w is the fraction of the current second, giving the shader a value that changes each
        // frame: a tick count of 12345 gives 0.345. Q.w is the sample count, 4, 8 or 12 by
        // QualityCap.
        var cb = new CB
        {
            A = new Vector4(E("exposure", "ev"), E("color", "gamma", 1f), E("color", "brightness"), E("color", "contrast", 1f)),
            B = new Vector4(E("color", "saturation", 1f), E("color", "vibrance"), E("whiteBalance", "temperature"), E("whiteBalance", "tint")),
            C = new Vector4(E("tonal", "shadows"), E("tonal", "highlights"), bloomOn ? p.Get("bloom", "intensity") : 0, glowOn ? p.Get("glow", "intensity") : 0),
            D = new Vector4(E("sharpen", "amount"), E("vignette", "amount"), p.Get("vignette", "softness", 0.5f), E("grain", "amount")),
            E = new Vector4(E("fade", "amount"), E("tonemap", "amount"), tsOn ? p.Get("tiltShift", "strength") : 0, p.Get("tiltShift", "focus", 0.55f)),
            F = new Vector4(p.Get("tiltShift", "width", 0.25f), E("splitTone", "shadowAmt"), E("splitTone", "highlightAmt"), (Environment.TickCount64 % 1000) / 1000f),
            G = new Vector4(p.Get("bloom", "threshold", 0.7f), p.Get("splitTone", "shadowHue", 230), p.Get("splitTone", "highlightHue", 30), 0),
            H = glossOn ? new Vector4(p.Get("gloss", "intensity"), p.Get("gloss", "glossiness", 0.6f), p.Get("gloss", "highlight", 0.4f), p.Get("gloss", "softness", 0.4f)) : default,
            Q = new Vector4(p.Get("gloss", "floorBrightness"), p.Get("gloss", "horizon", 0.5f), p.Get("gloss", "streak", 1f),
                (QualityCap <= 1) ? 4 : (QualityCap == 2 ? 8 : 12)),
            R = rimOn ? new Vector4(p.Get("rimLight", "strength"), p.Get("rimLight", "offset", 1.5f),
                                    p.Get("rimLight", "adaptive", 0.6f), p.Get("rimLight", "threshold", 0.1f)) : default,
        };
        // The bloom radius is floored at 0.1, so the blur offset is never zero or negative.
        float bloomR = Math.Max(p.Get("bloom", "radius", 1), 0.1f);

        _ctx.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
        _ctx.VSSetShader(_vs);
        // Pipeline state is bound again on every frame because Stop calls ClearState.
        _ctx.PSSetSamplers(0, new[] { _samp });
        _ctx.PSSetConstantBuffer(0, _cb);

        // Must be computed exactly as in CreateTargets, or the viewport would not match the
        // targets.
        uint hw = (uint)Math.Max(_w / 2, 2), hh = (uint)Math.Max(_h / 2, 2);

        bool depthActive = false;
        // Depth runs only with gloss on. Order matters: first take a finished result, then, if no
        // worker is busy and the period has passed, start a new sample. With DepthFps 12 the
        // period is 1000/12 = 83.3 ms; values below 2 count as 2.
        if (DepthMode && glossOn)
        {
            EnsureDepth();
            if (_depth.Available && _depthTex != null)
            {
                // 1. забрать готовый предыдущий
                var r = Interlocked.Exchange(ref _depthResult, null);
                // The worker writes _depthPendingConf before publishing the array with
                // Volatile.Write, so the confidence read after the exchange belongs to this
                // result.
                if (r != null) { UploadDepth(r); _depthConf = _depthPendingConf; }
                // 2. оценить период
                long now = Stopwatch.GetTimestamp();
                double elapsedMs = (now - _lastDepthTick) * 1000.0 / Stopwatch.Frequency;
                if (Volatile.Read(ref _depthBusy) == 0 && elapsedMs >= 1000.0 / Math.Max(DepthFps, 2))
                {
                    _lastDepthTick = now;
                    // 3. маленькая копия из сырого кадра
                    Pass(_psPlain, _srcSrv, _dsRtv, DepthW, DepthH);
                    // 4. stage
                    int si = _stageIdx; _stageIdx ^= 1;
                    _ctx.CopyResource(_stage[si], _dsTex);
                    if (_stageFull)
                    {
                        ReadStage(_stage[_stageIdx]);
                        // Busy is set before the task starts and cleared in its finally. No new
                        // sample, and so no ReadStage into the shared _depthBytes, begins while a
                        // worker still reads that buffer.
                        Interlocked.Exchange(ref _depthBusy, 1);
                        var bytes = _depthBytes; var est = _depth;
                        Task.Run(() =>
                        {
                            try
                            {
                                // UploadDepth reads exactly DepthW * DepthH values.
                                var u = new float[DepthW * DepthH];
                                // A result is published only when Run succeeds; otherwise the
                                // previous depth stays in use.
                                if (est.Run(bytes, u, out float conf)) { _depthPendingConf = conf; Volatile.Write(ref _depthResult, u); }
                            }
                            catch (Exception ex)
                            {
                                // Only the first depth error is reported, so a failure repeating
                                // on every sample does not flood Error.
                                if (!_depthErr) { _depthErr = true; Error?.Invoke("Depth mode: " + ex.Message); }
                            }
                            finally { Volatile.Write(ref _depthBusy, 0); }
                        });
                    }
                    _stageFull = true;
                }
                // Depth stays active between samples, using the confidence of the last uploaded
                // result.
                depthActive = _depthConf > 0;
            }
        }
        cb.Dp = depthActive ? new Vector4(_depthConf, 0.02f, 0.5f, 0) : default;

        // Threshold-downsample into A, blur horizontally into B, then vertically back into A, so
        // the bloom result ends up in _bA. The pyramid below follows the same pattern with a fixed
        // 1.5 offset.
        if (bloomOn)
        {
            Pass(_psBright, _srcSrv, _bARtv, hw, hh);        // threshold + downsample -> bloomA
            Pass(_psBlur, _bASrv, _bBRtv, hw, hh, new Vector2(bloomR, 0));
            Pass(_psBlur, _bBSrv, _bARtv, hw, hh, new Vector2(0, bloomR));
        }
        if (pyramidOn)
        {
            // все тонкие эффекты делят одну gaussian-пирамиду
            Pass(_psPlain, _srcSrv, _pARtv, hw, hh);
            Pass(_psBlur, _pASrv, _pBRtv, hw, hh, new Vector2(1.5f, 0));
            Pass(_psBlur, _pBSrv, _pARtv, hw, hh, new Vector2(0, 1.5f));
        }

        // final to back buffer
        Pass(_psFinal, _srcSrv, _backRtv, (uint)_w, (uint)_h,
             default, bloomOn ? _bASrv : null, pyramidOn ? _pASrv : null, depthActive ? _depthSrv : null);

        // Each pass copies the shared constants and sets its own texel size and blur direction: a
        // 960-wide target gives a texel width of 1/960. Three vertices with no vertex buffer draw
        // one full-target triangle. Inputs are unbound afterwards so a texture read here can be a
        // render target in the next pass.
        void Pass(ID3D11PixelShader ps, ID3D11ShaderResourceView t0, ID3D11RenderTargetView rtv,
                  uint w, uint h, Vector2 dir = default, ID3D11ShaderResourceView t1 = null, ID3D11ShaderResourceView t2 = null,
                  ID3D11ShaderResourceView t3 = null)
        {
            var c = cb;
            c.Texel = new Vector2(1f / w, 1f / h);
            c.Dir = dir;
            _ctx.UpdateSubresource(ref c, _cb);
            _ctx.OMSetRenderTargets(rtv);
            _ctx.RSSetViewport(0, 0, w, h);
            _ctx.PSSetShader(ps);
            _ctx.PSSetShaderResources(0, new[] { t0, t1 ?? _black, t2 ?? _black, t3 ?? _black });
            _ctx.Draw(3, 0);
            _ctx.PSSetShaderResources(0, new ID3D11ShaderResourceView[4]);
        }
    }

    // ---------------- depth mode ----------------
    private const int DepthW = DepthEstimator.W, DepthH = DepthEstimator.H;
    /// <summary>
    /// Created lazily by EnsureDepth on the first frame that needs depth, and kept until Dispose.
    /// </summary>
    private DepthEstimator _depth;
    private ID3D11Texture2D _dsTex, _depthTex;
    private ID3D11RenderTargetView _dsRtv;
    private ID3D11ShaderResourceView _depthSrv;
    private readonly ID3D11Texture2D[] _stage = new ID3D11Texture2D[2];
    private int _stageIdx;
    private bool _stageFull;
    /// <summary>
    /// An int so Interlocked and Volatile can hand it between the render thread and the depth
    /// worker.
    /// </summary>
    private int _depthBusy;
    private float[] _depthResult;
    private float _depthPendingConf, _depthConf;
    private long _lastDepthTick;
    private byte[] _depthBytes;
    private bool _depthErr;
    public bool DepthMode { get; set; }
    public int DepthFps { get; set; } = 12;
    /// <summary>
    /// Reports "starting" while depth mode is on but the estimator has not yet been created.
    /// </summary>
    public string DepthStatus => DepthMode ? (_depth?.Status ?? "starting") : "off";

    /// <summary>
    /// If the estimator is not Available, no GPU resources are made and the depth path stays idle.
    /// After the first successful call, _dsTex is set and the method returns at once. _depthBytes
    /// holds DepthW * DepthH pixels of 4 bytes, tightly packed.
    /// </summary>
    private void EnsureDepth()
    {
        _depth ??= new DepthEstimator(Path.Combine(AppContext.BaseDirectory, "Models", "depth_anything_v2_small.onnx"));
        if (!_depth.Available || _dsTex != null) return;
        _dsTex = _dev.CreateTexture2D(new Texture2DDescription(Format.B8G8R8A8_UNorm, DepthW, DepthH, 1, 1,
            BindFlags.RenderTarget, ResourceUsage.Default, CpuAccessFlags.None, 1, 0, ResourceOptionFlags.None));
        _dsRtv = _dev.CreateRenderTargetView(_dsTex);
        for (int i = 0; i < 2; i++)
            _stage[i] = _dev.CreateTexture2D(new Texture2DDescription(Format.B8G8R8A8_UNorm, DepthW, DepthH, 1, 1,
                BindFlags.None, ResourceUsage.Staging, CpuAccessFlags.Read, 1, 0, ResourceOptionFlags.None));
        _depthTex = _dev.CreateTexture2D(new Texture2DDescription(Format.R16_Float, DepthW, DepthH, 1, 1,
            BindFlags.ShaderResource, ResourceUsage.Dynamic, CpuAccessFlags.Write, 1, 0, ResourceOptionFlags.None));
        _depthSrv = _dev.CreateShaderResourceView(_depthTex);
        _depthBytes = new byte[DepthW * DepthH * 4];
    }

    /// <summary>
    /// RowPitch is in bytes, so dividing by 2 gives the row stride in Half elements. Rows may be
    /// padded beyond DepthW, and each row starts at its own pitch offset.
    /// </summary>
    private unsafe void UploadDepth(float[] r)
    {
        var m = _ctx.Map(_depthTex, 0, MapMode.WriteDiscard);
        try
        {
            for (int row = 0; row < DepthH; row++)
            {
                var dst = (Half*)m.DataPointer + row * ((long)m.RowPitch / 2);
                int srcBase = row * DepthW;
                for (int x = 0; x < DepthW; x++) dst[x] = (Half)r[srcBase + x];
            }
        }
        finally { _ctx.Unmap(_depthTex, 0); }
    }

    /// <summary>
    /// Copies row by row to strip the driver's pitch padding, leaving DepthW * 4 packed bytes per
    /// row in _depthBytes.
    /// </summary>
    private unsafe void ReadStage(ID3D11Texture2D st)
    {
        var m = _ctx.Map(st, 0, MapMode.Read);
        try
        {
            for (int row = 0; row < DepthH; row++)
                Marshal.Copy(m.DataPointer + (nint)(row * (long)m.RowPitch), _depthBytes, row * DepthW * 4, DepthW * 4);
        }
        finally { _ctx.Unmap(st, 0); }
    }

    /// <summary>
    /// Stop runs first so capture has ended before the device and context are released. The context
    /// is disposed before the device.
    /// </summary>
    public void Dispose()
    {
        Stop();
        _depth?.Dispose();
        _dsRtv?.Dispose(); _dsTex?.Dispose(); _depthSrv?.Dispose(); _depthTex?.Dispose();
        foreach (var t in _stage) t?.Dispose();
        _ctx?.Dispose();
        _dev?.Dispose();
    }
}
