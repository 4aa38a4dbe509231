namespace ImpactBlackout;

/// <summary>
/// Procedural trauma sounds. The value indexes ProceduralAudioEngine's clip cache, whose slot 7
/// is the ear whoosh.
/// </summary>
internal enum TraumaCue { None, Crack, Cloth, Cough, WetCough, Drop, EarPop, EarWhoosh, Blunt, Ground }
