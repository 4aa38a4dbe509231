/*
 * Applies injury-driven motor limits to a player physics rig by patching rig, rig-manager, remap
 * and hand methods with Harmony. Configure runs once per frame and turns engine state into
 * scalars: walk speed, leg spring, core, per-arm strength, tremor, lowering, roll and a limp flag.
 * The static hooks reach those scalars through the single _active instance and scale or zero
 * movement, jump and arm inputs. A late fixed-step pass weakens joint drives through leases,
 * lowers the pelvis height and target, and runs the limp body takeover. The expected order is
 * Install, then Bind for each rig, then Configure every frame, and finally Detach; Release and the
 * per-step prefix put back every value this class wrote.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using UnityEngine;

#nullable disable

namespace ImpactBlackout;


/// <summary>
/// Harmony patches are static, so one instance is made active by Install and every hook returns
/// early when no instance is active or the patched object is not the bound rig.
/// </summary>
internal sealed class RigBiomechanics
{
    /// <summary>
    /// Set by Install and cleared by Detach only while it still points at the detaching instance.
    /// </summary>
    private static RigBiomechanics _active;

    /// <summary>
    /// Fixed time of the last late pass that ran; it stops a second pass in the same step, and
    /// Configure reads it to tell when the late pass has stopped running.
    /// </summary>
    private double _lastMotorStep = double.NegativeInfinity;
    /// <summary>
    /// Fixed time of the last RigManager.FixedUpdate postfix; while it is recent, the PhysicsRig
    /// postfix stands aside so only one late pass runs per step.
    /// </summary>
    private double _lastManagerStep = double.NegativeInfinity;
    /// <summary>
    /// Scratch list used only while Bind runs, to collect leases and reject duplicates; it is
    /// cleared once the arrays below are built.
    /// </summary>
    private readonly List<JointDriveLease> _jointBinding = new(24);
    private JointDriveLease[] _legSpineJoints = [];
    private JointDriveLease[] _armJoints = [];
    /// <summary>
    /// Holds every lease; the two arrays above are subsets split by group, so each lease appears in
    /// exactly one of them.
    /// </summary>
    private JointDriveLease[] _allBodyJoints = [];
    private readonly RagdollAndMotorSystem _ragdoll = new();
    private readonly FloorCrawlAssist _crawlAssist = new();

    public bool CrawlPulling => _crawlAssist.Pulling;

    /// <summary>
    /// True when the collapse has ended but the body was already limp and is still in an unsplinted
    /// floor crawl, which keeps it limp.
    /// </summary>
    public bool AwaitingSplint { get; private set; }

    public bool IsLimp => _limp && !_ragdoll.ExternalTransition;

    /// <summary>
    /// Capability scalars where 1 means full and 0 means none; the hooks skip their work when these
    /// sit at or near 1.
    /// </summary>
    private float _speed = 1f;
    private float _spring = 1f;
    private float _leftStrength = 1f;
    private float _rightStrength = 1f;
    private float _core = 1f;
    /// <summary>
    /// Fixed-step time at which _controlChecked was last filled, so the live-rig gate is asked at
    /// most once per physics step.
    /// </summary>
    private double _controlCheckedAt = double.NegativeInfinity;

    // Seconds since the body last stood up again; capability ramps back in over this window.
    private const float StandRampSeconds = 1.65f;
    /// <summary>
    /// Starts full, so a newly bound body has no stand-up ramp; Configure sets it to 0 while limp
    /// and grows it by dt afterwards.
    /// </summary>
    private float _standAge = StandRampSeconds;
    private PostureTraumaSystem _posture;
    /// <summary>
    /// Roll about the pelvis target's Z axis, in degrees, because it goes straight into
    /// Quaternion.Euler.
    /// </summary>
    private float _roll;
    /// <summary>
    /// How far the pelvis is lowered; height and target are lerped from full toward 0.29 as this
    /// approaches 1.
    /// </summary>
    private float _lowering;
    private bool _crawl;
    private bool _crutch;
    /// <summary>
    /// The original and written values let RestoreHeight put the height back only when nothing else
    /// has changed it since the write.
    /// </summary>
    private bool _heightOwned;
    private float _heightOriginal;
    private float _heightWritten;

    /// <summary>
    /// Same ownership scheme as the height, applied to the knee-pelvis joint's target position and
    /// rotation.
    /// </summary>
    private bool _targetOwned;
    private ConfigurableJoint _pelvisTarget;
    private Vector3 _targetOriginal;
    private Vector3 _targetWritten;
    private Quaternion _rollOriginal;
    private Quaternion _rollWritten;

    /// <summary>
    /// True while the late pass holds every body joint in limp mode; the per-step restore is
    /// skipped during that time so the limp drives stay in place across steps.
    /// </summary>
    private bool _driveLimp;
    private PhysicsRig _rig;
    private RigManager _manager;
    private RemapRig _remap;
    private PhysHand _left;
    private PhysHand _right;
    private Rigidbody _pelvis;
    private Rigidbody _chest;
    private Rigidbody _feet;
    private Transform _rigRoot;
    private Transform _chestTransform;
    private float _leftGrip;
    private float _rightGrip;
    private double _clock;
    private Action<string> _log;
    /// <summary>
    /// Makes sure the late-pass log line is written once; Release does not reset it.
    /// </summary>
    private bool _reportedLateCallback;
    private float _tremor;
    private bool _noJump;
    private bool _limp;
    private bool _managerHook;
    /// <summary>
    /// Set whenever the late pass has written weakened drives; the next step's prefix uses it to
    /// restore those drives before the rig's own update.
    /// </summary>
    private bool _jointOverrides;
    private Func<bool> _hasLiveRig; // owning engine's exact workload gate
    private bool _controlChecked;

    public bool IsBoundTo(PhysicsRig rig)
    {
        return UnityLifetime.SameLiving(_rig, rig);
    }

    /// <summary>
    /// Each patch is optional and only logged when its target is missing. Native ragdoll use is
    /// allowed only when both the ragdoll and un-ragdoll hooks are in place, because they track the
    /// native state together. ShutdownRig is routed to the same handler as RagdollRig.
    /// </summary>
    public void Install(Harmony harmony, Func<bool> hasLiveRig, Action<string> log)
    {
        _active = this;
        _hasLiveRig = hasLiveRig;
        _log = log;
        _ragdoll.SetLogger(log);
        bool ragdollHooked = Hook(harmony, typeof(PhysicsRig), "RagdollRig", Type.EmptyTypes, nameof(ExternalRagdoll), log);
        bool wakeHooked = Hook(harmony, typeof(PhysicsRig), "UnRagdollRig", Type.EmptyTypes, nameof(ExternalWake), log);
        Hook(harmony, typeof(PhysicsRig), "ShutdownRig", Type.EmptyTypes, nameof(ExternalRagdoll), log);
        _ragdoll.CanUseNative = ragdollHooked && wakeHooked;
        Hook(harmony, typeof(PhysicsRig), "ApplyFeetForce", new[] { typeof(Vector3), typeof(Vector3) }, nameof(Feet), log);
        Hook(harmony, typeof(PhysicsRig), "CheckDoubleJump", new[] { typeof(float), typeof(float) }, nameof(Jump), log);
        Hook(harmony, typeof(PhysicsRig), "OnAfterFixedUpdate", Type.EmptyTypes, null, log, nameof(AfterFixed));
        // Whether the manager postfix was installed decides if the PhysicsRig postfix is only a
        // fallback or the sole late pass.
        _managerHook = Hook(harmony, typeof(RigManager), "FixedUpdate", Type.EmptyTypes, null, log, nameof(AfterManagerFixed));
        Hook(harmony, typeof(RemapRig), "ApplyMovement", new[] { typeof(Vector2), typeof(bool), typeof(float) }, nameof(BlockRemapMovement), log);
        Hook(harmony, typeof(PhysicsRig), "OnFixedUpdate", new[] { typeof(float) }, nameof(BeforeFixed), log);
        Hook(harmony, typeof(PhysHand), "FixedUpdateArm", new[] { typeof(Vector3), typeof(Quaternion), typeof(ConfigurableJoint), typeof(float), typeof(bool), typeof(bool) }, nameof(Aim), log);
        Hook(harmony, typeof(PhysHand), "ApplyForce", new[] { typeof(Vector3), typeof(float), typeof(ConfigurableJoint), typeof(bool) }, nameof(ArmForce), log);
    }

    /// <summary>
    /// AccessTools.DeclaredMethod looks only at methods declared on the owner type with exactly
    /// these argument types. A null result is turned into an exception so it reaches the catch and
    /// the method returns false.
    /// </summary>
    private static bool Hook(Harmony harmony, Type owner, string name, Type[] args, string prefix, Action<string> log, string postfix = null)
    {
        try
        {
            MethodInfo target = AccessTools.DeclaredMethod(owner, name, args, null) ?? throw new MissingMethodException(owner.Name, name);
            HarmonyMethod prefixMethod = prefix == null ? null : new HarmonyMethod(typeof(RigBiomechanics), prefix, null);
            HarmonyMethod postfixMethod = null;
            if (postfix != null)
            {
                postfixMethod = new HarmonyMethod(typeof(RigBiomechanics), postfix, null);
                // Running last among postfixes means these writes are not overwritten by other
                // postfixes later in the same call.
                postfixMethod.priority = Priority.Last;
            }
            harmony.Patch(target, prefixMethod, postfixMethod);
            return true;
        }
        catch (Exception ex)
        {
            log($"Optional biomechanics target {owner.Name}.{name} unavailable ({ex.GetType().Name}).");
            return false;
        }
    }

    /// <summary>
    /// Restores everything first. Clearing _active only when it still points here keeps a newer
    /// instance working if one has already been installed.
    /// </summary>
    public void Detach()
    {
        Release();
        _hasLiveRig = null;
        if (ReferenceEquals(_active, this))
        {
            _active = null;
        }
    }

    /// <summary>
    /// Calling Release first restores any writes made on a previously bound rig. The named servos
    /// are added before the child scan. Add rejects duplicates, so these named joints keep their
    /// hand-picked group and the scan only picks up joints that are still unclaimed.
    /// </summary>
    public void Bind(PhysicsRig rig, RigManager manager)
    {
        Release();
        if (!UnityLifetime.IsAlive(rig))
        {
            return;
        }
        _rig = rig;
        _manager = manager;
        // The remap rig is kept so BlockRemapMovement can check that the call belongs to this
        // body.
        _remap = UnityLifetime.IsAlive(manager) ? manager.remapHeptaRig : null;
        _rigRoot = rig.transform;
        _feet = FloorCrawlAssist.BallBody(rig);
        Hand leftHand = rig.leftHand;
        Hand rightHand = rig.rightHand;
        _left = UnityLifetime.IsAlive(leftHand) ? leftHand.physHand : null;
        _right = UnityLifetime.IsAlive(rightHand) ? rightHand.physHand : null;
        // The knee-pelvis joint is both a Standing lease and the joint whose target
        // WritePelvisTarget changes.
        _pelvisTarget = rig.kneePelvisJoint;
        Add(_pelvisTarget, MotorJoint.Standing);
        Add(rig._feetKneeJoint, MotorJoint.Standing);
        Add(rig._kneeHeadServo, MotorJoint.Core);
        Add(rig._kneeChestServo, MotorJoint.Core);
        Add(rig._kneePelServo, MotorJoint.Standing);
        PhysTorso torso = rig.torso;
        if (UnityLifetime.IsAlive(torso))
        {
            _pelvis = torso.rbPelvis;
            _chest = torso.rbChest;
            _chestTransform = UnityLifetime.IsAlive(_chest) ? _chest.transform : null;
            Add(torso._headChestServo, MotorJoint.Core);
            Add(torso._headPelServo, MotorJoint.Core);
            Add(torso._chestPelServo, MotorJoint.Core);
            Add(torso._headNeckServo, MotorJoint.Core);
            Add(torso._neckChestServo, MotorJoint.Core);
            Add(torso._chestSpineServo, MotorJoint.Core);
            Add(torso._spinePelServo, MotorJoint.Core);
        }
        BindLeg(rig.legLf);
        BindLeg(rig.legRt);
        BindArm(_left, MotorJoint.LeftArm);
        BindArm(_right, MotorJoint.RightArm);
        BindExtraJoints(rig);
        _crawlAssist.Bind(rig, _chestTransform);
        _allBodyJoints = _jointBinding.ToArray();
        _legSpineJoints = _jointBinding.FindAll(joint => joint.Group == MotorJoint.Standing || joint.Group == MotorJoint.Core).ToArray();
        _armJoints = _jointBinding.FindAll(joint => joint.Group == MotorJoint.LeftArm || joint.Group == MotorJoint.RightArm).ToArray();
        // The leases live on in the arrays; only the scratch list is emptied.
        _jointBinding.Clear();
    }

    /// <summary>
    /// The scan includes inactive children. Only joints whose own body and connected body both sit
    /// under the rig root are taken. Legs, feet and knee are grouped as Standing, then each arm by
    /// its side, and everything else as Core.
    /// </summary>
    private void BindExtraJoints(PhysicsRig rig)
    {
        Transform root = _rigRoot;
        Il2CppArrayBase<ConfigurableJoint> joints = rig.GetComponentsInChildren<ConfigurableJoint>(true);
        if (joints == null || joints.WasCollected)
        {
            return;
        }
        PhysLimb leftLeg = rig.legLf;
        PhysLimb rightLeg = rig.legRt;
        Rigidbody feet = rig.rbFeet;
        Rigidbody knee = rig.rbKnee;
        for (int index = 0; index < joints.Length; index++)
        {
            ConfigurableJoint joint = joints[index];
            if (!UnityLifetime.IsAlive(joint))
            {
                continue;
            }
            Rigidbody body = joint.GetComponent<Rigidbody>();
            Rigidbody connected = joint.connectedBody;
            if (!UnityLifetime.IsAlive(body) || !UnityLifetime.IsAlive(connected) || !body.transform.IsChildOf(root) || !connected.transform.IsChildOf(root))
            {
                continue;
            }
            MotorJoint group;
            // Because && binds tighter than ||, the pelvis case needs the connected body to be a
            // leg part. For example, a pelvis-to-thigh joint counts as Standing, while a
            // pelvis-to-spine joint falls through to Core.
            if (IsLeg(body, leftLeg) || IsLeg(body, rightLeg) || UnityLifetime.SameLiving(body, feet) || UnityLifetime.SameLiving(body, knee)
                || UnityLifetime.SameLiving(body, _pelvis) && (IsLeg(connected, leftLeg) || IsLeg(connected, rightLeg)))
            {
                group = MotorJoint.Standing;
            }
            else if (IsArm(body, _left))
            {
                group = MotorJoint.LeftArm;
            }
            else if (IsArm(body, _right))
            {
                group = MotorJoint.RightArm;
            }
            else
            {
                group = MotorJoint.Core;
            }
            Add(joint, group);
        }
    }

    private static bool IsLeg(Rigidbody body, PhysLimb limb)
    {
        return UnityLifetime.IsAlive(limb) && (UnityLifetime.SameLiving(body, limb.rbEnd) || UnityLifetime.SameLiving(body, limb.rbLower) || UnityLifetime.SameLiving(body, limb.rbUpper));
    }

    private static bool IsArm(Rigidbody body, PhysHand hand)
    {
        return UnityLifetime.IsAlive(hand) && (UnityLifetime.SameLiving(body, hand.rbHand) || UnityLifetime.SameLiving(body, hand.rbLower) || UnityLifetime.SameLiving(body, hand.rbUpper));
    }

    private void BindLeg(PhysLimb leg)
    {
        if (!UnityLifetime.IsAlive(leg))
        {
            return;
        }
        Add(leg.upperServo, MotorJoint.Standing);
        Add(leg.lowerServo, MotorJoint.Standing);
        Add(leg.endServo, MotorJoint.Standing);
        Add(leg.endBaseServo, MotorJoint.Standing);
    }

    private void BindArm(PhysHand hand, MotorJoint side)
    {
        if (!UnityLifetime.IsAlive(hand))
        {
            return;
        }
        Add(hand._handChestServo, side);
        // The shoulder, elbow and wrist leases are marked angular-only; the hand-chest and
        // support-hand servos are not.
        Add(hand._shoulderServo, side, true);
        Add(hand._elbowServo, side, true);
        Add(hand._wristServo, side, true);
        Add(hand._supportHandServo, side);
    }

    private void Add(Servo servo, MotorJoint group, bool angularOnly = false)
    {
        if (UnityLifetime.IsAlive(servo))
        {
            Add(servo.joint, group, angularOnly);
        }
    }

    /// <summary>
    /// The duplicate check is a linear search over the scratch list, so the first group given to a
    /// joint wins. A joint counts as internal only when both of its ends are under the rig root.
    /// </summary>
    private void Add(ConfigurableJoint joint, MotorJoint group, bool angularOnly = false)
    {
        if (!UnityLifetime.IsAlive(joint))
        {
            return;
        }
        foreach (JointDriveLease lease in _jointBinding)
        {
            if (lease.Targets(joint))
            {
                return;
            }
        }
        Rigidbody connected = joint.connectedBody;
        bool internalJoint = UnityLifetime.IsAlive(_rigRoot) && joint.transform.IsChildOf(_rigRoot) && UnityLifetime.IsAlive(connected) && connected.transform.IsChildOf(_rigRoot);
        _jointBinding.Add(new JointDriveLease(joint, group, angularOnly, internalJoint));
    }

    /// <summary>
    /// Runs once per frame before the hooks read the scalars. When limp, it zeros speed, arm
    /// strength and tremor and returns early, leaving spring, core, lowering and roll at their last
    /// values; the late pass does not use them while limp.
    /// </summary>
    public void Configure(PhysiologyEngine engine, ModPreferences p, TraumaMotion motion, double time, MotorFrame motor, CollapseMotor collapse, float dt)
    {
        _clock = time;
        FractureAndCrawlSystem fractures = engine.Fractures;
        bool crawl = p.Fractures && p.FloorCrawl && fractures.Crawl;
        bool crutch = crawl && p.Crutches && motion.Crutch;
        if (crawl && !_crawl)
        {
            _log?.Invoke("Feet/leg fracture entered floor crawl.");
        }
        _crawl = crawl;
        _crutch = crutch;
        // This reads the limp state from the previous call. As a result, AwaitingSplint can only
        // keep a body limp that was already limp; it never starts a new limp.
        bool wasLimp = _limp && !_ragdoll.ExternalTransition;
        AwaitingSplint = !collapse.Limp && wasLimp && crawl && !crutch;
        _limp = collapse.Limp || AwaitingSplint;
        _posture = engine.Posture;
        if (_limp)
        {
            if (!wasLimp)
            {
                _crawlAssist.Stop();
            }
            // Resetting the stand age makes the recovery ramp start again from zero once the limp
            // ends.
            _standAge = 0f;
            _noJump = true;
            _leftStrength = _rightStrength = _tremor = _speed = 0f;
            return;
        }
        _standAge = Math.Min(StandRampSeconds, _standAge + dt);
        // For example, 0.5 s after standing with dt 0.02, the age is 0.52, so Smooth gets 0.52 /
        // 1.65 ≈ 0.315.
        float ramp = MotorRecovery.Smooth(_standAge / StandRampSeconds);
        _leftGrip = motion.LeftGrip;
        _rightGrip = motion.RightGrip;
        if (!crawl || crutch)
        {
            _crawlAssist.Stop();
        }
        float bloodDeficit = p.Blood ? engine.Blood.Deficit : 0f;
        float malaise = p.MalaiseEnabled ? engine.Malaise.Strength : 0f;
        float brainDamage = p.Brain ? engine.Brain.Damage : 0f;
        float handCeiling = p.Brain && p.BrainLimitsHandPower ? ModPreferences.ScaleWeakness(engine.Brain.HandPowerCeiling, p.WeaknessScale) : 1f;
        bool splinted = p.Fractures && fractures.Splint > 0f;
        bool brokenLegs = (p.Fractures ? fractures.Legs : 0f) >= 0.5f;
        _speed = p.Blood ? ModPreferences.ScaleWeakness(engine.Blood.WalkScale, p.WeaknessScale) : 1f;
        if (brokenLegs)
        {
            // Legs at 0.5 or more cap speed at 0.58 when splinted or 0.82 when not, before the
            // weakness scale is applied.
            _speed = Math.Min(_speed, ModPreferences.ScaleWeakness(splinted ? 0.58f : 0.82f, p.WeaknessScale));
        }
        if (crawl)
        {
            // A floor crawl overrides every earlier speed cap: 0.38 with crutches, and no walking
            // at all without them.
            _speed = crutch ? 0.38f : 0f;
        }
        _spring = crawl ? (crutch ? 0.48f : 0f) : bloodDeficit > 0.55f ? 0.73f : 1f;
        _noJump = crawl || bloodDeficit > 0.55f || splinted || brokenLegs && fractures.Adrenaline <= 0f || motor.NoJump || collapse.Buckle >= 0.1f;
        _leftStrength = ArmStrength(crawl, p.Fractures ? fractures.LeftArm : 0f, p.Stingers ? fractures.LeftStinger : 0f, p.Blood ? engine.Blood.HandSoftness : 0f, motor.Arms, handCeiling, p.WeaknessScale);
        _rightStrength = ArmStrength(crawl, p.Fractures ? fractures.RightArm : 0f, p.Stingers ? fractures.RightStinger : 0f, p.Blood ? engine.Blood.HandSoftness : 0f, motor.Arms, handCeiling, p.WeaknessScale);
        // Brain damage is mapped so that 0.25 gives 0 and 0.92 gives 1. For example, 0.585 gives
        // 0.5, which adds 0.575 tremor and caps speed at 0.915.
        float brainShake = Mathf.InverseLerp(0.25f, 0.92f, brainDamage);
        _tremor = crawl ? 0f : 1.15f * brainShake + motor.Tremor + 0.3f * malaise + (bloodDeficit >= 0.45f ? 0.24f : 0f);
        if (!crawl)
        {
            _speed = Math.Min(_speed, 1f - 0.17f * brainShake);
            float boost = engine.CirculationBoost;
            // The circulation boost scales speed and spring after the caps, then the result is
            // clamped to 0..1.
            _speed = Mathf.Clamp01(Math.Min(_speed, motor.Legs) * boost);
            _spring = Mathf.Clamp01(Math.Min(_spring, motor.Legs) * boost);
            _leftStrength = Math.Min(handCeiling, _leftStrength * boost);
            _rightStrength = Math.Min(handCeiling, _rightStrength * boost);
        }
        // Lowering is at least the buckle amount: 1 for a floor crawl, 0.36 with crutches, 0.2
        // while the diaphragm effect is active, and otherwise 0.
        _lowering = Mathf.Max(collapse.Buckle, crawl ? (crutch ? 0.36f : 1f) : engine.Diaphragm.Active ? 0.2f : 0f);
        if (!crawl)
        {
            // Just after standing, the body is lowered by up to 0.6, and this fades as the ramp
            // reaches 1; a posture catch dip can keep it lower.
            _lowering = Mathf.Max(_lowering, Mathf.Max(0.6f * (1f - ramp), engine.Posture.CatchDip));
        }
        // For example, buckle 0.5 with the diaphragm active gives (1 − 0.425) × 0.74 ≈ 0.426.
        _core = (1f - 0.85f * collapse.Buckle) * (engine.Diaphragm.Active ? 0.74f : 1f);
        // The stepping roll applies only on the ground with injured or splinted legs and outside a
        // crawl; it grows with effort and with movement.
        _roll = p.PostureTrauma && !crawl && (brokenLegs || splinted) && motion.Grounded
            ? PostureTraumaSystem.StepRoll(time, motion.Effort * 3.8f + (motion.Still ? 0f : 0.55f), fractures.LimpSide)
            : 0f;
        if (!crawl)
        {
            _speed = MotorRecovery.WalkingSpeed(Math.Min(_speed, _core), ramp);
            _spring = MotorRecovery.StandingSpring(Math.Min(_spring, _core), ramp);
            // Jumping stays blocked until the stand-up ramp has fully finished.
            _noJump |= ramp < 1f;
        }
        // If the body drives or native ragdoll are still owned but no late pass has run within 1.5
        // frame steps, they are released so limp drives are not left on a rig whose late pass
        // stopped.
        if (_driveLimp || _ragdoll.OwnsNative)
        {
            if (UnityLifetime.IsAlive(_rig) && Time.fixedTimeAsDouble - _lastMotorStep > 1.5 * dt)
            {
                ReleaseOwnedRagdoll(_rig);
            }
        }
    }

    /// <summary>
    /// Joints are restored with their limp mode ended, then the height and pelvis target are put
    /// back, and finally the ragdoll state is handed back.
    /// </summary>
    private void ReleaseOwnedRagdoll(PhysicsRig rig)
    {
        RestoreJoints(true);
        RestoreHeight(rig);
        RestorePelvisTarget();
        _ragdoll.Restore();
        if (_driveLimp)
        {
            _log?.Invoke("RAGDOLL: released owned body drives.");
        }
        _driveLimp = false;
    }

    /// <summary>
    /// During a crawl, the arms stay at full strength. For example, fracture 1, no stinger and
    /// softness 0.1 give 1 − 0.22 − 0.1 = 0.68, which is within the 0.62..1 clamp; that value is
    /// then scaled by weakness and capped by the timed strength and the brain ceiling.
    /// </summary>
    private static float ArmStrength(bool crawl, float fracture, float stinger, float bloodSoftness, float timedStrength, float brainCeiling, float intensity)
    {
        if (crawl)
        {
            return 1f;
        }
        float strength = Math.Clamp(1f - 0.22f * fracture - stinger * 0.01f - bloodSoftness, 0.62f, 1f);
        return Math.Min(timedStrength, Math.Min(ModPreferences.ScaleWeakness(strength, intensity), brainCeiling));
    }

    /// <summary>
    /// Writes are restored before references are dropped, and every scalar returns to its uninjured
    /// default, so a later Bind starts clean.
    /// </summary>
    public void Release()
    {
        RestoreJoints(true);
        if (UnityLifetime.IsAlive(_rig))
        {
            RestoreHeight(_rig);
        }
        RestorePelvisTarget();
        _ragdoll.Reset();
        if (_driveLimp)
        {
            _log?.Invoke("RAGDOLL: released owned body drives during rig cleanup.");
        }
        _driveLimp = false;
        _crawlAssist.Release();
        _jointBinding.Clear();
        _allBodyJoints = _legSpineJoints = _armJoints = Array.Empty<JointDriveLease>();
        _speed = _spring = _leftStrength = _rightStrength = 1f;
        _core = 1f;
        _tremor = 0f;
        _noJump = _limp = _crawl = _crutch = false;
        AwaitingSplint = false;
        _standAge = StandRampSeconds;
        _roll = 0f;
        _lowering = 0f;
        _feet = null;
        _pelvis = _chest = null;
        _rigRoot = _chestTransform = null;
        _pelvisTarget = null;
        _posture?.Clear();
        _posture = null;
        _rig = null;
        _left = _right = null;
        _manager = null;
        _remap = null;
        _lastMotorStep = _lastManagerStep = double.NegativeInfinity;
        _controlCheckedAt = double.NegativeInfinity;
        _controlChecked = false;
    }

    /// <summary>
    /// Returns early only when the body is neither limp nor core-weakened. Otherwise it resets
    /// every scalar and, if the rig is alive, gives back the owned drives and ragdoll.
    /// </summary>
    public void ClearCollapse()
    {
        if (!_limp && _core >= 0.9999f)
        {
            return;
        }
        _limp = false;
        AwaitingSplint = false;
        _standAge = StandRampSeconds;
        _core = 1f;
        _speed = _spring = _leftStrength = _rightStrength = 1f;
        _tremor = 0f;
        _noJump = false;
        _lowering = 0f;
        if (UnityLifetime.IsAlive(_rig))
        {
            ReleaseOwnedRagdoll(_rig);
        }
    }

    private bool Owns(PhysicsRig rig)
    {
        return UnityLifetime.SameLiving(_rig, rig);
    }

    /// <summary>
    /// Returns false while the application is unfocused. Outside a fixed step, the live-rig gate is
    /// asked on every call. Inside one, the answer is cached per fixed time so that the many hooks
    /// in a single step ask only once. A native error releases everything.
    /// </summary>
    private bool CanControl()
    {
        try
        {
            if (!UnityLifetime.IsAlive(_rig) || !Application.isFocused)
            {
                return false;
            }
            if (!Time.inFixedTimeStep)
            {
                return _hasLiveRig?.Invoke() ?? false;
            }
            double step = Time.fixedTimeAsDouble;
            if (step != _controlCheckedAt)
            {
                _controlCheckedAt = step;
                _controlChecked = _hasLiveRig?.Invoke() ?? false;
            }
            return _controlChecked;
        }
        catch (Exception ex) when (UnityLifetime.IsNativeError(ex))
        {
            Release();
            return false;
        }
    }

    /// <summary>
    /// Adds to CanControl that no other ragdoll holds the body and the rig is not shut down.
    /// </summary>
    private bool CanDrive()
    {
        try
        {
            return CanControl() && UnityLifetime.IsAlive(_rig) && !_ragdoll.OtherRagdoll && !_rig.shutdown;
        }
        catch (Exception ex) when (UnityLifetime.IsNativeError(ex))
        {
            Release();
            return false;
        }
    }

    /// <summary>
    /// Runs as a prefix before the native ragdoll or shutdown call. When the ragdoll belongs to
    /// something else, drives, height and pelvis target are handed back and crawl pulling stops, so
    /// this class does not fight that ragdoll.
    /// </summary>
    private static void ExternalRagdoll(PhysicsRig __instance)
    {
        RigBiomechanics self = _active;
        if (self == null || !self.Owns(__instance))
        {
            return;
        }
        self._ragdoll.ObserveNative(true);
        if (self._ragdoll.OtherRagdoll)
        {
            self.RestoreJoints(true);
            self._driveLimp = false;
            self.RestoreHeight(__instance);
            self.RestorePelvisTarget();
            self._crawlAssist.Stop();
        }
    }

    /// <summary>
    /// When the native wake comes during an external transition while this class holds limp drives,
    /// those drives are released.
    /// </summary>
    private static void ExternalWake(PhysicsRig __instance)
    {
        RigBiomechanics self = _active;
        if (self == null || !self.Owns(__instance))
        {
            return;
        }
        self._ragdoll.ObserveNative(false);
        if (self._driveLimp && self._ragdoll.ExternalTransition)
        {
            self.ReleaseOwnedRagdoll(__instance);
        }
    }

    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, the early exit happens whenever the body is
    /// neither limp nor in an unsplinted floor crawl. Otherwise, the stick vector and the bool
    /// argument are cleared before the remap rig uses them.
    /// </summary>
    private static void BlockRemapMovement(RemapRig __instance, ref Vector2 __0, ref bool __1)
    {
        RigBiomechanics self = _active;
        if (self == null
            || !self._limp && (!self._crawl || self._crutch)
            || !UnityLifetime.SameLiving(__instance, self._remap)
            || !self.CanControl()
            || self._ragdoll.ExternalTransition)
        {
            return;
        }
        __0 = Vector2.zero;
        __1 = false;
    }

    /// <summary>
    /// Only horizontal components are scaled, leaving vertical force alone. For example, speed 0.5
    /// turns (4, 9, 2) into (2, 9, 1). A limp body or a crawl without crutches zeroes both vectors
    /// completely.
    /// </summary>
    private static void Feet(PhysicsRig __instance, ref Vector3 __0, ref Vector3 __1)
    {
        RigBiomechanics self = _active;
        if (self == null || self._speed >= 0.999f && !self._noJump)
        {
            return;
        }
        try
        {
            if (!self.Owns(__instance) || !self.CanDrive())
            {
                return;
            }
            if (self._limp || self._crawl && !self._crutch)
            {
                __0 = __1 = Vector3.zero;
                return;
            }
            __0.x *= self._speed;
            __0.z *= self._speed;
            __1.x *= self._speed;
            __1.z *= self._speed;
        }
        catch (Exception ex) when (UnityLifetime.IsNativeError(ex))
        {
            self.Release();
        }
    }

    /// <summary>
    /// Returning false from this Harmony prefix skips the original method, and __result reports
    /// that no double jump happened.
    /// </summary>
    private static bool Jump(PhysicsRig __instance, ref bool __result)
    {
        RigBiomechanics self = _active;
        if (self == null || !self._noJump || !self.Owns(__instance) || !self.CanDrive())
        {
            return true;
        }
        __result = false;
        return false;
    }

    /// <summary>
    /// Runs before the rig's own fixed update so that update sees the original drives, height and
    /// target; the late pass then writes them again. This is skipped while the limp override holds,
    /// so the limp drives persist.
    /// </summary>
    private static void BeforeFixed(PhysicsRig __instance)
    {
        RigBiomechanics self = _active;
        if (self == null || self._driveLimp)
        {
            return;
        }
        if ((self._jointOverrides || self._heightOwned || self._targetOwned) && self.Owns(__instance))
        {
            // Passing false restores the drive values but keeps each lease in limp mode.
            self.RestoreJoints(false);
            self.RestoreHeight(__instance);
            self.RestorePelvisTarget();
        }
    }

    /// <summary>
    /// Acts only as a fallback. It runs when the manager hook is missing, or when the manager pass
    /// has not run within 1.5 fixed steps.
    /// </summary>
    private static void AfterFixed(PhysicsRig __instance)
    {
        RigBiomechanics self = _active;
        if (self == null || !self.Owns(__instance))
        {
            return;
        }
        double step = Time.fixedTimeAsDouble;
        if (!self._managerHook || step - self._lastManagerStep > 1.5 * Time.fixedDeltaTime)
        {
            self.ApplyAfterRig(__instance, step);
        }
    }

    /// <summary>
    /// This is the main late pass; recording its time makes AfterFixed stand aside.
    /// </summary>
    private static void AfterManagerFixed(RigManager __instance)
    {
        RigBiomechanics self = _active;
        if (self != null && UnityLifetime.SameLiving(__instance, self._manager) && UnityLifetime.IsAlive(self._rig))
        {
            self._lastManagerStep = Time.fixedTimeAsDouble;
            self.ApplyAfterRig(self._rig, self._lastManagerStep);
        }
    }

    /// <summary>
    /// Runs at most once per fixed time. It first gives back ownership that no longer fits, syncs
    /// the ragdoll, and yields to external ragdolls. It then applies either the limp takeover or
    /// the partial weakening, lowering and crawl.
    /// </summary>
    private void ApplyAfterRig(PhysicsRig rig, double step)
    {
        if (_lastMotorStep == step || !CanControl())
        {
            return;
        }
        _lastMotorStep = step;
        try
        {
            if (!_reportedLateCallback && (_crawl || _limp || _lowering > 0.05f))
            {
                _reportedLateCallback = true;
                _log?.Invoke("Local motor override reached the late physics pass.");
            }
            if (!_limp && (_driveLimp || _ragdoll.OwnsNative))
            {
                ReleaseOwnedRagdoll(rig);
            }
            _ragdoll.Sync(rig, _limp);
            // The class yields when another ragdoll holds the body, when a limp coincides with an
            // external transition, or when the rig shuts down without the native ragdoll being
            // owned here.
            if (_ragdoll.OtherRagdoll || _limp && _ragdoll.ExternalTransition || rig.shutdown && !_ragdoll.OwnsNative)
            {
                _posture?.Clear();
                if (_driveLimp)
                {
                    ReleaseOwnedRagdoll(rig);
                }
                return;
            }
            if (_limp)
            {
                // On the first limp step, each lease enters limp mode and the pelvis and chest are
                // woken up so the new drives take effect at once.
                if (!_driveLimp)
                {
                    _driveLimp = true;
                    _log?.Invoke("RAGDOLL: engaged late body-drive override.");
                    _posture?.Clear();
                    foreach (JointDriveLease joint in _allBodyJoints)
                    {
                        joint.BeginLimp();
                    }
                    if (UnityLifetime.IsAlive(_pelvis) && !_pelvis.isKinematic)
                    {
                        _pelvis.WakeUp();
                    }
                    if (UnityLifetime.IsAlive(_chest) && !_chest.isKinematic)
                    {
                        _chest.WakeUp();
                    }
                }
                // Zero drive strength is applied every step so the limp holds.
                foreach (JointDriveLease joint in _allBodyJoints)
                {
                    joint.Apply(0f, 3f);
                }
                _jointOverrides = true;
                return;
            }
            bool floorCrawl = _crawl && !_crutch;
            bool weakBody = _spring < 0.9999f || _core < 0.9999f;
            bool weakArms = _leftStrength < 0.9999f || _rightStrength < 0.9999f;
            // Drives are touched only when something is actually weakened, which leaves
            // full-strength bodies untouched.
            if (weakBody)
            {
                foreach (JointDriveLease joint in _legSpineJoints)
                {
                    // Standing joints follow the spring and Core joints follow the core; a floor
                    // crawl passes 2 as the second argument instead of 0.
                    joint.Apply(joint.Group == MotorJoint.Standing ? _spring : _core, floorCrawl ? 2f : 0f);
                }
            }
            if (weakArms)
            {
                foreach (JointDriveLease joint in _armJoints)
                {
                    joint.Apply(joint.Group == MotorJoint.LeftArm ? _leftStrength : _rightStrength, 0f);
                }
            }
            _jointOverrides |= weakBody || weakArms;
            _posture?.Apply(_chest, _pelvis);
            if (_lowering > 0.001f || MathF.Abs(_roll) > 0.01f)
            {
                WritePelvisTarget();
            }
            if (_lowering > 0.001f)
            {
                LowerHeight(rig);
                Rigidbody pelvis = _pelvis;
                if (UnityLifetime.IsAlive(pelvis) && !pelvis.isKinematic)
                {
                    // Downward acceleration is added only while the pelvis is not already falling
                    // faster than 1.55 m/s; full lowering gives 3.6 m/s².
                    if (pelvis.velocity.y > -1.55f)
                    {
                        pelvis.AddForce(Vector3.down * (3.6f * _lowering), ForceMode.Acceleration);
                    }
                    if (!_crawl && UnityLifetime.IsAlive(_chest) && !_chest.isKinematic && UnityLifetime.IsAlive(_chestTransform))
                    {
                        // Outside a crawl, the chest is pitched forward about its own right axis
                        // in proportion to the lowering.
                        _chest.AddTorque(_chestTransform.right * _lowering * 1.8f, ForceMode.Acceleration);
                    }
                    if (floorCrawl)
                    {
                        // In a floor crawl, horizontal feet motion is cancelled before the crawl
                        // assist pulls the pelvis using both grips.
                        StopFeetDrive(rig);
                        _crawlAssist.Step(pelvis, _leftGrip, _rightGrip, Time.fixedDeltaTime);
                    }
                }
            }
        }
        catch (Exception ex) when (UnityLifetime.IsNativeError(ex))
        {
            Release();
        }
    }

    /// <summary>
    /// Keeps vertical feet velocity, matches horizontal velocity to the ground's, and stops spin,
    /// so the feet neither walk nor slide against a moving floor.
    /// </summary>
    private void StopFeetDrive(PhysicsRig rig)
    {
        Rigidbody feet = _feet;
        if (!UnityLifetime.IsAlive(feet) || feet.isKinematic)
        {
            return;
        }
        Vector3 velocity = feet.velocity;
        Vector3 ground = rig.groundVelocity;
        velocity.x = ground.x;
        velocity.z = ground.z;
        feet.velocity = velocity;
        feet.angularVelocity = Vector3.zero;
    }

    /// <summary>
    /// The originals are captured again whenever the joint's current value differs from the last
    /// write, which means another writer changed it. Each write therefore scales the true original
    /// instead of compounding. For example, y 1.0 with lowering 0.5 and roll 10 gives 0.645 × 0.89
    /// ≈ 0.574.
    /// </summary>
    private void WritePelvisTarget()
    {
        if (!UnityLifetime.IsAlive(_pelvisTarget))
        {
            return;
        }
        ConfigurableJoint joint = _pelvisTarget;
        Vector3 position = joint.targetPosition;
        Quaternion rotation = joint.targetRotation;
        if (!_targetOwned || position != _targetWritten)
        {
            _targetOriginal = position;
        }
        if (!_targetOwned || rotation != _rollWritten)
        {
            _rollOriginal = rotation;
        }
        position = _targetOriginal;
        position.y *= Mathf.Lerp(1f, 0.29f, _lowering) * (1f - 0.011f * MathF.Abs(_roll));
        _targetWritten = position;
        _rollWritten = _rollOriginal * Quaternion.Euler(0f, 0f, _roll);
        _targetOwned = true;
        joint.targetPosition = _targetWritten;
        joint.targetRotation = _rollWritten;
    }

    /// <summary>
    /// Ownership is cleared first, so a failed write is not retried. A value is put back only if it
    /// still equals what was written here, and native errors are ignored.
    /// </summary>
    private void RestorePelvisTarget()
    {
        if (!_targetOwned)
        {
            return;
        }
        _targetOwned = false;
        if (!UnityLifetime.IsAlive(_pelvisTarget))
        {
            return;
        }
        try
        {
            if (_pelvisTarget.targetPosition == _targetWritten)
            {
                _pelvisTarget.targetPosition = _targetOriginal;
            }
            if (_pelvisTarget.targetRotation == _rollWritten)
            {
                _pelvisTarget.targetRotation = _rollOriginal;
            }
        }
        catch (Exception ex) when (UnityLifetime.IsNativeError(ex))
        {
        }
    }

    /// <summary>
    /// Skips heights that are invalid and heights that still equal the last write, so lowering
    /// never compounds. A value changed by something else becomes the new original. For example,
    /// 1.0 with full lowering becomes 0.29.
    /// </summary>
    private void LowerHeight(PhysicsRig rig)
    {
        float height = rig.pelvisHeightMult;
        if (height <= 0f || !float.IsFinite(height) || _heightOwned && height == _heightWritten)
        {
            return;
        }
        _heightOriginal = height;
        _heightWritten = height * Mathf.Lerp(1f, 0.29f, _lowering);
        rig.pelvisHeightMult = _heightWritten;
        _heightOwned = true;
    }

    private void RestoreHeight(PhysicsRig rig)
    {
        if (!_heightOwned)
        {
            return;
        }
        _heightOwned = false;
        try
        {
            if (rig.pelvisHeightMult == _heightWritten)
            {
                rig.pelvisHeightMult = _heightOriginal;
            }
        }
        catch (Exception ex) when (UnityLifetime.IsNativeError(ex))
        {
        }
    }

    /// <summary>
    /// Ending the limp forces a pass even when no overrides were written. Each joint has its own
    /// catch, so one dead joint does not stop the rest from being restored.
    /// </summary>
    private void RestoreJoints(bool endLimp = false)
    {
        if (!_jointOverrides && !endLimp)
        {
            return;
        }
        _jointOverrides = false;
        foreach (JointDriveLease joint in _allBodyJoints)
        {
            try
            {
                joint.Restore();
                if (endLimp)
                {
                    joint.EndLimp();
                }
            }
            catch (Exception ex) when (UnityLifetime.IsNativeError(ex))
            {
            }
        }
    }

    /// <summary>
    /// Hands that are not the bound left or right hand get full strength.
    /// </summary>
    private float StrengthOf(PhysHand arm)
    {
        if (UnityLifetime.SameLiving(arm, _left))
        {
            return _leftStrength;
        }
        if (UnityLifetime.SameLiving(arm, _right))
        {
            return _rightStrength;
        }
        return 1f;
    }

    /// <summary>
    /// Scales the float argument at index 1 of ApplyForce by the hand's strength; hands at or near
    /// full strength are left untouched.
    /// </summary>
    private static void ArmForce(PhysHand __instance, ref float __1)
    {
        RigBiomechanics self = _active;
        if (self == null || self._leftStrength == 1f && self._rightStrength == 1f)
        {
            return;
        }
        float strength = self.StrengthOf(__instance);
        if (strength >= 0.999f || !self.CanDrive())
        {
            return;
        }
        __1 *= strength;
    }

    /// <summary>
    /// When limp, returning false skips the arm update entirely. Otherwise the target rotation is
    /// offset by small Euler angles, in degrees, scaled by tremor.
    /// </summary>
    private static bool Aim(PhysHand __instance, ref Quaternion __1)
    {
        RigBiomechanics self = _active;
        if (self == null || self._tremor <= 0f && self._leftStrength >= 0.999f && self._rightStrength >= 0.999f)
        {
            return true;
        }
        bool isLeft = UnityLifetime.SameLiving(__instance, self._left);
        if (!isLeft && !UnityLifetime.SameLiving(__instance, self._right) || !self.CanDrive())
        {
            return true;
        }
        if (self._limp)
        {
            return false;
        }
        float tremor = self._tremor;
        if (tremor <= 0.005f)
        {
            return true;
        }
        // The phase runs at 22 rad/s, and the right hand is offset by 1.9 rad so the hands do not
        // shake in step.
        float phase = (float)self._clock * 22f + (isLeft ? 0f : 1.9f);
        // The 18th power of a slow sine, with a period of about 2 s, stays near zero except close
        // to its peaks, which adds brief jerks on top of the steady sway.
        float jerk = MathF.Pow(MathF.Max(0f, MathF.Sin(phase * 0.14f)), 18f) * MathF.Sin(phase * 2.7f);
        __1 *= Quaternion.Euler((0.65f * MathF.Sin(phase) + jerk) * tremor, (0.64f * MathF.Sin(phase * 0.79f) - 0.52f * jerk) * tremor, 0f);
        return true;
    }
}
