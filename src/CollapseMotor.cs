/*
 * Holds a buckle amount and a limp flag as one immutable value.
 */
namespace ImpactBlackout;

internal readonly record struct CollapseMotor(float Buckle, bool Limp);
