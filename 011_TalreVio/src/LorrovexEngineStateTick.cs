/*
 * Turns a storage health snapshot into a flat tick of figures for engine state machines.
 * FromStorageHealth reads the snapshot once and derives a persisting flag, a RAM estimate and two
 * lag counts. It keeps the snapshot itself inside the tick. Its helpers clamp at long.MaxValue so
 * unsigned gaps and large sums never come out negative.
 */
using System;

namespace TalreVio;

/// <summary>
/// Value-semantics snapshot for engine state machines: UTC sampling time, disk-intent flag, approximate RAM-attributed bytes,
/// plus a full <see cref="LorrovexStorageHealthSnapshot"/> for richer policy inputs. Compare ticks with <c>==</c> or
/// <see cref="Equals(LorrovexEngineStateTick)"/>.
/// </summary>
public readonly record struct LorrovexEngineStateTick(
    DateTimeOffset UtcSampleTimestamp,
    bool IsPersistingToDisk,
    long RamBytesUsedApprox,
    long VolatileToDurableWalLagFrameCount,
    long VolatileToDurableWalLagBytesHeaderFloorApprox,
    long VolatileIngestWalBatchLagApprox,
    LorrovexStorageHealthSnapshot Health)
{
    public static LorrovexEngineStateTick FromStorageHealth(
        DateTimeOffset utc,
        LorrovexStorageHealthSnapshot health)
    {
        var ingestWalLag = VolatileIngestWalBatchLagFromHealth(health);
        // Any pending work counts as persisting: unpersisted frames, async pending bytes, queued
        // pipeline items, or commits not yet enqueued for WAL batching. The flag is false only
        // when all four are zero.
        var isPersisting = health.WalPersistenceUnpersistedWalFrameCount != 0UL
            || health.WalAsyncPersistencePendingBytes != 0L
            || health.RamWalPipelinePendingWorkItemCount != 0
            || ingestWalLag > 0L;
        var ram = SaturatingSum(
            health.MvccRetainedPayloadBytesEstimate,
            health.PendingTxnStagingPayloadBytesEstimate,
            health.WalAsyncPersistencePendingBytes);
        // The frame count is unsigned, so values above long.MaxValue are clamped instead of cast.
        var frameLag = health.WalPersistenceUnpersistedWalFrameCount > long.MaxValue
            ? long.MaxValue
            : (long)health.WalPersistenceUnpersistedWalFrameCount;
        return new LorrovexEngineStateTick(
            utc,
            isPersisting,
            ram,
            frameLag,
            health.WalPersistenceUnpersistedWalFrameHeaderByteFloor,
            ingestWalLag,
            health);
    }

    private static long VolatileIngestWalBatchLagFromHealth(LorrovexStorageHealthSnapshot health)
    {
        var high = health.VolatileIngestCommitSequenceHighWaterInclusive;
        var enqueued = health.VolatileIngestWalBatchEnqueueThroughSequenceInclusive;
        // For example, a high water of 100 with 90 enqueued gives 10, while 100 enqueued with a
        // high water of 90 gives 0.
        if (high <= enqueued)
            return 0L;
        var gap = high - enqueued;
        return gap > long.MaxValue ? long.MaxValue : (long)gap;
    }

    private static long SaturatingSum(long a, long b, long c)
    {
        try
        {
            return checked(a + b + c);
        }
        catch (OverflowException)
        {
            // Any overflow in the checked sum yields long.MaxValue instead of throwing.
            return long.MaxValue;
        }
    }
}
