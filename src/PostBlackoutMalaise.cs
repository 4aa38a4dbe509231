using System;

namespace ImpactBlackout;

/// <summary>
/// A one-minute bleed that keeps wake-up stressful without taking agency. Health remains
/// unchanged; posture and effort merely become briefly slower to settle.
/// </summary>
internal sealed class PostBlackoutMalaise
{
    public float Seconds { get; private set; }

    /// <summary>
    /// Strength falls linearly from 1 at wake to 0 after 60 seconds. Tick never goes below zero.
    /// </summary>
    public float Strength => Seconds / 60f;

    public void Wake() => Seconds = 60f;

    public void Tick(float delta) => Seconds = Math.Max(0, Seconds - delta);

    public void Clear() => Seconds = 0;
}
