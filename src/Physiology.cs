/*
 * Gives fixed factors for a female body against a male baseline of 1, such as 0.82 of the blood
 * volume; for a male body each returns the baseline.
 */
namespace ImpactBlackout;

/// Differences of a female body against the male baseline.
internal static class Physiology
{
    internal static float BloodVolume(bool female) => !female ? 1f : 0.82f;

    internal static float ConcussionScale(bool female) => !female ? 1f : 1.35f;

    internal static float LungCapacity(bool female) => !female ? 1f : 0.78f;

    /// Seconds the breath can be held.
    internal static float BreathHold(bool female) => !female ? 14f : 11f;

    internal static float BoneFragility(bool female) => !female ? 1f : 1.15f;

    internal static float Pulse(float bpm, bool female)
    {
        // A zero, negative or non-finite rate is returned unscaled.
        if (!female || !(bpm > 0f) || !float.IsFinite(bpm)) return bpm;
        return bpm * 1.07f;
    }
}
