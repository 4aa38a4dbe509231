using Il2CppSLZ.Marrow;
using UnityEngine;
using UnityEngine.XR;

namespace ImpactBlackout;

/// <summary>
/// Reads the motion facts the trauma model needs from the physics rig, the headset camera and the
/// XR hands: the head position, water, sustained acceleration, effort, stillness, ground contact,
/// landings, head turns, grips, walking and climbing, and chest compressions. Input is sampled per
/// frame, motion per physics step.
/// </summary>
internal sealed class TraumaSensors
{
    private const float PressThreshold = .75f, StillSpeed = .3f;
    private readonly AirborneLanding _landing = new();
    private readonly CprResuscitationController _compressions = new();
    private PhysicsRig? _rig;
    private Vector3 _lastVelocity, _lastHead, _lastForward;
    private bool _ready;
    private float _effort, _leftGrip, _rightGrip;
    private bool _walkInput;

    /// <summary>True while both grips are held, the field-treatment chord.</summary>
    public bool TreatmentPressed { get; private set; }

    /// <summary>A different rig, or none, drops every sample taken from the previous one.</summary>
    public void Bind(PhysicsRig? rig)
    {
        if (!UnityLifetime.SameLiving(rig, _rig)) ResetMotion();
        _rig = rig;
    }

    public void SampleInput(Camera? eye)
    {
        var left = InputDevices.GetDeviceAtXRNode(XRNode.LeftHand);
        var right = InputDevices.GetDeviceAtXRNode(XRNode.RightHand);
        _leftGrip = Grip(left);
        _rightGrip = Grip(right);
        _walkInput = left.isValid && left.TryGetFeatureValue(CommonUsages.primary2DAxis, out Vector2 stick) && stick.magnitude > .2f;
        TreatmentPressed = UnityLifetime.IsAlive(eye) && _leftGrip >= PressThreshold && _rightGrip >= PressThreshold;
    }

    private static float Grip(InputDevice device) =>
        device.isValid && device.TryGetFeatureValue(CommonUsages.grip, out float value) ? Mathf.Clamp01(value) : 0f;

    public TraumaMotion Fixed(float dt, PhysicsRig? rig, Camera? eye, ModPreferences settings, HazardsAndSyncope hazards,
        bool crawl, bool limp, bool landingContact)
    {
        Bind(rig);
        PhysTorso? torso = UnityLifetime.IsAlive(rig) ? rig!.torso : null;
        if (dt <= 0f || !UnityLifetime.IsAlive(torso) || !UnityLifetime.IsAlive(torso!.rbPelvis) || !UnityLifetime.IsAlive(torso.rbChest))
        {
            ResetMotion();
            return new TraumaMotion(UnityLifetime.IsAlive(eye) ? eye!.transform.position : default, false, 1f, 0f, true,
                TreatmentPressed, true, false, false, 0f);
        }
        Rigidbody pelvis = torso.rbPelvis;
        bool grounded = !UnityLifetime.IsAlive(rig!.physG) || rig.physG.isGrounded;
        Vector3 velocity = pelvis.velocity;
        // Ground velocity is removed so riding a moving surface is not counted as motion.
        if (grounded) velocity -= rig.groundVelocity;
        Transform head = UnityLifetime.IsAlive(eye) ? eye!.transform : UnityLifetime.IsAlive(torso.rbHead) ? torso.rbHead.transform : pelvis.transform;
        Vector3 headPosition = head.position, forward = head.forward;
        // Proper acceleration in g: 1 at rest, 0 in free fall.
        float flightG = _ready ? ((velocity - _lastVelocity) / dt + new Vector3(0, 9.81f, 0)).magnitude / 9.81f : 1f;
        float headSpeed = _ready ? (headPosition - _lastHead).magnitude / dt : 0f;
        float headTurn = _ready ? Vector3.Angle(_lastForward, forward) * Mathf.Deg2Rad / dt : 0f;
        _lastVelocity = velocity; _lastHead = headPosition; _lastForward = forward; _ready = true;

        float horizontal = MathF.Sqrt(velocity.x * velocity.x + velocity.z * velocity.z);
        bool holding = Holding(rig.leftHand) || Holding(rig.rightHand);
        // Rising while off the ground with a hand holding or braced on something is climbing.
        bool handSupport = holding || Supported(rig.leftHand) || Supported(rig.rightHand);
        float climb = !grounded && handSupport ? Math.Max(0f, velocity.y) : 0f;
        // Effort is 0 at 2.25 m/s and 1 at 5.25 m/s on the ground; climbing at 1.5 m/s is full
        // effort. It follows its target with a 1 s time constant.
        float target = Math.Max(grounded ? Math.Clamp((horizontal - 2.25f) / 3f, 0f, 1f) : 0f, Math.Clamp(climb / 1.5f, 0f, 1f));
        _effort += (target - _effort) * Mathf.Clamp01(dt);

        LandingEvidence landing = _landing.Sample(pelvis.position.y, velocity.y, grounded, landingContact, dt);
        Transform chest = torso.rbChest.transform;
        bool compression = _compressions.Sample(dt, !limp, chest.position, chest.forward, HandPosition(rig.leftHand), HandPosition(rig.rightHand));
        bool wet = settings.Water && hazards.DetectWater(headPosition);
        bool still = velocity.magnitude < StillSpeed && headSpeed < StillSpeed;
        return new TraumaMotion(headPosition, wet, flightG, _effort, still, TreatmentPressed, grounded,
            landing.Landed && landing.DropMeters >= 2.5f, crawl && holding, headTurn)
        {
            Landing = landing, LeftGrip = _leftGrip, RightGrip = _rightGrip, WalkInput = _walkInput,
            WalkSpeed = grounded ? horizontal : 0f, ClimbSpeed = climb, HandsOnChest = compression,
        };
    }

    /// <summary>A hand holding any prop; while crawling it serves as a crutch.</summary>
    private static bool Holding(Hand? hand) => UnityLifetime.IsAlive(hand) && UnityLifetime.IsAlive(hand!.m_CurrentAttachedGO);

    private static bool Supported(Hand? hand) => UnityLifetime.IsAlive(hand) && UnityLifetime.IsAlive(hand!.physHand) && hand.physHand.handSupported > .2f;

    private static Vector3? HandPosition(Hand? hand) =>
        UnityLifetime.IsAlive(hand) && UnityLifetime.IsAlive(hand!.physHand) && UnityLifetime.IsAlive(hand.physHand.rbHand)
            ? hand.physHand.rbHand.position : null;

    private void ResetMotion()
    {
        _ready = false;
        _effort = 0f;
        _landing.Reset();
        _compressions.Reset();
    }

    public void Reset()
    {
        ResetMotion();
        TreatmentPressed = _walkInput = false;
        _leftGrip = _rightGrip = 0f;
    }
}
