using UnityEngine;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;

namespace ImpactBlackout;

/// <summary>
/// Plays a generated ringing tone on a child of the eye camera and dulls the game's own sound with
/// a low-pass filter added to the player's audio listener. The ring bypasses listener effects, so
/// the filter muffles the game but never the ring. References are cleared only after checking that
/// the native objects are still alive.
/// </summary>
internal sealed class TinnitusAudio
{
    private const int SampleRate = 44100;
    // Whole-hertz tones repeat exactly once per second, so a one-second clip loops without a click.
    private const int ToneHz = 4000, BeatHz = 6;
    private const float OpenHz = 22000, ClosedHz = 350;
    private readonly Action<string> _warn;
    private GameObject? _root;
    private AudioSource? _source;
    private AudioLowPassFilter? _filter;
    private AudioClip? _clip;
    private float _cutoff = OpenHz;
    private bool _playing, _reportedError;

    public TinnitusAudio(Action<string> warn) { _warn = warn; }

    /// <summary>A fresh bind for a new eye. The clip is kept.</summary>
    public void Bind(Camera eye, RigManager? rig) { Unbind(); RefreshBinding(eye, rig); }

    /// <summary>
    /// Rebuilds the ring when its source or clip is gone, and retries the listener filter on its
    /// own, because the listener can appear later than the eye.
    /// </summary>
    public void RefreshBinding(Camera eye, RigManager? rig)
    {
        if (!UnityLifetime.IsAlive(_source) || !UnityLifetime.IsAlive(_clip)) BindRing(eye);
        if (!UnityLifetime.IsAlive(_filter)) BindFilter(eye, rig);
    }

    /// <param name="clarity">1 leaves the game open and 0 muffles it fully.</param>
    /// <param name="ringGain">Ring volume from 0 to 1.</param>
    /// <param name="ringPitch">Playback pitch, where 1 gives the 4000 Hz tone.</param>
    public void Present(float clarity, float ringGain, float ringPitch)
    {
        // A paused listener opens the filter and stops the ring. Both come back on the next call.
        if (AudioListener.pause) { Reset(); return; }
        SetCutoff(clarity);
        // The negated test also stops the ring for NaN.
        if (!(ringGain > .001f)) { StopRing(); return; }
        var source = _source; var clip = _clip;
        if (!UnityLifetime.IsAlive(source) || !UnityLifetime.IsAlive(clip)) return;
        try
        {
            source.volume = Mathf.Clamp01(ringGain);
            // Pitch .88 gives 3520 Hz. The clamp keeps a bad value from going subsonic or shrill.
            source.pitch = float.IsFinite(ringPitch) ? Mathf.Clamp(ringPitch, .5f, 2f) : 1;
            // The looped clip starts once and then keeps running. Volume and pitch follow each call.
            if (!_playing || !source.isPlaying) { source.clip = clip; source.Play(); _playing = true; }
        }
        catch (Exception ex) when (UnityLifetime.IsNativeError(ex)) { Unbind(); Report(ex); }
    }

    public void Reset() { StopRing(); SetCutoff(1); }

    /// <summary>
    /// The filter sits on the listener rather than under the root, so it is destroyed on its own.
    /// The clip is kept. Dispose is what destroys it.
    /// </summary>
    public void Unbind()
    {
        Reset();
        UnityLifetime.Destroy(_root); UnityLifetime.Destroy(_filter);
        _root = null; _source = null; _filter = null; _cutoff = OpenHz;
    }

    public void Dispose() { Unbind(); UnityLifetime.Destroy(_clip); _clip = null; }

    private void BindRing(Camera eye)
    {
        StopRing(); UnityLifetime.Destroy(_root); _root = null; _source = null;
        try
        {
            if (!UnityLifetime.IsAlive(_clip)) _clip = CreateClip();
            var root = new GameObject("ImpactBlackout.Tinnitus"); _root = root;
            // A child of the eye follows its transform.
            root.transform.SetParent(eye.transform, false);
            var source = root.AddComponent<AudioSource>(); _source = source;
            // Fully 2D and outside the listener's effects, so the muffle never dulls the ring. The
            // volume starts silent.
            source.playOnAwake = false; source.loop = true; source.spatialBlend = 0;
            source.bypassListenerEffects = true; source.dopplerLevel = 0; source.volume = 0;
        }
        catch (Exception ex) { UnityLifetime.Destroy(_root); _root = null; _source = null; Report(ex); }
    }

    private void BindFilter(Camera eye, RigManager? rig)
    {
        _filter = null; _cutoff = OpenHz;
        try
        {
            // Searches from the eye upward first, then anything under the rig.
            var listener = eye.GetComponentInParent<AudioListener>();
            if (!UnityLifetime.IsAlive(listener) && UnityLifetime.IsAlive(rig)) listener = rig.GetComponentInChildren<AudioListener>();
            if (!UnityLifetime.IsAlive(listener) || !listener.isActiveAndEnabled) return;
            // A low-pass the game already placed there is left alone, so it is neither stacked nor
            // destroyed on unbind.
            if (UnityLifetime.IsAlive(listener.GetComponent<AudioLowPassFilter>())) return;
            var filter = listener.gameObject.AddComponent<AudioLowPassFilter>();
            if (!UnityLifetime.IsAlive(filter)) return;
            // Stored before the first write, so a failed write still destroys it in the catch below.
            _filter = filter; filter.cutoffFrequency = OpenHz;
        }
        catch (Exception ex) { UnityLifetime.Destroy(_filter); _filter = null; Report(ex); }
    }

    private void SetCutoff(float clarity)
    {
        // Geometric between the two cutoffs: clarity 1 gives 22000 Hz, 0 gives 350 Hz, and .5 gives
        // √(22000 × 350) ≈ 2775 Hz. A NaN clarity counts as clear.
        var cutoff = OpenHz * MathF.Pow(ClosedHz / OpenHz, 1 - (float.IsFinite(clarity) ? Mathf.Clamp01(clarity) : 1));
        var filter = _filter;
        // Writes only on change. A dead filter is dropped so the next refresh can add a new one.
        if (cutoff == _cutoff) return;
        if (!UnityLifetime.IsAlive(filter)) { _filter = null; _cutoff = OpenHz; return; }
        try { filter.cutoffFrequency = cutoff; _cutoff = cutoff; }
        catch (Exception ex) when (UnityLifetime.IsNativeError(ex)) { _filter = null; _cutoff = OpenHz; }
    }

    private void StopRing()
    {
        // Clears the flag first so a failed Stop is not retried on every call.
        var wasPlaying = _playing; _playing = false;
        var source = _source; if (!wasPlaying || !UnityLifetime.IsAlive(source)) return;
        try { source.volume = 0; source.Stop(); }
        catch (Exception ex) when (UnityLifetime.IsNativeError(ex)) { /* Unity already closed the world. */ }
    }

    private void Report(Exception ex)
    {
        // Warns only once per instance.
        if (_reportedError) return;
        _reportedError = true;
        _warn($"Tinnitus ringing or muffling is unavailable. {ex.GetType().Name}: {ex.Message}");
    }

    private static AudioClip CreateClip()
    {
        // One second is 44100 mono samples.
        var samples = new Il2CppStructArray<float>(SampleRate);
        for (var i = 0; i < SampleRate; i++) samples[i] = Sample(i / (double)SampleRate);
        // Unity can return native nullptr even when IL2CPP gives back a boxed wrapper, so validate liveness.
        var clip = AudioClip.Create("ImpactBlackout.Ring", SampleRate, 1, SampleRate, false);
        if (!UnityLifetime.IsAlive(clip)) throw new InvalidOperationException("Unity could not create the ringing clip.");
        try
        {
            // A failed upload destroys the clip so it is not left behind.
            if (!clip.SetData(samples, 0)) throw new InvalidOperationException("Unity could not upload the ringing samples.");
            clip.hideFlags = HideFlags.DontUnloadUnusedAsset; return clip;
        }
        catch { UnityLifetime.Destroy(clip); throw; }
    }

    internal static float Sample(double t)
    {
        // A pure tone with a quieter neighbour 6 Hz above it, which beats into a slow shimmer. The
        // peak is .2 + .12 = .32, so a full-gain ring stays below the game.
        return (float)(.2 * Math.Sin(Math.Tau * ToneHz * t) + .12 * Math.Sin(Math.Tau * (ToneHz + BeatHz) * t));
    }
}
