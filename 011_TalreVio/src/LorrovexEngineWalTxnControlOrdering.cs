/*
 * Finishes the MVCC side of a transaction once its commit or abort WAL frame has been appended.
 * The commit path first checks the append result and, when asked, waits for disk acknowledgement
 * of the reserved commit frame. It then applies the MVCC commit, and only after that publishes the
 * commit barrier. The core-based overload just wraps the delegate-based one, so a test can supply
 * its own commit function.
 */
using Robotico.Result.Errors;
using Robotico.Result;
using System;
using System.Threading;

namespace TalreVio;

/// <summary>
/// Ordering helpers for transaction-control WAL: MVCC commit/abort bodies after WAL append (including the disk-ack wait for
/// <see cref="LorrovexWalDurabilityMode.Throughput"/> + <see cref="LorrovexEngine.CommitWriteTxnAfterCommitWalDiskAcknowledged"/>).
/// Internal so unit tests can call without instantiating <see cref="LorrovexEngine"/>.
/// </summary>
internal static class LorrovexEngineWalTxnControlOrdering
{
    /// <summary>
    /// Commit path after a durable <see cref="LorrovexWalPayloadKind.CommitTxn"/> frame: apply MVCC commit, set barrier.
    /// </summary>
    internal static Result TryFinishCommitAfterCommitWalAppended(
        LorrovexLiveEngineCore core,
        ulong txnId,
        ulong reservedCommitWalFrameSequenceExclusive,
        Result walAppendResult,
        bool waitDeferredPipelineDiskAck,
        Func<ulong, TimeSpan, CancellationToken, Result> waitDiskAckForCommitFrame,
        TimeSpan diskAcknowledgedWaitTimeout,
        out ulong walCommitPersistenceBarrier)
    {
        return TryFinishCommitAfterCommitWalAppended(
            txn => core.CommitWriteTxn(txn),
            txnId,
            reservedCommitWalFrameSequenceExclusive,
            walAppendResult,
            waitDeferredPipelineDiskAck,
            waitDiskAckForCommitFrame,
            diskAcknowledgedWaitTimeout,
            out walCommitPersistenceBarrier);
    }

    internal static Result TryFinishCommitAfterCommitWalAppended(
        Func<ulong, Result> applyMvccCommit,
        ulong txnId,
        ulong reservedCommitWalFrameSequenceExclusive,
        Result walAppendResult,
        bool waitDeferredPipelineDiskAck,
        Func<ulong, TimeSpan, CancellationToken, Result> waitDiskAckForCommitFrame,
        TimeSpan diskAcknowledgedWaitTimeout,
        out ulong walCommitPersistenceBarrier)
    {
        ArgumentNullException.ThrowIfNull(applyMvccCommit);

        // The barrier stays 0 on every failure path, so callers see the frame sequence only after
        // a successful MVCC commit.
        walCommitPersistenceBarrier = 0UL;
        if (walAppendResult.IsError(out var appendErr))
            return Result.Error(appendErr);

        if (waitDeferredPipelineDiskAck)
        {
            // A zero or negative timeout falls back to two minutes, and no cancellation token is
            // passed to the wait.
            var waitTimeout = diskAcknowledgedWaitTimeout <= TimeSpan.Zero
                ? TimeSpan.FromMinutes(2)
                : diskAcknowledgedWaitTimeout;
            var diskAckWait = waitDiskAckForCommitFrame(
                reservedCommitWalFrameSequenceExclusive,
                waitTimeout,
                CancellationToken.None);
            if (diskAckWait.IsError(out var diskAckErr))
                return Result.Error(diskAckErr);
        }

        // The MVCC commit runs only after a successful append and, if requested, a successful disk
        // acknowledgement; any earlier error returns before it.
        var mvccCommit = applyMvccCommit(txnId);
        if (mvccCommit.IsError(out var err))
            return Result.Error(err);

        // The published barrier is the exclusive sequence reserved for the commit frame.
        walCommitPersistenceBarrier = reservedCommitWalFrameSequenceExclusive;
        return Result.Success();
    }

    /// <summary>
    /// Abort path after a durable <see cref="LorrovexWalPayloadKind.AbortTxn"/> frame.
    /// </summary>
    internal static Result TryFinishAbortAfterAbortWalAppended(
        LorrovexLiveEngineCore core,
        ulong txnId,
        Result walAppendResult)
    {
        // A failed abort append returns before AbortWriteTxn is called, so the core is not told to
        // abort.
        if (walAppendResult.IsError(out var appendErr))
            return Result.Error(appendErr);

        core.AbortWriteTxn(txnId);
        return Result.Success();
    }
}
