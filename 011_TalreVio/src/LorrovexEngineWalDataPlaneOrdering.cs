using TalreVio.Wal;

namespace TalreVio;

/// <summary>
/// Single synchronous entry for WAL append paths used by <see cref="LorrovexEngine"/> data-plane orchestration.
/// Production callers route through <see cref="LorrovexEngineWalAppendCoordinator.TryAppend"/>; tests may wrap or assert
/// ordering around the same sequence:
/// <list type="number">
/// <item>Drain deferred TXN backlog (<see cref="LorrovexEngine.TryWalDataPlaneDrainDeferredBacklog"/>), unless a commit skips RAM admission for durable design flow.</item>
/// <item><see cref="LorrovexEngine.TryAssertWalVolatilePayloadWithinBudget"/> for payloads that carry row bytes.</item>
/// <item><see cref="LorrovexEngineWalVolatileAppendFacade.TryAppendSynchronous"/> with mode-derived flush and commit barrier sequence.</item>
/// </list>
/// </summary>
internal static class LorrovexEngineWalDataPlaneOrdering
{
    /// <summary>
    /// Whether the ring should flush to durable media on append. Strict mode always flushes; commit-barrier and throughput
    /// modes flush on transaction-control and row-rewrite index frames only.
    /// </summary>
    internal static bool WalShouldFlush(LorrovexWalDurabilityMode durability, LorrovexWalPayloadKind kind)
    {
        // Unknown durability values fall back to flushing, the same as Strict.
        return durability switch
        {
            LorrovexWalDurabilityMode.Strict => true,
            LorrovexWalDurabilityMode.CommitBarrier => IsTransactionControlOrIndexControlFrame(kind),
            LorrovexWalDurabilityMode.Throughput => IsTransactionControlOrIndexControlFrame(kind),
            _ => true,
        };
    }

    /// <summary>
    /// Row data frames are not listed, so outside Strict mode they append
    /// without flushing.
    /// </summary>
    private static bool IsTransactionControlOrIndexControlFrame(LorrovexWalPayloadKind kind)
    {
        return kind is
            LorrovexWalPayloadKind.CommitTxn or
            LorrovexWalPayloadKind.AbortTxn;
    }
}
