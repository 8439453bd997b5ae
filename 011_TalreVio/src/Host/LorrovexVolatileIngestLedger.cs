using TalreVio.Wal;

namespace TalreVio.Host;

/// <summary>
/// Bookkeeping for volatile (RAM-first) ingest commits. Commit paths mutate it under the write lock; the two
/// high-water marks are fields so readers outside the lock can use <see cref="Volatile"/> on them.
/// </summary>
internal sealed class LorrovexVolatileIngestLedger
{
    /// <summary>Next volatile ingest sequence to hand out; sequences start at 1, so 0 means none.</summary>
    internal ulong NextSequence = 1;

    /// <summary>Mirror of the queued WAL frames, acknowledged through each commit entry.</summary>
    internal readonly LorrovexVolatileRamLog RamLog = new();

    /// <summary>WAL commit persistence barrier recorded for each volatile ingest sequence.</summary>
    internal readonly Dictionary<ulong, ulong> WalBarrierByVolatileSequence = new();

    /// <summary>Highest volatile ingest sequence whose in-memory commit is published.</summary>
    internal ulong CommitSequenceHighWater;

    /// <summary>Highest volatile ingest sequence whose WAL batch has been enqueued.</summary>
    internal ulong WalBatchEnqueueThroughSequence;

    /// <summary>Next engine-assigned primary-key suffix per open write transaction.</summary>
    internal readonly Dictionary<ulong, uint> NextEngineAssignedPkSuffixByTxn = new();

    /// <summary>Memory-first transactions whose WAL frames are still to be written, in commit order.</summary>
    internal readonly Queue<LorrovexDeferredMemoryFirstWalTransaction> DeferredMemoryFirstWal = new();
}
