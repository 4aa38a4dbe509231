/*
 * Reports health losses that known causes did not account for. Callers Credit the damage they
 * apply, and Poll subtracts that credit from the drop since the previous reading. Credit expires
 * 0.25 s after the latest Credit call.
 */
using System;

namespace ImpactBlackout
{
    // notices drops in health that were not credited to a known cause shortly before
    internal struct HealthWatch
    {
        internal const double CreditSeconds = 0.25;
        internal const float Threshold = 0.003f;

        private float last;
        private float credit;
        private double until;
        private bool seen;

        internal void Reset() => this = default;

        internal void Credit(float amount, double now)
        {
            if (!(amount > 0f) || !float.IsFinite(amount)) return;
            credit += amount;
            until = now + CreditSeconds;
        }

        internal void Sync(float current)
        {
            if (!float.IsFinite(current)) return;
            last = current;
            seen = true;
        }

        // the uncredited drop since the last poll, or 0 below the threshold
        internal float Poll(float current, float max, double now)
        {
            if (!float.IsFinite(current) || !(max > 0f)) return 0f;
            if (now > until) credit = 0f;
            // A first reading or a rise only resynchronises and reports nothing.
            if (!seen || current >= last)
            {
                Sync(current);
                return 0f;
            }
            var drop = last - current;
            var unexplained = drop - credit;
            last = current;
            // Credit is used up by the drop, and any remainder carries to later polls within the
            // window. For example, a drop of 10 with credit 4 reports 6 when max is 100, since the
            // threshold is 0.3.
            credit = MathF.Max(0f, credit - drop);
            return unexplained > Threshold * max ? unexplained : 0f;
        }
    }
}
