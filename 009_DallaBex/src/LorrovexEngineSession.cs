/*
 * Builds the three parts of an open database session from one set of arguments. They are a live
 * store over the in-memory state, a volume session over the path, file ports and at-rest
 * encryption, and a persistence aggregate configured from durability, journal checkpoint, time,
 * metadata stamping and codec settings. All three are exposed as read-only properties.
 */
using System;
using DallaBex;
using DallaBex.Security;

namespace DallaBex;

/// <summary>
/// Session-scoped engine holder grouping the live store, the volume session and the persistence aggregate.
/// </summary>
internal sealed class LorrovexEngineSession
{
    internal LorrovexEngineSession(
        string path,
        LorrovexInMemoryDatabaseState state,
        DallaBex.IO.IFileAccessPort files,
        DallaBex.IO.IFileAccessPort innerFiles,
        LorrovexAtRestEncryptionContext atRestEncryption,
        LorrovexWriteDurability writeDurability,
        long? fastJournalCheckpointThresholdBytes,
        long fastJournalUncheckpointedInitialBytes,
        TimeSpan? fastJournalCheckpointMaxAge,
        DateTime? fastJournalDirtySinceUtcInitial,
        TimeProvider timeProvider,
        LorrovexFastJournalGroupCommitCoordinator? groupCommit,
        bool stampDocumentMetadataUtc,
        LorrovexPrimaryCodecContext codecContext)
    {
        Live = new LorrovexLiveStore(state);
        Volume = new LorrovexVolumeSession(path, files, innerFiles, atRestEncryption);
        Persist = new LorrovexPersistenceAggregate(
            writeDurability,
            fastJournalCheckpointThresholdBytes,
            fastJournalUncheckpointedInitialBytes,
            fastJournalCheckpointMaxAge,
            fastJournalDirtySinceUtcInitial,
            timeProvider,
            groupCommit,
            stampDocumentMetadataUtc,
            codecContext);
        // This must follow the aggregate's construction, and it gives the aggregate the primary
        // data already parsed when the state was opened.
        Persist.StoreOpenParsed(state.OpenPrimaryParsed);
    }

    internal LorrovexLiveStore Live { get; }
    internal LorrovexVolumeSession Volume { get; }
    internal LorrovexPersistenceAggregate Persist { get; }
}
