/*
 * Tracks the share of blood lost from a minor rate, an arterial rate and an internal rate passed
 * in by the caller. Wound raises the minor rate and may set the arterial one. Tick adds the
 * combined loss scaled by volume, decays both flows (faster under pressure) and refills slowly
 * once nothing flows. Survived clears the flows and leaves 0.6 lost.
 */
using System;

namespace ImpactBlackout
{
    // the bleeding ladder: open wounds pour out, clot over time, and what
    // already flowed slowly comes back once the flow stops
    internal struct Bleeding
    {
        internal const float MinorClot = 20f;
        internal const float ArterialClot = 240f;
        internal const float PressureClot = 3f;

        internal const float Refill = 0.002f;
        internal const float ArterialRate = 0.022f;
        internal const float MaxMinor = 0.012f;

        private float minor;    // minor-wound losing rate
        private float arterial; // arterial losing rate
        private bool spent;     // the death already fired this episode

        internal float Lost { get; private set; } // share of the blood withdrawn, 1 = gone
        internal float Rate => minor + arterial;  // losing per second right now
        internal bool Arterial => arterial > 0.002f;
        internal bool Active => Rate > 0.0005f || Lost > 0.001f;

        internal void Clear() => this = default;

        // bigger hits open bigger holes; harder ones may also open an artery
        internal void Wound(float fraction, ref Rng rng)
        {
            if (!float.IsFinite(fraction) || fraction < 0.06f) return;
            // The minor rate grows 0.03 per unit of hit above 0.04, capped at 0.012. For example,
            // a fraction of 0.2 adds 0.0048.
            minor = MathF.Min(MaxMinor, minor + 0.03f * (fraction - 0.04f));
            // The rupture chance is 0 at 0.25 and 0.5 at 0.45, capped at 0.9.
            var ruptured = Math.Clamp((fraction - 0.25f) * 2.5f, 0f, 0.9f);
            if (rng.Next() >= ruptured) return;
            // Assigned rather than added, so repeated ruptures do not stack.
            arterial = ArterialRate;
        }

        internal Bleed Tick(float dt, bool pressure)
            => Tick(dt, pressure, 0f);

        internal Bleed Tick(float dt, bool pressure, float inside)
            => Tick(dt, pressure, inside, 1f);

        // returns Death exactly once, when the loss reaches the whole
        internal Bleed Tick(float dt, bool pressure, float inside, float volume)
        {
            if (!(dt > 0f)) return Bleed.None;
            dt = MathF.Min(dt, 0.1f); // a frame hitch must not outrun the clot integral
            if (!(inside > 0f) || !float.IsFinite(inside)) inside = 0f;
            // A volume under 0.5 or non-finite counts as 1, and anything over 1.5 counts as 1.5. A
            // larger volume slows the loss: the arterial rate at volume 1 takes 0.0022 per 0.1 s
            // tick.
            if (!(volume >= 0.5f) || !float.IsFinite(volume)) volume = 1f;
            Lost = MathF.Min(1f, Lost + (Rate + inside) * dt / MathF.Min(volume, 1.5f));

            // Time constants are 20 s for minor and 240 s for arterial, or 3 s and 9 s under
            // pressure.
            minor *= MathF.Exp(-dt / (pressure ? PressureClot : MinorClot));
            arterial *= MathF.Exp(-dt / (pressure ? PressureClot * 3f : ArterialClot));
            if (minor < 0.0001f) minor = 0f;
            if (arterial < 0.0001f) arterial = 0f;
            // Refill runs only when nothing flows at all, at 0.002 per second, so 0.6 lost takes
            // 300 s to return.
            if (Rate == 0f && inside == 0f) Lost = MathF.Max(0f, Lost - Refill * dt);

            if (Lost >= 1f && !spent) { spent = true; return Bleed.Death; }
            if (Lost < 0.9f) spent = false; // a survived episode arms the next one
            return Bleed.None;
        }

        internal void Survived()
        {
            minor = arterial = 0f;
            // 0.6 is already under 0.9, so the next death is armed at once.
            Lost = 0.6f;
            spent = false;
        }
    }
}
