namespace TalreVio;

/// <summary>
/// WAL frame sequences captured while async persistence work is drained and the engine exclusive
/// gate is held. Backup drivers archive <see cref="DurableWalFrameSequenceInclusive"/> after
/// <c>ReleaseBackupQuiesce</c>—that value matches the checkpoint redo fence already materialized on disk.
/// </summary>
/// <param name="DurableWalFrameSequenceInclusive">Highest fsynced WAL frame sequence at quiesce capture (archive fence).</param>
/// <param name="VolatileWalFrameSequenceInclusive">Highest assigned WAL frame sequence before checkpoint finalization (diagnostic).</param>
/// <param name="LastCommittedTxnId">Last committed MVCC transaction id while quiesced.</param>
public readonly record struct LorrovexBackupQuiesceSnapshot(
    ulong DurableWalFrameSequenceInclusive,
    ulong VolatileWalFrameSequenceInclusive,
    ulong LastCommittedTxnId);
