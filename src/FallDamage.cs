/*
 * Turns a fall height into a damage share on a power curve of the height above Safe.
 */
using System;

namespace ImpactBlackout
{
    internal static class FallDamage
    {
        internal const float Safe = 4f;
        internal const float Lethal = 15f;

        // 0 up to four metres, convex to fifteen
        internal static float Fraction(float height)
        {
            if (!float.IsFinite(height) || height <= Safe) return 0f;
            // For example, 9.5 gives 0.5^1.6 ≈ 0.33 and 15 gives exactly 1; the result is not
            // capped above that.
            return MathF.Pow((height - Safe) / (Lethal - Safe), 1.6f);
        }
    }
}
