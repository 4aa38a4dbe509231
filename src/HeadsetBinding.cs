/*
 * Finds the eye camera and stores it in Current, trying three sources in order and returning at
 * the first hit: a camera on or under the rig's headset, then a camera somewhere under the rig,
 * then the main camera. Usable is also what Overlay.Bind checks, so a camera found here passes
 * that check at the time it is found.
 */
using BoneLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace ImpactBlackout;

// Finds the camera that renders the eyes: the rig's headset first, then a usable
// camera under the rig, then the main camera.
internal sealed class HeadsetBinding
{
    /// <summary>
    /// Null when Discover finds nothing.
    /// </summary>
    internal Camera Current { get; private set; }

    // Reused between searches to read every camera in place, instead of a new
    // array each time. Dropped by Forget.
    private Il2CppReferenceArray<Camera> scan;

    internal void Forget()
    {
        Current = null;
        scan = null;
    }

    // A camera that is alive, on, part of an object that is on, and not drawing
    // into a texture.
    internal static bool Usable(Camera c) =>
        Native.Live(c) && c.isActiveAndEnabled && c.targetTexture == null;

    internal void Discover()
    {
        // The best fallback found so far.
        Camera other = null;

        // Preferred: climb from the rig's headset transform.
        var rig = Player.ControllerRig;
        Transform head = null;
        if (Native.Live(rig))
        {
            var headset = rig.headset;
            // The rig's own transform, not the headset, so the later check accepts any camera
            // under the rig.
            head = rig.transform;
            if (Native.Live(headset))
            {
                var camera = headset.GetComponent<Camera>();
                // The headset's own camera, else one among its children.
                if (!Usable(camera)) camera = headset.GetComponentInChildren<Camera>();
                if (Usable(camera)) { Current = camera; return; }
            }
        }

        // Otherwise a usable camera under the rig: one named Headset at once, or
        // else the last stereo one found.
        var total = Camera.allCamerasCount;
        if (total > 0)
        {
            // The buffer grows only when there are more cameras than before, with four spare
            // slots.
            if (scan == null || scan.Length < total)
            {
                scan = new Il2CppReferenceArray<Camera>(total + 4);
            }

            // Returns how many slots were filled this time.
            var got = Camera.GetAllCameras(scan);
            for (int i = 0; i < got; i++)
            {
                var camera = scan[i];
                if (!Usable(camera)) continue;

                var mine = head != null && camera.transform.IsChildOf(head);
                if (mine && camera.name == "Headset")
                {
                    Current = camera;
                    return;
                }
                // The first usable camera is kept, then replaced by each later stereo one. With A
                // mono and B stereo, B wins; with two mono cameras, the first stays.
                if (mine && (other == null || camera.stereoEnabled)) other = camera;
            }
        }

        if (other == null)
        {
            // The main camera is used only when nothing usable was found under the rig.
            var main = Camera.main;
            if (Usable(main)) other = main;
        }

        Current = other;
    }
}
