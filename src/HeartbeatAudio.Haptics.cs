using UnityEngine.XR;

namespace ImpactBlackout;

internal sealed partial class HeartbeatAudio
{
    /// <summary>
    /// Sends one impulse to each hand; a silent side is skipped. A failure is warned about once and
    /// the remaining haptics keep trying.
    /// </summary>
    private void SendPair(float left, float right, float duration)
    {
        try
        {
            if (left > 0) SendImpulse(XRNode.LeftHand, Mathf.Clamp01(left), duration);
            if (right > 0) SendImpulse(XRNode.RightHand, Mathf.Clamp01(right), duration);
        }
        catch (Exception ex)
        {
            if (_reportedHapticError) return;
            _reportedHapticError = true;
            _warn($"Controller haptics are unavailable. {ex.GetType().Name}: {ex.Message}");
        }
    }
}
