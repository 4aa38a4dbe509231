/*
 * Decides, on each call, whether the breath chord chosen by BreathController's _input is held on
 * the XR hand controllers. Triggers and grips count only past a 0.75 press, and an invalid device
 * counts as released. Any exception makes the chord read as released, and _reportedInputError
 * limits the _warn message to the first failure.
 */
using UnityEngine.XR;

namespace ImpactBlackout;

internal sealed partial class BreathController
{
    /// <summary>
    /// Passed to IsDown for both triggers and grips.
    /// </summary>
    private const float PressThreshold = .75f;

    /// <summary>
    /// Reads the chord of the selected input on the XR hand devices. A read failure counts as
    /// released and is warned about once.
    /// </summary>
    private bool ReadInput()
    {
        try
        {
            var left = InputDevices.GetDeviceAtXRNode(XRNode.LeftHand);
            var right = InputDevices.GetDeviceAtXRNode(XRNode.RightHand);
            // A device that is not valid counts as released without being queried.
            bool Trigger(InputDevice device) => device.isValid && IsDown(device, CommonUsages.trigger, CommonUsages.triggerButton, PressThreshold);
            bool Grip(InputDevice device) => device.isValid && IsDown(device, CommonUsages.grip, CommonUsages.gripButton, PressThreshold);
            // The default arm covers LeftStickAndTrigger and any out-of-range value. It requires
            // the left trigger together with the left stick click.
            return _input switch
            {
                BreathInput.BothTriggers => Trigger(left) && Trigger(right),
                BreathInput.BothGripsAndTriggers => Trigger(left) && Trigger(right) && Grip(left) && Grip(right),
                _ => Trigger(left) && left.TryGetFeatureValue(CommonUsages.primary2DAxisClick, out bool click) && click,
            };
        }
        catch (Exception ex)
        {
            // The flag is set on every failure, but only the first one warns.
            if (!_reportedInputError) _warn($"Hold-breath input is unavailable. {ex.GetType().Name}: {ex.Message}");
            _reportedInputError = true;
            return false;
        }
    }
}
