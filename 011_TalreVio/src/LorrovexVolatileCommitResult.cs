/*
 * Carries the volatile ingest sequence, WAL persistence barrier and transaction id.
 */
namespace TalreVio;

public readonly record struct LorrovexVolatileCommitResult(
    ulong VolatileIngestSequence,
    ulong WalCommitPersistenceBarrier,
    ulong TxnId);
