/*
 * Turns each heart event into a log message, pain, voice cues and follow-on effects. Events arrive
 * from the circulation's tick in Advance, and the menu triggers call this directly. Several
 * branches read the circulation's current kind, such as a tear or an atypical attack, to pick
 * their words, and the tear branches tell the exertion state that the tear has healed. Blackout, a
 * spread tear and arrest make the hands drop through Unconscious. Fatal ends in Kill,
 * and Survived leaves brain damage and a fresh concussion.
 */
using Il2CppSLZ.Bonelab;
using Il2CppSLZ.Marrow;

namespace ImpactBlackout;

public sealed partial class ImpactBlackoutMod
{
    private void OnHeart(HeartEvent e)
    {
        switch (e)
        {
            case HeartEvent.Faint:
                LoggerInstance.Msg("You feel faint.");
                break;
            case HeartEvent.Blackout:
                LoggerInstance.Msg("Fainted.");
                Unconscious("fainted");
                break;
            case HeartEvent.Attack:
                if (circulation.Torn)
                {
                    // A torn artery gets the loudest reaction. Full pain, a cry and a strong gasp.
                    LoggerInstance.Msg("An artery in your heart has torn. STOP MOVING: every second you move tears it further.");
                    pain = 1f;
                    // Zeroing voiceAt lifts the gap between voice lines, so the cry in Say is not
                    // dropped because of a recent grunt.
                    voiceAt = 0;
                    Say(Cue.Cry, 1f);
                    voices.Play(Cue.Gasp, 0.8f);
                }
                else if (circulation.Atypical)
                {
                    LoggerInstance.Msg("Heart attack, without the chest pain: breathless, sick, an ache in the jaw and back. Stop and rest.");
                    // MathF.Max only raises pain. An atypical attack never lowers pain that is
                    // already higher than a quarter.
                    pain = MathF.Max(pain, 0.25f);
                    voices.Play(Cue.Gasp, 0.45f);
                }
                else
                {
                    LoggerInstance.Msg("Heart attack. Stop moving and rest: it is your best chance.");
                    pain = 1f;
                    voices.Play(Cue.Gasp, 0.7f);
                    Say(Cue.Groan, 0.8f);
                }
                break;
            case HeartEvent.Gasp:
                voices.Play(Cue.Gasp, 0.55f);
                break;
            case HeartEvent.Spreading:
                LoggerInstance.Msg("The tear is spreading. Stop moving, now.");
                pain = 1f;
                voiceAt = 0;
                Say(Cue.Groan, 1f);
                break;
            case HeartEvent.Spread:
                LoggerInstance.Msg("The tear spread through the artery: your heart has stopped.");
                Unconscious("torn heart artery");
                break;
            case HeartEvent.Arrest:
                LoggerInstance.Msg("Cardiac arrest: your heart has stopped.");
                Unconscious("cardiac arrest");
                break;
            case HeartEvent.Restarted:
                LoggerInstance.Msg("Your heart started again on its own.");
                Fright(1f);
                // A heart restarted after a tear tells the exertion state the tear has healed.
                if (circulation.FromTear)
                {
                    exertion.Healed();
                }
                voices.Play(Cue.Gasp, 0.8f);
                break;
            case HeartEvent.Woke:
                // The stage is checked first, so waking while the pulse is still not normal logs
                // nothing.
                if (circulation.Stage == Pulse.Normal)
                {
                    if (circulation.FromTear)
                    {
                        LoggerInstance.Msg("The torn artery has sealed. It will tear more easily from now on.");
                        exertion.Healed();
                    }
                    else
                    {
                        LoggerInstance.Msg("The heart attack passed.");
                    }
                }
                break;
            case HeartEvent.Fatal:
                // The message depends on the cause. Kill then deals the lethal hurt with
                // killing set, so the hurt does not come back as a new wound.
                LoggerInstance.Msg(circulation.FromTear ? "Died of a torn heart artery." : "Died of cardiac arrest.");
                Kill();
                break;
            case HeartEvent.Survived:
                if (circulation.FromTear)
                {
                    exertion.Healed();
                }
                Fright(1f);
                // Surviving an arrest costs two brain-injury grades, when the brain setting is on
                // and the injury accepts them.
                Injure(2, "cardiac arrest");
                concussion.Clear();
                // 4.8 × 0.4 gives a severity of 1.92, the same knockout strength the knockout test
                // uses. Clearing first makes this a fresh concussion instead of one added to the
                // last.
                concussion.Hit(4.8f * 0.4f, settings.Profile.Duration);
                break;
        }
    }
}
