/*
 * Measures the local player's damage per second. Add puts each hit into a 5 s window. Current
 * divides the window's sum by the time since the burst began, clamped to 1–5 s. MaxDps is the
 * largest Current recorded at hits in the last 30 s. Total sums the whole session, which Tick
 * resets after 20 s with no combat.
 */
using System.Collections.Generic;

namespace Brimevel.Iconsee;

internal sealed class DpsMeter
{
    internal const float WindowSeconds = 5f;
    internal const float MaxWindowSeconds = 30f;
    internal const float LeaveSeconds = 20f;

    private readonly Queue<Sample> _window = new();
    private double _windowSum;

    private readonly Queue<Sample> _peaks = new();
    private float _maxDps;
    internal double MaxDps => _maxDps;

    private double _total;
    private float _start;
    private float _lastCombat;
    private float _burstStart;
    private bool _session;

    internal double Total => _total;
    internal bool HasData => _session;

    private struct Sample { public float T; public float Amount; }

    /// <summary>
    /// The first call starts a session; later calls only move the last-combat time forward.
    /// </summary>
    internal void Touch(float now)
    {
        if (!_session) { _session = true; _start = now; _lastCombat = now; return; }
        if (now > _lastCombat) _lastCombat = now;
    }

    internal void Add(float amount, float now)
    {
        if (float.IsNaN(amount) || float.IsInfinity(amount) || amount <= 0f) return;
        Touch(now);
        Prune(now);
        // An empty window after pruning means a new burst, so its start restarts the rate
        // denominator.
        if (_window.Count == 0) _burstStart = now;
        _total += amount;
        _window.Enqueue(new Sample { T = now, Amount = amount });
        _windowSum += amount;
        RecordPeak(now);
    }

    internal void Tick(float now)
    {
        if (!_session) return;
        if (now - _lastCombat > LeaveSeconds) Reset();
    }

    private void Prune(float now)
    {
        while (_window.Count > 0 && now - _window.Peek().T > WindowSeconds)
            _windowSum -= _window.Dequeue().Amount;
        // Resets the sum to exactly 0 when empty or negative, so float drift can't build up.
        if (_window.Count == 0 || _windowSum < 0) _windowSum = 0;
    }

    private void RecordPeak(float now)
    {
        while (_peaks.Count > 0 && now - _peaks.Peek().T > MaxWindowSeconds) _peaks.Dequeue();
        // Peaks are sampled only when damage is added, so MaxDps reflects rates at hit times.
        _peaks.Enqueue(new Sample { T = now, Amount = (float)Current(now) });
        float m = 0f;
        foreach (var s in _peaks) if (s.Amount > m) m = s.Amount;
        _maxDps = m;
    }

    internal double Current(float now)
    {
        if (!_session) return 0;
        Prune(now);
        if (_windowSum <= 0) return 0;
        // For example, 30 damage since a burst start 2 s ago gives 15. A lone hit of 12 uses the 1
        // s floor and gives 12, and long bursts divide by 5.
        var denom = now - _burstStart;
        if (denom < 1f) denom = 1f;
        if (denom > WindowSeconds) denom = WindowSeconds;
        return _windowSum / denom;
    }

    internal void Reset()
    {
        _window.Clear();
        _windowSum = 0;
        _peaks.Clear();
        _maxDps = 0f;
        _total = 0;
        _start = 0;
        _lastCombat = 0;
        _burstStart = 0;
        _session = false;
    }
}
