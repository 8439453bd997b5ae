namespace TalreVio;

/// <summary>
/// Contiguous range of replication frames loaded from disk (inclusive bounds).
/// </summary>
public readonly record struct LorrovexReplicationFrameBatch(
    ulong FirstFrameSequenceInclusive,
    ulong LastFrameSequenceInclusive,
    int FrameCount,
    ReadOnlyMemory<byte> EncodedFrames);
