/*
 * Blends the injury models' signals into one description of what the player sees and hears on this
 * tick. Compose takes each model by readonly reference and keeps the strongest weighted
 * contribution for veil, darkness, ring, edge, muffle and tinnitus. It layers four colour overlays
 * in a fixed order and picks the heartbeat from the first model that claims it. The shorter
 * Compose overloads pass default values for the later models, so each call ends in the full
 * overload. Each call returns a fresh value and keeps nothing between calls.
 */
using System;

namespace ImpactBlackout
{
    // the final stack, rebuilt each tick: the veil, pain red, the flesh cover
    // and the darkness, plus what the ladder takes from hearing
    internal struct Senses
    {
        internal const float VeilAlpha = 0.35f;
        internal const float VeilGray = 0.32f;
        internal const float PainAlpha = 0.4f;
        internal const float FleshAlpha = 0.9f;

        internal float Ring;
        internal float Alpha;
        internal float R;
        internal float G;
        internal float B;

        // 0 off, 1 fully shut
        internal float Muffle;

        // Tinnitus, the steady ringing, 0 off, 1 at its ceiling;
        // HeartBpm is the pulse the player hears, 0 keeps their own
        internal float Tinnitus;
        internal float HeartBpm;

        // how hard the pulse reaches the speaker, 0 silent, 1 at its loudest
        internal float HeartGain;

        // Edge, the blur reaching in from the borders; Half, the smear from one
        // side, HalfLeft opening it on the left
        internal float Edge;
        internal float Half;
        internal bool HalfLeft;

        internal bool Visible => Ring > 0f || Alpha > 0f || Edge > 0f || Half > 0f;
        internal bool Audible => Tinnitus > 0f || HeartBpm > 0f;
        internal bool Any => Visible || Audible || Muffle > 0f;

        /// <summary>
        /// Alpha "over" compositing with colour kept premultiplied by alpha while layering. For
        /// example, a veil at 0.35 and gray 0.32 gives R 0.112; a black layer at 0.5 then halves R
        /// to 0.056 and raises Alpha to 0.675. The negated test below also skips a NaN alpha.
        /// </summary>
        private void Over(float a, float r, float g, float b)
        {
            a = Math.Clamp(a, 0f, 1f);
            if (!(a > 0f)) return;
            R = r * a + R * (1f - a);
            G = g * a + G * (1f - a);
            B = b * a + B * (1f - a);
            Alpha = a + Alpha * (1f - a);
        }

        private static float Max(float a, float b, float c) => MathF.Max(a, MathF.Max(b, c));

        internal static Senses Compose(in Concussion c, in Aftermath a, in Airway w, in BrainInjury b,
            in SecondImpact s, float pain, float health)
            => Compose(in c, in a, in w, in b, in s, default, pain, health);

        internal static Senses Compose(in Concussion c, in Aftermath a, in Airway w, in BrainInjury b,
            in SecondImpact s, in Bleeding bleed, float pain, float health)
            => Compose(in c, in a, in w, in b, in s, in bleed, default, pain, health);

        internal static Senses Compose(in Concussion c, in Aftermath a, in Airway w, in BrainInjury b,
            in SecondImpact s, in Bleeding bleed, in Circulation h, float pain, float health)
            => Compose(in c, in a, in w, in b, in s, in bleed, in h, default, pain, health);

        internal static Senses Compose(in Concussion c, in Aftermath a, in Airway w, in BrainInjury b,
            in SecondImpact s, in Bleeding bleed, in Circulation h, in Stroke k,
            float pain, float health)
            => Compose(in c, in a, in w, in b, in s, in bleed, in h, in k, default, pain, health);

        // NaN survives Clamp, so non-finite pain or health is replaced first
        internal static Senses Compose(in Concussion c, in Aftermath a, in Airway w, in BrainInjury b,
            in SecondImpact s, in Bleeding bleed, in Circulation h, in Stroke k, in Spells t,
            float pain, float health)
        {
            // Pain falls back to no pain and health falls back to full, so neither adds a signal.
            if (!float.IsFinite(pain)) pain = 0f;
            if (!float.IsFinite(health)) health = 1f;

            var o = new Senses();
            var brain = b.Episode;

            // The argument runs from 0 at an airway debt of 0.3 to 1 at 0.8.
            var wet = Concussion.Smooth((w.Debt - 0.3f) / 0.5f);
            // The argument runs from 0 at 15% of blood lost to 1 at 75%.
            var vomit = Concussion.Smooth((bleed.Lost - 0.15f) / 0.6f);
            var soak = Max(c.Veil, 0.6f * a.Level, 0.8f * brain);
            soak = Max(soak, wet, 1.6f * vomit);
            soak = Max(soak, h.Veil, k.Veil);
            soak = MathF.Max(soak, t.Veil);

            // Darkness from airway debt and from blood loss only starts past 0.75 and has a full
            // argument at 1.0.
            var dark = Max(c.Darkness, s.Darkness, Concussion.Smooth((w.Debt - 0.75f) / 0.25f));
            dark = Max(dark, Concussion.Smooth((bleed.Lost - 0.75f) / 0.25f), Max(h.Darkness, k.Darkness, t.Darkness));
            // During a seizure the brain episode darkens the screen as well as veiling it.
            if (b.Seizing) dark = MathF.Max(dark, brain);

            // Layer order matters because "over" is not commutative: darkness goes last, so it
            // covers the veil, the pain red and the flesh.
            o.Over(VeilAlpha * soak, VeilGray, VeilGray, VeilGray);
            o.Over(PainAlpha * pain, 0.45f, 0.02f, 0.02f);
            o.Over(FleshAlpha * w.Cover, 0.2f, 0.07f, 0.05f);
            o.Over(dark, 0f, 0f, 0f);
            // Undoes the premultiplication to give the plain overlay colour. With no layer at all,
            // Alpha stays 0 and the division is skipped.
            if (o.Alpha > 0f) { o.R /= o.Alpha; o.G /= o.Alpha; o.B /= o.Alpha; }

            // Ring is clamped to 0–1 again after each of the three merges.
            o.Ring = System.Math.Clamp(Max(c.Vignette, 0.3f * a.Level, b.Floor + 0.5f * brain), 0f, 1f);
            o.Ring = System.Math.Clamp(Max(o.Ring, Concussion.Smooth((w.Debt - 0.35f) / 0.5f), s.Ring), 0f, 1f);
            o.Ring = System.Math.Clamp(Max(o.Ring, 0.8f * vomit, Max(h.Ring, k.Ring, t.Ring)), 0f, 1f);

            // The argument is 0 at 45% health and 1 at 10% health; negative health counts as 0.
            var scare = Concussion.Smooth((0.45f - MathF.Max(0f, health)) / 0.35f);
            // Any bleeding above 0.0005 per second puts the edge at 0.35 or more. For example, an
            // arterial rate of 0.022 gives 0.35 + 0.55 = 0.9.
            o.Edge = System.Math.Clamp(
                Max(scare, bleed.Rate > 0.0005f ? 0.35f + 25f * bleed.Rate : 0f,
                    Max(vomit, h.Pain, k.Headache)),
                0f, 1f);

            o.Half = System.Math.Clamp(k.Half, 0f, 1f);
            o.HalfLeft = k.Left;

            o.Muffle = System.Math.Clamp(Max(c.Muffle, 0.55f * w.Cover, 0.7f * w.Debt), 0f, 1f);
            o.Muffle = System.Math.Clamp(Max(o.Muffle, s.Muffle, Max(0.4f * brain, h.Muffle, System.MathF.Max(k.Muffle, t.Muffle))), 0f, 1f);

            o.Tinnitus = System.Math.Clamp(Max(a.Ringing, b.Ringing + 0.5f * brain, Max(s.Tinnitus, h.Tinnitus, System.MathF.Max(k.Tinnitus, t.Tinnitus))), 0f, 1f);

            // Heartbeat priority: a second impact wins over everything, then circulation, then the
            // stroke. Gains are 0.9 for the second impact, 1 for angina and 0.7 otherwise.
            if (k.OwnsHeart && !s.Active && !h.OwnsHeart)
            {
                o.HeartBpm = k.HeartBpm;
                o.HeartGain = o.HeartBpm > 0f ? 0.7f : 0f;
                return o;
            }
            if (h.OwnsHeart && !s.Active) { o.HeartBpm = h.HeartBpm; o.HeartGain = o.HeartBpm > 0f ? h.Stage == Pulse.Angina ? 1f : 0.7f : 0f; return o; }
            if (s.Active) { o.HeartBpm = s.HeartBpm; o.HeartGain = o.HeartBpm > 0f ? 0.9f : 0f; return o; }

            // With no owner the pulse is the highest of the airway, low-health, blood-loss,
            // blackout and spells values. For example, health 0.1 gives 90 + 120 × 0.25 = 120.
            var bpm = 0f;
            if (w.Covered || w.Debt > 0.15f) bpm = 95f + 55f * w.Debt;
            if (health < 0.35f) bpm = MathF.Max(bpm, 90f + 120f * (0.35f - MathF.Max(0f, health)));
            if (bleed.Lost > 0.1f)
                bpm = MathF.Max(bpm, bleed.Lost < 0.85f ? 95f + 80f * bleed.Lost : 160f - 400f * (bleed.Lost - 0.85f));
            if (c.Phase == Phase.Blackout || w.Out) bpm = MathF.Max(bpm, 52f);
            bpm = MathF.Max(bpm, t.HeartBpm);
            o.HeartBpm = bpm;
            // Gain rises with the rate and is held between 0.3 and 1. For example, 120 bpm gives
            // 0.8, and the blackout's 52 bpm gives the 0.3 floor.
            o.HeartGain = bpm > 0f ? Math.Clamp((bpm - 40f) / 100f, 0.3f, 1f) : 0f;
            return o;
        }
    }
}
