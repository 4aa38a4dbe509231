using System;
using System.Diagnostics.CodeAnalysis;
using Il2CppInterop.Runtime;

namespace ImpactBlackout;

internal static class UnityLifetime
{
    public static bool IsAlive([NotNullWhen(true)] UnityEngine.Object? obj)
    {
        try
        {
            // Three checks in order: the managed reference, the interop wrapper's WasCollected
            // flag, then Unity's overloaded != that treats destroyed native objects as null.
            return obj is not null && !obj.WasCollected && obj != null;
        }
        catch (Exception ex) when (IsNativeError(ex))
        {
            return false;
        }
    }

    /// <summary>
    /// Two dead objects count as the same, so a null left and a destroyed right give true; one
    /// alive and one dead gives false.
    /// </summary>
    public static bool Same(UnityEngine.Object? left, UnityEngine.Object? right)
        => !IsAlive(left) && !IsAlive(right) || SameLiving(left, right);

    public static bool SameLiving(UnityEngine.Object? left, UnityEngine.Object? right)
    {
        try
        {
            return IsAlive(left) && IsAlive(right) && left == right;
        }
        catch (Exception ex) when (IsNativeError(ex))
        {
            return false;
        }
    }

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so matching living physics alone is enough, while a
    /// matching rig also needs scene to equal retiredScene.
    /// </summary>
    public static bool IsRetiredBinding(UnityEngine.Object? rig, UnityEngine.Object? physics,
        int scene, UnityEngine.Object? retiredRig, UnityEngine.Object? retiredPhysics,
        int retiredScene)
        => SameLiving(physics, retiredPhysics) || scene == retiredScene
            && SameLiving(rig, retiredRig);

    public static void Destroy(UnityEngine.Object? obj)
    {
        // Dead or null objects are skipped rather than passed to Unity.
        if (!IsAlive(obj)) return;
        try
        {
            UnityEngine.Object.Destroy(obj);
        }
        catch (Exception ex) when (IsNativeError(ex))
        {
            // Already released; nothing is left to destroy.
        }
    }

    // Marshalling a disposed handle can raise either of these; both are normal
    // disposed-handle results.
    public static bool IsNativeError(Exception ex) => ex is ObjectCollectedException or Il2CppException;
}
