/*
 * Drives a blackout and injury simulation for the local player rig and presents it through a
 * camera overlay, audio layers and haptics. OnFixedUpdate reads rig sensors, passes impacts and
 * landings to the trauma engine, ticks it and motor recovery, and may start a collapse or a
 * blackout. OnUpdate rebinds the rig and camera on timers, ticks breathing and the blackout
 * controller, merges controller and trauma state into one BlackoutFrame, and sends that frame to
 * audio and the overlay. Nothing runs until TryEnterLevel accepts a scene, and unloads, avatar
 * switches or bind errors tear bindings down. Static Harmony patches reach the live instance
 * through _active.
 */
using BoneLib;
using BoneLib.BoneMenu;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Combat;
using Il2CppSLZ.VRMK;
using MelonLoader;
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.SceneManagement;
using Avatar = Il2CppSLZ.VRMK.Avatar;

[assembly: MelonInfo(typeof(ImpactBlackout.Main), "Impact Blackout", "1.0.0", "ImpactBlackout")]

namespace ImpactBlackout;

/// <summary>
/// One instance acts as the live mod; _active is set in OnInitializeMelon and cleared first in
/// OnDeinitializeMelon, so static patch methods return early once teardown begins.
/// </summary>
public sealed class Main : MelonMod
{
    /// <summary>
    /// None means no preview is queued, which is why HasPending tests it alongside the queued
    /// severity and trauma test.
    /// </summary>
    private enum Preview { None, Hypoxia, Faint, HeadRush }

    private readonly ImpactDetector _detector = new();
    private readonly BlackoutOverlay _overlay = new();
    private readonly BlackoutController _controller = new();
    private readonly PlayerPhysiology _physiology = new();
    private readonly PhysiologyEngine _trauma = new();
    private readonly WorldStainAssets _stainAssets = new();
    private readonly AvatarWoundVisuals _avatarWounds = new();
    private readonly FloorBloodTrails _floorBlood = new();
    private readonly MotorRecovery _motor = new();
    private readonly AvatarInjuryScope _injuryScope = new();
    private readonly TraumaSensors _sensors = new();
    private readonly RigBiomechanics _biomechanics = new();
    private readonly ProceduralAudioEngine _transients = new();
    /// <summary>
    /// Set after the first decal failure. Later failures are still retried every three seconds
    /// through _retryStainsAt, but they log nothing.
    /// </summary>
    private bool _reportedStainFailure;
    private double _retryStainsAt;
    private Action<string>? _warn;
    /// <summary>
    /// Real time of the last fixed step that ticked the trauma engine. OnUpdate measures the time
    /// since this point to interpolate trauma presentation between physics steps.
    /// </summary>
    private double _lastFixed;
    /// <summary>
    /// Last stabilization pulse serial seen by PresentAudio, so each new pulse adds pressure gain
    /// exactly once.
    /// </summary>
    private int _lastStabilizationPulse;
    private static Main? _active;
    /// <summary>
    /// Effort from the most recent fixed-step motion sample; ReadProjectile reuses it because blunt
    /// hits arrive outside the fixed step.
    /// </summary>
    private float _lastEffort;
    /// <summary>
    /// Latest breath state from OnUpdate, read by the next fixed step's trauma tick. Resets restore
    /// this default: not holding, oxygen 1.
    /// </summary>
    private BreathFrame _breathFrame = new(false, 1f);
    /// <summary>
    /// The first two hold the controller and trauma gasp serials last seen, so a change marks a new
    /// gasp; _gaspSerial counts the gasps handed to breathing audio.
    /// </summary>
    private int _lastControllerGasp, _lastTraumaGasp, _gaspSerial;
    private float _gaspStrength;
    private ModPreferences? _preferences;
    private TinnitusAudio? _audio;
    private HeartbeatAudio? _heartbeat;
    private BreathController? _breath;
    private BreathingAudio? _breathingAudio;
    private RigManager? _rig;
    private Avatar? _avatar;
    /// <summary>
    /// Instance ID of an avatar confirmed by a switch hook, or 0 for none; RegisterAvatar reads it
    /// and clears it on the next rig poll.
    /// </summary>
    private int _confirmedAvatarInstance;
    private PhysicsRig? _physicsRig;
    /// <summary>
    /// Rig and physics rig from the last level that was ready. IsRetired refuses to bind to them
    /// again, and ProbeCamera ignores cameras parented under the retired rig.
    /// </summary>
    private RigManager? _retiredRig;
    private PhysicsRig? _retiredPhysics;
    /// <summary>
    /// Scene handles: the scene the retired rig belonged to, and the scene accepted by
    /// TryEnterLevel, which OnUpdate compares against the active scene each frame.
    /// </summary>
    private int _retiredScene, _playableScene;
    /// <summary>
    /// Set by BoneLib's level-loaded event. Without it TryEnterLevel waits for
    /// _transitionFallbackAt and also requires a new scene and a headset camera.
    /// </summary>
    private bool _levelSignal;
    /// <summary>
    /// Pushed five seconds ahead at init, on unload and on level entry. Before this time, entry
    /// without a level signal is refused, and on Android a camera named Main Camera may bind but
    /// not present.
    /// </summary>
    private double _transitionFallbackAt;
    private double _nextLevelProbe;
    private Camera? _eye;
    /// <summary>
    /// Whether the bound eye may show effects; collapse motors, pending starts and all presentation
    /// are gated on it.
    /// </summary>
    private bool _eyeCanPresent;
    private bool _levelReady;
    private bool _focused;
    private bool _detectorBound;
    private bool _loggedBindError;
    private bool _loggedMenuError;
    /// <summary>
    /// Set by the reference discovery callbacks and consumed by UpdateLevel, which then schedules
    /// an immediate rig check and camera probe.
    /// </summary>
    private volatile bool _referencesChanged;
    /// <summary>
    /// Kept so OnDeinitializeMelon can remove the same handler from the same event.
    /// </summary>
    private EventInfo? _referencesEvent;
    private Delegate? _referencesHandler;
    /// <summary>
    /// Queued impact severity; null when the pending request is a preview or a trauma test.
    /// </summary>
    private float? _pendingSeverity;
    /// <summary>
    /// True for requests from the menu. An automatic trigger cannot replace such a request, and
    /// DelayForAvatar keeps it through an avatar switch.
    /// </summary>
    private bool _pendingTest;
    private Preview _pendingPreview;
    private TraumaTest? _pendingTrauma;
    /// <summary>
    /// Real time after which UpdateLevel discards the pending request with a warning; each request
    /// sets it twelve seconds ahead.
    /// </summary>
    private double _pendingUntil;
    /// <summary>
    /// While real time is before this point, UpdateLevel and TryPresentPending do nothing, which
    /// lets a switched avatar settle before rebinding.
    /// </summary>
    private double _settleUntil;
    private double _nextCameraProbe;
    private double _nextRigCheck;
    /// <summary>
    /// Seconds: camera probe every 0.35, rig and level probe every 0.3, avatar settle 0.15.
    /// </summary>
    private const double CameraProbeInterval = .35, RigCheckInterval = .3, AvatarSettleTime = .15;
    private bool HasPending => _pendingSeverity.HasValue || _pendingPreview != Preview.None || _pendingTrauma.HasValue;
    /// <summary>
    /// Components that need a logger are built first, then _active is set so that the Harmony
    /// patches installed next can reach this instance, then BoneLib and preference events are
    /// subscribed and the menu is bound.
    /// </summary>
    public override void OnInitializeMelon()
    {
        _warn = message => LoggerInstance.Warning(message);
        _preferences = new ModPreferences(message => LoggerInstance.Warning(message));
        _audio = new TinnitusAudio(message => LoggerInstance.Warning(message));
        _heartbeat = new HeartbeatAudio(message => LoggerInstance.Warning(message));
        _breath = new BreathController(message => LoggerInstance.Warning(message));
        _breathingAudio = new BreathingAudio(message => LoggerInstance.Warning(message));
                _trauma.ReportInjury = message => LoggerInstance.Msg("[ImpactBlackout] " + message);
        _stainAssets.LogUnavailable = message => LoggerInstance.Warning(message);
        // Until this time TryEnterLevel refuses to enter a level without the level-loaded signal.
        _transitionFallbackAt = Time.realtimeSinceStartupAsDouble + 5d;
        _active = this;
        _detector.InstallHooks(HarmonyInstance, message => LoggerInstance.Warning(message));
        _detector.Warp += ResetMotion;
        _detector.NearbyBlast += OnBlast;
        _detector.VerifiedBlastTrauma += OnVerifiedBlastTrauma;
        // The gate passed to biomechanics is true only inside a ready level with the mod enabled
        // and the current rig bound.
        _biomechanics.Install(HarmonyInstance, () => _levelReady && _preferences.Enabled && IsCurrentRig(), message => LoggerInstance.Msg("[ImpactBlackout] " + message));
        InstallTraumaHooks();
        InstallAvatarHook();
        InstallPlayerReferencesHook();
        Hooking.OnLevelLoading += OnLevelLoading;
        Hooking.OnLevelLoaded += OnLevelLoaded;
        Hooking.OnLevelUnloaded += OnLevelUnloaded;
                Hooking.OnPlayerResurrected += OnLocalResurrected;
        Hooking.OnSwitchAvatarPostfix += OnBoneLibAvatarSwitched;
        MelonPreferences.OnPreferencesLoaded.Subscribe(OnPreferencesReloaded);
        // First menu bind; it is attempted again on every rig check and every level load, so a
        // failure here is not final.
        BindMenu();
    }

    /// <summary>
    /// Physics-rate pipeline: compute the collapse motor, sample sensors, read impact evidence,
    /// feed impacts and landings to trauma, tick trauma and motor, then maybe start a collapse or
    /// blackout and configure biomechanics. Any exception drops all bindings.
    /// </summary>
    public override void OnFixedUpdate()
    {
        // The rig must already be bound by UpdateLevel; an unbound detector skips the whole step.
        if (!_levelReady || !_focused || !_preferences.Enabled || !_detectorBound) return;
        try
        {
            // Losing focus mid-step drops samples and bindings so the next rig check rebinds from
            // scratch; _focused itself is left for UpdateLevel to clear.
            if (!Application.isFocused) { _detector.ResetSamples(); _sensors.Bind(null); _biomechanics.Release(); _detectorBound = false; return; }
            double now = Time.realtimeSinceStartupAsDouble; float dt = Time.fixedDeltaTime;
            if (!IsCurrentRig()) { ResetRigBinding(); return; }
            // The collapse motor is read before sampling so a limp body, whether the controller or
            // biomechanics made it limp, suppresses landing contact and limp-only sampling.
            CollapseMotor collapseMotorNow = GetCollapseMotor(now);
            bool limp = collapseMotorNow.Limp || _biomechanics.IsLimp;
            // Landing contact counts only while not limp.
            TraumaMotion motion = _sensors.Fixed(dt, _physicsRig, _eye, _preferences, _trauma.Hazards,
                _trauma.Fractures.Crawl, limp, !limp && _detector.HasLandingContact());
            _lastEffort = motion.Effort;
            // One flag both lets the detector use its cold fallback and gates the collapse or
            // blackout start below: not limp, nothing pending, no breath preview, and the
            // controller free to start.
            bool allowColdFallback = !limp && !HasPending && !_breath!.IsPreview && _controller.CanStart(now);
            // start is true when the sample calls for a blackout, with its severity in
            // sampledSeverity; it is acted on only further down.
            bool start = _detector.TrySample(dt, _preferences.MinImpactG, _preferences.SevereImpactG,
                allowColdFallback, out float sampledSeverity, !limp);
            ImpactEvidence evidence = _detector.LastEvidence;
            // Evidence reaches trauma only when it names a zone or carries a major chest, frontal
            // or catastrophic head value.
            if (evidence.Zones != InjuryZone.None || evidence.MajorChest > 0f || evidence.MajorFrontal > 0f || evidence.CatastrophicHead > 0f)
                _trauma.Impact(evidence, _preferences, motion.Effort);
            if (!limp && !_detector.DiscontinuousThisStep && motion.Landing.Landed)
            {
                InjuryZone z = evidence.Zones;
                // Side of the injured leg: left gives -1, right gives 1, neither gives 0. When
                // both leg zones are set, left wins because it is checked first.
                float leg = (z & InjuryZone.LeftLeg) != 0 ? -1f : (z & InjuryZone.RightLeg) != 0 ? 1f : 0f;
                _trauma.Land(motion.Landing, _preferences, leg);
            }
            // Crawl pulling from biomechanics replaces the sensors' Dragging value before the
            // trauma tick.
            motion = motion with { Dragging = _biomechanics.CrawlPulling };
            // The trauma tick uses the breath frame from the last OnUpdate, the controller's
            // state, and a flag that is true once motor leg strength drops below 0.96.
            _trauma.Tick(dt, _breathFrame, motion, _controller.Frame, _controller.WakeSerial,
                _preferences, _controller.SecondsUntilFaint, _motor.Frame.Legs < .96f, _controller.TraumaApneaAt(now));
            // Stored after the trauma tick so the OnUpdate interpolation factor measures time
            // since this step.
            _lastFixed = now;
            _motor.Tick(dt, _controller.MotorWakeSerial, _controller.SecondsUntilFaint,
                _trauma.SecondsUntilBleedCollapse, _preferences);
            // A trauma collapse takes precedence over a sampled blackout, and neither starts while
            // trauma's asphyxia ramp runs. ConsumeCollapse is called only while the eye can
            // present, so a collapse is never consumed without being shown.
            if (allowColdFallback && !_trauma.RampAsphyxia)
            {
                bool catastrophic = false;
                float trauma = _eyeCanPresent ? _trauma.ConsumeCollapse(out catastrophic) : 0f;
                // A catastrophic collapse starts as cumulative; with no trauma collapse queued, a
                // sampled impact queues a normal blackout.
                if (trauma > 0f) _controller.StartTrauma(now, trauma, _preferences, allowMotorCollapse: true, forcePhysical: false, cumulative: catastrophic);
                else if (start && !_trauma.HasCollapse) TriggerBlackout(sampledSeverity, test: false);
            }
            // The collapse motor is recomputed here because the ticks above may have changed the
            // controller's state.
            _biomechanics.Configure(_trauma, _preferences, motion, now, _motor.Frame, GetCollapseMotor(now), dt);
        }
        catch (Exception ex)
        {
            // Drops every physics binding and postpones the next rebind attempt by one rig-check
            // interval, so a failing rig is not hammered each step.
            ReportBindError(ex);
            _detector.Unbind();
            _sensors.Bind(null);
            _biomechanics.Release();
            _detectorBound = false;
            _nextRigCheck = Time.realtimeSinceStartupAsDouble + RigCheckInterval;
        }
    }

    /// <summary>
    /// Frame-rate entry point: enters a level when possible, then runs UpdateLevel. Any failure
    /// cancels effects and releases the camera, and a new probe follows after one interval.
    /// </summary>
    public override void OnUpdate()
    {
        double now = Time.realtimeSinceStartupAsDouble;
        try
        {
            // Leaving the playable scene retires the level even without an unload notification.
            if (_levelReady && SceneManager.GetActiveScene().handle != _playableScene)
                OnLevelUnloaded();
            // Until a level is accepted nothing else runs this frame.
            if (!_levelReady && !TryEnterLevel(now)) return;
            UpdateLevel(now);
        }
        catch (Exception ex)
        {
            ReportBindError(ex);
            // Effects are cancelled before the camera is released so the overlay and audio are
            // hidden while still bound.
            CancelEffect();
            ReleaseCamera();
            _nextCameraProbe = now + CameraProbeInterval;
        }
    }

    /// <summary>
    /// Order matters: focus, settle delay, pending expiry, eye validity, rig check, camera probe,
    /// pending start and world trauma come before any presentation, so each frame presents with
    /// fresh bindings.
    /// </summary>
    private void UpdateLevel(double now)
    {
        // Focus loss cancels effects once, on the transition, and then idles each frame until
        // focus returns.
        if (!Application.isFocused)
        {
            if (_focused)
                CancelEffect();
            _focused = false;
            return;
        }
        // Regaining focus or learning of new player references triggers one fresh binding pass.
        if (!_focused || _referencesChanged)
        {
            _focused = true;
            _referencesChanged = false;
            _nextRigCheck = _nextCameraProbe = now;
        }
        // During the avatar settle window nothing is probed or presented.
        if (now < _settleUntil) return;
        // A pending request that could not start within its twelve seconds is dropped with a
        // warning.
        if (HasPending && now >= _pendingUntil)
        {
            LoggerInstance.Warning("The queued blackout or injury preview expired before it could play.");
            ClearPending();
        }
        // A bound eye that became unusable, or an overlay that lost its binding, is released at
        // once and a probe is scheduled for this frame.
        if (_eye is not null && (!IsUsableEye(_eye) || !_overlay.IsBound))
        {
            // Remove the previous eye's presentation before waiting for a replacement.
            CancelEffect();
            ReleaseCamera();
            _nextCameraProbe = now;
        }
        // Rig checks retry menu binding and rig binding every 0.3 seconds. A rig bind failure
        // unbinds physics but leaves the camera in place.
        if (now >= _nextRigCheck)
        {
            _nextRigCheck = now + RigCheckInterval;
            BindMenu();
            try { RefreshRig(); }
            catch (Exception ex)
            {
                ReportBindError(ex);
                _detector.Unbind();
                _sensors.Bind(null);
                _biomechanics.Release();
                _detectorBound = false;
            }
            // Audio components are rebound to the current eye after each rig check, since
            // RefreshRig may have changed the rig that tinnitus audio uses.
            if (UnityLifetime.IsAlive(_eye)) { _audio!.RefreshBinding(_eye, _rig); _heartbeat!.RefreshBinding(_eye); _breathingAudio!.RefreshBinding(_eye); _transients.RefreshBinding(_eye, _warn); }
        }
        if (now >= _nextCameraProbe) ProbeCamera(now);
        StartPending(now);
        // Wounds and floor blood need the current rig but not a presenting eye.
        if (_preferences.Enabled && IsCurrentRig()) UpdateWorldTrauma(now);
        if (!_eyeCanPresent || !_preferences.Enabled || !UnityLifetime.IsAlive(_eye)) return;
        // While game time is frozen only the transient audio is paused, using the controller's
        // pause point; breathing, the controller and the overlay are not ticked.
        bool live = Time.timeScale > 0f;
        if (!live)
        {
            _transients.Pause(_controller.PauseAt(now));
            return;
        }
        // The interpolation factor is the time since the last fixed step divided by the step
        // length, clamped to 0..1; 0.01 s after a 0.02 s step gives 0.5. The 0.001 floor keeps a
        // zero step from dividing by zero.
        TraumaPresentation traumaFrame = _trauma.Interpolate(Mathf.Clamp01((float)(now - _lastFixed) / Mathf.Max(.001f, Time.fixedDeltaTime)));
        // Physiology is skipped while biomechanics is limp. Rib damage scales the last argument,
        // so ribs at 0.5 pass 1.5.
        PhysiologySample physiology = _biomechanics.IsLimp ? default : _physiology.Sample(now, _eye, _physicsRig, _preferences, _warn, 1f + traumaFrame.Ribs);
        // Displayed fatigue adds 0.4 of blood loss and 0.25 of brain injury, clamped to 1; fatigue
        // 0.3, blood 0.5 and brain 0.4 give 0.6.
        PhysiologySample displayedPhysiology = physiology with { Fatigue = Mathf.Clamp01(physiology.Fatigue + (traumaFrame.Blood * .4f) + (traumaFrame.Brain * .25f)) };
        _sensors.SampleInput(_eye);
        // Treatment input counts only while trauma needs it and no breath preview runs.
        bool traumaTreatment = _sensors.TreatmentPressed && !_breath!.IsPreview && _trauma.NeedsTreatment;
        // Breath holding is allowed only when no splint is awaited and the controller permits a
        // hold; the rib reserve limits it.
        _breathFrame = _breath.Tick(live ? Time.unscaledDeltaTime : 0, _preferences,
            !_biomechanics.AwaitingSplint && _controller.CanHoldBreath(now), _trauma.RibReserve(_preferences), traumaTreatment);
        // The controller sees a hold when the player holds breath or trauma ramps asphyxia, and
        // sees the lower of breath oxygen and trauma saturation.
        var held = new BreathFrame(_breathFrame.Holding || _trauma.RampAsphyxia, Mathf.Min(_breathFrame.Oxygen, _trauma.OxygenSaturation));
        // Drain is 1, or 2 once blood loss reaches 0.25, plus half the brain injury; blood 0.3 and
        // brain 0.4 give 2.2.
        float drain = traumaFrame.Blood >= .25f ? 2f : 1f;
        drain += .5f * traumaFrame.Brain;
        // The controller may advance only while nothing is pending and no breath preview runs.
        _controller.Tick(now, _preferences, held, displayedPhysiology,
            live && !HasPending && !_breath.IsPreview, drain, _trauma.Stabilization.Active);
        BlackoutFrame frame = ComposeFrame(now, traumaFrame);
        // Wake transients run while the controller stage is Clear or Groggy after a motor wake.
        WakeAudioFrame wake = _transients.TickWake(now, _controller.MotorWakeSerial, _controller.WakeAge, _preferences.WakeAudio,
            _controller.Stage is BlackoutStage.Clear or BlackoutStage.Groggy);
        if (wake.Active)
        {
            // During a wake, game clarity is the lower of wake clarity and the shellshock bound,
            // the wake heart rate rules for 7 seconds, and muffle fades from 0.95 to 0 over 5
            // seconds; at age 2.5 it is at least 0.475.
            frame = frame with
            {
                GameClarity = Mathf.Min(wake.Clarity, 1f - (traumaFrame.Shellshock * .97f)),
                HeartGain = wake.WaitingForGasp ? wake.HeartGain : Mathf.Max(frame.HeartGain, wake.HeartGain),
                HeartBpm = wake.Age < 7f ? wake.HeartRate : frame.HeartBpm,
                HeartMuffle = Mathf.Max(frame.HeartMuffle, .95f * (1f - Mathf.Clamp01(wake.Age / 5f))),
                // A closed airway means holding, not breathing. Keep the body's
                // ventilator effort under control; only a decisive gasp exposes it.
                BreathingGain = wake.WaitingForGasp ? 0f : frame.BreathingGain,
            };
        }
        // PresentAudio returns the heartbeat envelope that drives the throb below.
        float beatEnvelope = PresentAudio(now, frame, traumaFrame, wake);
        // With the screen not fully black, each beat darkens the tunnel by 0.16 times the pulse
        // and narrows it. At full pulse a 1.65 radius eases 65% toward 1.37, giving 1.468, then
        // shrinks 4.5% to about 1.40.
        if (_preferences.PanicPulseThrob && frame.BlackAlpha < 1f && frame.PulseThrob > 0f && beatEnvelope > 0f)
        {
            float pulse = beatEnvelope * frame.PulseThrob;
            frame = frame with
            {
                TunnelAlpha = Mathf.Clamp01(frame.TunnelAlpha + .16f * pulse),
                TunnelRadius = Mathf.Lerp(frame.TunnelRadius, Mathf.Min(frame.TunnelRadius, 1.37f), .65f * pulse)
                    * (1f - .045f * pulse),
            };
        }
        // The overlay receives the final frame and the raw trauma presentation.
        _overlay.Present(_eye, now, frame, traumaFrame);
    }

    /// <summary>
    /// _active is cleared first so patches stop reaching this instance. Then events are removed,
    /// the level is torn down, components are disposed and hooks are removed.
    /// </summary>
    public override void OnDeinitializeMelon()
    {
        _active = null;
        Hooking.OnLevelLoading -= OnLevelLoading;
        Hooking.OnLevelLoaded -= OnLevelLoaded;
        Hooking.OnLevelUnloaded -= OnLevelUnloaded;
                Hooking.OnPlayerResurrected -= OnLocalResurrected;
        Hooking.OnSwitchAvatarPostfix -= OnBoneLibAvatarSwitched;
        MelonPreferences.OnPreferencesLoaded.Unsubscribe(OnPreferencesReloaded);
        // Unloading the level unbinds rig, camera and audio before their components are disposed.
        OnLevelUnloaded();
        _overlay.Dispose(); _audio!.Dispose(); _heartbeat!.Dispose(); _breathingAudio!.Dispose();
        _transients.Dispose(); _stainAssets.Dispose();
        _biomechanics.Detach();
        _detector.Warp -= ResetMotion; _detector.NearbyBlast -= OnBlast; _detector.VerifiedBlastTrauma -= OnVerifiedBlastTrauma;
        _detector.RemoveHooks(HarmonyInstance);
        _preferences!.UnbindMenu();
        // Removes only a handler that InstallPlayerReferencesHook actually attached; a Harmony
        // postfix fallback is not undone here.
        if (_referencesHandler is not null) _referencesEvent?.RemoveEventHandler(null, _referencesHandler);
    }

    private void OnLevelLoading(LevelInfo level)
    {
        // Do not trust the previous rig while a new scene is already loading.
        OnLevelUnloaded();
    }
    /// <summary>
    /// Only a resurrection of the bound local rig counts, and it is treated like an avatar switch:
    /// settle, then rebind.
    /// </summary>
    private void OnLocalResurrected(RigManager rig)
    {
        if (_levelReady && UnityLifetime.SameLiving(rig, _rig)) DelayForAvatar();
    }
    /// <summary>
    /// Marks the level ready to enter and makes the next entry probe immediate.
    /// </summary>
    private void OnLevelLoaded(LevelInfo level)
    {
        _levelSignal = true;
        _nextLevelProbe = 0d; BindMenu();
    }
    /// <summary>
    /// Retired bindings are recorded only when a level was ready, so repeated calls, such as
    /// loading followed by unloaded, keep the real previous rig instead of nulls.
    /// </summary>
    private void OnLevelUnloaded()
    {
        if (_levelReady) { _retiredRig = _rig; _retiredPhysics = _physicsRig; _retiredScene = _playableScene; }
        _transitionFallbackAt = Time.realtimeSinceStartupAsDouble + 5d;
        _levelSignal = false; _levelReady = false; _focused = false; _referencesChanged = false;
        // Pending requests, rig bindings, injuries and the injury scope all reset, so nothing
        // carries over into the next scene.
        ClearPending(); ResetRigBinding(); ResetInjuryState(); _injuryScope.Reset();
        _confirmedAvatarInstance = 0;
        _rig = null; _avatar = null; _physicsRig = null;
    }
    /// <summary>
    /// Probed at most every 0.3 seconds while focused. Without a level signal it waits for the
    /// five-second fallback. On success it records the scene and sets every timer to now, so the
    /// first UpdateLevel binds immediately.
    /// </summary>
    private bool TryEnterLevel(double now)
    {
        if (now < _nextLevelProbe || !Application.isFocused || (!_levelSignal && now < _transitionFallbackAt)) return false;
        _nextLevelProbe = now + RigCheckInterval;
        RigManager? rig = Player.RigManager;
        PhysicsRig? physics = UnityLifetime.IsAlive(rig) ? rig.physicsRig : null;
        Scene scene = SceneManager.GetActiveScene();
        // Needs a live physics rig in a loaded scene that is not the retired binding. Without the
        // level signal it also needs a scene other than the retired one and a primary headset
        // camera.
        if (!UnityLifetime.IsAlive(physics) || !scene.isLoaded || IsRetired(rig, physics, scene.handle)
            || !_levelSignal && (scene.handle == _retiredScene || !IsPrimaryHeadsetCamera(FindEye().Camera)))
            return false;
        _playableScene = scene.handle; _levelReady = true; _focused = Application.isFocused; _loggedBindError = false;
        _transitionFallbackAt = now + 5d; _settleUntil = _nextCameraProbe = _nextRigCheck = now;
        return true;
    }
    private bool IsRetired(RigManager? rig, PhysicsRig? physics, int scene)
        => UnityLifetime.IsRetiredBinding(rig, physics, scene, _retiredRig, _retiredPhysics, _retiredScene);

    /// <summary>
    /// True only when bound, still in the playable scene, still holding the same living rig and
    /// physics rig BoneLib reports, and not the retired binding.
    /// </summary>
    private bool IsCurrentRig() => _detectorBound && SceneManager.GetActiveScene().handle == _playableScene
        && UnityLifetime.SameLiving(_rig, Player.RigManager) && UnityLifetime.IsAlive(_rig) && UnityLifetime.SameLiving(_rig.physicsRig, _physicsRig) && !IsRetired(_rig, _physicsRig, _playableScene);

    /// <summary>
    /// Hands the menu callbacks to the preferences. On failure it unbinds, ignores only native
    /// errors from that cleanup, and warns once for the mod's lifetime.
    /// </summary>
    private void BindMenu()
    {
        try
        {
            _preferences!.BindMenu(
            OnPreferencesChanged, TestImpact, TestHypoxia, TestFaint, TestHeadRush, HealAll, PreviewTrauma,
            _trauma.HealBrain);
        }
        catch (Exception ex)
        {
            // A cleanup error that is not native is not caught here and leaves BindMenu.
            try { _preferences!.UnbindMenu(); }
            catch (Exception cleanupError) when (UnityLifetime.IsNativeError(cleanupError)) { }
            // Keep retrying cheaply, but report only the first failure so
            // logs do not contain an endless warning cycle.
            if (_loggedMenuError) return;
            _loggedMenuError = true;
            LoggerInstance.Warning("Could not bind BoneMenu controls. " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    /// <summary>
    /// finally applies the preference side effects even when Reload throws; the exception still
    /// propagates afterwards.
    /// </summary>
    private void OnPreferencesReloaded(string filepath)
    {
        try { _preferences!.Reload(); }
        finally { OnPreferencesChanged(); }
    }

    /// <summary>
    /// Applies toggles at once: clears floor blood or hides wounds when turned off, cancels
    /// everything when the mod is disabled, and resets progressive collapse.
    /// </summary>
    private void OnPreferencesChanged()
    {
        if (!_preferences!.FloorBlood || !_preferences.Enabled || !_preferences.Blood) _floorBlood.Clear();
        if (!_preferences.AvatarWounds || !_preferences.Enabled) _avatarWounds.Present(false, _stainAssets);
        if (!_preferences.Enabled) { ClearPending(); CancelEffect(); return; }
        // When muffle or ringing is switched off, audio is pushed with clarity 1 or ring gain 0 at
        // once, from the controller's current frame.
        if (!_preferences.Muffle || !_preferences.Ringing)
            _audio!.Present(_preferences.Muffle ? _controller.Frame.GameClarity : 1f,
                _preferences.Ringing ? _controller.Frame.RingGain * _preferences.RingVolume : 0f,
                _controller.Frame.RingPitch);
        if (!_preferences.ProgressiveCollapse) _biomechanics.ClearCollapse();
    }

    /// <summary>
    /// Presents tinnitus, gasps, cues, ear pulse, breathing and heartbeat in that order, and
    /// returns the heartbeat envelope.
    /// </summary>
    private float PresentAudio(double now, BlackoutFrame frame, TraumaPresentation injury, WakeAudioFrame wake)
    {
        _audio!.Present(_preferences!.Muffle ? frame.GameClarity : 1f,
            _preferences.Ringing ? frame.RingGain * _preferences.RingVolume : 0f,
            frame.RingPitch);
        // A gasp is new when either serial changed since last recorded.
        bool newGasp = _lastControllerGasp != _controller.GaspSerial || _lastTraumaGasp != _trauma.GaspSerial;
        // The trauma cue is consumed every frame, even when it is not played.
        TraumaCue cue = _trauma.ConsumeCue();
        if (newGasp || wake.Gasp)
        {
            _lastControllerGasp = _controller.GaspSerial; _lastTraumaGasp = _trauma.GaspSerial;
            // While a wake waits for its gasp the serials are still recorded, so those gasps are
            // dropped, not replayed later. A wake gasp plays at full strength; otherwise the
            // stronger of the two sources is used.
            if (!wake.WaitingForGasp)
            {
                _gaspStrength = wake.Gasp ? 1f : Mathf.Max(_controller.GaspStrength,_trauma.GaspStrength);
                _gaspSerial++;
                _transients.StopCough();
            }
        }
        // The recovery gasp owns the body's only next breath. Skip a same-frame
        // cough instead of adding it immediately after the gasp.
        if (!wake.WaitingForGasp && (cue is not (TraumaCue.Cough or TraumaCue.WetCough)
            || !newGasp && !wake.Gasp && !_breathingAudio!.IsGaspActive(now)))
            _transients.Play(cue, _preferences);
        // Ear pulse is silent once the screen is nearly black, at 0.96 or darker, and while
        // waiting for the wake gasp.
        _transients.PresentEarPulse(now, _preferences.EarPulse && frame.BlackAlpha < .96f && !wake.WaitingForGasp
            ? _trauma.EarPulseGain * _preferences.HeartbeatVolume : 0f, frame.HeartBpm);
        // Breathing gain is muted while a cough plays, and the rib input is the larger of
        // presented and raw rib damage.
        _breathingAudio!.Present(now, _preferences.BreathingAudioEnabled ? _preferences.BreathingVolume : 0f,
            _transients.CoughActive ? 0f : frame.BreathingGain, frame.BreathingRate, _gaspSerial, _gaspStrength,
            _preferences.Ribs ? Mathf.Max(injury.Ribs, _trauma.Ribs.Damage) : 0f,
            _preferences.DiaphragmSpasm && _trauma.Diaphragm.Active, wake.Gasp);
        // Pressure gain fires on each new stabilization pulse serial.
        int pulse = _trauma.Stabilization.PulseSerial;
        // Fire on each simulation pulse, not merely while its brief envelope is
        // above a threshold, so a short frame cannot miss the pressure event.
        float pulseGain = _trauma.Stabilization.Active && pulse != _lastStabilizationPulse ? .095f : 0f;
        _lastStabilizationPulse = pulse;
        // Controller buzz has a floor of 0.3 times motor tremor, and a cloth cue raises pain to at
        // least 0.65, a crack to 1.
        return _heartbeat!.Present(now, _preferences.HeartbeatEnabled ? frame.HeartGain * _preferences.HeartbeatVolume : 0f,
            frame.HeartBpm, frame.HeartMuffle, frame.HeartGain, _preferences.HapticHeartbeat,
            Mathf.Max(injury.LeftBuzz, .3f * _motor.Frame.Tremor), Mathf.Max(injury.RightBuzz, .3f * _motor.Frame.Tremor),
            Mathf.Max(injury.Pain, cue == TraumaCue.Cloth ? .65f : cue == TraumaCue.Crack ? 1f : 0f), pulseGain);
    }

    /// <summary>
    /// Starts from the controller frame and widens or darkens each channel with trauma values,
    /// mostly by taking the maximum or minimum, so trauma never lessens the controller's effect.
    /// </summary>
    private BlackoutFrame ComposeFrame(double now, TraumaPresentation injury)
    {
        var controllerFrame = _controller.Frame;
        float ribShock = _preferences.Ribs ? _trauma.Ribs.Shock : 0f;
        float absence = _preferences.Brain ? _trauma.Brain.Absence : 0f;
        // Brain injury maps from 0.24 to 0.9 onto 0..1; 0.57 gives 0.5.
        float traumaBlackout = Mathf.InverseLerp(.24f, .9f, injury.Brain);
        // The heart-rate term is 0 at 92 bpm and 1 at 170 bpm; 131 bpm gives 0.5.
        float pain = Mathf.Max(injury.Pain, Mathf.Max(injury.Malaise, Mathf.Clamp01((injury.HeartRate - 92f) / 78f)));
        // Ribs 0, blackout 0.5 and blood 0.6 give 0.13 + 0.09 + 0.12, a tunnel of 0.34.
        float tunnel = Mathf.Max(.26f * injury.Ribs, .26f * traumaBlackout + .15f * injury.Blood
            + (injury.Blood > .55f ? .12f : 0f));
        // Sustained G grows from 0.45 to 3 G-seconds, and only while the controller is Clear.
        float sustained = _preferences.SustainedG && _controller.Stage == BlackoutStage.Clear
            ? Mathf.Clamp01((_trauma.Hazards.GSeconds - .45f) / 2.55f) : 0f;
        tunnel += .3f * sustained;
        // A cosine raised to the 14th power gives brief blinks about every 4.8 seconds, scaled by
        // malaise and drowsiness over 13.5.
        float drowsyBlink = _preferences.EyelidBlink
            ? Mathf.Pow(Mathf.Max(0f, Mathf.Cos((float)now * 1.31f)), 14f)
                * (injury.Malaise * .24f + _trauma.Fractures.Drowsy / 13.5f * .15f) : 0f;
        // Brain blinks recur about every 2.4 seconds and peak at 0.37 of the trauma blackout.
        float brainBlink = _preferences.EyelidBlink
            ? traumaBlackout * .37f * Mathf.Pow(Mathf.Max(0f, Mathf.Sin((float)now * 2.62f)), 18f) : 0f;
        // Rib shock or absence can force the target above the blended darkness; absence 1 gives
        // 0.97.
        float target = Mathf.Max(Mathf.Clamp01(.34f * traumaBlackout + .15f * injury.Blood + .11f * _trauma.Fractures.Drowsy / 13.5f)
            + drowsyBlink + brainBlink, Mathf.Max(.8f * ribShock, .97f * absence));
        // Trauma darkness fills only what the controller left uncovered; controller alpha 0.6 and
        // target 0.5 add 0.2, for a veil of 0.8.
        float featureAlpha = (1f - controllerFrame.BlackAlpha) * Mathf.Clamp01(target);
        float veilAlpha = controllerFrame.BlackAlpha + featureAlpha;
        // Gray is the alpha-weighted mean of the controller gray and the trauma gray, and is 0
        // with no veil so nothing divides by zero. Rib shock above 0.3 pushes the trauma part
        // near black (.025). Otherwise it runs from .14 to .28 with brain blackout and fades with
        // absence.
        float gray = veilAlpha > 0f ? (controllerFrame.BlackAlpha * controllerFrame.VeilGray + featureAlpha
            * (ribShock > .3f ? .025f : Mathf.Lerp(.14f, .28f, traumaBlackout) * (1f - .85f * absence))) / veilAlpha : 0f;
        float ring = _preferences.Brain ? _trauma.Brain.PhantomRing : 0f;
        // Full malaise leaves clarity 0.025.
        float clarity = 1f - .975f * injury.Malaise;
        bool spasm = _preferences.DiaphragmSpasm && _trauma.Diaphragm.Active;
        // Tunnel radius eases from 1.65 minus twice the tunnel toward 0.21 with sustained G or
        // rib shock; tunnel 0.2 and sustained 0.5 give 0.73. Trauma heart rates at or below 54
        // bpm leave the controller rate in place. A spasm fixes breathing at 37.
        return controllerFrame with
        {
            BlackAlpha = veilAlpha, VeilGray = gray,
            TunnelAlpha = Mathf.Max(controllerFrame.TunnelAlpha, Mathf.Max(tunnel, .85f * ribShock)),
            TunnelRadius = Mathf.Min(controllerFrame.TunnelRadius, Mathf.Lerp(BlackoutFrame.OpenRadius - tunnel * 2f, .21f, Mathf.Max(sustained, ribShock))),
            GameClarity = Mathf.Min(controllerFrame.GameClarity, Mathf.Min(clarity, 1f - injury.Shellshock * .97f)),
            RingGain = Mathf.Max(controllerFrame.RingGain, Mathf.Max(injury.Shellshock * .8f, traumaBlackout * (.16f + .72f * ring))),
            HeartBpm = injury.HeartRate > 54f ? injury.HeartRate : controllerFrame.HeartBpm,
            HeartGain = Mathf.Max(controllerFrame.HeartGain, pain * .72f),
            HeartMuffle = Mathf.Max(controllerFrame.HeartMuffle, injury.Malaise * .8f),
            BreathingGain = spasm ? .34f : Mathf.Max(controllerFrame.BreathingGain, Mathf.Max(injury.Ribs * .89f + .08f * ribShock, pain * .55f)),
            BreathingRate = spasm ? 37f : _trauma.Stabilization.Active ? Mathf.Lerp(controllerFrame.BreathingRate, injury.BreathRate, .85f)
                : Mathf.Max(controllerFrame.BreathingRate, injury.BreathRate + 12f * ribShock),
            BloodSpatter = _preferences.InternalBleeding ? _trauma.Pulmonary.Spatter : 0f,
            PulseThrob = Mathf.Max(controllerFrame.PulseThrob, pain * .65f),
        };
    }

    /// <summary>
    /// Queues a manual trauma test that expires after twelve seconds, then tries to start it right
    /// away.
    /// </summary>
    private void PreviewTrauma(TraumaTest test)
    {
        if (!_levelReady || !_preferences!.Enabled) return;
        ClearPending(); _pendingTrauma = test; _pendingTest = true;
        _pendingUntil = Time.realtimeSinceStartupAsDouble + 12d; TryPresentPending();
    }

    /// <summary>
    /// Manual heal: drops pending requests, cancels presentation, then resets all injury state.
    /// </summary>
    private void HealAll()
    {
        ClearPending(); CancelEffect(); ResetInjuryState();
    }

    /// <summary>
    /// Resets the controller first, then hands its current wake serials to the trauma and motor
    /// resets, and clears wounds and floor blood.
    /// </summary>
    private void ResetInjuryState()
    {
        _controller.ResetLevel();
        _trauma.Heal(_controller.WakeSerial);
        _motor.Reset(_controller.MotorWakeSerial);
        _avatarWounds.Clear();
        _floorBlood.Clear();
    }

    /// <summary>
    /// Marks wounds on the avatar and ticks floor blood while their preferences allow, and is
    /// throttled by _retryStainsAt after a failure.
    /// </summary>
    private void UpdateWorldTrauma(double now)
    {
        if (now < _retryStainsAt) return;
        try
        {
            if (_preferences!.AvatarWounds)
            {
                _avatarWounds.Mark(_trauma.Wounds, blood: false);
                _avatarWounds.Mark(_trauma.BloodyWounds, blood: true);
                _avatarWounds.Present(visible: true, _stainAssets);
            }
            if (_preferences.FloorBlood && _preferences.Blood)
                _floorBlood.Tick(now, _trauma.Blood.BleedRate, _biomechanics.CrawlPulling,
                    _trauma.BloodyWounds, _stainAssets);
        }
        catch (Exception ex)
        {
            // A failure postpones decals by three seconds and warns only the first time.
            _retryStainsAt = now + 3d;
            if (_reportedStainFailure) return;
            _reportedStainFailure = true;
            LoggerInstance.Warning("Optional trauma decals were unavailable (" + ex.GetType().Name + ").");
        }
    }

    /// <summary>
    /// Without a presenting eye no collapse motor applies. Hold time scales with rib reserve, is
    /// capped while the diaphragm spasms, and dry choking lengthens it: 10 seconds becomes about
    /// 13.9.
    /// </summary>
    private CollapseMotor GetCollapseMotor(double now)
    {
        if (!_eyeCanPresent || !UnityLifetime.IsAlive(_eye)) return default;
        float hold = _preferences!.BreathHoldDuration * _trauma.RibReserve(_preferences);
        if (_trauma.Diaphragm.Active) hold = Math.Min(hold, 6.451613f);
        if (!_trauma.Hazards.Wet && _trauma.Hazards.Choking) hold /= .72f;
        return _controller.CollapseAt(now, _preferences, hold);
    }
    /// <summary>
    /// Clears effort, sensor and physiology history, so a teleport or rebind does not read as an
    /// impact.
    /// </summary>
    private void ResetMotion()
    {
        _lastEffort = 0f;
        _sensors.Reset();
        _physiology.Reset();
    }

    /// <summary>
    /// Blast trauma is gated like the fixed step, so only the bound local rig takes damage.
    /// </summary>
    private void OnBlast(Vector3 center, float radius, float intensity)
    {
        // A distant shockwave can still make physics bodies move; computing the
        // torso-relative direction therefore belongs inside the same bound rig gate.
        if (!_levelReady || !_focused || !_preferences!.Enabled || !IsCurrentRig() || !UnityLifetime.IsAlive(_physicsRig)) return;
        PhysTorso torso = _physicsRig.torso;
        // Direction runs from the blast center toward the chest, or is zero when the chest body is
        // gone.
        Vector3 blastDirection = UnityLifetime.IsAlive(torso) && UnityLifetime.IsAlive(torso.rbChest)
            ? (torso.rbChest.position - center).normalized : default;
        _trauma.Blast(center, radius, intensity, _preferences, blastDirection);
    }

    private void OnVerifiedBlastTrauma(float strength)
        => _trauma.BlastTrauma(strength, _preferences!);

    /// <summary>
    /// Patches each target with a prefix at first priority. A missing method or a patch failure
    /// only warns, leaving that injury source inactive.
    /// </summary>
    private void InstallTraumaHooks()
    {
        void Install(Type owner, string name, Type[]? parameters, string method)
        {
            try
            {
                MethodInfo target = AccessTools.DeclaredMethod(owner, name, parameters)
                    ?? throw new MissingMethodException(owner.Name, name);
                HarmonyInstance.Patch(target, prefix: new HarmonyMethod(typeof(Main), method) { priority = Priority.First });
            }
            catch (Exception ex)
            {
                LoggerInstance.Warning($"Optional {owner.Name}.{name} hook was unavailable ({ex.GetType().Name}).");
            }
        }

        // Player hits feed bullets and blunt impacts, and gun fire feeds arm recoil.
        Install(typeof(PlayerDamageReceiver), nameof(PlayerDamageReceiver.ReceiveAttack), [typeof(Attack)], nameof(ReadProjectile));
        Install(typeof(Gun), nameof(Gun.OnFire), Type.EmptyTypes, nameof(ReadRecoil));
    }

    /// <summary>
    /// A void prefix, so the original damage handling always runs. Only piercing or blunt attacks
    /// on a mapped body part of the bound local rig reach trauma.
    /// </summary>
    private static void ReadProjectile(PlayerDamageReceiver __instance, Attack __0)
    {
        Main? mod = _active;
        if (mod is null || !mod._levelReady || !mod._focused || !mod._preferences.Enabled
            || __0 is null || __0.WasCollected) return;
        try
        {
            if (!mod.IsCurrentRig() || !UnityLifetime.IsAlive(__instance)) return;
            // Piercing counts as a bullet; any other attack without the blunt flag is ignored.
            bool bullet = (__0.attackType & AttackType.Piercing) != 0;
            if (!bullet && (__0.attackType & AttackType.Blunt) == 0) return;
            Health health = __instance.health;
            // The receiver's health must belong to the bound rig, so hits on other rigs are
            // skipped.
            if (!UnityLifetime.IsAlive(health) || !UnityLifetime.SameLiving(health._rigManager, mod._rig)) return;

            // Body parts not listed map to None and are ignored.
            InjuryZone zone = __instance.bodyPart switch
            {
                PlayerDamageReceiver.BodyPart.ArmUpperL or PlayerDamageReceiver.BodyPart.ArmLowerL
                    or PlayerDamageReceiver.BodyPart.ShoulderL => InjuryZone.LeftArm,
                PlayerDamageReceiver.BodyPart.ArmUpperR or PlayerDamageReceiver.BodyPart.ArmLowerR
                    or PlayerDamageReceiver.BodyPart.ShoulderR => InjuryZone.RightArm,
                PlayerDamageReceiver.BodyPart.LegUpperL or PlayerDamageReceiver.BodyPart.LegLowerL
                    or PlayerDamageReceiver.BodyPart.FootL => InjuryZone.LeftLeg,
                PlayerDamageReceiver.BodyPart.LegUpperR or PlayerDamageReceiver.BodyPart.LegLowerR
                    or PlayerDamageReceiver.BodyPart.FootR => InjuryZone.RightLeg,
                PlayerDamageReceiver.BodyPart.HeadMouth or PlayerDamageReceiver.BodyPart.HeadEars => InjuryZone.Head,
                PlayerDamageReceiver.BodyPart.ChestSpine or PlayerDamageReceiver.BodyPart.ChestStomach => InjuryZone.Chest,
                PlayerDamageReceiver.BodyPart.Pelvis => InjuryZone.Pelvis,
                _ => InjuryZone.None,
            };
            if (zone == InjuryZone.None) return;
            Vector3 source = __0.direction;
            // Bullets always register. Blunt hits need finite damage of at least 14, and severity
            // runs from 8 to 44 damage, so 26 gives 0.5.
            if (bullet) mod._trauma.Bullet(zone, mod._preferences, source);
            else if (float.IsFinite(__0.damage) && __0.damage >= 14f)
                mod._trauma.Impact(new ImpactEvidence(zone, Mathf.InverseLerp(8f, 44f, __0.damage), source), mod._preferences, mod._lastEffort);
        }
        catch (Exception ex) when (UnityLifetime.IsNativeError(ex)) { mod.ReportBindError(ex); }
    }

    /// <summary>
    /// Recoil matters only with fractures enabled and at least one fractured arm. The arm whose
    /// hand holds the firing gun takes it, and a gun held in both hands affects both.
    /// </summary>
    private static void ReadRecoil(Gun __instance)
    {
        Main? mod = _active;
        if (mod is null || !mod._levelReady || !mod._focused || !mod._preferences.Enabled
            || !mod._preferences.Fractures || (mod._trauma.Fractures.LeftArm <= 0f && mod._trauma.Fractures.RightArm <= 0f)) return;
        try
        {
            if (!mod.IsCurrentRig()) return;
            if (!UnityLifetime.IsAlive(__instance) || !UnityLifetime.IsAlive(mod._physicsRig)) return;
            Gun? left = AttachedGun(mod._physicsRig.leftHand);
            Gun? right = AttachedGun(mod._physicsRig.rightHand);
            if (UnityLifetime.SameLiving(left, __instance)) mod._trauma.Recoil(InjuryZone.LeftArm);
            if (UnityLifetime.SameLiving(right, __instance)) mod._trauma.Recoil(InjuryZone.RightArm);
        }
        catch (Exception ex) when (UnityLifetime.IsNativeError(ex)) { mod.ReportBindError(ex); }
    }

    /// <summary>
    /// Returns the Gun on or above the object the hand holds, or null when the hand or object is
    /// gone.
    /// </summary>
    private static Gun? AttachedGun(Hand hand)
    {
        GameObject? attached = UnityLifetime.IsAlive(hand) ? hand.m_CurrentAttachedGO : null;
        if (!UnityLifetime.IsAlive(attached)) return null;
        return attached.GetComponentInParent<Gun>();
    }

    private void TestImpact(float severity)
    {
        TriggerBlackout(severity, test: true);
    }

    private void TestHypoxia() => QueuePreview(Preview.Hypoxia);
    private void TestFaint() => QueuePreview(Preview.Faint);
    private void TestHeadRush() => QueuePreview(Preview.HeadRush);

    /// <summary>
    /// Replaces any pending request with a manual preview that expires after twelve seconds, then
    /// tries to start it right away.
    /// </summary>
    private void QueuePreview(Preview preview)
    {
        if (!_levelReady || !_preferences!.Enabled) return;
        ClearPending();
        _pendingTest = true;
        _pendingPreview = preview;
        _pendingUntil = Time.realtimeSinceStartupAsDouble + 12d;
        TryPresentPending();
    }

    /// <summary>
    /// Used both by the menu test and by sampled impacts; a manual request replaces anything
    /// pending.
    /// </summary>
    private void TriggerBlackout(float severity, bool test)
    {
        if (!_levelReady || !_preferences!.Enabled) return;
        if (_pendingTest && !test) return; // Never let an automatic trigger replace a queued manual preview.
        ClearPending();
        _pendingSeverity = severity;
        _pendingTest = test;
        _pendingPreview = Preview.None;
        _pendingUntil = Time.realtimeSinceStartupAsDouble + 12d;
        TryPresentPending();
    }

    /// <summary>
    /// Tries to start the pending request at once, probing for a camera first when none can
    /// present. Otherwise UpdateLevel retries each frame until it expires.
    /// </summary>
    private void TryPresentPending()
    {
        double now = Time.realtimeSinceStartupAsDouble;
        if (!_levelReady || !Application.isFocused || now < _settleUntil) return;
        try
        {
            if (!_eyeCanPresent || !IsUsableEye(_eye) || !_overlay.IsBound) ProbeCamera(now);
            StartPending(now);
        }
        catch (Exception ex) { ReportBindError(ex); }
    }

    /// <summary>
    /// Starts at most one pending request when an eye can present and no breath preview runs; a
    /// request that cannot start yet stays queued for the next frame.
    /// </summary>
    private void StartPending(double now)
    {
        if (!_eyeCanPresent || !UnityLifetime.IsAlive(_eye) || !HasPending || !_preferences!.Enabled) return;
        if (_breath!.IsPreview) return;
        if (_pendingTrauma is TraumaTest traumaTest)
        {
            if (traumaTest == TraumaTest.Collapse)
            {
                // Wait for a clean controller before starting the collapse preview.
                if (!_controller.CanStart(now) || _biomechanics.IsLimp || !IsCurrentRig()) return;
                // The collapse preview forces a physical collapse at severity 10.
                _controller.StartTrauma(now, 10f, _preferences, allowMotorCollapse: true, forcePhysical: true, cumulative: false);
            }
            else _trauma.Preview(traumaTest, _eye!.transform.position, _preferences);
            // Trauma tests are cleared once started.
            LoggerInstance.Msg($"Started the {traumaTest} injury preview.");
            ClearPending();
            return;
        }
        // Other previews need a free controller and a body that is not limp.
        if (!_controller.CanStart(now) || _biomechanics.IsLimp) return;
        // Breath state resets before any blackout or preview begins.
        _breath!.Reset();
        switch (_pendingPreview)
        {
            // The hypoxia preview resets the controller and lets the breath preview drive it.
            case Preview.Hypoxia: _controller.Reset(); _breath.StartPreview(); break;
            case Preview.Faint: _controller.StartFaint(now); break;
            case Preview.HeadRush: _controller.StartHeadRush(now); break;
            // A queued impact starts at its severity, or 0 if none was stored.
            default: _controller.Start(now, _pendingSeverity ?? 0f, _preferences, allowMotorCollapse: true); break;
        }
        if (_pendingTest) LoggerInstance.Msg("Started the requested blackout preview.");
        ClearPending();
    }

    /// <summary>
    /// Also zeroes the expiry, so HasPending is the only signal of a queued request.
    /// </summary>
    private void ClearPending()
    {
        _pendingSeverity = null;
        _pendingTest = false;
        _pendingPreview = Preview.None;
        _pendingTrauma = null;
        _pendingUntil = 0d;
    }

    /// <summary>
    /// Polls BoneLib's rig, handles retired rigs and confirmed avatar switches, drops bindings on
    /// any change or stale binding, and binds detector, biomechanics, sensors, wounds and floor
    /// blood together once the rig and physics are alive.
    /// </summary>
    private void RefreshRig()
    {
        RigManager? rig = Player.RigManager;
        Avatar? installed = UnityLifetime.IsAlive(rig) ? rig.avatar : null;
        PhysicsRig? physics = UnityLifetime.IsAlive(rig) ? rig.physicsRig : null;
        // A retired rig is never bound; everything is dropped instead.
        if (IsRetired(rig, physics, _playableScene)) { ResetRigBinding(); return; }
        // A wound-bearing avatar switch ends this pass; binding waits for the settle delay.
        if (RegisterAvatar(rig, installed)) return;
        bool rigChanged = !UnityLifetime.Same(rig, _rig);
        bool avatarChanged = !UnityLifetime.Same(installed, _avatar);
        bool physicsChanged = !UnityLifetime.Same(physics, _physicsRig);
        bool changed = rigChanged || avatarChanged || physicsChanged;
        // A bound rig is rebound when detector or biomechanics no longer match the physics rig,
        // but not while limp.
        bool retryNeeded = _detectorBound && !_biomechanics.IsLimp
            && (_detector.NeedsRebind(physics) || !_biomechanics.IsBoundTo(physics));
        if (changed || retryNeeded)
        {
            // Effects are cancelled only when a previous binding existed, so the first bind from
            // null does not cancel anything.
            if (rigChanged && _rig is not null || avatarChanged && _avatar is not null || physicsChanged && _physicsRig is not null)
                CancelEffect();
            _detectorBound = false; _biomechanics.Release();
            // Zero forces a camera probe on this frame.
            ResetMotion(); _nextCameraProbe = 0;
        }
        // References are stored even when dead, so the next poll compares against them.
        _rig = rig; _avatar = installed; _physicsRig = physics;
        if (_detectorBound || !UnityLifetime.IsAlive(rig) || !UnityLifetime.IsAlive(physics)) return;
        _detector.Bind(rig, physics);
        _biomechanics.Bind(physics, rig);
        _sensors.Bind(physics);
        _avatarWounds.Unbind(); _avatarWounds.Bind(physics);
        _floorBlood.Bind(physics);
        _detectorBound = true;
    }

    /// <summary>
    /// Finds a candidate eye and binds the overlay and audio to it. It keeps the current eye if the
    /// candidate is unusable and only updates the present flag when the eye is unchanged.
    /// </summary>
    private void ProbeCamera(double now)
    {
        _nextCameraProbe = now + CameraProbeInterval;
        EyeCandidate probe = FindEye();
        // A camera under a retired rig that is not the current rig is rejected. On Android, Main
        // Camera binds without presenting until the transition fallback passes.
        if (UnityLifetime.IsAlive(probe.Camera) && UnityLifetime.IsAlive(_retiredRig)
            && !UnityLifetime.SameLiving(_retiredRig, _rig)
            && probe.Camera.transform.IsChildOf(_retiredRig.transform))
            probe = default;
        else if (UnityLifetime.IsAlive(probe.Camera) && probe.Camera.name == "Main Camera"
            && Application.platform == RuntimePlatform.Android && now < _transitionFallbackAt)
            probe = new EyeCandidate(probe.Camera, CanPresent: false);
        if (!IsUsableEye(probe.Camera))
        {
            // With no usable candidate, a still-usable current eye stays bound.
            if (!IsUsableEye(_eye)) ReleaseCamera();
            return;
        }
        Camera eye = probe.Camera;
        bool sameEye = UnityLifetime.SameLiving(_eye, eye);
        // For the same eye, losing the right to present silences audio, hides the overlay and
        // clears collapse.
        if (sameEye && _overlay.IsBound)
        {
            if (_eyeCanPresent && !probe.CanPresent)
            {
                _biomechanics.ClearCollapse();
                _audio!.Reset(); _heartbeat!.Reset(); _breathingAudio!.Reset(); _transients.Reset(); _overlay.Hide();
            }
            _eyeCanPresent = probe.CanPresent; return;
        }
        // A different eye replaces the old one: effects are cancelled and the old eye is released
        // before the new bind.
        if (_eyeCanPresent) CancelEffect();
        ReleaseCamera();
        try
        {
            // If the overlay does not bind the camera stays released. Any exception releases
            // everything and is rethrown to the caller's handler.
            if (!_overlay.Bind(eye, message => LoggerInstance.Warning(message))) return;
            _eye = eye; _eyeCanPresent = probe.CanPresent;
            LoggerInstance.Msg($"Overlay attached to camera '{eye.name}' on layer {_overlay.Layer}.");
            LoggerInstance.Msg($"Stereo overlay shader '{_overlay.ShaderName}'.");
            _audio!.Bind(eye, _rig); _heartbeat!.RefreshBinding(eye); _breathingAudio!.RefreshBinding(eye);
            _transients.Bind(eye, _warn);
        }
        catch
        {
            ReleaseCamera();
            throw;
        }
    }

    /// <summary>
    /// BoneLib's event is used when it takes either no arguments or a RigManager. Otherwise a
    /// postfix on FindObjectReferences sets the same flag, and periodic probing continues either
    /// way.
    /// </summary>
    private void InstallPlayerReferencesHook()
    {
        // Prefer BoneLib's reference event; patch Player.FindObjectReferences when it is absent.
        try
        {
            EventInfo? signal = typeof(Hooking).GetEvent("OnPlayerReferencesFound", BindingFlags.Public | BindingFlags.Static);
            Delegate? handler = signal?.EventHandlerType == typeof(Action) ? new Action(OnPlayerReferencesFound)
                : signal?.EventHandlerType == typeof(Action<RigManager>) ? new Action<RigManager>(_ => OnPlayerReferencesFound()) : null;
            if (signal is not null && handler is not null)
            {
                signal.AddEventHandler(null, handler);
                _referencesEvent = signal; _referencesHandler = handler;
                return;
            }
            MethodInfo? boneLibMethod = AccessTools.DeclaredMethod(typeof(Player), nameof(Player.FindObjectReferences), [typeof(RigManager)]);
            if (boneLibMethod is not null)
                HarmonyInstance.Patch(boneLibMethod, postfix: new HarmonyMethod(typeof(Main), nameof(AfterFindingPlayerReferences)));
        }
        catch (Exception ex)
        {
            LoggerInstance.Warning("Could not subscribe to BoneLib reference discovery. Camera probing stays active. " + ex.GetType().Name);
        }
    }

    private void OnPlayerReferencesFound() => _referencesChanged = true;
    /// <summary>
    /// Static Harmony postfix; does nothing once _active is cleared.
    /// </summary>
    private static void AfterFindingPlayerReferences() => _active?.OnPlayerReferencesFound();

    /// <summary>
    /// Patches SwitchAvatar with a prefix and a postfix. If that fails, RefreshRig's periodic poll
    /// still sees avatar changes.
    /// </summary>
    private void InstallAvatarHook()
    {
        try
        {
            MethodInfo? target = AccessTools.DeclaredMethod(typeof(RigManager), nameof(RigManager.SwitchAvatar), [typeof(Avatar)]);
            if (target is null) throw new MissingMethodException(typeof(RigManager).FullName, nameof(RigManager.SwitchAvatar));
            HarmonyInstance.Patch(target,
                prefix: new HarmonyMethod(typeof(Main), nameof(BeforeAvatarSwitch)),
                postfix: new HarmonyMethod(typeof(Main), nameof(AfterAvatarSwitch)));
        }
        catch (Exception ex)
        {
            LoggerInstance.Warning("Could not hook the local avatar switch. The mod will check for replacement rigs periodically. " + ex.GetType().Name);
        }
    }

    // Only capture whether the switch targets the local rig here; the new
    // avatar is read in the postfix.
    private static void BeforeAvatarSwitch(RigManager __instance, out bool __state)
    {
        // Harmony passes __state from this prefix to the postfix; it stays false unless the switch
        // targets the local rig.
        __state = false;
        Main? mod = _active;
        if (mod is null || !mod._levelReady) { return; }
        try
        {
            __state = UnityLifetime.SameLiving(__instance, Player.RigManager);
            // The settle delay starts before the switch so bindings drop while the avatar is
            // replaced.
            if (__state) mod.DelayForAvatar();
        }
        catch (Exception ex) { mod.ReportBindError(ex); }
    }

    /// <summary>
    /// Only a successful switch of the local rig is confirmed, and the installed avatar is read
    /// from BoneLib's current rig.
    /// </summary>
    private static void AfterAvatarSwitch(bool __state, bool __result)
    {
        Main? mod = _active;
        if (mod is null || !mod._levelReady || !__state || !__result) { return; }
        try
        {
            RigManager? rig = Player.RigManager;
            if (!UnityLifetime.IsAlive(rig)) { return; }
            mod.QueueConfirmedAvatar(rig.avatar);
        }
        catch (Exception ex) when (UnityLifetime.IsNativeError(ex)) { mod.ReportBindError(ex); }
    }

    /// <summary>
    /// BoneLib's avatar event confirms only when the bound rig's installed avatar is the one
    /// supplied.
    /// </summary>
    private void OnBoneLibAvatarSwitched(Avatar? supplied)
    {
        if (!_levelReady || !UnityLifetime.IsAlive(_rig)) return;
        try
        {
            RigManager? rig = Player.RigManager;
            if (!UnityLifetime.SameLiving(rig, _rig) || !UnityLifetime.IsAlive(rig)) return;
            Avatar? installed = rig.avatar;
            if (UnityLifetime.SameLiving(installed, supplied)) QueueConfirmedAvatar(installed);
        }
        catch (Exception ex) when (UnityLifetime.IsNativeError(ex)) { ReportBindError(ex); }
    }

    /// <summary>
    /// Records the avatar as confirmed and starts the settle delay; RegisterAvatar checks it at the
    /// next poll.
    /// </summary>
    private void QueueConfirmedAvatar(Avatar? installed)
    {
        if (!UnityLifetime.IsAlive(installed)) return;
        _confirmedAvatarInstance = installed.GetInstanceID();
        DelayForAvatar();
    }

    /// Consume an exactly matching avatar switch confirmation for a wound-bearing switch.
    private bool RegisterAvatar(RigManager? rig, Avatar? installed)
    {
        // Without a living rig and avatar there is nothing to register.
        if (!UnityLifetime.IsAlive(rig) || !UnityLifetime.IsAlive(installed)) return false;
        int instance = installed.GetInstanceID();
        bool confirmed = _confirmedAvatarInstance == instance;
        _confirmedAvatarInstance = 0; // Never let an old confirmation survive to a later poll.
        if (!_injuryScope.Observe(instance, rig.avatarID, confirmed)) return false;
        // A wound-bearing switch clears requests and injuries and delays again; returning true
        // makes RefreshRig skip binding this pass.
        ClearPending(); ResetInjuryState(); DelayForAvatar();
        return true;
    }

    /// <summary>
    /// Pushes the settle window 0.15 seconds ahead and delays probes and checks to its end.
    /// Automatic requests are dropped, manual ones kept, and all bindings reset.
    /// </summary>
    private void DelayForAvatar()
    {
        _settleUntil = Time.realtimeSinceStartupAsDouble + AvatarSettleTime;
        _nextCameraProbe = _nextRigCheck = _settleUntil;
        if (!_pendingTest) ClearPending();
        ResetRigBinding();
    }

    /// <summary>
    /// Warns once; TryEnterLevel re-arms it on each level entry.
    /// </summary>
    private void ReportBindError(Exception ex)
    {
        if (_loggedBindError) return;
        _loggedBindError = true;
        LoggerInstance.Warning("Could not use the local BONELAB rig, eye camera or overlay. " + ex.GetType().Name + ": " + ex.Message);
    }

    /// <summary>
    /// Drops every rig and camera binding and interrupts the controller at the current time.
    /// </summary>
    private void ResetRigBinding()
    {
        _detectorBound = false;
        // Native teardown can occur between observed frames.
        _controller.Interrupt(Time.realtimeSinceStartupAsDouble);
        _breath!.Reset();
        _breathFrame = new BreathFrame(false, 1f);
        ResetMotion(); _sensors.Bind(null); _trauma.ClearTransient(); _detector.Unbind();
        _biomechanics.Release(); _avatarWounds.Unbind(); _floorBlood.Unbind();
        ReleaseCamera();
    }
    private void ReleaseCamera()
    {
        _eye = null; _eyeCanPresent = false;
        _audio!.Unbind(); _heartbeat!.Unbind(); _breathingAudio!.Unbind();
        _transients.Unbind(); _overlay.Unbind();
    }

    /// <summary>
    /// Stops all presentation but keeps the camera bound. _nextRigCheck at 0 forces a rebind on the
    /// next update, and gasp serials are set to current values so old gasps do not replay.
    /// </summary>
    private void CancelEffect()
    {
        _controller.Interrupt(Time.realtimeSinceStartupAsDouble); _breath!.Reset();
        _breathFrame = new BreathFrame(false, 1f);
        ResetMotion();
        _sensors.Bind(null);
        _trauma.ClearTransient(); _detector.ResetSamples(); _biomechanics.Release(); _detectorBound = false; _nextRigCheck = 0;
        _audio!.Reset(); _heartbeat!.Reset(); _breathingAudio!.Reset();
        _transients.Reset();
        _lastControllerGasp = _controller.GaspSerial; _lastTraumaGasp = _trauma.GaspSerial; _gaspStrength = 0f;
        _overlay.Hide();
    }

    /// <summary>
    /// Looks, in order, at the headset object's own camera, the controller rig's camera list,
    /// cameras under the headset, Camera.main and every camera. A camera named Headset or a
    /// non-Main Camera under the headset wins; otherwise a fallback presents only when stereo is
    /// enabled.
    /// </summary>
    private EyeCandidate FindEye()
    {
        Camera? inheritedFallback = null;
        OpenControllerRig? controllerRig = Player.ControllerRig;
        if (UnityLifetime.IsAlive(controllerRig))
        {
            Transform? head = controllerRig.headset;
            if (UnityLifetime.IsAlive(head))
            {
                Camera? exact = head.GetComponent<Camera>();
                // A usable camera on the headset object that is not named Main Camera is the
                // primary eye.
                if (IsPrimaryHeadsetCamera(exact)) return new EyeCandidate(exact, CanPresent: true);
                if (IsUsableEye(exact)) inheritedFallback = exact;
            }
            // Listed cameras count only if named Headset or parented under the headset. A Main
            // Camera among them becomes the fallback.
            var roster = controllerRig.cameras;
            if (roster is not null && !roster.WasCollected)
                foreach (Camera camera in roster)
                {
                    if (!IsUsableEye(camera)) continue;
                    if (camera.name != "Headset" && !(UnityLifetime.IsAlive(head) && camera.transform.IsChildOf(head))) continue;
                    if (camera.name != "Main Camera") return new EyeCandidate(camera, CanPresent: true);
                    inheritedFallback ??= camera;
                }
            if (UnityLifetime.IsAlive(head))
            {
                // Searches active child cameras only.
                var descendants = head.GetComponentsInChildren<Camera>(false);
                if (descendants is not null && !descendants.WasCollected)
                    foreach (Camera camera in descendants)
                    {
                        if (IsPrimaryHeadsetCamera(camera)) return new EyeCandidate(camera, CanPresent: true);
                        if (IsUsableEye(camera)) inheritedFallback ??= camera;
                    }
            }
        }
        // Camera.main wins only when named Headset.
        Camera? main = Camera.main;
        if (IsUsableEye(main) && main.name == "Headset") return new EyeCandidate(main, CanPresent: true);
        Camera? unrelated = null;
        // A Main Camera found here is kept as the last-resort fallback.
        var cameras = Camera.allCameras;
        if (cameras is not null && !cameras.WasCollected)
            foreach (Camera camera in cameras)
            {
                if (!IsUsableEye(camera)) continue;
                if (camera.name == "Headset") return new EyeCandidate(camera, CanPresent: true);
                if (camera.name == "Main Camera") unrelated ??= camera;
            }
        // An inherited fallback beats Camera.main, which beats the Main Camera found in the scan.
        Camera? eye = inheritedFallback ?? (IsUsableEye(main) ? main : unrelated);
        return IsUsableEye(eye) ? new EyeCandidate(eye, eye.stereoEnabled) : default;
    }

    /// <summary>
    /// A usable camera not named Main Camera.
    /// </summary>
    private static bool IsPrimaryHeadsetCamera([System.Diagnostics.CodeAnalysis.NotNullWhen(true)] Camera? camera)
        => IsUsableEye(camera) && camera.name != "Main Camera";

    /// <summary>
    /// Usable means alive, active and enabled, rendering to both eyes or none, and showing the
    /// overlay's layer.
    /// </summary>
    private static bool IsUsableEye([System.Diagnostics.CodeAnalysis.NotNullWhen(true)] Camera? camera)
        => UnityLifetime.IsAlive(camera) && camera.isActiveAndEnabled
           && camera.stereoTargetEye is StereoTargetEyeMask.Both or StereoTargetEyeMask.None
           && BlackoutOverlay.IsLayerVisible(camera);

    /// <summary>
    /// A candidate camera and whether it may present effects; default means none found.
    /// </summary>
    private readonly record struct EyeCandidate(Camera? Camera, bool CanPresent);
}
