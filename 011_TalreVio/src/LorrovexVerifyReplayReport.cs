namespace TalreVio;

/// <summary>Integrity summary from <see cref="Lorrovex.VerifyReplayIntegrity()"/>.</summary>
public readonly record struct LorrovexVerifyReplayReport(
    ulong LastCommittedTxnId,
    ulong WalNextFrameSequenceExclusive,
    ulong WalLastOsFlushedFrameSequenceInclusive,
    uint FormatRevision,
    long PrimaryFileLengthBytes,
    long WalFileLengthBytes);
