/*
 * Keeps a smoothed exertion Level that follows an effort value and, while it stays high, rolls for
 * a muscle tear through Circulation.Hazard. Effort turns speed and pain into a 0–1 figure. Tick
 * moves Level toward it and returns true on a tear once the quiet period has run out. Rest and
 * Healed drop the level and restore the quiet period; Healed also marks the wall as scarred, which
 * triples the tear rate.
 */
using System;

namespace ImpactBlackout
{
    /// <summary>
    ///     How hard the person's last minute has been working, as something that is there rather than as an
    ///     event. Rising and falling toward the effort's own rate rather than stepping is the whole of the
    ///     reason this is not another counter.
    /// </summary>
    internal struct Exertion
    {
        internal const float RiseSeconds = 20f;
        internal const float FallSeconds = 45f;
        internal const float Threshold = 0.45f;
        internal const float TearMean = 600f;
        internal const float Calm = 240f;
        internal const float Recur = 3f;

        // Pace rather than jog, and sprint rather than the fastest the limbs go.
        internal const float Walk = 0.6f;
        internal const float Sprint = 5f;

        private float quiet;
        private bool started;

        internal float Level { get; private set; }

        /// <summary>
        ///     Whether there is scar tissue from an earlier repair, which tears again more readily.
        /// </summary>
        internal bool Scarred { get; private set; }

        /// <summary>
        ///     Takes someone's work record away.
        /// </summary>
        internal void Clear() => this = new Exertion { quiet = Calm, started = true };

        /// <summary>
        ///     An ordinary lull in the work: the level drops and the quiet time starts over, but any scarring
        ///     stays.
        /// </summary>
        internal void Rest()
        {
            Level = 0f;
            // Max keeps a longer remaining quiet period rather than shortening it.
            quiet = MathF.Max(quiet, Calm);
            started = true;
        }

        /// <summary>
        ///     A repair: the wall is kept, but it is scarred from here on.
        /// </summary>
        internal void Healed()
        {
            Scarred = true;
            Rest();
        }

        /// <summary>
        ///     What the heart is being asked to do: speed between walking and sprinting, or pain weighted as
        ///     walking, whichever is greater.
        /// </summary>
        internal static float Effort(float speed, float pain)
        {
            // Example: speed 2.8 gives (2.8 − 0.6) / 4.4 = 0.5, and pain 1 gives 0.6 × 1 = 0.6, so
            // Effort is 0.6. Because Walk also weights pain, pain alone never exceeds 0.6.
            // Non-finite inputs count as zero.
            float moving = float.IsFinite(speed) ? Math.Clamp((speed - Walk) / (Sprint - Walk), 0f, 1f) : 0f;
            float hurting = float.IsFinite(pain) ? Math.Clamp(pain, 0f, 1f) : 0f;
            return MathF.Max(moving, Walk * hurting);
        }

        /// <summary>True when a tear happens in this frame.</summary>
        internal bool Tick(float dt, float effort, bool allowed, ref Rng rng)
        {
            // A default struct gets the Clear start, including 240 seconds of quiet.
            if (!started) Clear();
            if (!(dt > 0f)) return false;
            dt = MathF.Min(dt, 0.1f);
            if (!float.IsFinite(effort)) effort = 0f;
            effort = Math.Clamp(effort, 0f, 1f);

            float lag = effort > Level ? RiseSeconds : FallSeconds;
            // Level moves a fraction of the remaining gap each tick, rising faster than it falls.
            // From 0 at full effort, a 0.1-second tick adds 1 − e^−0.005 ≈ 0.005.
            Level += (effort - Level) * (1f - MathF.Exp(-dt / lag));

            quiet = MathF.Max(0f, quiet - dt);
            // At or below a level of 0.45 there is no roll at all.
            if (!allowed || quiet > 0f || Level <= Threshold) return false;

            // A scarred wall tears sooner.
            float stress = (Level - Threshold) / (1f - Threshold) * (Scarred ? Recur : 1f);
            // Stress scales from 0 at the threshold to 1 at full level. Level 0.725 gives 0.5, or
            // 1.5 when scarred, against a 600-second mean.
            return rng.Next() < Circulation.Hazard(dt, TearMean, stress);
        }
    }
}
