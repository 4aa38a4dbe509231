/*
 * Bind must run first: it captures three leg colliders, the foot ball body, both hands and a new
 * slide material. Each Step turns each hand's backward motion into a pull through Pull and
 * NearOtherSurface, then sums and smooths both pulls. While the result is large enough, it swaps
 * the leg materials via SetSliding and adds velocity to the pelvis and ball. Stop restores the
 * materials; Release also destroys the material and drops all references.
 */
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using MelonLoader;
using UnityEngine;

namespace ImpactBlackout;

/// <summary>
/// Helper for crawling with injured legs. A backward hand pull near a surface outside the rig, with
/// either a grip, hand support or a clear pull, pushes the pelvis and the foot ball horizontally at a
/// smoothed, clamped rate while the leg colliders use a low-friction material. Loss of either
/// condition, or a missing native body, stops the push. Gravity and pose are never changed.
/// </summary>
internal sealed class FloorCrawlAssist
{
    private readonly Collider[] _colliders = new Collider[3];
    private readonly PhysicMaterial[] _originals = new PhysicMaterial[3];
    private Il2CppReferenceArray<Collider>? _hits;
    private bool _leftReady, _rightReady;
    /// <summary>
    /// Previous hand position relative to the root; while its ready flag is false, the next frame
    /// reports zero hand velocity.
    /// </summary>
    private Vector3 _leftPrior, _rightPrior;
    private Vector3 _smoothed;
    public bool Pulling { get; private set; }
    private PhysicMaterial? _slide;
    private Transform? _root, _chest;
    private Hand? _leftController, _rightController;
    private Rigidbody? _ball, _leftBody, _rightBody;
    private PhysHand? _leftHand, _rightHand;

    public void Bind(PhysicsRig rig, Transform chest)
    {
        _colliders[0] = rig.kneePelvisCol;
        _colliders[1] = rig._football;
        _colliders[2] = rig._kneeFender;
        _root = rig.transform; _chest = chest; _ball = BallBody(rig);
        BindHand(rig.leftHand, out _leftHand, out _leftBody, out _leftController);
        BindHand(rig.rightHand, out _rightHand, out _rightBody, out _rightController);
        _hits ??= new(12);
        // Minimum combine lets the lower friction of the two touching surfaces win, so the legs
        // slide even on grippy ground.
        _slide = new("ImpactBlackout.CrawlSlide") { dynamicFriction = 0.10f, staticFriction = 0.07f, frictionCombine = PhysicMaterialCombine.Minimum };
        _slide.hideFlags = HideFlags.DontUnloadUnusedAsset;
    }

    private static void BindHand(Hand? hand, out PhysHand? physical, out Rigidbody? body, out Hand? controller)
    {
        physical = UnityLifetime.IsAlive(hand) ? hand!.physHand : null;
        body = UnityLifetime.IsAlive(physical) ? physical!.rbHand : null;
        controller = UnityLifetime.IsAlive(hand) ? hand : null;
    }

    public void Step(Rigidbody pelvis, float leftGrip, float rightGrip, float dt)
    {
        if (!UnityLifetime.IsAlive(_root)) return;
        // Forward is flattened to the horizontal; a near-vertical facing or a non-positive dt
        // skips the frame and leaves smoothing and materials untouched.
        var forward = UnityLifetime.IsAlive(_chest) ? _chest!.forward : _root!.forward; forward.y = 0;
        if (forward.sqrMagnitude < .01f || dt <= 0) return;
        forward.Normalize();
        var left = Pull(_leftHand, _leftBody, _leftController, leftGrip, forward, pelvis, _root!, dt, ref _leftReady, ref _leftPrior);
        var right = Pull(_rightHand, _rightBody, _rightController, rightGrip, forward, pelvis, _root!, dt, ref _rightReady, ref _rightPrior);
        // Each hand gives at most 1.28 and the sum at most 1.80. At dt 0.011 the smoothed value
        // moves about 15% toward the target per step, and Pulling needs a length above 0.15.
        var target = Vector3.ClampMagnitude(left + right, 1.80f);
        _smoothed = Vector3.Lerp(_smoothed, target, Mathf.Clamp01(dt * 14));
        Pulling = _smoothed.sqrMagnitude > .0225f;
        SetSliding(Pulling);
        if (!Pulling) return;
        var planar = pelvis.velocity; planar.y = 0;
        // The push grows with the gap between the target and the horizontal pelvis velocity and is
        // capped at 0.095 per step: target 1.0, pelvis at rest and dt 0.011 give 1.0 * 5.6 * 0.011
        // = 0.062.
        var delta = Vector3.ClampMagnitude((_smoothed - planar) * 5.6f * dt, .095f); delta.y = 0;
        // A push opposing the smoothed direction, as when the pelvis outruns the target, is
        // skipped rather than used to brake.
        if (Vector3.Dot(delta, _smoothed) <= 0) return;
        pelvis.AddForce(delta, ForceMode.VelocityChange);
        var ball = _ball!;
        // The ball gets 62% of the push, skipped when it is kinematic or when it is the pelvis
        // body itself.
        if (UnityLifetime.IsAlive(ball) && !ball.isKinematic && !UnityLifetime.SameLiving(ball, pelvis))
            ball.AddForce(delta * .62f, ForceMode.VelocityChange);
    }

    /// <summary>Prefers the foot ball's attached rigidbody and falls back to the feet body.</summary>
    public static Rigidbody? BallBody(PhysicsRig rig) { var ball = rig._football; var body = UnityLifetime.IsAlive(ball) ? ball.attachedRigidbody : null; return UnityLifetime.IsAlive(body) ? body : rig.rbFeet; }

    private Vector3 Pull(PhysHand? phys, Rigidbody? body, Hand? controller, float grip, Vector3 forward, Rigidbody pelvis, Transform root, float dt, ref bool ready, ref Vector3 prior)
    {
        if (!UnityLifetime.IsAlive(controller) || !UnityLifetime.IsAlive(body)) { ready = false; return default; }
        var current = controller!.GetControllerHandleTransform(false).position - root.position;
        var apparent = ready ? (current - prior) / dt : Vector3.zero; prior = current; ready = true; apparent.y = 0;
        var relative = body!.velocity - pelvis.velocity; relative.y = 0;
        // Physical hand velocity relative to the pelvis replaces controller velocity when it pulls
        // further backward, stays below sqrt(20) m/s, and either the controller moved or the hand
        // body moves backward.
        if (Vector3.Dot(relative, forward) < Vector3.Dot(apparent, forward) && relative.sqrMagnitude < 20 &&
            (apparent.sqrMagnitude > .006f || Vector3.Dot(body.velocity, forward) < -.12f)) apparent = relative;
        // Pull is backward speed along forward; a pull under 0.13, a non-finite pull, or a
        // horizontal speed above sqrt(30) yields nothing.
        var pull = -Vector3.Dot(apparent, forward);
        if (!float.IsFinite(pull) || pull < .13f || apparent.sqrMagnitude > 30) return default;
        var gripped = grip >= .36f;
        var supported = UnityLifetime.IsAlive(phys) && phys!.handSupported > .2f;
        if (!gripped && !supported && Vector3.Dot(relative, forward) > -.095f) return default;
        if (!NearOtherSurface(body.position, root, gripped)) return default;
        // The result points opposite the hand motion: an unsupported backward swing of 1.0 gives
        // 0.64 forward, and any result is capped at 1.28.
        return -Vector3.ClampMagnitude(apparent * ((gripped | supported) ? 1f : .64f), 1.28f);
    }

    private bool NearOtherSurface(Vector3 hand, Transform root, bool gripped)
    {
        var hits = _hits;
        if (hits is null || hits.WasCollected) return false;
        var count = Physics.OverlapSphereNonAlloc(hand, .18f, hits, ~0, QueryTriggerInteraction.Ignore);
        var found = false;
        for (var i = 0; i < count && i < hits.Length; i++)
        {
            var collider = hits[i]; hits[i] = null!;
            if (!UnityLifetime.IsAlive(collider) || collider.transform.IsChildOf(root)) continue;
            var body = collider.attachedRigidbody;
            if (UnityLifetime.IsAlive(body) && !body!.isKinematic)
            {
                // Moving rigid bodies count only when gripped and slower than 1.5 m/s; static and
                // kinematic colliders always count, and the player's own colliders never do.
                if (!gripped || body.velocity.sqrMagnitude >= 2.25f) continue;
            }
            found = true;
        }
        return found;
    }

    private void SetSliding(bool enabled)
    {
        if (!UnityLifetime.IsAlive(_slide)) return;
        for (var i = 0; i < _colliders.Length; i++)
        {
            var collider = _colliders[i];
            if (!UnityLifetime.IsAlive(collider)) continue;
            // Comparing with the slide material keeps repeated calls from saving the slide
            // material as the original or from restoring twice.
            var currentMatch = UnityLifetime.SameLiving(collider.sharedMaterial, _slide);
            if (enabled && !currentMatch) { _originals[i] = collider.sharedMaterial; collider.sharedMaterial = _slide; }
            else if (!enabled) { if (currentMatch) collider.sharedMaterial = _originals[i]; _originals[i] = null!; }
        }
    }

    /// <summary>
    /// Materials are restored only while Pulling is set, since the step that cleared it already
    /// restored them; native teardown errors are ignored.
    /// </summary>
    public void Stop() { if (Pulling) try { SetSliding(false); } catch (Exception e) when (UnityLifetime.IsNativeError(e)) { /* Unity already closed the world. */ } Pulling = _leftReady = _rightReady = false; _smoothed = default; }

    public void Release()
    {
        Stop();
        Array.Clear(_colliders, 0, _colliders.Length); Array.Clear(_originals, 0, _originals.Length);
        UnityLifetime.Destroy(_slide); _slide = null; _root = _chest = null;
        _leftController = _rightController = null; _ball = _leftBody = _rightBody = null; _leftHand = _rightHand = null;
    }
}
