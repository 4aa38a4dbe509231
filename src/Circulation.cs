/*
 * Rolls for fainting and heart attacks on exponential clocks whose means are shortened by a stress
 * multiplier, then runs whichever one starts through timed stages. In the Normal stage, each Tick
 * counts down a quiet period and then makes one draw. Once a stage is set, Tick advances it:
 * angina ends in recovery or arrest, arrest ends in a restart or dying, and every path returns to
 * Normal with a cooldown. Exertion and Stroke reuse the static Hazard. The level properties and
 * HeartBpm read the stage and age, and the atypical and torn flags change their levels.
 */
using System;

namespace ImpactBlackout
{
    /// <summary>
    ///     Fainting and heart attacks, with their odds raised by what has already happened to the body.
    /// </summary>
    internal struct Circulation
    {
        // Mean of the exponential, in seconds.
        internal const float FaintMean = 1500f;
        internal const float AttackMean = 4500f;

        internal const float Calm = 180f;
        internal const float Cooldown = 240f;
        internal const float FaintSeconds = 4f;
        internal const float FaintedSeconds = 6f;
        internal const float WakingSeconds = 4f;

        internal const float AnginaSeconds = 25f;

        internal const float ArrestSeconds = 18f;

        /// <summary>
        /// When a restart has been rolled, arrest hands over to Waking at 11 seconds, before the
        /// 18-second ArrestSeconds limit would send it to Dying.
        /// </summary>
        internal const float RestartAt = 11f;
        internal const float DyingSeconds = 4f;
        internal const float GaspEvery = 6f;

        internal const float ArrestChance = 0.6f;
        internal const float RestedArrestChance = 0.2f;
        internal const float RestartChance = 0.25f;

        internal const float FemaleFaintMean = 1050f;
        internal const float FemaleAttackMean = 6300f;

        // Share of female angina that has nothing the bystander sees.
        internal const float AtypicalChance = 0.6f;

        internal const float SpreadSeconds = 8f;
        internal const float TornArrestChance = 0.5f;
        internal const float TornRestedChance = 0.08f;
        internal const float SpreadRestartChance = 0.1f;

        private float age;
        private float rested;
        /// <summary>
        /// quiet counts down in Normal before any roll can happen, gasp counts down to the next
        /// Gasp event, and moved totals the time spent moving with a tear.
        /// </summary>
        private float quiet;
        private float gasp;
        private float moved;
        /// <summary>
        /// restarts is rolled on entering arrest. started tells a default struct apart from one set
        /// up by Clear, so the first Tick can still give it the calm period.
        /// </summary>
        private bool restarts;
        private bool started;
        private bool atypical;
        private bool torn;
        private bool warned;

        /// <summary>True once a stretch of angina pain has gone in with nothing in it the bystander sees.</summary>
        internal bool Atypical => atypical && Stage == Pulse.Angina;

        /// <summary>True once a stretch of angina has had something in it moving through the muscle.</summary>
        internal bool Torn => torn && Stage == Pulse.Angina;

        /// <summary>True if the current stretch of angina was started by a tear.</summary>
        internal bool FromTear => torn;

        /// <summary>Movement accumulated against a tear, as a fraction of <see cref="SpreadSeconds"/>.</summary>
        internal float Spread =>
            Torn ? Math.Clamp(moved / SpreadSeconds, 0f, 1f) : 0f;

        internal Pulse Stage { get; private set; }
        internal bool Active => Stage != Pulse.Normal;
        internal float Age => age;
        /// <summary>
        /// Starts with 180 seconds of quiet before the first faint or attack roll.
        /// </summary>
        internal void Clear() => this = new Circulation { quiet = Calm, started = true };

        /// <summary>
        ///     Hazard multiplier from whatever the body has already gone through.
        /// </summary>
        internal static float Stress(float bloodLost, float health, float airDebt, Grade brain, bool concussed)
        {
            // Example: blood loss 0.5, no air debt, brain grade 1 and no concussion give 1 + 4 + 0
            // + 0.6 = 5.6 before the health term.
            float stress = 1f
                + 8f * Clean(bloodLost)
                + 2f * Clean(airDebt)
                + 0.6f * (int)brain
                + (concussed ? 1.5f : 0f);
            // Health below 0.35 adds up to 3 more, linearly. Health 0.2 adds 3 × 0.15 / 0.35 ≈
            // 1.29, bringing the example to about 6.89. Health at or below zero adds the full 3.
            if (health < 0.35f) stress += 3f * (0.35f - MathF.Max(0f, health)) / 0.35f;
            return stress;
        }

        /// <summary>
        /// Non-finite values count as zero, and all others are clamped to the range 0 to 1.
        /// </summary>
        private static float Clean(float v) => float.IsFinite(v) ? Math.Clamp(v, 0f, 1f) : 0f;

        /// <summary>
        ///     Chance inside dt of an exponential clock with mean <paramref name="mean" /> seconds, scaled by
        ///     stress.
        /// </summary>
        internal static float Hazard(float dt, float mean, float stress)
        {
            // A zero, negative or NaN input gives no chance at all, because each test is written
            // so that NaN fails it.
            if (!(dt > 0f) || !(mean > 0f) || !(stress > 0f)) return 0f;
            float expected = dt * stress / mean;
            // Example: dt 0.1, mean 1500 and stress 20 give expected ≈ 0.00133, which takes this
            // branch: 1 − e^−0.00133 ≈ 0.00133. At stress 1, expected is about 6.7e-5, so the
            // series below is used instead.
            if (!(expected < 0.001f)) return 1f - MathF.Exp(-expected);
            // Second order: at 0.001 this is within 5e-8 of 1-exp(-expected), and the expression
            // 1f - MathF.Exp(-x) is far enough below machine epsilon at tiny x to return zero.
            return expected - 0.5f * expected * expected;
        }

        internal void Force(Pulse stage) => Force(stage, false);

        /// <summary>
        /// Only Faint and Angina start here; any other stage is ignored. Starting resets age, rest,
        /// tear and movement, and sets gasp to 1 so the first Gasp comes about a second in. silent
        /// marks the angina as atypical and has no effect on a faint.
        /// </summary>
        internal void Force(Pulse stage, bool silent)
        {
            switch (stage)
            {
                case Pulse.Faint: case Pulse.Angina:
                    Stage = stage;
                    age = rested = 0f;
                    gasp = 1f;
                    atypical = silent && stage == Pulse.Angina;
                    torn = warned = false;
                    moved = 0f;
                    started = true;
                    return;
            }
        }

        /// <summary>
        ///     Angina from something that tore through a muscle, which makes it the way an infarction begins:
        ///     it does not get to ask whether the patient is sitting down.
        /// </summary>
        internal void Tear()
        {
            // Force clears torn, so torn has to be set after it; in the other order the tear flag
            // would be lost.
            Force(Pulse.Angina, false);
            torn = true;
        }

        internal HeartEvent Tick(float dt, float stress, bool still, bool allowed, ref Rng rng)
            => Tick(dt, stress, still, allowed, false, ref rng);

        internal HeartEvent Tick(float dt, float stress, bool still, bool allowed, bool female, ref Rng rng)
        {
            // A default-constructed struct gets the same start as Clear here, including the calm
            // period, before anything else runs.
            if (!started) this = new Circulation { quiet = Calm, started = true };
            if (!(dt > 0f)) return HeartEvent.None;
            // Each tick advances the clocks by at most 0.1 seconds.
            dt = MathF.Min(dt, 0.1f);

            if (Stage == Pulse.Normal)
            {
                quiet = MathF.Max(0f, quiet - dt);
                if (!allowed || quiet > 0f) return HeartEvent.None;
                // Stress below 1 or not finite is treated as 1, so stress can only shorten the
                // mean, never lengthen it.
                if (!float.IsFinite(stress) || stress < 1f) stress = 1f;
                // One draw decides which mechanism takes it, so the two are exclusive and differently weighted.
                float draw = rng.Next();
                float pFaint = Hazard(dt, female ? FemaleFaintMean : FaintMean, stress);
                float pAttack = Hazard(dt, female ? FemaleAttackMean : AttackMean, stress);
                // Attacks take the low band of the single draw and faints the band above it.
                // Example: pAttack 0.0001 and pFaint 0.0003; a draw of 0.00005 is an attack,
                // 0.0002 is a faint and 0.0005 is nothing. The female means make faints likelier
                // and attacks rarer. A female attack draws again to decide whether it falls in the
                // atypical 60% share.
                if (draw < pAttack)
                {
                    Force(Pulse.Angina, female && rng.Next() < AtypicalChance);
                    return HeartEvent.Attack;
                }
                if (draw < pAttack + pFaint)
                {
                    Force(Pulse.Faint);
                    return HeartEvent.Faint;
                }
                return HeartEvent.None;
            }

            // age counts the time spent in the current stage; Next and Settle reset it.
            age += dt;
            switch (Stage)
            {
                case Pulse.Faint:
                    if (age < FaintSeconds) return HeartEvent.None;
                    Next(Pulse.Fainted);
                    return HeartEvent.Blackout;

                case Pulse.Fainted:
                    if (age < FaintedSeconds) return HeartEvent.None;
                    Next(Pulse.Waking);
                    return HeartEvent.Woke;

                case Pulse.Waking:
                    // Waking raises no event when it ends; it returns to Normal with the cooldown.
                    if (age >= WakingSeconds) Settle();
                    return HeartEvent.None;

                case Pulse.Angina:
                {
                    // Resting lowers the chance that angina ends in arrest.
                    if (still) rested += dt;
                    else if (torn)
                    {
                        // Moving with a tear spreads it, with a warning halfway.
                        moved += dt;
                        // Only ticks where the person is not still add to moved, and moved is
                        // never reduced. Eight seconds of movement in total sends torn angina
                        // straight to arrest, without waiting for the 25-second roll.
                        if (moved >= SpreadSeconds)
                        {
                            restarts = rng.Next() < SpreadRestartChance;
                            Next(Pulse.Arrest);
                            return HeartEvent.Spread;
                        }
                        // The halfway warning fires once, at 4 seconds of movement. That tick
                        // returns before the gasp countdown runs.
                        if (!warned && moved >= SpreadSeconds / 2f)
                        {
                            warned = true;
                            return HeartEvent.Spreading;
                        }
                    }
                    // gasp counts down on every angina tick. Before 25 seconds, each time it
                    // reaches zero a Gasp is raised and the countdown restarts at 6 seconds.
                    gasp -= dt;
                    if (age < AnginaSeconds)
                    {
                        if (gasp > 0f) return HeartEvent.None;
                        gasp = GaspEvery;
                        return HeartEvent.Gasp;
                    }

                    // Example: resting for 12.5 of 25 seconds gives share 0.5. Plain angina then
                    // arrests with chance 0.6 − 0.4 × 0.5 = 0.4, and torn angina with 0.5 − 0.42 ×
                    // 0.5 = 0.29. Fully rested, the chances fall to 0.2 and 0.08.
                    float share = Math.Clamp(rested / AnginaSeconds, 0f, 1f);
                    float chance = torn
                        ? TornArrestChance + (TornRestedChance - TornArrestChance) * share
                        : ArrestChance + (RestedArrestChance - ArrestChance) * share;
                    // A draw at or above the chance means recovery straight to Normal, reported as
                    // Woke. Otherwise a second draw decides, with 25% odds, whether this arrest
                    // will restart.
                    if (rng.Next() >= chance)
                    {
                        Settle();
                        return HeartEvent.Woke;
                    }
                    restarts = rng.Next() < RestartChance;
                    Next(Pulse.Arrest);
                    return HeartEvent.Arrest;
                }

                case Pulse.Arrest:
                    // The restart is checked first, so a rolled restart always comes at 11
                    // seconds, ahead of the 18-second Fatal.
                    if (restarts && age >= RestartAt)
                    {
                        Next(Pulse.Waking);
                        return HeartEvent.Restarted;
                    }
                    if (age < ArrestSeconds) return HeartEvent.None;
                    Next(Pulse.Dying);
                    return HeartEvent.Fatal;

                // Only Dying reaches this branch; after 4 seconds it returns to Normal and reports
                // Survived.
                default:
                    if (age < DyingSeconds) return HeartEvent.None;
                    Settle();
                    return HeartEvent.Survived;
            }
        }

        private void Next(Pulse stage)
        {
            Stage = stage;
            age = 0f;
        }

        private void Settle()
        {
            Stage = Pulse.Normal;
            age = rested = 0f;
            // Every settle, whether after waking, recovered angina or dying, gives 240 seconds
            // before the next roll.
            quiet = Cooldown;
        }

        private float Ramp(float seconds) => Concussion.Smooth(age / seconds);

        /// <summary>
        /// Torn angina adds up to 0.45 from Spread on top of its base and time ramp, so moving with
        /// a tear greys the view faster than time alone.
        /// </summary>
        internal float Veil => Stage switch
        {
            Pulse.Faint => Ramp(FaintSeconds * 0.6f),
            Pulse.Fainted or Pulse.Arrest or Pulse.Dying => 1f,
            Pulse.Waking => 1f - Ramp(WakingSeconds),
            Pulse.Angina => atypical
                ? 0.4f + 0.35f * Ramp(AnginaSeconds)
                : torn
                    ? 0.35f + 0.45f * Spread + 0.2f * Ramp(AnginaSeconds)
                    : 0.25f + 0.35f * Ramp(AnginaSeconds),
            _ => 0f
        };

        /// <summary>
        /// Faint darkness uses (age − 2.4) / 1.6, so its smoothed input is zero at 2.4 seconds and
        /// one at 4 seconds. This comes after Veil's 0.6 × 4 = 2.4-second ramp, so the view greys
        /// before it goes black.
        /// </summary>
        internal float Darkness => Stage switch
        {
            Pulse.Faint => Concussion.Smooth((age - FaintSeconds * 0.6f) / (FaintSeconds * 0.4f)),
            Pulse.Fainted or Pulse.Dying => 1f,
            Pulse.Arrest => Ramp(8f),
            Pulse.Waking => 1f - Ramp(WakingSeconds * 0.7f),
            _ => 0f
        };

        internal float Ring => Stage switch
        {
            Pulse.Faint => Ramp(FaintSeconds),
            Pulse.Fainted or Pulse.Arrest or Pulse.Dying => 1f,
            Pulse.Waking => 1f - Ramp(WakingSeconds),
            Pulse.Angina => 0.15f + 0.3f * Ramp(AnginaSeconds),
            _ => 0f
        };

        internal float Muffle => Stage switch
        {
            Pulse.Faint => 0.85f * Ramp(FaintSeconds),
            Pulse.Fainted or Pulse.Dying => 1f,
            Pulse.Arrest => 0.6f + 0.4f * Ramp(8f),
            Pulse.Waking => 1f - Ramp(WakingSeconds),
            Pulse.Angina => 0.2f,
            _ => 0f
        };

        internal float Tinnitus => Stage switch
        {
            Pulse.Faint => Ramp(FaintSeconds),
            Pulse.Fainted => 0.5f,
            Pulse.Arrest => 1f,
            _ => 0f
        };

        /// <summary>
        /// Atypical angina hurts little, from 0.18 to 0.3. Torn pain starts at 0.9 and grows with
        /// Spread toward 1.
        /// </summary>
        internal float Pain => Stage == Pulse.Angina
            ? atypical ? 0.18f + 0.12f * Ramp(AnginaSeconds)
                : torn ? 0.9f + 0.1f * Spread
                : 0.6f + 0.4f * Ramp(AnginaSeconds)
            : 0f;

        /// <summary>
        /// Waking and Normal do not own the heart; Arrest and Dying do, and HeartBpm reads zero for
        /// them. In angina, the rate is a base plus an amplitude times a product of two sines at
        /// unrelated frequencies. Plain angina therefore wanders between 100 and 170, and atypical
        /// angina between 94 and 122.
        /// </summary>
        internal bool OwnsHeart =>
            Stage is Pulse.Faint or Pulse.Fainted or Pulse.Angina or Pulse.Arrest or Pulse.Dying;

        /// <summary>
        ///     Ventricular rate while it owns the heart.
        /// </summary>
        internal float HeartBpm => Stage switch
        {
            Pulse.Faint => 58f - 12f * Ramp(FaintSeconds),
            Pulse.Fainted => 44f,
            Pulse.Angina => atypical
                ? 108f + 14f * MathF.Sin(4.3f * age) * MathF.Sin(1.37f * age + 1f)
                : torn
                    ? 145f + 20f * Spread + 30f * MathF.Sin(4.3f * age) * MathF.Sin(1.37f * age + 1f)
                    : 135f + 35f * MathF.Sin(4.3f * age) * MathF.Sin(1.37f * age + 1f),
            _ => 0f
        };
    }
}
