/*
 * Folds a head rush and a panic attack into one set of ladder signals. Each field takes the larger
 * of the two weighted levels, and the heartbeat comes from the panic alone.
 */
using System;

namespace ImpactBlackout
{
    // the head rush and the panic attack, reduced to the ladder's signals
    internal struct Spells
    {
        internal float Veil, Darkness, Ring, Muffle, Tinnitus, HeartBpm;

        internal static Spells Of(in HeadRush r, in Panic p) => new Spells
        {
            Veil = MathF.Max(0.9f * r.Level, 0.15f * p.Level),
            Darkness = 0.45f * r.Level,
            Ring = MathF.Max(0.6f * r.Level, 0.65f * p.Level),
            Muffle = MathF.Max(0.6f * r.Level, 0.35f * p.Level),
            Tinnitus = MathF.Max(0.5f * r.Level, 0.2f * p.Level),
            HeartBpm = p.HeartBpm,
        };
    }
}
