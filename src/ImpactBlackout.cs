/*
 * Turns per-frame vertical samples into at most one landing record per fall, tells real avatar
 * swaps apart from repeated polls, and draws stain marks as world-space quads attached to the
 * local avatar's bones. AirborneLanding keeps fall state across Sample calls and returns
 * non-default LandingEvidence only once support and stopping are both seen. AvatarWoundVisuals
 * records hit zones with Mark, resolves bones with Bind, and builds quads in Present through a
 * shared WorldStainAssets, which creates textures and materials lazily and reuses them. Bind
 * should run before Present, because marks are skipped for bones that are not alive.
 */
using System;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace ImpactBlackout;

/// <summary>Immutable evidence from one confirmed landing. Zero drop means no fall.</summary>
internal readonly record struct LandingEvidence(float DropMeters, float PeakDownwardSpeed)
{
    /// <summary>
    /// A default value has zero peak speed and reads as no landing; every landing Sample returns
    /// carries a peak above 2 m/s.
    /// </summary>
    public bool Landed => PeakDownwardSpeed > 0f;
}

/// <summary>Tracks one full fall from its peak through support contact and bounded recovery.</summary>
internal sealed class AirborneLanding
{
    /// <summary>
    /// Longest gap allowed between the last fast-descent sample and touchdown, and longest a
    /// touchdown may wait for a confirmed stop.
    /// </summary>
    private const float LandingWindow = 0.25f;
    /// <summary>
    /// _peakDownwardSpeed only records speeds above 2 m/s; _timeSinceFastDescent counts seconds
    /// since that threshold was last exceeded.
    /// </summary>
    private float _previousY, _airbornePeakY, _peakDownwardSpeed, _timeSinceFastDescent, _touchdownTime;
    /// <summary>
    /// Consecutive stopped samples during touchdown; any moving sample resets it to zero.
    /// </summary>
    private int _verticalStopFrames;
    /// <summary>
    /// _confirmedSupport latches once any touchdown sample shows contact evidence.
    /// </summary>
    private bool _ready, _airborne, _touchdown, _confirmedSupport;

    /// <summary>True while a completed fall is waiting for support proof.</summary>
    public bool NeedsSupportProbe(float verticalVelocity) =>
        _airborne && _peakDownwardSpeed >= 3f &&
        verticalVelocity > -_peakDownwardSpeed + 1.5f;

    /// <summary>
    /// Call once per physics step, in order; verticalVelocity is positive upward and dt is in
    /// seconds. Returns default except on the one sample that completes a landing.
    /// </summary>
    public LandingEvidence Sample(float y, float verticalVelocity, bool grounded,
        bool landingContact, float dt)
    {
        // A non-finite input or non-positive step drops all fall progress, so a bad frame can
        // never complete a landing.
        if (!float.IsFinite(y) || !float.IsFinite(verticalVelocity) ||
            !float.IsFinite(dt) || dt <= 0f)
        {
            Reset();
            return default;
        }

        // The first sample after a reset has no prior height, so it shows zero motion.
        float previousY = _ready ? _previousY : y;
        _ready = true;
        _previousY = y;
        // Leaving the ground means lost ground contact, or a vertical speed outside -2 to 1.5 m/s
        // while grounded.
        if (!_airborne)
        {
            // Normal steps have the same physical signs, but have not left ground contact.
            if (grounded && verticalVelocity >= -2f &&
                verticalVelocity <= 1.5f) return default;

            _airborne = true;
            // Taking the higher height means stepping off a ledge measures from the last grounded
            // height even if the first airborne sample is already lower.
            _airbornePeakY = Math.Max(previousY, y);
        }

        _airbornePeakY = Math.Max(_airbornePeakY, y);
        float downwardSpeed = -verticalVelocity;
        // Drop runs from the highest point to now and never goes negative; peak 5.0 and y 2.0 give
        // 3.0.
        float measuredDrop = Math.Max(0f, _airbornePeakY - y);
        // Only descent above 2 m/s counts as fast; slower frames age the timer, which limits how
        // late a touchdown is accepted.
        if (downwardSpeed > 2f)
        {
            _peakDownwardSpeed = Math.Max(_peakDownwardSpeed, downwardSpeed);
            _timeSinceFastDescent = 0f;
        }
        else _timeSinceFastDescent += dt;

        bool contactEvidence = landingContact ||
            (grounded && downwardSpeed <= 3f &&
             verticalVelocity <= 1f);
        // The fall must have been fast and have slowed by 1.5 m/s from its peak, but never below 1
        // m/s: peak 8 allows touchdown at 6.5 m/s, while peak 2.2 needs 1 m/s because 0.7 is under
        // the floor.
        bool afterFastDescent = _peakDownwardSpeed > 2f &&
            downwardSpeed <= Math.Max(1f,
                _peakDownwardSpeed - 1.5f);

        // Touchdown can arm without contact once descent drops to 1 m/s, but only within 0.25 s of
        // the last fast sample.
        if (!_touchdown && afterFastDescent && (contactEvidence ||
            downwardSpeed <= 1f) &&
            _timeSinceFastDescent <= LandingWindow) _touchdown = true;

        // If touchdown never arms, contact after a slow fall, or more than 0.25 s after fast
        // descent, ends the fall with no event.
        if (_touchdown)
        {
            _confirmedSupport |= contactEvidence;
            _touchdownTime += dt;
            const float stoppedSpeed = 1.2f, stoppedMotion = 0.06f;
            // The position tolerance scales with the step: at 90 Hz 1.2 × dt is about 0.013 m so
            // 0.06 m rules, while at dt 0.1 it becomes 0.12 m.
            bool stopped = Math.Abs(verticalVelocity) <= stoppedSpeed &&
                Math.Abs(y - previousY) <= Math.Max(stoppedMotion, stoppedSpeed * dt);
            _verticalStopFrames = stopped ? _verticalStopFrames + 1 : 0;

            // Two stopped frames in a row complete the landing, or contact with upward speed above
            // 1.2 m/s does at once, as in a bounce; state is reset before returning so one fall
            // cannot report twice.
            if (_confirmedSupport && (_verticalStopFrames >= 2 ||
                (landingContact && verticalVelocity > stoppedSpeed)))
            {
                var evidence = new LandingEvidence(measuredDrop, _peakDownwardSpeed);
                ResetFall();
                return evidence;
            }

            // A stair/slope wall can bump downward again inside the same timing window,
            // but one touchdown never applies more than one falling-damage event.
            if (_touchdownTime >= LandingWindow)
            {
                // When the window expires, settled descent discards the fall silently; fast
                // descent clears only touchdown, keeping peak height and speed so a later
                // touchdown reports the full drop.
                if (downwardSpeed <= 2f) ResetFall();
                else ClearTouchdown();
            }
        }
        else if (contactEvidence && (_peakDownwardSpeed <= 2f ||
                                     _timeSinceFastDescent > LandingWindow)) ResetFall();

        return default;
    }

    /// <summary>
    /// Also forgets the previous height, so the next sample starts with no motion.
    /// </summary>
    public void Reset()
    {
        _ready = false;
        _previousY = 0;
        ResetFall();
    }

    /// <summary>
    /// Keeps _ready and _previousY so the next sample still measures motion from the last height.
    /// </summary>
    private void ResetFall()
    {
        _airborne = false;
        _airbornePeakY = _peakDownwardSpeed = _timeSinceFastDescent = 0;
        ClearTouchdown();
    }

    /// <summary>
    /// Leaves the airborne flag, peak height and peak speed intact for a later touchdown in the
    /// same fall.
    /// </summary>
    private void ClearTouchdown()
    {
        _touchdown = _confirmedSupport = false;
        _touchdownTime = 0;
        _verticalStopFrames = 0;
    }
}

/// <summary>Identifies one avatar swap; synthetic zero-latency polls do not fake switches.</summary>
internal sealed class AvatarInjuryScope
{
    /// <summary>
    /// Zero means no avatar has been seen since construction or Reset.
    /// </summary>
    private int _instance;
    private string _avatarId;
    /// <summary>
    /// Set when the instance changed but the ids could not prove a switch, so a later differing id
    /// on that instance can still report it.
    /// </summary>
    private bool _awaitingIdentity;

    /// <summary>Returns true only for a real avatar-switch transition.</summary>
    public bool Observe(int instance, string avatarId, bool confirmedSwitch)
    {
        // A zero instance is ignored and leaves state unchanged.
        if (instance == 0) return false;
        if (string.IsNullOrWhiteSpace(avatarId)) avatarId = null;
        if (instance == _instance)
        {
            // Example: instance 7 with id "a", then instance 9 still reporting "a", sets the wait;
            // when 9 later reports "b" this returns true once.
            if (_awaitingIdentity && avatarId != null && _avatarId != null &&
                !string.Equals(_avatarId, avatarId, StringComparison.Ordinal))
            {
                // Some mods publish the corrected instance before the avatar-stats object.
                _avatarId = avatarId;
                _awaitingIdentity = false;
                return true;
            }
            // A late id is adopted quietly, since there is no earlier id to compare it with.
            if (_avatarId == null && avatarId != null)
            {
                _avatarId = avatarId;
                _awaitingIdentity = false;
            }
            return false;
        }

        // The first instance after construction or Reset is never reported as a switch.
        bool hadPrevious = _instance != 0;
        // With both ids known the ordinal comparison decides; if either is missing,
        // confirmedSwitch decides.
        bool identityDiffers = hadPrevious && (avatarId != null && _avatarId != null
            ? !string.Equals(_avatarId, avatarId, StringComparison.Ordinal)
            : confirmedSwitch);
        _awaitingIdentity = hadPrevious && !identityDiffers;
        _instance = instance;
        // Without a new id the old one is kept when no switch was proven, so later comparisons on
        // this instance have a baseline; after a proven switch the stale id is dropped.
        _avatarId = avatarId ?? (identityDiffers ? null : _avatarId);
        return identityDiffers;
    }

    public void Reset()
    {
        _instance = 0;
        _avatarId = null;
        _awaitingIdentity = false;
    }
}

/// <summary>Shared unlit world-space quads; Sprite-backed UI remains HUD-only.</summary>
internal sealed class WorldStainAssets
{
    /// <summary>
    /// Indexed by the integer value of StainKind, so a kind must map to 0 to 2.
    /// </summary>
    private readonly Texture2D[] _textures = new Texture2D[3];
    private readonly Material[] _materials = new Material[3];
    private Shader _shader;
    private Mesh _quadMesh;
    /// <summary>
    /// The shader search runs once; if it fails, MaterialFor keeps returning null without searching
    /// or logging again.
    /// </summary>
    private bool _searchedShader;
    public Action<string> LogUnavailable { get; set; }

    public Material MaterialFor(StainKind kind)
    {
        int index = (int)kind;
        // A destroyed cached material is rebuilt here, reusing its texture if that is still alive.
        if (UnityLifetime.IsAlive(_materials[index])) return _materials[index];

        if (!_searchedShader)
        {
            // Prefer a self-contained stock decal material, with Sprites/Default only as a fallback.
            _searchedShader = true;
            _shader = Shader.Find("Unlit/Transparent");
            if (!UnityLifetime.IsAlive(_shader) || !_shader.isSupported) _shader = Shader.Find("Sprites/Default");
            if (!UnityLifetime.IsAlive(_shader) || !_shader.isSupported)
                LogUnavailable?.Invoke("Neither stock world decal shader is available.");
        }
        if (!UnityLifetime.IsAlive(_shader) || !_shader.isSupported) return null;
        if (!UnityLifetime.IsAlive(_textures[index])) _textures[index] = CreateTexture(kind);

        var material = new Material(_shader);
        _materials[index] = material;
        material.mainTexture = _textures[index];
        // Five above Unity's Transparent queue of 3000, so stains draw after transparent objects
        // on the default queue.
        material.renderQueue = 3005;
        return material;
    }

    public GameObject CreateQuad(string name, Material material)
    {
        // The native Quad primitive is already centered and UV-mapped.
        // Copy only its mesh contract; never load or mutate stock primitives or materials.
        var quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
        // On any failure the partly built quad is destroyed and the exception rethrown, so callers
        // never receive a partial object.
        try
        {
            quad.name = name;
            quad.layer = 0;
            var collider = quad.GetComponent<Collider>();
            if (UnityLifetime.IsAlive(collider))
            {
                // Disabled first so the quad stops colliding even if destruction takes effect
                // later.
                collider.enabled = false;
                UnityLifetime.Destroy(collider);
            }

            var renderer = quad.GetComponent<MeshRenderer>();
            if (!UnityLifetime.IsAlive(renderer))
                throw new InvalidOperationException("Stain quad renderer unavailable.");
            var filter = quad.GetComponent<MeshFilter>();
            if (UnityLifetime.IsAlive(filter))
            {
                // The first quad's mesh is cloned once and shared by every later quad; its opaque
                // white vertex colors let shaders that multiply by vertex color, such as
                // Sprites/Default, show the texture unchanged.
                if (!UnityLifetime.IsAlive(_quadMesh) && UnityLifetime.IsAlive(filter.sharedMesh))
                {
                    _quadMesh = UnityEngine.Object.Instantiate(filter.sharedMesh);
                    _quadMesh.hideFlags = HideFlags.DontUnloadUnusedAsset;
                    var vertexColors = new Il2CppStructArray<Color32>(_quadMesh.vertexCount);
                    for (int i = 0; i < vertexColors.Length; i++)
                        vertexColors[i] = new Color32(255, 255, 255, 255);
                    _quadMesh.colors32 = vertexColors;
                }
                // Otherwise keep the primitive's stock reference; the visible triangles remain identical.
                if (UnityLifetime.IsAlive(_quadMesh)) filter.sharedMesh = _quadMesh;
            }

            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            renderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            return quad;
        }
        catch
        {
            UnityLifetime.Destroy(quad);
            throw;
        }
    }

    public static Texture2D CreateTexture(StainKind kind)
    {
        const int size = 128;
        var texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
        try
        {
            texture.name = $"ImpactBlackout.{kind}";
            texture.hideFlags = HideFlags.DontUnloadUnusedAsset;
            texture.filterMode = FilterMode.Bilinear;
            texture.wrapMode = TextureWrapMode.Clamp;
            var pixels = new Il2CppStructArray<Color32>(size * size);
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Pixel centers map into -1 to 1: x 0 gives -0.992 and x 127 gives 0.992.
                    float dx = (2 * x + 1f) / size - 1f, dy = (2 * y + 1f) / size - 1f;
                    // noise and ripple are fixed sine products within -1 to 1; they roughen
                    // outlines and tint deterministically, so each kind always yields the same
                    // image.
                    float noise = MathF.Sin(dx * 51f + MathF.Cos(dy * 23f)) * MathF.Sin(dy * 37f - 7 * dx);
                    float ripple = MathF.Sin(dx * 16f + MathF.Sin(dy * 18f)) * MathF.Cos(dy * 14f + dx * 8f);
                    float radius = MathF.Sqrt(dx * dx + dy * dy), shape;
                    switch (kind)
                    {
                        case StainKind.Bruise:
                            shape = Lobe(radius + 0.10f * ripple, 0.92f) * 0.72f;
                            break;
                        case StainKind.Smear:
                            // Weighting dx by 3.10 makes the smear taller than wide: with dy 0 the
                            // 0.91 edge is reached at dx ≈ 0.52, with dx 0 at dy ≈ 1.0.
                            shape = Lobe(MathF.Sqrt(3.10f * dx * dx + 0.83f * dy * dy) +
                                0.18f * ripple, 0.91f) * (0.65f + 0.18f * noise);
                            break;
                        case StainKind.Spatter:
                            // Spatter is a ring: distance from radius 0.79 with a narrow 0.21
                            // edge, broken up by noise.
                            shape = Lobe(MathF.Abs(radius - 0.79f) + 0.14f * ripple, 0.21f) *
                                MotorRecovery.Smooth(0.65f + 0.50f * noise);
                            break;
                        // Every other kind, including Blood, is a rougher disk with edge 0.84.
                        default:
                            shape = Lobe(radius + 0.15f * ripple + 0.04f * noise, 0.84f);
                            break;
                    }
                    // The border mask's argument is zero at the texture edge and one at 0.17
                    // inward, so stains fade out before the clamped border.
                    float alpha = shape * MotorRecovery.Smooth(
                        (1f - MathF.Max(MathF.Abs(dx), MathF.Abs(dy))) / 0.17f);
                    // With ripple, the bruise red channel spans 48 to 94 and the others 80 to 124;
                    // alpha is the clamped shape scaled to 255.
                    pixels[y * size + x] = kind == StainKind.Bruise
                        ? new Color32((byte)(71 + 23 * ripple), 15, 41,
                            (byte)(255f * Mathf.Clamp01(alpha)))
                        : new Color32((byte)(102 + 22 * ripple), 7, 19,
                            (byte)(255f * Mathf.Clamp01(alpha)));
                }
            }
            texture.SetPixels32(pixels);
            // Skips mip updates and makes the texture unreadable, releasing its CPU pixel copy.
            texture.Apply(false, true);
            return texture;
        }
        catch
        {
            UnityLifetime.Destroy(texture);
            throw;
        }
    }

    /// <summary>
    /// The argument is zero at r equal to edge and rises by one over 0.54 × edge inward; for edge
    /// 0.92 it reaches one at r ≈ 0.42.
    /// </summary>
    private static float Lobe(float r, float edge) => MotorRecovery.Smooth((edge - r) / (edge * 0.54f));

    /// <summary>
    /// The shader and the search result are kept, so a later MaterialFor rebuilds from the same
    /// shader without searching.
    /// </summary>
    public void Dispose()
    {
        UnityLifetime.Destroy(_quadMesh);
        _quadMesh = null;
        for (int i = 0; i < _materials.Length; i++)
        {
            UnityLifetime.Destroy(_materials[i]);
            UnityLifetime.Destroy(_textures[i]);
            _materials[i] = null;
            _textures[i] = null;
        }
    }
}

/// <summary>Cache-free local-avatar impact evidence with optional parent-bound transient quads.</summary>
internal sealed class AvatarWoundVisuals
{
    /// <summary>
    /// Order matches _bones, so zone i is drawn on bone i.
    /// </summary>
    private static readonly InjuryZone[] Zones =
    {
        InjuryZone.Chest, InjuryZone.Pelvis, InjuryZone.Head, InjuryZone.LeftArm,
        InjuryZone.RightArm, InjuryZone.LeftLeg, InjuryZone.RightLeg
    };

    // Bones: chest, pelvis, head, arms, legs. Marks: one bruise per bone, then one optional blood quad per bone.
    private readonly Rigidbody[] _bones = new Rigidbody[7];
    /// <summary>
    /// Slot i holds the bruise for bone i and slot i + 7 its blood quad.
    /// </summary>
    private readonly GameObject[] _marks = new GameObject[14];
    /// <summary>
    /// Zone flags only grow through Mark and are emptied only by Clear.
    /// </summary>
    private InjuryZone _bruises, _blood;

    /// <summary>Refreshes bone references for the avatar's fixed, cache-free hierarchy.</summary>
    public void Bind(PhysicsRig rig)
    {
        if (!UnityLifetime.IsAlive(rig)) return;
        // A missing torso leaves slots 0 to 2 with their earlier references; arm and leg slots are
        // always overwritten, with null when absent.
        var torso = rig.torso;
        if (UnityLifetime.IsAlive(torso))
        {
            _bones[0] = torso.rbChest;
            _bones[1] = torso.rbPelvis;
            _bones[2] = torso.rbHead;
        }
        var leftHand = rig.leftHand;
        var rightHand = rig.rightHand;
        var leftPhys = UnityLifetime.IsAlive(leftHand) ? leftHand.physHand : null;
        var rightPhys = UnityLifetime.IsAlive(rightHand) ? rightHand.physHand : null;
        _bones[3] = UnityLifetime.IsAlive(leftPhys) ? leftPhys.rbLower : null;
        _bones[4] = UnityLifetime.IsAlive(rightPhys) ? rightPhys.rbLower : null;
        var leftLimb = rig.legLf;
        var rightLimb = rig.legRt;
        _bones[5] = UnityLifetime.IsAlive(leftLimb) ? leftLimb.rbLower : null;
        _bones[6] = UnityLifetime.IsAlive(rightLimb) ? rightLimb.rbLower : null;
    }

    /// <summary>Marks zones with one bruise; adds blood when requested.</summary>
    public void Mark(InjuryZone zones, bool blood)
    {
        // Legs expands to both single-leg flags, since Present tests each leg separately.
        if ((zones & InjuryZone.Legs) != 0) zones |= InjuryZone.LeftLeg | InjuryZone.RightLeg;
        _bruises |= zones;
        if (blood) _blood |= zones;
    }

    /// <summary>Shows marks bound to their own rigidbodies; clears them when not visible.</summary>
    public void Present(bool visible, WorldStainAssets assets)
    {
        // Hiding destroys quads but keeps zone flags, so showing again rebuilds the same marks.
        if (!visible) { ClearObjects(); return; }
        for (int i = 0; i < Zones.Length; i++)
        {
            if ((_bruises & Zones[i]) == 0 || !UnityLifetime.IsAlive(_bones[i])) continue;
            // Repeated calls are cheap: Add returns at once for marks that already exist.
            Add(i, i, assets, assets.MaterialFor(StainKind.Bruise), false);
            if ((_blood & Zones[i]) != 0)
                Add(i, i + Zones.Length, assets, assets.MaterialFor(StainKind.Blood), true);
        }
    }

    private void Add(int boneIndex, int index, WorldStainAssets assets,
        Material material, bool blood)
    {
        if (UnityLifetime.IsAlive(_marks[index]) || !UnityLifetime.IsAlive(material) ||
            !UnityLifetime.IsAlive(_bones[boneIndex])) return;
        var bone = _bones[boneIndex];
        var transform = bone.transform;
        // Slots 3 to 6 are limbs; left arm 3 and left leg 5 tilt toward -right, the right ones
        // toward +right.
        bool limb = boneIndex >= 3;
        Vector3 normal = limb
            ? (transform.forward + transform.right * (boneIndex == 3 || boneIndex == 5 ? -0.8f : 0.8f)).normalized
            : transform.forward;
        if (boneIndex == 2) normal = (transform.right + transform.forward * 0.48f).normalized;
        // Blood shifts toward the bone's right so it does not sit exactly on the bruise.
        if (blood) normal = (normal + transform.right * 0.28f).normalized;
        const float clearance = 0.008f;
        float selfRadius = limb ? 0.065f : boneIndex == 2 ? 0.12f : 0.18f;
        var collider = bone.GetComponent<Collider>();
        // Fallback distance from the center of mass: 0.188 m for chest and pelvis, 0.128 m for the
        // head, 0.073 m for limbs.
        Vector3 position = bone.worldCenterOfMass + (selfRadius + clearance) * normal;
        if (UnityLifetime.IsAlive(collider) && collider.enabled)
        {
            // The probe sits outside the collider along the normal, so its closest point lies on
            // the facing surface; a result within 0.02 m of the center keeps the fallback.
            Vector3 support = collider.ClosestPoint(bone.worldCenterOfMass +
                normal * Math.Max(0.35f, collider.bounds.extents.magnitude));
            if ((support - bone.worldCenterOfMass).sqrMagnitude > 0.0004f)
                position = support + clearance * normal;
        }
        var quad = assets.CreateQuad(blood ? "ImpactBlackout.BodyBlood" : "ImpactBlackout.Bruise", material);
        _marks[index] = quad;
        var xf = quad.transform;
        // Unity's quad faces local -Z, so looking along -normal turns its visible face outward;
        // the bone's up fixes the roll.
        xf.SetPositionAndRotation(position, Quaternion.LookRotation(-normal, transform.up));
        // Limb blood comes out about 0.107 wide by 0.128 tall; a chest bruise 0.25 by about 0.21.
        float scale = (limb ? 0.135f : boneIndex == 2 ? 0.150f : 0.250f) * (blood ? 0.79f : 1f);
        xf.localScale = new Vector3(scale, scale * (limb ? 1.2f : 0.83f), 1);
        // Parented after placement with world pose kept, so the mark then follows the bone.
        xf.SetParent(transform, true);
    }

    private void ClearObjects()
    {
        for (int i = 0; i < _marks.Length; i++)
        {
            UnityLifetime.Destroy(_marks[i]);
            _marks[i] = null;
        }
    }

    public void Unbind()
    {
        ClearObjects();
        // Zone flags survive, so a later Bind and Present redraw the same marks.
        Array.Clear(_bones, 0, _bones.Length);
    }

    public void Clear() { Unbind(); _bruises = _blood = 0; }
}
