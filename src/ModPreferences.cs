/*
 * Keeps the mod's settings as MelonLoader preference entries in one "ImpactBlackout" category and
 * mirrors them in a BoneMenu page tree. The public properties read each float entry through
 * Bounded, which replaces non-finite values with a default and clamps to a range. Normalize writes
 * those clamped values back, so the stored values match what callers read. BindMenu builds the
 * pages once per menu root and registers every slider and toggle in lists. SynchronizeMenu pushes
 * entry values back into those elements while a guard flag is set. Each menu edit updates its
 * entry, runs the caller's change callback, then saves; Save reports a failure only once until a
 * later save succeeds.
 */
using System;
using System.Collections.Generic;
using BoneLib.BoneMenu;
using MelonLoader;
using UnityEngine;

namespace ImpactBlackout
{
    internal sealed class ModPreferences
    {
        /// <summary>
        /// Limits for the two impact thresholds: the light threshold ranges from 6 to 80 G, and the
        /// severe one goes up to 150 G and never below 10 G. SevereMinimum raises the severe floor
        /// further.
        /// </summary>
        private const float MinAllowedG = 6f;
        private const float MaxLightG = 80f;
        private const float MinSevereG = 10f;
        private const float MaxSevereG = 150f;

        /// <summary>
        /// Receives one message when saving fails; see Save.
        /// </summary>
        private readonly Action<string> _warn;
        private readonly MelonPreferences_Entry<bool> _enabled;
        private readonly MelonPreferences_Entry<float> _minImpact;
        private readonly MelonPreferences_Entry<float> _severeImpact;
        private readonly MelonPreferences_Entry<float> _maxAlpha;
        private readonly MelonPreferences_Entry<float> _holdMultiplier;
        private readonly MelonPreferences_Entry<float> _recoveryDuration;
        private readonly MelonPreferences_Entry<bool> _blink;
        private readonly MelonPreferences_Entry<bool> _ringing;
        private readonly MelonPreferences_Entry<float> _ringVolume;
        private readonly MelonPreferences_Entry<bool> _muffle;
        private readonly MelonPreferences_Entry<float> _retriggerCooldown;
        private readonly MelonPreferences_Entry<bool> _breathEnabled;
        private readonly MelonPreferences_Entry<int> _breathInput;
        private readonly MelonPreferences_Entry<float> _breathDuration;
        private readonly MelonPreferences_Entry<bool> _heartbeatEnabled;
        private readonly MelonPreferences_Entry<float> _heartbeatVolume;
        private readonly MelonPreferences_Entry<bool> _randomFaint;
        private readonly MelonPreferences_Entry<float> _faintInterval;
        private readonly MelonPreferences_Entry<float> _faintHold;
        private readonly MelonPreferences_Entry<bool> _headRush;
        private readonly MelonPreferences_Entry<float> _headRushIntensity;
        private readonly MelonPreferences_Entry<bool> _exertion;
        private readonly MelonPreferences_Entry<float> _exertionSpeed;
        private readonly MelonPreferences_Entry<bool> _breathingAudio;
        private readonly MelonPreferences_Entry<float> _breathingVolume;
        private readonly MelonPreferences_Entry<bool> _heartbeatHaptics;
        private readonly MelonPreferences_Entry<bool> _panicThrob;
        private readonly MelonPreferences_Entry<bool> _traumaSustainedG;
        private readonly MelonPreferences_Entry<bool> _traumaMalaiseEnabled;
        private readonly MelonPreferences_Entry<bool> _traumaMicrosleeps;
        private readonly MelonPreferences_Entry<bool> _traumaFractures;
        private readonly MelonPreferences_Entry<float> _traumaFallSpeed;
        private readonly MelonPreferences_Entry<bool> _traumaFloorCrawl;
        private readonly MelonPreferences_Entry<bool> _avatarWounds;
        private readonly MelonPreferences_Entry<bool> _floorBlood;
        private readonly MelonPreferences_Entry<bool> _postureTrauma;
        private readonly MelonPreferences_Entry<bool> _internalBleeding;
        private readonly MelonPreferences_Entry<bool> _diaphragmSpasm;
        private readonly MelonPreferences_Entry<bool> _traumaFractureAdrenaline;
        private readonly MelonPreferences_Entry<bool> _traumaPainShock;
        private readonly MelonPreferences_Entry<bool> _traumaCrutches;
        private readonly MelonPreferences_Entry<bool> _traumaRibs;
        private readonly MelonPreferences_Entry<bool> _traumaBlood;
        private readonly MelonPreferences_Entry<bool> _traumaStingers;
        private readonly MelonPreferences_Entry<bool> _traumaBullet;
        private readonly MelonPreferences_Entry<float> _traumaSplintTime;
        private readonly MelonPreferences_Entry<bool> _traumaBrain;
        private readonly MelonPreferences_Entry<float> _traumaBrainDelay;
        private readonly MelonPreferences_Entry<bool> _traumaBlasts;
        private readonly MelonPreferences_Entry<bool> _traumaWater;
        private readonly MelonPreferences_Entry<bool> _traumaConcussion;
        private readonly MelonPreferences_Entry<float> _traumaBoneVolume;
        private readonly MelonPreferences_Entry<bool> _preEventWeakness;
        private readonly MelonPreferences_Entry<bool> _progressiveCollapse;
        private readonly MelonPreferences_Entry<bool> _motorRecovery;
        private readonly MelonPreferences_Entry<bool> _brainHandPower;
        private readonly MelonPreferences_Entry<bool> _selfStabilization;
        private readonly MelonPreferences_Entry<bool> _catchStep;
        private readonly MelonPreferences_Entry<bool> _warmUp;
        private readonly MelonPreferences_Entry<bool> _wakeAudio;
        private readonly MelonPreferences_Entry<bool> _earPulse;
        /// <summary>
        /// This entry and _breathInput store enum values as ints. Preset and BreathInput turn
        /// stored numbers out of range into valid members, and Normalize writes the result back.
        /// </summary>
        private readonly MelonPreferences_Entry<int> _realismPreset;
        private readonly MelonPreferences_Entry<float> _weaknessScale;
        private readonly MelonPreferences_Entry<float> _traumaBuildup;
        private readonly MelonPreferences_Entry<float> _motorSevere;
        private readonly MelonPreferences_Entry<float> _motorTotal;
        private readonly MelonPreferences_Entry<float> _postGroggyHold;
        /// <summary>
        /// _page is the top Impact Blackout page and _menuRoot is the Page.Root it was added to.
        /// BindMenu compares that root to decide whether it must rebuild.
        /// </summary>
        private Page _page;
        private Page _menuRoot;
        /// <summary>
        /// These two sliders are kept so SynchronizeMenu can move their lower limits, which depend
        /// on other settings.
        /// </summary>
        private FloatElement _severeSlider;
        private FloatElement _motorTotalSlider;
        /// <summary>
        /// Set after a failed save so repeated failures warn only once; a successful save clears
        /// it.
        /// </summary>
        private bool _reportedSaveError;
        /// <summary>
        /// True while SynchronizeMenu writes element values. Every menu callback returns at once
        /// while it is set, so a value pushed from code is not handled as a user change that would
        /// save and call back again.
        /// </summary>
        private bool _syncingMenu;
        /// <summary>
        /// Registries of the created menu elements, each paired with the entry or choice it shows.
        /// SynchronizeMenu walks them and UnbindMenu clears them.
        /// </summary>
        private readonly List<(RealismPreset, BoolElement)> _presetOptions = new();
        private readonly List<(MelonPreferences_Entry<float>, FloatElement)> _sliders = new();
        private readonly List<(MelonPreferences_Entry<bool>, BoolElement)> _toggles = new();
        private readonly List<(BreathInput, BoolElement)> _breathChoices = new();

        /// <summary>
        /// Registers each entry with its default under the category, then calls Reload so values
        /// saved out of range are clamped and written back before any caller reads them. No menu is
        /// bound yet, so the sync step inside Reload has nothing to update.
        /// </summary>
        public ModPreferences(Action<string> warn)
        {
            _warn = warn;
            var category = MelonPreferences.CreateCategory("ImpactBlackout");
            _realismPreset = category.CreateEntry("RealismPreset", 0);
            _weaknessScale = category.CreateEntry("WeaknessIntensity", 1f);
            _traumaBuildup = category.CreateEntry("TraumaBuildup", 1f);
            _selfStabilization = category.CreateEntry("PhysicalSelfStabilization", true);
            _catchStep = category.CreateEntry("StumbleRecoveryCatchStep", true);
            _warmUp = category.CreateEntry("CirculationWarmUp", true);
            _wakeAudio = category.CreateEntry("SensoryReentryWakeAudio", true);
            _earPulse = category.CreateEntry("PostEffortEarPulse", true);
            _enabled = category.CreateEntry("Enabled", true);
            _minImpact = category.CreateEntry("MinImpactThreshold", 28f);
            _severeImpact = category.CreateEntry("SevereImpactThreshold", 65f);
            _maxAlpha = category.CreateEntry("MaxBlackoutAlpha", 1f);
            _holdMultiplier = category.CreateEntry("HoldDurationMultiplier", 1f);
            _recoveryDuration = category.CreateEntry("GroggyRecoveryDuration", 6.5f);
            _blink = category.CreateEntry("EyelidBlink", true);
            _ringing = category.CreateEntry("TinnitusEnabled", true);
            _ringVolume = category.CreateEntry("TinnitusVolume", 0.35f);
            _muffle = category.CreateEntry("MuffleDuringBlackout", true);
            _retriggerCooldown = category.CreateEntry("ReTriggerCooldown", 1f);
            _breathEnabled = category.CreateEntry("HoldBreathEnabled", true);
            _breathInput = category.CreateEntry("HoldBreathInput", 0);
            _breathDuration = category.CreateEntry("BreathHoldDuration", 9f);
            _heartbeatEnabled = category.CreateEntry("HeartbeatEnabled", true);
            _heartbeatVolume = category.CreateEntry("HeartbeatVolume", 0.55f);
            _randomFaint = category.CreateEntry("RandomFaintingEnabled", true);
            _faintInterval = category.CreateEntry("AvgFaintIntervalMinutes", 4f);
            _faintHold = category.CreateEntry("FaintUnconsciousDuration", 3.5f);
            _headRush = category.CreateEntry("StandingHeadRushEnabled", true);
            _headRushIntensity = category.CreateEntry("HeadRushIntensity", 0.65f);
            _exertion = category.CreateEntry("ExertionFatigueEnabled", true);
            _exertionSpeed = category.CreateEntry("ExertionBuildupSpeed", 1f);
            _breathingAudio = category.CreateEntry("BreathingAndGaspAudioEnabled", true);
            _breathingVolume = category.CreateEntry("BreathingVolume", 0.45f);
            _heartbeatHaptics = category.CreateEntry("ControllerHapticHeartbeat", true);
            _panicThrob = category.CreateEntry("PanicPulseThrob", true);
            _traumaSustainedG = category.CreateEntry("SustainedGLOC", true);
            _traumaMalaiseEnabled = category.CreateEntry("PostBlackoutMalaise", true);
            _traumaMicrosleeps = category.CreateEntry("ExhaustionMicrosleeps", true);
            _traumaFractures = category.CreateEntry("BrokenBonesEnabled", true);
            _traumaFallSpeed = category.CreateEntry("MinLegBreakFallSpeed", 7.5f);
            _traumaFloorCrawl = category.CreateEntry("ForceFloorCrawl", true);
            _avatarWounds = category.CreateEntry("VisibleAvatarWounds", true);
            _floorBlood = category.CreateEntry("FloorBloodTrails", true);
            _postureTrauma = category.CreateEntry("KnockbackAndLimpPosture", true);
            _internalBleeding = category.CreateEntry("InternalPulmonaryBleeding", true);
            _diaphragmSpasm = category.CreateEntry("DiaphragmSpasm", true);
            _traumaFractureAdrenaline = category.CreateEntry("FractureAdrenaline", true);
            _traumaPainShock = category.CreateEntry("MultiFracturePainShock", true);
            _traumaCrutches = category.CreateEntry("PropCrutches", true);
            _traumaRibs = category.CreateEntry("CrackedRibs", true);
            _traumaBlood = category.CreateEntry("WholeLevelBloodLoss", true);
            _traumaStingers = category.CreateEntry("DeadArmNerveStingers", true);
            _traumaBullet = category.CreateEntry("BulletLimbFractures", false);
            _traumaSplintTime = category.CreateEntry("FieldSplintHoldTime", 3.5f);
            _traumaBrain = category.CreateEntry("HypoxicBrainDamage", true);
            _traumaBrainDelay = category.CreateEntry("HypoxiaTimeToBrainDamage", 6f);
            _traumaBlasts = category.CreateEntry("ExplosionShellshock", true);
            _traumaWater = category.CreateEntry("UnderwaterDrowning", true);
            _traumaConcussion = category.CreateEntry("HeadConcussionGhostVision", true);
            _traumaBoneVolume = category.CreateEntry("BoneCrackVolume", 0.45f);
            _preEventWeakness = category.CreateEntry("PreEventHandWeakness", true);
            _progressiveCollapse = category.CreateEntry("ProgressiveRagdollOnBlackout", true);
            _motorRecovery = category.CreateEntry("PostBlackoutMotorWeakness", true);
            _motorSevere = category.CreateEntry("MotorSeverePhaseSeconds", 65f);
            _motorTotal = category.CreateEntry("MotorTotalRecoverySeconds", 180f);
            _postGroggyHold = category.CreateEntry("PostGroggyRagdollHoldSeconds", 10f);
            _brainHandPower = category.CreateEntry("BrainDamageLimitsHandPower", true);
            Reload();
        }

        public bool Enabled => _enabled.Value;
        /// <summary>
        /// Example: a stored 200 reads as 80, and a stored NaN reads as the 28 default.
        /// </summary>
        public float MinImpactG => Bounded(_minImpact.Value, 28f, MinAllowedG, MaxLightG);
        /// <summary>
        /// The lower bound follows MinImpactG. With the light threshold at 70, a stored severe
        /// value of 65 reads as 71, so severe stays above light.
        /// </summary>
        public float SevereImpactG => Bounded(_severeImpact.Value, 65f, SevereMinimum, MaxSevereG);
        public float MaxBlackoutAlpha => Bounded(_maxAlpha.Value, 1f, 0f, 1f);
        public float HoldMultiplier => Bounded(_holdMultiplier.Value, 1f, 0.2f, 3f);
        public float RecoveryDuration => Bounded(_recoveryDuration.Value, 6.5f, 2f, 15f);
        public bool EyelidBlink => _blink.Value;
        public bool Ringing => _ringing.Value;
        public float RingVolume => Bounded(_ringVolume.Value, 0.35f, 0f, 1f);
        public bool Muffle => _muffle.Value;
        public float RetriggerCooldown => Bounded(_retriggerCooldown.Value, 1f, 0f, 15f);
        public bool BreathEnabled => _breathEnabled.Value;
        /// <summary>
        /// Only a raw 0, 1 or 2 is cast directly; any other stored number reads as
        /// LeftStickAndTrigger.
        /// </summary>
        public BreathInput BreathInput => _breathInput.Value >= 0 && _breathInput.Value <= 2 ? (BreathInput)_breathInput.Value : BreathInput.LeftStickAndTrigger;
        public float BreathHoldDuration => Bounded(_breathDuration.Value, 9f, 4f, 20f);
        public bool HeartbeatEnabled => _heartbeatEnabled.Value;
        public float HeartbeatVolume => Bounded(_heartbeatVolume.Value, 0.55f, 0f, 1f);
        public bool RandomFaintEnabled => _randomFaint.Value;
        public float FaintIntervalMinutes => Bounded(_faintInterval.Value, 4f, 1f, 15f);
        public float FaintHoldDuration => Bounded(_faintHold.Value, 3.5f, 1.5f, 10f);
        public bool HeadRushEnabled => _headRush.Value;
        public float HeadRushIntensity => Bounded(_headRushIntensity.Value, 0.65f, 0f, 1f);
        public bool ExertionEnabled => _exertion.Value;
        public float ExertionSpeed => Bounded(_exertionSpeed.Value, 1f, 0.2f, 2.5f);
        public bool BreathingAudioEnabled => _breathingAudio.Value;
        public float BreathingVolume => Bounded(_breathingVolume.Value, 0.45f, 0f, 1f);
        public bool HapticHeartbeat => _heartbeatHaptics.Value;
        public bool PanicPulseThrob => _panicThrob.Value;
        public bool SustainedG => _traumaSustainedG.Value;
        public bool MalaiseEnabled => _traumaMalaiseEnabled.Value;
        public bool Microsleeps => _traumaMicrosleeps.Value;
        public bool Fractures => _traumaFractures.Value;
        /// <summary>
        /// Example: a stored 30 reads as 24, and a stored 2 reads as 4.
        /// </summary>
        public float FallSpeed => Bounded(_traumaFallSpeed.Value, 7.5f, 4f, 24f);
        /// <summary>
        /// Scales linearly with FallSpeed, so the default 7.5 gives 4.5. Across the allowed 4 to 24
        /// range it gives 2.4 to 14.4.
        /// </summary>
        public float FallDropMeters => 4.5f * FallSpeed / 7.5f;
        public bool FloorCrawl => _traumaFloorCrawl.Value;
        public bool AvatarWounds => _avatarWounds.Value;
        public bool FloorBlood => _floorBlood.Value;
        public bool PostureTrauma => _postureTrauma.Value;
        public bool InternalBleeding => _internalBleeding.Value;
        public bool DiaphragmSpasm => _diaphragmSpasm.Value;
        public bool FractureAdrenaline => _traumaFractureAdrenaline.Value;
        public bool PainShock => _traumaPainShock.Value;
        public bool Crutches => _traumaCrutches.Value;
        public bool Ribs => _traumaRibs.Value;
        public bool Blood => _traumaBlood.Value;
        public bool Stingers => _traumaStingers.Value;
        public bool Bullet => _traumaBullet.Value;
        public float SplintTime => Bounded(_traumaSplintTime.Value, 3.5f, 1.5f, 10f);
        public bool Brain => _traumaBrain.Value;
        /// <summary>
        /// The lower bound equals the default, so any stored value under 6 reads as 6.
        /// </summary>
        public float BrainDelay => Bounded(_traumaBrainDelay.Value, 6f, 6f, 30f);
        public bool Blasts => _traumaBlasts.Value;
        public bool Water => _traumaWater.Value;
        public bool Concussion => _traumaConcussion.Value;
        public float BoneVolume => Bounded(_traumaBoneVolume.Value, 0.45f, 0f, 1f);
        public bool PreEventWeakness => _preEventWeakness.Value;
        public bool ProgressiveCollapse => _progressiveCollapse.Value;
        public bool MotorRecoveryEnabled => _motorRecovery.Value;
        /// <summary>
        /// The raw int is clamped rather than replaced by a fallback, so a stored 5 reads as the
        /// member for 2 and a stored -1 reads as the member for 0.
        /// </summary>
        public RealismPreset Preset => (RealismPreset)Math.Clamp(_realismPreset.Value, 0, 2);
        public float WeaknessScale => Bounded(_weaknessScale.Value, 1f, 0.65f, 1.45f);
        public float TraumaBuildup => Bounded(_traumaBuildup.Value, 1f, 0.6f, 1.6f);
        public bool SelfStabilization => _selfStabilization.Value;
        public bool CatchStep => _catchStep.Value;
        public bool WarmUp => _warmUp.Value;
        public bool WakeAudio => _wakeAudio.Value;
        public bool EarPulse => _earPulse.Value;
        /// <summary>
        /// Multiplies the lost strength by intensity, then limits the result to 0.35 through 1.
        /// Strength 0.7 with intensity 1.32 gives 1 - 0.3 × 1.32 = 0.604. Strength 0.4 with 1.45
        /// gives 0.13, which is raised to the 0.35 floor. Any strength above 1 comes out as 1.
        /// </summary>
        internal static float ScaleWeakness(float strength, float intensity) => Math.Clamp(1f - (1f - strength) * intensity, 0.35f, 1f);
        /// <summary>
        /// Stores the preset and the three values it drives, then clamps them and refreshes the
        /// menu. Saving is left to the caller, which AddPreset does through ApplyAndSave.
        /// </summary>
        internal void ApplyPreset(RealismPreset preset)
        {
            _realismPreset.Value = (int)preset;
            (float weakness, float fallSpeed, float buildup) = preset switch { RealismPreset.Realistic => (1.13f, 7f, 1.14f), RealismPreset.Brutal => (1.32f, 6.5f, 1.38f), _ => (1f, 7.5f, 1f) };
            _weaknessScale.Value = weakness; _traumaFallSpeed.Value = fallSpeed; _traumaBuildup.Value = buildup; Normalize(); SynchronizeMenu();
        }
        /// <summary>
        /// Range 30 to 120 seconds; MotorTotalSeconds keeps the total above this.
        /// </summary>
        public float MotorSevereSeconds => Bounded(_motorSevere.Value, 65f, 30f, 120f);
        /// <summary>
        /// Example: a severe phase of 65 s gives a minimum total of 66 s; at 30 s the 60 s floor
        /// wins; at 120 s the minimum is 121 s. The total recovery therefore always outlasts the
        /// severe phase.
        /// </summary>
        private float MotorTotalMinimum => Math.Max(60f, MotorSevereSeconds + 1f);
        public float MotorTotalSeconds => Bounded(_motorTotal.Value, 180f, MotorTotalMinimum, 360f);
        public float PostGroggyRagdollHoldSeconds => Bounded(_postGroggyHold.Value, 10f, 0f, 20f);
        public bool BrainLimitsHandPower => _brainHandPower.Value;
        /// <summary>
        /// Example: a light threshold of 28 G gives 29 G, 6 G gives the 10 G floor, and 80 G gives
        /// 81 G.
        /// </summary>
        private float SevereMinimum => Math.Max(MinSevereG, MinImpactG + 1f);

        /// <summary>
        /// Saves only when normalization changed a stored value, so reloading settings that are
        /// already in range does not rewrite the file.
        /// </summary>
        public void Reload()
        {
            bool changed = Normalize();
            SynchronizeMenu();
            if (changed) Save();
        }

        /// <summary>
        /// Builds the menu under the current Page.Root. Calling again with the same root and a live
        /// page does nothing, while a new root first removes the old page. The heal, testTrauma and
        /// healBrain buttons appear only when those callbacks are given; the other callbacks are
        /// used unchecked.
        /// </summary>
        public void BindMenu(Action onChanged, Action<float> testImpact, Action testHypoxia, Action testFaint, Action testHeadRush, Action heal = null, Action<TraumaTest> testTrauma = null, Action healBrain = null)
        {
            Page root = Page.Root;
            if (ReferenceEquals(_menuRoot, root) && _page != null)
                return;

            UnbindMenu();
            // With no root yet, the instance stays unbound and a later call can build the menu.
            if (root == null)
                return;

            _menuRoot = root;
            var page = root.CreatePage("Impact Blackout", Accent);
            _page = page;
            // The local functions below capture target, so each AddToggle or AddFloat lands on
            // whatever page target refers to at the moment of the call. Reassigning target moves
            // every later control to the new subpage.
            var target = page;
            var presets = page.CreatePage("Realism Preset", Accent);
            AddPreset(RealismPreset.Balanced);
            AddPreset(RealismPreset.Realistic);
            AddPreset(RealismPreset.Brutal);
            AddToggle("Mod Enabled", _enabled);
            if (heal != null) page.CreateFunction("Reset / Heal All Whole-Level Injuries", Accent, heal);
            if (testTrauma != null)
            {
                page.CreateFunction("Test Shatter Legs", Accent, () => testTrauma(TraumaTest.Shatter));
                page.CreateFunction("Test Severe Blood Loss", Accent, () => testTrauma(TraumaTest.Blood));
                page.CreateFunction("Test Cracked Ribs", Accent, () => testTrauma(TraumaTest.Ribs));
                page.CreateFunction("Test Brain Damage", Accent, () => testTrauma(TraumaTest.Brain));
                page.CreateFunction("Test Trauma Collapse", Accent, () => testTrauma(TraumaTest.Collapse));
                page.CreateFunction("Test Explosion Choke", Accent, () => testTrauma(TraumaTest.Blast));
                page.CreateFunction("Test Diaphragm Wind Knocked Out", Accent, () => testTrauma(TraumaTest.Diaphragm));
                page.CreateFunction("Test Internal Bleeding Cough", Accent, () => testTrauma(TraumaTest.InternalBleed));
                page.CreateFunction("Test Floor Blood Trail Crawl", Accent, () => testTrauma(TraumaTest.BloodCrawl));
            }
            target = page.CreatePage("Blackout, Fainting & Malaise", Accent);
            AddFloat("Min Impact G-Force", _minImpact, 2f, MinAllowedG, MaxLightG);
            // Created with the current SevereMinimum as its lower limit; SynchronizeMenu moves
            // that limit when the light threshold changes.
            _severeSlider = AddFloat("Severe Impact G-Force", _severeImpact, 5f, SevereMinimum, MaxSevereG);
            AddFloat("Max Blackout Alpha", _maxAlpha, 0.05f, 0f, 1f);
            AddFloat("Unconscious Hold Multiplier", _holdMultiplier, 0.1f, 0.2f, 3f);
            AddFloat("Groggy Recovery Duration", _recoveryDuration, 0.5f, 2f, 15f);
            AddToggle("Eyelid Blink Effect", _blink);
            AddFloat("Retrigger Cooldown", _retriggerCooldown, 0.25f, 0f, 15f);
            AddToggle("Hold Breath Enabled", _breathEnabled);
            // The three choices created next act as one group: SynchronizeMenu checks only the one
            // that matches BreathInput.
            var inputs = target.CreatePage("Hold Breath Input", Accent);
            AddInput("Left Stick + Left Trigger", BreathInput.LeftStickAndTrigger);
            AddInput("Both Triggers", BreathInput.BothTriggers);
            AddInput("Both Grips + Triggers", BreathInput.BothGripsAndTriggers);
            AddFloat("Breath Hold Time To Blackout", _breathDuration, 0.5f, 4f, 20f);
            // These test buttons go on the top page, not on target. They pass a fixed strength of
            // 0.4 or 1 to testImpact.
            page.CreateFunction("Test Light Impact", Accent, () => testImpact(0.4f));
            page.CreateFunction("Test Heavy Knockout", Accent, () => testImpact(1f));
            page.CreateFunction("Test Gradual Hypoxia", Accent, testHypoxia);
            AddToggle("Random Fainting Enabled", _randomFaint);
            AddFloat("Avg Faint Interval (Minutes)", _faintInterval, 0.5f, 1f, 15f);
            AddFloat("Faint Unconscious Duration", _faintHold, 0.5f, 1.5f, 10f);
            AddToggle("Standing Head Rush Enabled", _headRush);
            AddFloat("Head Rush Intensity", _headRushIntensity, 0.05f, 0f, 1f);
            AddToggle("Exertion Fatigue Enabled", _exertion);
            AddFloat("Exertion Buildup Speed", _exertionSpeed, 0.1f, 0.2f, 2.5f);
            page.CreateFunction("Test Random Faint", Accent, testFaint);
            page.CreateFunction("Test Head Rush", Accent, testHeadRush);
            AddToggle("Sustained G-LOC", _traumaSustainedG);
            AddToggle("Pre-Event Subtle Hand Weakness", _preEventWeakness);
            AddToggle("Progressive Ragdoll On Blackout", _progressiveCollapse);
            AddFloat("Post-Groggy Ragdoll Hold (Seconds)", _postGroggyHold, 0.5f, 0f, 20f);
            AddToggle("Post-Blackout Weak Hands & Legs", _motorRecovery);
            AddToggle("Physical Hand-On-Chest Self-Stabilization", _selfStabilization);
            AddToggle("Stumble Recovery Catch-Step", _catchStep);
            AddToggle("Circulation Warm-Up While Moving", _warmUp);
            AddFloat("Severe Weakness Phase (Seconds)", _motorSevere, 1f, 30f, 120f);
            // Gets MotorTotalMinimum as its lower limit; SynchronizeMenu raises or lowers it when
            // the severe phase slider moves.
            _motorTotalSlider = AddFloat("Total Motor Recovery Time (Seconds)", _motorTotal, 1f, MotorTotalMinimum, 360f);
            AddToggle("Post-Blackout 60s Echo & Clumsiness", _traumaMalaiseEnabled);
            AddToggle("Exhaustion Micro-Sleeps", _traumaMicrosleeps);
            target = page.CreatePage("Fractures, Ribs & Blood Loss", Accent);
            AddToggle("Broken Bones Enabled", _traumaFractures);
            AddFloat("Min Leg-Break Fall Speed", _traumaFallSpeed, 0.5f, 4f, 24f);
            AddFloat("Limb Weakness Intensity", _weaknessScale, 0.05f, 0.65f, 1.45f);
            AddFloat("Trauma Buildup", _traumaBuildup, 0.05f, 0.6f, 1.6f);
            AddToggle("Force Floor Crawl", _traumaFloorCrawl);
            AddToggle("Visible Avatar Blood & Bruise Wounds", _avatarWounds);
            AddToggle("Floor Blood Trails & Crawl Smears", _floorBlood);
            AddToggle("Knockback Flinches & Asymmetric Limp", _postureTrauma);
            AddToggle("Internal Bleeding & Wet Coughs", _internalBleeding);
            AddToggle("Solar Plexus Wind Knocked Out Spasm", _diaphragmSpasm);
            AddToggle("Leg Fracture Adrenaline Window", _traumaFractureAdrenaline);
            AddToggle("Multi-Fracture Pain Shock", _traumaPainShock);
            AddToggle("Prop Crutches", _traumaCrutches);
            AddToggle("Cracked Ribs (Whole-Level Heavy Breathing)", _traumaRibs);
            AddToggle("Whole-Level Blood Loss & Cold Hand Tremors", _traumaBlood);
            AddToggle("Dead-Arm Nerve Stingers", _traumaStingers);
            AddToggle("Bullet Limb Fractures", _traumaBullet);
            AddFloat("Field Splint Hold Time", _traumaSplintTime, 0.25f, 1.5f, 10f);
            target = page.CreatePage("Hazards & Brain Damage", Accent);
            AddToggle("Hypoxic Brain Damage (Whole-Level)", _traumaBrain);
            AddToggle("Brain Damage Limits Hand Power", _brainHandPower);
            // Placed on the hazards subpage through target, unlike the heal and trauma test
            // buttons, which sit on the top page.
            if (healBrain != null) target.CreateFunction("Heal Brain Damage", Accent, healBrain);
            AddFloat("Hypoxia Time To Brain Damage", _traumaBrainDelay, 0.5f, 6f, 30f);
            AddToggle("Explosion Shellshock & Debris Choking", _traumaBlasts);
            AddToggle("Underwater Drowning & Cold Shivering", _traumaWater);
            AddToggle("Head Concussion Ghost-Vision", _traumaConcussion);
            target = page.CreatePage("Audio & Haptics", Accent);
            AddToggle("Sensory Re-Entry Wake-Up Audio", _wakeAudio);
            AddToggle("Post-Effort Ear Pulse Throb", _earPulse);
            AddToggle("Ear Ringing (Tinnitus)", _ringing);
            AddFloat("Tinnitus Volume", _ringVolume, 0.05f, 0f, 1f);
            AddToggle("Audio Muffle During Blackout", _muffle);
            AddToggle("Heartbeat Enabled", _heartbeatEnabled);
            AddFloat("Heartbeat Volume", _heartbeatVolume, 0.05f, 0f, 1f);
            AddToggle("Breathing & Gasp Audio Enabled", _breathingAudio);
            AddFloat("Breathing & Cough Volume", _breathingVolume, 0.05f, 0f, 1f);
            AddToggle("Controller Haptics (Pulse, Cold Tremors, Stingers)", _heartbeatHaptics);
            AddToggle("Panic Pulse Throb", _panicThrob);
            AddFloat("Bone-Crack Volume", _traumaBoneVolume, 0.05f, 0f, 1f);

            void AddToggle(string name, MelonPreferences_Entry<bool> entry)
            {
                // A toggle stores its value and reports the change without calling Normalize,
                // since bool entries have no range to enforce.
                var element = target.CreateBool(name, Color.white, entry.Value, value =>
                {
                    if (_syncingMenu) return;
                    entry.Value = value;
                    ApplyAndSave(onChanged);
                });
                _toggles.Add((entry, element));
            }

            FloatElement AddFloat(string name, MelonPreferences_Entry<float> entry, float step, float min, float max)
            {
                var element = target.CreateFloat(name, Color.white, entry.Value, step, min, max, value =>
                {
                    if (_syncingMenu) return;
                    entry.Value = value;
                    // Normalize runs after every slider move because some limits depend on others.
                    // Raising the light threshold to 70 G clamps a severe value of 65 to 71.
                    // SynchronizeMenu then shows the new value and the moved lower limit.
                    Normalize();
                    SynchronizeMenu();
                    ApplyAndSave(onChanged);
                });
                _sliders.Add((entry, element));
                return element;
            }

            void AddInput(string name, BreathInput input)
            {
                // The callback ignores the new checkbox state: any click, including one that
                // unchecks, selects this input. SynchronizeMenu then sets every choice so that
                // only this one shows as checked.
                var element = inputs.CreateBool(name, Color.white, BreathInput == input, _ =>
                {
                    if (_syncingMenu) return;
                    _breathInput.Value = (int)input;
                    SynchronizeMenu();
                    ApplyAndSave(onChanged);
                });
                _breathChoices.Add((input, element));
            }

            void AddPreset(RealismPreset preset)
            {
                // As with the input choices, any click selects this preset. ApplyPreset also
                // rewrites three slider entries, and the sync inside it updates those sliders.
                var element = presets.CreateBool(preset.ToString(), Color.white, Preset == preset, _ =>
                {
                    if (_syncingMenu) return;
                    ApplyPreset(preset);
                    ApplyAndSave(onChanged);
                });
                _presetOptions.Add((preset, element));
            }
        }

        /// <summary>
        /// Clears every stored reference before removing the page, so SynchronizeMenu can no longer
        /// reach elements of a removed page. When nothing is bound, it leaves the menu untouched.
        /// </summary>
        public void UnbindMenu()
        {
            var page = _page;
            var menuRoot = _menuRoot;
            _page = null;
            _menuRoot = null;
            _severeSlider = null;
            _motorTotalSlider = null;
            _toggles.Clear();
            _sliders.Clear();
            _breathChoices.Clear();
            _presetOptions.Clear();
            // The page is removed from the root it was added to, which may differ from the current
            // Page.Root.
            if (page != null)
                menuRoot?.RemovePage(page);
        }

        /// <summary>
        /// Writes each clamped float and both enum ints back to their entries and reports whether
        /// any of them changed; bool entries are not touched. The write order does not matter,
        /// because each property bounds its raw entries itself, SevereImpactG through MinImpactG
        /// and MotorTotalSeconds through MotorSevereSeconds.
        /// </summary>
        private bool Normalize()
        {
            // Uses |= rather than ||, so every write still runs after an earlier one has reported
            // a change.
            var changed = WriteIfChanged(_minImpact, MinImpactG);
            changed |= WriteIfChanged(_severeImpact, SevereImpactG);
            changed |= WriteIfChanged(_maxAlpha, MaxBlackoutAlpha);
            changed |= WriteIfChanged(_holdMultiplier, HoldMultiplier);
            changed |= WriteIfChanged(_recoveryDuration, RecoveryDuration);
            changed |= WriteIfChanged(_ringVolume, RingVolume);
            changed |= WriteIfChanged(_retriggerCooldown, RetriggerCooldown);
            changed |= WriteIfChanged(_breathDuration, BreathHoldDuration);
            changed |= WriteIfChanged(_heartbeatVolume, HeartbeatVolume);
            changed |= WriteIfChanged(_faintInterval, FaintIntervalMinutes);
            changed |= WriteIfChanged(_faintHold, FaintHoldDuration);
            changed |= WriteIfChanged(_headRushIntensity, HeadRushIntensity);
            changed |= WriteIfChanged(_exertionSpeed, ExertionSpeed);
            changed |= WriteIfChanged(_breathingVolume, BreathingVolume);
            changed |= WriteIfChanged(_traumaFallSpeed, FallSpeed);
            changed |= WriteIfChanged(_traumaSplintTime, SplintTime);
            changed |= WriteIfChanged(_traumaBrainDelay, BrainDelay);
            changed |= WriteIfChanged(_traumaBoneVolume, BoneVolume);
            changed |= WriteIfChanged(_motorSevere, MotorSevereSeconds);
            changed |= WriteIfChanged(_motorTotal, MotorTotalSeconds);
            changed |= WriteIfChanged(_postGroggyHold, PostGroggyRagdollHoldSeconds);
            changed |= WriteIfChanged(_weaknessScale, WeaknessScale);
            changed |= WriteIfChanged(_traumaBuildup, TraumaBuildup);
            if (_realismPreset.Value != (int)Preset) { _realismPreset.Value = (int)Preset; changed = true; }
            if (_breathInput.Value != (int)BreathInput)
            {
                _breathInput.Value = (int)BreathInput;
                changed = true;
            }

            return changed;
        }

        /// <summary>
        /// Pushes entry values into the registered elements and moves the two dependent lower
        /// limits, writing only where they differ. The flag is reset in finally, so an exception
        /// here cannot leave every menu callback disabled.
        /// </summary>
        private void SynchronizeMenu()
        {
            _syncingMenu = true;
            try
            {
                // Both limits are set before the value loops below, so each slider already has its
                // current range when its value is written.
                if (_severeSlider != null && _severeSlider.MinValue != SevereMinimum)
                    _severeSlider.MinValue = SevereMinimum;
                if (_motorTotalSlider != null && _motorTotalSlider.MinValue != MotorTotalMinimum)
                    _motorTotalSlider.MinValue = MotorTotalMinimum;
                foreach (var (entry, element) in _sliders)
                    if (element.Value != entry.Value)
                        element.Value = entry.Value;
                foreach (var (entry, element) in _toggles)
                    if (element.Value != entry.Value)
                        element.Value = entry.Value;
                // Only the element whose input equals BreathInput is set true; the other two are
                // set false.
                foreach (var (input, element) in _breathChoices)
                {
                    var selected = input == BreathInput;
                    if (element.Value != selected)
                        element.Value = selected;
                }
                foreach (var (preset, element) in _presetOptions)
                {
                    var selected = preset == Preset;
                    if (element.Value != selected) element.Value = selected;
                }
            }
            finally
            {
                _syncingMenu = false;
            }
        }

        /// <summary>
        /// MelonPreferences.Save writes all categories. A failure is caught and turned into one
        /// warning until a save succeeds again, so repeated edits while saving keeps failing add no
        /// further warnings.
        /// </summary>
        private void Save()
        {
            try
            {
                MelonPreferences.Save();
                _reportedSaveError = false;
            }
            catch (Exception exception)
            {
                if (!_reportedSaveError)
                    _warn($"Impact Blackout preferences could not be saved. {exception.GetType().Name}: {exception.Message}");
                _reportedSaveError = true;
            }
        }

        /// <summary>
        /// Save sits in finally, so the changed entry is still written when onChanged throws; the
        /// exception itself still propagates to the menu callback.
        /// </summary>
        private void ApplyAndSave(Action onChanged)
        {
            try
            {
                onChanged();
            }
            finally
            {
                Save();
            }
        }

        /// <summary>
        /// Uses exact comparison, so any difference, even a tiny float one, counts as a change. The
        /// values passed in come from Bounded and are always finite.
        /// </summary>
        private static bool WriteIfChanged(MelonPreferences_Entry<float> entry, float value)
        {
            if (entry.Value == value)
                return false;
            entry.Value = value;
            return true;
        }

        /// <summary>
        /// NaN or infinite input is replaced by the fallback before clamping, since Math.Clamp
        /// returns NaN unchanged. Every call passes a min no greater than its max: the dependent
        /// floors peak at 81 and 121, below their maxima of 150 and 360.
        /// </summary>
        private static float Bounded(float value, float fallback, float min, float max) => Math.Clamp(float.IsFinite(value) ? value : fallback, min, max);

        /// <summary>
        /// Shared tint for pages and function buttons; toggles and sliders use white instead.
        /// </summary>
        private static readonly Color Accent = new(0.68f, 0.82f, 1f);
    }
}
