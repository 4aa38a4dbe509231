/*
 * Reports stroke events and decides when a hand stops working. OnStroke answers both the stroke's
 * tick and the menu test. Onset words depend on the stroke kind, and the side's hand is released
 * through GiveWay. Later events lead to collapse, death or recovery. Useless combines broken arms
 * and paralysis, counting each only while its setting is on.
 */
namespace ImpactBlackout;

public sealed partial class ImpactBlackoutMod
{
    /// <summary>
    /// A hand is useless when that arm is broken or that side is paralysed. Each cause counts only
    /// while its own setting is enabled, so turning fractures off frees a broken hand.
    /// </summary>
    private bool Useless(bool left) =>
        (settings.Profile.Fractures && fractures.Broken(left)) ||
        (settings.Profile.Stroke && stroke.Paralysed(left));

    private static string Side(bool left) => left ? "left" : "right";

    private void OnStroke(StrokeEvent e)
    {
        switch (e)
        {
            case StrokeEvent.Onset:
            {
                string side = Side(stroke.Left);
                // A hemorrhagic stroke sets pain to full and groans. The other kinds log the dead
                // arm and blind side. Only the ischemic kind adds a brain-injury grade. A
                // mini-stroke adds none.
                if (stroke.Kind == StrokeKind.Hemorrhagic)
                {
                    LoggerInstance.Msg($"Stroke: a blood vessel burst in your brain. Your {side} side is gone.");
                    pain = 1f;
                    Say(Cue.Groan, 0.9f);
                }
                else
                {
                    LoggerInstance.Msg($"{(stroke.Kind == StrokeKind.Mini ? "Mini-stroke" : "Stroke")}: your {side} arm is dead and you cannot see to your {side}.");
                    if (stroke.Kind == StrokeKind.Ischemic)
                    {
                        Injure(1, "a stroke");
                    }
                }
                // Every kind of onset makes the affected side's hand let go.
                GiveWay(stroke.Left);
                break;
            }
            case StrokeEvent.Collapse:
                LoggerInstance.Msg("Collapsed from the brain bleed.");
                Unconscious("brain bleed");
                break;
            case StrokeEvent.Fatal:
                LoggerInstance.Msg("Died of a brain bleed.");
                Kill();
                break;
            case StrokeEvent.Survived:
                LoggerInstance.Msg("Survived the brain bleed. The paralysis will take five minutes to pass.");
                Injure(2, "a brain bleed");
                // The hand is released again after survival, since it may have regripped during
                // the collapse.
                GiveWay(stroke.Left);
                break;
            case StrokeEvent.Recovered:
                LoggerInstance.Msg($"Feeling returns to your {Side(stroke.Left)} side.");
                break;
        }
    }

    private void TriggerStroke()
    {
        // The test does nothing while the mod is off, the player is dead, strokes are disabled or
        // a stroke is already running.
        if (!settings.Profile.Enabled || dead || !settings.Profile.Stroke || stroke.Active)
        {
            return;
        }
        // The kind comes from one random draw, and the side from a 50/50 draw. The onset handler
        // runs at once, so the test reacts the same as a natural stroke.
        stroke.Begin(Stroke.Pick(rng.Next()), rng.Next() < 0.5f, ref rng);
        OnStroke(StrokeEvent.Onset);
    }
}
