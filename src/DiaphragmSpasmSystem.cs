namespace ImpactBlackout;

internal sealed class DiaphragmSpasmSystem
{
    public float Remaining { get; private set; }
    public bool Active => Remaining > 0;
    // A short-lived further reduction, independent of the oxygen already held
    // in the lungs.
    public float OxygenDrain => Active ? .155f : 0;

    /// <summary>
    /// Does not restart while active. Lasts 4 to 7 s depending on severity.
    /// </summary>
    public bool Start(float severity)
    {
        if (Active) return false;
        Remaining = 4f + 3f * Math.Clamp(severity, 0, 1);
        return true;
    }
    /// <summary>
    /// Returns true only on the tick that ends the spasm.
    /// </summary>
    public bool Tick(float dt)
    {
        if (!Active) return false;
        Remaining = Math.Max(0, Remaining - dt);
        return !Active;
    }
    public void Clear() => Remaining = 0;
}
