/*
 * Inactive uses age -1, so Active is false; a frame is active until Age reaches 60 and awaits a
 * gasp below 1.5.
 */
namespace ImpactBlackout;

/// <summary>
/// Immutable per-frame wake cue.
/// </summary>
internal readonly record struct WakeAudioFrame(
    float Age,
    float Clarity,
    float HeartGain,
    float HeartRate,
    bool Gasp)
{
    public static readonly WakeAudioFrame Inactive = new(-1, 1, 0, 0, false);

    public bool Active => Age is >= 0 and < 60;
    public bool WaitingForGasp => Active && Age < 1.5f;
}
