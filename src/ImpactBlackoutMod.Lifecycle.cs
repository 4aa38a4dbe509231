/*
 * Turns the game's damage, contacts and motion into injury effects. OnUpdate runs the menu
 * install, throttled rebinding, status, hand release, body simulation (Advance) and presentation
 * (Present), in that order, each inside its own guarded area. OnFixedUpdate senses every physics
 * step in Step and Sense. Those merge contact peaks, pending shock and the trauma sensor into one
 * jolt that may concuss. Binding, level changes, death and seat or avatar changes all go through
 * Forget, Retire and Quiet, which reset sensing and open grace windows so transitions are not read
 * as impacts. Many structs hold the body's state as value fields and are ticked in a fixed order
 * each frame. Their results become events handled in the partial files.
 */
using BoneLib;
using BoneLib.BoneMenu;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Bonelab;
using Il2CppSLZ.Marrow;
using MelonLoader;
using UnityEngine;
using UnityEngine.Audio;

namespace ImpactBlackout;

/// <summary>
/// <para>
/// Turns the damage the local player takes into injuries: knockouts, bleeding,
/// broken arms, heart and brain events, each with its screen and sound effects.
/// </para>
/// <para>
/// Each area runs inside its own guard, so a fault in one does not stop the
/// others. An area pauses for two seconds after each error and writes the
/// first three errors to the log, then every fiftieth.
/// </para>
/// </summary>
public sealed partial class ImpactBlackoutMod : MelonMod
{
    private enum Area
    {
        Menu,
        Bind,
        Sense,
        Body,
        Screen,

        /// <summary>
        /// Count is not an area. It sizes the per-area errors and pause arrays.
        /// </summary>
        Count,
    }

    private enum Status
    {
        Starting,
        Loading,
        NoPlayer,
        NoScreen,
        NoSteps,
        Working,
    }

    /// <summary>
    /// Throttles binding, camera discovery and retries of muffle and voice binds to four times a
    /// second.
    /// </summary>
    private const double BindInterval = 0.25;
    /// <summary>
    /// A damage or head contact counts as evidence for 0.15 s after it happens.
    /// </summary>
    private const double DamageMemory = 0.15;
    private const double CameraInterval = 2.0;
    private const double RefuseSeconds = 1.0;
    private const double StatusInterval = 1.0;
    private const double ErrorPause = 2.0;
    /// <summary>
    /// A player who bled out but is still alive after 4 s is treated as having survived the
    /// bleeding.
    /// </summary>
    private const double SurviveWait = 4.0;
    private const int MaxCrablets = 4;
    private const int MaxRefused = 8;
    private const double DemoGap = 0.9;
    private const double VoiceGap = 0.6;

    /// <summary>
    /// The voice test plays these ten cues in order, DemoGap apart.
    /// </summary>
    private static readonly Cue[] Demo = [Cue.BreatheIn, Cue.BreatheOut, Cue.BreatheIn, Cue.BreatheOut, Cue.Gasp, Cue.Grunt, Cue.Cough, Cue.Groan, Cue.Whimper, Cue.Cry];

    private readonly TraumaSensor sensor = new();
    private readonly HeadsetBinding headset = new();
    private readonly Overlay overlay = new();
    private readonly Muffle muffle = new();
    private readonly Voices voices = new();
    /// <summary>
    /// Four slots for crablets currently on the face. A null slot is free.
    /// </summary>
    private readonly BehaviourCrablet?[] crablets = new BehaviourCrablet?[MaxCrablets];
    /// <summary>
    /// refused and refusedUntil form an eight-entry ring of crablets recently judged not on this
    /// face, indexed by refusedNext.
    /// </summary>
    private readonly nint[] refused = new nint[MaxRefused];
    private readonly double[] refusedUntil = new double[MaxRefused];
    private readonly int[] errors = new int[(int)Area.Count];
    private readonly double[] pausedUntil = new double[(int)Area.Count];

    private Settings? settings;
    /// <summary>
    /// Seeded from the tick count, so random draws differ between runs. Rng is passed by ref into
    /// the state structs, so they share one sequence.
    /// </summary>
    private Rng rng = new((uint)Environment.TickCount);
    private DamageShock shock;
    private GraceGate grace;
    private Concussion concussion;
    private Aftermath aftermath;
    private Airway airway;
    private BrainInjury injury;
    private SecondImpact collapse;
    private Bleeding bleeding;
    private Circulation circulation;
    private Exertion exertion;
    private Cyst cyst;
    private HeadRush headRush;
    private Panic panic;
    private Squeamish squeamish;
    private float headHeight;
    private bool onFloor;
    private Fractures fractures;
    private Rupture rupture;
    private Stroke stroke;
    private Lungs lungs;
    /// <summary>
    /// A give-at time of 0 means no delayed hand release is waiting on that side.
    /// </summary>
    private double leftGiveAt, rightGiveAt;
    private HealthWatch watch;
    private bool selfHarm;
    private FallTracker fall;
    private Splatter splatter;
    private HeartClock heart;
    private Senses senses;
    private LocalRig? rig;
    private FlyingGun? leftGun, rightGun;
    private Vec3 lastPosition;
    private bool crabletHooks;
    private bool contactHook;
    private bool dead;
    private bool primed;
    private bool seated;
    private bool shown;
    private bool teleportSeen;
    private bool levelOpen = true;
    private bool killing;
    private bool still;
    private float contactHead, contactBody;
    /// <summary>
    /// The largest jolt from damage shock or an imminent death, consumed by the next Sense step.
    /// </summary>
    private float pending;
    private float pain;
    private float dripIn;
    private float speed;
    private int refusedNext;
    private int steps, stepsSeen;
    private string overlayReason = "";
    private string status = "";
    /// <summary>
    /// -1 means the voice demo is not running. Otherwise it is the index of the next cue.
    /// </summary>
    private int demo = -1;
    private double demoAt, demoUntil;
    private double voiceAt;
    /// <summary>
    /// A non-null reason asks LetGo to release that hand on the next update.
    /// </summary>
    private string? letLeft;
    private string? letRight;
    private double nextCamera;
    private double nextBind;
    private double nextMuffle;
    private double nextVoices;
    private double nextStatus;
    private double damageUntil;
    private double headUntil;
    private double bledOutAt;
    private double fellAt;
    private const string BrokenArm = "broken arm";
    private const string Paralysed = "paralysed by a stroke";
    /// <summary>
    /// -1 makes the first status refresh differ from any real error total, so it is always shown.
    /// </summary>
    private int lastErrors = -1;
    private string lastReason = "";
    private Status lastState;

    public override void OnInitializeMelon()
    {
        settings = new Settings(new MenuActions
        {
            Changed = OnSettingsChanged,
            Clear = ClearNow,
            Heal = HealInjuries,
            TestBlood = TestBlood,
            TestKnockout = TestKnockout,
            TestVoice = TestVoice,
            Unstick = UnstickHands,
            Faint = TriggerFaint,
            Attack = TriggerAttack,
            Arm = TriggerArm,
            Inside = TriggerInternal,
            Tear = TriggerTear,
            Cyst = TriggerCyst,
            Rush = TriggerRush,
            Panic = TriggerPanic,
            Stroke = TriggerStroke,
        });
        // The mix is set from the loaded profile before any sound plays.
        voices.Mix = Mix.From(settings.Profile);
        Hooks.Mod = this;
        Hooks.Install(HarmonyInstance, LoggerInstance, out crabletHooks, out contactHook);
        // Crablet tracking needs both the installed hooks and the native support being ready.
        crabletHooks &= Native.CrabletReady;

        string missing = Native.Missing;
        LoggerInstance.Msg($"Impact Blackout 2.10.0 started. Sensing runs every physics step{(contactHook ? ", with contact impulses" : "")}{(crabletHooks ? ", crablets observed" : ", crablets unavailable")}{(missing.Length > 0 ? ". Missing raw fields:" + missing : "")}.");

        // The level load tears everything down and binds again.
        Hooking.OnLevelLoading += OnLevelLoading;
        Hooking.OnLevelLoaded += OnLevelLoaded;
        Hooking.OnLevelUnloaded += OnLevelUnloaded;
        Hooking.OnPlayerDamageReceived += OnDamage;
        Hooking.OnPlayerDeathImminent += OnDeathImminent;
        Hooking.OnPlayerDeath += OnDeath;
        Hooking.OnPlayerResurrected += OnResurrected;
        Hooking.OnGripAttached += OnGripAttached;
        Hooking.OnGripDetached += OnGripDetached;
        // The level-load handlers are subscribed just before, and OnDeinitializeMelon removes the
        // same set.
        heart.Reset();
    }

    public override void OnDeinitializeMelon()
    {
        Hooking.OnLevelLoading -= OnLevelLoading;
        Hooking.OnLevelLoaded -= OnLevelLoaded;
        Hooking.OnLevelUnloaded -= OnLevelUnloaded;
        Hooking.OnPlayerDamageReceived -= OnDamage;
        Hooking.OnPlayerDeathImminent -= OnDeathImminent;
        Hooking.OnPlayerDeath -= OnDeath;
        Hooking.OnPlayerResurrected -= OnResurrected;
        Hooking.OnGripAttached -= OnGripAttached;
        Hooking.OnGripDetached -= OnGripDetached;
        // Retire clears effects and bindings before the overlay, voices and settings are disposed.
        Retire();
        Hooks.Mod = null;
        overlay.Dispose();
        voices.Dispose();
        settings?.Dispose();
    }

    // True when this area is allowed to run this frame. A bind error stops
    // the bind only, so a fault in one place does not stop the others.
    private bool Open(Area a, double now) => now >= pausedUntil[(int)a];

    private void Report(Area a, Exception e)
    {
        // The error count per area never resets, so the thresholds apply over the whole session.
        int count = ++errors[(int)a];
        pausedUntil[(int)a] = Native.Now + ErrorPause;

        // Errors 1 to 3 log in full, 4 to 49 are silent, and then 50, 100 and so on log a short
        // warning.
        if (count <= 3)
        {
            LoggerInstance.Error($"{a} error {count} (paused for {ErrorPause} s, then retried): {e}");
        }
        else if (count % 50 == 0)
        {
            LoggerInstance.Warning($"{a} has failed {count} times. Latest: {e.Message}");
        }

        // A bad binding must not keep stale effects on screen.
        if (a == Area.Screen)
        {
            DropFeedback();
        }
    }

    private void DropFeedback()
    {
        // shown is cleared first, so a throw in the cleanup still lets the next Present start from
        // scratch.
        shown = false;

        try
        {
            overlay.Unbind();
            muffle.Release();
            voices.Unbind();
        }
        catch (Exception e)
        {
            LoggerInstance.Warning($"Feedback cleanup: {e.Message}");
        }

        // Zeroing nextCamera makes the next Rebind look for the camera straight away.
        nextCamera = 0;
    }

    public override void OnUpdate()
    {
        try
        {
            // The menu install is tried every frame, outside the level gate, so the menu can
            // appear while loading.
            settings?.TryInstall();
        }
        catch (Exception e)
        {
            Report(Area.Menu, e);
        }

        // Frame time and clock are read once, so every area this frame sees the same moment.
        float frame = Native.FrameSeconds();
        double now = Native.Now;

        // Between levels the player is gone, so the world is not sensed.
        if (!levelOpen)
        {
            return;
        }

        if (now >= nextBind && Open(Area.Bind, now))
        {
            // The next time is set before Rebind, so a throw still waits BindInterval, on top of
            // the error pause.
            nextBind = now + BindInterval;

            try
            {
                Rebind(now);
            }
            catch (Exception e)
            {
                Report(Area.Bind, e);
            }
        }

        // Told every second whether anything is actually running.
        if (now >= nextStatus)
        {
            nextStatus = now + StatusInterval;
            RefreshStatus();
        }

        // Off means nothing runs by itself at all.
        if (!settings!.Profile.Enabled || dead)
        {
            // Pending hand releases are dropped while off or dead, so they do not fire later.
            letLeft = letRight = null;
            if (shown)
            {
                HideFeedback();
            }
            return;
        }

        // Letting go happens outside the fixed step, between physics steps.
        if (letLeft is not null || letRight is not null)
        {
            if (Open(Area.Body, now))
            {
                try
                {
                    LetGo();
                }
                catch (Exception e)
                {
                    // Queued releases are dropped after a failure so they do not throw again every
                    // frame.
                    letLeft = letRight = null;
                    Report(Area.Body, e);
                }
            }
        }

        // A zero frame time skips the simulation, since nothing advanced.
        if (frame > 0f && Open(Area.Body, now))
        {
            try
            {
                Advance(now, frame);
            }
            catch (Exception e)
            {
                Report(Area.Body, e);
            }
        }

        if (Open(Area.Screen, now))
        {
            try
            {
                Present(now, frame);
            }
            catch (Exception e)
            {
                Report(Area.Screen, e);
            }
        }
    }

    private void Advance(double now, float dt)
    {
        Profile p = settings!.Profile;
        // The order matters. Concussion, aftermath and splatter tick first, so the checks below
        // see their updated phase.
        concussion.Tick(dt);
        aftermath.Tick(dt);
        splatter.Tick(dt);

        // Pain fades by 1.5 per second. Full pain is gone in about 0.67 s unless something raises
        // it again.
        pain = MathF.Max(0f, pain - 1.5f * dt);

        if (collapse.Active)
        {
            switch (collapse.Tick(dt))
            {
                case Swelling.Kill:
                    Kill();
                    break;
                case Swelling.Survived:
                    Survive();
                    break;
            }
        }

        // The face counts as covered only while the crablet hooks work and the setting is on.
        bool covered = crabletHooks && p.Crablet && FaceCovered();

        Breath breath = airway.Tick(dt, covered, Physiology.BreathHold(p.FemaleBody));
        switch (breath)
        {
            case Breath.Gasp:
                voices.Play(Cue.Gasp, 0.5f);
                // A gasp after more than half the oxygen debt also frightens, scaled by the debt.
                if (airway.Debt > 0.5f)
                {
                    Fright(airway.Debt);
                }
                break;
            case Breath.Blackout:
                Unconscious("out of air");
                break;
            case Breath.Injury:
                Injure(1, "lack of oxygen");
                break;
        }

        if (p.Brain && injury.Tick(dt, ref rng))
        {
            Seizure();
        }

        float innerBleed = 0f;
        if (p.Internal && rupture.Active)
        {
            // Lying still or sitting lets the rupture heal rather than worsen, as the tick's
            // second argument.
            Inside inside = rupture.Tick(dt, still || seated, ref rng);
            if (inside != default)
            {
                OnRupture(inside);
            }
            innerBleed = rupture.Rate;
        }

        // The body can feel its footing only when it is not blacked out, out of air, collapsing,
        // seizing, fainted, in arrest or torn.
        bool senseTouch = concussion.Phase != Phase.Blackout && !airway.Out && !collapse.Active && !injury.Seizing;
        if (senseTouch)
        {
            Pulse heartStage = circulation.Stage;
            senseTouch = heartStage != Pulse.Fainted && heartStage != Pulse.Arrest && heartStage != Pulse.Torn;
        }
        bool standing = senseTouch && rig is not null;

        // Ticking while a rush is active lets a rush finish even after the setting is turned off.
        if (p.HeadRush || headRush.Active)
        {
            RushEvent rush = headRush.Tick(dt, headHeight, onFloor && standing && !seated, p.FemaleBody, bleeding.Lost, ref rng);
            if (rush != default)
            {
                OnRush(rush);
            }
        }

        if ((p.Panic && p.FemaleBody) || panic.Active)
        {
            PanicEvent panicEvent = panic.Tick(dt);
            if (panicEvent != default)
            {
                OnPanic(panicEvent);
            }
        }

        squeamish.Tick(dt);

        if (p.Cyst && p.FemaleBody)
        {
            CystEvent cystEvent = cyst.Tick(dt, still || seated, ref rng);
            if (cystEvent != default)
            {
                OnCyst(cystEvent);
            }
            innerBleed += cyst.Rate;
            pain = MathF.Max(pain, cyst.Pain);
        }

        // Bleeding also ticks when only internal or cyst blood is flowing, even with the bleeding
        // setting off.
        if (p.Bleeding || innerBleed > 0)
        {
            LocalRig? local = rig;
            // Pressing the chest is checked only while there is a bleeding rate, which saves the
            // rig query otherwise.
            bool pressed = bleeding.Rate > 0 && local is not null && local.Alive && local.PressingChest();
            Bleed burden = bleeding.Tick(dt, pressed, innerBleed, Physiology.BloodVolume(p.FemaleBody));
            if (burden == Bleed.Death)
            {
                BledOut(now);
            }

            // bledOutAt set by BledOut: 4 s later, if the player is still not dead, the bleeding
            // is marked survived.
            if (bledOutAt > 0 && now > bledOutAt + SurviveWait)
            {
                bledOutAt = 0;
                bleeding.Survived();
            }

            dripIn -= dt;
            // An arterial bleed splashes 0.04 of blood every 1.5 to 3.5 s, with the delay drawn
            // fresh each time.
            if (bleeding.Arterial && dripIn <= 0)
            {
                dripIn = rng.Range(1.5f, 3.5f);
                Spatter(0.04f);
            }
        }

        if (p.Fractures)
        {
            int knit = fractures.Tick(dt);
            if (knit != 0)
            {
                Knitted(knit);
            }

            // Delayed releases fire once their time passes, and GiveWay zeroes the time again.
            if (leftGiveAt > 0 && now >= leftGiveAt)
            {
                GiveWay(true);
            }

            if (rightGiveAt > 0 && now >= rightGiveAt)
            {
                GiveWay(false);
            }
        }

        bool alert = concussion.Phase != Phase.Blackout && !airway.Out && !collapse.Active && !injury.Seizing && rig is not null && !stroke.Active;
        // The heart ticks when the cardiac setting is on or an event is active. Menu tests
        // therefore run to their end even with cardiac off. New natural attacks need the setting
        // and an alert player.
        if (p.Cardiac || circulation.Active)
        {
            float displayed;
            LocalRig? local = rig;
            displayed = local is not null && local.Alive ? local.HealthFraction : 1f;
            float shockStress = Circulation.Stress(bleeding.Lost, displayed, airway.Debt, injury.Grade, aftermath.Active);
            HeartEvent heartEvent = circulation.Tick(dt, shockStress, still || seated, p.Cardiac && alert, p.FemaleBody, ref rng);
            if (heartEvent != default)
            {
                OnHeart(heartEvent);
            }
        }

        if (p.Tear && p.FemaleBody)
        {
            // Exertion can tear the artery only while the player is alert and no heart event is
            // active.
            if (exertion.Tick(dt, Exertion.Effort(speed, pain), alert && !circulation.Active, ref rng))
            {
                circulation.Tear();
                OnHeart(HeartEvent.Attack);
            }
        }

        if (p.Stroke)
        {
            // The stroke tick may start a new stroke only when the player is bound and none of
            // these other states hold.
            bool busy = concussion.Phase == Phase.Blackout || airway.Out || collapse.Active || injury.Seizing || circulation.Active;
            float displayed;
            LocalRig? local = rig;
            displayed = local is not null && local.Alive ? local.HealthFraction : 1f;
            float shockStress = Circulation.Stress(bleeding.Lost, displayed, airway.Debt, injury.Grade, aftermath.Active);
            StrokeEvent strokeEvent = stroke.Tick(dt, shockStress, !busy && rig is not null, ref rng);
            if (strokeEvent != default)
            {
                OnStroke(strokeEvent);
            }
        }

        if (p.Breathing && p.Sounds && p.Voice != Voice.Off)
        {
            Breathe(dt);
        }

        // The demo steps while the body simulation runs, so it waits while the mod is off or the
        // player dead.
        if (demo >= 0 && now >= demoAt)
        {
            NextDemo(now);
        }
    }

    private void Breathe(float dt)
    {
        Profile p = settings!.Profile;
        float displayed, heartFraction;
        LocalRig? local = rig;
        displayed = local is not null && local.Alive ? local.HealthFraction : 1f;
        // Breathing follows whichever is faster, the heart's state or panic's breathing.
        heartFraction = MathF.Max(Lungs.Heart(in circulation), panic.Breath);
        float demand = Lungs.Demand(bleeding.Lost, displayed, pain, airway.Debt, speed, heartFraction, p.IdleBreathing && p.Voice == Voice.Female, Physiology.LungCapacity(p.FemaleBody));
        Airflow flow = Lungs.Flow(in airway, in circulation, in collapse, in stroke);

        switch (lungs.Tick(dt, demand, flow, ref rng))
        {
            case BreathCue.In:
                voices.Play(Cue.BreatheIn, 0.6f * lungs.Gain);
                break;
            case BreathCue.Out:
                // Most effort breaths sound fine: a whimper is not every breath.
                if (Hurting && rng.Next() < 0.2f && !Speechless && Native.Now >= voiceAt)
                {
                    Say(Cue.Whimper, 0.5f + 0.4f * lungs.Gain);
                }
                else
                {
                    voices.Play(Cue.BreatheOut, 0.75f * lungs.Gain);
                }
                break;
            case BreathCue.Agonal:
                voices.Play(Cue.Gasp, 0.4f);
                break;
        }
    }

    /// <summary>
    /// Any broken arm, over 30% blood lost, an active internal bleed, an active cyst or pain above
    /// half counts as hurting.
    /// </summary>
    private bool Hurting => fractures.Any || bleeding.Lost > 0.3f || rupture.Stage == Gut.Bleeding || cyst.Active || pain > 0.5f;

    private void NextDemo(double now)
    {
        // Waits for the voices to bind, and gives up once the demo's time is up.
        if (!voices.Bound)
        {
            demoAt = now + BindInterval;
            // The demo waits for the voices to bind for up to 3 s after TestVoice, then stops.
            if (now > demoUntil)
            {
                demo = -1;
            }
            return;
        }

        voices.Play(Demo[demo], 0.9f);
        demo++;
        demoAt = now + DemoGap;
        // After the tenth cue the demo ends.
        if (demo >= Demo.Length)
        {
            demo = -1;
        }
    }

    private bool Speechless
    {
        get
        {
            Pulse heartStage = circulation.Stage;
            // A stroke on the right side, while strokes are enabled, also silences the voice.
            return concussion.Phase == Phase.Blackout || airway.Out || collapse.Active || injury.Seizing || heartStage == Pulse.Fainted || heartStage == Pulse.Arrest || heartStage == Pulse.Torn || stroke.Collapsed || (settings!.Profile.Stroke && stroke.Active && !stroke.Left);
        }
    }

    private void Say(Cue cue, float gain)
    {
        double now = Native.Now;
        // Voice lines are spaced at least 0.6 s apart. Callers zero voiceAt to push an urgent line
        // through.
        if (Speechless || now < voiceAt)
        {
            return;
        }

        voiceAt = now + VoiceGap;
        voices.Play(cue, gain);
    }

    private void Present(double now, float dt)
    {
        Profile profile = settings!.Profile;
        float displayed;
        LocalRig? local = rig;
        displayed = local is not null && local.Alive ? local.HealthFraction : 1f;
        Spells spells = Spells.Of(headRush, panic);
        senses = Senses.Compose(concussion, aftermath, airway, injury, collapse, bleeding, circulation, stroke, spells, pain, displayed);
        // The composed heart rate is adjusted for physiology before any mute below.
        senses.HeartBpm = Physiology.Pulse(senses.HeartBpm, profile.FemaleBody);

        if (!profile.Muffle)
        {
            senses.Muffle = 0f;
        }
        if (!profile.Sounds)
        {
            // With sounds off, ringing and heartbeat are zeroed, which lets senses.Any go false
            // when only they were active.
            senses.Tinnitus = senses.HeartBpm = senses.HeartGain = 0f;
        }

        bool blood = profile.Blood && splatter.Visible;
        // With nothing to show, feedback is hidden once, and shown keeps later frames from
        // repeating it.
        if (!senses.Any && !blood)
        {
            if (shown)
            {
                HideFeedback();
            }

            return;
        }

        shown = true;

        // The heart clock ticks every shown frame. It drives the overlay's pulse and the heartbeat
        // sound on each beat.
        bool beat = heart.Tick(dt, senses.HeartBpm);

        if (blood)
        {
            overlay.Show(in senses, in splatter, profile.Opacity, heart.Pulse);
        }
        else
        {
            // An empty splatter keeps other overlay effects while hiding the blood.
            Splatter none = default;
            overlay.Show(in senses, in none, profile.Opacity, heart.Pulse);
        }

        // A muffle that failed to engage is retried every BindInterval while muffling is wanted.
        if (senses.Muffle > 0f && !muffle.Engaged && now >= nextMuffle)
        {
            nextMuffle = now + BindInterval;
            EngageMuffle();
        }
        // The level is set every frame, including 0, once there is nothing to muffle.
        muffle.Set(senses.Muffle);

        if (senses.Audible && !voices.Bound && now >= nextVoices)
        {
            nextVoices = now + BindInterval;
            BindVoices();
        }
        voices.Ring(senses.Tinnitus);

        if (beat)
        {
            voices.Play(Cue.Heartbeat, 0.6f * senses.HeartGain);
        }
    }

    private void EngageMuffle() => muffle.TryEngage(headset.Current);

    private void BindVoices() => voices.Bind(headset.Current, settings!.Profile.Speaker.Set);

    private void HideFeedback()
    {
        shown = false;
        overlay.Hide();
        muffle.Release();
        voices.Silence();
        heart.Reset();
    }

    public override void OnFixedUpdate()
    {
        // Sensing needs an open level and a bound rig. The Sense area's own error pause applies
        // after that.
        if (!levelOpen || rig is null)
        {
            return;
        }

        if (!Open(Area.Sense, Native.Now))
        {
            return;
        }

        try
        {
            Step();
        }
        catch (Exception e)
        {
            Report(Area.Sense, e);
        }
    }

    private void Step()
    {
        LocalRig? local = rig;
        if (local is null)
        {
            return;
        }

        // The body is gone: forget it, along with the health reading and the
        // saved position that belonged to it.
        if (!local.Alive)
        {
            // Forget also clears dead, so a vanished body never leaves sensing waiting.
            Forget();
            return;
        }

        // Waiting for the body to come back up.
        if (dead)
        {
            return;
        }

        double now = Native.Now;
        float dt = Native.FixedSeconds();
        // Counts fixed steps for the status line, which reports when none ran in the last second.
        steps++;

        // An avatar change drops the rig and returns, so the rest of this step does not read the
        // old body.
        if (local.AvatarChanged)
        {
            OnAvatarChanged(now);
            return;
        }

        bool teleport = local.TeleportQueued;
        // A teleport is handled once, on the step it first appears queued.
        if (teleport && !teleportSeen)
        {
            OnTeleport(local.ManagerId);
        }

        teleportSeen = teleport;

        // Sitting down or getting up must not read as an impact.
        bool sits = local.Seated;
        if (sits != seated)
        {
            OnSeatChanged(sits, now);
        }

        // Without the contact hook, the contacts are read from the rig each step.
        if (!contactHook)
        {
            float head, rest;
            local.Contacts(out head, out rest);
            // Contacts keep their peak until Sense consumes them, across steps that add more.
            contactHead = MathF.Max(contactHead, head);
            contactBody = MathF.Max(contactBody, rest);
        }

        // Off means nothing here is sensed: the health is not polled and no
        // fall or blow is judged.
        if (!settings!.Profile.Enabled)
        {
            return;
        }

        PollHealth(local, now);
        Sense(local, now, dt);
    }

    private void Sense(LocalRig local, double now, float dt)
    {
        local.Position(out Vec3 position);
        local.Velocities(out Vec3 headVelocity, out Vec3 hips, out Vec3 joint);

        // Speed is the hips' velocity. Below 0.6 m/s the body counts as still, which heals
        // ruptures and cysts and rests the heart.
        speed = hips.Length;
        still = speed < 0.6f;
        headHeight = local.HeadHeight;
        onFloor = local.Grounded;

        // A jump in position is a warp, not an impact.
        if (primed)
        {
            // Further than the body could have moved this step, plus a margin.
            float limit = 1.25f + hips.Length * dt;
            // Written as a negated <=, so a NaN distance also counts as a warp.
            if (!((position - lastPosition).Length <= limit))
            {
                grace.Open(Grace.Warp, now);
            }
        }
        lastPosition = position;
        primed = true;

        // A flying gun in flight, or with no-clip on, opens the flight grace.
        if (Flying(leftGun) || Flying(rightGun))
        {
            grace.Open(Grace.Flight, now);
        }

        // The pending jolt from damage or an imminent death is taken and cleared.
        float jolt = pending;
        pending = 0f;

        // A head contact of 2 or more marks the head as struck for the next 0.15 s.
        if (contactHead >= 2f)
        {
            headUntil = now + DamageMemory;
        }

        bool head = now < headUntil;

        bool grounded = local.Grounded;

        // Damage during a grace period is not an impact.
        if (grace.BlocksDamage(now))
        {
            jolt = 0f;
        }

        if (grace.BlocksMotion(now))
        {
            sensor.Reset();
            fall.Reset();
        }
        else
        {
            // The strongest reading counts, and it is a head strike when the
            // sensor says the head drove it.
            Evidence evidence = new()
            {
                HeadContact = contactHead,
                BodyContact = contactBody,
                Damaged = now < damageUntil,
                Grounded = grounded,
            };
            float sensed = sensor.Sample(headVelocity, hips, joint, evidence, dt, settings.Profile.Sensitivity);
            // The sensed reading replaces the jolt only if stronger, and only then can it add
            // head-driven.
            if (sensed > jolt)
            {
                jolt = sensed;
                head |= sensor.HeadDriven;
            }

            // Nothing that happens seated is a fall.
            if (seated)
            {
                fall.Reset();
            }
            else
            {
                float fell = fall.Tick(grounded, position.Y, hips.Y, dt);
                if (fell > 0 && settings.Profile.Falls && !collapse.Active)
                {
                    Landed(local, fell, now);
                }
            }
        }

        // Contacts are cleared after use, so each step reads its own peaks.
        contactHead = contactBody = 0f;

        if (collapse.Active)
        {
            return;
        }

        // Vulnerabilities from brain injury and a recent concussion scale the jolt. Anything left
        // below 1 is ignored.
        jolt *= injury.Vulnerability * aftermath.Vulnerability;
        if (jolt < 1f)
        {
            return;
        }

        Outcome outcome = concussion.Hit(jolt, settings.Profile.Duration);
        if (outcome != default)
        {
            Concussed(outcome, jolt, head);
        }
    }

    /// <summary>
    /// A gun is flying when no-clip is on or its target speed or acceleration is at least 0.05 in
    /// either direction.
    /// </summary>
    private static bool Flying(FlyingGun? gun) => Native.Live(gun) && (gun!._noClipping || MathF.Abs(gun._targetSpeed) >= 0.05f || MathF.Abs(gun._targetAcceleration) >= 0.05f);

    private void Landed(LocalRig local, float height, double now)
    {
        float fraction = FallDamage.Fraction(height);
        // !(fraction > 0) also rejects NaN. A second landing within 0.5 s of the last one is
        // ignored.
        if (!(fraction > 0) || now < fellAt + 0.5)
        {
            return;
        }

        fellAt = now;
        voices.Play(Cue.Thud, 0.5f + 0.5f * MathF.Min(1f, fraction));
        // A crack is added from 20% damage. Its gain is 0.5 + fraction, capped at 1.
        if (fraction >= 0.2f)
        {
            voices.Play(Cue.Crack, MathF.Min(1f, 0.5f + fraction));
        }

        // Below full health, the fall hurts by its fraction. From a quarter up the player cries.
        // For example, 0.3 gives a cry at 0.72.
        if (fraction < 1f)
        {
            Say(fraction >= 0.25f ? Cue.Cry : Cue.Grunt, 0.6f + 0.4f * fraction);

            LoggerInstance.Msg($"Fell {height:0.0} m: {fraction * 100f:0}% damage.");
            // Bone and organ trauma is scaled by 1.3, then Harm's own damage arrives without a
            // second trauma roll.
            BodyTrauma(1.3f * fraction);
            Harm(local, fraction);
            return;
        }

        LoggerInstance.Msg($"Fatal fall: {height:0.0} m.");
        Spatter(1f);
        pain = 1f;
        concussion.Clear();
        // A fatal fall starts a severity 4.8 concussion before the lethal hurt.
        concussion.Hit(4.8f, settings.Profile.Duration);
        Unconscious("fatal fall");

        killing = true;
        try { Harm(local, 10f); }
        finally { killing = false; }
    }

    private void Concussed(Outcome outcome, float severity, bool head)
    {
        Profile profile = settings.Profile;
        // The second-impact roll is evaluated before head is checked, so its random draw is taken
        // even when the head was not struck.
        bool collapses = SecondImpact.Triggers(profile.SecondImpact, outcome, in aftermath, rng.Next()) & head;
        // The seizure draw is taken before the aftermath starts, so both random draws happen every
        // time.
        float seizure = rng.Next();

        aftermath.Begin(severity, outcome == Outcome.Knockout, Physiology.ConcussionScale(profile.FemaleBody));
        pain = MathF.Max(pain, 0.6f);

        // Only a knockout goes further. A lesser outcome only leaves the aftermath and pain.
        if (outcome != Outcome.Knockout)
        {
            return;
        }

        if (!head)
        {
            // A body knockout passes some force to the bones and organs. For example, severity 3.2
            // gives 0.5.
            BodyTrauma(0.25f * severity / 1.6f);
        }

        Unconscious("knocked out");
        if (collapses)
        {
            StartCollapse();
        }
        else if (profile.Brain && seizure < BrainInjury.Chance(severity, head))
        {
            // A severity of 3.2 or more costs two grades, and less costs one.
            Injure(severity >= 3.2f ? 2 : 1, head ? "a blow to the head" : "a violent impact");
        }
    }

    private void Unconscious(string why)
    {
        // With hand drop off or no live rig, nothing is queued.
        if (!settings.Profile.Drop || rig is null || !rig.Alive)
        {
            return;
        }

        // The hands let go on the next update.
        letLeft = letRight = why;
    }

    // Lets go of what the hands are holding.
    private void LetGo()
    {
        string? left = letLeft;
        string? right = letRight;
        // Both reasons are taken and cleared before releasing, so a throw cannot release the same
        // hand every frame.
        letLeft = letRight = null;

        LocalRig? local = rig;
        if (local is null || !local.Alive)
        {
            return;
        }

        if (left is not null)
        {
            Released(local, true, left);
        }

        if (right is not null)
        {
            Released(local, false, right);
        }
    }

    private void Released(LocalRig local, bool left, string why)
    {
        // Release returns a name for what was held, or null when the hand held nothing.
        string? thing = local.Release(left);

        if (local.GrabLocked(left))
        {
            LoggerInstance.Warning($"The {Side(left)} hand has a grab lock set by the game or another mod.");
        }

        if (thing is null)
        {
            return;
        }

        LoggerInstance.Msg($"Let go of {thing} with the {Side(left)} hand ({why}).");

        // Reasons are matched against the shared constants that GiveWay sets.
        if (why == BrokenArm)
        {
            pain = MathF.Max(pain, 0.8f);
            voices.Play(Cue.Crack, 0.55f);
        }
        else if (why == Paralysed)
        {
            pain = MathF.Max(pain, 0.3f);
        }
    }

    // Backs out of anything the hands were holding. Reports whether anything
    // let go, and whether a game-side lock still holds a hand, which is
    // outside this mod's reach: it sets no locks and clears no locks it did not set.
    private void UnstickHands()
    {
        LocalRig? local = rig;
        if (local is null || !local.Alive)
        {
            LoggerInstance.Msg("Unstick Hands: no player bound yet.");
            return;
        }

        LoggerInstance.Msg($"Unstick Hands. Left hand: {local.HandState(true)}. Right hand: {local.HandState(false)}.");
        string? left = local.Release(true);
        string? right = local.Release(false);
        LoggerInstance.Msg($"Unstick Hands: {(left is null && right is null ? "neither hand held anything the game knows of." : $"let go of {left ?? "nothing"} (left) and {right ?? "nothing"} (right).")}");
        if (local.GrabLocked(true) || local.GrabLocked(false))
        {
            LoggerInstance.Warning("A hand has a grab lock set by the game or another mod. This mod never sets or clears it.");
        }
    }

    private void Seizure()
    {
        LoggerInstance.Msg("Seizure from brain damage.");
        Unconscious("seizure");
    }

    private void Injure(int grades, string cause)
    {
        // With the brain setting off, or when the injury takes no new grade, nothing is logged or
        // shown.
        if (!settings.Profile.Brain || !injury.Injure(grades, ref rng))
        {
            return;
        }

        LoggerInstance.Msg($"Brain damage from {cause}: now {injury.Grade}.");
        settings.ShowCondition(injury.Grade);
    }

    private void StartCollapse()
    {
        LoggerInstance.Msg("Second impact syndrome: the brain is swelling.");
        concussion.Clear();
        collapse.Begin();
    }

    private void Kill()
    {
        LocalRig? local = rig;
        if (local is null || !local.Alive)
        {
            return;
        }

        // Harm for ten times maximum health kills. killing stops the hooks from treating it as a
        // new wound or impact.
        killing = true;
        try { Harm(local, 10f); }
        finally { killing = false; }
    }

    private void OnDeathImminent(RigManager manager)
    {
        // Imminent death for the local player, outside grace and outside the mod's own kill,
        // queues a severity 3.2 jolt for the next Sense step.
        if (dead || killing || !IsLocal(manager) || !settings!.Profile.Enabled || grace.BlocksDamage(Native.Now))
        {
            return;
        }

        pending = MathF.Max(pending, 3.2f);
    }

    private void OnDeath(RigManager manager)
    {
        if (!IsLocal(manager))
        {
            return;
        }

        // Death clears acute effects and lasting injuries, and shows the cleared brain grade. dead
        // then stops sensing until revival.
        ClearAcute();
        injury.Clear();
        bleeding.Clear();
        fractures.Clear();
        bledOutAt = 0;
        settings!.ShowCondition(injury.Grade);
        dead = true;
    }

    private void OnResurrected(RigManager manager)
    {
        if (IsLocal(manager))
        {
            Revive();
        }
    }

    private void Revive()
    {
        dead = false;
        // Revival opens the respawn grace, so the respawn is not sensed as a blow.
        Quiet(Grace.Respawn, Native.Now);
    }

    private void OnLevelLoading(LevelInfo level)
    {
        levelOpen = false;
        Retire();
    }

    private void OnLevelLoaded(LevelInfo level)
    {
        Retire();
        // Error pauses are lifted on a new level, so every area starts at once.
        Array.Clear(pausedUntil);
        dead = false;
        levelOpen = true;
    }

    private void OnLevelUnloaded()
    {
        // The player still standing in an open level means this was not ours.
        if (levelOpen)
        {
            LocalRig? local = rig;
            // An unload while our player is still live and active in an open level is treated as
            // not ours and ignored.
            if (local is not null && local.Alive && Native.Same(Player.RigManager, local.Manager) && local.Manager.isActiveAndEnabled)
            {
                return;
            }
        }

        levelOpen = false;
        Retire();
    }

    private void Rebind(double now)
    {
        PhysicsRig? physics = Player.PhysicsRig;
        LocalRig? bound = rig;
        // A rig bound to a dead body, or to a physics rig other than the current one, is dropped
        // before binding again.
        if (bound is not null && (!bound.Alive || !Native.Live(physics) || physics!.Pointer != bound.Id))
        {
            Forget();
        }

        LocalRig? current = rig;
        if (current is not null)
        {
            // Health alive again while marked dead revives, for resurrection without the event.
            if (dead && current.HealthAlive)
            {
                Revive();
            }
        }
        else
        {
            rig = LocalRig.TryBind();
            LocalRig? fresh = rig;
            if (fresh is not null)
            {
                seated = fresh.Seated;
                // A fresh bind starts under grace, with the seat state read first, so it does not
                // look like a seat change.
                Quiet(Grace.Bind, now);
                LoggerInstance.Msg("Bound to the local player.");

                try
                {
                    headRush.Clear();
                    // OnAvatar returns true when the avatar brings its own voice and body
                    // settings. Menu errors stay in the Menu area.
                    if (settings!.OnAvatar(fresh.AvatarKey()))
                    {
                        LoggerInstance.Msg($"This avatar's voice: {settings.Profile.Voice}{(settings.Profile.FemaleBody ? ", female physiology." : ".")}");
                    }
                }
                catch (Exception e)
                {
                    Report(Area.Menu, e);
                }
            }
        }

        // Voices bind as soon as a camera is known, without waiting for the two-second camera
        // interval.
        if (!voices.Bound && settings!.Profile.Sounds && headset.Current is not null)
        {
            BindVoices();
        }

        // Once the overlay is bound, the camera is looked for only every two seconds. Until then
        // every bind tick looks.
        if (overlay.Bound && now < nextCamera)
        {
            return;
        }

        nextCamera = now + CameraInterval;
        headset.Discover();
        if (headset.Current is null)
        {
            overlay.Unbind();
            voices.Unbind();
            Waiting("no eye camera yet");
            return;
        }

        if (voices.Bound || settings!.Profile.Sounds)
        {
            BindVoices();
        }

        if (overlay.Bind(headset.Current))
        {
            // The attach is logged once per change, not on each rediscovery.
            if (overlayReason != "ok")
            {
                LoggerInstance.Msg($"Screen effects attached: {overlay.Description}.");
            }

            overlayReason = "ok";
            return;
        }

        Waiting(overlay.Reason);
    }

    private void Waiting(string reason)
    {
        // The same waiting reason is logged only once in a row.
        if (reason == overlayReason)
        {
            return;
        }

        overlayReason = reason;
        LoggerInstance.Warning($"Screen effects are waiting: {reason}.");
    }

    private void RefreshStatus()
    {
        int newSteps = steps - stepsSeen;
        stepsSeen = steps;

        // The first failing condition wins: loading, then no player, then no screen, then no
        // physics steps.
        Status state = !levelOpen ? Status.Loading
            : rig is null ? Status.NoPlayer
            : !overlay.Bound ? Status.NoScreen
            : newSteps == 0 ? Status.NoSteps
            : Status.Working;

        int total = 0;
        foreach (int count in errors)
        {
            total += count;
        }

        // Status is shown only when the state or error total changes, or the screen's waiting
        // reason changes.
        if (state == lastState && total == lastErrors && (state != Status.NoScreen || overlayReason == lastReason))
        {
            return;
        }

        lastState = state;
        lastErrors = total;
        lastReason = overlayReason;
        ShowStatus(state, total);
    }

    private void ShowStatus(Status state, int total)
    {
        string text = state switch
        {
            Status.Loading => "loading",
            Status.NoPlayer => "waiting for player",
            Status.NoScreen => "screen: " + overlayReason,
            Status.NoSteps => "no physics steps",
            _ => "all working",
        };

        if (total > 0)
        {
            text += $" ({total} errors, see log)";
        }

        status = text;
        settings!.ShowStatus(text);
        LoggerInstance.Msg($"Status: {text}");
    }
}
