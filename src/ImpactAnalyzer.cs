/*
 * Immutable records describe an impact: the zones hit, a severity, a direction, optional
 * per-region peaks and extra severity figures. RegionImpact keeps the strongest severity seen per
 * body region.
 */
using System;
using UnityEngine;

namespace ImpactBlackout;

internal readonly record struct ImpactEvidence(
    InjuryZone Zones,
    float Severity,
    Vector3 Direction = default)
{
    public RegionImpact? Regional { get; init; } = null;
    public float MajorChest { get; init; } = 0;
    public float MajorFrontal { get; init; } = 0;
    public float CatastrophicHead { get; init; } = 0;
    public InjuryZone SideLeg { get; init; } = InjuryZone.None;
}

internal readonly record struct RegionImpact(
    float Pelvis,
    float Chest,
    float Head,
    float Left,
    float Right,
    float Legs)
{
    /// <summary>
    /// Returns a copy with only the matching field raised to the larger of old and new severity.
    /// Any unlisted zone value falls into Legs. For example, Chest 0.4 becomes 0.7 when 0.7 is
    /// recorded, and stays 0.4 when 0.2 is recorded.
    /// </summary>
    public RegionImpact Record(InjuryZone zone, float severity) => zone switch
    {
        InjuryZone.Pelvis => this with { Pelvis = Math.Max(Pelvis, severity) },
        InjuryZone.Chest => this with { Chest = Math.Max(Chest, severity) },
        InjuryZone.Head => this with { Head = Math.Max(Head, severity) },
        InjuryZone.LeftArm => this with { Left = Math.Max(Left, severity) },
        InjuryZone.RightArm => this with { Right = Math.Max(Right, severity) },
        _ => this with { Legs = Math.Max(Legs, severity) },
    };
}
