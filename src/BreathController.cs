/*
 * Tracks lung oxygen from 0 to 1, draining it while breath is held and refilling it otherwise. A
 * preview forces a hold until the lungs empty. Tick reads preferences and input, then passes them
 * to Advance, which makes every state change.
 */
using UnityEngine.XR;

namespace ImpactBlackout;

internal readonly record struct BreathFrame(bool Holding, float Oxygen);

internal sealed partial class BreathController(Action<string> warn)
{
    private const float PreviewHoldSeconds = 0.85f;

    private readonly Action<string> _warn = warn;
    private bool _preview;
    private float _previewHold;
    private bool _holdingInput;
    private bool _reportedInputError;
    private BreathInput _input;
    private bool _needsRelease = true;
    private double _oxygen = 1;

    public bool IsPreview => _preview;

    public void StartPreview()
    {
        Reset();
        _preview = true;
    }

    public BreathFrame Tick(float delta, ModPreferences preferences, bool canHold,
        float reserve = 1, bool treating = false)
    {
        // A changed input choice drops any hold and waits for a release, so a button already down
        // does not start one.
        if (_input != preferences.BreathInput)
        {
            _input = preferences.BreathInput;
            _holdingInput = false;
            _needsRelease = true;
        }
        bool pressed = preferences.BreathEnabled && ReadInput();
        return Advance(delta, pressed, canHold && !treating,
            preferences.BreathHoldDuration * reserve, preferences.RecoveryDuration);
    }

    internal BreathFrame Advance(float delta, bool pressed, bool canHold,
        float depletionSeconds, float recoverySeconds)
    {
        // Each step is clamped to 0 to 0.25 seconds, and a non-finite step counts as zero.
        double seconds = float.IsFinite(delta) ? Math.Clamp(delta, 0, 0.25f) : 0;
        if (!pressed) _needsRelease = false;
        // Pressing while a hold is blocked, or during a preview, demands a fresh press afterwards,
        // so a held button never resumes a hold on its own.
        if (pressed && (!canHold || _preview)) _needsRelease = true;
        // The preview ends 0.85 seconds after the lungs reach exactly zero.
        if (_preview && _oxygen == 0)
        {
            _previewHold += (float)seconds;
            if (_previewHold >= PreviewHoldSeconds) _preview = false;
        }

        _holdingInput = canHold && pressed && !_needsRelease && !_preview;
        bool holding = canHold && (_preview || _holdingInput);
        // Oxygen changes linearly: with a 30 second hold duration, a 0.25 second step removes
        // about 0.0083.
        _oxygen = holding
            ? Math.Max(0, _oxygen - seconds / depletionSeconds)
            : Math.Min(1, _oxygen + seconds / recoverySeconds);
        // Tiny leftovers snap to zero so the preview's exact-zero check can fire.
        if (holding && _oxygen < 1E-08) _oxygen = 0;
        return new BreathFrame(holding, (float)_oxygen);
    }

    public void Reset()
    {
        _oxygen = 1;
        _preview = false;
        _previewHold = 0;
        _needsRelease = true;
        _holdingInput = false;
    }

    /// <summary>
    /// Uses the analog axis against the threshold when the device reports one, and otherwise the
    /// button.
    /// </summary>
    private static bool IsDown(InputDevice device, InputFeatureUsage<float> axis,
        InputFeatureUsage<bool> button, float threshold) =>
        device.TryGetFeatureValue(axis, out float value) ? value >= threshold :
        device.TryGetFeatureValue(button, out bool pressed) && pressed;
}
