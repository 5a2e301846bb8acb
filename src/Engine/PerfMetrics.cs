/*
 * Counts captured and presented frames under one lock and turns them into rolling rates and
 * frame-time figures. OnCapture and OnPresent timestamp each event into one-second queues, and
 * OnPresent also stores the gap since the previous present in a 600-slot ring and smooths CPU time
 * and latency. Read trims both queues, so their counts are frames in the last second, and derives
 * the average frame time, the 1% low FPS and the spike count from the ring. Reset clears the
 * counters, queues and ring but keeps the smoothed CPU and latency values.
 */
using System.Diagnostics;

namespace RobloShaders.Engine;

// Thread-safe FPS / frame-time / latency counters.
public sealed class PerfMetrics
{
    public sealed record Snapshot(
        double CaptureFps, double OverlayFps,
        double AvgFrameMs, double Low1PctFps, int Spikes,
        double CpuMs, double LatencyMs,
        long Captured, long Presented, long DroppedStale, long DroppedCap);

    private readonly object _l = new();
    private readonly Queue<long> _cap = new();
    private readonly Queue<long> _ovl = new();
    private readonly double[] _ring = new double[600];
    private int _ri, _rn;
    private long _lastPresent;
    private double _cpuMs, _latMs;

    public long CapturedTotal, PresentedTotal, DroppedStale, DroppedCap;

    public void Reset()
    {
        lock (_l) { _cap.Clear(); _ovl.Clear(); _ri = _rn = 0; _lastPresent = 0; CapturedTotal = PresentedTotal = DroppedStale = DroppedCap = 0; }
    }

    public void OnCapture(int staleSkipped)
    {
        long now = Stopwatch.GetTimestamp();
        lock (_l) { _cap.Enqueue(now); CapturedTotal++; DroppedStale += staleSkipped; Trim(_cap, now); }
    }
    public void OnCapDrop() { lock (_l) DroppedCap++; }

    public void OnPresent(double cpuMs, double latencyMs)
    {
        long now = Stopwatch.GetTimestamp();
        lock (_l)
        {
            _ovl.Enqueue(now); PresentedTotal++; Trim(_ovl, now);
            if (_lastPresent != 0)
            {
                // Gap to the previous present in milliseconds; the first present after a reset
                // only sets _lastPresent, because there is no earlier one to measure from.
                _ring[_ri] = (now - _lastPresent) * 1000.0 / Stopwatch.Frequency;
                _ri = (_ri + 1) % _ring.Length; _rn = Math.Min(_rn + 1, _ring.Length);
            }
            _lastPresent = now;
            _cpuMs = _cpuMs * 0.9 + cpuMs * 0.1;
            // A latency below 0 or above 1000 ms leaves the average unchanged, so one bad sample
            // does not skew it.
            _latMs = latencyMs < 0 || latencyMs > 1000 ? _latMs : _latMs * 0.9 + latencyMs * 0.1;
        }
    }

    private static void Trim(Queue<long> q, long now)
    {
        while (q.Count > 0 && now - q.Peek() > Stopwatch.Frequency) q.Dequeue();
    }

    public Snapshot Read()
    {
        lock (_l)
        {
            long now = Stopwatch.GetTimestamp();
            Trim(_cap, now); Trim(_ovl, now);
            var sorted = _ring.Take(_rn).OrderByDescending(x => x).ToArray();
            double avg = _rn == 0 ? 0 : _ring.Take(_rn).Average();
            // Averages the slowest 1% of gaps, at least one; with 600 gaps the 6 slowest are used,
            // and a 40 ms mean among them gives 25 FPS.
            double p1 = sorted.Length == 0 ? 0 : sorted.Take(Math.Max(1, sorted.Length / 100)).Average();
            // A spike is any gap longer than twice the mean gap.
            int spikes = avg == 0 ? 0 : sorted.Count(x => x > avg * 2);
            return new Snapshot(_cap.Count, _ovl.Count, avg, p1 > 0 ? 1000.0 / p1 : 0, spikes,
                                _cpuMs, _latMs, CapturedTotal, PresentedTotal, DroppedStale, DroppedCap);
        }
    }
}
