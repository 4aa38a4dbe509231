/*
 * Measures falls from per-frame grounding, height and vertical velocity. While airborne it records
 * the highest point, the airtime and the fastest downward speed. On landing after at least 0.2 s
 * in the air, it returns the drop, limited by what that speed implies.
 */
using System;

namespace ImpactBlackout
{
    internal struct FallTracker
    {
        internal const float MinAir = 0.2f;
        internal const float Gravity = 9.81f;

        private float apex;
        private float air;
        private float speed;
        private bool flying;

        internal void Reset() => this = default;

        // one frame: returns the height fallen when ground contact comes back
        // after an air gap, capped by what the fall speed allows
        internal float Tick(bool grounded, float y, float vy, float dt)
        {
            // Bad input, or a frame longer than 0.1 s, discards the fall in progress.
            if (!float.IsFinite(y) || !float.IsFinite(vy) || !(dt > 0f) || dt > 0.1f) { Reset(); return 0f; }
            if (!grounded)
            {
                if (!flying) { flying = true; apex = y; air = 0f; speed = 0f; }
                apex = MathF.Max(apex, y);
                air += dt;
                speed = MathF.Max(speed, -vy);
                return 0f;
            }
            if (!flying) return 0f;
            flying = false;
            if (air < MinAir) return 0f;
            var traveled = apex - y;
            // v² / 2g plus a 0.3 margin. For example, a speed of 10 allows about 5.1 + 0.3 = 5.4,
            // so a larger height change without matching speed is cut down.
            var expected = speed * speed / (2f * Gravity) + 0.3f;
            return MathF.Max(0f, MathF.Min(traveled, expected));
        }
    }
}
