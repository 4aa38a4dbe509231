/*
 * Tracks lasting bullet damage, knockdown and hit-flash timers, and a cardiac arrest episode. Tick
 * decays the timers and starts an arrest when a risk source reaches its limit outside a grace
 * period; during an arrest it drains survival time and oxygen. Compress adds time and oxygen, and
 * after enough strokes it ends the episode and grants grace.
 */
using UnityEngine;
using UnityEngine.XR;
using Il2CppSLZ.Marrow;

namespace ImpactBlackout;

// Permanent rifle injury and the representative chest-arrest survival loop.
internal sealed class BallisticTraumaSystem
{
   public const float RiskThreshold = .75f;
   public const float SurvivalSeconds = 14f;
   private float _arrestAge, _criticalChest;
   private int _compressions;

   public float PermanentBulletDamage { get; private set; }
   public float KnockdownRemaining { get; private set; }
   public float LimpSide { get; private set; } = 1f;
   public float Oxygen { get; private set; } = 1f;
   public float HitFlash { get; private set; }
   public bool IsCardiacArrest { get; private set; }
   public bool TimedOut => IsCardiacArrest && SurvivalRemaining <= 0f;
   public float SurvivalRemaining { get; private set; }
   public float GraceRemaining { get; private set; }
   public float ArrestAge => _arrestAge;
   public int CompressionSerial { get; private set; }

   /// <summary>
   /// With severity .5 and preset .8, d is .4, adding .232 permanent damage, a 1.72 s knockdown and
   /// a flash of .68; left flags are tested before right ones.
   /// </summary>
   public void Hit(float severity, float preset, bool permanent, bool knockdown, InjuryZone zone)
   {
      if (!(severity > 0) || !float.IsFinite(severity)) return;
      severity = Math.Clamp(severity, 0f, 1f);
      float d = Math.Clamp(severity * preset, 0f, 1f);
      if (permanent)
      {
         PermanentBulletDamage = Math.Min(1f, PermanentBulletDamage + .12f + d * .28f);
         if ((zone & (InjuryZone.LeftArm | InjuryZone.LeftLeg)) != 0) LimpSide = -1f;
         else if ((zone & (InjuryZone.RightArm | InjuryZone.RightLeg)) != 0) LimpSide = 1f;
      }
      if (knockdown) KnockdownRemaining = Math.Max(KnockdownRemaining, 1.2f + 1.3f * d);
      HitFlash = Math.Max(HitFlash, .36f + .64f * severity);
   }
   /// <summary>
   /// Setting the threshold value makes the arrest condition pass on its own; only Heal clears it.
   /// </summary>
   public void NoteChest(float majorChest) { if (majorChest >= .97f) _criticalChest = RiskThreshold; }

   public void Tick(float dt, bool enabled, bool permanent, float bloodDeficit, float oxygen, bool canSimulate = true)
   {
      // Disabling ends any episode, yet the timers below still decay when simulation is allowed.
      if (!enabled) EndEpisode();
      if (!canSimulate) return;
      // Frames with a NaN, non-positive or over-.1 s step are skipped entirely.
      if (!(dt > 0) || dt > .1f) return;
      KnockdownRemaining = Math.Max(0, KnockdownRemaining - dt);
      HitFlash = Math.Max(0, HitFlash - 3.8f * dt);
      GraceRemaining = Math.Max(0, GraceRemaining - dt);
      if (!enabled) return;
      if (!IsCardiacArrest)
      {
         // An arrest starts when permanent damage (only if permanent is on) or the chest flag
         // reaches .75, or the blood deficit reaches .82.
         if (GraceRemaining > 0 || ((permanent ? PermanentBulletDamage : 0) < RiskThreshold && _criticalChest < RiskThreshold && bloodDeficit < .82f)) return;
         // Clamp the host-supplied oxygen sample.
         IsCardiacArrest = true; KnockdownRemaining = 0f; SurvivalRemaining = SurvivalSeconds;
         Oxygen = Math.Clamp(oxygen, 0f, 1f);
         return;
      }
      _arrestAge += dt; SurvivalRemaining = Math.Max(0, SurvivalRemaining - dt);
      // Oxygen falls by 1/14 per second and is forced to 0 once survival time runs out.
      Oxygen = SurvivalRemaining > 0 ? Math.Max(0, Oxygen - dt / SurvivalSeconds) : 0f;
   }
   public void Compress(int required, bool permanent)
   {
      // After a timeout, strokes are ignored, including for CompressionSerial.
      if (TimedOut) return;
      // Publish every stroke, also outside a cardiac arrest.
      CompressionSerial++;
      if (!IsCardiacArrest) return;
      Oxygen = Math.Min(1f, Oxygen + .12f);
      SurvivalRemaining += 2.2f;
      _compressions++;
      if (_compressions < Math.Clamp(required, 4, 10)) return;
      // Damage at .75 or less grants 60 s of grace, and damage of 1 grants 35 s.
      float m = Math.Clamp(((permanent ? PermanentBulletDamage : 0f) - RiskThreshold) / .25f, 0f, 1f);
      GraceRemaining = 60f - 25f * m;
      EndEpisode();
   }
   public void ClearTransient(bool preserveArrest = false)
   {
      KnockdownRemaining = HitFlash = 0f;
      if (!preserveArrest) EndEpisode();
   }
   private void EndEpisode() { _compressions = 0; _arrestAge = SurvivalRemaining = 0f; Oxygen = 1f; IsCardiacArrest = false; }
   public void Heal() { ClearTransient(); GraceRemaining = _criticalChest = PermanentBulletDamage = 0f; LimpSide = 1f; }
}
