/*
 * Collects pending body impulses, namely a flinch direction and severity from hits, cough, curl, a
 * trip and a stumble catch, and spends them in one Apply call as velocity changes on chest and
 * pelvis rigidbodies. Hit, Cough and Curl keep the strongest pending value, and Apply clears every
 * impulse afterward even if a force call throws. TickCatch separately accumulates walking progress
 * at risky speeds and triggers a catch, with CatchDip giving the matching 0.3 sine dip. Clear also
 * discards that progress.
 */
using System;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace ImpactBlackout;

/// <summary>
/// Consumes impact evidence for bounded, reversible physical effects. Body impulses are added to
/// the same SLZ rigidbodies as the body and are queued until the rig's physics step.
/// </summary>
internal sealed class PostureTraumaSystem
{
    private Vector3 _direction;
    private float _flinch, _curl, _cough;
    private bool _trip, _catch;
    private float _catchTime, _steps;

    /// <summary>
    /// _catchTime counts down from 0.3, so the dip peaks at 0.19 halfway through and is 0 at both
    /// ends.
    /// </summary>
    public float CatchDip => _catchTime <= 0 ? 0 : .19f * MathF.Sin(MathF.PI * _catchTime / .3f);
    public bool HasWork => _trip || _catch || _flinch > 0 || _curl > 0 || _cough > 0;

    public void TickCatch(float dt, float speed, float risk, bool eligible)
    {
        if (!eligible) { _catch = false; _catchTime = _steps = 0; return; }
        _catchTime = Math.Max(0, _catchTime - dt);
        // Outside speeds 0.48–3.8 or below risk 0.16, progress decays by 0.24 per unit time.
        if (speed < .48f || speed > 3.8f || risk < .16f)
        {
            _steps = Math.Max(0, _steps - dt * .24f);
            return;
        }
        // Progress grows at 0.5 plus risk per unit time; at risk 0.5 a catch fires after 7.3
        // units, and none fires while a dip is running.
        _steps += dt * (.5f + risk);
        if (_steps < 7.3f || _catchTime > 0) return;
        _steps = 0;
        _catchTime = .3f;
        _catch = true;
    }

    public void Hit(ImpactEvidence hit, bool sprinting)
    {
        // Uses the regional leg value when present, otherwise overall severity; a trip is queued
        // only while sprinting.
        bool leggy = (hit.Zones & InjuryZone.AnyLeg) != 0 && (hit.Regional?.Legs ?? hit.Severity) >= .63f;
        if (leggy && sprinting)
            _trip = true;
        // A pending flinch is replaced only by a stronger hit with a usable direction.
        if (hit.Severity <= _flinch || hit.Direction.sqrMagnitude < .01f) return;
        _direction = hit.Direction.normalized;
        _flinch = hit.Severity;
    }

    public void Cough(float strength) => _cough = Math.Max(_cough, strength);

    public void Curl(float strength) => _curl = Math.Max(_curl, strength);

    public void Apply(Rigidbody chest, Rigidbody pelvis)
    {
        try
        {
            if (UnityLifetime.IsAlive(chest) && !chest.isKinematic && (_flinch > 0 || _cough > 0 || _curl > 0))
            {
                var forward = chest.transform.forward;
                chest.AddForce(_direction * (.82f * _flinch) + forward * (.19f * _cough + .34f * _curl)
                    + Vector3.down * (.23f * _curl), ForceMode.VelocityChange);
                chest.AddTorque(Vector3.Cross(chest.transform.up, _direction) * (.78f * _flinch)
                    + chest.transform.right * (.52f * _cough + 1.15f * _curl), ForceMode.VelocityChange);
            }
            // A trip takes precedence over a catch; the catch push uses the pelvis forward
            // flattened onto the horizontal plane.
            if (_trip && UnityLifetime.IsAlive(pelvis) && !pelvis.isKinematic)
            {
                var forward = pelvis.transform.forward;
                pelvis.AddForce(forward * .78f + Vector3.down * 1.15f, ForceMode.VelocityChange);
                pelvis.AddTorque(pelvis.transform.right * 1.32f, ForceMode.VelocityChange);
            }
            else if (_catch && UnityLifetime.IsAlive(pelvis) && !pelvis.isKinematic)
            {
                var forward = pelvis.transform.forward;
                forward.y = 0;
                pelvis.AddForce(forward.normalized * .24f + Vector3.down * .12f, ForceMode.VelocityChange);
            }
        }
        finally { ClearImpulses(); }
    }

    /// <summary>
    /// Stateless sway: speed saturates near 1.54, and the result swings between -0.36 and 1.0 of 6
    /// times side.
    /// </summary>
    public static float StepRoll(double clock, float speed, float side) =>
        Mathf.Clamp01(speed * .65f) * side * 6 * (.32f + .68f * MathF.Sin((float)clock * 8.4f));

    public void Clear()
    {
        ClearImpulses();
        _steps = _catchTime = 0;
    }

    private void ClearImpulses()
    {
        _direction = default;
        _flinch = _curl = _cough = 0;
        _trip = _catch = false;
    }
}
