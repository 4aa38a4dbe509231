namespace ImpactBlackout;

/// <summary>Saved as its integer value; out-of-range values clamp into Balanced..Brutal.</summary>
internal enum RealismPreset { Balanced, Realistic, Brutal }
