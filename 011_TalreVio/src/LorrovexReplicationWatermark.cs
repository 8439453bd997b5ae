namespace TalreVio;

/// <summary>
/// Tracks the highest frame sequence proven durable on disk (header flush completed).
/// </summary>
public readonly record struct LorrovexReplicationWatermark(
    ulong DurableFrameSequenceInclusive,
    ulong VolatileFrameSequenceInclusive);
