/*
 * Tests the frame metrics and the depth estimator. The PerfMetrics tests feed it capture, drop and
 * present events, some spaced with real sleeps, then check the counters, rates, spike and 1% low
 * figures and the averaged render and latency times. The DepthEstimator tests use synthetic frames
 * and a generated model file: a rising frame must give offsets and confidence, while a flat frame,
 * a missing model or a corrupt model must leave the output untouched.
 */
using RobloShaders.Engine;
using Xunit;

namespace RobloShaders.Tests;

public class PerfMetricsTests
{
    [Fact]
    public void Read_CountsRatesAndDrops_AndResetClearsThem()
    {
        var m = new PerfMetrics();
        // Only the first capture passes 2, which shows up as the two stale drops.
        for (int i = 0; i < 5; i++) m.OnCapture(i == 0 ? 2 : 0);
        m.OnCapDrop();
        m.OnPresent(1, 1);
        var r = m.Read();
        Assert.Equal((5L, 1L, 2L, 1L), (r.Captured, r.Presented, r.DroppedStale, r.DroppedCap));
        // Rates count the last second only; a slow machine may already have let some fall out.
        Assert.InRange(r.CaptureFps, 1, 5);
        Assert.InRange(r.OverlayFps, 0, 1);

        m.Reset();
        r = m.Read();
        Assert.Equal((0d, 0d, 0L, 0L, 0L, 0L, 0d), (r.CaptureFps, r.OverlayFps, r.Captured, r.Presented, r.DroppedStale, r.DroppedCap, r.AvgFrameMs));
    }

    [Fact]
    public void Read_FindsTheSlowFrames()
    {
        var m = new PerfMetrics();
        m.OnPresent(1, 1);
        // Makes 21 presents about 4 ms apart, followed by a single 120 ms gap.
        for (int i = 0; i < 20; i++) { Thread.Sleep(4); m.OnPresent(1, 1); }
        Thread.Sleep(120);
        m.OnPresent(1, 1);
        var r = m.Read();
        // The 120 ms gap is more than twice the average and is the 1% low on its own.
        Assert.True(r.Spikes >= 1);
        Assert.True(r.AvgFrameMs >= 4);
        // 1000 / 120 ≈ 8.33 fps is the rate of the one long gap, and the 0.01 covers rounding.
        Assert.True(r.Low1PctFps > 0 && r.Low1PctFps <= 1000.0 / 120 + 0.01);
        Assert.True(r.Low1PctFps < 1000.0 / r.AvgFrameMs);
    }

    [Fact]
    public void Latency_IgnoresOutliers_AndBothFiguresAreMovingAverages()
    {
        var m = new PerfMetrics();
        m.OnPresent(10, 10);
        m.OnPresent(10, -5);
        m.OnPresent(10, 5000);
        var r = m.Read();
        // Both figures fit an average that moves a tenth of the way from zero. Render goes 1.0,
        // 1.9, 2.71, while latency takes only the first 10 and gives 1.0, since -5 and 5000 are
        // dropped.
        Assert.Equal(1.0, r.LatencyMs, 6);
        Assert.Equal(2.71, r.CpuMs, 6);
    }
}

public class DepthEstimatorTests
{
    const int W = DepthEstimator.W, H = DepthEstimator.H;

    static byte[] Frame(Func<int, byte> rowValue)
    {
        // Each pixel takes four bytes: the first three hold the row's value and the fourth stays
        // 0.
        var f = new byte[W * H * 4];
        for (int y = 0; y < H; y++)
            for (int x = 0; x < W; x++)
                f[(y * W + x) * 4] = f[(y * W + x) * 4 + 1] = f[(y * W + x) * 4 + 2] = rowValue(y);
        return f;
    }

    [Fact]
    public void RealModel_FitsTheGround_OnARisingFrame_AndNotOnAFlatOne()
    {
        TestData.Fresh();
        var path = Path.Combine(TestData.Root, "mean.onnx");
        OnnxModel.WriteChannelMean(path, H, W);
        using var d = new DepthEstimator(path);
        Assert.Equal("ready (CPU, 448x252)", d.Status);

        var offsets = new float[W * H];
        // Rows rise from 0 at the top to 255 at the bottom.
        Assert.True(d.Run(Frame(y => (byte)(y * 255 / (H - 1))), offsets, out float conf));
        Assert.True(conf > 0);
        Assert.All(offsets, v => Assert.InRange(v, -1f, 1f));

        // The sevens show whether Run writes offsets: a flat frame gives no confidence and leaves
        // them as they were.
        Array.Fill(offsets, 7f);
        Assert.True(d.Run(Frame(_ => 128), offsets, out conf));
        Assert.Equal(0f, conf);
        Assert.All(offsets, v => Assert.Equal(7f, v));
    }

    [Fact]
    public void MissingOrCorruptModel_IsReported_AndRunDoesNothing()
    {
        TestData.Fresh();
        using var missing = new DepthEstimator(Path.Combine(TestData.Root, "none.onnx"));
        Assert.StartsWith("model file missing", missing.Status);
        Assert.False(missing.Run(new byte[W * H * 4], new float[W * H], out _));

        var bad = Path.Combine(TestData.Root, "bad.onnx");
        File.WriteAllBytes(bad, new byte[] { 1, 2, 3, 4, 5 });
        using var corrupt = new DepthEstimator(bad);
        Assert.StartsWith("failed: ", corrupt.Status);
        Assert.False(corrupt.Available);
        Assert.False(corrupt.Run(new byte[W * H * 4], new float[W * H], out _));
    }
}
