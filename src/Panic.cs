/*
 * Runs one panic attack through a delay, the attack itself and a 180 s cooldown. Fright rolls the
 * start and hands a random delay and length to Begin. Tick counts the delay down and reports
 * Onset, advances the attack clock, and on reaching the length clears the state and reports Ended.
 * Level, HeartBpm and Breath all follow from the attack clock.
 */
using System;

namespace ImpactBlackout
{
    // panic attacks: dread coming on, the attack itself, a long cooldown.
    // Pure state; the ladder reads Level as a signal (Senses.cs)
    internal struct Panic
    {
        internal const float Chance = 0.5f;
        internal const float DelayMin = 3f;
        internal const float DelayMax = 10f;
        internal const float RiseSeconds = 10f;
        internal const float FadeSeconds = 20f;
        internal const float MinSeconds = 45f;
        internal const float MaxSeconds = 90f;
        internal const float Cooldown = 180f;

        private float wait;
        private float age;     // the attack's clock
        private float length;  // this attack's own length
        private float quiet;   // cooldown clock

        internal Dread Stage { get; private set; }
        internal bool Active => Stage != Dread.Off;

        internal void Clear() => this = default;

        internal bool Fright(float strength, ref Rng rng)
        {
            if (Active || quiet > 0f || !float.IsFinite(strength)) return false;
            // The chance is 0.5 × strength, so a strength of 0.6 gives 30%.
            if (rng.Next() >= Chance * Math.Clamp(strength, 0f, 1f)) return false;
            Begin(rng.Range(DelayMin, DelayMax), rng.Range(MinSeconds, MaxSeconds));
            return true;
        }

        // the wait and the length are the caller's, clamped
        internal void Begin(float delay, float seconds)
        {
            Stage = Dread.Coming;
            wait = float.IsFinite(delay) ? MathF.Max(0f, delay) : 0f;
            // A non-finite length falls back to 45 s.
            length = float.IsFinite(seconds) ? Math.Clamp(seconds, 30f, 300f) : MinSeconds;
            age = 0f;
        }

        internal PanicEvent Tick(float dt)
        {
            if (!(dt > 0f)) return PanicEvent.None;
            dt = MathF.Min(dt, 0.1f);
            quiet = MathF.Max(0f, quiet - dt);
            if (Stage == Dread.Coming)
            {
                wait -= dt;
                if (wait > 0f) return PanicEvent.None;
                Stage = Dread.Attack;
                return PanicEvent.Onset;
            }
            if (Stage != Dread.Attack) return PanicEvent.None;
            age += dt;
            if (age < length) return PanicEvent.None;
            // Clear also wipes the cooldown, so the cooldown has to be set after it.
            Clear();
            quiet = Cooldown;
            return PanicEvent.Ended;
        }

        /// <summary>
        /// Level is a ramp over the first 10 s times a fade over the final 20 s. For example, with
        /// length 60 and age 50, the fade argument is (50 − 40) / 20 = 0.5.
        /// </summary>
        internal float Level
            => Stage != Dread.Attack ? 0f
              : Concussion.Smooth(age / RiseSeconds)
                * (1f - Concussion.Smooth((age - (length - FadeSeconds)) / FadeSeconds));

        /// <summary>
        /// A full attack beats at 95 + 55 = 150.
        /// </summary>
        internal float HeartBpm => Level > 0f ? 95f + 55f * Level : 0f;

        internal float Breath => 0.85f * Level;
    }
}
