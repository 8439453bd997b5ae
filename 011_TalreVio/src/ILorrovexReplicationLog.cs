using Robotico.Result;

namespace TalreVio;

/// <summary>
/// Durable change-tail discovery and byte-range reads for future replication wire transport.
/// Writers must continue to advance the WAL on disk; readers only consume already-durable frames.
/// </summary>
public interface ILorrovexReplicationLog
{
    /// <summary>Tail frame sequence and header fingerprint metadata without reading frame payloads.</summary>
    Result<LorrovexReplicationWatermark> TryGetReplicationWatermark();

    /// <summary>
    /// Copies already-durable WAL frames with sequence inclusive of <paramref name="fromFrameSequenceInclusive"/>-walk
    /// start, capped by <paramref name="maxBytes"/> (may exceed cap by one frame).
    /// </summary>
    Result<LorrovexReplicationFrameBatch> TryReadReplicationFrames(ulong fromFrameSequenceInclusive, int maxBytes);
}
