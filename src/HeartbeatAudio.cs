using UnityEngine;
using UnityEngine.XR;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace ImpactBlackout;

/// <summary>
/// Plays a generated heartbeat clip on a child of the eye camera, muffled by a low-pass filter, and
/// drives controller vibration. References are cleared only after checking that the native objects
/// are still alive. Haptic sources combine by taking the maximum rather than by adding up.
/// </summary>
internal sealed partial class HeartbeatAudio
{
    private const int SampleRate = 44100;
    private const double BeatSeconds = .36;
    private readonly HeartbeatClock _clock = new();
    private readonly Action<string> _warn;
    private GameObject? _root;
    private AudioSource? _source;
    private AudioLowPassFilter? _filter;
    private AudioClip? _clip;
    private bool _playing, _reportedError, _reportedHapticError;
    private double _nextInjuryImpulse;
    private float _lastJolt;

    public HeartbeatAudio(Action<string> warn) { _warn = warn; }

    public void RefreshBinding(Camera eye)
    {
        // Nothing is rebuilt while both the source and the clip are alive.
        if (UnityLifetime.IsAlive(_source) && UnityLifetime.IsAlive(_clip)) return;
        Unbind();
        try
        {
            // The clip survives a rebind. Only the object, source and filter are rebuilt.
            if (!UnityLifetime.IsAlive(_clip)) _clip = CreateClip();
            var root = new GameObject("ImpactBlackout.Heartbeat"); _root = root;
            // A child of the eye follows its transform.
            root.transform.SetParent(eye.transform, false);
            var source = root.AddComponent<AudioSource>(); _source = source;
            // Fully 2D, so loudness does not depend on the listener's position. The volume starts
            // silent.
            source.playOnAwake = false; source.loop = false; source.spatialBlend = 0;
            source.bypassListenerEffects = true; source.dopplerLevel = 0; source.volume = 0;
            var filter = root.AddComponent<AudioLowPassFilter>(); _filter = filter; filter.cutoffFrequency = 3200;
        }
        catch (Exception ex) { Unbind(); Report(ex); }
    }

    /// <returns>Pulse envelope for the current frame.</returns>
    public float Present(double now, float volume, float bpm, float muffle, float drive, bool haptics,
        float left = 0, float right = 0, float jolt = 0, float calm = 0)
    {
        // A paused listener resets the clock, so no beat is owed when audio resumes.
        if (AudioListener.pause) { Reset(); return 0; }
        // Below the drive floor, the clock restarts and only the other haptic sources still play.
        if (drive <= .012f) { _clock.Reset(); StopAudio(); if (haptics) EmitHaptics(now, left, right, jolt, calm); return 0; }
        // 60 bpm gives .94 and 155 bpm gives 1.07. Full muffle scales this by .91, for example
        // 1.07 × .91 ≈ .97.
        var pitch = Mathf.Lerp(.94f, 1.07f, Mathf.Clamp01((bpm - 60) / 95)) * Mathf.Lerp(1f, .91f, muffle);
        var pulse = _clock.Advance(now, bpm, pitch);
        if (haptics)
        {
            // Below .09 drive the beat adds no vibration. The second beat plays at 62%.
            var beat = drive >= .09f ? Mathf.Lerp(.055f, .16f, drive) : 0;
            EmitHaptics(now, left, right, jolt, Mathf.Max(calm, pulse.Lub ? beat : pulse.Dub ? beat * .62f : 0));
        }
        if (volume <= 0) { StopAudio(); return pulse.Envelope; }
        var source = _source; var clip = _clip;
        if (!UnityLifetime.IsAlive(source) || !UnityLifetime.IsAlive(clip)) return pulse.Envelope;
        try
        {
            source!.volume = Mathf.Clamp01(volume);
            // Muffle 0 gives a 3200 Hz cutoff and muffle 1 gives 125 Hz.
            var filter = _filter; if (UnityLifetime.IsAlive(filter)) filter!.cutoffFrequency = Mathf.Lerp(3200f, 125f, muffle);
            // Plays only on the first beat. The clip holds both thumps, and pitch shifts the
            // second one in step with the clock's DubOffset / pitch.
            if (pulse.Lub) { source.pitch = pitch; source.PlayOneShot(clip!, 1); _playing = true; }
        }
        catch (Exception ex) when (UnityLifetime.IsNativeError(ex)) { Unbind(); Report(ex); }
        return pulse.Envelope;
    }

    public void Reset()
    {
        _clock.Reset();
        _lastJolt = 0;
        _nextInjuryImpulse = 0;
        StopAudio();
    }

    /// <summary>Shares one gated budget among baseline, impact, and independently attributed injuries.</summary>
    private void EmitHaptics(double now, float left, float right, float jolt, float beat)
    {
        // Fires only on a rise of more than .08 over the last frame to at least .17. A held jolt
        // does not repeat.
        var impact = jolt >= .17f && jolt > _lastJolt + .08f ? .30f * jolt : 0;
        _lastJolt = jolt;
        var injury = 0f;
        // Injury pulses are gated to roughly 9 Hz.
        if (now >= _nextInjuryImpulse && Mathf.Max(left, right) > .025f)
        {
            // Strength varies with a sine of time; the next pulse follows after 112 ms.
            injury = .19f * (.61f + .39f * Mathf.Sin((float)now * 94));
            // .112 s between pulses is about 8.9 Hz.
            _nextInjuryImpulse = now + .112;
        }
        var baseline = Mathf.Max(impact, beat);
        // Injury strength is split per hand by left and right. The baseline goes to both.
        if (baseline > 0 || injury > 0)
            SendPair(Mathf.Max(baseline, injury * left), Mathf.Max(baseline, injury * right), .04f);
    }

    private void StopAudio()
    {
        // Clears the flag first so a failed Stop is not retried on every call.
        var wasPlaying = _playing; _playing = false;
        var source = _source; if (!wasPlaying || !UnityLifetime.IsAlive(source)) return;
        try
        {
            source!.volume = 0;
            source.Stop();
        }
        catch (Exception ex) when (UnityLifetime.IsNativeError(ex)) { /* Unity already closed the world. */ }
    }

    /// <summary>Sends an impulse only to a valid device that supports impulses.</summary>
    private static void SendImpulse(XRNode node, float amplitude, float duration)
    {
        var device = InputDevices.GetDeviceAtXRNode(node);
        // Only channel 0 is driven.
        if (device.isValid && device.TryGetHapticCapabilities(out var capabilities) && capabilities.supportsImpulse && capabilities.numChannels > 0)
            device.SendHapticImpulse(0, amplitude, duration);
    }

    /// <summary>
    /// The clip is kept. Dispose is what destroys it.
    /// </summary>
    public void Unbind() { Reset(); UnityLifetime.Destroy(_root); _root = null; _source = null; _filter = null; }
    public void Dispose() { Unbind(); UnityLifetime.Destroy(_clip); _clip = null; }

    private void Report(Exception ex)
    {
        // Warns only once per instance.
        if (_reportedError) return;
        _reportedError = true;
        _warn($"Procedural heartbeat is unavailable. {ex.GetType().Name}: {ex.Message}");
    }

    private static AudioClip CreateClip()
    {
        // 44100 × .36 gives 15876 mono samples.
        var count = (int)Math.Round(SampleRate * BeatSeconds);
        var samples = new Il2CppStructArray<float>(count);
        for (var i = 0; i < count; i++) samples[i] = Sample(i / (double)SampleRate);
        // Unity can return native nullptr even when IL2CPP gives back a boxed wrapper, so validate liveness.
        var clip = AudioClip.Create("ImpactBlackout.LubDub", count, 1, SampleRate, false);
        if (!UnityLifetime.IsAlive(clip)) throw new InvalidOperationException("Unity could not create the heartbeat clip.");
        try
        {
            // A failed upload destroys the clip so it is not left behind.
            if (!clip.SetData(samples, 0)) throw new InvalidOperationException("Unity could not upload the heartbeat samples.");
            clip.hideFlags = HideFlags.DontUnloadUnusedAsset; return clip;
        }
        catch { UnityLifetime.Destroy(clip); throw; }
    }

    internal static float Sample(double t)
    {
        // Two damped thumps, the second .145 s after the first, faded out near the end.
        if (t <= 0 || t >= BeatSeconds) return 0;
        // Fades out over the last 45 ms, starting at .315 s.
        return (float)(Math.Clamp((BeatSeconds - t) / .045, 0, 1) *
            (.71 * Thump(t, 49, 70, .041) + .49 * Thump(t - HeartbeatClock.DubOffset, 56, 75, .032)));
    }

    private static double Thump(double t, double low, double high, double decay)
    {
        if (t <= 0) return 0;
        // The 8 ms attack ramps each thump in from zero, avoiding a click at its start.
        return (1 - Math.Exp(-t / .008)) * Math.Exp(-t / decay) * (.79 * Math.Sin(Math.Tau * low * t) + .21 * Math.Sin(Math.Tau * high * t));
    }
}
