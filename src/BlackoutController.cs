/*
 * Drives a timed blackout effect as a state machine: the Start methods (Start, StartTrauma,
 * StartFaint, StartHeadRush) set a Stage and its timing, and each Tick advances the Stage from the
 * current time and writes a BlackoutFrame of visual and audio levels for other code to read. Tick
 * also drains a random faint budget and starts head rushes on its own when nothing else is running
 * and the retrigger cooldown in _acceptAfter has passed. CollapseAt turns the same state into a
 * CollapseMotor value, and PauseAt shifts every stored timestamp so paused time is not counted.
 * GaspSerial, WakeSerial and MotorWakeSerial only move forward, so a reader can spot a new gasp or
 * wake by comparing them with the last value it saw.
 */
using System;
using UnityEngine;
using Random = System.Random;

namespace ImpactBlackout;

/// <summary>
/// Impact blackouts go SnapIn, Unconscious, Groggy; breath holds go BreathClosing, then BreathHeld
/// once oxygen reaches zero; faints go FaintProdrome, FaintUnconscious, Groggy; HeadRush returns
/// straight to Clear.
/// </summary>
public enum BlackoutStage { Clear, SnapIn, Unconscious, BreathHeld, BreathClosing, FaintProdrome, FaintUnconscious, Groggy, HeadRush }

internal sealed class BlackoutController
{
    public BlackoutStage Stage { get; private set; } = BlackoutStage.Clear;
    public BlackoutFrame Frame { get; private set; } = BlackoutFrame.Clear;
    public int GaspSerial { get; private set; }
    public float GaspStrength { get; private set; }
    public int WakeSerial { get; private set; }
    public int MotorWakeSerial { get; private set; }
    /// <summary>
    /// Tick sets this back to infinity on every call. It then holds the exact time left during a
    /// prodrome, or an estimate from the faint budget while the character is idle.
    /// </summary>
    public float SecondsUntilFaint { get; private set; } = float.PositiveInfinity;
    public float WakeAge => _wakeSeconds;
    public bool HasEffect => Stage != BlackoutStage.Clear || Frame.RingGain > 0 || Frame.BreathingGain > 0;
    /// <summary>
    /// A negative value means no tick since the last Reset, so the next Tick uses a delta of zero.
    /// </summary>
    private double _lastTick = -1;
    private double _lastWake = double.NegativeInfinity;
    /// <summary>
    /// Only _groggyFinishedAt starts at infinity; the other three start at 0. Infinity keeps the
    /// post-collapse hold in CanStart and CollapseAt open until a Groggy stage has really finished.
    /// </summary>
    private double _startedAt, _acceptAfter, _nextHeadRush, _groggyFinishedAt = double.PositiveInfinity;
    /// <summary>
    /// Budget units that the random-faint rate drains each second; a faint starts when the budget
    /// reaches zero.
    /// </summary>
    private float _faintBudget = NextFaintBudget();
    private float _faintWarning, _severity, _snapDuration, _holdDuration, _breathDeficit, _lockedSeconds;
    private BlackoutFrame _recoveryOrigin;
    private bool _fullRecovery;
    private float _recoveryStrength, _recoveryProgress, _wakeSeconds;
    private const float BuckleSeconds = 1.15f;
    private bool _recoveringFromFaint;
    private bool _forcedBlackout, _microsleep, _forcePhysical;
    private bool _physicalCollapseEntered, _cumulativeTrauma;
    private float _postGroggyHold;
    public const float WakeDarkSeconds = 1.5f;

    /// <summary>
    /// A hold that is already running may go on even while CanStart is false; a new hold needs the
    /// same conditions as any other start.
    /// </summary>
    public bool CanHoldBreath(double now) => Stage is BlackoutStage.BreathHeld or BlackoutStage.BreathClosing || CanStart(now);
    /// <summary>
    /// The pattern binds first, so this reads (Clear or HeadRush) and cooldown passed and, after a
    /// physical collapse, the Groggy end time plus PostGroggyRagdollHoldSeconds has also passed.
    /// </summary>
    public bool CanStart(double now) => Stage is BlackoutStage.Clear or BlackoutStage.HeadRush && now >= _acceptAfter && (!_physicalCollapseEntered || now >= _groggyFinishedAt + _postGroggyHold);
    /// <summary>
    /// True only for a cumulative trauma with a hold of at least 12 s, once the screen is near
    /// black and at least 3 s of the hold phase have passed.
    /// </summary>
    public bool TraumaApneaAt(double now) => _cumulativeTrauma && _holdDuration >= 12 && Stage == BlackoutStage.Unconscious && Frame.BlackAlpha >= .98f && now - _startedAt - _snapDuration >= 3;
    /// <summary>
    /// Moves every stored timestamp forward by the time since the last tick, so a pause freezes the
    /// timing. For example, last tick 10 and a call at 12.5 add 2.5, and a snap that started at 9
    /// now counts as started at 11.5. Infinite timestamps stay as they are.
    /// </summary>
    public double PauseAt(double now)
    {
        var delta = _lastTick < 0 || now <= _lastTick ? 0 : now - _lastTick;
        _lastTick = now;
        _startedAt += delta; _acceptAfter += delta; _nextHeadRush += delta;
        if (double.IsFinite(_lastWake)) _lastWake += delta;
        if (double.IsFinite(_groggyFinishedAt)) _groggyFinishedAt += delta;
        return delta;
    }
    public void Start(double now, float severity, ModPreferences preferences, bool allowMotorCollapse = false)
    {
        // A non-finite time leaves the current state untouched.
        if (!double.IsFinite(now)) return;
        // Reset keeps _acceptAfter, so an earlier, longer cooldown survives the max below. NaN
        // severity becomes 0. Unlike StartFaint, this method does not check CanStart.
        Reset(); _severity = float.IsFinite(severity) ? Mathf.Clamp01(severity) : 0; _startedAt = _lastTick = now;
        _acceptAfter = Math.Max(_acceptAfter, now + preferences.RetriggerCooldown);
        // Harder hits darken faster. Severity 0.5 gives a 0.35 s snap and a hold of about 0.5 +
        // 5.5 × 0.5^1.6 ≈ 2.3 s before HoldMultiplier.
        _snapDuration = Mathf.Lerp(.5f, .2f, _severity);
        // With MaxBlackoutAlpha 1, a full impact needs severity of about 0.974 or more. The onset
        // then stretches to BuckleSeconds so the motor buckle has time to play.
        if (allowMotorCollapse && preferences.ProgressiveCollapse && IsFullImpact(preferences.MaxBlackoutAlpha)) _snapDuration = BuckleSeconds;
        _holdDuration = Mathf.Lerp(.5f, 6, Mathf.Pow(_severity, 1.6f)) * preferences.HoldMultiplier; Stage = BlackoutStage.SnapIn;
    }
    public void StartTrauma(double now, float holdSeconds, ModPreferences preferences, bool allowMotorCollapse = false, bool forcePhysical = false, bool cumulative = false)
    {
        // Start gets allowMotorCollapse false so it cannot set the snap length; the snap length is
        // chosen below. The forced flag makes Tick peak at full black whatever MaxBlackoutAlpha
        // is.
        Start(now, 1, preferences, false); _forcedBlackout = true;
        // A hold under 1.3 s counts as a microsleep. It snaps in 0.07 s, recovers in 0.28 s
        // without a wake, gasp or collapse, and is skipped by CollapseAt.
        _forcePhysical = forcePhysical; _cumulativeTrauma = cumulative; _microsleep = holdSeconds < 1.3f; _holdDuration = holdSeconds;
        _snapDuration = _microsleep ? .07f : forcePhysical || allowMotorCollapse && preferences.ProgressiveCollapse ? BuckleSeconds : .24f;
    }
    public void StartFaint(double now)
    {
        if (!CanStart(now)) return;
        // Three seconds of warning come before full black; a new budget is drawn for the next
        // random faint.
        Reset(); _startedAt = _lastTick = now; _faintWarning = 3; _faintBudget = NextFaintBudget(); Stage = BlackoutStage.FaintProdrome;
    }
    public void StartHeadRush(double now)
    {
        if (!CanStart(now)) return;
        // Another head rush cannot start for 30 s; the effect itself runs for 27 s.
        Reset(); _startedAt = _lastTick = now; _nextHeadRush = now + 30; Stage = BlackoutStage.HeadRush;
    }

    public void Tick(double now, ModPreferences preferences, BreathFrame breath = default, PhysiologySample physiology = default, bool allowAmbientTriggers = true, float headRushScale = 1, bool stabilized = false)
    {
        // Time that is not finite or runs backwards clears the whole effect rather than trying to
        // extrapolate.
        if (!double.IsFinite(now) || now < _lastTick)
        {
            Reset();
            return;
        }

        var previous = _lastTick;
        var delta = previous < 0 ? 0 : (float)(now - previous);
        _lastTick = now;
        SecondsUntilFaint = float.PositiveInfinity;

        // An active breath hold takes priority over every other stage, but it can start only when
        // nothing else blocks CanStart.
        if (breath.Holding && CanHoldBreath(now))
        {
            // A new hold drops the microsleep, faint and forced-collapse flags of an earlier
            // blackout's recovery.
            if (Stage is not (BlackoutStage.BreathHeld or BlackoutStage.BreathClosing)) _microsleep = _recoveringFromFaint = _forcePhysical = false;
            TickBreath(breath.Oxygen, delta, physiology.Effort);
            return;
        }

        if (Stage is BlackoutStage.BreathHeld or BlackoutStage.BreathClosing)
        {
            var fromLocked = Stage == BlackoutStage.BreathHeld;
            // Letting go before the deficit reaches 0.015 ends the effect at once with no
            // recovery. A hold that reached BreathHeld gets a full wake.
            if (!fromLocked && _breathDeficit < .015f)
            {
                Reset();
                return;
            }

            BeginRecovery(Frame, fromLocked, _breathDeficit);
            // Only a deficit over 0.35 causes a gasp. Deficit 0.6 gives strength 0.35 + 0.65 × 0.6
            // = 0.74.
            if (_breathDeficit > .35f) SignalGasp(Mathf.Lerp(.35f, 1f, _breathDeficit));
            // The new recovery starts from its origin frame instead of using up this tick's time.
            delta = 0;
        }
        else if (Stage is BlackoutStage.SnapIn or BlackoutStage.Unconscious)
        {
            var peak = _forcedBlackout ? 1f : preferences.MaxBlackoutAlpha;
            var holdEnd = _startedAt + _snapDuration;
            var end = holdEnd + _holdDuration;
            if (now < holdEnd)
            {
                // The onset curve takes time normalised to 0..1 across the snap duration.
                Frame = ImpactOnset((float)(now - _startedAt) / _snapDuration, peak);
                return;
            }

            if (now < end)
            {
                Stage = BlackoutStage.Unconscious;
                Frame = ImpactHold((float)(now - holdEnd), peak);
            }
            else
            {
                // Recovery strength runs from 0.38 at severity 0 to 1 at severity 1.
                BeginRecovery(ImpactHold(_holdDuration, peak), !_microsleep, Mathf.Lerp(.38f, 1, _severity));
                if (_forcedBlackout && !_microsleep) SignalGasp(.9f);
                // Recovery only counts time after the hold ended. For example, previous 5.0, end
                // 5.1 and now 5.3 give 0.2 s.
                delta = (float)Math.Max(0, now - Math.Max(previous, end));
            }
        }
        else if (Stage is BlackoutStage.FaintProdrome or BlackoutStage.FaintUnconscious)
        {
            var peakAt = _startedAt + _faintWarning;
            var end = peakAt + preferences.FaintHoldDuration;
            // Stabilising during the prodrome, before the screen goes near black, cancels the
            // faint into a partial recovery and blocks new starts for 15 s.
            if (stabilized && Stage == BlackoutStage.FaintProdrome && now <= peakAt && Frame.BlackAlpha < .98f)
            {
                BeginRecovery(Frame, false, .55f);
                _acceptAfter = Math.Max(_acceptAfter, now + 15);
                return;
            }
            if (now < peakAt)
            {
                SecondsUntilFaint = (float)(peakAt - now);
                Frame = FaintWarning((float)(now - _startedAt) / _faintWarning);
                return;
            }

            var held = FaintHold((float)(now - peakAt));
            if (now < end)
            {
                Stage = BlackoutStage.FaintUnconscious;
                Frame = held;
            }
            else
            {
                // Marking the faint makes the finished recovery, or an Interrupt during it, apply
                // the 45 s cooldown.
                BeginRecovery(held, true, 1);
                _recoveringFromFaint = true;
                SignalGasp(.84f);
                delta = (float)Math.Max(0, now - Math.Max(previous, end));
            }
        }
        else if (allowAmbientTriggers && CanStart(now) && physiology.Ready)
        {
            if (preferences.RandomFaintEnabled)
            {
                // 1 just after a wake, falling linearly to 0 after 70 s. With no wake yet the
                // difference is infinite and clamps to 0.
                var aroused = (float)Math.Clamp(1 - (now - _lastWake) / 70, 0, 1);
                // Budget drained per second. With no fatigue, standing or arousal and an interval
                // of 10 minutes the rate is 1/600, so an average budget of 1 lasts about 10
                // minutes; full fatigue makes it 2.1/600.
                var rate = (1 + 1.1f * physiology.Fatigue * physiology.Fatigue + .65f * physiology.RecentStand + .38f * aroused) / (60 * preferences.FaintIntervalMinutes);
                // Capping delta at 0.25 s stops one long frame from draining a large share of the
                // budget; stabilising slows the drain to 12 %.
                _faintBudget -= Math.Min(delta, .25f) * rate * (stabilized ? .12f : 1f);
                if (_faintBudget <= 0)
                {
                    StartFaint(now);
                    SecondsUntilFaint = _faintWarning;
                    Frame = FaintWarning(0);
                    return;
                }
                // Time left in the budget at the current rate, plus the 3 s prodrome.
                SecondsUntilFaint = _faintBudget / rate + 3;
            }
            // _nextHeadRush spaces head rushes at least 30 s apart, and StartHeadRush checks
            // CanStart again.
            if (physiology.StoodUp && preferences.HeadRushEnabled && preferences.HeadRushIntensity > 0 && now >= _nextHeadRush) StartHeadRush(now);
        }

        if (Stage == BlackoutStage.HeadRush)
        {
            var dt = (float)(now - _startedAt);
            // After 27 s the stage clears and falls through, so the same tick already builds the
            // clear frame.
            if (dt < 27)
            {
                Frame = HeadRush(dt, Mathf.Clamp01(preferences.HeadRushIntensity * headRushScale), physiology);
                return;
            }
            Stage = BlackoutStage.Clear;
        }

        // Besides Groggy, this keeps fading a ring tail that outlasts the visual recovery after
        // the stage is already Clear.
        if (Stage is BlackoutStage.Groggy || Stage == BlackoutStage.Clear && Frame.RingGain > 0 && _wakeSeconds > 0)
            TickRecovery(now, delta, preferences);

        if (Stage == BlackoutStage.Clear)
        {
            var clear = Frame;
            // Exertion visuals fade in over 3 s after a wake; with no wake yet they are at full
            // strength.
            var presence = Ramp((float)(now - _lastWake), 0, 3);
            var exertion = Exertion(physiology, presence);
            // Keeps the ring tail written by TickRecovery, since Exertion starts from a clear
            // frame.
            exertion.RingGain = clear.RingGain;
            exertion.RingPitch = clear.RingPitch;
            Frame = exertion;
        }
    }

    public CollapseMotor CollapseAt(double now, ModPreferences settings, float oxygenDrainSeconds)
    {
        // Precedence gives (feature off and not forced) or microsleep. Either case also releases
        // any latched collapse.
        if (!settings.ProgressiveCollapse && !_forcePhysical || _microsleep)
        {
            _physicalCollapseEntered = false;
            return default;
        }
        _postGroggyHold = settings.PostGroggyRagdollHoldSeconds;
        // Pattern combinators bind tighter than &&, so this is near-black and one of the listed
        // stages. Reaching it latches _physicalCollapseEntered.
        if (Frame.BlackAlpha >= .98f && Stage is BlackoutStage.SnapIn or BlackoutStage.Unconscious
            or BlackoutStage.BreathClosing or BlackoutStage.BreathHeld or BlackoutStage.FaintProdrome or BlackoutStage.FaintUnconscious)
        {
            _physicalCollapseEntered = true;
            return new CollapseMotor(1, true);
        }
        // The latch holds the full collapse through Groggy, because _groggyFinishedAt is infinite
        // until then, and for the extra post-Groggy hold.
        if (_physicalCollapseEntered && now < _groggyFinishedAt + _postGroggyHold)
            return new CollapseMotor(1, true);

        _physicalCollapseEntered = false;
        switch (Stage)
        {
            case BlackoutStage.SnapIn when _forcedBlackout || IsFullImpact(settings.MaxBlackoutAlpha):
                // Before full black, the buckle tracks the time left until the snap ends.
                return new CollapseMotor(Buckle(_snapDuration - (float)(now - _startedAt)), false);
            case BlackoutStage.FaintProdrome:
                return new CollapseMotor(Buckle(_faintWarning - (float)(now - _startedAt)), false);
            case BlackoutStage.BreathClosing:
                // The time left for a breath hold is estimated from the remaining oxygen fraction
                // times the full drain time.
                return new CollapseMotor(Buckle((1 - _breathDeficit) * oxygenDrainSeconds), false);
            default:
                return default;
        }
    }

    /// <summary>
    /// Maps the time left to 1 - remaining / 1.15 before smoothing: 1.15 s left gives 0, 0.575 s
    /// gives 0.5, none gives 1.
    /// </summary>
    private static float Buckle(float remaining) => MotorRecovery.Smooth(1 - remaining / BuckleSeconds);
    private bool IsFullImpact(float maxAlpha) => Mathf.Lerp(.24f, 1, _severity) * maxAlpha >= .98f;

    private BlackoutFrame ImpactOnset(float time, float maxAlpha)
    {
        // Even severity 0 reaches 24 % of peak darkness.
        var targetSeverity = Mathf.Lerp(.24f, 1, _severity);
        var forward = Ramp(time, .66f, 1);
        // Darkness first rises to 0.38 by 52 % of the snap; the later forward ramp from 66 % lifts
        // it to full target.
        var earlyBlack = .38f * Ramp(time, 0, .52f);
        var narrowing = Ramp(time, .1f, .98f);
        var motion = Ramp(time, 0, .9f);
        return new BlackoutFrame(
            Mathf.Lerp(earlyBlack, 1, forward) * targetSeverity * maxAlpha,
            .4f * (1 - forward), Ramp(time, .12f, .78f) * targetSeverity * maxAlpha,
            Mathf.Lerp(BlackoutFrame.OpenRadius, BlackoutFrame.PinholeRadius, narrowing), Mathf.Lerp(1, 1 - .945f * targetSeverity, motion), .68f * targetSeverity * Ramp(time, .22f, .98f),
            1, targetSeverity * motion,
            Mathf.Lerp(85, 155, motion),
            forward * .85f) { PulseThrob = targetSeverity * motion };
    }

    private BlackoutFrame ImpactHold(float seconds, float maxAlpha)
    {
        var targetSeverity = Mathf.Lerp(.24f, 1, _severity);
        // Over 0.58 s the pounding onset settles, with heart rate falling from 155 to 60.
        var relax = Ramp(seconds, 0, .58f);
        return new BlackoutFrame(targetSeverity * maxAlpha, 0, targetSeverity * maxAlpha, BlackoutFrame.PinholeRadius, 1 - .945f * targetSeverity,
            targetSeverity * Mathf.Lerp(.68f, .19f, relax), 1, targetSeverity * Mathf.Lerp(1, .62f, relax),
            Mathf.Lerp(155, 60, relax), Mathf.Lerp(.85f, 1, relax));
    }

    private void TickBreath(float oxygen, float delta, float exertion)
    {
        // The deficit is saved so the release branch in Tick and CollapseAt can read it after this
        // tick.
        _breathDeficit = 1 - Mathf.Clamp01(oxygen);
        var rate = 115 + 33 * exertion;
        var spread = Mathf.Lerp(30, 12, exertion);
        if (oxygen <= 0)
        {
            // Locked time counts only while the stage was already BreathHeld, so it restarts from
            // 0 each time oxygen first hits zero.
            _lockedSeconds = Stage == BlackoutStage.BreathHeld ? _lockedSeconds + delta : 0;
            Stage = BlackoutStage.BreathHeld;
            var locked = Ramp(_lockedSeconds, 0, .75f);
            Frame = new BlackoutFrame(1, 0, 1, BlackoutFrame.PinholeRadius, .045f, Mathf.Lerp(.76f, .19f, locked), 1, Mathf.Lerp(1, .66f, locked), Mathf.Lerp(rate - spread, 60, locked), Mathf.Lerp(.85f, 1, locked));
            return;
        }

        Stage = BlackoutStage.BreathClosing;
        var deficit = _breathDeficit;
        // Darkening starts at a deficit of 0.35; a deficit of 0.5 gives about 0.12. Above 0.9 the
        // relapse ramp pushes it to full black.
        var baseSeverity = .43f * Ramp(deficit, .35f, .79f);
        var relapse = Ramp(deficit, .9f, 1);
        var tunnel = Ramp(deficit, .35f, .88f);
        var black = Mathf.Lerp(baseSeverity, 1, relapse);
        Frame = new BlackoutFrame(black, .39f * (1 - relapse), tunnel,
            Mathf.Lerp(BlackoutFrame.OpenRadius, BlackoutFrame.PinholeRadius, Ramp(deficit, .35f, .995f)),
            1 - .17f * Ramp(deficit, .04f, .35f) - .785f * Ramp(deficit, .29f, 1),
            .76f * Ramp(deficit, .35f, 1), 1, Ramp(deficit, 0, 1),
            Mathf.Lerp(82, rate, Ramp(deficit, .08f, .6f)) - spread * Ramp(deficit, .64f, 1),
            .85f * Ramp(deficit, .69f, 1)) { PulseThrob = Ramp(deficit, .2f, .73f) };
    }

    private static BlackoutFrame FaintWarning(float progress)
    {
        // Two waves of darkening: a first one up to 0.47, then a second from 78 % of the warning
        // that goes to full black.
        var first = .47f * Ramp(progress, .18f, .86f);
        var second = Ramp(progress, .78f, 1);
        var distress = Ramp(progress, 0, .55f);
        return new BlackoutFrame(Mathf.Lerp(first, 1, second), .39f * (1 - second), Ramp(progress, .27f, .87f),
            Mathf.Lerp(BlackoutFrame.OpenRadius, BlackoutFrame.PinholeRadius, Ramp(progress, .31f, .98f)), Mathf.Lerp(1, .065f, Ramp(progress, .19f, 1)),
            .69f * Ramp(progress, .48f, 1), 1, Ramp(progress, 0, .63f),
            Mathf.Lerp(78, 112, distress) - 57 * Ramp(progress, .7f, 1), second)
        {
            // Pulse and breathing build with distress and fade out as the second wave takes over.
            PulseThrob = distress * (1 - second),
            BreathingGain = .29f * distress * (1 - second),
            BreathingRate = Mathf.Lerp(16, 26, distress)
        };
    }

    private static BlackoutFrame FaintHold(float seconds)
    {
        // The faint hold relaxes over its first second and then stays steady at 55 bpm.
        var relax = Ramp(seconds, 0, 1);
        return new BlackoutFrame(1, 0, 1, BlackoutFrame.PinholeRadius, .065f, Mathf.Lerp(.69f, .16f, relax), 1, Mathf.Lerp(1, .51f, relax), 55, 1);
    }

    private static BlackoutFrame HeadRush(float seconds, float intensity, PhysiologySample physiology)
    {
        // The visual dimming rises from 7 to 10 s and fades by 24 s; the pulse rises over 12 s and
        // fades by 27 s. Both scale with intensity.
        var envelope = Ramp(seconds, 7, 10) * (1 - Ramp(seconds, 10, 24)) * intensity;
        var pulse = Ramp(seconds, 0, 12) * (1 - Ramp(seconds, 12, 27)) * intensity;
        return new BlackoutFrame(.39f * envelope, .42f, .54f * envelope, Mathf.Lerp(BlackoutFrame.OpenRadius, .61f, envelope),
            1 - .43f * envelope, .2f * envelope, 1, .74f * pulse, 72 + 38 * pulse, .3f * envelope)
        { PulseThrob = pulse, BreathingGain = .24f * pulse + .28f * physiology.Fatigue, BreathingRate = 16 + 11 * pulse + 12 * physiology.Effort };
    }

    private static BlackoutFrame Exertion(PhysiologySample physiology, float blend)
    {
        // blend scales every input, so exertion effects are zero right after a wake.
        var fatigue = physiology.Fatigue * blend;
        var effort = physiology.Effort * blend;
        var arousal = physiology.Arousal * blend;
        var tunnel = .26f * Ramp(fatigue, .45f, 1);
        var frame = BlackoutFrame.Clear;
        frame.TunnelAlpha = tunnel;
        frame.TunnelRadius = Mathf.Lerp(BlackoutFrame.OpenRadius, .98f, fatigue);
        frame.HeartBpm = 70 + 48 * effort + 39 * fatigue;
        frame.HeartGain = .65f * Ramp(arousal, .06f, .88f);
        frame.PulseThrob = arousal;
        frame.BreathingRate = 15 + 21 * effort + 10 * fatigue;
        frame.BreathingGain = .59f * Ramp(.58f * effort + .72f * fatigue, .06f, 1);
        return frame;
    }

    private void SignalGasp(float strength)
    {
        // Wraps to 1 instead of overflowing, so after overflow the serial never returns to 0.
        GaspSerial = GaspSerial == int.MaxValue ? 1 : GaspSerial + 1;
        GaspStrength = strength;
    }
    /// <summary>
    /// The sum of two uniform draws, from 0.55 to 1.45 and most likely near 1, so faint intervals
    /// cluster around the mean.
    /// </summary>
    private static float NextFaintBudget() => .55f + .45f * (Random.Shared.NextSingle() + Random.Shared.NextSingle());

    private void BeginRecovery(BlackoutFrame origin, bool full, float strength)
    {
        // The origin frame is a snapshot; every recovery curve blends from it toward clear.
        _recoveryOrigin = origin;
        _fullRecovery = full;
        _recoveryStrength = strength;
        _recoveryProgress = 0;
        _wakeSeconds = 0;
        Stage = BlackoutStage.Groggy;
        if (full)
        {
            // Only full recoveries count as wakes; a motor wake also needs the origin to have been
            // near black.
            WakeSerial++;
            if (origin.BlackAlpha >= .98f) MotorWakeSerial++;
        }
    }

    private void TickRecovery(double now, float delta, ModPreferences preferences)
    {
        _wakeSeconds += delta;
        // Microsleeps take 0.28 s, full recoveries the preferred duration, and partial ones 0.65
        // to 2.4 s depending on strength.
        var duration = _microsleep ? .28f : _fullRecovery ? preferences.RecoveryDuration : Mathf.Lerp(.65f, 2.4f, _recoveryStrength);
        var progress = _recoveryProgress = Mathf.Clamp01(_recoveryProgress + delta / duration);
        var o = _recoveryOrigin;
        // After a full near-black wake with WakeAudio on, the screen stays dark for
        // WakeDarkSeconds with ring and breathing muted.
        if (preferences.WakeAudio && _fullRecovery && o.BlackAlpha >= .98f && _wakeSeconds < WakeDarkSeconds)
        {
            var held = _recoveryOrigin; held.RingGain = 0; held.BreathingGain = 0;
            Frame = held;
            return;
        }
        if (preferences.WakeAudio && _fullRecovery && o.BlackAlpha >= .98f)
        {
            // Progress kept counting during the dark hold, so it is remapped. With a duration of 4
            // the delay is 0.375, and progress 0.5 becomes (0.5 - 0.375) / 0.625 = 0.2.
            var delay = Math.Min(.75f, WakeDarkSeconds / duration);
            progress = Mathf.Clamp01((progress - delay) / (1 - delay));
        }
        if (progress >= 1)
        {
            if (Stage == BlackoutStage.Groggy && _fullRecovery)
            {
                _lastWake = now;
                // Cooldown is 45 s after a faint, otherwise the retrigger cooldown but at least 3
                // s.
                _acceptAfter = Math.Max(_acceptAfter, now + (_recoveringFromFaint ? 45 : Math.Max(3, preferences.RetriggerCooldown)));
            }
            // Recorded only when leaving Groggy; it releases the collapse latch and the
            // post-collapse hold in CanStart.
            if (Stage == BlackoutStage.Groggy) _groggyFinishedAt = now;
            Stage = BlackoutStage.Clear;
            Frame = BlackoutFrame.Clear;
        }
        else
        {
            var baseBlack = o.BlackAlpha * (1 - Ramp(progress, 0, .32f));
            var veil = .36f * _recoveryStrength * Ramp(progress, 0, .15f) * (1 - Ramp(progress, .28f, 1));
            if (preferences.EyelidBlink && _fullRecovery)
            {
                // Two eyelid blinks, at 37 % and 68 % of progress, with the second at 65 %
                // strength.
                var blink = Blink(progress, .37f, .16f) + .65f * Blink(progress, .68f, .18f);
                baseBlack += (1 - baseBlack) * .54f * _recoveryStrength * blink;
            }
            var alpha = baseBlack + (1 - baseBlack) * veil;
            // Gray is the darkness-weighted mix of the origin's veil gray and the lighter recovery
            // veil.
            var gray = alpha > 0 ? (baseBlack * o.VeilGray + (1 - baseBlack) * veil * .48f) / alpha : 0;
            // A gasp adds up to 43 bpm centred at 26 % of progress.
            var gasp = _fullRecovery ? 43 * _recoveryStrength * Blink(progress, .26f, .5f) : 0;
            Frame = new BlackoutFrame(alpha, gray, o.TunnelAlpha * (1 - Ramp(progress, .47f, 1)),
                Mathf.Lerp(o.TunnelRadius, BlackoutFrame.OpenRadius, Ramp(progress, 0, .9f)), Mathf.Lerp(o.GameClarity, 1, Ramp(progress, 0, 1)), 0, 1,
                o.HeartGain * (1 - Ramp(progress, .16f, 1)), Mathf.Lerp(o.HeartBpm, 70, Ramp(progress, 0, 1)) + gasp,
                o.HeartMuffle * (1 - Ramp(progress, 0, .7f)))
            {
                PulseThrob = _fullRecovery ? _recoveryStrength * (1 - Ramp(progress, .28f, 1)) : 0,
                BreathingGain = .66f * _recoveryStrength * (1 - Ramp(progress, .06f, 1)),
                BreathingRate = Mathf.Lerp(34, 15, Ramp(progress, 0, 1))
            };
        }
        // Runs on every call, including after the stage has cleared. Full recoveries take 4 to 7 s
        // to fade the ring, partial ones the recovery duration.
        var resolve = _fullRecovery ? Mathf.Lerp(4, 7, _recoveryStrength) : duration;
        var resolveGain = _fullRecovery ? Mathf.Max(o.RingGain, _recoveryStrength * 88 / 100) : o.RingGain;
        // The ring gain rises to its wake level over 0.35 s, then fades out by resolve. At
        // strength 1 it peaks at the larger of the origin gain and 0.88 and is gone at 7 s.
        var ringGain = Mathf.Lerp(o.RingGain, resolveGain, Ramp(_wakeSeconds, 0, .35f)) * (1 - Ramp(_wakeSeconds, .35f, resolve));
        Frame = Frame with { RingGain = ringGain, RingPitch = Mathf.Lerp(o.RingPitch, .88f, Mathf.Clamp01(_wakeSeconds / resolve)) };
    }

    public void Interrupt(double now)
    {
        // An interrupted faint or faint recovery costs 45 s of cooldown; other deep stages cost 3
        // s. The max keeps any longer cooldown.
        if (Stage == BlackoutStage.FaintUnconscious || Stage == BlackoutStage.Groggy && _recoveringFromFaint)
            _acceptAfter = Math.Max(_acceptAfter, now + 45);
        else if (Stage is BlackoutStage.Unconscious or BlackoutStage.BreathHeld or BlackoutStage.Groggy)
            _acceptAfter = Math.Max(_acceptAfter, now + 3);
        Reset();
    }

    /// <summary>
    /// Clears the effect but keeps cooldowns, head rush spacing, the last wake time, the faint
    /// budget and the serials; ResetLevel clears those too.
    /// </summary>
    public void Reset()
    {
        Stage = BlackoutStage.Clear;
        Frame = BlackoutFrame.Clear;
        _lastTick = -1; _lockedSeconds = 0; _wakeSeconds = 0; _recoveringFromFaint = false; _forcedBlackout = _microsleep = _forcePhysical = false; _physicalCollapseEntered = _cumulativeTrauma = false;
        _groggyFinishedAt = double.PositiveInfinity;
        GaspStrength = 0;
        SecondsUntilFaint = float.PositiveInfinity;
    }
    public void ResetLevel() { Reset(); _acceptAfter = _nextHeadRush = 0; _lastWake = double.NegativeInfinity; _faintBudget = NextFaintBudget(); }

    /// <summary>
    /// A smoothstep between from and to. For example, Ramp(0.25, 0, 1) = 0.0625 × 2.5 = 0.156.
    /// </summary>
    private static float Ramp(float value, float from, float to)
    {
        var progress = Mathf.Clamp01((value - from) / (to - from));
        return progress * progress * (3 - 2 * progress);
    }
    /// <summary>
    /// A sin² bump of the given width centred at center, 1 at the centre and 0 outside half a width
    /// on each side; Blink(0.37, 0.37, 0.16) = 1.
    /// </summary>
    private static float Blink(float progress, float center, float width)
    {
        var value = (progress - center) / width + .5f;
        if (value <= 0 || value >= 1) return 0;
        var wave = Mathf.Sin(value * Mathf.PI);
        return wave * wave;
    }
}
