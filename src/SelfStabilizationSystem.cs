namespace ImpactBlackout;

/// <summary>
/// Self-stabilization: while the body is in distress, pressing on the chest steadies it. Each
/// sensed chest press counts as one pulse and keeps the system active for a short while.
/// </summary>
internal sealed class SelfStabilizationSystem
{
    private const float Hold = 1.6f;
    private float _remaining;
    public bool Active => _remaining > 0;
    /// <summary>Advances once per press; readers compare it with the last value they saw.</summary>
    public int PulseSerial { get; private set; }

    /// <summary>
    /// A press counts only while enabled and in distress. Activity lapses 1.6 s after the last
    /// counted press, or at once when disabled or no longer needed.
    /// </summary>
    public void Tick(float dt, bool press, bool distressed, bool enabled)
    {
        if (!enabled || !distressed) { _remaining = 0; return; }
        _remaining = Math.Max(0, _remaining - dt);
        if (!press) return;
        _remaining = Hold;
        PulseSerial++;
    }
    public void Reset() => _remaining = 0;
}
