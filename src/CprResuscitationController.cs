/*
 * Detects chest compressions from tracked hand positions taken relative to the sternum. Sample
 * takes a unit outward normal. A stroke counts when an armed hand within .28 moves inward at least
 * .35 per second. Either hand can trigger it, followed by a .35 s cooldown.
 */
using UnityEngine;

namespace ImpactBlackout;

// Chest-compression gesture recognition from tracked hand positions.
internal sealed class CprResuscitationController
{
   private const float Reach = .28f, MinimumSpeed = .35f, Cadence = .35f;
   private HandStroke _left, _right;
   private float _cooldown;
   private Vector3 _previousNormal;
   public bool Sample(float dt, bool eligible, Vector3 sternum, Vector3 outward,
                      Vector3? left, Vector3? right)
   {
      if (!eligible || !float.IsFinite(dt) || dt <= 0f || dt > .1f || !float.IsFinite(sternum.sqrMagnitude) ||
          outward.sqrMagnitude is not (> .9f and < 1.1f)) { Reset(); return false; }
      _cooldown = Math.Max(0f, _cooldown - dt);
      // If the normal turns more than about 49°, both hands' stroke state is dropped.
      if (Vector3.Dot(_previousNormal, outward) < .65f) _left = _right = default;
      _previousNormal = outward;
      bool ready = _cooldown <= .00001f;
      bool leftImpulse = SampleHand(ref _left, left, sternum, outward, dt, ready);
      bool rightImpulse = SampleHand(ref _right, right, sternum, outward, dt, ready);
      if (!leftImpulse && !rightImpulse) return false;
      _cooldown = Cadence;
      return true;
   }
   private static bool SampleHand(ref HandStroke hand, Vector3? position, Vector3 center, Vector3 normal,
                                  float dt, bool ready)
   {
      if (position is not { } value || !float.IsFinite(value.sqrMagnitude)) { hand = default; return false; }
      var relative = value - center;
      float sqrDistance = relative.sqrMagnitude;
      float height = Vector3.Dot(relative, normal);
      var delta = relative - hand.Previous;
      // A jump over .18 in one frame is treated as lost tracking, and the hand re-arms from its
      // new depth.
      bool tracked = hand.Ready && delta.sqrMagnitude < .18f * .18f;
      hand.Previous = relative;
      hand.Ready = true;
      if (!tracked) { hand.Armed = true; hand.Bottom = height; return false; }
      if (sqrDistance > Reach * Reach) { hand.Armed = true; return false; }
      // After a stroke the hand must rise .032 above its lowest point before it can count again.
      if (!hand.Armed)
      {
         hand.Bottom = Math.Min(hand.Bottom, height);
         if (height - hand.Bottom >= .032f) hand.Armed = true;
         return false;
      }
      if (!ready || -Vector3.Dot(delta, normal) < MinimumSpeed * dt ||
          height < -.07f) return false;
      hand.Armed = false;
      hand.Bottom = height;
      return true;
   }
   public void Reset() { _left = _right = default; _cooldown = 0; _previousNormal = default; }
   private struct HandStroke { public Vector3 Previous; public float Bottom; public bool Ready, Armed; }
}
