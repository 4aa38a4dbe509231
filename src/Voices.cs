/*
 * Renders each cue once per voice set into a cached AudioClip and plays them through a host object
 * parented to the eye camera. The host has two sources, a looping one for the tinnitus hum and one
 * for one-shots. Bind renders every cue for the chosen set before it builds the host, Ring adjusts
 * or stops the loop on each call, and Play fires one-shots at the gain from Mix. Unbind removes
 * the host but keeps the clips, which only Dispose frees.
 */
using System;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using UnityEngine;

namespace ImpactBlackout;

// The synthesised cues as clips, played from one object on the eye camera, and
// the tinnitus hum held as a loop.
internal sealed class Voices
{
    private const float TinnitusGain = 0.10f;

    private static readonly int CueCount = System.Enum.GetValues(typeof(Cue)).Length;

    // The cue and the set it belongs to, as one number: the cues first, so an
    // unvoiced cue is its own index and never notices there are sets.
    private static int Index(Cue cue, int set) => Synth.Voiced(cue)
        ? set * CueCount + (int)cue
        : (int)cue;

    /// <summary>
    /// Room for four sets; the slots of unvoiced cues in sets 1 to 3 stay empty.
    /// </summary>
    private readonly AudioClip[] clips = new AudioClip[CueCount * Speaker.Sets];

    private GameObject host;
    private AudioSource ring, shot;
    private bool ringing;
    private int set;
    /// <summary>
    /// -1 means no volume has been written since the hum last stopped.
    /// </summary>
    private float ringVolume = -1f;

    internal Mix Mix;

    internal int Set => set;

    internal bool Bound => Native.Live(host) && Native.Live(ring) && Native.Live(shot);

    /// <summary>
    /// Returns the cached clip if it is alive; otherwise renders a mono 44.1 kHz clip and caches it
    /// only if SetData succeeds, or returns null.
    /// </summary>
    private AudioClip Clip(Cue cue, int voiceSet)
    {
        var index = Index(cue, voiceSet);
        var clip = clips[index];
        if (Native.Live(clip)) return clip;

        var samples = Synth.Render(cue, voiceSet);
        var made = AudioClip.Create(
            $"ImpactBlackout.{cue}.{voiceSet}", samples.Length, 1, 44100, false);
        if (!Native.Live(made)) return null;

        try
        {
            made.hideFlags |= HideFlags.DontUnloadUnusedAsset;
            if (!made.SetData(new Il2CppStructArray<float>(samples), 0))
            {
                Native.Release(made);
                return null;
            }
            return clips[index] = made;
        }
        catch
        {
            Native.Release(made);
            throw;
        }
    }

    private static AudioSource Voice(GameObject go)
    {
        var source = go.AddComponent<AudioSource>();
        source.playOnAwake = false;
        source.loop = false;
        // Flat, however the game is mixed.
        source.spatialBlend = 0f;
        // The listener's effects, such as the low-pass that Muffle adds, do not reach these
        // sources.
        source.bypassListenerEffects = true;
        source.bypassReverbZones = true;
        // Lower numbers are less likely to be cut when voices run short; 0 is the highest
        // priority.
        source.priority = 32;
        return source;
    }

    internal bool Bind(Camera camera, int voiceSet)
    {
        // A set outside 0 to 3 falls back to set 0.
        if (voiceSet < 0 || voiceSet >= Speaker.Sets) voiceSet = 0;
        // Reuses the host only for the same set and the same camera, compared by native pointer.
        if (Bound && voiceSet == set && Native.Live(camera)
            && host.transform.parent != null
            && host.transform.parent.Pointer == camera.transform.Pointer) return true;

        // The old host goes before the new one is made; the cached clips stay.
        Unbind();
        if (!Native.Live(camera)) return false;

        // The clips are built now, not lazily, so a failure shows here.
        for (int n = 0; n < CueCount; n++)
            if (Clip((Cue)n, voiceSet) == null) return false;

        try
        {
            set = voiceSet;
            var go = new GameObject("ImpactBlackout voices");
            host = go;
            go.transform.SetParent(camera.transform, false);
            ring = Voice(go);
            // The loop plays the clip stored at the tinnitus cue's own slot.
            ring.clip = clips[(int)Cue.Tinnitus];
            ring.loop = true;
            shot = Voice(go);
            return true;
        }
        catch
        {
            Unbind();
            throw;
        }
    }

    // Takes the tinnitus value (0–1) to keep the ring going over sustained fire.
    internal void Ring(float tinnitus)
    {
        if (!Bound) return;

        // For example, tinnitus 0.5 at a ring level of 1 gives 0.10 × 0.5 = 0.05.
        var gain = TinnitusGain * Math.Clamp(tinnitus, 0f, 1f) * Mix.Level(Channel.Ring);
        if (gain > 0.002f)
        {
            // The volume is only written on a real change.
            if (MathF.Abs(gain - ringVolume) > 0.002f)
            {
                ring.volume = gain;
                ringVolume = gain;
            }
            if (!ringing) { ring.Play(); ringing = true; }
        }
        else if (ringing)
        {
            ring.Stop();
            ringing = false;
            // Cleared so that the next start writes its volume again.
            ringVolume = -1f;
        }
    }

    internal void Play(Cue cue, float gain)
    {
        // The hum plays only through Ring, never as a one-shot.
        if (!Bound || cue == Cue.Tinnitus) return;
        var mixed = Mix.Gain(cue, gain);
        var index = Index(cue, set);
        // Silent, NaN and missing-clip cases play nothing.
        if (!(mixed > 0.001f) || !Native.Live(clips[index])) return;
        shot.PlayOneShot(clips[index], mixed);
    }

    // Stop the hum immediately (e.g. on Continue, when the blackout is cleared
    // without the usual decay). Leaves the bindings intact.
    internal void Silence()
    {
        if (ringing && Native.Live(ring))
            ring.Stop();
        ringing = false;
        ringVolume = -1f;
    }

    internal void Unbind()
    {
        // Stops the hum first, then detaches its clip before the host is released.
        Silence();
        if (Native.Live(ring)) { ring.Stop(); ring.clip = null; }
        if (Native.Live(shot)) shot.Stop();
        if (Native.Live(host)) host.SetActive(false);
        Native.Release(host);
        host = null;
        ring = shot = null;
    }

    internal void Dispose()
    {
        Unbind();
        // Frees every cached clip, so the next Bind renders them again.
        for (int n = 0; n < clips.Length; n++) { Native.Release(clips[n]); clips[n] = null; }
    }
}
