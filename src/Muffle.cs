/*
 * Dulls the game's audio by adding one low-pass filter to the player's audio listener and setting
 * its cutoff from an amount between open and closed. TryEngage looks for the listener above the
 * camera and then under the rig, and leaves it alone if it already has a low-pass. Set maps the
 * amount to a cutoff, and Release switches the filter off and releases it.
 */
using System;
using MelonLoader;
using UnityEngine;

namespace ImpactBlackout;

// Dulls the game's own audio with a low-pass filter on the player's listener.
internal sealed class Muffle
{
    private const float OpenHz = 22000f;
    private const float ClosedHz = 900f;

    private AudioLowPassFilter filter;
    /// <summary>
    /// The last amount written; 0 matches the open cutoff set in TryEngage.
    /// </summary>
    private float last;

    internal bool Engaged => Native.Live(filter);

    internal void TryEngage(Camera camera)
    {
        if (Engaged || !Native.Live(camera)) return;

        // Searches from the camera upward first, then falls back to anything under the rig.
        AudioListener listener = camera.GetComponentInParent<AudioListener>();
        if (!Native.Live(listener))
        {
            var rig = BoneLib.Player.RigManager;
            if (!Native.Live(rig)) return;
            listener = rig.GetComponentInChildren<AudioListener>();
        }
        if (!Native.Live(listener) || !listener.isActiveAndEnabled) return;

        var go = listener.gameObject;
        // Leave a listener that already carries a low-pass alone; a second one would stack.
        if (Native.Live(go.GetComponent<AudioLowPassFilter>())) return;

        var made = go.AddComponent<AudioLowPassFilter>();
        if (!Native.Live(made)) return;

        filter = made;
        made.lowpassResonanceQ = 1f;
        made.cutoffFrequency = OpenHz;
        last = 0f;
    }

    internal void Set(float amount)
    {
        // If the filter has been destroyed, the reference is dropped so that Engaged is false and
        // TryEngage can add a new one.
        if (!Native.Live(filter)) { filter = null; return; }
        if (amount == last) return;

        last = amount;
        // Geometric between the two cutoffs: 0 gives 22000 Hz, 1 gives 900 Hz, and 0.5 gives
        // √(22000 × 900) ≈ 4450 Hz.
        filter.cutoffFrequency = OpenHz * MathF.Pow(ClosedHz / OpenHz, amount);
    }

    // The filter switched off and released.
    internal void Release()
    {
        if (Native.Live(filter))
        {
            filter.enabled = false;
            Native.Release(filter);
        }
        filter = null;
        last = 0f;
    }
}
