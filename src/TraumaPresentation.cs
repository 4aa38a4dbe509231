/*
 * Immutable value record of twelve scalar levels and rates, with Blend interpolating each field on
 * its own between two snapshots.
 */
using UnityEngine;

namespace ImpactBlackout;

readonly record struct TraumaPresentation(
    float Blood, float Brain, float Ribs, float Pain,
    float Concussion, float Malaise, float Cold, float Shellshock,
    float BreathRate, float HeartRate, float LeftBuzz, float RightBuzz)
{
    /// <summary>
    /// Mathf.Lerp clamps t to 0..1, so t of 0 returns a's values and t of 1 returns b's; for
    /// example, t=0.25 with Pain 0.2 and 0.6 gives 0.2+0.25*0.4=0.3. The arguments are positional,
    /// so their order must follow the constructor.
    /// </summary>
    public static TraumaPresentation Blend(TraumaPresentation a, TraumaPresentation b, float t) => new(
        Mathf.Lerp(a.Blood, b.Blood, t), Mathf.Lerp(a.Brain, b.Brain, t),
        Mathf.Lerp(a.Ribs, b.Ribs, t), Mathf.Lerp(a.Pain, b.Pain, t),
        Mathf.Lerp(a.Concussion, b.Concussion, t), Mathf.Lerp(a.Malaise, b.Malaise, t),
        Mathf.Lerp(a.Cold, b.Cold, t), Mathf.Lerp(a.Shellshock, b.Shellshock, t),
        Mathf.Lerp(a.BreathRate, b.BreathRate, t), Mathf.Lerp(a.HeartRate, b.HeartRate, t),
        Mathf.Lerp(a.LeftBuzz, b.LeftBuzz, t), Mathf.Lerp(a.RightBuzz, b.RightBuzz, t));
}
