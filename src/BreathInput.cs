namespace ImpactBlackout;

/// <summary>Controller chord that holds the breath, saved as its integer value.</summary>
internal enum BreathInput { LeftStickAndTrigger, BothTriggers, BothGripsAndTriggers }
