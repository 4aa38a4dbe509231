namespace ImpactBlackout;

/// <summary>Injury previews started from the BoneMenu trauma test buttons.</summary>
internal enum TraumaTest { Shatter, Blood, Ribs, Brain, Collapse, Blast, Diaphragm, InternalBleed, BloodCrawl }
