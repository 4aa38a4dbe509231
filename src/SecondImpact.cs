/*
 * Runs a fixed four-stage collapse once Triggers has allowed it and Begin has been called. Tick
 * advances Down, Lucid, Herniating and Final on their own timers, reports Kill when herniation
 * ends and reports Survived when the final stage runs out. Between ticks, Darkness, Ring, Muffle,
 * Tinnitus and HeartBpm read the current stage and its smoothed progress, so a caller ticks first
 * and then samples them.
 */
using System;

namespace ImpactBlackout
{
    /// <summary>
    ///     The thing that follows a knockout recovery: when a blackout resolves while a head hit is still
    ///     remembered, there is a 45% chance the victim goes down again immediately and does not get up, then
    ///     lies lucid and staring at the ceiling for a few seconds before the herniation begins. One chance per
    ///     hit.
    /// </summary>
    internal struct SecondImpact
    {
        internal const float DownSeconds = 3f;
        internal const float LucidSeconds = 5f;
        internal const float HerniateSeconds = 7f;
        internal const float FinalSeconds = 4f;
        internal const float Chance = 0.45f;

        private float age;

        internal Collapse Stage { get; private set; }
        internal bool Active => Stage != Collapse.None;
        internal void Clear() => this = default;

        /// <summary>
        /// All four conditions must hold: the feature is enabled, the outcome is a knockout, the
        /// passed Aftermath is active, and the roll is under 0.45. A roll of 0.44 triggers and a
        /// roll of 0.45 does not.
        /// </summary>
        internal static bool Triggers(bool enabled, Outcome outcome, in Aftermath before, float roll) =>
            enabled && outcome == Outcome.Knockout && before.Active && roll < Chance;

        internal void Begin()
        {
            Stage = Collapse.Down;
            age = 0f;
        }

        private float Span => Stage switch
        {
            Collapse.Down => DownSeconds,
            Collapse.Lucid => LucidSeconds,
            Collapse.Herniating => HerniateSeconds,
            _ => FinalSeconds
        };

        private float Progress => Concussion.Smooth(age / Span);

        internal Swelling Tick(float dt)
        {
            if (!Active || !(dt > 0f)) return Swelling.None;
            // Each tick advances the stage by at most 0.1 seconds, so a long frame hitch cannot
            // skip a stage.
            age += MathF.Min(dt, 0.1f);
            if (age < Span) return Swelling.None;
            // Time past the span is dropped, so each stage starts from zero. Kill therefore
            // arrives about 3 + 5 + 7 = 15 seconds after Begin.
            age = 0f;

            switch (Stage)
            {
                case Collapse.Down: Stage = Collapse.Lucid; return Swelling.None;
                case Collapse.Lucid: Stage = Collapse.Herniating; return Swelling.None;
                case Collapse.Herniating: Stage = Collapse.Final; return Swelling.Kill;
                default: Stage = Collapse.None; return Swelling.Survived;
            }
        }

        /// <summary>
        /// Herniating starts at 0.55 and adds 0.45 times progress, so at a progress of one it
        /// reaches 1 and meets the Final stage's full darkness.
        /// </summary>
        internal float Darkness => Stage switch
        {
            Collapse.Down or Collapse.Final => 1f,
            Collapse.Lucid => 0.55f,
            Collapse.Herniating => 0.55f + 0.45f * Progress,
            _ => 0f
        };

        internal float Ring => Stage switch
        {
            Collapse.Down or Collapse.Final => 1f,
            Collapse.Lucid => 0.8f,
            Collapse.Herniating => 0.8f + 0.2f * Progress,
            _ => 0f
        };

        internal float Muffle => Stage switch
        {
            Collapse.Lucid => 0.7f,
            Collapse.Herniating => 0.7f + 0.3f * Progress,
            Collapse.None => 0f,
            _ => 1f
        };

        /// <summary>
        /// Tinnitus peaks while lucid and falls during herniation to 0.3 at full progress, while
        /// Ring keeps rising toward 1.
        /// </summary>
        internal float Tinnitus => Stage switch
        {
            Collapse.Down => 0.6f,
            Collapse.Lucid => 1f,
            Collapse.Herniating => 1f - 0.7f * Progress,
            _ => 0f
        };

        /// <summary>Vagal afterload while the brain generates its own pressure. Driven, not measured.</summary>
        internal float HeartBpm => Stage switch
        {
            Collapse.Down => 50f,
            Collapse.Lucid => 135f,
            Collapse.Herniating => 135f - 107f * Progress,
            _ => 0f
        };
    }
}
