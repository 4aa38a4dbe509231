namespace ImpactBlackout;

readonly record struct HeartbeatPulse(bool Lub, bool Dub, float Envelope);

/// <summary>
/// Phase accumulator for the two-part heartbeat. It integrates the tempo over each frame interval,
/// with the interval capped, instead of sampling an offset from the last beat. Non-finite or
/// reversed times start a fresh clock. The second beat follows the first by a pitch-scaled offset
/// and is dropped if it is reported too late.
/// </summary>
internal sealed class HeartbeatClock
{
    internal const double DubOffset = .145;
    private double _lastTime = double.NegativeInfinity;
    private double _lubAt = double.NegativeInfinity;
    private double _dubAt = double.NegativeInfinity;
    private double _phase;
    private bool _dubPending;

    internal HeartbeatPulse Advance(double now, float bpm, float pitch)
    {
        // NaN or backward time restarts the clock with no pulse.
        if (!double.IsFinite(now) || now < _lastTime) { Reset(); return default; }
        var elapsed = now - _lastTime;
        // On the first call elapsed is infinite, so phase is set to 1 and a beat fires at once.
        // The .25 s cap means a stall at 60 bpm adds at most .25 phase.
        _phase = double.IsFinite(elapsed) ? _phase + Math.Min(elapsed, .25) * bpm / 60 : 1;
        _lastTime = now;
        // The second beat is reported only within 80 ms after it falls due.
        var dub = _dubPending && now >= _dubAt && now - _dubAt <= .08;
        // Anti-backlog: a long stall cannot later flood the channel with catch-up pulses.
        if (now >= _dubAt) _dubPending = false;
        var lub = _phase >= 1;
        if (lub)
        {
            // Keeps only the fraction, so one call yields at most one first beat.
            _phase -= Math.Floor(_phase); _lubAt = now;
            // At pitch 1.07 the second beat follows after about .136 s.
            _dubAt = now + DubOffset / pitch; _dubPending = true;
        }
        // Each ripple is a squared sine lasting 130 ms. The second beat's ripple is scaled to 62%.
        return new(lub, dub, Math.Max(Ripple(now - _lubAt), .62f * Ripple(now - _dubAt)));
    }

    internal void Reset() { _lastTime = _lubAt = _dubAt = double.NegativeInfinity; _phase = 0; _dubPending = false; }

    private static float Ripple(double elapsed)
    {
        if (elapsed <= 0 || elapsed >= .13) return 0;
        var y = MathF.Sin((float)(elapsed / .13) * MathF.PI);
        return y * y;
    }
}
