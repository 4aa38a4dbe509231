/*
 * Leaves a trail of blood decals on the floor beneath a bleeding body, using a fixed ring of 40
 * quads so the oldest mark is overwritten once the ring is full. Bind caches the rig and the
 * pelvis and lower-hand bodies that drops fall from. Tick then rate-limits, raycasts for the floor
 * and places one oriented quad. Unbind forgets the rig but keeps the decals, and Clear destroys
 * them.
 */
using Il2CppSLZ.Marrow;

namespace ImpactBlackout;

internal sealed class FloorBloodTrails
{
    internal const int Capacity = 40;
    private readonly GameObject?[] _decals = new GameObject[Capacity];
    private Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<RaycastHit>? _hits;
    private Rigidbody? _pelvis, _left, _right;
    private Transform? _rig;
    private Vector3 _last;
    private double _next;
    private int _cursor;
    private bool _placed;

    public void Bind(PhysicsRig rig)
    {
        if (!UnityLifetime.IsAlive(rig)) return;
        _rig = rig.transform;
        var torso = rig.torso;
        _pelvis = UnityLifetime.IsAlive(torso) ? torso.rbPelvis : null;
        var leftHand = rig.leftHand;
        var rightHand = rig.rightHand;
        var leftPhysical = UnityLifetime.IsAlive(leftHand) ? leftHand.physHand : null;
        var rightPhysical = UnityLifetime.IsAlive(rightHand) ? rightHand.physHand : null;
        _left = UnityLifetime.IsAlive(leftPhysical) ? leftPhysical.rbLower : null;
        _right = UnityLifetime.IsAlive(rightPhysical) ? rightPhysical.rbLower : null;
    }

    public void Tick(double now, float bleedRate, bool drag, InjuryZone wounds, WorldStainAssets assets)
    {
        if (bleedRate <= 0 || now < _next || !UnityLifetime.IsAlive(_pelvis) || !UnityLifetime.IsAlive(_rig)) return;
        // The next attempt is scheduled before any check below, so a failed raycast still waits
        // the full 0.19 or 0.58 seconds.
        _next = now + (drag ? .19 : .58);
        Rigidbody source = _pelvis;
        // Without dragging, drops cycle through pelvis, left arm and right arm by the cursor. An
        // arm is used only if it is wounded and bound, and the pelvis otherwise.
        if (!drag)
        {
            if (_cursor % 3 == 1 && (wounds & InjuryZone.LeftArm) != 0 &&
                UnityLifetime.IsAlive(_left)) source = _left;
            if (_cursor % 3 == 2 && (wounds & InjuryZone.RightArm) != 0 &&
                UnityLifetime.IsAlive(_right)) source = _right;
        }
        Vector3 origin = source.worldCenterOfMass + Vector3.up * .1f;
        _hits ??= new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<RaycastHit>(12);
        // Casts 2.35 m down from 0.1 m above the centre of mass, on all layers and ignoring
        // triggers.
        int hitCount = Physics.RaycastNonAlloc(origin, Vector3.down, _hits, 2.35f, ~0,
            QueryTriggerInteraction.Ignore);
        float nearest = float.PositiveInfinity;
        RaycastHit floor = default;
        for (int i = 0; i < hitCount && i < _hits.Length; i++)
        {
            RaycastHit hit = _hits[i];
            // Keeps the nearest hit that is not part of the rig and whose normal has y of at least
            // 0.4, which skips walls and steep slopes.
            if (UnityLifetime.IsAlive(hit.collider) && !hit.collider.transform.IsChildOf(_rig) &&
                hit.normal.y >= 0.4f && hit.distance < nearest)
            {
                nearest = hit.distance;
                floor = hit;
            }
        }
        if (!float.IsFinite(nearest)) return;
        Vector3 step = _placed ? floor.point - _last : Vector3.zero;
        // Marks are at least 0.09 m apart when dragging and 0.13 m apart otherwise.
        if (_placed && step.sqrMagnitude < (drag ? .09f * .09f : .13f * .13f)) return;

        Material? material = assets.MaterialFor(drag ? StainKind.DragBlood : StainKind.Blood);
        if (!UnityLifetime.IsAlive(material)) return;
        int index = _cursor;
        // The cursor wraps at 40, so the 41st mark reuses the first quad.
        _cursor = (_cursor + 1) % Capacity;
        var decal = _decals[index];
        if (!UnityLifetime.IsAlive(decal)) _decals[index] = decal =
            assets.CreateQuad("ImpactBlackout.FloorBlood", material);
        var renderer = decal!.GetComponent<MeshRenderer>();
        if (UnityLifetime.IsAlive(renderer)) renderer.sharedMaterial = material;
        Vector3 direction = Vector3.ProjectOnPlane(step, floor.normal);
        // The decal's long axis follows movement along the floor, falling back to the rig's facing
        // and then to world right when that direction is degenerate.
        if (direction.sqrMagnitude < .001f) direction = Vector3.ProjectOnPlane(_rig!.forward, floor.normal);
        if (direction.sqrMagnitude < .001f) direction = Vector3.ProjectOnPlane(Vector3.right, floor.normal);
        // Each slot sits slightly higher, index 39 at 5.78 mm, so overlapping decals do not fight
        // for depth.
        decal.transform.SetPositionAndRotation(floor.point + floor.normal * (.005f + index * .00002f),
            Quaternion.LookRotation(-floor.normal, direction));
        // Width grows from 0.14 to 0.34 m as the bleed rate rises toward 0.03, so a rate of 0.015
        // gives 0.24, and drag marks are stretched to 2.15 times their width.
        float width = Mathf.Lerp(.14f, .34f, Mathf.Clamp01(bleedRate / .030f));
        decal.transform.localScale = new Vector3(width, drag ? width * 2.15f : width * .82f, 1);
        _placed = true;
        _last = floor.point;
    }

    public void Unbind() { _rig = null; _pelvis = _left = _right = null; _placed = false; _next = 0; }
    public void Clear()
    {
        for (int i = 0; i < _decals.Length; i++)
        {
            UnityLifetime.Destroy(_decals[i]);
            _decals[i] = null;
        }
        _cursor = 0;
        _placed = false;
    }
}
