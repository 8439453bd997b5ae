namespace TalreVio;

/// <summary>Latched failure after async WAL persistence or checkpoint.</summary>
public readonly record struct LorrovexAsyncPersistenceFailure(
    ulong TxnId,
    Guid CorrelationId,
    string Code,
    string Message);
