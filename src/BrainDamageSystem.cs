/*
 * Turns sustained oxygen starvation and severe impacts into a damage level from 0 to 1, which sets
 * a ceiling on hand power and, from 0.43 upward, drives timed absences and a phantom ring. Only
 * Heal lowers damage, and UpdateSymptoms must run every frame to advance the timers that Absence
 * and PhantomRing read.
 */
namespace ImpactBlackout;

internal sealed class BrainDamageSystem
{
    private double _hypoxicTime;
    private bool _alreadyHypoxic;
    private float _interval, _absenceAge, _absenceDuration, _ringAge, _ringCountdown = 2.7f;
    private uint _random = 0x9a13_1615;
    public float Damage { get; private set; }
    public float HandPowerCeiling => PowerAt(Damage);

    /// <summary>
    /// Piecewise linear through 1, 0.92, 0.84, 0.72 and 0.60 at damage 0, 0.15, 0.40, 0.70 and 1,
    /// so damage 0.55, halfway through the third segment, gives 0.78.
    /// </summary>
    internal static float PowerAt(float damage) => damage switch
    {
        <= 0.15f => Between(damage, 0, 0.15f, 1, 0.92f),
        <= 0.40f => Between(damage, 0.15f, 0.40f, 0.92f, 0.84f),
        <= 0.70f => Between(damage, 0.40f, 0.70f, 0.84f, 0.72f),
        _ => Between(damage, 0.70f, 1, 0.72f, 0.60f)
    };
    private static float Between(float value, float low, float high, float from, float to) =>
        from + (to - from) * Math.Clamp((value - low) / (high - low), 0, 1);

    public void Tick(float seconds, float oxygen, float delay)
    {
        // Any reading outside 0 to 0.05 oxygen, including NaN, or a step that is not positive and
        // finite, ends the exposure and restarts the grace period.
        if (!(oxygen >= 0) || !(oxygen <= 0.05f) || !(seconds > 0) || !float.IsFinite(seconds))
        {
            ResetExposure(); return;
        }
        // The first hypoxic tick only marks the exposure, so time counts from the next one.
        if (!_alreadyHypoxic) { _alreadyHypoxic = true; return; }
        delay = float.IsFinite(delay) ? Math.Max(6, delay) : 6;
        double start = _hypoxicTime;
        _hypoxicTime += seconds;
        // Only time past the grace period counts, and that period is at least 6 seconds. A step
        // from 5.5 to 6.5 seconds counts 0.5 and adds about 0.023, so 22 seconds past the grace
        // period reach full damage.
        double counted = Math.Max(0, _hypoxicTime - Math.Max(delay, start));
        if (counted < 1E-6) return;
        Damage = Math.Clamp(Damage + (float)(counted / 22.0), 0, 1);
    }
    /// <summary>
    /// All three thresholds must hold. The result then scales from 0.35 to 0.70 by the weaker of
    /// closing and arrest, so closing 21 with arrest 12 gives 0.525.
    /// </summary>
    public static float CatastrophicStrike(float closing, float impulse, float arrest) =>
        !(closing >= 16) || !(impulse >= 5) || !(arrest >= 9) ? 0 :
        0.35f + 0.35f * Math.Clamp(Math.Min((closing - 16) / 10f, (arrest - 9) / 6f), 0, 1);
    public void Strike(float verifiedDamage) => Damage = Math.Max(Damage, verifiedDamage);
    public float Absence
    {
        get
        {
            if (_absenceDuration <= 0) return 0;
            float life = _absenceDuration, age = _absenceAge;
            float fade = MotorRecovery.Smooth((life - age) / 0.38f);
            float flutter = 0.9f + 0.1f * MathF.Sin(31 * age);
            return MotorRecovery.Smooth(age / 0.09f) * fade * (1 - (1 - fade) * (1 - flutter));
        }
    }
    public float PhantomRing => Math.Clamp(_ringAge / 0.38f, 0, 1) * Math.Clamp((1.4f - _ringAge) / 0.85f, 0, 1);

    public void UpdateSymptoms(float dt, bool canStartAbsence)
    {
        if (Damage < 0.43f) return;
        float severity = Math.Clamp((Damage - 0.43f) / 0.57f, 0, 1);
        if (_absenceDuration > 0)
        {
            _absenceAge += dt;
            if (_absenceAge >= _absenceDuration) _absenceDuration = 0;
        }
        else if (canStartAbsence)
        {
            // This countdown runs only between episodes. The next interval, 8 to 28 seconds, is
            // drawn when an episode starts, so it counts from that episode's end.
            _interval -= dt;
            if (_interval <= 0)
            {
                _absenceAge = 0;
                _absenceDuration = 1f + 1.5f * (0.7f * severity + 0.3f * Next());
                _interval = 8 + 15 * (1 - severity) + 5 * Next();
            }
        }
        if (_ringAge > 0)
        {
            _ringAge += dt;
            if (_ringAge >= 1.4f) _ringAge = 0;
        }
        else if ((_ringCountdown -= dt) <= 0)
        {
            _ringAge = dt;
            _ringCountdown = 2.9f + 6 * (1 - severity) + 2 * Next();
        }
    }
    private float Next()
    {
        _random ^= _random << 13;
        _random ^= _random >> 17;
        _random ^= _random << 5;
        return (_random & 0xffff) / 65535f;
    }
    public void Preview() => Damage = Math.Max(Damage, 0.9f);
    public void Heal() { Damage = 0; ResetExposure(); ClearSymptoms(); }
    public void ResetExposure()
    {
        _hypoxicTime = 0;
        _alreadyHypoxic = false;
    }
    public void ClearSymptoms()
    {
        _absenceAge = _absenceDuration = _ringAge = 0;
        // Before the first call here the interval is 0, so an absence would start on the first
        // eligible update.
        _interval = 3;
        _ringCountdown = 2.7f;
    }
}
