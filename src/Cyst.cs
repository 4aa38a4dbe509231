/*
 * Models a burst cyst as a bleeding stage, then an easing stage, then a 300 s cooldown. Injure
 * rolls against force and calls Burst, which resets the state, picks side and severity and opens
 * with a full wave already past its rise. Tick advances the wave and age clocks and starts a new
 * wave every 14–26 s. It reports Doubled, Wave, Shoulder, Stopped and Ended events, and while
 * bleeding sets Rate and adds it to the pooled amount. Pain reads the wave's shape over a steady
 * ache.
 */
using System;

namespace ImpactBlackout
{
    // a burst ovarian cyst: waves of pain over a steady ache, a bleed that
    // slows while the player keeps still, then an easing phase and a cooldown
    internal struct Cyst
    {
        internal const float MinForce = 0.25f;
        internal const float MaxChance = 0.5f;
        internal const float Cooldown = 300f;
        internal const float StartRate = 0.002f;
        internal const float MaxRate = 0.008f;
        internal const float RampSeconds = 120f;
        internal const float StillFactor = 0.4f;
        internal const float StopAfterStill = 40f;
        internal const float SevereStopAfterStill = 150f;
        internal const float SevereChance = 1f / 3f;
        internal const float WaveMin = 14f;
        internal const float WaveMax = 26f;
        internal const float Rise = 3f;
        internal const float Hold = 1.5f;
        internal const float Fall = 4f;
        internal const float DoubleAt = 0.92f;
        internal const float ShoulderAt = 0.12f;
        internal const float EasingSeconds = 60f;
        internal const float Ache = 0.35f;

        private float age;
        private float rested;
        private float next;      // seconds until the next wave
        private float wave;      // seconds into the current wave
        private float peak;      // the current wave's height
        private float pooled;    // what spilled so far
        private float quiet;     // cooldown before another burst
        private float stopAfter;
        private bool shoulder;
        private bool doubled;

        internal Ovary Stage { get; private set; }
        internal bool Active => Stage != Ovary.Off;
        internal bool Left { get; private set; }
        internal bool Severe { get; private set; }
        internal float Rate { get; private set; }
        internal float Pooled => pooled;

        internal void Clear() => this = default;

        internal static float Chance(float force)
        {
            if (!float.IsFinite(force)) return 0f;
            // For example, force 0.5 gives 0.2, and the 0.5 cap is reached at 0.875.
            return Math.Clamp((force - MinForce) * 0.8f, 0f, MaxChance);
        }

        internal bool Injure(float force, ref Rng rng)
        {
            if (Active || quiet > 0f || rng.Next() >= Chance(force)) return false;
            // This call draws two random numbers, and Burst draws a third.
            Burst(rng.Next() < 0.5f, rng.Next() < SevereChance, ref rng);
            return true;
        }

        internal void Burst(bool left, bool severe, ref Rng rng)
        {
            // Resetting the whole value also clears any running cooldown when Burst is called
            // directly.
            this = default;
            Stage = Ovary.Bleeding;
            Left = left;
            Severe = severe;
            stopAfter = severe ? SevereStopAfterStill : StopAfterStill;
            // Opening past the rise with peak 1 makes the first Tick report Doubled.
            wave = Rise;
            peak = 1f;
            next = rng.Range(WaveMin, WaveMax);
            Rate = StartRate;
        }

        internal float Pain
        {
            get
            {
                if (!Active) return 0f;
                // A wave rises over 3 s, holds 1.5 s, falls over 4 s and stays at 0 from 8.5 s
                // until the next wave.
                var shape = wave < Rise ? Concussion.Smooth(wave / Rise)
                    : wave < Rise + Hold ? 1f
                    : wave < Rise + Hold + Fall ? 1f - Concussion.Smooth((wave - Rise - Hold) / Fall)
                    : 0f;
                // In easing the ache falls linearly, so 30 s into easing it is 0.175.
                return MathF.Max(Stage == Ovary.Easing ? Ache * (1f - age / EasingSeconds) : Ache, peak * shape);
            }
        }

        internal CystEvent Tick(float dt, bool still, ref Rng rng)
        {
            Rate = 0f;
            // The cooldown decays before the Active test, so it runs while the cyst is off.
            quiet = MathF.Max(0f, quiet - (dt > 0f ? dt : 0f));
            if (!Active || !(dt > 0f)) return CystEvent.None;
            dt = MathF.Min(dt, 0.1f);
            age += dt;
            wave += dt;

            var result = CystEvent.None;
            // Only a peak of 0.95 or the opening peak of 1 can double. Drawn peaks of 0.7–0.88 and
            // easing peaks of at most 0.5 never do.
            if (wave >= Rise && !doubled && peak >= DoubleAt)
            {
                doubled = true;
                result = CystEvent.Doubled;
            }
            next -= dt;
            if (next <= 0f)
            {
                next = rng.Range(WaveMin, WaveMax);
                wave = 0f;
                doubled = false;
                peak = Stage == Ovary.Easing ? 0.5f * (1f - age / EasingSeconds)
                    : rng.Next() < SevereChance ? 0.95f
                    : rng.Range(0.7f, 0.88f);
                // Doubled on the same tick takes precedence over Wave.
                if (result == CystEvent.None) result = CystEvent.Wave;
            }

            if (Stage == Ovary.Easing)
            {
                // Easing neither bleeds nor sets Rate. Its age restarts at Stopped, so easing
                // lasts 60 s.
                if (age < EasingSeconds) return result;
                Clear();
                quiet = Cooldown;
                return CystEvent.Ended;
            }

            if (still) rested += dt;
            // Stopping needs 40 s of stillness in total, or 150 s when severe.
            if (rested >= stopAfter)
            {
                Stage = Ovary.Easing;
                age = 0f;
                return CystEvent.Stopped;
            }
            Rate = (StartRate + (MaxRate - StartRate) * Concussion.Smooth(age / RampSeconds)) * (still ? StillFactor : 1f);
            pooled += Rate * dt;
            // Shoulder fires once and replaces any Wave or Doubled on that tick. At the 0.008 top
            // rate it needs at least 15 s of bleeding.
            if (!shoulder && pooled >= ShoulderAt)
            {
                shoulder = true;
                return CystEvent.Shoulder;
            }
            return result;
        }
    }
}
