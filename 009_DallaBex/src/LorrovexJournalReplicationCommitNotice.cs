namespace DallaBex;

/// <summary>Signals a new journal-side commit for replication followers.</summary>
/// <param name="NewSequence">Commit sequence after this operation batch.</param>
/// <param name="OperationCount">Number of <see cref="LorrovexWriteOperation"/> entries in that commit.</param>
/// <param name="JournalLineLengthBytes">UTF-8 byte length of the appended journal line.</param>
public readonly record struct LorrovexJournalReplicationCommitNotice(
    ulong NewSequence,
    int OperationCount,
    int JournalLineLengthBytes);
