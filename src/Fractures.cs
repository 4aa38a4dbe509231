/*
 * Tracks a break in each arm as a 240 s countdown, using bit flags 1, 2 and 3 for left, right and
 * both. Break rolls whether a hit breaks anything and which arm. Set starts the clocks of arms not
 * already broken, and Tick counts them down and reports the arms that healed.
 */
using System;

namespace ImpactBlackout
{
    // broken arms: a roll per hit, each arm healing on its own clock
    internal struct Fractures
    {
        internal const int Left = 1;
        internal const int Right = 2;
        internal const int Both = 3;

        internal const float HealSeconds = 240f;
        internal const float GripSeconds = 0.6f;

        private float left;
        private float right;

        internal bool LeftBroken => left > 0f;
        internal bool RightBroken => right > 0f;
        internal bool Any => left > 0f || right > 0f;
        internal float LeftRemaining => left;
        internal float RightRemaining => right;

        internal void Clear() => this = default;

        internal bool Broken(bool isLeft) => isLeft ? left > 0f : right > 0f;

        internal int Break(float force, ref Rng rng)
            => Break(force, ref rng, 1f);

        internal int Break(float force, ref Rng rng, float fragility)
        {
            if (!float.IsFinite(force) || force < 0.15f) return 0;
            if (!float.IsFinite(fragility)) fragility = 1f;
            // The chance is 2 × (force − 0.15) × fragility, with fragility held between 0.5 and 2
            // and the result capped at 0.85. For example, force 0.4 at fragility 1 gives 0.5.
            var chance = Math.Clamp((force - 0.15f) * 2f * Math.Clamp(fragility, 0.5f, 2f), 0f, 0.85f);
            if (rng.Next() >= chance) return 0;

            var arms = rng.Next() < 0.5f ? Left : Right;
            // A force of 0.6 or more may break both arms. For example, force 0.8
            // gives a 0.3 chance of both arms.
            if (force >= 0.6f && rng.Next() < (force - 0.6f) * 1.5f) arms = Both;
            return Set(arms);
        }

        // breaks the arms not already broken and returns those newly broken
        internal int Set(int arms)
        {
            var broke = 0;
            // An arm already broken keeps its clock running, and the result is 0 when nothing new
            // broke.
            if ((arms & Left) != 0 && left <= 0f) { left = HealSeconds; broke |= Left; }
            if ((arms & Right) != 0 && right <= 0f) { right = HealSeconds; broke |= Right; }
            return broke;
        }

        // returns the arms that healed this tick
        internal int Tick(float dt)
        {
            if (!(dt > 0f) || !Any) return 0;
            dt = MathF.Min(dt, 0.1f);
            var healed = 0;
            // The clock is set to exactly 0 so the arm reads as healed and is reported only once.
            if (left > 0f && (left -= dt) <= 0f) { left = 0f; healed |= Left; }
            if (right > 0f && (right -= dt) <= 0f) { right = 0f; healed |= Right; }
            return healed;
        }
    }
}
