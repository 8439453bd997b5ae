/*
 * Builds an instance from its file ports, loaded state and durability options. The engine session
 * owns the volume, the live state and the persistence settings. Read, query, index and
 * journal-enrichment kernels are created over that same live state. ThrowIfDisposed is passed to
 * the read, query and index kernels, so their checks follow this instance's disposal.
 */
using DallaBex.IO;
using DallaBex.Security;
using Robotico.Result;

namespace DallaBex;

public sealed partial class LorrovexDatabase
{
    internal LorrovexDatabase(
        string path,
        LorrovexInMemoryDatabaseState state,
        IFileAccessPort files,
        IFileAccessPort innerFiles,
        LorrovexAtRestEncryptionContext? atRestEncryption,
        Action<LorrovexCommitCompletedEventArgs>? commitCompleted = null,
        ILorrovexPersistenceInstrumentation? instrumentation = null,
        int? commitLatencyRingCapacity = null,
        LorrovexWriteDurability writeDurability = LorrovexWriteDurability.Secure,
        long? fastJournalCheckpointThresholdBytes = null,
        long fastJournalUncheckpointedInitialBytes = 0,
        TimeSpan? fastJournalCheckpointMaxAge = null,
        DateTime? fastJournalDirtySinceUtcInitial = null,
        TimeProvider? timeProvider = null,
        LorrovexFastJournalGroupCommitCoordinator? groupCommit = null,
        bool stampDocumentMetadataUtc = false,
        LorrovexPrimaryCodecContext? codecContext = null)
    {
        ArgumentNullException.ThrowIfNull(path);
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(files);
        ArgumentNullException.ThrowIfNull(innerFiles);

        // One time provider is shared by the engine, the read kernel and the journal kernel.
        _timeProvider = timeProvider ?? TimeProvider.System;
        _stampDocumentMetadataUtc = stampDocumentMetadataUtc;
        _engine = new LorrovexEngineSession(
            path,
            state,
            files,
            innerFiles,
            atRestEncryption,
            writeDurability,
            fastJournalCheckpointThresholdBytes,
            fastJournalUncheckpointedInitialBytes,
            fastJournalCheckpointMaxAge,
            fastJournalDirtySinceUtcInitial,
            _timeProvider,
            groupCommit,
            stampDocumentMetadataUtc,
            codecContext);
        _commitCompleted = commitCompleted;
        _instrumentation = instrumentation;

        if (commitLatencyRingCapacity is { } latencyCap)
        {
            // A capacity below 1 throws; a null capacity leaves the ring null, which disables
            // latency sampling.
            ArgumentOutOfRangeException.ThrowIfLessThan(latencyCap, 1);
            _commitLatencyRing = new TimeSpan[latencyCap];
        }

        // The read kernel gets TryDeleteExpiredBestEffort as its delete callback for expired
        // documents.
        _readKernel = new LorrovexReadKernel(
            _engine.Live,
            _timeProvider,
            ThrowIfDisposed,
            TryDeleteExpiredBestEffort);
        // The first read snapshot is published during construction, before any commit has run.
        _engine.Live.PublishReadSnapshot();
        // The query kernel reads _allowUnindexedQuery through a lambda on each use, so the value
        // AttachOpen sets later takes effect.
        _queryKernel = new LorrovexQueryKernel(
            _engine.Live,
            () => _allowUnindexedQuery,
            _instrumentation,
            ThrowIfDisposed);
        _indexKernel = new LorrovexIndexKernel(_engine.Live, _instrumentation, ThrowIfDisposed);
        // Only the stamping flag and clock are given here; AttachOpen configures the journal
        // kernel further.
        _journalKernel = new LorrovexJournalEnrichmentKernel(_stampDocumentMetadataUtc, _timeProvider);
    }
}
