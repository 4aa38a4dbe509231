namespace ImpactBlackout;

/// <summary>
/// Body zones an injury can reach. Legs marks a leg hit whose side is unknown; AnyLeg matches it
/// and either side.
/// </summary>
[Flags]
internal enum InjuryZone
{
    None = 0, Head = 1, Chest = 2, Pelvis = 4, LeftArm = 8, RightArm = 16, LeftLeg = 32, RightLeg = 64, Legs = 128,
    AnyLeg = LeftLeg | RightLeg | Legs,
}
