/*
 * Rolls for a stroke on an exponential clock, picks mini, ischemic or hemorrhagic along with a
 * side, and runs it on its own timeline. Mini and ischemic strokes run out and settle. A
 * hemorrhagic one collapses the person at 6 seconds; at 30 seconds it goes either to a 4-second
 * dying stage or straight to lasting deficits. Those deficits reuse the ischemic stage with the
 * afterBleed flag set. The properties map kind, age and that flag to half-body weakness, screen
 * and sound levels, headache and heart rate.
 */
using System;

namespace ImpactBlackout
{
    /// <summary>
    ///     A blood vessel that has given way in the brain, with nothing of the blow in it. A person fit enough
    ///     to be playing this game can be put down by it with no fall having taken place.
    /// </summary>
    internal struct Stroke
    {
        internal const float Mean = 5400f;
        internal const float Calm = 240f;
        internal const float Cooldown = 300f;
        internal const float MiniSeconds = 45f;
        internal const float IschemicSeconds = 300f;
        internal const float CollapseAt = 6f;
        internal const float FatalAt = 30f;
        internal const float DyingSeconds = 4f;

        internal const float MiniShare = 0.5f;
        internal const float IschemicShare = 0.35f;

        internal const float FatalChance = 0.6f;

        internal const float WakeSeconds = 4f;

        private float age;
        private float quiet;
        private bool started;
        private bool collapsed;
        private bool fatal;
        private bool dying;
        private bool afterBleed;

        internal StrokeKind Kind { get; private set; }

        /// <summary>Which side is affected. Meaningless with no stroke.</summary>
        internal bool Left { get; private set; }

        internal bool Active => Kind != StrokeKind.None;

        /// <summary>True once a rupture has spread and the person is on the floor with it.</summary>
        internal bool Collapsed => Kind == StrokeKind.Hemorrhagic && (collapsed || dying);

        internal bool Dying => dying;

        internal float Age => age;
        internal void Clear() => this = new Stroke { quiet = Calm, started = true };

        /// <summary>
        /// The shares split the roll: below 0.5 is mini, below 0.85 is ischemic, and the rest is
        /// hemorrhagic. A roll of 0.7 gives ischemic.
        /// </summary>
        internal static StrokeKind Pick(float roll) =>
            roll < MiniShare ? StrokeKind.Mini
            : roll < MiniShare + IschemicShare ? StrokeKind.Ischemic
            : StrokeKind.Hemorrhagic;

        /// <summary>For tests and for whatever else already knows which one it wants.</summary>
        internal void Begin(StrokeKind kind, bool left, ref Rng rng)
        {
            if (kind == StrokeKind.None) return;
            Kind = kind;
            Left = left;
            age = 0f;
            collapsed = dying = afterBleed = false;
            // Whether a bleed is fatal is settled at onset. The draw is made only for hemorrhagic
            // strokes, because && stops at the first false.
            fatal = kind == StrokeKind.Hemorrhagic && rng.Next() < FatalChance;
            started = true;
        }

        /// <summary>Whether the given side's limbs are what is failing right now.</summary>
        internal bool Paralysed(bool left) => Active && Left == left;

        /// <summary>
        ///     Called once per host frame.
        /// </summary>
        internal StrokeEvent Tick(float dt, float stress, bool allowed, ref Rng rng)
        {
            // A default struct gets the Clear start, including 240 seconds of quiet.
            if (!started) this = new Stroke { quiet = Calm, started = true };
            if (!(dt > 0f)) return StrokeEvent.None;
            dt = MathF.Min(dt, 0.1f);

            if (!Active)
            {
                quiet = MathF.Max(0f, quiet - dt);
                if (!allowed || quiet > 0f) return StrokeEvent.None;
                if (!float.IsFinite(stress) || stress < 1f) stress = 1f;
                // Onset takes three draws: the hazard roll, the kind, and the side at even odds.
                if (rng.Next() >= Circulation.Hazard(dt, Mean, stress)) return StrokeEvent.None;
                Begin(Pick(rng.Next()), rng.Next() < 0.5f, ref rng);
                return StrokeEvent.Onset;
            }

            age += dt;
            switch (Kind)
            {
                case StrokeKind.Mini:
                    if (age < MiniSeconds) return StrokeEvent.None;
                    Settle();
                    return StrokeEvent.Recovered;

                case StrokeKind.Ischemic:
                    if (age < IschemicSeconds) return StrokeEvent.None;
                    Settle();
                    return StrokeEvent.Recovered;

                default:
                    if (dying)
                    {
                        if (age < DyingSeconds) return StrokeEvent.None;
                        Deficits();
                        return StrokeEvent.Survived;
                    }
                    // The collapse returns on its own tick, so the 30-second outcome is decided on
                    // a later tick.
                    if (!collapsed && age >= CollapseAt)
                    {
                        collapsed = true;
                        return StrokeEvent.Collapse;
                    }
                    if (age < FatalAt) return StrokeEvent.None;
                    // A fatal bleed gets a 4-second dying stage with age reset. Both paths end in
                    // Deficits and report Survived, the fatal one only after the dying stage.
                    if (fatal)
                    {
                        dying = true;
                        age = 0f;
                        return StrokeEvent.Fatal;
                    }
                    Deficits();
                    return StrokeEvent.Survived;
            }
        }

        private void Deficits()
        {
            // The bleed becomes an ischemic stroke flagged afterBleed, with age restarted. It runs
            // 300 more seconds on the same side before settling.
            Kind = StrokeKind.Ischemic;
            age = 0f;
            collapsed = dying = fatal = false;
            afterBleed = true;
        }

        /// <summary>Back to normal, keeping the side, with a quiet time before the next one.</summary>
        private void Settle()
        {
            bool left = Left;
            // Keeps the side and sets quiet to Cooldown, 300 seconds, before the next roll.
            this = new Stroke { quiet = Cooldown, started = true, Left = left };
        }

        // One until the last `tail` seconds of `total`, then fading to nothing.
        private float Fade(float total, float tail) =>
            1f - Concussion.Smooth((age - (total - tail)) / tail);

        // Starts at peak and fades to nothing over `seconds`.
        private float Onset(float peak, float seconds) => peak * (1f - Concussion.Smooth(age / seconds));

        /// <summary>
        /// Covers a hemorrhagic stroke before collapse; this gives full Headache until the person
        /// goes down.
        /// </summary>
        private bool Bleeding => Kind == StrokeKind.Hemorrhagic && !Collapsed;

        /// <summary>
        /// Mini rises to 0.75 over 0.8 seconds and fades over its last 15 of 45 seconds, from 30
        /// seconds on. Ischemic after a bleed holds 0.9 from its first tick. A bleed drops to 0 on
        /// collapse.
        /// </summary>
        internal float Half => Kind switch
        {
            StrokeKind.Mini => 0.75f * Concussion.Smooth(age / 0.8f) * Fade(MiniSeconds, 15f),
            StrokeKind.Ischemic => (0.9f * (afterBleed ? 1f : Concussion.Smooth(age / 0.8f))) * Fade(IschemicSeconds, 60f),
            StrokeKind.Hemorrhagic => Collapsed ? 0f : 0.7f * Concussion.Smooth(age / 2f),
            _ => 0f
        };

        /// <summary>
        /// After a bleed, Veil, Ring and Muffle start at full and lift over 4 seconds, and Darkness
        /// over 2.8. They carry on from the collapsed levels rather than from the onset peaks.
        /// </summary>
        internal float Veil => Kind switch
        {
            StrokeKind.Mini or StrokeKind.Ischemic => afterBleed ? 1f - Concussion.Smooth(age / 4f) : Onset(0.5f, 4f),
            StrokeKind.Hemorrhagic => Collapsed ? 1f : 0.6f,
            _ => 0f
        };

        internal float Darkness => Kind switch
        {
            StrokeKind.Ischemic => afterBleed ? 1f - Concussion.Smooth(age / 2.8f) : 0f,
            StrokeKind.Hemorrhagic => Collapsed ? 1f : 0f,
            _ => 0f
        };

        internal float Ring => Kind switch
        {
            StrokeKind.Mini or StrokeKind.Ischemic => afterBleed ? 1f - Concussion.Smooth(age / 4f) : Onset(0.45f, 5f),
            StrokeKind.Hemorrhagic => Collapsed ? 1f : 0.5f + 0.5f * Concussion.Smooth(age / 6f),
            _ => 0f
        };

        internal float Muffle => Kind switch
        {
            StrokeKind.Mini or StrokeKind.Ischemic => afterBleed ? 1f - Concussion.Smooth(age / 4f) : Onset(0.3f, 5f),
            StrokeKind.Hemorrhagic => Collapsed ? 1f : 0.5f,
            _ => 0f
        };

        internal float Tinnitus => Kind switch
        {
            StrokeKind.Mini or StrokeKind.Ischemic => afterBleed ? 0f : Onset(0.4f, 4f),
            StrokeKind.Hemorrhagic => Collapsed ? 0f : 0.8f,
            _ => 0f
        };

        internal float Headache => Bleeding ? 1f : 0f;

        /// <summary>
        /// Collapsed includes dying, so OwnsHeart stays true through the dying stage. HeartBpm,
        /// which also requires not dying, reads 0 during it.
        /// </summary>
        internal bool OwnsHeart => Collapsed;

        /// <summary>
        ///     A slowed heart while the collapsed brain is under pressure.
        /// </summary>
        internal float HeartBpm =>
            Kind == StrokeKind.Hemorrhagic && collapsed && !dying ? 48f : 0f;
    }
}
