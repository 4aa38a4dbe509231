using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace ImpactBlackout;

/// <summary>
/// Tracks environmental signals: blast shock and debris choking, cold and wetness from water,
/// concussion, and time spent under high acceleration. All of them decay over time.
/// </summary>
internal sealed class HazardsAndSyncope
{
    private readonly Il2CppReferenceArray<Collider> _waterHits = new(8);
    private float _debris;
    private Vector3 _blastCenter;
    private float _blastRadius;
    public float Shock { get; private set; }
    public float Cold { get; private set; }
    public float Concussion { get; private set; }
    public float GSeconds { get; private set; }
    public bool Wet { get; private set; }
    public bool Choking { get; private set; }

    /// <summary>The head counts as in water when it lies inside a trigger on the Water layer.</summary>
    public bool DetectWater(Vector3 head)
    {
        var layer = LayerMask.NameToLayer("Water");
        // NameToLayer returns -1 when no such layer exists.
        if (layer < 0) return false;
        var count = Physics.OverlapSphereNonAlloc(head, .015f, _waterHits, 1 << layer, QueryTriggerInteraction.Collide);
        var found = false;
        for (var i = 0; i < count && i < _waterHits.Length; i++)
        {
            var volume = _waterHits[i]; _waterHits[i] = null!;
            // A closest point within about 3 mm (sqrt 1e-5) of the head means the head is inside
            // the collider.
            if (UnityLifetime.IsAlive(volume) && volume.isTrigger && volume.bounds.Contains(head) && (volume.ClosestPoint(head) - head).sqrMagnitude <= 1e-5f) found = true;
        }
        return found;
    }

    public void Blast(Vector3 center, float radius, float severity)
    {
        // The radius is at least 1 m.
        _blastCenter = center; _blastRadius = Math.Max(1, radius);
        // Severity 1 gives 15 s of debris and 5 s of shock.
        _debris = 8 + 7 * severity; Shock = 3 + 2 * severity;
    }

    /// <summary>
    /// Keeps the stronger concussion instead of stacking them.
    /// </summary>
    public void StrikeHead(float severity) => Concussion = Math.Max(Concussion, 15 + 10 * severity);

    /// <summary>Returns true on the frame a blast shock runs out.</summary>
    public bool Tick(float delta, Vector3 head, bool submerged, float accelerationG, bool debrisEnabled)
    {
        // True only on the tick whose delta uses up the remaining shock.
        var shockEnded = Shock > 0 && Shock <= delta && debrisEnabled;
        Shock = debrisEnabled ? Math.Max(0, Shock - delta) : 0;
        _debris = debrisEnabled ? Math.Max(0, _debris - delta) : 0;
        Choking = _debris > 0 && (head - _blastCenter).sqrMagnitude <= _blastRadius * _blastRadius;
        // Underwater, cold goes from 0 to 1 in 6.25 s. Out of water, it recovers in about 9.1 s.
        Cold = Math.Clamp(Cold + delta * (submerged ? .16f : -.11f), 0, 1);
        Wet = submerged;
        Concussion = Math.Max(0, Concussion - delta);
        // Rises 1 per second at 3.2 g or more and falls 2 per second otherwise, within 0 to 5.
        GSeconds = Math.Clamp(GSeconds + delta * (accelerationG >= 3.2f ? 1 : -2), 0, 5);
        return shockEnded;
    }

    public void ClearSignals() { Shock = _debris = Cold = GSeconds = 0; Wet = Choking = false; }
    public void Heal() { ClearSignals(); Concussion = 0; }
}
