using System;
using System.Linq;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace RobloShaders.Engine;

/// <summary>
/// Generic monocular relative-depth model wrapper (e.g. Depth-Anything-V2-Small) via ONNX Runtime,
/// using DirectML when available and CPU otherwise.
/// Produces a per-pixel map where "deep" = near = high value, normalises it robustly, fits the ground
/// slope over the lower half of the frame and outputs each pixel's offset from that fit, temporally smoothed.
/// The input is a W x H BGRA frame.
/// </summary>
public sealed class DepthEstimator : IDisposable
{
    // Default input dims (W x H); the actual model input dims are read from metadata.
    public const int W = 448, H = 252;
    private InferenceSession? _s;
    private string _inName = "";
    private int _mw = W, _mh = H; // actual model input dims read from metadata at runtime
    private float[]? _prev;

    // Normalisation constants (standard ImageNet stats)
    private static readonly float[] Mean = { 0.485f, 0.456f, 0.406f };
    private static readonly float[] Std = { 0.229f, 0.224f, 0.225f };

    // Fixed seed for deterministic RANSAC
    private readonly Random _rng = new Random(12345);

    public bool Available => _s != null;
    public string Status { get; private set; } = "not loaded";

    public DepthEstimator(string modelPath)
    {
        try
        {
            if (!System.IO.File.Exists(modelPath)) { Status = "model file missing - run build.ps1 or see DEPTH-MODE-NOTES.md"; return; }
            var opts = new SessionOptions();
            string prov = "CPU";
            // If the DirectML provider cannot be added the session is created on CPU, and Status
            // reports which one is used.
            try { opts.AppendExecutionProvider_DML(0); prov = "DirectML"; }
            catch { /* stays CPU */ }
            _s = new InferenceSession(modelPath, opts);
            _inName = _s.InputMetadata.Keys.First();
            // Read actual model input dims (some depth models take other sizes). Non-positive
            // dims (symbolic/dynamic, -1 or 0) keep the defaults.
            var dim = _s.InputMetadata[_inName].Dimensions;
            if (dim.Length == 4)
            {
                // Dims are NCHW, so index 2 is height and index 3 width.
                if (dim[2] > 0) _mh = dim[2];
                if (dim[3] > 0) _mw = dim[3];
            }
            Status = $"ready ({prov}, {_mw}x{_mh})";
        }
        catch (Exception e) { Status = "failed: " + e.Message; _s = null; }
    }

    private static float Lerp(float a, float b, float t) => a + (b - a) * t;

    /// <summary>Run on one BGRA frame (W x H). Writes each pixel's offset from the fitted ground slope,
    /// clamped to -1..1, into offsets (length W*H). conf = separation quality; when it is 0 offsets is left unchanged.</summary>
    public bool Run(byte[] bgra, float[] offsets, out float conf)
    {
        // Set first so every early return reports zero confidence.
        conf = 0;
        if (_s == null) return false;

        // ---- 1. Resize W x H -> (_mw x _mh), NCHW ImageNet-normalised, fed in model (read) dims ----
        var t = new DenseTensor<float>(new[] { 1, 3, _mh, _mw });
        var buf = t.Buffer.Span;
        int plane = _mw * _mh;
        for (int oy = 0; oy < _mh; oy++)
        {
            // Pixel-centre mapping: output pixel oy samples source row (oy + 0.5) * H / _mh - 0.5,
            // so both grids share edges; clamping keeps taps inside the frame at the borders.
            float fy = (oy + 0.5f) * H / (float)_mh - 0.5f;
            int y0 = (int)Math.Clamp(MathF.Floor(fy), 0, H - 1);
            int y1 = Math.Min(y0 + 1, H - 1);
            float ty = Math.Clamp(fy - y0, 0f, 1f);
            for (int ox = 0; ox < _mw; ox++)
            {
                float fx = (ox + 0.5f) * W / (float)_mw - 0.5f;
                int x0 = (int)Math.Clamp(MathF.Floor(fx), 0, W - 1);
                int x1 = Math.Min(x0 + 1, W - 1);
                float tx = Math.Clamp(fx - x0, 0f, 1f);
                for (int c = 0; c < 3; c++)
                {
                    // B,G,R byte order in bgra, model expects R,G,B
                    int bi = 2 - c;
                    float p00 = bgra[(y0 * W + x0) * 4 + bi];
                    float p01 = bgra[(y0 * W + x1) * 4 + bi];
                    float p10 = bgra[(y1 * W + x0) * 4 + bi];
                    float p11 = bgra[(y1 * W + x1) * 4 + bi];
                    float top = Lerp(p00, p01, tx);
                    float bot = Lerp(p10, p11, tx);
                    float val = Lerp(top, bot, ty);
                    // Channel-planar layout: each of R, G, B fills its own _mw*_mh block, matching
                    // the NCHW shape of t.
                    buf[c * plane + oy * _mw + ox] = (val / 255f - Mean[c]) / Std[c];
                }
            }
        }

        float[] depth;                 // row-major [h][w]; high value = near
        using (var res = _s.Run(new[] { NamedOnnxValue.CreateFromTensor(_inName, t) }))
            depth = res.First().AsTensor<float>().ToArray();
        // The output is read as a flat _mw x _mh grid; a shorter tensor would index out of range
        // in the upsample.
        if (depth.Length < _mw * _mh) return false; // unexpected output tensor; don't feed garbage downstream

        // ---- 2. Bilinear upsample model output (_mw x _mh) back to W x H ----
        var d = new float[W * H];
        for (int oy = 0; oy < H; oy++)
        {
            float fy = (oy + 0.5f) * _mh / (float)H - 0.5f;
            int y0 = (int)Math.Clamp(MathF.Floor(fy), 0, _mh - 1);
            int y1 = Math.Min(y0 + 1, _mh - 1);
            float ty = Math.Clamp(fy - y0, 0f, 1f);
            for (int ox = 0; ox < W; ox++)
            {
                float fx = (ox + 0.5f) * _mw / (float)W - 0.5f;
                int x0 = (int)Math.Clamp(MathF.Floor(fx), 0, _mw - 1);
                int x1 = Math.Min(x0 + 1, _mw - 1);
                float tx = Math.Clamp(fx - x0, 0f, 1f);
                float top = Lerp(depth[y0 * _mw + x0], depth[y0 * _mw + x1], tx);
                float bot = Lerp(depth[y1 * _mw + x0], depth[y1 * _mw + x1], tx);
                d[oy * W + ox] = Lerp(top, bot, ty); // deep = near
            }
        }

        // ---- 3. Robust normalisation (2nd..98th percentile) ----
        var samp = new List<float>(d.Length / 5 + 1);
        for (int i = 0; i < d.Length; i += 5) samp.Add(d[i]);
        samp.Sort();
        // Sampling every 5th pixel keeps the sort cheap; at 448x252 that is 22,579 values, with lo
        // at index 451 and hi at index 22,127.
        float lo = samp[(int)(samp.Count * 0.02f)];
        float hi = samp[(int)(samp.Count * 0.98f)];
        // The 1e-4 floor keeps a near-uniform frame from dividing by zero; such a frame then maps
        // mostly to 0 or 1.
        float inv = 1f / Math.Max(hi - lo, 1e-4f);
        for (int i = 0; i < d.Length; i++)
            d[i] = Math.Clamp((d[i] - lo) * inv, 0f, 1f);

        // ---- 4. RANSAC on bottom-half samples (y >= H/2), depth = p*y + q ----
        var xs = new List<float>();
        var ys = new List<float>();
        for (int oy = H / 2; oy < H; oy += 3)
            for (int ox = 0; ox < W; ox += 4)
            {
                // Row position is normalised by H - 1 so the fit uses the same scale as the
                // per-pixel pass below.
                xs.Add(oy / (float)(H - 1));      // row position y in [0.5, 1]
                ys.Add(d[oy * W + ox]);
            }

        int bestCount = -1;
        float bp = 0f, bq = 0f;
        for (int iter = 0; iter < 100; iter++)
        {
            int a = _rng.Next(xs.Count), b = _rng.Next(xs.Count);
            // Pairs on nearly the same row give an unstable or infinite slope; 0.05 of the
            // normalised height is about 12 rows at H = 252.
            if (Math.Abs(xs[a] - xs[b]) < 0.05f) continue;
            float cp = (ys[a] - ys[b]) / (xs[a] - xs[b]);
            float cq = ys[a] - cp * xs[a];
            int cc = 0;
            for (int i = 0; i < xs.Count; i++)
                if (Math.Abs(ys[i] - (cp * xs[i] + cq)) < 0.03f) cc++;
            if (cc > bestCount) { bestCount = cc; bp = cp; bq = cq; }
        }
        // bestCount stays -1 only when every one of the 100 draws picked rows closer than 0.05
        // apart; offsets and _prev are left untouched in that case.
        if (bestCount < 0) return true; // degenerate; no usable sample pair, conf stays 0

        // ---- Least-squares refine over inliers, tolerance 0.03 ----
        double S = 0, Y = 0, S2 = 0, SY = 0;
        int nn = 0;
        for (int i = 0; i < xs.Count; i++)
        {
            if (Math.Abs(ys[i] - (bp * xs[i] + bq)) < 0.03f)
            {
                S += xs[i]; Y += ys[i];
                S2 += xs[i] * xs[i]; SY += xs[i] * ys[i];
                nn++;
            }
        }
        double denom = nn * S2 - S * S;
        // The refit needs more than 8 inliers and a non-degenerate spread of rows; otherwise the
        // RANSAC line is kept as is.
        if (nn > 8 && Math.Abs(denom) > 1e-9)
        {
            bp = (float)((nn * SY - S * Y) / denom);
            bq = (float)((Y - bp * S) / nn);
        }

        // Uses the RANSAC inlier count, not nn from the refit, so confidence reflects the sampled
        // consensus.
        float inlierFrac = bestCount / (float)xs.Count;
        // A flat or inverted ground slope gives no confidence.
        conf = bp < 0.05f ? 0f : Math.Clamp((inlierFrac - 0.20f) / 0.35f, 0f, 1f);
        if (conf <= 0f)
        {
            _prev = null;
            return true;
        }
        for (int oy = 0; oy < H; oy++)
        {
            float y = oy / (float)(H - 1);
            for (int ox = 0; ox < W; ox++)
            {
                float expParallax = bp * y + bq;
                // Dividing by bp rescales the offset into units of the fitted slope; bp is at
                // least 0.05 here, so the divisor stays bounded away from zero and the result is
                // at most 20x the raw gap before clamping.
                float parallax = (d[oy * W + ox] - expParallax) / bp;
                parallax = Math.Clamp(parallax, -1f, 1f);
                // Equal-weight blend with the previous frame's output; _prev was cleared whenever
                // confidence dropped to 0, so smoothing restarts after a frame with no usable
                // ground fit.
                if (_prev != null) parallax = Lerp(_prev[oy * W + ox], parallax, 0.5f);
                offsets[oy * W + ox] = parallax;
            }
        }
        // Cloned so the history holds this frame's smoothed values, not a reference the caller may
        // overwrite in offsets.
        _prev = (float[])offsets.Clone();
        return true;
    }

    public void Dispose() { _s?.Dispose(); _s = null; }
}
