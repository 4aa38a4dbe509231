/*
 * Applies menu changes and runs the menu's clear, heal and test actions. OnSettingsChanged matches
 * each switched-off option with clearing the state it drives, and rebinds the voices when the
 * speaker set changes. ClearAcute, Quiet, Retire and Forget are layered resets. ClearAcute ends
 * acute effects, Quiet resets sensing and opens a grace window, Forget drops the bound rig and
 * calls Quiet, and Retire does all of these and unbinds the overlay, voices and headset.
 */
using BoneLib;
using UnityEngine;

namespace ImpactBlackout;

public sealed partial class ImpactBlackoutMod
{
    private void OnSettingsChanged()
    {
        Profile p = settings!.Profile;

        if (!p.Enabled)
        {
            // Turning the mod off ends every acute effect at once.
            ClearAcute();
        }

        if (!p.Muffle)
        {
            muffle.Release();
        }

        voices.Mix = Mix.From(p);

        if (!p.Sounds)
        {
            voices.Silence();
        }

        // A new speaker set only reaches the sound source through a bind.
        if (voices.Bound && voices.Set != p.Speaker.Set)
        {
            voices.Unbind();
            // nextBind = 0 runs Rebind on the next update, and it binds voices again with the new
            // set when sounds are on.
            nextBind = 0;
        }

        if (!p.Breathing || p.Voice == Voice.Off)
        {
            lungs.Clear();
        }

        if (!p.Crablet)
        {
            Array.Clear(crablets);
        }

        if (!p.SecondImpact)
        {
            collapse.Clear();
        }

        if (!p.Bleeding)
        {
            bleeding.Clear();
        }

        if (!p.Blood)
        {
            splatter.Clear();
        }

        // An active event caused by a tear is cleared when the tear option is off. An event from
        // any other cause, or none, is cleared when cardiac is off.
        if (circulation.Active ? circulation.FromTear ? !p.Tear : !p.Cardiac : !p.Cardiac)
        {
            circulation.Clear();
        }

        if (!p.Tear || !p.FemaleBody)
        {
            exertion.Rest();
        }

        if (!p.Cyst || !p.FemaleBody)
        {
            cyst.Clear();
        }

        if (!p.HeadRush)
        {
            headRush.Clear();
        }

        if (!p.Panic)
        {
            panic.Clear();
        }

        if (!p.Fractures)
        {
            fractures.Clear();
            leftGiveAt = rightGiveAt = 0;
        }

        if (!p.Internal)
        {
            rupture.Clear();
        }

        if (!p.Stroke)
        {
            stroke.Clear();
        }

        // Brain damage is cleared only when there is some, and the menu shows the cleared grade.
        if (!p.Brain && injury.Grade != Grade.None)
        {
            injury.Clear();
            settings.ShowCondition(injury.Grade);
        }
    }

    private void ClearNow()
    {
        ClearAcute();
    }

    // Puts the body right without waiting, hands back with it.
    private void HealInjuries()
    {
        // Brain injury and fractures, which ClearAcute leaves, are cleared too, and queued
        // releases are dropped.
        ClearAcute();
        fractures.Clear();
        rupture.Clear();
        bleeding.Clear();
        stroke.Clear();
        exertion.Clear();
        cyst.Clear();
        leftGiveAt = rightGiveAt = 0;
        letLeft = letRight = null;
        LoggerInstance.Msg("All injuries healed.");
        injury.Clear();
        settings.ShowCondition(injury.Grade);
    }

    private void TestBlood()
    {
        if (!settings!.Profile.Enabled)
        {
            return;
        }

        pain = 1f;
        Spatter(0.35f);
        // Zeroing nextCamera makes the next Rebind look for the camera straight away, so the test
        // can attach the overlay.
        nextCamera = 0;
        voices.Play(Cue.Crack, 0.8f);
        LoggerInstance.Msg($"Test: blood and pain. Status: {status}{(overlay.Bound ? ", " + overlay.Description : "")}.");
    }

    private void TestVoice()
    {
        if (!settings!.Profile.Enabled)
        {
            return;
        }

        Profile p = settings.Profile;
        nextCamera = 0;
        if (p.Sounds && !voices.Bound && headset.Current is not null)
        {
            BindVoices();
        }

        // The demo starts at the first cue and has 3 s to wait for binding.
        demo = 0;
        demoAt = Native.Now;
        demoUntil = demoAt + 3;

        LoggerInstance.Msg(
            !p.Sounds ? "Test: voice. Injury sounds are off (Audio page)." :
            p.Voice == Voice.Off ? "Test: voice. The voice is Off (Voice & Body page)." :
            $"Test: voice ({p.Voice}{(p.Voice == Voice.Female ? ", " + p.Tone : "")}){(voices.Bound ? "." : ": still binding.")}");
    }

    private void TestKnockout()
    {
        if (!settings!.Profile.Enabled)
        {
            return;
        }

        concussion.Clear();
        // Severity 4.8 × 0.4 = 1.92, and the aftermath is started as a knockout with the same
        // severity.
        concussion.Hit(4.8f * 0.4f, settings.Profile.Duration);
        aftermath.Begin(4.8f * 0.4f, true, Physiology.ConcussionScale(settings.Profile.FemaleBody));
        pain = 1f;
        Spatter(0.2f);
        LoggerInstance.Msg($"Test: knockout. Status: {status}.");
    }

    // Ends every acute effect. Lasting marks are deliberately left alone.
    private void ClearAcute()
    {
        concussion.Clear();
        aftermath.Clear();
        airway.Clear();
        collapse.Clear();
        splatter.Clear();
        bleeding.Clear();
        circulation.Clear();
        exertion.Rest();
        cyst.Clear();
        panic.Clear();
        headRush.Clear();
        rupture.Clear();
        stroke.Clear();
        lungs.Clear();
        demo = -1;
        leftGiveAt = rightGiveAt = 0;
        letLeft = letRight = null;
        // Brain injury and fractures are not touched here.
        fall.Reset();

        shock.Reset();
        Array.Clear(crablets);
        pain = pending = 0f;
        bledOutAt = 0;
        // killing is reset too, in case a lethal hurt was cut short.
        killing = false;
        try
        {
            HideFeedback();
        }
        catch (Exception e)
        {
            // A hide failure counts as a Screen error, which also drops the bindings.
            Report(Area.Screen, e);
        }
    }

    private void Quiet(Grace g, double now)
    {
        grace.Open(g, now);
        sensor.Reset();
        fall.Reset();
        // primed = false makes the next Sense step skip the warp check, since there is no valid
        // last position.
        primed = false;
        contactHead = contactBody = pending = 0f;
        damageUntil = headUntil = 0;
    }

    private void Retire()
    {
        // Acute effects end before the bindings they feed are dropped.
        ClearAcute();

        try
        {
            overlay.Unbind();
            voices.Unbind();
        }
        catch (Exception e)
        {
            LoggerInstance.Warning($"Feedback cleanup: {e.Message}");
        }

        headset.Forget();
        overlayReason = "";
        Forget();
    }

    private void Forget()
    {
        rig = null;
        leftGun = rightGun = null;
        Array.Clear(crablets);
        Array.Clear(refused);
        shock.Reset();
        // dead is cleared with the rig, so a fresh bind starts sensing at once.
        dead = seated = teleportSeen = false;
        watch.Reset();
        nextBind = 0;
        // Even after forgetting, the next bind starts under grace.
        Quiet(Grace.Bind, Native.Now);
    }
}
