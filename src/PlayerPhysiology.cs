/*
 * Samples a physics rig at most once per 0.05 time units and turns pelvis velocity, grounding and
 * head height into smoothed effort, fatigue and arousal, plus a stand-up event. Sample checks each
 * rig part, rejects non-finite readings and position jumps, then passes plain numbers to Advance,
 * which owns the posture and exertion state. A failed or invalid read clears only the posture
 * tracking; fatigue, effort and arousal carry over. Current packages the state and turns the time
 * of the last stand into RecentStand, which fades from 1 to 0 over 30 units. Reset restores the
 * initial state.
 */
using System;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace ImpactBlackout;

/// <summary>
/// Derives posture and exertion from the same physics rig SLZ moves. Fatigue recovers while
/// resting, effort fades after movement stops, and a sustained rise from a held low posture
/// registers as standing up.
/// </summary>
internal readonly record struct PhysiologySample(
    float Fatigue, float Effort, float Arousal, float RecentStand, bool StoodUp, bool Ready);

internal sealed class PlayerPhysiology
{
    /// <summary>
    /// Calls that arrive sooner than this after the last real sample return the cached values with
    /// StoodUp false.
    /// </summary>
    private const double SampleInterval = .05;

    private float _fatigue, _effort, _arousal;
    private float _standingHeight;
    private float _lowSeconds, _riseWindow;
    private float _lowHeight;
    private bool _wasGrounded;
    private bool _hadPosition;
    private bool _rigReady;
    private Vector3 _lastPosition;
    private float _lastHeadHeight;
    /// <summary>
    /// -1 marks that no sample has been taken; negative infinity keeps RecentStand at 0 until a
    /// stand is seen.
    /// </summary>
    private double _lastSample = -1,
                   _standAt = double.NegativeInfinity;
    private bool _reportedError;

    public PhysiologySample Sample(double now, Camera eye, PhysicsRig physics, ModPreferences settings,
                                   Action<string> log, float fatigueMultiplier = 1)
    {
        if (_lastSample >= 0 && now - _lastSample < SampleInterval)
            return Current(now, false, _rigReady);
        // The first sample assumes one interval. Later gaps are capped at 0.2, so a gap of 1.0
        // advances fatigue and the rise timers by only 0.2.
        float delta = _lastSample < 0 ? (float)SampleInterval
            : (float)Math.Clamp(now - _lastSample, 0, 0.2);
        _lastSample = now;
        // A dead rig reports Ready false and drops posture tracking so no stale height or position
        // survives into the next live sample.
        if (!UnityLifetime.IsAlive(physics)) { _rigReady = false; ClearPosture(); return Current(now, false, false); }
        _rigReady = true;
        try
        {
            var torso = physics.torso;
            var grounder = physics.physG;
            var head = physics._football;
            if (!UnityLifetime.IsAlive(torso) || !UnityLifetime.IsAlive(grounder) ||
                !UnityLifetime.IsAlive(head) || !UnityLifetime.IsAlive(torso.rbPelvis))
            {
                ClearPosture();
                return Current(now, false, true);
            }
            var pelvis = torso.rbPelvis;
            Vector3 position = pelvis.position, velocity = pelvis.velocity;
            bool grounded = grounder.isGrounded;
            if (grounded) velocity -= physics.groundVelocity;
            // Head height is the camera's height above the bottom of the _football collider
            // bounds.
            float headHeight = eye.transform.position.y - head.bounds.min.y;
            if (!float.IsFinite(headHeight) || !float.IsFinite(velocity.sqrMagnitude) || !float.IsFinite(position.sqrMagnitude))
            {
                ClearPosture();
                return Current(now, false, true);
            }
            // The jump threshold is 0.65 plus the distance the current velocity covers in delta;
            // at 2 per second and delta 0.05 that is 0.75. A jump clears posture and reports Ready
            // false for that sample.
            bool teleported = _hadPosition &&
                              (position - _lastPosition).magnitude > .65f + velocity.magnitude * delta;
            _lastPosition = position;
            if (teleported) { ClearPosture(); return Current(now, false, false); }
            _hadPosition = true;
            return Advance(now, delta, grounded, headHeight, velocity,
                settings.ExertionEnabled, settings.ExertionSpeed * fatigueMultiplier);
        }
        catch (Exception e) when (UnityLifetime.IsNativeError(e))
        {
            // Logged only once per instance; Reset does not re-arm this.
            if (!_reportedError)
            {
                _reportedError = true;
                log("Local posture and effort sampling was unavailable. " + e.GetType().Name);
            }
            ClearPosture();
            return Current(now, false, true);
        }
    }

    /// <summary>Advances posture from explicit rig facts; unit tests can exercise both branches without SLZ objects.</summary>
    internal PhysiologySample Advance(double now, float delta, bool grounded, float headHeight,
                                      Vector3 velocity, bool exertionEnabled, float buildupSpeed)
    {
        // Leaving the ground with an upward speed between 1.35 and 5.8 counts as a jump, which
        // adds fatigue and pulls arousal toward 0.8.
        bool footLift = _wasGrounded && !grounded &&
                        velocity.y is > 1.35f and < 5.8f;
        _wasGrounded = grounded;
        bool stoodUp = false;
        if (grounded && headHeight is > .2f and < 4)
        {
            // Standing height follows the highest head height seen and otherwise sinks by 0.003
            // per unit of time, so it slowly adapts downward.
            _standingHeight = MathF.Max(headHeight, _standingHeight - delta * .003f);
            // The drop that counts as low posture is 20% of standing height, clamped to 0.25–0.47;
            // standing 1.6 gives 0.32, standing 1.0 gives 0.25.
            float loss = Math.Clamp(_standingHeight * .2f, .25f, .47f);
            bool lowPosture = headHeight < _standingHeight - loss;
            if (lowPosture && _riseWindow <= 0)
            {
                // Records the lowest head height in the current low spell, restarting from the
                // current height when the spell begins.
                _lowHeight = _lowSeconds == 0 ? headHeight : MathF.Min(_lowHeight, headHeight);
                _lowSeconds += delta;
            }
            float climb = (headHeight - _lastHeadHeight) / delta;
            // After 0.32 of low posture, a climb rate of at least 0.38 per unit time opens a 1.05
            // window in which a stand can be confirmed.
            if (_lowSeconds >= .32f && climb >= .38f && _riseWindow <= 0)
                _riseWindow = 1.05f;
            if (_riseWindow > 0)
            {
                _riseWindow -= delta;
                // With standing 1.6, loss 0.32 and lowest 1.2, the head must reach 1.52 (rise of
                // 0.32), which also clears the 1.45 near-standing bar.
                if (headHeight - _lowHeight >= loss && headHeight >= _standingHeight - loss * .47f)
                {
                    stoodUp = true;
                    _standAt = now;
                    _riseWindow = _lowSeconds = 0;
                }
                else if (_riseWindow <= 0)
                    _lowSeconds = 0;
            }
            else if (!lowPosture)
                _lowSeconds = 0;
            _lastHeadHeight = headHeight;
        }
        else
        {
            // Being airborne or having an implausible head height abandons any stand in progress.
            _lowSeconds = _riseWindow = 0;
            _lastHeadHeight = headHeight;
        }

        float horizontal = MathF.Sqrt(velocity.x * velocity.x + velocity.z * velocity.z);
        // Effort target is 0 at horizontal speed 2.25 and 1 at 5.25; it is 0 when airborne or
        // above 10.
        float target = exertionEnabled && grounded && horizontal < 10
            ? Math.Clamp((horizontal - 2.25f) / 3, 0, 1) : 0;
        // Effort rises with a 3-unit time constant and decays more slowly with 7.
        _effort = exertionEnabled ? Follow(_effort, target, delta, target > _effort ? 3 : 7) : 0;
        // Buildup scales with the remaining headroom, so at target 1, speed multiplier 1 and
        // fatigue 0 it grows 1/15 per unit time; recovery removes fatigue/26 per unit time,
        // reduced by effort.
        float buildup = _fatigue + target * (1 - _fatigue) * buildupSpeed * delta / 15;
        float recovery = _fatigue * delta / 26 * (1 - target);
        _fatigue = exertionEnabled ? Math.Clamp(buildup - recovery + (footLift ? .055f * buildupSpeed : 0), 0, 1) : 0;
        float arousalTarget = Math.Clamp(.38f * _effort + .65f * _fatigue, 0, 1);
        _arousal = exertionEnabled
            ? Follow(_arousal, MathF.Max(arousalTarget, footLift ? .8f : 0), delta, 3) : 0;
        return Current(now, stoodUp, true);
    }

    public void Reset()
    {
        _lastSample = -1;
        _standAt = double.NegativeInfinity;
        _fatigue = _effort = _arousal = 0;
        _standingHeight = 0;
        _rigReady = false;
        ClearPosture();
    }

    private void ClearPosture()
    {
        _hadPosition = _wasGrounded = false;
        _riseWindow = _lowSeconds = _lastHeadHeight = 0;
    }

    /// <summary>
    /// RecentStand is 0.5 fifteen units after the last stand and 0 after thirty.
    /// </summary>
    private PhysiologySample Current(double now, bool stood, bool ready) => new(_fatigue, _effort, _arousal,
        (float)Math.Clamp(1 - (now - _standAt) / 30, 0, 1), stood, ready);

    /// <summary>
    /// Exponential approach that is independent of step size; after one time constant the value has
    /// covered about 63% of the gap.
    /// </summary>
    private static float Follow(float value, float target, float delta, float seconds)
        => value + (target - value) * (1 - MathF.Exp(-delta / seconds));
}
