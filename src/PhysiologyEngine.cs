/*
 * Turns impacts, landings, bullets and blasts into injuries held by a set of owned subsystems, and
 * then advances them in fixed-size steps. Event methods such as Impact, Land, Bullet and Blast
 * record wounds, pain, trauma impulse and pending cues and collapses right away. Tick, called each
 * frame, caps the step, updates oxygen, heart rate, breathing, treatment and overload latches, and
 * builds a new presentation snapshot. The caller reads state back through ConsumeCue,
 * ConsumeCollapse and Interpolate. A 0.28 s injury gate stops one physical hit from being counted
 * twice.
 */
using System;
using UnityEngine;

namespace ImpactBlackout;

/// <summary>Deterministic impact, blood-loss, fracture, spasm, and stabilization physiology.</summary>
internal sealed class PhysiologyEngine
{
    /// <summary>
    /// Blood deficit at which circulatory overload forces a cumulative collapse;
    /// ProjectBleedCollapse also uses it as the ceiling of its countdown.
    /// </summary>
    private const float CriticalBloodDeficit = 0.7f;

    public InjuryZone Wounds { get; private set; }
    public InjuryZone BloodyWounds { get; private set; }
    public float OxygenSaturation { get; private set; } = 1f;
    public float SecondsUntilBleedCollapse { get; private set; } = float.PositiveInfinity;

    /// <summary>
    /// Snapshots from the previous and latest Tick; Interpolate blends between them, so Tick copies
    /// _current into _prior before it builds a new one.
    /// </summary>
    private TraumaPresentation _prior, _current;
    /// <summary>
    /// _injuryGate counts down in seconds after each zone-based hit, and while it is above zero
    /// further zone hits and bullets are ignored.
    /// </summary>
    private float _pain, _traumaImpulse, _heat, _treatment, _coughAt, _injuryGate;
    private bool _treatedChord;
    private bool _wasAsphyxiating, _overloadLatched, _sustainedGLatched;
    /// <summary>
    /// _collapse is the pending collapse length, and _collapseExpiry is how long it may wait to be
    /// consumed before Tick drops it; _microRest is the cooldown between microsleeps.
    /// </summary>
    private float _collapse, _collapseExpiry, _microRest;
    private bool _collapseCumulative;
    private float _warmth, _effortCharge, _earTime, _earDuration, _stabilizationDelay, _surgeAfter;
    private TraumaCue _cue;
    private int _wakeSerial, _gaspSerial;
    private float _gaspExpiry, _gaspPeak;

    public readonly BloodLossSystem Blood = new();
    public readonly RibTraumaSystem Ribs = new();
    public readonly BrainDamageSystem Brain = new();
    public readonly FractureAndCrawlSystem Fractures = new();
    public readonly PostBlackoutMalaise Malaise = new();
    public readonly HazardsAndSyncope Hazards = new();
    public readonly PostureTraumaSystem Posture = new();
    public readonly InternalBleedingSystem Pulmonary = new();
    public readonly DiaphragmSpasmSystem Diaphragm = new();
    public readonly SelfStabilizationSystem Stabilization = new();
    /// <summary>
    /// _warmth stays in 0..1, so the boost stays inside the range produced by 0.12 times Smooth
    /// over that range, added to 1.
    /// </summary>
    public float CirculationBoost => 1f + 0.12f * MotorRecovery.Smooth(_warmth);
    /// <summary>
    /// _earTime runs down from _earDuration to 0. The first factor's argument falls from 1 to 0
    /// over the pulse, and the second's rises from 0 to 1 during the first 0.45 s, so the gain
    /// ramps in and out again.
    /// </summary>
    public float EarPulseGain => _earDuration > 0f
        ? MotorRecovery.Smooth(_earTime / _earDuration) * MotorRecovery.Smooth((_earDuration - _earTime) / 0.45f)
        : 0f;
    public Action<string>? ReportInjury { get; set; }
    public float CumulativeTraumaLoad { get; private set; }
    public float ThermalHeatLoad => _heat;
    public float HeartRateBpm => _current.HeartRate;
    public float BloodVolume => Blood.Volume;
    public float BrainDamageLevel => Brain.Damage;
    public float PostBlackoutMalaise => Malaise.Strength;
    public int GaspSerial => _gaspSerial;
    public float GaspStrength => _gaspExpiry > 0f ? _gaspPeak : 0f;
    public bool RampAsphyxia => _wasAsphyxiating;

    /// <summary>
    /// A cumulative collapse is held back while self-stabilization is active, until Tick has added
    /// 14 s to _stabilizationDelay.
    /// </summary>
    public bool HasCollapse =>
        _collapse > 0f && (!_collapseCumulative || !Stabilization.Active || _stabilizationDelay >= 14f);
    public float RibReserve(ModPreferences settings) => settings.Ribs ? Ribs.Reserve : 1f;
    public bool NeedsTreatment => Blood.BleedRate > 0f || Pulmonary.Severity > 0f || Fractures.Crawl || Fractures.Adrenaline > 0f;
    public TraumaCue ConsumeCue() { var value = _cue; _cue = TraumaCue.None; return value; }
    public TraumaPresentation Interpolate(float alpha) => TraumaPresentation.Blend(_prior, _current, alpha);

    /// <summary>
    /// Chest, frontal and head strikes are handled before the injury gate check, so they still
    /// apply to hits that arrive within 0.28 s of an earlier one. Only the zone-based part below is
    /// gated.
    /// </summary>
    public void Impact(ImpactEvidence hit, ModPreferences p, float effort = 0f)
    {
        if (hit.MajorChest > 0f)
        {
            if (p.Ribs)
            {
                CrackRibs(hit.MajorChest);
            }
            if (p.InternalBleeding && hit.MajorChest >= 0.87f)
            {
                WoundLungs(hit.MajorChest);
            }
        }
        if (p.DiaphragmSpasm && hit.MajorFrontal > 0f)
        {
            WindKnockedOut(hit.MajorFrontal);
        }
        if (p.Brain && hit.CatastrophicHead > 0f)
        {
            Brain.Strike(hit.CatastrophicHead);
        }
        if (_injuryGate > 0f || hit.Zones == InjuryZone.None)
            return;
        var leftArmBefore = Fractures.LeftArm;
        var rightArmBefore = Fractures.RightArm;
        // Each arm uses its own regional severity when it is given, and falls back to the overall
        // severity otherwise. The two hit counts add into one fracture total.
        var fractures = p.Fractures
            ? Fractures.Hit(hit.Zones & InjuryZone.LeftArm, hit.Regional?.Left ?? hit.Severity, p.Stingers)
                + Fractures.Hit(hit.Zones & InjuryZone.RightArm, hit.Regional?.Right ?? hit.Severity, p.Stingers)
            : 0;
        if (Fractures.LeftArm > leftArmBefore) ReportInjury?.Invoke("FRACTURE: left arm.");
        if (Fractures.RightArm > rightArmBefore) ReportInjury?.Invoke("FRACTURE: right arm.");
        var structural = (hit.Zones & (InjuryZone.Pelvis | InjuryZone.Chest)) != 0;
        var cranial = (hit.Zones & InjuryZone.Head) != 0;
        var limb = (hit.Zones & (InjuryZone.LeftArm | InjuryZone.RightArm | InjuryZone.Legs | InjuryZone.LeftLeg | InjuryZone.RightLeg)) != 0;
        var head = hit.Regional?.Head ?? hit.Severity;
        if (p.Concussion && cranial && head >= 0.45f)
        {
            Hazards.StrikeHead(head);
        }
        // Bleeding needs a fracture, or a structural or limb hit of severity 0.72 or more. Because
        // && binds tighter than ||, the severity check applies to both structural and limb hits.
        var bleeding = p.Blood && (fractures > 0 || (structural || limb) && hit.Severity >= 0.72f);
        if (bleeding)
        {
            Blood.Wound(hit.Severity + fractures * 0.33f);
        }
        if (hit.Severity >= 0.48f || fractures > 0)
        {
            MarkWound(hit.Zones, bleeding);
        }
        if (p.PostureTrauma && hit.Severity >= 0.52f)
        {
            Posture.Hit(hit, effort > 0.65f);
        }
        if (p.Fractures && hit.SideLeg != InjuryZone.None)
        {
            // A left-leg flag gives side -1, and anything else gives +1 (right).
            var side = (hit.SideLeg & InjuryZone.LeftLeg) != 0 ? -1f : 1f;
            if (Fractures.InjureLegs(false, p.FractureAdrenaline, side))
            {
                ReportInjury?.Invoke(
                    side < 0f ? "FRACTURE: left leg sprained on impact." : "FRACTURE: right leg sprained on impact.");
                fractures++;
            }
        }
        // Pain only ever rises here. For example, severity 0.8 with one fracture gives max(pain,
        // 0.36 + 0.2) = 0.56.
        _pain = Math.Max(_pain, 0.45f * hit.Severity + 0.2f * fractures);
        // Head hits build impulse more than twice as fast. Severity 1 on the head with
        // TraumaBuildup 1 adds 0.53, and the running total is clamped to 0..1.6 before Tick decays
        // it.
        _traumaImpulse = Math.Clamp(_traumaImpulse + hit.Severity * (cranial ? 0.53f : 0.23f) * p.TraumaBuildup, 0f, 1.6f);
        if (fractures > 0)
        {
            SetCue(TraumaCue.Crack);
        }
        // Two or more fractures in one hit request a pain-shock collapse. Severity 1 gives 2.5 +
        // 1.5 = 4 s.
        if (fractures >= 2 && p.PainShock)
        {
            RequestCollapse(2.5f + 1.5f * hit.Severity);
        }
        // Opens the gate that makes other zone hits and bullets in the next 0.28 s return early.
        _injuryGate = 0.28f;
    }

    public void Land(LandingEvidence landing, ModPreferences p, float side = 0f)
    {
        // Drops under 2.5 m cause no injury at all, and the log line only fires for drops of 4.5 m
        // or speeds of 7.5 m/s and up.
        if (!landing.Landed || landing.DropMeters < 2.5f)
            return;
        var v = landing.PeakDownwardSpeed;
        var drop = landing.DropMeters;
        if (drop >= 4.5f || v >= 7.5f)
        {
            ReportInjury?.Invoke(FormattableString.Invariant($"Landing evaluated: drop={drop:F1}m, peakFall={v:F1}m/s"));
        }
        // Ribs crack on a 5.5 m drop, or on a 3.5 m drop if peak downward speed reaches 11 m/s.
        // Lungs need 7.5 m, or 4.5 m at 13 m/s.
        if (p.Ribs && (drop >= 5.5f || (drop >= 3.5f && v >= 11f)))
        {
            CrackRibs(0.9f);
        }
        if (p.InternalBleeding && (drop >= 7.5f || (drop >= 4.5f && v >= 13f)))
        {
            WoundLungs(0.88f);
        }
        if (p.Fractures && Fractures.Land(landing, p.FallSpeed, p.FallDropMeters, p.FractureAdrenaline, side))
        {
            ReportLegInjury(p, side, false);
        }
    }

    /// <summary>
    /// Shared by landings and bullets after the fracture subsystem has reported a leg injury. A
    /// Legs value of 0.9 or more counts as shattered, which gives a bigger bleed (0.28 vs 0.12) and
    /// more pain (0.8 vs 0.45).
    /// </summary>
    private void ReportLegInjury(ModPreferences p, float side, bool projectile)
    {
        var severity = Fractures.Legs >= 0.9f ? "shattered" : "sprained";
        ReportInjury?.Invoke(projectile
            ? $"FRACTURE: feet/legs {severity} from projectile impact."
            : $"FRACTURE: feet/legs {severity} on touchdown.");
        if (p.Blood)
        {
            Blood.Wound(Fractures.Legs >= 0.9f ? 0.28f : 0.12f);
        }
        // The side sign picks the wound zone: negative means left, positive means right, and zero
        // (a straight landing) means both legs.
        MarkWound(side < 0f ? InjuryZone.LeftLeg : side > 0f ? InjuryZone.RightLeg : InjuryZone.Legs, p.Blood);
        _pain = Math.Max(_pain, Fractures.Legs >= 0.9f ? 0.8f : 0.45f);
        SetCue(TraumaCue.Crack);
    }

    private void CrackRibs(float strength)
    {
        // Everything after this runs only when Ribs.Crack returns true. Otherwise the strike
        // leaves no report, pain, gasp or cue.
        if (!Ribs.Crack(strength))
            return;
        ReportInjury?.Invoke("FRACTURE: ribs; acute respiratory pain shock.");
        MarkWound(InjuryZone.Chest, false);
        _pain = Math.Max(_pain, 1f);
        SignalGasp(1f);
        SetCue(TraumaCue.Crack);
    }

    private void SignalGasp(float gain)
    {
        // The serial rises on every gasp, so a reader can spot a new gasp by comparing serials.
        // The strength is reported only for 0.85 s.
        _gaspSerial++; _gaspExpiry = 0.85f; _gaspPeak = gain;
    }

    private void MarkWound(InjuryZone zone, bool blood)
    {
        // Zones are bitwise-ORed, so wounds build up until Heal clears them. BloodyWounds is
        // always a subset of Wounds.
        Wounds |= zone;
        if (blood)
        {
            BloodyWounds |= zone;
        }
    }

    public void Bullet(InjuryZone zone, ModPreferences p, Vector3 direction = default)
    {
        if (zone == InjuryZone.None || _injuryGate > 0f)
        {
            return;
        }
        MarkWound(zone, true);
        if (p.Blood)
        {
            Blood.Wound(0.28f);
        }
        if (p.PostureTrauma)
        {
            Posture.Hit(new ImpactEvidence(zone, 0.78f, direction), false);
        }
        // Any zone that is not exactly LeftLeg counts as the right side, including the combined
        // Legs zone.
        var side = zone == InjuryZone.LeftLeg ? -1f : 1f;
        if (p.Bullet && p.Fractures && (zone & InjuryZone.AnyLeg) != 0 &&
            Fractures.InjureLegs(true, p.FractureAdrenaline, side))
        {
            ReportLegInjury(p, side, true);
        }
        // Arm bullets go on to run a full-severity Impact. This runs before the gate is set here,
        // and Impact sets the same 0.28 s gate itself.
        if (p.Bullet && zone is InjuryZone.LeftArm or InjuryZone.RightArm)
        {
            Impact(new ImpactEvidence(zone, 1f, direction), p);
        }

        _injuryGate = 0.28f;
    }

    public void Recoil(InjuryZone arm)
    {
        if ((arm == InjuryZone.LeftArm && Fractures.LeftArm > 0f) ||
            (arm == InjuryZone.RightArm && Fractures.RightArm > 0f))
        {
            _pain = Math.Max(_pain, 0.48f);
        }
    }

    public void Blast(Vector3 center, float radius, float intensity, ModPreferences settings, Vector3 direction = default)
    {
        if (!settings.Blasts)
            return;
        Hazards.Blast(center, radius, intensity);
        if (settings.Blood && intensity > 0.5f)
        {
            Blood.Wound(intensity * 0.74f);
        }
        if (intensity > 0.5f)
        {
            MarkWound(InjuryZone.Pelvis | InjuryZone.Chest, settings.Blood);
        }
        if (settings.PostureTrauma && intensity >= 0.5f)
        {
            Posture.Hit(new ImpactEvidence(InjuryZone.Chest, intensity, direction), false);
        }
        _pain = Math.Max(_pain, 0.63f * intensity);
        _traumaImpulse = Math.Clamp(_traumaImpulse + intensity * 0.43f * settings.TraumaBuildup, 0f, 1.6f);
        // Sets the first choking cough 0.25 s ahead; Tick counts this down only while Hazards
        // reports choking.
        _coughAt = 0.25f;
    }

    public void BlastTrauma(float strength, ModPreferences settings)
    {
        if (!settings.Blasts || strength <= 0f)
            return;
        if (settings.Ribs)
        {
            CrackRibs(strength);
        }
        if (settings.InternalBleeding && strength >= 0.88f)
        {
            WoundLungs(strength);
        }
    }

    private void WoundLungs(float severity)
    {
        if (Pulmonary.Wound(severity))
            ReportInjury?.Invoke("TRAUMA: pulmonary bleeding.");
    }

    private void WindKnockedOut(float severity)
    {
        // When Diaphragm.Start returns false, no spasm starts. When it starts, any pending gasp is
        // cut off, because a gasp while winded would contradict the spasm.
        if (!Diaphragm.Start(severity))
            return;
        _gaspExpiry = 0f;
        Posture.Curl(severity);
        ReportInjury?.Invoke("TRAUMA: diaphragm spasm.");
    }

    /// <summary>Advances physiology by one step, capped at 0.1 seconds.</summary>
    public void Tick(float seconds, BreathFrame breath, TraumaMotion motion, BlackoutFrame blackout, int wake, ModPreferences settings, float faintLead = float.PositiveInfinity, bool recoveringMotor = false, bool traumaApnea = false)
    {
        // Non-finite or non-positive steps change nothing, not even the prior snapshot.
        if (!float.IsFinite(seconds) || seconds <= 0f)
            return;
        // A 0.25 s frame advances only 0.1 s, and the rest is not carried over, so long frames
        // slow the simulation down.
        var dt = Math.Min(seconds, 0.1f);
        _prior = _current;
        _injuryGate = Decay(_injuryGate, dt);
        _microRest = Decay(_microRest, dt);
        if (_collapse > 0f && (_collapseExpiry -= dt) <= 0f)
        {
            _collapse = 0f; _collapseCumulative = false;
        }
        _gaspExpiry = Decay(_gaspExpiry, dt);
        // Malaise.Wake fires once for each new wake serial the caller passes in. Heal can adopt
        // the current serial to stop a stale one from firing.
        if (wake != _wakeSerial)
        {
            _wakeSerial = wake;
            if (settings.MalaiseEnabled)
                Malaise.Wake();
        }
        Malaise.Tick(dt); Fractures.Tick(dt, settings.FractureAdrenaline);
        if (settings.Blood)
            Blood.Tick(dt);
        var deficit = settings.Blood ? Blood.Deficit : 0f;
        var ribs = settings.Ribs ? Ribs.Damage : 0f;
        var malaise = settings.MalaiseEnabled ? Malaise.Strength : 0f;
        var effort = settings.ExertionEnabled ? motion.Effort : 0f;
        // Adrenaline or choking during the last tick keeps a 7 s window open, and the window
        // counts down once both stop. It is one of the triggers that lets stabilization engage.
        _surgeAfter = Fractures.Adrenaline > 0f || _wasAsphyxiating
            ? 7f
            : Decay(_surgeAfter, dt);
        Stabilization.Tick(dt, motion.HandsOnChest,
            _current.HeartRate > 108f || faintLead <= 18f || deficit >= 0.3f ||
            OxygenSaturation < 0.83f || _surgeAfter > 0f || _collapseCumulative,
            settings.SelfStabilization && blackout.BlackAlpha < 0.98f && !motion.Treatment);
        UpdateWarmthAndEarPulse(dt, motion, settings, deficit, ribs, recoveringMotor,
            malaise, blackout.BlackAlpha < 0.4f);
        // Takes the worst of bleed risk, motor recovery (0.44) and a sprained but not shattered
        // leg (0.49). For example, deficit 0.6 gives 0.51.
        var catchRisk = Math.Max(deficit * 0.85f, Math.Max(
            recoveringMotor ? 0.44f : 0f,
            settings.Fractures && Fractures.Legs is > 0f and < 0.9f ? 0.49f : 0f));
        Posture.TickCatch(dt, motion.WalkSpeed, catchRisk,
            settings.CatchStep && motion.Grounded && !Fractures.Crawl && blackout.BlackAlpha < 0.4f);
        // Heat rises by 0.032 per second at full effort and falls by 0.018 per second at rest,
        // staying in 0..1.
        _heat = Math.Clamp(_heat + dt * (0.032f * effort - 0.018f * (1f - effort)), 0f, 1f);
        var submerged = settings.Water && motion.Wet;
        if (Hazards.Tick(dt, motion.Head, submerged, motion.FlightG, settings.Blasts))
            SetCue(TraumaCue.EarPop);
        if (!settings.DiaphragmSpasm)
            Diaphragm.Clear();
        var spasmEnded = Diaphragm.Tick(dt);
        var spasming = Diaphragm.Active;
        var bleeding = settings.InternalBleeding && Pulmonary.Severity > 0f;
        var choking = submerged || Hazards.Choking || spasming;
        var ribReserve = RibReserve(settings);
        // Drowning drains at 1/(BreathHoldDuration × ribReserve) per second, and choking at 0.72
        // of that, with spasm, lung and apnea drains added on top. With a 30 s hold and intact
        // ribs, a submerged body empties in about 30 s.
        if (choking || traumaApnea)
        {
            OxygenSaturation -= dt * (((submerged || Hazards.Choking) ? (submerged ? 1f : 0.72f) / (settings.BreathHoldDuration * ribReserve) : 0f) +
                Diaphragm.OxygenDrain + (bleeding ? Pulmonary.OxygenDrain : 0f) +
                (traumaApnea ? 0.11f : 0f));
        }
        else if (breath.Holding)
        {
            // While the breath is held, the breath system's oxygen sets the ceiling.
            OxygenSaturation = Math.Min(OxygenSaturation, breath.Oxygen);
        }
        else if (bleeding && OxygenSaturation >= 0.3f)
        {
            // Lung bleeding drains saturation but never below 0.3. If it is already under 0.3, the
            // else branch lets it recover only up to 0.3, so it settles at 0.3.
            OxygenSaturation = Math.Max(0.3f, OxygenSaturation - dt * Pulmonary.OxygenDrain);
        }
        else
        {
            // Recovery is 0.27 per second, scaled down by damaged ribs and by heat. Full heat
            // removes 45% of it.
            OxygenSaturation += dt * (0.27f * ribReserve * (1f - 0.45f * _heat));
            if (bleeding)
                OxygenSaturation = Math.Min(0.3f, OxygenSaturation);
        }
        OxygenSaturation = Math.Clamp(OxygenSaturation, 0f, 1f);
        if (settings.Brain)
        {
            // Brain exposure builds only under real oxygen loss: drowning, choking, apnea, or a
            // held breath at 5% or less. Otherwise the exposure resets.
            if (submerged || Hazards.Choking || traumaApnea ||
                (breath.Holding && breath.Oxygen <= 0.05f))
            {
                Brain.Tick(dt, OxygenSaturation, settings.BrainDelay);
            }
            else
            {
                Brain.ResetExposure();
            }
            Brain.UpdateSymptoms(dt, blackout.BlackAlpha < 0.28f && Ribs.Shock < 0.5f);
        }
        else
        {
            Brain.ResetExposure();
        }
        // This must run before _wasAsphyxiating is updated. A gasp comes from the end of a spasm,
        // or from leaving asphyxia with saturation still under 0.86.
        if (spasmEnded && !choking)
        {
            SignalGasp(1f);
        }
        else if (_wasAsphyxiating && !choking && OxygenSaturation < 0.86f)
        {
            SignalGasp(0.85f);
        }
        _wasAsphyxiating = choking;
        if (bleeding)
        {
            if (Pulmonary.Tick(dt, !spasming && blackout.BlackAlpha < 0.98f))
            {
                Posture.Cough(Pulmonary.Severity);
                SetCue(TraumaCue.WetCough);
            }
        }
        if (Hazards.Choking)
        {
            _coughAt -= dt;
            if (_coughAt <= 0f)
            {
                SetCue(TraumaCue.Cough);
                _coughAt = 1.45f + OxygenSaturation * 0.55f;
            }
        }
        // Treatment needs the treatment input held while still, and the same time must build up to
        // SplintTime. _treatedChord then blocks a repeat until the input is released, and moving
        // resets the timer.
        if (!motion.Treatment) { _treatedChord = false; _treatment = 0f; }
        else if (motion.Still && !_treatedChord && NeedsTreatment)
        {
            _treatment += dt;
            if (_treatment >= settings.SplintTime)
            {
                Blood.Bandage(); Pulmonary.Heal(); Fractures.Treat(); _treatedChord = true;
                SetCue(TraumaCue.Cloth);
            }
        }
        else _treatment = 0f;
        // Hard landings, high effort or dragging can aggravate cracked ribs. When Ribs.Tick
        // reports that, pain rises to at least 0.66 plus 0.26 times rib damage.
        if (ribs > 0f && Ribs.Tick(dt, motion.HardLanding || motion.Effort > 0.67f || motion.Dragging))
        {
            _pain = Math.Max(_pain, 0.66f + 0.26f * ribs);
            SignalGasp(0.7f);   // re-injuring acute fractures re-triggers respiratory shock
        }
        if (malaise > 0.18f && motion.HeadTurn > 2.9f)
        {
            _pain = Math.Max(_pain, malaise * 0.24f);
        }
        // Pain decays at 0.61 per second and trauma impulse at 0.042 per second.
        _pain = Decay(_pain, dt * 0.61f); _traumaImpulse = Decay(_traumaImpulse, dt * 0.042f);
        var fractureLoad = settings.Fractures ? Fractures.Load : 0f;
        var shockLoad = ribs * 0.25f + fractureLoad;
        // For example, impulse 0.3, deficit 0.4, ribs 0.4 (adding 0.1), fractureLoad 0.2 and pain
        // 0.5 give 0.3 + 0.296 + 0.3 + 0.105 = 1.001. That clamps to 1 and triggers overload.
        CumulativeTraumaLoad = Math.Clamp(_traumaImpulse + deficit * 0.74f + shockLoad +
            0.21f * _pain, 0f, 1f);
        var circulatoryOverload = settings.Blood && deficit >= CriticalBloodDeficit;
        // Hysteresis: the latch fires once when load reaches 1 or deficit reaches 0.7, and re-arms
        // only when load drops below 0.83 with no overload. With deficit 0.7 and fractureLoad 0.1,
        // the collapse lasts 6 + 8 × 0.8 = 12.4 s.
        if ((CumulativeTraumaLoad >= 1f || circulatoryOverload) && !_overloadLatched)
        {
            _overloadLatched = true;
            RequestCollapse(6f + 8f * Math.Clamp(deficit + fractureLoad, 0f, 1f), true);
        }
        if (CumulativeTraumaLoad < 0.83f && !circulatoryOverload)
        {
            _overloadLatched = false;
        }
        if (_collapseCumulative && Stabilization.Active && _stabilizationDelay < 14f)
        {
            // Keeps the pending collapse from expiring while the 14 s stabilization window runs. A
            // load below 0.94 inside that window cancels it outright.
            _stabilizationDelay += dt; _collapseExpiry = Math.Max(0.65f, _collapseExpiry);
            // Vital support can avert terminal shutdown, but unresolved trauma still
            // eventually overtakes the body while the patient remains still and supported.
            if (CumulativeTraumaLoad < 0.94f && !circulatoryOverload)
            {
                _collapse = 0f; _collapseCumulative = false; _overloadLatched = false;
            }
        }
        // Once overload has latched, the countdown is meaningless, so it reports infinity.
        SecondsUntilBleedCollapse = settings.Blood && !_overloadLatched
            ? ProjectBleedCollapse(deficit, Blood.BleedRate, shockLoad)
            : float.PositiveInfinity;
        // Sustained G for 3 s requests one 5.5 s collapse, and G time must fall below 0.5 s before
        // another can fire.
        if (settings.SustainedG && Hazards.GSeconds >= 3f && !_sustainedGLatched)
        {
            _sustainedGLatched = true;
            RequestCollapse(5.5f);
        }
        if (Hazards.GSeconds < 0.5f)
            _sustainedGLatched = false;
        // Heavy effort with deficit above 0.55 causes a microsleep at most once every 13 s.
        // Deficit 0.6 gives 0.92 s, which is under 1.3 s, so ConsumeCollapse raises a Drop cue.
        if (settings.Microsleeps && deficit > 0.55f && motion.Effort > 0.6f && _microRest <= 0f)
        {
            RequestCollapse(0.5f + 0.7f * deficit);
            _microRest = 13f;
        }
        var concussion = settings.Concussion ? Hazards.Concussion / 25f : 0f;
        var brain = settings.Brain ? Brain.Damage : 0f;
        var cold = Math.Max(Hazards.Cold, deficit >= 0.45f ? deficit * 0.75f : 0f);
        // For example, base 70 bpm, deficit 0.2, no heat, saturation 0.9 and pain 0.5 give 70 + 7
        // + 4.2 + 15.5 = 96.7. Stabilization then pulls it to 82 + 14.7 × 0.58 ≈ 90.5.
        var heartTarget = blackout.HeartBpm + 35f * deficit + 14f * _heat +
            42f * (1f - OxygenSaturation) + 31f * _pain;
        if (Fractures.Adrenaline > 0f)
            heartTarget = Math.Max(heartTarget, 155f + 17f * motion.Effort);
        // A deep blackout with a muffled heart replaces the whole target with base plus a small
        // deficit term, overriding adrenaline.
        if (blackout.BlackAlpha >= 0.98f && blackout.HeartMuffle >= 0.75f)
            heartTarget = blackout.HeartBpm + 9f * deficit;
        if (malaise > 0.1f && blackout.HeartMuffle < 0.9f && Fractures.Adrenaline <= 0f)
            heartTarget = Mathf.Lerp(heartTarget, 55f + 20f * (1f - malaise) + 26f * deficit, malaise);
        if (Fractures.Drowsy > 0f && deficit < 0.45f)
            heartTarget -= 7f * Fractures.Drowsy / 13.5f;
        if (Stabilization.Active && heartTarget > 82f)
            heartTarget = 82f + (heartTarget - 82f) * 0.58f;
        // The target is clamped to 55..185, then approached with factor 1 − e^(−4dt), which is
        // about 0.33 of the gap at the 0.1 s cap.
        var heart = Mathf.Lerp(_current.HeartRate, Math.Clamp(heartTarget, 55f, 185f), 1f - MathF.Exp(-dt * 4f));
        var leftStinger = Math.Clamp(0.2f * cold + (settings.Stingers ? 0.53f * Fractures.LeftStinger / 12f : 0f) + 0.08f * brain, 0f, 1f);
        var rightStinger = Math.Clamp(0.2f * cold + (settings.Stingers ? 0.53f * Fractures.RightStinger / 12f : 0f) + 0.08f * brain, 0f, 1f);
        var resp = 18f + ribs * (11f + 12f * motion.Effort) + 13f * deficit + 14f * _heat;
        if (Stabilization.Active) resp = Mathf.Lerp(resp, 16f + 7f * ribs, 0.55f);
        _current = new TraumaPresentation(deficit, brain, ribs, _pain, concussion, malaise, cold,
            Hazards.Shock / 5f, resp, heart, leftStinger, rightStinger);
    }

    private void UpdateWarmthAndEarPulse(float dt, TraumaMotion motion, ModPreferences settings,
        float deficit, float ribs, bool recoveringMotor, float malaise, bool conscious)
    {
        // Mild bleeding (0.07 to 0.5), a sprained leg, motor recovery or malaise count as
        // impaired. Only walking while impaired warms the body.
        var impaired = deficit > 0.07f && deficit <= 0.5f ||
            settings.Fractures && Fractures.Legs is > 0f and < 0.9f ||
            recoveringMotor || malaise > 0.07f;
        var walking = conscious && impaired && motion.Grounded &&
            !motion.Dragging && motion.WalkSpeed >= 0.55f && motion.WalkSpeed <= 3.8f;
        // 0.15384616 per second fills warmth in 6.5 s, and it cools at 0.1 per second, so cooling
        // from full takes 10 s.
        _warmth = settings.WarmUp ? Math.Clamp(_warmth + dt * (walking ? 0.15384616f : -0.1f), 0f, 1f) : 0f;
        var straining = conscious && (motion.Grounded && (motion.Effort > 0.67f ||
            motion.WalkInput && motion.WalkSpeed > (deficit > 0.22f || ribs > 0.45f ? 2.25f : 3.3f)) ||
            motion.ClimbSpeed > 0.35f || motion.Dragging && (ribs > 0f || deficit > 0.1f));
        if (!settings.EarPulse) { _earDuration = _earTime = _effortCharge = 0f; return; }
        _earTime = Math.Max(0f, _earTime - dt);
        // Straining builds charge up to 5 s. If the charge is at least 1.45 s when straining
        // stops, an ear pulse of 5 + 0.6 × charge seconds starts; a 3 s charge gives 6.8 s. A
        // smaller charge fades at 1.3 per second.
        if (straining) _effortCharge = Math.Min(5f, _effortCharge + dt);
        else if (_effortCharge >= 1.45f)
        {
            _earTime = _earDuration = 5f + 0.6f * _effortCharge; _effortCharge = 0f;
        }
        else _effortCharge = Math.Max(0f, _effortCharge - 1.3f * dt);
    }

    /// <summary>
    /// Time until uncontrolled bleeding reaches the circulatory-overload threshold.
    /// Stable structural trauma consumes the load budget before beginning the clock.
    /// </summary>
    internal static float ProjectBleedCollapse(float deficit, float rate, float stableInjury)
    {
        if (rate <= 0f)
            return float.PositiveInfinity;
        // Stable injury uses up part of the load budget, which is divided by 0.74 to turn it into
        // deficit units. With stableInjury 0.6, the ceiling is 0.54 instead of 0.7, so deficit 0.2
        // bleeding at 0.05 per second gives 6.8 s.
        var criticalBleed = Math.Min(CriticalBloodDeficit, (1f - stableInjury) / 0.74f);
        return Math.Max(0f, criticalBleed - deficit) / rate;
    }

    public void RequestCollapse(float duration, bool cumulative = false)
    {
        // Only a longer request replaces the pending one. A shorter or equal request leaves the
        // duration, the cumulative flag and the expiry unchanged.
        if (duration <= _collapse)
            return;
        _collapse = duration; _collapseCumulative = cumulative; _stabilizationDelay = 0f;
        // A short collapse (under 1.3 s) must be consumed within 1 s, and a longer one within 9 s.
        // After that Tick discards it.
        _collapseExpiry = duration < 1.3f ? 1f : 9f;
    }

    public float ConsumeCollapse(out bool cumulative)
    {
        // The flag is set before the HasCollapse check, so a caller still learns that a cumulative
        // collapse is pending while stabilization holds it back.
        cumulative = _collapseCumulative;
        if (!HasCollapse)
            return 0f;
        var value = _collapse; _collapse = 0f; _collapseCumulative = false;
        if (value > 0f && value < 1.3f)
        {
            SetCue(TraumaCue.Drop);
        }
        return value;
    }

    /// <summary>
    /// Applies a chosen test injury straight away. It goes through the same helpers as real events,
    /// but skips most of their thresholds and the injury gate.
    /// </summary>
    public void Preview(TraumaTest test, Vector3 head, ModPreferences p)
    {
        switch (test)
        {
            case TraumaTest.Shatter:
                Fractures.Shatter(p.FractureAdrenaline);
                ReportInjury?.Invoke("FRACTURE: feet/legs shattered by the BoneMenu preview.");
                MarkWound(InjuryZone.Legs, false);
                SetCue(TraumaCue.Crack);
                break;
            case TraumaTest.Blood:
                Blood.Preview(); MarkWound(InjuryZone.Pelvis, true); break;
            case TraumaTest.Ribs:
                CrackRibs(1f); break;
            case TraumaTest.Brain:
                Brain.Preview(); break;
            case TraumaTest.Collapse:
                RequestCollapse(10f); break;
            case TraumaTest.Blast:
                Blast(head, 5f, 0.9f, p); break;
            case TraumaTest.Diaphragm:
                if (p.DiaphragmSpasm)
                    WindKnockedOut(0.75f);
                break;
            case TraumaTest.InternalBleed:
                if (p.InternalBleeding)
                    WoundLungs(0.9f);
                break;
            case TraumaTest.BloodCrawl:
                Fractures.Shatter(false);
                Blood.Wound(0.6f);
                MarkWound(InjuryZone.Legs, true);
                ReportInjury?.Invoke("FRACTURE: feet/legs shattered by the blood-trail preview.");
                break;
        }
    }

    public void ClearTransient()
    {
        // Clears short-lived effects but keeps lasting injuries such as blood loss, fractures,
        // wounds and heat. Setting _treatedChord makes a held treatment input be released before
        // it counts again.
        _collapse = _collapseExpiry = _treatment = _pain = _gaspExpiry = 0f;
        _cue = TraumaCue.None;
        Ribs.ClearShock(); Brain.ClearSymptoms(); Brain.ResetExposure();
        Diaphragm.Clear(); Pulmonary.ClearTransient(); Posture.Clear();
        Stabilization.Reset();
        _warmth = _effortCharge = _earTime = _earDuration = _stabilizationDelay = _surgeAfter = 0f;
        _treatedChord = true;
        _collapseCumulative = false; _wasAsphyxiating = _sustainedGLatched = false;
        Hazards.ClearSignals();
        OxygenSaturation = 1f;
        SecondsUntilBleedCollapse = float.PositiveInfinity;
    }

    public void Heal(int? currentWakeSerial = null)
    {
        // Transient state is cleared first, and lasting injuries are healed after it. Adopting the
        // caller's wake serial stops the next Tick from treating a stale serial as a new wake.
        ClearTransient();
        if (currentWakeSerial is { } value)
            _wakeSerial = value;
        Blood.Heal(); Ribs.Heal(); Brain.Heal(); Fractures.Heal(); Hazards.Heal(); Malaise.Clear(); Pulmonary.Heal();
        Wounds = BloodyWounds = InjuryZone.None;
        _heat = _traumaImpulse = _microRest = _injuryGate = CumulativeTraumaLoad = 0f;
        _overloadLatched = false;
        _prior = _current = default;
    }

    public void HealBrain()
    {
        Brain.Heal();
        // Both snapshots are patched so that Interpolate does not keep blending in the old brain
        // value.
        _prior = _prior with { Brain = 0f };
        _current = _current with { Brain = 0f };
    }

    private void SetCue(TraumaCue value)
    {
        // Only one cue is pending until ConsumeCue. Drop and Crack always overwrite it, and
        // WetCough replaces a plain Cough, but any other cue yields to the one already pending.
        if (_cue == TraumaCue.None || (value is TraumaCue.Drop or TraumaCue.Crack) ||
            value == TraumaCue.WetCough && _cue == TraumaCue.Cough)
            _cue = value;
    }

    private static float Decay(float value, float dt) => Math.Max(0f, value - dt);
}
