/*
 * Attaches Harmony prefixes and postfixes to ragdoll, rig and crablet methods and forwards each
 * call to the mod instance in Mod. Each patch is tried on its own, and the out flags report
 * whether the rig's fixed-update hook and at least one crablet postfix were installed.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Il2CppSLZ.Bonelab;
using Il2CppSLZ.Marrow;
using MelonLoader;

namespace ImpactBlackout;

// Observations only. No patch skips the game's own code or changes a result.
internal static class Hooks
{
    /// <summary>
    /// While this is null, every hook returns without doing anything.
    /// </summary>
    internal static ImpactBlackoutMod Mod;

    internal static void Install(
        HarmonyLib.Harmony harmony,
        MelonLoader.MelonLogger.Instance log,
        out bool crablets,
        out bool contacts)
    {
        var ragdoll = typeof(PhysicsRig);
        // Ragdolling and unragdolling both reach the same handler, after the game's method has
        // run.
        Add(harmony, log, ragdoll, "RagdollRig", null, nameof(Ragdolled));
        Add(harmony, log, ragdoll, "UnRagdollRig", null, nameof(Ragdolled));

        var rig = typeof(RigManager);
        // A prefix, so the mod sees each FixedUpdate before the game's own code; contacts reports
        // whether it was installed.
        contacts = Add(harmony, log, rig, "FixedUpdate", nameof(BeforeFixed), null);
        Add(harmony, log, rig, "InternalTeleport", nameof(Teleporting), null);

        var crablet = typeof(BehaviourCrablet);
        var pinned = Add(harmony, log, crablet, "TransitionJointToEngaged", null, nameof(Crablet));
        var attended = Add(harmony, log, crablet, "AiTick", null, nameof(Crablet));
        Add(harmony, log, crablet, "DetachFromFace", nameof(CrabletLetGo), null);
        // True if either crablet postfix was installed; the DetachFromFace prefix does not count.
        crablets = pinned || attended;
    }

    // Each patch on its own, so one missing signature does not take out the rest.
    private static bool Add(
        HarmonyLib.Harmony harmony,
        MelonLoader.MelonLogger.Instance log,
        Type type,
        string name,
        string prefix,
        string postfix)
    {
        try
        {
            // Only the declared parameterless overload matches; if there is none, the exception is
            // logged below and Add returns false.
            var original = AccessTools.DeclaredMethod(type, name, Type.EmptyTypes)
                           ?? throw new MissingMethodException(type.Name, name);

            harmony.Patch(original, prefix: Hook(prefix), postfix: Hook(postfix));
            return true;
        }
        catch (Exception ex)
        {
            log.Warning($"Could not observe {type.Name}.{name}: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// A null name gives a null HarmonyMethod, so that side of the patch is left empty.
    /// </summary>
    private static HarmonyMethod Hook(string name) =>
        name == null ? null : new HarmonyMethod(AccessTools.DeclaredMethod(typeof(Hooks), name));

    // Raw pointers rather than the managed objects.
    private static void Ragdolled(PhysicsRig __instance) =>
        Mod?.OnRagdollCall(__instance.Pointer);

    private static void BeforeFixed(RigManager __instance) =>
        Mod?.OnBeforeFixed(__instance.Pointer);

    private static void Teleporting(RigManager __instance) =>
        Mod?.OnTeleport(__instance.Pointer);

    /// <summary>
    /// The crablet hooks pass the managed instance, unlike the rig hooks.
    /// </summary>
    private static void Crablet(BehaviourCrablet __instance) =>
        Mod?.OnCrablet(__instance);

    private static void CrabletLetGo(BehaviourCrablet __instance) =>
        Mod?.OnCrabletLetGo(__instance);
}
