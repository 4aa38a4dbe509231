namespace ImpactBlackout;

/// <summary>Which strength a leased rig joint follows: legs, trunk and neck, or one arm.</summary>
internal enum MotorJoint { Standing, Core, LeftArm, RightArm }
