using TalreVio.Buffers;
using TalreVio.IO;
using TalreVio.Ram;
using TalreVio.Security;

namespace TalreVio;

/// <summary>Parameters for opening or creating a Lorrovex live database and WAL file.</summary>
/// <param name="RamWalPipelineShutdownHardTimeoutAfter">
/// When <see cref="LorrovexRamWalPipelinePlan.WalDurability"/> is <see cref="LorrovexWalDurabilityMode.Async"/>, upper bound on how long synchronous
/// <see cref="LorrovexDatabase.Close"/> waits for the Wal pipeline to finish draining before throwing and abandoning
/// <see cref="LorrovexRamWalPipelinePlan.AsyncCommitCancellation"/>. When <c>null</c>, an internal default applies (see code).
/// </param>
public sealed record LorrovexLiveOpenOptions(
    string DatabaseFilePath,
    string? WalFilePath = null,
    TimeSpan? WriteLockTimeout = null,
    ILorrovexBufferPool? BufferPool = null,
    TimeSpan? ReadLockTimeout = null,
    ILorrovexReadOnlyFilePort? FilePort = null,
    ILorrovexAsyncReadOnlyFilePort? AsyncFilePort = null,
    LorrovexWalDurabilityMode WalDurability = LorrovexWalDurabilityMode.Strict,
    LorrovexRamPersistencePlan? RamPersistence = null,
    TimeSpan? RamAsyncWalShutdownSlowDrainNoticeAfter = null,
    TimeSpan? RamWalPipelineShutdownHardTimeoutAfter = null,
    bool RamWalPipelineShutdownAbandonPendingAfterHardTimeout = false,
    TimeSpan? EngineStateSampleInterval = null,
    long? AutoCheckpointWhenWalLengthExceedsBytesOnOpen = 64L * 1024 * 1024,
    LorrovexPrimaryHydrationMode PrimaryHydrationMode = LorrovexPrimaryHydrationMode.Deferred,
    long? MaxPinnedBytes = null,
    LorrovexReadIsolationLevel DefaultReadIsolation = LorrovexReadIsolationLevel.Snapshot,
    bool AutoMigratePrimaryFormatOnOpen = true,
    LorrovexEncryptionAtRestOptions? EncryptionAtRest = null,
    int AutoIncrementalVacuumWhenTombstonesExceed = 1024,
    int AutoIncrementalVacuumMaxRowsPerPass = 256,
    int MaxLiveMaterializedRowVersions = 1 << 20)
{
    /// <summary>
    /// A null, empty or whitespace-only WalFilePath falls back to a WAL beside the database file.
    /// For example, "data/app.db" becomes "data/app.db.lorrovex.wal". Any other value is returned
    /// unchanged, even if it is relative or names the database file itself. The result is worked
    /// out on each call and never stored on the record.
    /// </summary>
    public string ResolveWalPath() => string.IsNullOrWhiteSpace(WalFilePath) ? DatabaseFilePath + ".lorrovex.wal" : WalFilePath!;
}
