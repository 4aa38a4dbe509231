/*
 * Decides whether a fresh wound makes the player faint, with a 300 s cooldown after each faint.
 */
using System;

namespace ImpactBlackout
{
    // fainting at the sight of one's own blood: a roll per wound, with a cooldown
    internal struct Squeamish
    {
        internal const float MinWound = 0.04f;
        internal const float MaxChance = 0.3f;
        internal const float Cooldown = 300f;

        private float quiet;

        internal void Clear() => this = default;

        internal static float Chance(float wound)
        {
            if (!float.IsFinite(wound)) return 0f;
            // The chance is 2.5 per unit of wound above 0.04, capped at 0.3. For example, a wound
            // of 0.1 gives 0.15.
            return Math.Clamp((wound - MinWound) * 2.5f, 0f, MaxChance);
        }

        internal bool Roll(float wound, ref Rng rng)
        {
            // During the cooldown no random number is drawn.
            if (quiet > 0f || rng.Next() >= Chance(wound)) return false;
            quiet = Cooldown;
            return true;
        }

        internal void Tick(float dt)
        {
            if (dt > 0f) quiet = MathF.Max(0f, quiet - MathF.Min(dt, 0.1f));
        }
    }
}
