using TalreVio.Buffers;
using TalreVio.IO;
using TalreVio.Ram;
using TalreVio.Security;

namespace TalreVio;

/// <summary>Bootstrap options for creating a new live database.</summary>
public sealed record LorrovexCreateLiveOptions(
    string DatabaseFilePath,
    System.Collections.Immutable.ImmutableArray<LorrovexTypeDescriptor> SchemaTypes,
    LorrovexDataLayoutKind DataLayoutKind,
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
    LorrovexReadIsolationLevel DefaultReadIsolation = LorrovexReadIsolationLevel.Snapshot,
    LorrovexEncryptionAtRestOptions? EncryptionAtRest = null,
    LorrovexSlabCompressionKind SlabCompression = LorrovexSlabCompressionKind.None,
    int AutoIncrementalVacuumWhenTombstonesExceed = 1024,
    int AutoIncrementalVacuumMaxRowsPerPass = 256,
    int MaxLiveMaterializedRowVersions = 1048576,
    LorrovexPrimaryHydrationMode PrimaryHydrationMode = LorrovexPrimaryHydrationMode.Deferred) {

    /// <summary>WAL to attach on embedded open; default append-only sidecar beside the database file.</summary>
    public string ResolveWalPath() =>
        !string.IsNullOrWhiteSpace(WalFilePath) ? WalFilePath : DatabaseFilePath + ".lorrovex.wal";

    /// <summary>Convert to the general open contract while preserving explicit create semantics.</summary>
    public LorrovexLiveOpenOptions ToLiveOpenOptions() =>
        new(
            DatabaseFilePath,
            WalFilePath,
            WriteLockTimeout,
            BufferPool,
            ReadLockTimeout,
            FilePort,
            AsyncFilePort,
            WalDurability,
            RamPersistence,
            RamAsyncWalShutdownSlowDrainNoticeAfter,
            RamWalPipelineShutdownHardTimeoutAfter,
            RamWalPipelineShutdownAbandonPendingAfterHardTimeout,
            EngineStateSampleInterval,
            AutoCheckpointWhenWalLengthExceedsBytesOnOpen,
            PrimaryHydrationMode,
            null,
            DefaultReadIsolation,
            true,
            EncryptionAtRest,
            AutoIncrementalVacuumWhenTombstonesExceed,
            AutoIncrementalVacuumMaxRowsPerPass,
            MaxLiveMaterializedRowVersions);
}
