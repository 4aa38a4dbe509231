/*
 * Handles the body's injuries: damage from the game's hook and from health polling, the mod's own
 * harm, broken arms, hidden internal bleeding, cysts, head rushes, panic and crablets on
 * the face. Both damage paths meet in Wounded. Wounded raises pain, splashes blood, starts
 * bleeding, rolls for bone and organ trauma, plays a voice cue and feeds the shock that becomes
 * the next jolt. Harm is the single way the mod hurts the player itself. It sets selfHarm while
 * hurting and resyncs the health watch afterwards, so its own damage is never counted as a second
 * wound. Crablets are kept in a four-slot table, with a short ring of recently refused ones. The
 * menu trigger methods here share one guard pattern and then call the same handler a natural event
 * would.
 */
using Il2CppSLZ.Bonelab;
using Il2CppSLZ.Marrow;

namespace ImpactBlackout;

public sealed partial class ImpactBlackoutMod
{
    private void TriggerArm()
    {
        if (!settings.Profile.Enabled || dead || !settings.Profile.Fractures)
        {
            return;
        }

        // Bit 1 is the left arm and bit 2 the right, as Arms shows. One side is picked 50/50.
        int bits = fractures.Set(rng.Next() < 0.5f ? Fractures.Left : Fractures.Right);
        // If the chosen arm gives no new bits, both arms are tried, so the test still breaks
        // something when one side is already broken.
        if (bits == 0)
        {
            bits = fractures.Set(Fractures.Both);
        }

        if (bits != 0)
        {
            ArmsBroke(bits);
        }
    }

    private void TriggerInternal()
    {
        if (!settings.Profile.Enabled || dead || !settings.Profile.Internal || rupture.Active)
        {
            return;
        }

        // The injury stays hidden for 5 s before symptoms, as the log line says.
        rupture.Hide(5f);
        LoggerInstance.Msg("Test: internal bleeding starts in 5 s.");
    }

    private void TriggerFaint()
    {
        if (!settings.Profile.Enabled || dead || circulation.Active)
        {
            return;
        }

        // Forcing the faint stage and then calling the handler makes the test read the same as a
        // natural faint.
        circulation.Force(Pulse.Faint);
        OnHeart(HeartEvent.Faint);
    }

    private void TriggerTear()
    {
        if (!settings.Profile.Enabled || dead || circulation.Active)
        {
            return;
        }

        circulation.Tear();
        OnHeart(HeartEvent.Attack);
    }

    private void TriggerAttack()
    {
        if (!settings.Profile.Enabled || dead || circulation.Active)
        {
            return;
        }

        // When the body is female, 60% of forced attacks are the atypical kind. Otherwise the
        // attack is never atypical.
        circulation.Force(Pulse.Angina, settings.Profile.FemaleBody && rng.Next() < Circulation.AtypicalChance);
        OnHeart(HeartEvent.Attack);
    }

    private void Survive()
    {
        // Second impact survival costs three brain-injury grades and leaves a severity 3.2
        // concussion, chosen from the current duration profile.
        Injure(3, "second impact syndrome");
        concussion.Clear();
        concussion.Hit(3.2f, settings.Profile.Duration);
    }

    private void BledOut(double now)
    {
        LoggerInstance.Msg("Bled out.");
        // bledOutAt starts the SurviveWait clock in Advance. If the body is still alive 4 s later,
        // the bleeding is marked as survived.
        bledOutAt = now;
        Unconscious("bled out");

        LocalRig? local = rig;
        if (local is null || !local.Alive)
        {
            return;
        }

        // killing makes OnDamage and OnDeathImminent ignore this lethal hurt. The finally resets
        // it even if the hurt throws.
        killing = true;
        try { Harm(local, 10f); }
        finally { killing = false; }
    }

    /// <summary>
    /// Checks every slot rather than stopping at the first hit, so all detached crablets are pruned
    /// in one pass.
    /// </summary>
    private bool FaceCovered()
    {
        bool covered = false;
        for (int i = 0; i < MaxCrablets; i++)
        {
            BehaviourCrablet? crab = crablets[i];
            if (crab is null)
            {
                continue;
            }

            if (Native.HeadMounted(crab))
            {
                covered = true;
            }
            else
            {
                // Detached or destroyed: stop counting it.
                crablets[i] = null;
            }
        }
        return covered;
    }

    internal void OnCrablet(BehaviourCrablet crab)
    {
        // Every gate must pass. If the crablet hooks are missing, the player is unbound or dead,
        // no level is open, or the mod or crablet setting is off, the attach is ignored.
        if (!crabletHooks || rig is null || dead || !levelOpen || !settings.Profile.Enabled || !settings.Profile.Crablet || !Native.HeadMounted(crab))
        {
            return;
        }

        nint id = crab.Pointer;
        // A crablet already held in a slot is not added twice. Pointers identify them across
        // calls.
        for (int i = 0; i < MaxCrablets; i++)
        {
            BehaviourCrablet? held = crablets[i];
            if (held is not null && held.Pointer == id)
            {
                return;
            }
        }

        double now = Native.Now;
        // A crablet refused in the last RefuseSeconds is not checked again until its time runs
        // out.
        for (int i = 0; i < refused.Length; i++)
        {
            if (refused[i] == id && now < refusedUntil[i])
            {
                return;
            }
        }

        TrackCrablet(crab, id, now);
    }

    private void TrackCrablet(BehaviourCrablet crab, nint id, double now)
    {
        LocalRig? local = rig;
        if (local is null || !local.Alive)
        {
            return;
        }

        try
        {
            // A crablet mounted on some other head is put in the refused ring. With eight entries,
            // the ninth refusal overwrites the oldest.
            if (!local.OnOurFace(crab))
            {
                refused[refusedNext] = id;
                refusedUntil[refusedNext] = now + RefuseSeconds;
                refusedNext = (refusedNext + 1) % refused.Length;
                return;
            }

            LoggerInstance.Msg("A crablet is on your face.");
            // It takes the first free slot. With all four slots full, a further crablet is logged
            // but not tracked.
            for (int i = 0; i < MaxCrablets; i++)
            {
                if (crablets[i] is null)
                {
                    crablets[i] = crab;
                    return;
                }
            }
        }
        catch (Exception e)
        {
            Report(Area.Body, e);
        }
    }

    internal void OnCrabletLetGo(BehaviourCrablet crab)
    {
        // Every slot holding the same pointer is cleared.
        if (crab is null)
        {
            return;
        }

        nint id = crab.Pointer;
        for (int i = 0; i < MaxCrablets; i++)
        {
            BehaviourCrablet? held = crablets[i];
            if (held is not null && held.Pointer == id)
            {
                crablets[i] = null;
            }
        }
    }

    private void OnAvatarChanged(double now)
    {
        rig = null;
        // Crablets held on the old avatar no longer apply. nextBind = 0 makes Rebind run on the
        // next update.
        Array.Clear(crablets);
        nextBind = 0;
        Quiet(Grace.Avatar, now);
    }

    private void OnSeatChanged(bool sits, double now)
    {
        seated = sits;
        // The grace window stops the seat change from being sensed as an impact.
        Quiet(Grace.Seat, now);
    }

    private bool IsLocal(RigManager? manager)
    {
        LocalRig? local = rig;
        // A manager counts as local only when it is live and its pointer matches the one the bound
        // rig recorded.
        return local is not null && Native.Live(manager) && manager!.Pointer == local.ManagerId;
    }

    private void OnDamage(RigManager manager, float amount)
    {
        try
        {
            // !(amount > 0) also rejects NaN, which a plain amount <= 0 test would let through.
            if (!(amount > 0) || dead || !IsLocal(manager))
            {
                return;
            }

            LocalRig? local = rig;
            if (local is null || !Native.Live(local.Health))
            {
                return;
            }

            double now = Native.Now;
            // The watch is credited before any gate below, so the amount is recorded even when it
            // goes no further.
            watch.Credit(amount, now);

            // Our own hurt calls and the dying state come back through here.
            if (killing || !settings.Profile.Enabled || grace.BlocksDamage(now))
            {
                return;
            }

            // The wound is expressed as a fraction of maximum health. With a maximum of 100, a hit
            // of 25 becomes 0.25.
            float maximum = local.Health!.max_Health;
            if (!(maximum > 0))
            {
                return;
            }

            // trauma is false for the mod's own hurt, because Harm sets selfHarm while it runs.
            Wounded(local, amount / maximum, now, !selfHarm);
        }
        catch (Exception e)
        {
            Report(Area.Body, e);
        }
    }

    private void PollHealth(LocalRig local, double now)
    {
        Health? health = local.Health;
        if (!Native.Live(health))
        {
            return;
        }

        float maximum = health!.max_Health;
        // Poll returns health lost that the damage hook did not report. It is judged as a wound
        // with trauma.
        float lost = watch.Poll(health.curr_Health, maximum, now);
        if (lost > 0 && !killing && !dead && !grace.BlocksDamage(now))
        {
            Wounded(local, lost / maximum, now, true);
        }
    }

    private void Harm(LocalRig local, float fraction)
    {
        selfHarm = true;
        try { local.Hurt(fraction); }
        finally
        {
            selfHarm = false;
            if (Native.Live(local.Health))
            {
                // Our own hurt must not read as a new wound on the next poll.
                watch.Sync(local.Health!.curr_Health);
            }
        }
    }

    private void Wounded(LocalRig local, float lost, double now, bool trauma)
    {
        // NaN, infinite or non-positive fractions are dropped, so no state below takes a bad
        // number.
        if (!float.IsFinite(lost) || lost <= 0)
        {
            return;
        }

        // damageUntil tells the trauma sensor that damage arrived in the last 0.15 s.
        damageUntil = now + DamageMemory;
        // Pain is raised to 0.35 + 3 × lost, capped at 1. For example, 0.1 lost gives 0.65, and
        // 0.25 lost caps at 1.
        pain = MathF.Max(pain, MathF.Min(1f, 0.35f + 3f * lost));
        Spatter(lost);

        if (settings.Profile.Bleeding)
        {
            bleeding.Wound(lost, ref rng);
        }

        // Our own harm has already dealt its trauma.
        if (trauma)
        {
            BodyTrauma(lost);
        }

        if (settings.Profile.Grunts && lost >= 0.05f)
        {
            // Only wounds of at least 5% speak. From 20% up it is a cry. The gain is 0.55 + 2 ×
            // lost, so 0.1 lost grunts at 0.75.
            Say(lost >= 0.2f ? Cue.Cry : Cue.Grunt, 0.55f + 2f * lost);
        }

        Health? health = local.Health;
        float maximum = Native.Live(health) ? health!.max_Health : 0f;
        // The current health fraction falls back to 1 when health cannot be read.
        float fraction = maximum > 0 ? health!.curr_Health / maximum : 1f;
        // The shock's result is kept as the largest pending jolt, which Sense reads on its next
        // step.
        pending = MathF.Max(pending, shock.Add(lost, fraction, now, settings.Profile.Sensitivity));

        Profile profile = settings.Profile;
        if (!profile.FemaleBody)
        {
            return;
        }

        // Fright fires only when this wound carried health across 20%. For example, at 0.15 after
        // losing 0.1, it was 0.25 before.
        if (fraction < 0.2f && fraction + lost >= 0.2f)
        {
            Fright(1f);
        }

        // The blood faint rolls only while no heart event is active, so it never replaces one
        // already running.
        if (profile.BloodFaint && !circulation.Active && !dead && squeamish.Roll(lost, ref rng))
        {
            LoggerInstance.Msg("The sight of your own blood: your pulse drops and the world goes gray.");
            circulation.Force(Pulse.Faint);
            OnHeart(HeartEvent.Faint);
        }
    }

    private void BodyTrauma(float force)
    {
        Profile profile = settings.Profile;

        if (profile.Fractures)
        {
            // Bone fragility depends on physiology. Each set bit is a newly broken arm.
            int bits = fractures.Break(force, ref rng, Physiology.BoneFragility(profile.FemaleBody));
            if (bits != 0)
            {
                ArmsBroke(bits);
            }
        }

        if (profile.Internal && rupture.Injure(force, ref rng))
        {
            LoggerInstance.Msg($"Hidden internal injury: symptoms in about {(int)rupture.Delay} s.");
        }

        // A cyst can burst only with a female body and the cyst setting on.
        if (profile.Cyst && profile.FemaleBody && cyst.Injure(force, ref rng))
        {
            OnCyst(CystEvent.Burst);
        }
    }

    private void Fright(float strength)
    {
        Profile profile = settings.Profile;
        // Panic from a fright needs both the panic setting and a female body. The roll decides if
        // it comes, after a delay.
        if (profile.Panic && profile.FemaleBody && panic.Fright(strength, ref rng))
        {
            LoggerInstance.Msg("That was close. Panic is coming in a few seconds.");
        }
    }

    private void OnRush(RushEvent e)
    {
        if (e == RushEvent.Rush)
        {
            LoggerInstance.Msg("Head rush: you stood up too fast.");
            return;
        }

        // Any rush event other than a plain Rush forces a faint, unless a heart event is already
        // active.
        LoggerInstance.Msg("Head rush: you stood up too fast, and you are going down.");
        if (!circulation.Active)
        {
            circulation.Force(Pulse.Faint);
            OnHeart(HeartEvent.Faint);
        }
    }

    private void OnPanic(PanicEvent e)
    {
        if (e == PanicEvent.Onset)
        {
            LoggerInstance.Msg("Panic attack: your heart pounds, you cannot get enough air, the world closes in. It will pass.");
            voices.Play(Cue.Gasp, 0.7f);
        }
        else
        {
            LoggerInstance.Msg("The panic has passed.");
        }
    }

    private void TriggerRush()
    {
        if (!settings.Profile.Enabled || dead || headRush.Active)
        {
            return;
        }

        headRush.Force();
        OnRush(RushEvent.Rush);
    }

    private void TriggerPanic()
    {
        if (!settings.Profile.Enabled || dead || panic.Active)
        {
            return;
        }

        // The test starts panic with no delay and a 60 s length, taken from the two arguments. No
        // onset message is logged here; Advance's panic tick reports the events.
        panic.Begin(0f, 60f);
    }

    private void OnCyst(CystEvent e)
    {
        switch (e)
        {
            case CystEvent.Burst:
                // A severe cyst adds the hard-bleeding words to the message.
                LoggerInstance.Msg($"A cyst on your {Side(cyst.Left)} ovary has burst{(cyst.Severe ? " and is bleeding hard" : "")}. Hold still, or the bleeding into your belly will not stop.");
                pain = 1f;
                voiceAt = 0;
                Say(Cue.Cry, 1f);
                break;
            case CystEvent.Wave:
                Say(Cue.Groan, 0.6f + 0.4f * cyst.Pain);
                break;
            case CystEvent.Doubled:
                LoggerInstance.Msg("A wave of pain doubles you over.");
                voiceAt = 0;
                Say(Cue.Cry, 0.9f);
                // Doubling over makes the hands let go like a blackout does.
                Unconscious("doubled over in pain");
                break;
            case CystEvent.Shoulder:
                LoggerInstance.Msg($"A sharp pain in your {Side(cyst.Left)} shoulder: blood is pooling under your diaphragm.");
                voiceAt = 0;
                Say(Cue.Groan, 1f);
                break;
            case CystEvent.Stopped:
                LoggerInstance.Msg("The bleeding from the cyst has stopped. The cramps will ease over a minute.");
                break;
            case CystEvent.Ended:
                LoggerInstance.Msg("The cramps have passed.");
                break;
        }
    }

    private void TriggerCyst()
    {
        if (!settings.Profile.Enabled || dead || cyst.Active)
        {
            return;
        }

        // The side is picked 50/50, and one burst in three is severe.
        cyst.Burst(rng.Next() < 0.5f, rng.Next() < Cyst.SevereChance, ref rng);
        OnCyst(CystEvent.Burst);
    }

    /// <summary>
    /// Bits 3, 1 and any other value map to both, left and right.
    /// </summary>
    private static string Arms(int bits) => bits == Fractures.Both ? "Both arms are" : bits == Fractures.Left ? "Your left arm is" : "Your right arm is";

    private void ArmsBroke(int bits)
    {
        LoggerInstance.Msg($"{Arms(bits)} broken. That hand cannot hold anything for four minutes.");
        pain = 1f;
        voices.Play(Cue.Crack, 1f);
        voiceAt = 0;
        Say(Cue.Cry, 1f);

        // Each broken side lets go on its own.
        if ((bits & Fractures.Left) != 0) { GiveWay(true); }
        if ((bits & Fractures.Right) != 0) { GiveWay(false); }
    }

    // Makes the hand let go, for a broken arm or a stroke's paralysis.
    private void GiveWay(bool left)
    {
        // Clearing the give-at time stops Advance from calling this again for the same side.
        if (left) { leftGiveAt = 0; }
        else { rightGiveAt = 0; }

        // With no rig there is no hand to release, so no reason is recorded.
        if (rig is null)
        {
            return;
        }

        // The reason is a shared constant, and Released compares against it to pick the pain and
        // sound. A broken arm wins when fractures are on, and otherwise the reason is paralysis.
        string why = settings.Profile.Fractures && fractures.Broken(left) ? BrokenArm : Paralysed;
        if (left) { letLeft = why; }
        else { letRight = why; }
    }

    /// <summary>
    /// Bit values map the same way as Arms.
    /// </summary>
    private void Knitted(int bits) => LoggerInstance.Msg((bits == Fractures.Both ? "Both arms have" : bits == Fractures.Left ? "Your left arm has" : "Your right arm has") + " healed.");

    private void OnRupture(Inside e)
    {
        switch (e)
        {
            case Inside.Onset:
                LoggerInstance.Msg("You are bleeding internally. Lie still, or bleed out.");
                pain = MathF.Max(pain, 0.7f);
                voices.Play(Cue.Cough, 0.8f);
                // Coughing up blood adds a small spatter: 0.06 at onset and 0.05 per cough.
                Spatter(0.06f);
                break;
            case Inside.Cough:
                voices.Play(Cue.Cough, 0.7f);
                pain = MathF.Max(pain, 0.4f);
                Spatter(0.05f);
                break;
            case Inside.Stopped:
                LoggerInstance.Msg("The internal bleeding has stopped.");
                break;
        }
    }
}
