/*
 * Produces per-tick arm, leg, tremor and aura multipliers after the player wakes. Each new wake
 * serial passed to Tick restarts a timer that eases from a severe phase back to normal.
 * Separately, an aura builds as the nearer predicted collapse comes within 120 seconds.
 * Preferences switch both parts on or off and scale the resulting weakness.
 */
using System;

namespace ImpactBlackout;

internal readonly record struct MotorFrame(
    float Arms,
    float Legs,
    float Aura,
    float Tremor,
    bool NoJump)
{
    public static readonly MotorFrame Normal = new(1f, 1f, 0f, 0f, false);
}

/// <summary>Turns elapsed wall time into a transient, deliberately smooth recovery interpolation.</summary>
internal sealed class MotorRecovery
{
    private int _wakeSerial;
    private float _aura;
    /// <summary>
    /// Infinity means no recovery is running, so RecoveryAt returns Normal.
    /// </summary>
    private float _age = float.PositiveInfinity;
    public MotorFrame Frame { get; private set; } = MotorFrame.Normal;

    public void Tick(float dt, int wakeSerial, float secondsUntilFaint, float secondsUntilBleedCollapse,
        ModPreferences preferences)
    {
        if (wakeSerial != _wakeSerial)
        {
            _wakeSerial = wakeSerial; _age = 0; _aura = 0;
        }
        else if (_age < preferences.MotorTotalSeconds)
        {
            _age += dt;
        }
        // Once the window ends, age is pinned to infinity so it stops growing and the frame stays
        // at Normal.
        if (_age >= preferences.MotorTotalSeconds)
            _age = float.PositiveInfinity;

        float threat = Math.Min(secondsUntilFaint, secondsUntilBleedCollapse);
        // The target aura rises from 0 at 120 s or more remaining to 1 at zero. For example, 60 s
        // gives Smooth(0.5) = 0.5.
        float desired = preferences.PreEventWeakness ? Smooth(1f - threat / 120f) : 0f;
        _aura = preferences.PreEventWeakness ? Follow(_aura, desired, dt) : 0f;

        var recovery = preferences.MotorRecoveryEnabled
            ? RecoveryAt(_age, preferences.MotorSevereSeconds, preferences.MotorTotalSeconds)
            : MotorFrame.Normal;
        var frame = recovery with { Aura = _aura };
        // The aura caps arms at 1 - 0.12 × aura and lifts tremor to at least 0.11 × aura. Legs
        // take only the recovery value.
        frame = frame with { Arms = ModPreferences.ScaleWeakness(Math.Min(recovery.Arms, 1f - 0.12f * _aura), preferences.WeaknessScale), Legs = ModPreferences.ScaleWeakness(recovery.Legs, preferences.WeaknessScale), Tremor = Math.Max(recovery.Tremor, 0.11f * _aura) };
        Frame = frame;
    }

    /// <summary>
    /// Adopting the current serial keeps the next Tick from starting a recovery.
    /// </summary>
    public void Reset(int currentWakeSerial)
    {
        _wakeSerial = currentWakeSerial; _age = float.PositiveInfinity; _aura = 0; Frame = MotorFrame.Normal;
    }

    /// <summary>
    /// In the severe phase, arms go from 0.45 to 0.75, legs from 0.5 to 0.8 and tremor from 0.42 to
    /// 0.17, and jumping is blocked. An ease-out then reaches 1, 1 and 0, and the two phases meet
    /// at age = severe.
    /// </summary>
    internal static MotorFrame RecoveryAt(float age, float severe, float total)
    {
        if (age >= total) return MotorFrame.Normal;
        if (age < severe)
        {
            float s = Smooth(age / severe);
            return new(0.45f + 0.3f * s, 0.5f + 0.3f * s, 0, 0.42f - 0.25f * s, true);
        }
        float u = Math.Clamp((age - severe) / (total - severe), 0, 1);
        float eased = u * (2 - u);
        return new(0.75f + 0.25f * eased, 0.8f + 0.2f * eased, 0, 0.17f * (1 - eased), false);
    }

    internal static float Smooth(float value)
    {
        float x = Math.Clamp(value, 0, 1); return x * x * (3 - 2 * x);
    }

    internal static float WalkingSpeed(float requested, float rise)
        => RestoreFloor(requested, rise, 0.55f);

    internal static float StandingSpring(float requested, float rise)
        => RestoreFloor(requested, rise, 0.65f);

    /// <summary>
    /// The request is clamped into [floor, 1], and its excess over floor is scaled by rise. For
    /// example, request 0.9 with rise 0.5 and floor 0.55 gives 0.725.
    /// </summary>
    private static float RestoreFloor(float requested, float rise, float floor)
    {
        float amplitude = Math.Clamp(requested, floor, 1);
        return floor + (amplitude - floor) * Math.Clamp(rise, 0, 1);
    }

    private static float Follow(float current, float target, float dt)
    {
        // Asymmetric, rate-capped response: arrival is gradual and departure is distinctly faster.
        return current + Math.Clamp(target - current, -0.18f * dt, 0.035f * dt);
    }
}
