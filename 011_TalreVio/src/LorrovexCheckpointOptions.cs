namespace TalreVio;

/// <summary>Controls WAL truncation after a successful checkpoint.</summary>
public sealed record LorrovexCheckpointOptions(bool CompactPrimary = false);
