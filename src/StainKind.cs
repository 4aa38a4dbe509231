namespace ImpactBlackout;

/// <summary>Procedural stain textures and materials for wounds, the overlay and floor blood.</summary>
internal enum StainKind { Blood, Bruise, DragBlood, Smear, Spatter }
