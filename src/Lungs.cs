/*
 * Works out how hard she needs to breathe from blood loss, wounds, pain, air debt, heart state and
 * running, and turns that need into breath cues. Demand gives a target from 0 to 1, Lungs.Tick
 * eases Need toward it, and the breath rate and loudness follow from Need. Flow decides whether
 * breaths are held, agonal or normal.
 */
namespace ImpactBlackout;

/// How hard she needs to breathe, and when each breath is heard.
internal struct Lungs
{
    internal const float RestRate = 12f;
    internal const float MaxRate = 44f;
    internal const float InShare = 0.4f;
    internal const float Audible = 0.15f;
    internal const float IdleNeed = 0.25f;

    private float phase;
    private float wait;

    internal float Need { get; private set; }

    /// Breaths a minute.
    internal float Rate => RestRate + 32f * Need * System.MathF.Sqrt(Need);

    internal float Gain => Concussion.Smooth((Need - Audible) / 0.45f);

    internal void Clear() => this = default;

    internal static float Demand(float bloodLost, float health, float pain, float airDebt, float speed, float heart, bool idle) =>
        Demand(bloodLost, health, pain, airDebt, speed, heart, idle, 1f);

    internal static float Demand(float bloodLost, float health, float pain, float airDebt, float speed, float heart, bool idle, float capacity)
    {
        // A capacity below 0.5, NaN or infinite counts as 1.
        if (!(capacity >= 0.5f) || !float.IsFinite(capacity)) capacity = 1f;

        float bleeding = Concussion.Smooth((Clean(bloodLost) - 0.08f) / 0.5f);
        float wounds = 0.75f * Concussion.Smooth((0.5f - (float.IsFinite(health) ? health : 1f)) / 0.4f);
        // The strongest single cause sets the need, and the causes are not added together.
        float need = System.MathF.Max(
            System.MathF.Max(bleeding, wounds),
            System.MathF.Max(0.55f * Clean(pain), System.MathF.Max(Clean(airDebt), Clean(heart))));

        // Running adds to the need, more so when she is already struggling.
        float running = Concussion.Smooth(((float.IsFinite(speed) ? speed : 0f) - 1.5f) / 4f);
        // Dividing by capacity, capped at 1.5, makes small lungs such as 0.78 add more for the
        // same run.
        need += running * (need > 0.1f ? 0.45f : 0.12f) / System.MathF.Min(capacity, 1.5f);
        if (idle) need = System.MathF.Max(need, IdleNeed);
        return System.Math.Clamp(need, 0f, 1f);
    }

    /// <summary>
    /// Turns the heart's stage into a breathing demand; any other stage adds none.
    /// </summary>
    internal static float Heart(in Circulation h) => h.Stage switch
    {
        Pulse.Angina => h.Atypical ? 0.95f : 0.65f,
        Pulse.Faint => 0.35f,
        Pulse.Waking => 0.55f,
        Pulse.Fainted => 0.2f,
        _ => 0f,
    };

    /// <summary>
    /// Held is checked first, so a covered airway beats an arrest.
    /// </summary>
    internal static Airflow Flow(in Airway w, in Circulation h, in SecondImpact s, in Stroke k)
    {
        if (w.Covered || h.Stage == Pulse.Dying || s.Stage == Collapse.Final || k.Dying)
            return Airflow.Held;
        if (h.Stage == Pulse.Arrest || s.Stage == Collapse.Herniating || k.Collapsed)
            return Airflow.Agonal;
        return Airflow.Normal;
    }

    private static float Clean(float v) => !float.IsFinite(v) ? 0f : System.Math.Clamp(v, 0f, 1f);

    internal BreathCue Tick(float dt, float demand, Airflow flow, ref Rng rng)
    {
        if (!(dt > 0f)) return BreathCue.None;
        dt = System.MathF.Min(dt, 0.1f);
        demand = Clean(demand);

        // The need rises quickly and settles slowly.
        float lag = demand > Need ? 1.2f : 7f;
        // Moves toward the demand at a rate based on time rather than frame count: a lag of 1.2
        // seconds when rising and 7 seconds when falling.
        Need += (demand - Need) * (1f - System.MathF.Exp(-dt / lag));

        if (flow == Airflow.Held)
        {
            phase = 0f;
            wait = 0f;
            return BreathCue.None;
        }

        if (flow == Airflow.Agonal)
        {
            phase = 0f;
            wait -= dt;
            // After normal breathing wait is 0, so the first agonal gasp plays on the first tick,
            // and the next one comes 4 to 9 seconds later.
            if (wait > 0f) return BreathCue.None;
            wait = rng.Range(4f, 9f);
            return BreathCue.Agonal;
        }

        wait = 0f;
        float previous = phase;
        phase += dt * Rate / 60f;
        bool audible = Gain > 0f;
        // A breath in plays when the cycle wraps and a breath out when phase passes InShare; a
        // tick that wraps returns only In, and both stay silent while Gain is not above 0.
        if (phase >= 1f)
        {
            phase -= System.MathF.Floor(phase);
            return audible ? BreathCue.In : BreathCue.None;
        }
        return previous < InShare && phase >= InShare && audible ? BreathCue.Out : BreathCue.None;
    }
}
