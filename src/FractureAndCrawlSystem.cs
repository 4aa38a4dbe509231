/*
 * Keeps injury state as plain numbers: fracture levels from 0 to 1 and timers in seconds that Tick
 * counts down to zero. Land and Hit convert events into injuries, Treat starts the splint and
 * drowsiness timers, and Heal zeroes levels and timers but keeps LimpSide. Crawl and Load are
 * computed on each read.
 */
namespace ImpactBlackout;

/// <summary>
/// Tracks leg and arm fractures, stingers, and the adrenaline, splint and drowsiness timers.
/// Fractures only worsen until healed.
/// </summary>
internal sealed class FractureAndCrawlSystem
{
    public float Legs { get; private set; }
    public float LeftArm { get; private set; }
    public float RightArm { get; private set; }
    public float Adrenaline { get; private set; }
    public float Splint { get; private set; }
    public float Drowsy { get; private set; }
    public float LeftStinger { get; private set; }
    public float RightStinger { get; private set; }
    public float LimpSide { get; private set; } = 1;
    /// <summary>
    /// Only legs at 0.9 or more force crawling, so the 0.52 injury never does; adrenaline or a
    /// splint suspends crawling while its timer runs.
    /// </summary>
    public bool Crawl => Legs >= .9f && Adrenaline <= 0 && Splint <= 0;
    public float Load => Legs * .35f + (LeftArm + RightArm) * .22f;

    public bool Land(LandingEvidence landing, float threshold, float dropThreshold, bool adrenaline, float side = 0)
    {
        // Drops under 2.5 m never injure. With thresholds of 4 m and 9, a 5 m drop at speed 8
        // gives 0.52, while a 6 m drop or a speed of 11 shatters.
        if (!landing.Landed || landing.DropMeters < 2.5f) return false;
        if (landing.DropMeters >= dropThreshold + 1.5f || landing.PeakDownwardSpeed >= threshold + 2) return InjureLegs(true, adrenaline, side);
        return (landing.DropMeters >= dropThreshold || landing.PeakDownwardSpeed >= threshold) && InjureLegs(false, adrenaline, side);
    }

    public bool InjureLegs(bool shatter, bool adrenaline, float side)
    {
        // Levels only rise: an injury no worse than the current one returns false and leaves
        // LimpSide unchanged.
        var target = shatter ? 1f : .52f; if (target <= Legs) return false;
        if (side != 0) LimpSide = Math.Sign(side);
        if (shatter) Shatter(adrenaline); else Legs = target; return true;
    }

    public int Hit(InjuryZone zones, float severity, bool stingers)
    {
        var newly = 0;
        if ((zones & InjuryZone.LeftArm) != 0)
        {
            // A strike of 0.16 or more restarts the stinger at 6 + 6 x severity seconds, replacing
            // rather than adding; an arm breaks once, at 0.72, and the return counts new breaks.
            if (stingers && severity >= .16f) LeftStinger = 6 + 6 * severity;
            if (severity >= .72f && LeftArm == 0) { LeftArm = 1; newly++; }
        }
        if ((zones & InjuryZone.RightArm) != 0)
        {
            if (stingers && severity >= .16f) RightStinger = 6 + 6 * severity;
            if (severity >= .72f && RightArm == 0) { RightArm = 1; newly++; }
        }
        return newly;
    }

    public void Shatter(bool adrenaline = true) { Legs = 1; Splint = 0; Adrenaline = adrenaline ? 12 : 0; }

    public bool Treat()
    {
        var crawl = Legs >= .9f;
        // Drowsy is set even when no splint is applied.
        if (crawl) Splint = 30; Drowsy = 13.5f; return crawl;
    }

    public void Tick(float delta, bool adrenalineEnabled)
    {
        Adrenaline = adrenalineEnabled ? Decay(Adrenaline, delta) : 0;
        Splint = Decay(Splint, delta); Drowsy = Decay(Drowsy, delta);
        LeftStinger = Decay(LeftStinger, delta); RightStinger = Decay(RightStinger, delta);
    }

    public void Heal() { Legs = LeftArm = RightArm = Adrenaline = Splint = Drowsy = LeftStinger = RightStinger = 0; }
    private static float Decay(float value, float delta) => Math.Max(0, value - delta);
}
