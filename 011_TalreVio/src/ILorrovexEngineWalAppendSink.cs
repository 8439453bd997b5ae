using TalreVio.Wal;

namespace TalreVio;

internal interface ILorrovexEngineWalAppendSink
{
    /// <summary>
    /// The payload is a span, so the sink must copy any bytes it needs after this call returns.
    /// </summary>
    Robotico.Result.Result PhysicalAppend(
        LorrovexWalPayloadKind kind,
        System.ReadOnlySpan<byte> payload,
        bool flush,
        ulong walCommitPersistenceBarrier,
        bool diskAcknowledgedCommit);

    /// <summary>
    /// Absorbs prior disk-first durability backlog into the configured volatile budget before another physical append (Volatile
    /// <see cref="LorrovexDefaultConcurrentCommitPersistence"/> only). Call exactly once per outer batch insert loop — not once per chunk inside <see cref="ILorrovexBulkInsertionSupport.TryBulkInsertBatchDurability"/>.
    /// </summary>
    Robotico.Result.Result DrainDeferredBacklog();

    /// <summary>
    /// Same span rule as PhysicalAppend: nothing from the payload can be kept past the call.
    /// </summary>
    Robotico.Result.Result TryAssertVolatileBudget(ReadOnlySpan<byte> payload);
}
