/*
 * Synthesises breathing clips from filtered noise and plays them through one non-spatial
 * AudioSource attached to the camera. RefreshBinding must build the source before Present can play
 * anything. Present chooses each frame between a one-shot gasp, triggered by a new gasp serial,
 * and repeating breath cycles timed to the breathing rate, with strained and raspy variants.
 * Unbind drops the source but keeps the clips for rebinding, while Dispose destroys both, and only
 * the first error is reported.
 */
namespace ImpactBlackout;

internal sealed class BreathingAudio(Action<string> warn)
{
    private const int SampleRate = 44_100;
    private const double CycleSeconds = 2.4, GaspSeconds = 1.1;

    private readonly Action<string> _warn = warn;
    private GameObject? _root;
    private AudioSource? _source;
    private AudioClip? _cycle, _gasp, _chokeGasp, _wheeze, _strained;
    private double _nextCycle, _gaspUntil;
    private float _gaspGain;
    private int _seenGasp;
    private bool _playing, _wasStrained, _chokeNextGasp, _reportedError;

    public bool IsGaspActive(double now) => now < _gaspUntil;

    public void RefreshBinding(Camera eye)
    {
        // Nothing is rebuilt while the source and both required clips are alive. Otherwise the old
        // root is destroyed and only the missing clips are regenerated.
        if (UnityLifetime.IsAlive(_source) && UnityLifetime.IsAlive(_cycle) &&
            UnityLifetime.IsAlive(_gasp)) return;
        Unbind();
        try
        {
            if (!UnityLifetime.IsAlive(_cycle)) _cycle = CreateClip(false);
            if (!UnityLifetime.IsAlive(_gasp)) _gasp = CreateClip(true);
            // The choke gasp is optional: a failure here is reported, but the source is still
            // built and gasps use the plain clip.
            if (!UnityLifetime.IsAlive(_chokeGasp)) try { _chokeGasp = CreateClip(true, true); }
            catch (Exception alternateError) { Report(alternateError); }

            var root = new GameObject("ImpactBlackout.Breathing");
            _root = root;
            root.transform.SetParent(eye.transform, false);
            var source = root.AddComponent<AudioSource>();
            _source = source;
            source.playOnAwake = false;
            source.loop = false;
            source.spatialBlend = 0;
            source.bypassListenerEffects = true;
            source.dopplerLevel = 0;
            source.volume = 0;
        }
        catch (Exception clipError)
        {
            Unbind();
            Report(clipError);
        }
    }

    public void Present(double now, float master, float gain, float breathsPerMinute, int gaspSerial,
        float gaspStrength, float rasp = 0, bool strained = false, bool sharpGasp = false)
    {
        // The serial is recorded even when no gasp starts or audio is muted, so a gasp missed
        // while silent is never replayed later.
        bool startedGasp = gaspSerial != _seenGasp && gaspStrength > 0;
        _seenGasp = gaspSerial;
        // Silence, a paused listener, or having no new gasp, no audible breathing and no gasp
        // still sounding stops everything and clears the cycle timers.
        if (master <= 0 || AudioListener.pause || (!startedGasp && gain <= 0.005f && now >= _gaspUntil)) { Reset(); return; }
        AudioSource? source = _source;
        AudioClip? gasp = _gasp, cycle = _cycle;
        if (!UnityLifetime.IsAlive(source) || !UnityLifetime.IsAlive(gasp) || !UnityLifetime.IsAlive(cycle)) return;
        try
        {
            // Leaving the strained state arms a choke for the next gasp that is strong enough to
            // use it.
            _chokeNextGasp |= _wasStrained && !strained;
            // Any change of strain cuts the current sound and restarts the cycle schedule at once.
            if (strained != _wasStrained)
            {
                source.Stop();
                _nextCycle = _gaspUntil = 0;
                _wasStrained = strained;
            }
            if (strained && now < _gaspUntil)
            {
                source.Stop();
                _nextCycle = _gaspUntil = 0;
            }
            if (strained) startedGasp = false;
            if (startedGasp)
            {
                // A raspy gasp needs a strength of at least 0.68 plus a sharp gasp, rasp above
                // 0.54 or a pending choke. The pending choke is consumed only when it is used.
                bool raspyGasp = (sharpGasp || rasp > .54f || _chokeNextGasp) && gaspStrength >= .68f;
                if (raspyGasp) _chokeNextGasp = false;
                source.Stop();
                source.pitch = 1;
                _gaspGain = gaspStrength;
                source.volume = master * _gaspGain;
                source.PlayOneShot(raspyGasp && UnityLifetime.IsAlive(_chokeGasp)
                    ? _chokeGasp : gasp, 1);
                // Breath cycles resume 0.09 seconds after the gasp's 1.1 seconds end.
                _gaspUntil = now + GaspSeconds;
                _nextCycle = _gaspUntil + .09;
                _playing = true;
                return;
            }
            if (now < _gaspUntil)
            {
                source.volume = master * _gaspGain;
                return;
            }
            source.volume = master * gain;
            if (gain <= 0.005f || now < _nextCycle) return;

            float clampedBreathsPerMinute = Mathf.Clamp(breathsPerMinute, 10, 48);
            // Pitch fits the 2.4 second clip into one breath period. At 20 breaths per minute the
            // pitch is 0.8, so the clip lasts 3 seconds, which matches the interval set below. The
            // clamp keeps pitch between 0.4 and 1.92.
            source.pitch = (float)CycleSeconds * clampedBreathsPerMinute / 60;
            // Variant clips are built the first time they are needed, and the strained clip takes
            // priority over the wheeze, then the plain cycle.
            if (strained && !UnityLifetime.IsAlive(_strained)) _strained = CreateClip(false, true, true);
            if (!strained && rasp > .18f && !UnityLifetime.IsAlive(_wheeze)) _wheeze = CreateClip(false, true);
            source.PlayOneShot(strained && UnityLifetime.IsAlive(_strained) ? _strained
                : rasp > .18f && UnityLifetime.IsAlive(_wheeze) ? _wheeze : cycle, 1);
            _nextCycle = now + 60d / clampedBreathsPerMinute;
            _playing = true;
        }
        catch (Exception exception) when (UnityLifetime.IsNativeError(exception))
        {
            // Only native errors reach here; the source is then dropped and the error reported.
            Unbind();
            Report(exception);
        }
    }

    public void Reset()
    {
        bool wasPlaying = _playing;
        _playing = false;
        _wasStrained = false;
        _nextCycle = _gaspUntil = 0;
        AudioSource? source = _source;
        // The source is touched only if something was playing, so repeated resets while silent
        // make no native calls.
        if (!wasPlaying || !UnityLifetime.IsAlive(source)) return;
        try { source.volume = 0; source.Stop(); }
        catch (Exception exception) when (UnityLifetime.IsNativeError(exception)) { }
    }

    public void Unbind()
    {
        Reset();
        UnityLifetime.Destroy(_root);
        _source = null;
        _root = null;
    }

    public void Dispose()
    {
        Unbind();
        UnityLifetime.Destroy(_gasp);
        UnityLifetime.Destroy(_cycle);
        UnityLifetime.Destroy(_wheeze);
        UnityLifetime.Destroy(_chokeGasp);
        UnityLifetime.Destroy(_strained);
        _gasp = _cycle = _wheeze = _chokeGasp = _strained = null;
    }

    private void Report(Exception exception)
    {
        if (_reportedError) return;
        _reportedError = true;
        _warn("Procedural breathing audio was unavailable. " + exception.GetType().Name + ": " +
              exception.Message);
    }

    internal static double Envelope(double seconds, bool gasp)
    {
        // A normal cycle is an inhale lobe from 0 to 0.96 seconds, a silent gap to 1.03, then a
        // quieter exhale that ends 0.15 seconds before the clip does. A gasp is a sharp lobe over
        // its first 0.48 seconds followed by a weaker tail.
        if (!gasp)
            return .62 * Lobe(seconds, 0, .96, .72) +
                   .48 * Lobe(seconds, 1.03, CycleSeconds - .15, .47);
        return .87 * Lobe(seconds, 0, .48, .20) + .35 * Lobe(seconds, .53, GaspSeconds, .65);
    }

    private static double Lobe(double seconds, double start, double end, double peak)
    {
        // This is a raised cosine that rises from start to the peak fraction, falls to end and is
        // zero outside. For 0 to 0.96 with peak 0.72, time 0.48 gives x of 0.5, attack of about
        // 0.69 and a value of about 0.79.
        double x = (seconds - start) / (end - start);
        if (x <= 0 || x >= 1) return 0;
        double attack = x < peak ? x / peak : (1 - x) / (1 - peak);
        return .5 - .5 * Math.Cos(Math.PI * attack);
    }

    // The gasp's muscular onset followed by airway noise that opens at its
    // loudest point. Normal cycles are bounded with a short quiet interval.
    private static AudioClip CreateClip(bool gasp, bool raspy = false, bool strained = false)
    {
        int count = (int)Math.Round(SampleRate * (gasp ? GaspSeconds : CycleSeconds));
        var samples = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<float>(count);
        // The original sequence is retained for the ordinary clips; gasps add
        // an independent coarser stream. Using the same seed would make the
        // jagged onset mathematically proportional to the normal breath.
        uint noise = (uint)(gasp ? 0x5d78_1bc9 : 0x243f_6a88);
        double a = 0, b = 0, smoothedBand = 0;
        for (int i = 0; i < count; i++)
        {
            double t = i / (double)SampleRate;
            noise ^= noise << 13;
            noise ^= noise >> 17;
            noise ^= noise << 5;
            double white = (noise & 0xffffff) * (2.0 / 0xffffff) - 1;
            // Attack stays at 1 until 0.42 seconds for a gasp or 0.90 for a cycle, then falls to 0
            // over 0.125 seconds, so the fast filter is brighter during the onset.
            double attack = 1 - Math.Clamp((t - (gasp ? .42 : .90)) * 8, 0, 1);
            a += (white - a) * (.20 + .16 * attack + (gasp ? .12 : 0));
            b += (white - b) * .018;
            // The difference between a fast and a slow one-pole filter leaves a band of airy
            // noise, and a smoothed copy of it is mixed in at 35 percent.
            smoothedBand += ((a - b) - smoothedBand) * .081;
            double air = (a - b) * .65 + smoothedBand * .35;
            double phonation = .87 + .09 * Math.Sin(2 * Math.PI * 8.3 * t) +
                               .04 * Math.Sin(2 * Math.PI * 15.7 * t);
            // Raspy air is amplitude-modulated and gains a tone whose phase wobbles with the
            // filtered noise.
            if (raspy) air = .75 * air * (.76 + .24 * Math.Sin(t * 161)) +
                             .077 * Math.Sin(t * 1401 + a * 3);
            double gate = strained ? .25 * Lobe(t, .12, .45, .47) + .21 * Lobe(t, 1.16, 1.57, .32) :
                gasp && raspy ? 1.15 * Lobe(t, 0, .36, .11) + .55 * Lobe(t, .38, .64, .21) +
                                .4 * Lobe(t, .66, GaspSeconds, .57) : Envelope(t, gasp);
            samples[i] = (float)(gate * phonation * air);
        }

        var clip = AudioClip.Create(
            gasp ? raspy ? "ImpactBlackout.RibChokeGasp" : "ImpactBlackout.Gasp" :
            strained ? "ImpactBlackout.StrainedWheeze" : raspy ? "ImpactBlackout.RibWheeze" :
            "ImpactBlackout.InhaleExhale", count, 1, SampleRate, false);
        if (!UnityLifetime.IsAlive(clip))
            throw new InvalidOperationException("Unity could not create the breathing clip.");
        try
        {
            if (!clip.SetData(samples, 0))
                throw new InvalidOperationException("Unity could not upload the breathing clip.");
            // Stops Unity's unused-asset unloading from freeing a clip that only this object's
            // fields reference.
            clip.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return clip;
        }
        catch
        {
            UnityLifetime.Destroy(clip);
            throw;
        }
    }
}
