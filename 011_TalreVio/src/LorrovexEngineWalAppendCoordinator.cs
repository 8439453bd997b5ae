using Robotico.Result;
using TalreVio.Wal;

namespace TalreVio;

/// <summary>
/// Composes deferred-backlog drain, RAM admission, and physical WAL append through <see cref="ILorrovexEngineWalAppendSink"/>.
/// Test hooks should wrap <see cref="TryAppend"/> or the sink implementation rather than bypassing this entry for local facades.
/// </summary>
internal static class LorrovexEngineWalAppendCoordinator
{
    /// <summary>
    /// Runs drain, budget check and physical append in that fixed order; any earlier error returns
    /// before the sink appends anything.
    /// </summary>
    internal static Result TryAppend(
        ILorrovexEngineWalAppendSink sink,
        LorrovexWalDurabilityMode durability,
        LorrovexWalPayloadKind kind,
        ReadOnlySpan<byte> payload,
        ulong walCommitPersistenceBarrier,
        bool diskAcknowledgedCommit)
    {
        ArgumentNullException.ThrowIfNull(sink);

        var backlog = sink.DrainDeferredBacklog();
        if (backlog.IsError(out var drainErr))
            return Result.Error(drainErr);

        var walBudget = sink.TryAssertVolatileBudget(payload);
        if (walBudget.IsError(out var budgetErr))
            return Result.Error(budgetErr);

        var flushRing = LorrovexEngineWalDataPlaneOrdering.WalShouldFlush(durability, kind);
        // A disk-acknowledged commit forces a flush even in modes that would not flush this frame.
        if (diskAcknowledgedCommit && kind == LorrovexWalPayloadKind.CommitTxn)
            flushRing = true;

        return sink.PhysicalAppend(kind, payload, flushRing, walCommitPersistenceBarrier, diskAcknowledgedCommit);
    }
}
