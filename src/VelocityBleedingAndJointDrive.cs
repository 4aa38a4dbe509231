/*
 * Tracks recent velocities, internal bleeding and temporary weakening of joint drives.
 * ImpactVelocityWindow keeps a ring buffer of timestamped velocities and reports the largest
 * change within a time window. InternalBleedingSystem turns a severity value into a cough
 * schedule, a spatter amount and an oxygen drain. JointDriveLease scales a joint's drives down,
 * remembering the values it replaced so that repeated calls do not compound. Restore and EndLimp
 * undo only changes the joint still shows.
 */
using System;
using BoneLib;
using BoneLib.BoneMenu;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace ImpactBlackout;

internal sealed class ImpactVelocityWindow
{
    /// <summary>
    /// Ring buffer of 32 slots: once full, the oldest sample is overwritten, so lookback is capped
    /// at 32 samples whatever the window.
    /// </summary>
    private readonly Vector3[] _velocity = new Vector3[32];
    private readonly double[] _time = new double[32];
    private int _next;
    private int _count;
    /// <summary>
    /// Walks stored samples newest to oldest, stops at the first older than the window, and returns
    /// the largest-magnitude difference. Example: stored (0,0,0) then (0,-5,0) with current (0,2,0)
    /// gives (0,7,0). It stores current only after the scan, so the first call returns zero.
    /// </summary>
    public Vector3 Sample(Vector3 current, double now, float window)
    {
        var delta = new Vector3();
        for (int step = 1; step <= _count; step++)
        {
            int index = (_next - step + _velocity.Length) % _velocity.Length;
            if (now - _time[index] > window + 0.0001) break;
            Vector3 candidate = current - _velocity[index];
            if (candidate.sqrMagnitude > delta.sqrMagnitude) delta = candidate;
        }
        _velocity[_next] = current;
        _time[_next] = now;
        _next = (_next + 1) % _velocity.Length;
        if (_count < _velocity.Length) _count++;
        return delta;
    }

    /// <summary>
    /// Same scan as Sample, but projected onto normal and without storing current; peak starts at
    /// 0, so the result is never negative.
    /// </summary>
    public float Along(Vector3 current, Vector3 normal, double now, float window)
    {
        float peak = 0f;
        for (int step = 1; step <= _count; step++)
        {
            int index = (_next - step + _velocity.Length) % _velocity.Length;
            if (now - _time[index] > window + 0.0001) break;
            peak = Mathf.Max(peak, Vector3.Dot(current - _velocity[index], normal));
        }
        return peak;
    }

    /// <summary>
    /// Old entries stay in the arrays but become unreachable because the scans stop at _count.
    /// </summary>
    public void Reset() { _next = _count = 0; }
}

internal sealed class InternalBleedingSystem
{
    private float _untilCough;
    private float _flare;
    public float Severity { get; private set; }
    public float Spatter => Math.Clamp(_flare / 0.48f, 0f, 1f) * Severity;
    public float OxygenDrain => 0.032f * Severity;
    /// <summary>
    /// Only raises severity. The first wound arms a cough in 1.35 s; later wounds can only shorten
    /// a pending cough to 1.35 s. Inputs above 1 are stored as 1.
    /// </summary>
    public bool Wound(float severity)
    {
        if (severity <= Severity) return false;
        _untilCough = Severity <= 0f ? 1.35f : Math.Min(_untilCough, 1.35f);
        Severity = Math.Clamp(severity, 0f, 1f);
        return true;
    }
    /// <summary>
    /// The flare decays every tick, even when coughing is blocked. After a cough the next comes in
    /// 8.7 − 4.5·severity seconds: 4.2 s at severity 1, 6.45 s at 0.5.
    /// </summary>
    public bool Tick(float dt, bool canCough)
    {
        _flare = Math.Max(0f, _flare - dt);
        if (!canCough || Severity <= 0f) return false;
        _untilCough -= dt;
        if (_untilCough > 0f) return false;
        _flare = 0.48f;
        _untilCough = 8.7f - 4.5f * Severity;
        return true;
    }
    public void ClearTransient() { _flare = 0f; }
    public void Heal() { Severity = _untilCough = _flare = 0f; }
}

internal sealed class JointDriveLease
{
    private readonly ConfigurableJoint _joint; private readonly int _firstAxis;
    private readonly JointDrive[] _original = new JointDrive[6], _written = new JointDrive[6];
    /// <summary>
    /// One bit per axis index: 0–2 linear x/y/z, 3 angularX, 4 angularYZ, 5 slerp.
    /// </summary>
    private int _ownedAxes;
    private readonly bool _canSuppressCollision;
    private bool _collisionOwned;
    public MotorJoint Group { get; }
    public JointDriveLease(ConfigurableJoint joint, MotorJoint group, bool angularOnly,
        bool canSuppressCollision = false)
    {
        _joint = joint; Group = group; _firstAxis = angularOnly ? 3 : 0;
        _canSuppressCollision = canSuppressCollision;
    }
    public bool Targets(ConfigurableJoint joint) => UnityLifetime.SameLiving(_joint, joint);
    /// <summary>
    /// Records ownership only when it actually disables collision, so EndLimp never enables
    /// collision that was already off.
    /// </summary>
    public void BeginLimp()
    {
        if (!_canSuppressCollision || !UnityLifetime.IsAlive(_joint) || !_joint.enableCollision) return;
        _joint.enableCollision = false;
        _collisionOwned = true;
    }
    public void EndLimp()
    {
        if (!_collisionOwned) return;
        _collisionOwned = false;
        if (UnityLifetime.IsAlive(_joint) && !_joint.enableCollision) _joint.enableCollision = true;
    }
    /// <summary>
    /// Damper scales by the square root of scale. Example: spring 100 and damper 10 at scale 0.25
    /// become 25 and 5. If the joint still holds what was last written, the saved original is
    /// rescaled, so Apply(0.5) then Apply(0.25) yields 0.25×, not 0.125×.
    /// </summary>
    public void Apply(float scale, float limpDamper = 0f)
    {
        if (scale >= .9999f || !UnityLifetime.IsAlive(_joint)) return;
        float damper = MathF.Sqrt(scale);
        // Scale zero covers all six axes, including linear and undriven ones.
        for (int axis = scale == 0f ? 0 : _firstAxis; axis < _original.Length; axis++)
        {
            JointDrive drive = Read(axis);
            if (scale != 0f && drive.positionSpring == 0f && drive.positionDamper == 0f) continue;
            JointDrive source = (_ownedAxes & 1 << axis) != 0 && Same(drive, _written[axis]) ? _original[axis] : drive;
            JointDrive target = source;
            target.positionSpring *= scale; target.positionDamper *= damper;
            target.maximumForce = scale == 0f ? 0f : target.maximumForce * scale;
            if (scale == 0f) { target.positionSpring = 0f; target.positionDamper = limpDamper; }
            _original[axis] = source; _written[axis] = target; _ownedAxes |= 1 << axis;
            if (!Same(drive, target)) Write(axis, target);
        }
    }
    /// <summary>
    /// Ownership clears first. An axis is restored only if it still equals what was written, so
    /// later changes made elsewhere are kept.
    /// </summary>
    public void Restore()
    {
        int owned = _ownedAxes; _ownedAxes = 0;
        if (owned == 0 || !UnityLifetime.IsAlive(_joint)) return;
        for (int axis = 0; axis < _original.Length; axis++)
            if ((owned & 1 << axis) != 0 && Same(Read(axis), _written[axis])) Write(axis, _original[axis]);
    }
    /// <summary>
    /// Compares only spring, damper and maximum force; other drive fields are ignored.
    /// </summary>
    private static bool Same(JointDrive left, JointDrive right) =>
        left.positionSpring == right.positionSpring && left.positionDamper == right.positionDamper &&
        left.maximumForce == right.maximumForce;
    private JointDrive Read(int axis) => axis == 0 ? _joint.xDrive :
        axis == 1 ? _joint.yDrive : axis == 2 ? _joint.zDrive :
        axis == 3 ? _joint.angularXDrive : axis == 4 ? _joint.angularYZDrive : _joint.slerpDrive;
    private void Write(int axis, JointDrive drive)
    {
        switch (axis) {
            case 0: _joint.xDrive = drive; break;
            case 1: _joint.yDrive = drive; break;
            case 2: _joint.zDrive = drive; break;
            case 3: _joint.angularXDrive = drive; break;
            case 4: _joint.angularYZDrive = drive; break;
            default: _joint.slerpDrive = drive; break;
        }
    }
}
