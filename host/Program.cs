// Starts the mod as the loader and the game would and runs the steps named on the command line,
// printing the mod's log and what the stand-ins hold after each. See README for the steps.
using System.Globalization;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow.Combat;
using MelonLoader;

namespace ImpactBlackout.Host;

/// <summary>
/// Runs steps in argument order. Each step may take one or two following arguments, and the state
/// is printed after every step.
/// </summary>
public static class Program
{
    /// <summary>
    /// Returns 0 after all steps, or 2 at the first unknown step. A step missing a required
    /// argument throws from Dequeue.
    /// </summary>
    public static int Main(string[] args)
    {
        // The path is relative to the working directory.
        var game = new Game(Path.Combine("UserData", "MelonPreferences.cfg"));
        game.Load();
        PrintMenu(Page.Root, "");
        Console.WriteLine(game.State());
        var steps = new Queue<string>(args);
        // Consumes the next argument only if it parses as an invariant float; the Dequeue inside
        // the test always succeeds. So "wait 2 fall" waits 2 s, while "wait fall" waits the
        // default 1 s and leaves "fall" as the next step.
        float Number(float fallback) => steps.Count > 0 && float.TryParse(steps.Peek(), NumberStyles.Float, CultureInfo.InvariantCulture, out var n) && steps.Dequeue() is not null ? n : fallback;
        while (steps.Count > 0)
        {
            string step = steps.Dequeue();
            Console.WriteLine($"> {step}");
            switch (step)
            {
                case "level": game.LoadLevel(); break;
                case "unload": game.UnloadLevel(); break;
                // Counted in frames: 60 becomes 60/72 s, which Run rounds back to 60 frames.
                case "ticks": game.Run(Number(60) / 72f); break;
                case "wait": game.Run(Number(1)); break;
                case "fall": game.Fall(Number(9)); break;
                case "shot": game.Attack(steps.Dequeue(), AttackType.Piercing, 30f); game.Run(.2f); break;
                case "blunt": { string part = steps.Dequeue(); game.Attack(part, AttackType.Blunt, Number(30)); game.Run(.2f); break; }
                // Only "left" picks the left hand, and any other word picks the right.
                case "fire": Console.WriteLine($"shots fired: {game.Fire(steps.Dequeue() == "left").ShotsFired}"); game.Run(.2f); break;
                case "blast": game.Blast(Number(2)); break;
                // Each switch gets a fresh name made of "Avatar." plus six hex characters.
                case "avatar": Console.WriteLine($"switched: {game.SwitchAvatar("Avatar." + Guid.NewGuid().ToString("N")[..6])}"); game.Run(.5f); break;
                case "references": BoneLib.Player.FindObjectReferences(game.Rig); game.Run(.5f); break;
                // Only "on" focuses, and any other word unfocuses.
                case "focus": UnityEngine.Application.isFocused = steps.Dequeue() == "on"; game.Run(.5f); break;
                case "breath": game.HoldBreath(Number(3)); break;
                case "walk": game.Walk = Number(1); break;
                case "menu":
                {
                    string name = steps.Dequeue();
                    // Takes a value only if the next argument parses as a bool or a float. A bare
                    // "menu Name" therefore flips a toggle or presses a button.
                    string value = steps.Count > 0 && (bool.TryParse(steps.Peek(), out _) || float.TryParse(steps.Peek(), NumberStyles.Float, CultureInfo.InvariantCulture, out _)) ? steps.Dequeue() : null;
                    Console.WriteLine(game.Menu(name, value));
                    game.Run(.1f);
                    break;
                }
                // Only edits the file. The mod sees the change after a later "reload".
                case "pref": game.EditPreference(steps.Dequeue(), steps.Dequeue()); Console.WriteLine($"edited {MelonPreferences.FilePath}"); break;
                case "reload": MelonPreferences.Load(); game.Run(.1f); break;
                case "prefs": Console.WriteLine(File.Exists(MelonPreferences.FilePath) ? File.ReadAllText(MelonPreferences.FilePath) : "(no file)"); break;
                case "menus": PrintMenu(Page.Root, ""); break;
                // Deinitializes the mod but does not end the loop, so later steps still run.
                case "quit": game.Mod.OnDeinitializeMelon(); Console.WriteLine($"BoneLib hook subscribers left: {BoneLib.Hooking.Subscribers}, Harmony patches left: {Game.PatchCount()}"); break;
                default: Console.Error.WriteLine($"Unknown step '{step}'."); return 2;
            }
            Console.WriteLine(game.State());
        }
        return 0;
    }

    /// <summary>
    /// Walks pages depth-first, indenting two spaces per level. Pages end in "/" and buttons are
    /// bracketed. Element kinds other than these four print nothing.
    /// </summary>
    private static void PrintMenu(Page page, string indent)
    {
        if (page is null) { Console.WriteLine("[menu] no BoneMenu root"); return; }
        foreach (var child in page.Children)
            switch (child)
            {
                case Page sub: Console.WriteLine($"[menu] {indent}{sub.Name}/"); PrintMenu(sub, indent + "  "); break;
                case FunctionElement f: Console.WriteLine($"[menu] {indent}[{f.ElementName}]"); break;
                case BoolElement b: Console.WriteLine($"[menu] {indent}{b.ElementName}: {b.Value}"); break;
                case FloatElement v: Console.WriteLine($"[menu] {indent}{v.ElementName}: {v.Value} ({v.MinValue}..{v.MaxValue})"); break;
            }
    }
}
