/*
 * Detects a quick rise from a crouch and may start a five-second rush. Tick keeps a rested
 * standing height and counts time spent below 75% of it. When the height returns above 90% within
 * 1.5 s after at least 2 s low, it rolls a chance that grows with blood loss. A hit starts the
 * rush and a 20 s cooldown, and a second roll picks faint or rush. Level gives the rush's strength
 * across its five seconds.
 */
using System;

namespace ImpactBlackout
{
    // the standing-up rush: low for a while, rising back up, and then the
    // screen going away for a few seconds
    internal struct HeadRush
    {
        internal const float LowShare = 0.75f;
        internal const float HighShare = 0.9f;
        internal const float LowSeconds = 2f;
        internal const float RiseWindow = 1.5f;

        internal const float MaleChance = 0.12f;
        internal const float FemaleChance = 0.36f;

        internal const float FaintShare = 0.1f;
        internal const float Seconds = 5f;
        internal const float Cooldown = 20f;

        internal const float MinStanding = 0.8f;
        internal const float MaxStanding = 2.6f;
        internal const float Settle = 0.01f;

        private float standing;   // the rested height the falls are measured against
        private float lowFor;     // how long the height has sat under the low line
        private float sinceLow;   // how long since it last was
        private float left;       // seconds of the rush still running
        private float quiet;      // cooldown before this player can be rushed again

        internal bool Active => left > 0f;
        internal float Standing => standing;

        internal void Clear() => this = default;

        /// <summary>
        /// Blood loss multiplies the base chance by up to five, capped at 0.9. For example, a
        /// female player with half her blood lost gets 0.36 × 3 = 1.08, which clamps to 0.9.
        /// </summary>
        internal static float Chance(bool female, float bloodLost)
            => Math.Clamp((female ? FemaleChance : MaleChance) * (1f + 4f * Clean(bloodLost)), 0f, 0.9f);

        /// <summary>
        /// For example, 0.25 of blood lost gives 0.1 × 2 = 0.2.
        /// </summary>
        internal static float FaintChance(float bloodLost)
            => Math.Clamp(FaintShare * (1f + 4f * Clean(bloodLost)), 0f, 0.6f);

        private static float Clean(float v) => float.IsFinite(v) ? Math.Clamp(v, 0f, 1f) : 0f;

        internal float Level
        {
            get
            {
                if (!Active) return 0f;
                // The age runs from 0 as left counts down from 5. The rush rises over the first
                // second, holds until 2.5 s and fades over the last 2.5 s.
                var age = Seconds - left;
                if (age < 1f) return Concussion.Smooth(age);
                if (age < 2.5f) return 1f;
                return 1f - Concussion.Smooth((age - 2.5f) / 2.5f);
            }
        }

        internal RushEvent Tick(float dt, float height, bool grounded, bool female, float bloodLost, ref Rng rng)
        {
            if (!(dt > 0f)) return RushEvent.None;
            dt = MathF.Min(dt, 0.1f); // a frame hitch must not outrun the window test
            left = MathF.Max(0f, left - dt);
            quiet = MathF.Max(0f, quiet - dt);
            // Timers still decay on a rejected height, but heights that are non-finite, zero or
            // below, or above 2.6 leave everything else untouched.
            if (!float.IsFinite(height) || height <= 0f || height > MaxStanding) return RushEvent.None;
            // The standing height jumps up at once but sinks by at most 0.01 per second. It sinks
            // only while the height stays above the low line, so a crouch does not drag it down.
            if (height > standing) standing = height;
            else if (height >= LowShare * standing) standing = MathF.Max(height, standing - Settle * dt);
            if (standing < MinStanding || !grounded)
            {
                lowFor = 0f;
                // Setting this past RiseWindow means leaving the ground or a low standing height
                // can never count as a fresh rise.
                sinceLow = 2.5f;
                return RushEvent.None;
            }
            if (height < LowShare * standing)
            {
                lowFor += dt;
                sinceLow = 0f;
                return RushEvent.None;
            }

            sinceLow += dt;
            // Between 75% and 90% only the time since low advances, and the low time is kept until
            // the 90% line is crossed.
            if (height < HighShare * standing) return RushEvent.None;
            var engaged = lowFor >= LowSeconds && sinceLow <= RiseWindow;
            // The low time is spent on every crossing of the high line, so one crouch yields at
            // most one roll.
            lowFor = 0f;
            // Short-circuiting means the random stream is drawn only once every other test passes.
            if (!engaged || Active || quiet > 0f || rng.Next() >= Chance(female, bloodLost)) return RushEvent.None;
            left = Seconds;
            quiet = Cooldown;
            return rng.Next() < FaintChance(bloodLost) ? RushEvent.Faint : RushEvent.Rush;
        }

        /// <summary>
        /// Starts a rush and the cooldown with no posture test and no roll.
        /// </summary>
        internal void Force()
        {
            left = Seconds;
            quiet = Cooldown;
        }
    }
}
