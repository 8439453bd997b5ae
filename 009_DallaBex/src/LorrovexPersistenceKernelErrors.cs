
/*
 * Builds the exceptions thrown when a durable commit fails, either while appending to the journal
 * or while writing the primary snapshot. Each exception carries its error code, a fixed message
 * telling callers to dispose and reopen or restore, and the underlying exception. It also carries
 * a failure context with the stage, database path and expected sequence.
 */
namespace DallaBex;

internal static class LorrovexPersistenceKernelErrors
{
    /// <summary>
    /// A null databaseFilePath is passed into the failure context as it is.
    /// </summary>
    internal static LorrovexPersistenceException DurableCommitJournalAppendFailed(
        string? databaseFilePath,
        ulong expectedSequence,
        Exception innerException) =>
        new(
            LorrovexPersistenceErrorCode.DurableCommitJournalAppendFailed,
            "Journal append failed during commit. Dispose this handle and reopen or restore from backup.",
            innerException,
            new LorrovexPersistenceFailureContext(
                LorrovexPersistenceStage.WriteJournalDuringCommit,
                databaseFilePath,
                ExpectedSequence: expectedSequence));

    internal static LorrovexPersistenceException DurableCommitPrimarySnapshotFailed(
        string? databaseFilePath,
        ulong expectedSequence,
        Exception innerException) =>
        new(
            LorrovexPersistenceErrorCode.DurableCommitPrimarySnapshotFailed,
            "Primary snapshot write failed during commit. Dispose this handle and reopen or restore from backup.",
            innerException,
            new LorrovexPersistenceFailureContext(
                LorrovexPersistenceStage.WritePrimarySnapshotDuringCommit,
                databaseFilePath,
                ExpectedSequence: expectedSequence));
}
