/*
 * Detects hard impacts and nearby blasts on the bound player rig by sampling sixteen rigidbodies
 * each time TrySample runs and matching their velocity changes against collision contacts and
 * explosions captured by Harmony prefixes. Bind caches the bodies and their collector instance
 * IDs. The static prefixes forward game callbacks to the single active detector, which stamps them
 * with its own sample clock and stores them in fixed arrays. TrySample ages those records, scores
 * each body, fills LastEvidence for trauma and returns a torso severity. Teleports and position
 * jumps wipe history, raise Warp and suppress capture for a short quiet period.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Il2CppSLZ.Bonelab;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace ImpactBlackout;

internal sealed class ImpactDetector
{
    private const float StandardGravity = 9.80665f;
    private const float MinimumClosingSpeed = 5.5f;
    private const float MinimumImpulseDeltaV = 0.65f;
    private const float PositionSlack = 0.75f;
    /// <summary>
    /// Body indices 0, 1 and 2 are pelvis, chest and head. 3 to 5 and 6 to 8 are the left and right
    /// arm (hand, lower, upper), 9 to 11 and 12 to 14 are the left and right leg (end, lower,
    /// upper), and 15 is the feet.
    /// </summary>
    private const int TorsoBodies = 3;
    private const int BodyCount = 16;
    /// <summary>
    /// Contact group for colliders whose rigidbody matches none of the bound bodies. It lives in
    /// the extra ContactsPerBody slots at the end of _contacts, and only the pelvis score reads it.
    /// </summary>
    private const int IndirectContact = BodyCount;
    private const int ContactsPerBody = 4;
    /// <summary>
    /// ImpulseDeltaV of zero marks an empty slot. At is a _sampleClock timestamp.
    /// </summary>
    private readonly record struct ImpactContact(Vector3 Normal, float ImpulseDeltaV, float ClosingSpeed, double At);
    private readonly record struct BlastSample(Vector3 Origin, float RadiusSquared, double At, bool Verified);

    private struct BodySample
    {
        public Rigidbody? Body;
        public int CollectorId;
        public Vector3 PreviousVelocity;
        public Vector3 PreviousPosition;
        public bool Ready;
    }

    /// <summary>
    /// Static so the Harmony prefixes can reach an instance. Only the detector that last called
    /// InstallHooks receives callbacks.
    /// </summary>
    private static ImpactDetector? _activeDetector;

    /// <summary>
    /// Instance IDs of every collector on the bound rig. ReadCollision ignores collisions from any
    /// other collector.
    /// </summary>
    private readonly HashSet<int> _localCollectorIds = [];
    private readonly BodySample[] _bodies = new BodySample[BodyCount];
    private readonly ImpactVelocityWindow[] _windows = new ImpactVelocityWindow[BodyCount];
    /// <summary>
    /// 16 bodies × 4 slots plus 4 slots for the indirect group gives 68 entries. Body b owns slots
    /// 4b to 4b+3.
    /// </summary>
    private readonly ImpactContact[] _contacts = new ImpactContact[BodyCount * ContactsPerBody + ContactsPerBody];
    private readonly BlastSample[] _blasts = new BlastSample[TorsoBodies + 1];
    /// <summary>
    /// Kept in the rig's collector order so NeedsRebind can compare entry by entry.
    /// </summary>
    private int[] _rigCollectorIds = Array.Empty<int>();
    private PhysicsRig? _physicsRig;
    private PhysTorso? _torso;
    private Transform? _localRigRoot;
    private bool _captureContacts;
    private bool _collisionHookInstalled;
    private bool _blastHookInstalled;
    /// <summary>
    /// Duration passed to the previous TrySample call. Zero after a reset, which disables kinematic
    /// scoring for one call.
    /// </summary>
    private float _previousStep;
    /// <summary>
    /// Number of upcoming TrySample calls during which scoring and capture stay off. It is set to 1
    /// after a torso jump and to 2 after a teleport.
    /// </summary>
    private int _quietSteps;
    /// <summary>
    /// Sum of the seconds given to TrySample since the last reset. Contact and blast ages are
    /// measured against it.
    /// </summary>
    private double _sampleClock;
    /// <summary>
    /// Gates NearbyBlast inside RecordBlast. Only true while contacts are being captured and trauma
    /// was requested.
    /// </summary>
    private bool _captureTrauma;

    public ImpactEvidence LastEvidence { get; private set; }
    public bool DiscontinuousThisStep { get; private set; }
    public event Action<Vector3, float, float>? NearbyBlast;
    public event Action<float>? VerifiedBlastTrauma;
    public event Action? Warp;
    /// <summary>
    /// Looks for a fresh contact (at most 0.1 s old) with an upward normal (y ≥ 0.52) on the pelvis
    /// or on slot groups 9 and up. Group 9 and up covers legs, feet and the indirect group.
    /// </summary>
    public bool HasLandingContact()
    {
        if (!_captureContacts) return false;
        for (var index = 0; index < _contacts.Length; index++)
        {
            var body = index / ContactsPerBody;
            if ((body == 0 || body >= TorsoBodies + 6)
                && _contacts[index].Normal.y >= 0.52f
                && _contacts[index].ImpulseDeltaV >= MinimumImpulseDeltaV
                && _sampleClock - _contacts[index].At <= 0.1) return true;
        }
        return false;
    }

    public ImpactDetector()
    {
        // Every window exists from construction, so Reset and Sample never meet an empty entry.
        for (var i = 0; i < _windows.Length; i++) _windows[i] = new ImpactVelocityWindow();
    }

    public void InstallHooks(Harmony harmony, Action<string> warn)
    {
        _activeDetector = this;
        // Hook failures only produce a warning and a false flag. TrySample refuses to score when
        // both the collision and the explosion hook are missing. The teleport hook's result is not
        // tracked.
        _collisionHookInstalled = InstallPrefix(harmony, typeof(CollisionCollector), nameof(CollisionCollector.CollectCollision),
            nameof(ReadCollision), warn, new[] { typeof(Collision), typeof(ImpactProperties), typeof(bool) });
        _blastHookInstalled = InstallPrefix(harmony, typeof(SimpleExplosionForce), nameof(SimpleExplosionForce.OnEnable),
            nameof(ReadExplosion), warn, Type.EmptyTypes);
        InstallPrefix(harmony, typeof(PhysicsRig), nameof(PhysicsRig.Teleport), nameof(BeforeTeleport), warn);
    }

    private static bool InstallPrefix(Harmony harmony, Type owner, string method, string prefix, Action<string> warn,
        Type[]? signature = null)
    {
        try
        {
            var original = signature is null
                ? AccessTools.DeclaredMethod(owner, method)
                : AccessTools.DeclaredMethod(owner, method, signature);
            if (original is null) throw new MissingMethodException(owner.FullName, method);
            harmony.Patch(original, prefix: new HarmonyMethod(typeof(ImpactDetector), prefix));
            return true;
        }
        catch (Exception ex)
        {
            warn($"Could not attach the optional {owner.Name}.{method} hook. {ex.GetType().Name}: {ex.Message}");
            return false;
        }
    }

    public void RemoveHooks(Harmony harmony)
    {
        // Cleared only when still pointing at this instance, so the routing of a newer detector
        // survives.
        if (ReferenceEquals(_activeDetector, this)) _activeDetector = null;
        _collisionHookInstalled = false;
        _blastHookInstalled = false;
        try { harmony.UnpatchSelf(); }
        catch (Exception ex) when (UnityLifetime.IsNativeError(ex)) { }
    }

    public void Bind(RigManager rig, PhysicsRig physicsRig)
    {
        // Unbinding first drops history and cached collector IDs from the previous rig.
        Unbind();
        _physicsRig = physicsRig;
        // A dead rig or torso ends binding early, but the reference is kept so NeedsRebind can see
        // whether the same object comes back.
        if (!UnityLifetime.IsAlive(physicsRig)) return;
        var torso = physicsRig.torso;
        _torso = torso;
        if (!UnityLifetime.IsAlive(torso)) return;
        _localRigRoot = rig.transform;
        _bodies[0].Body = LivingBody(torso.rbPelvis);
        _bodies[1].Body = LivingBody(torso.rbChest);
        _bodies[2].Body = LivingBody(torso.rbHead);
        BindArm(physicsRig.leftHand, 3);
        BindArm(physicsRig.rightHand, 6);
        BindLeg(physicsRig.legLf, 9);
        BindLeg(physicsRig.legRt, 12);
        _bodies[15].Body = LivingBody(physicsRig.rbFeet);
        var collectors = physicsRig._collisionCollectors;
        // The rig-level collectors are cached in order. Each bound body's own collector is then
        // added as well, and both sets feed the collision filter.
        if (collectors is not null && !collectors.WasCollected)
        {
            _rigCollectorIds = new int[collectors.Length];
            for (var i = 0; i < collectors.Length; i++) _rigCollectorIds[i] = CacheCollector(collectors[i]);
        }
        for (var i = 0; i < _bodies.Length; i++)
        {
            ref var sample = ref _bodies[i];
            if (sample.Body is { } body 
                && UnityLifetime.IsAlive(body)) sample.CollectorId = CacheCollector(body.GetComponent<CollisionCollector>());
        }
    }

    private void BindArm(Hand hand, int i)
    {
        var physHand = UnityLifetime.IsAlive(hand) ? hand.physHand : null;
        if (!UnityLifetime.IsAlive(physHand)) return;
        _bodies[i].Body = LivingBody(physHand.rbHand);
        _bodies[i + 1].Body = LivingBody(physHand.rbLower);
        _bodies[i + 2].Body = LivingBody(physHand.rbUpper);
    }

    private void BindLeg(PhysLimb? leg, int i)
    {
        if (!UnityLifetime.IsAlive(leg)) return;
        _bodies[i].Body = LivingBody(leg.rbEnd);
        _bodies[i + 1].Body = LivingBody(leg.rbLower);
        _bodies[i + 2].Body = LivingBody(leg.rbUpper);
    }

    /// <summary>
    /// Maps a body index to its injury zone. For example, 4 gives LeftArm, 10 gives LeftLeg and 15
    /// gives Legs.
    /// </summary>
    private static InjuryZone Zone(int i) => i switch
    {
        0 => InjuryZone.Pelvis,
        1 => InjuryZone.Chest,
        2 => InjuryZone.Head,
        <= 5 => InjuryZone.LeftArm,
        <= 8 => InjuryZone.RightArm,
        <= 11 => InjuryZone.LeftLeg,
        <= 14 => InjuryZone.RightLeg,
        _ => InjuryZone.Legs
    };

    /// <summary>
    /// Returns true when the rig, the torso, any limb body, a body's collector or the rig collector
    /// list differs from what Bind stored. A dead rig that is the same object as the bound one
    /// returns false.
    /// </summary>
    public bool NeedsRebind(PhysicsRig? physicsRig)
    {
        if (!UnityLifetime.Same(physicsRig, _physicsRig)) return true;
        if (!UnityLifetime.IsAlive(physicsRig)) return false;
        var torso = physicsRig.torso;
        if (!UnityLifetime.Same(torso, _torso)) return true;
        if (!UnityLifetime.IsAlive(torso)) return false;
        if (BodyChanged(torso.rbPelvis, _bodies[0]) || BodyChanged(torso.rbChest, _bodies[1]) || BodyChanged(torso.rbHead, _bodies[2])
            || ArmChanged(physicsRig.leftHand, 3) || ArmChanged(physicsRig.rightHand, 6)
            || LegChanged(physicsRig.legLf, 9) || LegChanged(physicsRig.legRt, 12)
            || BodyChanged(physicsRig.rbFeet, _bodies[15])) return true;
        var collectors = physicsRig._collisionCollectors;
        // Dead collectors yield ID 0, so a collector that dies changes its entry and forces a
        // rebind.
        var count = collectors is not null && !collectors.WasCollected ? collectors.Length : 0;
        if (count != _rigCollectorIds.Length) return true;
        for (var i = 0; i < count; i++) if (CollectorId(collectors![i]) != _rigCollectorIds[i]) return true;
        return false;
    }

    /// <summary>
    /// With no live physical hand, the arm counts as changed only if bodies are still bound for it.
    /// </summary>
    private bool ArmChanged(Hand hand, int i)
    {
        var physHand = UnityLifetime.IsAlive(hand) ? hand.physHand : null;
        return UnityLifetime.IsAlive(physHand)
            ? BodyChanged(physHand.rbHand, _bodies[i]) || BodyChanged(physHand.rbLower, _bodies[i + 1]) || BodyChanged(physHand.rbUpper, _bodies[i + 2])
            : _bodies[i].Body is not null || _bodies[i + 1].Body is not null || _bodies[i + 2].Body is not null;
    }

    private bool LegChanged(PhysLimb? leg, int i) => UnityLifetime.IsAlive(leg)
        ? BodyChanged(leg.rbEnd, _bodies[i]) || BodyChanged(leg.rbLower, _bodies[i + 1]) || BodyChanged(leg.rbUpper, _bodies[i + 2])
        : _bodies[i].Body is not null || _bodies[i + 1].Body is not null || _bodies[i + 2].Body is not null;

    /// <summary>
    /// A live candidate counts as changed if it is a different body or carries a different
    /// collector. A missing candidate counts as changed only if a body was bound.
    /// </summary>
    private static bool BodyChanged(Rigidbody? candidate, BodySample bound) => UnityLifetime.IsAlive(candidate)
        ? (!UnityLifetime.SameLiving(candidate, bound.Body)
           || CollectorId(candidate.GetComponent<CollisionCollector>()) != bound.CollectorId)
        : bound.Body is not null;

    private static Rigidbody? LivingBody(Rigidbody? body) => UnityLifetime.IsAlive(body) ? body : null;

    /// <summary>
    /// Returns true with severity in 0..1 only when a new impact is accepted and the torso's
    /// contact- or blast-confirmed velocity change reaches minG. Trauma evidence goes to
    /// LastEvidence and the events instead.
    /// </summary>
    public bool TrySample(float seconds, float minG, float severeG, bool acceptNewImpact, out float severity, bool captureTrauma = true)
    {
        severity = 0f;
        LastEvidence = default;
        DiscontinuousThisStep = false;
        if (!acceptNewImpact && !captureTrauma)
        {
            // History is dropped once, so the next enabled call does not score a stale velocity
            // difference.
            if (_previousStep > 0f) ResetSamples();
            return false;
        }
        if (!float.IsFinite(seconds) || seconds <= 0f || (!_collisionHookInstalled && !_blastHookInstalled)) { ResetSamples(); return false; }
        if (_physicsRig is not null && !UnityLifetime.IsAlive(_physicsRig)) { ResetSamples(); return false; }
        // The previous call's duration converts velocity change into g. It is zero on the first
        // call after a reset, which skips scoring.
        var step = _previousStep;
        _sampleClock += seconds;
        // Contacts older than 0.15 s are wiped so scoring only matches recent collisions.
        for (var i = 0; i < _contacts.Length; i++) if (_contacts[i].ImpulseDeltaV > 0f && _sampleClock - _contacts[i].At >= 0.15) _contacts[i] = default;
        var scoreKinematics = (acceptNewImpact || captureTrauma) && _quietSteps == 0 && step > 0f;
        var maxTorsoDeltaV = 0f;
        var hitZones = InjuryZone.None;
        var regionalImpact = default(RegionImpact);
        var maxBlunt = 0f;
        var maxWall = 0f;
        var impactSpeed = 0f;
        var impactDirection = Vector3.zero;
        var sideLegZone = InjuryZone.None;
        var chestMajor = 0f;
        var frontalMajor = 0f;
        var headMajor = 0f;
        var blastTrauma = 0f;
        var anyLive = false;
        var torsoDiscontinuity = false;
        for (var i = 0; i < _bodies.Length; i++)
        {
            ref var sample = ref _bodies[i];
            var body = sample.Body;
            if (!UnityLifetime.IsAlive(body) || body.isKinematic)
            {
                sample.Ready = false;
                _windows[i].Reset();
                continue;
            }
            var velocity = body.velocity;
            var position = body.position;
            var finite = IsFinite(velocity) && IsFinite(position);
            // The window is fed on every step, even when nothing is scored. Pelvis, legs and feet
            // use a 0.15 s span and the other bodies 0.1 s.
            var direct = finite ? _windows[i].Sample(velocity, _sampleClock, i == 0 || i >= TorsoBodies + 6 ? 0.15f : 0.1f) : default;
            if (scoreKinematics && finite && sample.Ready)
            {
                if (IsPositionDiscontinuous(sample.PreviousPosition, position, sample.PreviousVelocity, velocity, step))
                {
                    // Only a pelvis jump counts as a torso jump, unless no earlier body was live
                    // that step. anyLive only reflects earlier indices, so a chest or head jump
                    // counts only when the pelvis, and for the head also the chest, was not live.
                    if (i == 0 || (i < TorsoBodies && !anyLive)) torsoDiscontinuity = true;
                    _windows[i].Reset();
                }
                else
                {
                    var velocityChange = velocity - sample.PreviousVelocity;
                    var score = ScoreContacts(velocityChange, i);
                    // The pelvis also accepts contacts from colliders that matched no bound body.
                    if (i == 0) score = Mathf.Max(score, ScoreContacts(velocityChange, IndirectContact));
                    var blast = i < TorsoBodies ? ScoreBlasts(velocityChange, sample.PreviousPosition) : 0f;
                    if (i < TorsoBodies) maxTorsoDeltaV = Mathf.Max(maxTorsoDeltaV, Mathf.Max(score, blast));
                    var wall = i < TorsoBodies + 6 && captureTrauma ? ScoreWall(i) : 0f;
                    var contact = BestContact(i);
                    if (captureTrauma && i < TorsoBodies)
                    {
                        if (i == 1) blastTrauma = ConfirmBlast(velocity, position);
                        if (contact.ImpulseDeltaV > 0f) ScoreBlunt(i, body, velocity, ref chestMajor, ref frontalMajor, ref headMajor);
                    }
                    // The window's velocity is projected onto the strongest recent contact normal.
                    // Contacts below 0.9 m/s of impulse delta-V give no pulse.
                    var traumaPulse = contact.ImpulseDeltaV >= 0.9f ? Mathf.Max(0f, Vector3.Dot(direct, contact.Normal)) : 0f;
                    // Arms map 2.3 to 7 onto 0..1 and other bodies 2.3 to 6. For example, a chest
                    // pulse of 4.65 gives 2.35 / 3.7 ≈ 0.64.
                    var traumaSeverity = Mathf.InverseLerp(2.3f, i >= TorsoBodies && i < TorsoBodies + 6 ? 7f : 6f, traumaPulse);
                    // A zone is hit when contact-confirmed g reaches minG (capped at 24), the wall
                    // score reaches 0.56, or trauma severity reaches 0.15. For example, a 3 m/s
                    // change over a 0.01 s step is 3 / 0.098 ≈ 30.6 g.
                    if (score / (step * StandardGravity) >= Math.Min(minG, 24f) || wall >= 0.56f || traumaSeverity >= 0.15f)
                    {
                        var zone = Zone(i);
                        hitZones |= zone;
                        // Regional severity is the largest of wall, trauma and g mapped from 15 to
                        // max(42, severeG). For example, 30.6 g with severeG 40 gives (30.6 − 15)
                        // / 27 ≈ 0.58.
                        regionalImpact = regionalImpact.Record(zone, Mathf.Max(Mathf.Max(wall, traumaSeverity), Mathf.InverseLerp(15f, Math.Max(42f, severeG), score / (step * StandardGravity))));
                        maxBlunt = Math.Max(maxBlunt, score);
                        maxWall = Math.Max(maxWall, Math.Max(wall, traumaSeverity));
                        var speed = Mathf.Max(score, contact.ImpulseDeltaV);
                        if (speed > impactSpeed)
                        {
                            impactSpeed = speed;
                            impactDirection = contact.Normal.sqrMagnitude > 0.1f ? contact.Normal : velocityChange.normalized;
                        }
                        // Side-leg injury applies to leg bodies only (9 to 14). It needs a
                        // near-horizontal contact normal plus high closing speed, impulse and
                        // pulse together.
                        if (i >= TorsoBodies + 6 && i < TorsoBodies + 12 && Math.Abs(contact.Normal.y) < 0.48f
                            && contact.ClosingSpeed >= 7.5f && contact.ImpulseDeltaV >= 1.8f && traumaPulse >= 3.5f)
                            sideLegZone |= zone;
                    }
                }
            }
            // Previous values are stored on every live step, so the next call's delta spans
            // exactly one step.
            sample.PreviousVelocity = velocity;
            sample.PreviousPosition = position;
            sample.Ready = finite;
            anyLive |= finite;
        }
        // After a torso jump, recorded contacts and blasts no longer line up with the body, so
        // they are cleared.
        if (torsoDiscontinuity) Array.Clear(_contacts, 0, _contacts.Length);
        _previousStep = seconds;
        if (torsoDiscontinuity) Array.Clear(_blasts, 0, _blasts.Length);
        // The decrement comes before the discontinuity sets one quiet step, so that quiet step
        // covers the next call.
        if (_quietSteps > 0) _quietSteps--;
        if (torsoDiscontinuity)
        {
            DiscontinuousThisStep = true;
            _quietSteps = 1;
            foreach (var window in _windows) window.Reset();
            Warp?.Invoke();
        }
        // ReadCollision and ReadExplosion record nothing while this is false.
        _captureContacts = (acceptNewImpact || captureTrauma) && anyLive && _quietSteps == 0;
        _captureTrauma = captureTrauma && _captureContacts;
        if (!scoreKinematics || torsoDiscontinuity) return false;
        if (captureTrauma && blastTrauma > 0f) VerifiedBlastTrauma?.Invoke(blastTrauma);
        if (captureTrauma && (hitZones != InjuryZone.None || chestMajor > 0f || frontalMajor > 0f || headMajor > 0f))
        {
            var impactG = maxBlunt / (step * StandardGravity);
            LastEvidence = new ImpactEvidence(hitZones,
                Math.Max(maxWall, Mathf.InverseLerp(15f, Math.Max(42f, severeG), impactG)), impactDirection)
                    with { Regional = regionalImpact, MajorChest = chestMajor, MajorFrontal = frontalMajor,
                        CatastrophicHead = headMajor, SideLeg = sideLegZone };
        }
        if (!acceptNewImpact) return false;
        var g = maxTorsoDeltaV / (step * StandardGravity);
        // Requires severeG to be at least minG + 1, so the severity range is never empty. For
        // example, minG 20, severeG 40 and g 30 give a severity of 0.5.
        if (!float.IsFinite(g) || !(severeG >= minG + 1f) || g < minG) return false;
        severity = Mathf.InverseLerp(minG, severeG, g);
        // Capture pauses after a reported impact until the next TrySample recomputes the flag.
        _captureContacts = false;
        return true;
    }

    /// <summary>
    /// Only contacts with closing speed ≥ 8 and impulse delta-V ≥ 2.4 count. The head feeds head
    /// only, the chest feeds chest, and the pelvis and chest feed frontal when the reversed normal
    /// lies along the body's forward axis (dot ≥ 0.55).
    /// </summary>
    private void ScoreBlunt(int bodyIndex, Rigidbody body, Vector3 velocity, ref float chest, ref float frontal, ref float head)
    {
        var first = bodyIndex * ContactsPerBody;
        for (var slot = first; slot < first + ContactsPerBody; slot++)
        {
            var contact = _contacts[slot];
            if (contact.ClosingSpeed < 8f || contact.ImpulseDeltaV < 2.4f) continue;
            var acceleration = _windows[bodyIndex].Along(velocity, contact.Normal, _sampleClock, 0.1f);
            if (bodyIndex == 2)
            {
                head = Math.Max(head, BrainDamageSystem.CatastrophicStrike(contact.ClosingSpeed, contact.ImpulseDeltaV, acceleration));
                continue;
            }
            var value = RibTraumaSystem.MajorBlunt(contact.ClosingSpeed, contact.ImpulseDeltaV, acceleration, contact.Normal.y);
            if (value <= 0f) continue;
            if (bodyIndex == 1) chest = Math.Max(chest, value);
            if (Vector3.Dot(-contact.Normal, body.transform.forward) >= 0.55f) frontal = Math.Max(frontal, value);
        }
    }

    /// <summary>
    /// Flags a jump longer than the faster of the two speeds times step plus 0.75 m. For example,
    /// speeds of 3 and 4 m/s over 0.02 s allow 0.83 m, so a 1 m move is flagged.
    /// </summary>
    internal static bool IsPositionDiscontinuous(Vector3 previousPosition, Vector3 position,
        Vector3 previousVelocity, Vector3 velocity, float step)
    {
        var displacement = position - previousPosition;
        var maximumSpeed = Mathf.Max(previousVelocity.magnitude, velocity.magnitude);
        var allowance = maximumSpeed * step + PositionSlack;
        return displacement.sqrMagnitude > allowance * allowance;
    }

    private static bool IsFinite(Vector3 value)
    {
        return float.IsFinite(value.x) && float.IsFinite(value.y) && float.IsFinite(value.z);
    }

    /// <summary>
    /// Clears all timing and history but keeps the bound bodies and collector IDs.
    /// </summary>
    public void ResetSamples()
    {
        _captureContacts = false;
        _captureTrauma = false;
        LastEvidence = default;
        _previousStep = 0f;
        _sampleClock = 0.0;
        _quietSteps = 0;
        Array.Clear(_contacts, 0, _contacts.Length);
        Array.Clear(_blasts, 0, _blasts.Length);
        for (var i = 0; i < _bodies.Length; i++)
        {
            _bodies[i].Ready = false;
            _windows[i].Reset();
        }
    }

    /// <summary>
    /// Also drops every cached reference, so NeedsRebind reports true for any live rig afterwards.
    /// </summary>
    public void Unbind()
    {
        ResetSamples();
        Array.Clear(_bodies, 0, _bodies.Length);
        _localCollectorIds.Clear();
        _rigCollectorIds = Array.Empty<int>();
        _physicsRig = null;
        _torso = null;
        _localRigRoot = null;
    }

    private int CacheCollector(CollisionCollector? collector)
    {
        var id = CollectorId(collector);
        // ID 0 stands for a dead or missing collector and is never added to the filter.
        if (id != 0) _localCollectorIds.Add(id);
        return id;
    }

    private static int CollectorId(CollisionCollector? collector)
        => UnityLifetime.IsAlive(collector) ? collector.GetInstanceID() : 0;

    private static void BeforeTeleport(PhysicsRig __instance)
    {
        var detector = _activeDetector;
        if (detector is null) return;
        try
        {
            // Only a teleport of the bound rig matters. Two quiet steps keep the jump out of
            // scoring and contact capture.
            if (UnityLifetime.SameLiving(__instance, detector._physicsRig))
            {
                detector.ResetSamples();
                detector._quietSteps = 2;
                detector.Warp?.Invoke();
            }
        }
        catch (Exception ex) when (UnityLifetime.IsNativeError(ex)) { }
    }

    private static void ReadCollision(CollisionCollector __instance, Collision __0)
    {
        var detector = _activeDetector;
        if (detector is null || !detector._captureContacts) return;
        try
        {
            // Collisions reported by collectors outside the bound rig are ignored.
            if (detector._localCollectorIds.Contains(CollectorId(__instance))) detector.RecordCollision(__0);
        }
        catch (Exception ex) when (UnityLifetime.IsNativeError(ex)) { }
    }

    private void RecordCollision(Collision? collision)
    {
        var local = _localRigRoot;
        if (collision is null || collision.WasCollected || !UnityLifetime.IsAlive(local)) return;
        var relativeVelocity = collision.relativeVelocity;
        var totalImpulse = collision.impulse;
        // Collisions with a relative speed under 5.5 m/s are rejected before any contact is read.
        // At most 12 contact points are examined.
        if (relativeVelocity.sqrMagnitude < MinimumClosingSpeed * MinimumClosingSpeed) return;
        var count = Math.Min(collision.contactCount, 12);
        for (var rank = 0; rank < count; rank++)
        {
            var point = collision.GetContact(rank);
            var normal = point.normal;
            var closing = Mathf.Abs(Vector3.Dot(relativeVelocity, normal));
            if (closing < MinimumClosingSpeed) continue;
            var other = point.otherCollider;
            var own = point.thisCollider;
            if (!UnityLifetime.IsAlive(other) || !UnityLifetime.IsAlive(own)) continue;
            var ownLocal = own.transform.IsChildOf(local);
            var otherLocal = other.transform.IsChildOf(local);
            // Exactly one of the two colliders must belong to the local rig. When it is the
            // "other" collider, the two are swapped and the normal flipped, so the normal stays
            // relative to the rig body.
            if (ownLocal == otherLocal) continue;
            if (otherLocal)
            {
                own = other;
                normal = -normal;
            }
            var body = own.attachedRigidbody;
            if (!UnityLifetime.IsAlive(body) || body.isKinematic) continue;
            // Impulse along the normal divided by mass, floored at 0.1 kg. For example, 30 N·s on
            // a 5 kg body gives 6 m/s.
            var deltaV = Mathf.Abs(Vector3.Dot(totalImpulse, normal)) / Mathf.Max(body.mass, .1f);
            if (!float.IsFinite(deltaV) || deltaV < MinimumImpulseDeltaV) continue;
            // A rigidbody that matches no bound body falls into the indirect group.
            var index = BodyCount;
            for (var i = 0; i < _bodies.Length; i++) if (UnityLifetime.SameLiving(_bodies[i].Body, body)) { index = i; break; }
            KeepContact(index, new ImpactContact(normal, deltaV, closing, _sampleClock));
        }
    }

    /// <summary>
    /// Keeps up to four contacts per body. A new contact within about 14° of a stored normal (dot
    /// &gt; 0.97) replaces it only if stronger. Otherwise it replaces the weakest slot, empty slots
    /// first, if stronger than that slot.
    /// </summary>
    private void KeepContact(int body, ImpactContact candidate)
    {
        var first = body * ContactsPerBody;
        var weakest = first;
        for (var i = first; i < first + ContactsPerBody; i++)
        {
            var current = _contacts[i];
            if (current.ImpulseDeltaV > 0f && Vector3.Dot(current.Normal, candidate.Normal) > .97f)
            {
                if (candidate.ImpulseDeltaV > current.ImpulseDeltaV) _contacts[i] = candidate;
                return;
            }
            if (current.ImpulseDeltaV < _contacts[weakest].ImpulseDeltaV) weakest = i;
        }
        if (candidate.ImpulseDeltaV > _contacts[weakest].ImpulseDeltaV) _contacts[weakest] = candidate;
    }

    /// <summary>
    /// Returns the full velocity-change magnitude when some contact normal lies within about 57° of
    /// that change (dot ≥ 0.55 × magnitude), otherwise 0.
    /// </summary>
    private float ScoreContacts(Vector3 deltaV, int body)
    {
        var magnitude = deltaV.magnitude;
        var first = body * ContactsPerBody;
        for (var slot = first; slot < first + ContactsPerBody; slot++)
        {
            var contact = _contacts[slot];
            if (contact.ImpulseDeltaV >= MinimumImpulseDeltaV && Vector3.Dot(deltaV, contact.Normal) >= magnitude * .55f) return magnitude;
        }
        return 0f;
    }

    /// <summary>
    /// Counts near-horizontal contacts (|normal.y| &lt; 0.58) with impulse delta-V ≥ 1.35. Closing
    /// speeds from 4 to 11 map onto 0..1, so 7.5 m/s scores 0.5.
    /// </summary>
    private float ScoreWall(int body)
    {
        var score = 0f;
        var first = body * ContactsPerBody;
        for (var slot = first; slot < first + ContactsPerBody; slot++)
        {
            var contact = _contacts[slot];
            if (Mathf.Abs(contact.Normal.y) >= .58f || contact.ImpulseDeltaV < 1.35f) continue;
            score = Mathf.Max(score, Mathf.InverseLerp(4f, 11f, contact.ClosingSpeed));
        }
        return score;
    }

    private ImpactContact BestContact(int body)
    {
        var best = default(ImpactContact);
        var first = body * ContactsPerBody;
        for (var slot = first; slot < first + ContactsPerBody; slot++)
        {
            // Returns the strongest contact from the last 0.15 s. A default value with zero
            // impulse means none.
            if (_contacts[slot].ImpulseDeltaV > best.ImpulseDeltaV && _sampleClock - _contacts[slot].At <= .15) best = _contacts[slot];
        }
        return best;
    }

    private static void ReadExplosion(SimpleExplosionForce __instance)
    {
        var detector = _activeDetector;
        if (detector is null || !detector._captureContacts) return;
        try
        {
            if (!UnityLifetime.IsAlive(__instance)) return;
            var radius = __instance.radius;
            // Explosions with a non-finite or non-positive radius, or no power, are skipped.
            if (!float.IsFinite(radius) || radius <= 0f || __instance.power <= 0f) return;
            detector.RecordBlast(__instance.transform.position, radius * radius);
        }
        catch (Exception ex) when (UnityLifetime.IsNativeError(ex)) { }
    }

    private void RecordBlast(Vector3 origin, float radiusSquared)
    {
        // The first torso body inside the radius records the blast once and ends the loop.
        for (var body = 0; body < TorsoBodies; body++)
        {
            var rigid = _bodies[body].Body;
            if (!UnityLifetime.IsAlive(rigid)) continue;
            var offset = rigid.worldCenterOfMass - origin;
            if (offset.sqrMagnitude > radiusSquared) continue;
            var slot = 0;
            // Prefers an empty slot and otherwise overwrites the one with the earliest timestamp.
            for (var i = 1; i < _blasts.Length; i++) if (_blasts[i].RadiusSquared <= 0f || _blasts[i].At < _blasts[slot].At) slot = i;
            _blasts[slot] = new BlastSample(origin, radiusSquared, _sampleClock, false);
            if (_captureTrauma)
            {
                var radius = MathF.Sqrt(radiusSquared);
                var distance = offset.magnitude;
                // Loudness falls linearly with distance and is floored at 0.25. For example,
                // radius 4 and distance 1 give 0.75, while distance 3.5 gives 0.25.
                var hearing = Math.Clamp(1f - distance / radius, .25f, 1f);
                NearbyBlast?.Invoke(origin, radius, hearing);
            }
            break;
        }
    }

    /// <summary>
    /// Returns the velocity-change magnitude when a blast from the last 0.1 s covered the body's
    /// previous position and the change points away from the origin (dot ≥ 0.6 × magnitude), or
    /// when the body sits at the origin.
    /// </summary>
    private float ScoreBlasts(Vector3 velocityChange, Vector3 previousPosition)
    {
        var deltaV = velocityChange.magnitude;
        foreach (var blast in _blasts)
        {
            if (blast.RadiusSquared <= 0f || _sampleClock - blast.At > .1) continue;
            var offset = previousPosition - blast.Origin;
            var distanceSquared = offset.sqrMagnitude;
            if (distanceSquared > blast.RadiusSquared) continue;
            if (distanceSquared < .0001f || Vector3.Dot(velocityChange, offset.normalized) >= .6f * deltaV) return deltaV;
        }
        return 0f;
    }

    /// <summary>
    /// Confirms a blast when the chest is within 60% of its radius (0.36 on squared values). The
    /// chest window's velocity toward the offset over the blast's age must also reach 7.5 m/s.
    /// </summary>
    private float ConfirmBlast(Vector3 velocity, Vector3 chestPosition)
    {
        var verified = 0f;
        for (var i = 0; i < _blasts.Length; i++)
        {
            var blast = _blasts[i];
            var age = (float)(_sampleClock - blast.At);
            if (blast.Verified || blast.RadiusSquared <= 0f || age > .1f) continue;
            var offset = chestPosition - blast.Origin;
            if (offset.sqrMagnitude > .36f * blast.RadiusSquared || offset.sqrMagnitude < .0001f) continue;
            var radialDeltaV = _windows[1].Along(velocity, offset.normalized, _sampleClock, age);
            if (radialDeltaV < 7.5f) continue;
            // Marking a blast verified stops it from raising VerifiedBlastTrauma again.
            _blasts[i] = blast with { Verified = true };
            // 7.5 to 13 m/s maps onto 0.82..1. For example, 10.25 m/s gives 0.91.
            verified = Math.Max(verified, Mathf.Lerp(.82f, 1f, Mathf.InverseLerp(7.5f, 13f, radialDeltaV)));
        }
        return verified;
    }

}
