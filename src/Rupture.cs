/*
 * Models a delayed internal bleed. Injure rolls on a hard hit and Hide starts a hidden countdown.
 * Tick then reports Onset and ramps the rate from 0.003 to 0.011 over about 90 s, cutting it to
 * 35% while still. It schedules a cough every 5–12 s and clears after 45 s of stillness in total.
 * Rate is rewritten on every Tick.
 */
using System;

namespace ImpactBlackout
{
    // internal bleeding after a hard hit: hidden for a while, then a rising
    // bleed that slows while the player keeps still and stops after a long rest
    internal struct Rupture
    {
        internal const float HiddenMin = 30f;
        internal const float HiddenMax = 75f;
        internal const float StartRate = 0.003f;
        internal const float MaxRate = 0.011f;
        internal const float RampSeconds = 90f;
        internal const float StillFactor = 0.35f;
        internal const float StopAfterStill = 45f;
        internal const float CoughMin = 5f;
        internal const float CoughMax = 12f;

        private float wait;    // seconds until the bleed shows
        private float age;     // seconds since the bleed began
        private float rested;  // seconds spent still while bleeding
        private float cough;   // seconds until the next cough

        internal Gut Stage { get; private set; }
        internal bool Active => Stage != Gut.Off;
        internal float Rate { get; private set; }

        internal void Clear() => this = default;

        internal bool Injure(float force, ref Rng rng)
        {
            // While a bleed is hidden or running, a new hit cannot restart it.
            if (!float.IsFinite(force) || force < 0.2f || Active) return false;
            // For example, force 0.5 gives a 0.36 chance.
            var chance = Math.Clamp((force - 0.2f) * 1.2f, 0f, 0.8f);
            if (rng.Next() >= chance) return false;
            Hide(rng.Range(HiddenMin, HiddenMax));
            return true;
        }

        internal void Hide(float seconds)
        {
            Stage = Gut.Hidden;
            wait = MathF.Max(0f, seconds);
            age = rested = 0f;
            Rate = 0f;
        }

        internal float Delay => Stage != Gut.Hidden ? 0f : wait;

        internal Inside Tick(float dt, bool still, ref Rng rng)
        {
            // Zeroing first keeps Rate at 0 on every early return, including hidden ticks.
            Rate = 0f;
            if (!Active || !(dt > 0f)) return Inside.None;
            dt = MathF.Min(dt, 0.1f);
            if (Stage == Gut.Hidden)
            {
                wait -= dt;
                if (wait > 0f) return Inside.None;
                Stage = Gut.Bleeding;
                age = rested = 0f;
                cough = rng.Range(CoughMin, CoughMax);
                Rate = StartRate * (still ? StillFactor : 1f);
                return Inside.Onset;
            }

            age += dt;
            // Stillness adds up across pauses and is never reset by movement.
            if (still) rested += dt;
            if (rested >= StopAfterStill)
            {
                Clear();
                return Inside.Stopped;
            }
            Rate = (StartRate + (MaxRate - StartRate) * Concussion.Smooth(age / RampSeconds)) * (still ? StillFactor : 1f);
            cough -= dt;
            if (cough > 0f) return Inside.None;
            cough = rng.Range(CoughMin, CoughMax);
            return Inside.Cough;
        }
    }
}
