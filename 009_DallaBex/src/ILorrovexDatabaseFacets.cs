/*
 * Splits database capabilities into five narrow interfaces, so a caller can depend on only the
 * asynchronous side, index commands, storage lifecycle, telemetry or the journal replication log.
 * The five share no members. RegisterSecondaryIndex and FindDocuments here repeat signatures
 * already found on ILorrovexDatabase.
 */
namespace DallaBex;

/// <summary>Asynchronous side of a database: async collections, batches and storage calls.</summary>
public interface ILorrovexAsyncDatabase
{
    /// <summary><see langword="true"/> when the volume offers asynchronous persistence.</summary>
    bool HasAsyncPersistence { get; }

    ILorrovexAsyncCollection GetAsyncCollection(string collectionName);

    /// <summary>
    /// Returns the same ILorrovexWriteBatch type as the synchronous BeginWriteBatch, and that type
    /// exposes both Commit and CommitAsync.
    /// </summary>
    ILorrovexWriteBatch BeginAsyncWriteBatch();

    Task CompactStorageAsync(CancellationToken cancellationToken = default);
}

/// <summary>Index registration and index-backed lookups.</summary>
public interface ILorrovexIndexCommands
{
    void RegisterSecondaryIndex(string collectionName, string fieldName, LorrovexSecondaryIndexOptions options);

    /// <summary>
    /// Takes a topLevelJsonPropertyName and no options, unlike the fieldName-plus-options overload
    /// above.
    /// </summary>
    void RegisterSecondaryIndex(string collectionName, string topLevelJsonPropertyName);

    void RegisterTypedInt64Index(string collectionName, string topLevelJsonPropertyName);

    /// <summary>
    /// The vector index is the only registration that takes a size argument, the dimensions count.
    /// </summary>
    void RegisterVectorIndex(string collectionName, string fieldName, int dimensions);

    void RegisterSpatialIndex(string collectionName);

    IReadOnlyList<string> FindDocuments(string collectionName, string fieldName, LorrovexIndexedFieldQuery query);

    /// <summary>
    /// Lookup and count go by top-level property, matching the topLevelJsonPropertyName
    /// registrations; FindDocuments takes a fieldName instead.
    /// </summary>
    IReadOnlyList<string> FindBySecondaryIndex(string collectionName, string topLevelJsonPropertyName, LorrovexIndexedFieldQuery query);

    int CountBySecondaryIndex(string collectionName, string topLevelJsonPropertyName, LorrovexIndexedFieldQuery query);
}

/// <summary>Storage lifecycle: compaction, packing, checkpoint policy, TTL vacuum and backup quiesce.</summary>
public interface ILorrovexStorageLifecycle
{
    LorrovexCheckpointPhase CheckpointPhase { get; }

    LorrovexJournalCheckpointPolicy CheckpointPolicy { get; }

    void ApplyJournalCheckpointPolicy(LorrovexJournalCheckpointPolicy policy);

    void CompactStorage();

    void PackToSingleFile();

    int TryVacuumExpiredDocuments();

    bool TryQuiesceForBackup(out DallaBexBackupQuiesceSnapshot snapshot);

    bool TryResumeAfterBackup();
}

/// <summary>On-disk footprints, commit timings and the Prometheus metrics text.</summary>
public interface ILorrovexDatabaseTelemetry
{
    /// <summary>
    /// Nullable; LorrovexMetricsText writes its last-commit gauge only when this has a value.
    /// </summary>
    TimeSpan? LastCommitDuration { get; }

    long GetJournalSidecarLengthBytes();

    int GetJournalSidecarLineCount();

    LorrovexOnDiskFootprint GetOnDiskFootprint();

    LorrovexOnDiskSequenceFootprint GetOnDiskSequenceFootprint();

    LorrovexHotSetStatistics GetHotSetStatistics();

    IReadOnlyList<TimeSpan> GetRecentCommitDurations();

    string FormatPrometheusMetrics();
}

/// <summary>Read side of the journal for replication and change feeds.</summary>
public interface ILorrovexJournalReplicationLog
{
    LorrovexJournalReplicationWatermark? TryGetJournalSequence();

    /// <summary>
    /// Reads at most maxEntries commits, starting at the given sequence, which is included;
    /// ReadChanges below caps at 256 when no count is passed.
    /// </summary>
    IReadOnlyList<LorrovexJournalCommitRecord> TryReadJournalCommits(ulong fromSequenceInclusive, int maxEntries);

    IObservable<LorrovexJournalReplicationCommitNotice> JournalCommits { get; }

    IReadOnlyList<LorrovexChangeRecord> ReadChanges(LorrovexChangeCursor cursor, int maxEntries = 256);
}
