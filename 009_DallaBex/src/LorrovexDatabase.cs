/*
 * Holds the engine session and the state shared across the partial files, and hands out collection
 * sessions and write batches. It registers typed, compound, vector, spatial and other secondary
 * indexes, and forwards index queries to the index kernel. Each registration first asks the index
 * kernel whether the definition exists. If it does not, it commits one RegisterSecondaryIndex
 * journal operation whose mutator adds the definition and builds the index. Dispose takes the
 * exclusive lock once to checkpoint, mark disposed and flush sidecars, then releases the engine
 * outside the lock.
 */
using System.Text.Json;
using DallaBex.Internal;
using DallaBex.IO;
using DallaBex.Security;
using Robotico.Result;

namespace DallaBex;

/// <summary>Primary entry point for DallaBex; dispose when finished with the database.</summary>
/// <remarks>
/// <para><b>Release:</b> one <b>primary file handle</b> and one exclusive <b>journal sidecar handle</b> per open instance — close via <see cref="Dispose"/> before deleting the tree.
/// Writes append records to <c>&lt;path&gt;.mjnl</c>; in <see cref="LorrovexWriteDurability.Fast"/> mode successful <see cref="ILorrovexCollection.Insert"/>, <see cref="ILorrovexCollection.Upsert"/>, and <see cref="ILorrovexCollection.Delete"/>
/// append one <c>.mjnl</c> sidecar line before publishing live RAM and leave the primary stale until disposal rewrite or explicit <see cref="CompactStorage"/>.</para>
/// <para><b>Journal-first invariant:</b> the journal line is made durable before the live state is published. Batch writes append one journal line, not one sidecar line per operation.</para>
/// </remarks>
public sealed partial class LorrovexDatabase : ILorrovexAsyncDatabase, ILorrovexDatabase, IDisposable, ILorrovexIndexCommands, ILorrovexStorageLifecycle, ILorrovexDatabaseTelemetry, ILorrovexJournalReplicationLog, ILorrovexDocumentSnapshotSource
{
    private readonly LorrovexEngineSession _engine;
    private readonly TimeProvider _timeProvider;
    private readonly bool _stampDocumentMetadataUtc;
    private readonly Action<LorrovexCommitCompletedEventArgs>? _commitCompleted;
    private readonly ILorrovexPersistenceInstrumentation? _instrumentation;
    private Action? _unregisterLiveSequenceLagGauge;
    /// <summary>
    /// Null when latency sampling is disabled. Head and count are guarded by _latencyRingLock.
    /// </summary>
    private readonly TimeSpan[]? _commitLatencyRing;
    private readonly Lock _latencyRingLock = new();
    private int _latencyRingHead;
    private int _latencyRingCount;
    private TimeSpan? _lastCommitDuration;
    private bool _disposed;
    /// <summary>
    /// Created lazily on first access to PersistenceNotices.
    /// </summary>
    private IObservable<LorrovexPersistenceNotice>? _persistenceFacade;
    /// <summary>
    /// Stays empty until CompleteOpenPersistenceDiagnostics fills it.
    /// </summary>
    private LorrovexPersistenceNotice[] _openPersistenceReplay = [];
    private readonly LorrovexReadKernel _readKernel;
    private readonly LorrovexQueryKernel _queryKernel;
    private readonly LorrovexIndexKernel _indexKernel;
    private readonly LorrovexJournalEnrichmentKernel _journalKernel;
    private bool _singleFileVolume;
    private bool _allowUnindexedQuery;
    private LorrovexTtlBackgroundSweep? _ttlSweep;
    /// <summary>
    /// 0 or 1, changed only through Interlocked operations.
    /// </summary>
    private int _backupQuiesceActive;
    /// <summary>
    /// Staged by enrichment or unary preparation; RaiseCommitCallbacks consumes and clears it.
    /// </summary>
    private IReadOnlyList<LorrovexWriteOperation>? _changeFeedPending;
    /// <summary>
    /// 0 or 1; a second BeginTransaction while it is 1 throws.
    /// </summary>
    private int _activeTransaction;
    /// <summary>
    /// Collections registered through RegisterSpatialIndex on this instance, passed to
    /// SpatialIndexes.Rebuild.
    /// </summary>
    private readonly HashSet<string> _spatialCollections = new(StringComparer.Ordinal);
    private readonly LorrovexChangeFeedRing _changeFeed = new();

    /// <summary>
    /// Reports MVCC page snapshots while the live state has a published snapshot, and per-call read
    /// locks otherwise.
    /// </summary>
    public LorrovexIsolationLevel ReadIsolation =>
        _engine.Live.Published is not null
            ? LorrovexIsolationLevel.MvccPageSnapshot
            : LorrovexIsolationLevel.PerCallReadLock;

    internal LorrovexInMemoryDatabaseState LiveState => _engine.Live.State;
    /// <summary>
    /// Advanced by each wrapped mutation, and once per coalesced Fast unary flush.
    /// </summary>
    public ulong StateGeneration => _engine.Live.Generation;

    /// <summary>Opens a non-generic handle to a named collection.</summary>
    public ILorrovexCollection GetCollection(string collectionName)
    {
        ThrowIfDisposed();
        ValidateCollectionName(collectionName);
        return new LorrovexCollectionSession(this, collectionName);
    }

    /// <summary>Commits mixed collection mutations: one combined <c>.mjnl</c> line, one publish, one fsync suffix for the line.</summary>
    public ILorrovexWriteBatch BeginWriteBatch()
    {
        ThrowIfDisposed();
        return new LorrovexWriteBatch(this);
    }

    public IReadOnlyList<string> EnumerateCollectionNames()
    {
        ThrowIfDisposed();
        return _engine.Live.Read(static s => s.EnumerateCollectionNamesMerged());
    }
    public bool HasAsyncPersistence => _engine.Volume.HasAsync;

    public ILorrovexAsyncCollection GetAsyncCollection(string collectionName)
    {
        ThrowIfDisposed();
        _engine.Volume.RequireAsyncFiles();
        ValidateCollectionName(collectionName);
        return new LorrovexAsyncCollectionSession(this, collectionName);
    }

    public ILorrovexWriteBatch BeginAsyncWriteBatch()
    {
        ThrowIfDisposed();
        _engine.Volume.RequireAsyncFiles();
        return new LorrovexWriteBatch(this);
    }

    /// <summary>Notices for committed work only (successful flush + publish) — not batch staging.</summary>
    public IObservable<DallaBexCommitNotice> CommittedDurableWrites => _observableHub.CommittedDurableWrites;

    /// <summary>Same delivery model as <see cref="CommittedDurableWrites"/> for successful <see cref="CompactStorage"/> rewrites.</summary>
    public IObservable<LorrovexStorageCompactionNotice> StorageCompactionCompleted => _observableHub.StorageCompactionCompleted;

    /// <summary>Replays the notices recorded while opening, then forwards later persistence notices.</summary>
    public IObservable<LorrovexPersistenceNotice> PersistenceNotices =>
        _persistenceFacade ??= new Internal.LorrovexOpenPersistenceObservable(_openPersistenceReplay, _observableHub.PersistenceNotices);

    internal bool IsWriteLockHeldByCurrentThread => _engine.Live.IsWriteLockHeldByCurrentThread;

    private void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(_disposed, this);

    internal static void ValidateCollectionName(string collectionName) => LorrovexCollectionName.Validate(collectionName);

    /// <summary>
    /// Registers a dotted-path index, persists the definition in the next journal line, and backfills from stored rows.
    /// </summary>
    /// <param name="collectionName">Logical collection.</param>
    /// <param name="fieldName">Dotted path from the JSON root.</param>
    /// <param name="options">Must not be <see langword="null"/>.</param>
    public void RegisterSecondaryIndex(string collectionName, string fieldName, LorrovexSecondaryIndexOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        ValidateCollectionName(collectionName);
        ArgumentException.ThrowIfNullOrWhiteSpace(fieldName);
        ThrowIfDisposed();

        var definition = new LorrovexSecondaryIndexDefinitionWire
        {
            CollectionName = collectionName,
            FieldName = fieldName,
            PartialEqualField = options.PartialEqualField,
            PartialEqualCanonical = options.PartialEqualCanonical,
        };
        // The encoded definition, partial-filter fields included, is carried in the journal
        // operation's payload.
        var definitionJournalPayload = LorrovexSecondaryIndexRegistrationPayload.Encode(definition);

        // Re-registering an existing definition commits nothing and instead rebuilds any vacant
        // indexes.
        if (_indexKernel.ContainsDefinitionMatching(definition))
        {
            EnsureVacantIndexesRebuilt();
            return;
        }

        CommitImmediate(state =>
        {
            state.SecondaryIndexDefinitions.Add(definition);
            state.MaterializeDefinition(definition);
        }, new LorrovexWriteOperation(
            LorrovexWriteOperationKind.RegisterSecondaryIndex,
            collectionName,
            fieldName,
            null,
            definitionJournalPayload));
    }

    /// <summary>Declares a vector index lane of a fixed embedding width for a field and indexes the stored documents.</summary>
    public void RegisterVectorIndex(string collectionName, string fieldName, int dimensions)
    {
        ThrowIfDisposed();
        ValidateCollectionName(collectionName);
        ArgumentException.ThrowIfNullOrWhiteSpace(fieldName);

        // dimensions is not range-checked here; it is stored as invariant text in SortFieldName. A
        // lane registered with width 3 therefore does not match a request for width 4, and that
        // request commits a new registration.
        var definition = new LorrovexSecondaryIndexDefinitionWire
        {
            CollectionName = collectionName,
            FieldName = fieldName,
            Kind = "vector",
            SortFieldName = dimensions.ToString(System.Globalization.CultureInfo.InvariantCulture),
        };

        // The commit is skipped only when both the definition and a lane of the same width already
        // exist.
        if (_indexKernel.ContainsDefinitionMatching(definition) && LiveState.VectorIndexes.HasLane(collectionName, fieldName, dimensions))
        {
            return;
        }

        CommitImmediate(state =>
        {
            if (!ContainsExtendedDefinition(state.SecondaryIndexDefinitions, definition))
            {
                state.SecondaryIndexDefinitions.Add(definition);
            }

            state.VectorIndexes.Register(collectionName, fieldName, dimensions);
            // Every stored document in the collection is indexed into the new lane inside the same
            // mutation.
            state.ForEachDocument(collectionName, (id, stored) =>
            {
                state.VectorIndexes.IndexDocument(collectionName, id, stored.Utf8Payload, state.Directory);
            });
        }, new LorrovexWriteOperation(
            LorrovexWriteOperationKind.RegisterSecondaryIndex,
            collectionName,
            fieldName,
            null,
            LorrovexSecondaryIndexRegistrationPayload.Encode(definition)));
    }

    /// <summary>Nearest neighbours over a registered vector lane; empty when <paramref name="k"/> is not positive.</summary>
    public IReadOnlyList<LorrovexVectorMatch> FindNearestVectors(string collectionName, string fieldName, ReadOnlySpan<float> query, int k)
    {
        ThrowIfDisposed();
        ValidateCollectionName(collectionName);
        ArgumentException.ThrowIfNullOrWhiteSpace(fieldName);
        // A non-positive k returns empty without calling the kernel.
        return k <= 0 ? Array.Empty<LorrovexVectorMatch>() : _indexKernel.FindNearest(collectionName, fieldName, query, k);
    }

    /// <summary>Declares a spatial index for the collection and rebuilds it from stored documents.</summary>
    public void RegisterSpatialIndex(string collectionName)
    {
        ThrowIfDisposed();
        ValidateCollectionName(collectionName);
        // The name is added before the existence check and before the commit, so it stays in the
        // set even if the commit fails.
        _spatialCollections.Add(collectionName);

        var definition = new LorrovexSecondaryIndexDefinitionWire
        {
            CollectionName = collectionName,
            FieldName = "minX",
            Kind = "spatial",
        };

        if (_indexKernel.ContainsDefinitionMatching(definition) && LiveState.SpatialIndexes.IsRegistered(collectionName))
        {
            return;
        }

        CommitImmediate(state =>
        {
            if (!ContainsExtendedDefinition(state.SecondaryIndexDefinitions, definition))
            {
                state.SecondaryIndexDefinitions.Add(definition);
            }

            state.SpatialIndexes.Register(collectionName);
            // Rebuilds across every collection in the in-memory set, not only this one.
            state.SpatialIndexes.Rebuild(state, _spatialCollections);
        }, new LorrovexWriteOperation(
            LorrovexWriteOperationKind.RegisterSecondaryIndex,
            collectionName,
            "minX",
            null,
            LorrovexSecondaryIndexRegistrationPayload.Encode(definition)));
    }

    /// <summary>Returns ids whose stored bounding box intersects the query box.</summary>
    public IReadOnlyList<string> FindSpatialIntersects(string collectionName, LorrovexBoundingBox box)
    {
        ThrowIfDisposed();
        ValidateCollectionName(collectionName);
        return _indexKernel.FindSpatialIntersects(collectionName, box);
    }

    /// <summary>In-memory named query over a secondary index — not a journal operation.</summary>
    public LorrovexPreparedQuery PrepareSecondaryQuery(
        string name,
        string collectionName,
        string fieldName,
        LorrovexIndexedFieldQuery query)
    {
        ThrowIfDisposed();
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        ValidateCollectionName(collectionName);
        ArgumentException.ThrowIfNullOrWhiteSpace(fieldName);
        ArgumentNullException.ThrowIfNull(query);
        return _indexKernel.Prepare(name, collectionName, fieldName, query);
    }

    /// <summary>Runs a prepared query without re-parsing criteria. Call <see cref="PrepareSecondaryQuery"/> first.</summary>
    public IReadOnlyList<string> ExecutePreparedQuery(string name) => _indexKernel.ExecutePrepared(name, null);

    /// <summary>
    /// Runs a prepared query with its predicates re-bound to <paramref name="boundQuery"/>.
    /// </summary>
    public IReadOnlyList<string> ExecutePreparedQuery(string name, LorrovexIndexedFieldQuery boundQuery) => _indexKernel.ExecutePrepared(name, boundQuery);

    /// <summary>Top-level property name — equivalent to a single-segment dotted path.</summary>
    public void RegisterSecondaryIndex(string collectionName, string topLevelJsonPropertyName)
    {
        ValidateCollectionName(collectionName);
        ArgumentException.ThrowIfNullOrWhiteSpace(topLevelJsonPropertyName);
        ThrowIfDisposed();

        // The existence check matches on collection and field only.
        if (_indexKernel.ContainsDefinition(collectionName, topLevelJsonPropertyName))
        {
            EnsureVacantIndexesRebuilt();
            return;
        }

        CommitImmediate(state =>
        {
            // This overload builds the definition inside the mutator, and its journal operation
            // carries no encoded payload.
            var definition = new LorrovexSecondaryIndexDefinitionWire
            {
                CollectionName = collectionName,
                FieldName = topLevelJsonPropertyName,
            };
            state.SecondaryIndexDefinitions.Add(definition);
            state.MaterializeDefinition(definition);
        }, new LorrovexWriteOperation(
            LorrovexWriteOperationKind.RegisterSecondaryIndex,
            collectionName,
            topLevelJsonPropertyName,
            null));
    }

    /// <summary>Registers an int64-typed index on a top-level field.</summary>
    public void RegisterTypedInt64Index(string collectionName, string topLevelJsonPropertyName)
    {
        var def = new LorrovexSecondaryIndexDefinitionWire
        {
            CollectionName = collectionName,
            FieldName = topLevelJsonPropertyName,
            Kind = "int64",
        };
        // Name and field validation for this overload happens inside RegisterExtendedIndex.
        RegisterExtendedIndex(collectionName, def);
    }

    /// <summary>Compound index (equality field + sort field).</summary>
    public void RegisterCompoundIndex(
        string collectionName,
        string eqField,
        string sortField,
        bool sortDescending = false)
    {
        ValidateCollectionName(collectionName);
        ArgumentException.ThrowIfNullOrWhiteSpace(eqField);
        ArgumentException.ThrowIfNullOrWhiteSpace(sortField);
        RegisterExtendedIndex(collectionName, new LorrovexSecondaryIndexDefinitionWire
        {
            CollectionName = collectionName,
            FieldName = eqField,
            Kind = "compound",
            SortFieldName = sortField,
            SortDescending = sortDescending,
        });
    }

    private void RegisterExtendedIndex(string collectionName, LorrovexSecondaryIndexDefinitionWire candidate)
    {
        ValidateCollectionName(collectionName);
        ThrowIfDisposed();

        // Matching uses the kernel's full definition equality, so a compound index with a
        // different sort field or direction counts as new.
        if (_indexKernel.ContainsExtendedDefinition(candidate))
        {
            EnsureVacantIndexesRebuilt();
            return;
        }

        var payload = LorrovexSecondaryIndexRegistrationPayload.Encode(candidate);
        CommitImmediate(
            state =>
            {
                // The state's own list is re-checked before adding, so the definition is added
                // there at most once. A clone is stored rather than the caller's object. The index
                // is materialized either way.
                if (!ContainsExtendedDefinition(state.SecondaryIndexDefinitions, candidate))
                {
                    state.SecondaryIndexDefinitions.Add(candidate.Clone());
                }

                state.MaterializeDefinition(candidate);
            },
            new LorrovexWriteOperation(
                LorrovexWriteOperationKind.RegisterSecondaryIndex,
                collectionName,
                candidate.FieldName ?? string.Empty,
                null,
                payload));
    }

    private static bool ContainsExtendedDefinition(List<LorrovexSecondaryIndexDefinitionWire> list, LorrovexSecondaryIndexDefinitionWire candidate)
    {
        // Linear scan using LorrovexIndexKernel.DefinitionsEqual.
        foreach (var item in list)
        {
            if (LorrovexIndexKernel.DefinitionsEqual(item, candidate))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The rebuild receives the volume files and path, plus the backup quiesce check as a callback.
    /// </summary>
    private void EnsureVacantIndexesRebuilt() => _indexKernel.EnsureVacantIndexesRebuilt(_engine.Volume.Files, _engine.Volume.Path, ThrowIfBackupQuiesced);

    public IReadOnlyList<string> FindBySecondaryIndex(string collectionName, string topLevelJsonPropertyName, LorrovexIndexedFieldQuery query)
    {
        // These index lookups and counts do not call ThrowIfDisposed before delegating.
        ValidateCollectionName(collectionName);
        ArgumentException.ThrowIfNullOrWhiteSpace(topLevelJsonPropertyName);
        ArgumentNullException.ThrowIfNull(query);
        return _indexKernel.Find(collectionName, topLevelJsonPropertyName, query);
    }

    /// <summary>Counts documents in <paramref name="collectionName"/> whose indexed field matches <paramref name="query"/>.</summary>
    public int CountBySecondaryIndex(string collectionName, string topLevelJsonPropertyName, LorrovexIndexedFieldQuery query)
    {
        ValidateCollectionName(collectionName);
        ArgumentException.ThrowIfNullOrWhiteSpace(topLevelJsonPropertyName);
        ArgumentNullException.ThrowIfNull(query);
        return _indexKernel.Count(collectionName, topLevelJsonPropertyName, query);
    }

    /// <summary>Counts documents in <paramref name="collectionName"/> matching an index predicate plus a predicate on another field.</summary>
    public int CountBySecondaryIndexAndField(string collectionName, string indexFieldName, LorrovexIndexedFieldQuery indexQuery, string filterFieldName, LorrovexIndexedFieldQuery filterQuery)
    {
        ValidateCollectionName(collectionName);
        ArgumentException.ThrowIfNullOrWhiteSpace(indexFieldName);
        ArgumentException.ThrowIfNullOrWhiteSpace(filterFieldName);
        ArgumentNullException.ThrowIfNull(indexQuery);
        ArgumentNullException.ThrowIfNull(filterQuery);
        return _indexKernel.CountWithFieldFilter(collectionName, indexFieldName, indexQuery, filterFieldName, filterQuery);
    }

    public ValueTask<int> CountBySecondaryIndexAsync(
        string collectionName,
        string topLevelJsonPropertyName,
        LorrovexIndexedFieldQuery query,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ValidateCollectionName(collectionName);
        ArgumentException.ThrowIfNullOrWhiteSpace(topLevelJsonPropertyName);
        ArgumentNullException.ThrowIfNull(query);
        // The async variants compute synchronously and wrap the result. Cancellation is checked
        // once, before the work.
        return ValueTask.FromResult(_indexKernel.Count(collectionName, topLevelJsonPropertyName, query));
    }

    public ValueTask<int> CountBySecondaryIndexAndFieldAsync(
        string collectionName,
        string indexFieldName,
        LorrovexIndexedFieldQuery indexQuery,
        string filterFieldName,
        LorrovexIndexedFieldQuery filterQuery,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ValidateCollectionName(collectionName);
        ArgumentException.ThrowIfNullOrWhiteSpace(indexFieldName);
        ArgumentException.ThrowIfNullOrWhiteSpace(filterFieldName);
        ArgumentNullException.ThrowIfNull(indexQuery);
        ArgumentNullException.ThrowIfNull(filterQuery);
        return ValueTask.FromResult(_indexKernel.CountWithFieldFilter(collectionName, indexFieldName, indexQuery, filterFieldName, filterQuery));
    }

    public long SumInt64FieldBySecondaryIndex(string collectionName, string indexFieldName, LorrovexIndexedFieldQuery query, string sumFieldName)
    {
        ValidateCollectionName(collectionName);
        ArgumentException.ThrowIfNullOrWhiteSpace(indexFieldName);
        ArgumentException.ThrowIfNullOrWhiteSpace(sumFieldName);
        ArgumentNullException.ThrowIfNull(query);
        return _indexKernel.SumInt64(collectionName, indexFieldName, query, sumFieldName);
    }

    /// <summary>Ids matching <paramref name="query"/>, ordered by an int64 field, with <paramref name="skip"/>/<paramref name="limit"/> applied.</summary>
    public IReadOnlyList<string> FindSecondaryIndexIdsOrderedByInt64Field(
        string collectionName,
        string indexFieldName,
        LorrovexIndexedFieldQuery query,
        string orderByFieldName,
        bool descending,
        int skip,
        int limit)
    {
        ValidateCollectionName(collectionName);
        ArgumentException.ThrowIfNullOrWhiteSpace(indexFieldName);
        ArgumentException.ThrowIfNullOrWhiteSpace(orderByFieldName);
        ArgumentNullException.ThrowIfNull(query);
        return _indexKernel.FindOrderedByInt64(collectionName, indexFieldName, query, orderByFieldName, descending, skip, limit);
    }

    public IAsyncEnumerable<string> EnumerateSecondaryIndexOrderedAsync(
        string collectionName,
        string indexFieldName,
        LorrovexIndexedFieldQuery query,
        string orderByFieldName,
        bool descending,
        int skip,
        int limit,
        CancellationToken cancellationToken = default)
    {
        ValidateCollectionName(collectionName);
        ArgumentException.ThrowIfNullOrWhiteSpace(indexFieldName);
        ArgumentException.ThrowIfNullOrWhiteSpace(orderByFieldName);
        ArgumentNullException.ThrowIfNull(query);
        return _indexKernel.EnumerateOrderedAsync(collectionName, indexFieldName, query, orderByFieldName, descending, skip, limit, cancellationToken);
    }

    /// <summary>Enriches the object payload with metadata fields when persistence stamping is active; otherwise returns the source unchanged.</summary>
    internal JsonElement EnrichJsonElementForCommit(
        LorrovexInMemoryDatabaseState state,
        string collectionName,
        string documentId,
        JsonElement document,
        bool isInsert)
        => _journalKernel.EnrichJsonElement(state, collectionName, documentId, document, isInsert);

    /// <summary>UTF-8 counterpart for upsert paths without materialising JsonDocument.</summary>
    internal ReadOnlyMemory<byte> EnrichUtf8ForCommit(
        LorrovexInMemoryDatabaseState state,
        string collectionName,
        string documentId,
        ReadOnlyMemory<byte> utf8JsonObject,
        bool isInsert)
        => _journalKernel.EnrichUtf8(state, collectionName, documentId, utf8JsonObject, isInsert);

    internal ReadOnlyMemory<byte> EnrichUtf8ForGeneratedInsert(ReadOnlyMemory<byte> utf8JsonObject)
        => _journalKernel.EnrichUtf8ForGeneratedInsert(utf8JsonObject);

    internal void StampUpdatedAtUnderWriteLock(LorrovexInMemoryDatabaseState state, string collectionName, string documentId)
        => _journalKernel.StampUpdatedAt(state, collectionName, documentId);

    internal Action<LorrovexInMemoryDatabaseState> WrapPatchMutatorWithMetadataStamp(
        Action<LorrovexInMemoryDatabaseState> patchMutator,
        string collectionName,
        string documentId)
        => state =>
        {
            // The patch runs first, then the updated-at stamp, both inside the same mutation.
            patchMutator(state);
            StampUpdatedAtUnderWriteLock(state, collectionName, documentId);
        };

    private IReadOnlyList<LorrovexWriteOperation> EnrichWriteOperationsForJournal(IReadOnlyList<LorrovexWriteOperation> operations)
    {
        var enriched = _journalKernel.EnrichWriteOperations(_engine.Live.State, operations);
        // Side effect: the enriched list becomes the pending change-feed entries, which
        // RaiseCommitCallbacks records for the commit.
        _changeFeedPending = enriched;
        return enriched;
    }

    private IReadOnlyList<LorrovexCollectionUtf8Entry> EnrichUtf8BatchEntries(
        string collectionName,
        IReadOnlyList<LorrovexCollectionUtf8Entry> entries)
        => _journalKernel.EnrichUtf8BatchEntries(_engine.Live.State, collectionName, entries);

    private LorrovexWriteOperation PrepareJournalOperationBeforeAsyncCommit(LorrovexWriteOperation operation)
        => _journalKernel.PrepareBeforeCommit(_engine.Live.State, operation);

    private Action<LorrovexInMemoryDatabaseState> WrapMutationWithGenerationBump(
        Action<LorrovexInMemoryDatabaseState> mutator)
        => state =>
        {
            // If the mutator throws, the generation is not bumped and nothing is published.
            mutator(state);
            // Owner-thread only writer publishes the next MVCC page snapshot.
            _engine.Live.BumpGenerationAndPublish();
        };

    internal void AttachOpen(LorrovexOpenOptions options)
    {
        _journalKernel.Configure(options.StampRevisionIds, options.ReplicaId);
        _singleFileVolume = options.SingleFileVolume;
        _allowUnindexedQuery = options.AllowUnindexedQuery;
        _engine.Persist.AttachOpen(options, NotifyCheckpointPhase);

        // The in-memory change-feed ring is seeded from the change feed stored in the loaded
        // state.
        _changeFeed.Hydrate(_engine.Live.State.ChangeFeed);

        // A TTL sweep starts only for a positive interval, and it calls TryVacuumExpiredDocuments.
        if (options.AutomaticTtlSweepInterval is { } ttlInterval && ttlInterval > TimeSpan.Zero)
        {
            _ttlSweep = new LorrovexTtlBackgroundSweep();
            _ttlSweep.Start(ttlInterval, TryVacuumExpiredDocuments);
        }
    }

    public LorrovexJournalCheckpointPolicy CheckpointPolicy => _engine.Persist.Policy;

    public LorrovexCheckpointPhase CheckpointPhase => _engine.Persist.Phase;

    /// <summary>Applies the journal checkpoint policy to this instance.</summary>
    public void ApplyJournalCheckpointPolicy(LorrovexJournalCheckpointPolicy policy)
    {
        ThrowIfDisposed();
        _engine.Persist.ApplyPolicy(policy);
    }

    /// <summary>Compacts storage, then packs the primary file and journal sidecar into a single file.</summary>
    public void PackToSingleFile()
    {
        ThrowIfDisposed();
        // CompactStorage releases the exclusive lock before Pack runs, so packing happens outside
        // the lock.
        CompactStorage();
        LorrovexVolumeLifecycle.Pack(_engine.Volume);
    }

    /// <summary>Deletes expired documents in one batch and returns the number of deleted document ids.</summary>
    public int TryVacuumExpiredDocuments()
    {
        ThrowIfDisposed();
        // All expired deletes go through one CommitBatch, so a quiesced instance throws here. The
        // return value is the number of write operations collected.
        var writes = LorrovexTtlExpiredCollector.Collect(_engine.Live, _timeProvider.GetUtcNow(), scanUnindexedBodies: true);
        if (writes.Count == 0)
        {
            return 0;
        }

        CommitBatch(writes);
        return writes.Count;
    }

    /// <summary>Like <see cref="TryVacuumExpiredDocuments"/> but uses only the maintained TTL index, without full-scan fallback.</summary>
    internal int TryVacuumExpiredFromTtlIndex()
    {
        ThrowIfDisposed();
        // Same as above, but only the maintained TTL index is consulted.
        var writes = LorrovexTtlExpiredCollector.Collect(_engine.Live, _timeProvider.GetUtcNow(), scanUnindexedBodies: false);
        if (writes.Count == 0)
        {
            return 0;
        }

        CommitBatch(writes);
        return writes.Count;
    }

    public void Dispose()
    {
        // A repeated Dispose is a no-op.
        if (_disposed)
        {
            return;
        }

        // The TTL sweep and the metrics gauge are stopped before the exclusive lock is taken.
        _ttlSweep?.Dispose();
        _ttlSweep = null;

        _unregisterLiveSequenceLagGauge?.Invoke();
        _unregisterLiveSequenceLagGauge = null;

        _engine.Persist.EnterExclusive();
        try
        {
            // Fast mode writes go to the sidecar and live RAM only and never rewrite the primary until this
            // dispose-time checkpoint (or explicit CompactStorage), so otherwise the next open replays the sidecar lines.
            try
            {
                if (_engine.Persist.WriteDurability == LorrovexWriteDurability.Fast)
                {
                    LorrovexStorageCompactionPersistence.TryCheckpointFastJournalToPrimaryIfExists(
                        _engine.Volume, _engine.Live, _engine.Persist.FastJournal, TryNotifyCheckpointCompleted,
                        _engine.Persist.GroupCommit, _engine.Persist.CodecContext, _engine.Live.PublishReadSnapshot);
                }
            }
            catch (Exception)
            {
                // best effort — never prevent Dispose. A tail may still remain in the sidecar so the next open replays it instead.
            }

            // _disposed is set inside the lock, after the checkpoint, which ran while
            // ThrowIfDisposed still passed.
            _disposed = true;
            // Drop the published MVCC snapshot.
            _engine.Live.ReleasePublishedSnapshot();

            LorrovexVolumeLifecycle.PersistSidecarsBestEffort(_engine.Volume, _engine.Live.State);

            // Commits still queued in the unary coalescer are failed with ObjectDisposedException.
            _engine.Persist.FastUnary.DisposeFailPending(new ObjectDisposedException(nameof(LorrovexDatabase)));

            // Single-file mode: pack the volume once before every handle is closed.
            if (_singleFileVolume)
            {
                LorrovexVolumeLifecycle.PackBestEffort(_engine.Volume);
            }
        }
        finally
        {
            _engine.Persist.ExitExclusive();
        }

        // The persistence layer, volume handles, observable hub and live state are released after
        // the lock is exited, in that order.
        _engine.Persist.Dispose();

        LorrovexVolumeLifecycle.Release(_engine.Volume);
        _observableHub.Dispose();
        _engine.Live.Dispose();
    }
}
