/*
 * Immutable value record bundling a head position with motion flags and scalar readings; the ten
 * constructor fields are required, while the init-only properties are set through an object
 * initializer or a with-expression.
 */
using UnityEngine;

namespace ImpactBlackout;

readonly record struct TraumaMotion(
    Vector3 Head, bool Wet, float FlightG, float Effort, bool Still,
    bool Treatment, bool Grounded, bool HardLanding, bool Crutch, float HeadTurn)
{
    /// <summary>
    /// Any init-only property left unset keeps its default: zero, false, or a default
    /// LandingEvidence.
    /// </summary>
    public LandingEvidence Landing { get; init; }
    public float LeftGrip { get; init; }
    public float RightGrip { get; init; }
    public bool Dragging { get; init; }
    public bool WalkInput { get; init; }
    public float WalkSpeed { get; init; }
    public float ClimbSpeed { get; init; }
    public bool HandsOnChest { get; init; }
}
