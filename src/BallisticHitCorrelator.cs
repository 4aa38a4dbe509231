/*
 * Turns the player's own health loss into located bullet hits by matching each loss to a recent
 * gun ray. When a gun fires, BallisticHitSensor tests the muzzle ray against the centers of mass
 * of up to 15 bound rig bodies. It then stores a timed arrival window for the closest body in
 * BallisticHitCorrelation. Each TryRead passes current and maximum health to Observe, which
 * measures the drop since the previous reading. Observe then takes the pending shot whose window
 * covers the current time. Bind must run before shots are noted, and rebinding or a new Health
 * clears pending shots and the health baseline.
 */
using BoneLib;
using Il2CppSLZ.Marrow;
using MelonLoader;
using UnityEngine;

namespace ImpactBlackout;

/// <summary>
/// Severity is the health lost as a share of maximum, scaled and clamped to the range .12 to 1 by
/// Observe.
/// </summary>
internal readonly record struct BallisticHit(InjuryZone Zone, float Severity, Vector3 Point, Vector3 Direction);

// Pure gameplay-time correlation between fired rays and damage events.
internal sealed class BallisticHitCorrelation
{
   /// <summary>
   /// Ring of pending shots; once 24 are noted the oldest slot is overwritten whether or not it
   /// expired, and a default Zone marks an empty or consumed slot.
   /// </summary>
   private readonly Shot[] _recent = new Shot[24];
   private float _prior;
   private float _maximum;
   private int _next;
   private bool _ready;
   public bool NeedsBaseline => !_ready;

   /// <summary>
   /// Assumes a unit direction; offsetScore is the squared perpendicular distance over the squared
   /// radius, so a center .155 off a .31 ray scores .25, and anything at 1 or more misses.
   /// </summary>
   public static bool NearRay(Vector3 origin, Vector3 direction, Vector3 center, float radius, out float travel, out float offsetScore)
   {
      var relative = center - origin;
      travel = Vector3.Dot(relative, direction);
      offsetScore = (relative - direction * travel).sqrMagnitude / (radius * radius);
      return travel >= .14f && travel <= 85f && offsetScore < 1f;
   }
   /// <summary>
   /// A flight of .05 s gives a window from now to now + .23; flight is clamped to .65 s first.
   /// </summary>
   public void Note(double now, float flightSeconds, float offset, InjuryZone zone, Vector3 point, Vector3 direction)
   {
      double flight = Math.Clamp(flightSeconds, 0f, .65f);
      _recent[_next] = new(now + Math.Max(0, flight - .11), now + flight + .18, offset, zone, point, direction);
      _next = (_next + 1) % _recent.Length;
   }
   public bool Observe(double now, float current, float maximum, out BallisticHit hit)
   {
      hit = default;
      if (!float.IsFinite(current) || !float.IsFinite(maximum) || maximum <= 0) { Reset(); return false; }
      current = Math.Clamp(current, 0f, maximum);
      // A loss is measured only against a baseline with the same maximum: prior 100, current 90,
      // max 100 gives .1, while healing gives a negative value that is rejected below.
      float loss = _ready && _maximum == maximum ? (_prior - current) / maximum : 0f;
      _prior = current;
      _maximum = maximum;
      _ready = true;
      if (loss < .003f) return false;
      int best = -1; double score = double.PositiveInfinity;
      for (int i = 0; i < _recent.Length; i++)
      {
         var shot = _recent[i];
         if (shot.Zone == default || now < shot.Earliest || now > shot.Latest) continue;
         // Latest - .18 is the expected arrival time, so the score is the timing error plus .11
         // times the ray offset.
         double s = Math.Abs(now - (shot.Latest - .18)) + .11 * shot.Offset;
         if (s < score) { score = s; best = i; }
      }
      if (best < 0) return false;
      // Clearing the slot lets one shot explain at most one health drop.
      var selected = _recent[best]; _recent[best] = default;
      // A loss of .1 gives severity .3125; .02 is raised to .12, and .32 or more gives 1.
      hit = new(selected.Zone, Math.Clamp(loss / .32f, .12f, 1f), selected.Point, selected.Direction);
      return true;
   }
   public void Reset() { _ready = false; _next = 0; Array.Clear(_recent); }
   private readonly record struct Shot(double Earliest, double Latest, float Offset, InjuryZone Zone, Vector3 Point, Vector3 Direction);
}

// Native hitscan and native damage events remain the source of truth. The ray
// and Health event only supply timing and location context.
internal sealed class BallisticHitSensor
{
   private readonly Rigidbody[] _bodies = new Rigidbody[15]; // chest, pelvis, head + hand/lower/upper per arm and leg
   private Health? _health;
   private readonly BallisticHitCorrelation _shots = new();

   public void Bind(RigManager? owner, PhysicsRig? rig)
   {
      // Parts that are not alive stay null and NoteShot skips them.
      Array.Clear(_bodies);
      _health = UnityLifetime.IsAlive(owner) ? owner!.health : null;
      if (UnityLifetime.IsAlive(rig))
      {
         var torso = rig!.torso;
         if (UnityLifetime.IsAlive(torso)) { _bodies[0] = torso!.rbChest; _bodies[1] = torso.rbPelvis; _bodies[2] = torso.rbHead; }
         BindArm(rig.leftHand, 3); BindArm(rig.rightHand, 6);
         BindLeg(rig.legLf, 9); BindLeg(rig.legRt, 12);
      }
      Reset();
   }
   public void Reset() => _shots.Reset();
   // RigManager.health may be assigned later than the rig exists; retarget
   // only when it actually supplies another Health.
   public void RefreshHealth(RigManager owner)
   {
      var current = owner.health;
      if (UnityLifetime.Same(current, _health)) return;
      _health = current;
      Reset();
   }
   private void BindArm(Hand? hand, int start)
   {
      var arm = UnityLifetime.IsAlive(hand) ? hand!.physHand : null;
      if (!UnityLifetime.IsAlive(arm)) return;
      _bodies[start] = arm!.rbHand; _bodies[start + 1] = arm.rbLower; _bodies[start + 2] = arm.rbUpper;
   }
   private void BindLeg(PhysLimb? limb, int start)
   {
      if (!UnityLifetime.IsAlive(limb)) return;
      _bodies[start] = limb!.rbEnd; _bodies[start + 1] = limb.rbLower; _bodies[start + 2] = limb.rbUpper;
   }
   public void NoteShot(Gun gun, double now)
   {
      var health = _health;
      if (!UnityLifetime.IsAlive(health)) return;
      var muzzle = gun.firePointTransform;
      if (!UnityLifetime.IsAlive(muzzle)) return;
      var origin = muzzle!.position; var direction = muzzle.forward; float speed = gun.muzzleVelocity;
      if (!float.IsFinite(speed) || speed <= 0 || !float.IsFinite(origin.sqrMagnitude)) return;
      float nearest = 1f; int bodyIndex = -1; Vector3 impact = default; float travel = 0;
      for (int i = 0; i < _bodies.Length; i++)
      {
         var body = _bodies[i]; if (!UnityLifetime.IsAlive(body)) continue;
         // Rigidbody centers of mass are used, not render transforms.
         var center = body!.worldCenterOfMass; float radius = i < 2 ? .31f : i == 2 ? .22f : .21f;
         if (BallisticHitCorrelation.NearRay(origin, direction, center, radius, out float path, out float score) && score < nearest)
         { nearest = score; bodyIndex = i; impact = origin + direction * path; travel = path; }
      }
      if (bodyIndex < 0) return;
      // Takes a first baseline before the shot is stored, so the next read can measure a drop;
      // this call cannot match, because loss is 0 while no baseline exists.
      if (_shots.NeedsBaseline) _shots.Observe(now, health!.curr_Health, health.max_Health, out _);
      // Speed is clamped to 40–1600, so 20 units at 400 gives a .05 s flight.
      _shots.Note(now, travel / Math.Clamp(speed, 40f, 1600f), nearest, Region(bodyIndex), impact, direction);
   }
   /// <summary>
   /// Each call moves the baseline to the current health, so losses are measured between
   /// consecutive reads.
   /// </summary>
   public bool TryRead(double now, out BallisticHit hit)
   {
      var health = _health;
      if (UnityLifetime.IsAlive(health)) return _shots.Observe(now, health!.curr_Health, health.max_Health, out hit);
      hit = default;
      return false;
   }
   /// <summary>
   /// Indices 3–5, 6–8, 9–11 and 12–14 are the left arm, right arm, left leg and right leg groups
   /// filled by BindArm and BindLeg.
   /// </summary>
   private static InjuryZone Region(int index) =>
   index switch { 0 => InjuryZone.Chest, 1 => InjuryZone.Pelvis, 2 => InjuryZone.Head, <=5 => InjuryZone.LeftArm, <=8 => InjuryZone.RightArm, <=11 => InjuryZone.LeftLeg, _ => InjuryZone.RightLeg };
}
