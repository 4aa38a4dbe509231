/*
 * Drives two timed screen and sound effects: Splatter ages two blood splashes that hold at full
 * strength, build up a run offset and then fade, and HeartClock turns a beat rate into beat events
 * plus a decaying pulse. Both ignore non-positive steps and cap each step at 0.1 seconds.
 */
namespace ImpactBlackout;

/// Two blood splashes on the screen that hold, run and fade out.
internal struct Splatter
{
    /// <summary>
    /// Alpha stays at Strength for Hold seconds, then falls to zero over Fade more; at Age 6 the
    /// fade term is 1 - 3.5 / 7 = 0.5.
    /// </summary>
    internal const float Hold = 2.5f;
    internal const float Fade = 7f;
    internal const float RunSpeed = 0.012f;

    internal Slot A;
    internal Slot B;
    private int next;

    internal bool Visible => A.Alpha > 0f || B.Alpha > 0f;

    internal void Clear() => this = default;

    private static void Step(ref Slot s, float dt)
    {
        // The negated test also stops a NaN alpha, and a slot that reaches zero stops ageing until
        // its fields are set again.
        if (!(s.Alpha > 0f)) return;
        s.Age += dt;
        s.Run += RunSpeed * dt * s.Strength;
        float fade = s.Age <= Hold ? 1f : 1f - (s.Age - Hold) / Fade;
        s.Alpha = fade > 0f ? s.Strength * Concussion.Smooth(fade) : 0f;
    }

    internal void Tick(float dt)
    {
        if (!(dt > 0f)) return;
        dt = System.MathF.Min(dt, 0.1f);
        Step(ref A, dt);
        Step(ref B, dt);
    }

    internal struct Slot
    {
        internal float Alpha;
        internal float Age;
        internal float Run;
        internal float Strength;
        internal float Angle;
        internal int Variant;
    }
}

/// Counts heartbeats at a given rate and reports each beat.
internal struct HeartClock
{
    private float phase;
    private float since;

    /// <summary>
    /// Equals 1 at a beat and decays with time; since is capped at 10, so after Reset the pulse is
    /// near zero.
    /// </summary>
    internal float Pulse => System.MathF.Exp(-7f * since);

    internal void Reset()
    {
        // A phase just under 1 makes the first beat fire on the first tick with a positive rate.
        phase = 0.999f;
        since = 10f;
    }

    internal bool Tick(float dt, float bpm)
    {
        if (!(dt > 0f)) return false;
        dt = System.MathF.Min(dt, 0.1f);
        since = System.MathF.Min(10f, since + dt);
        if (!(bpm > 0f) || !float.IsFinite(bpm))
        {
            phase = 0.999f;
            return false;
        }
        phase += dt * bpm / 60f;
        if (phase < 1f) return false;
        // At most one beat is reported per tick, and Floor drops any further whole beats.
        phase -= System.MathF.Floor(phase);
        since = 0f;
        return true;
    }
}
