/*
 * Keeps each workflow instance's history as an append-only stream of event documents, with
 * optimistic concurrency on the expected revision. AppendAsync checks tenant ownership and the
 * current revision under a per-instance lock, assigns consecutive revisions and inserts the batch.
 * It then records the new head revision and the owning tenant. The current revision comes from an
 * in-memory cache, then a persisted head document, then a scan of event ids, and each slower
 * source refills the faster ones.
 */
namespace BriveRel.Persistence.DallaBex;

using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;
using global::DallaBex;
using BriveRel;
using Robotico.Result;
using Robotico.Result.Errors;

/// <summary>
/// DallaBex-backed implementation of <see cref="IEventStore"/>. Each event is stored as one document
/// keyed by tenant, instance and revision. Stream ordering uses zero-padded 12-digit revision suffixes.
/// </summary>
public sealed class DallaBexEventStore : IEventStore
{
    public const string EventsCollectionName = "mwf_events";
    public const string StreamHeadsCollectionName = "mwf_stream_heads";
    public const string InstanceOwnersCollectionName = "mwf_instance_owners";

    private readonly ILorrovexDatabase _database;
    /// <summary>
    /// One lock per instance id, created on first use and kept for the lifetime of the store; the
    /// dictionary itself is guarded by locking it.
    /// </summary>
    private readonly Dictionary<string, Lock> _streamLocks = new(StringComparer.Ordinal);
    /// <summary>
    /// In-memory head revision per stream key, shared by appends to different instances that run
    /// under different stream locks, so every access locks the dictionary.
    /// </summary>
    private readonly Dictionary<string, long> _streamHeadRevisions = new(StringComparer.Ordinal);

    public DallaBexEventStore(ILorrovexDatabase database)
    {
        ArgumentNullException.ThrowIfNull(database);
        _database = database;
    }

    public Task<Result> AppendAsync(
        TenantId tenantId,
        WorkflowInstanceId instanceId,
        long expectedRevision,
        IReadOnlyList<HistoryEvent> events,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(events);
        cancellationToken.ThrowIfCancellationRequested();

        string streamKey = StreamPrefix(tenantId, instanceId);
        using Lock.Scope _ = GetStreamLock(instanceId.Value).EnterScope();

        // The owner record is keyed by instance id only; an error from the isolation check is
        // returned unchanged before any revision is read.
        Result ownershipResult = EventStoreTenantIsolation.RejectCrossTenantWrite(
            tenantId,
            TryReadOwner(instanceId));
        if (ownershipResult.IsError(out IError? ownershipError))
        {
            return Task.FromResult(ownershipResult);
        }

        ILorrovexCollection collection = _database.GetCollection(EventsCollectionName);
        long current = GetCurrentRevision(collection, streamKey);
        if (current != expectedRevision)
        {
            lock (_streamHeadRevisions)
            {
                // Evicting the cached head makes the next append read the persisted head document
                // again instead of trusting this store's cache.
                _streamHeadRevisions.Remove(streamKey);
            }
            return Task.FromResult(Result.Error(
                new SimpleError(
                    $"Expected revision {expectedRevision.ToString(CultureInfo.InvariantCulture)} but stream is at {current.ToString(CultureInfo.InvariantCulture)}.",
                    BriveRelErrors.RevisionConflict)));
        }

        // An empty batch with a matching revision succeeds without writing events, the head or the
        // owner record.
        if (events.Count == 0)
        {
            return Task.FromResult(Result.Success());
        }

        List<LorrovexCollectionUtf8Entry> entries = new(events.Count);
        long nextRevision = current;
        // One timestamp serves the whole batch and is used for every event that arrives with a
        // default RecordedAt, so those events share the same time.
        DateTimeOffset batchRecordedAt = DateTimeOffset.UtcNow;
        foreach (HistoryEvent historyEvent in events)
        {
            cancellationToken.ThrowIfCancellationRequested();
            nextRevision++;
            DateTimeOffset recordedAt = historyEvent.RecordedAt == default ? batchRecordedAt : historyEvent.RecordedAt;
            // Revisions are assigned here and override any revision on the incoming event; with
            // current 4 and three events, they are stored as 5, 6 and 7.
            HistoryEvent stored = historyEvent with
            {
                Revision = nextRevision,
                RecordedAt = recordedAt
            };
            string documentId = DocumentId(tenantId, instanceId, nextRevision);
            string eventJson = WorkflowJsonSerializer.SerializeEvent(stored);
            byte[] envelope = BuildEventDocumentUtf8(tenantId, instanceId, nextRevision, recordedAt, eventJson);
            entries.Add(new LorrovexCollectionUtf8Entry(documentId, envelope));
        }

        // Events are written before the head and owner records, and the cache is updated last,
        // only after all three writes have returned.
        collection.InsertMany(entries);
        PersistStreamHead(streamKey, nextRevision);
        PersistOwner(instanceId, tenantId);
        lock (_streamHeadRevisions)
        {
            _streamHeadRevisions[streamKey] = nextRevision;
        }

        return Task.FromResult(Result.Success());
    }

    public Task<Result<IReadOnlyList<HistoryEvent>>> LoadHistoryAsync(
        TenantId tenantId,
        WorkflowInstanceId instanceId,
        long fromRevision = 0,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ILorrovexCollection collection = _database.GetCollection(EventsCollectionName);
        string prefix = StreamPrefix(tenantId, instanceId);
        // The prefix ends with '|', so instance "a" does not also match the documents of instance
        // "ab".
        IReadOnlyList<string> documentIds = collection.EnumerateDocumentIdsWithPrefix(prefix);
        bool sawDocuments = documentIds.Count > 0;
        List<(long Revision, HistoryEvent Event)> loaded = new();

        foreach (string documentId in documentIds)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!TryParseRevisionFromDocumentId(documentId, out long revision))
            {
                continue;
            }

            // fromRevision is exclusive: with fromRevision 5, revision 5 is skipped and the result
            // starts at 6.
            if (revision <= fromRevision)
            {
                continue;
            }

            // A document whose id was listed but that can no longer be read is skipped rather than
            // failing the load.
            JsonElement? document = collection.TryGetById(documentId);
            if (document is null)
            {
                continue;
            }

            if (!document.Value.TryGetProperty("eventJson", out JsonElement eventJsonElement))
            {
                return Task.FromResult(Result.Error<IReadOnlyList<HistoryEvent>>(
                    new SimpleError(
                        $"Event document '{documentId}' is missing eventJson.",
                        BriveRelErrors.UnknownEvent)));
            }

            string? eventJson = eventJsonElement.GetString();
            if (string.IsNullOrWhiteSpace(eventJson))
            {
                return Task.FromResult(Result.Error<IReadOnlyList<HistoryEvent>>(
                    new SimpleError(
                        $"Event document '{documentId}' has null eventJson.",
                        BriveRelErrors.UnknownEvent)));
            }

            Result<HistoryEvent> deserialized = WorkflowJsonSerializer.TryDeserializeEvent(eventJson);
            if (deserialized.IsError(out IError? error))
            {
                return Task.FromResult(Result.Error<IReadOnlyList<HistoryEvent>>(error));
            }

            loaded.Add((revision, deserialized.GetValue()));
        }

        // Sorting by the parsed revision keeps the result order independent of the order
        // EnumerateDocumentIdsWithPrefix returns.
        loaded.Sort((left, right) => left.Revision.CompareTo(right.Revision));
        // Only a stream with no documents at all goes to the tenant isolation check; when
        // documents exist but all are at or below fromRevision, an empty list is returned
        // directly.
        if (loaded.Count == 0 && !sawDocuments)
        {
            return Task.FromResult(EventStoreTenantIsolation.EmptyOrForbidden(tenantId, TryReadOwner(instanceId)));
        }

        HistoryEvent[] orderedEvents = new HistoryEvent[loaded.Count];
        for (int index = 0; index < loaded.Count; index++)
        {
            orderedEvents[index] = loaded[index].Event;
        }

        return Task.FromResult(Result.Success<IReadOnlyList<HistoryEvent>>(orderedEvents));
    }

    /// <summary>
    /// The event is stored as a JSON string in eventJson next to the key fields, and the loader
    /// reads only that field; Flush is needed before ToArray because the writer buffers.
    /// </summary>
    private static byte[] BuildEventDocumentUtf8(
        TenantId tenantId,
        WorkflowInstanceId instanceId,
        long revision,
        DateTimeOffset recordedAt,
        string eventJson)
    {
        using MemoryStream stream = new();
        using Utf8JsonWriter writer = new(stream);

        writer.WriteStartObject();
        writer.WriteString("tenantId", tenantId.Value);
        writer.WriteString("instanceId", instanceId.Value);
        writer.WriteNumber("revision", revision);
        writer.WriteString("recordedAt", recordedAt);
        writer.WriteString("eventJson", eventJson);
        writer.WriteEndObject();
        writer.Flush();
        return stream.ToArray();
    }

    internal static string StreamPrefix(TenantId tenantId, WorkflowInstanceId instanceId)
    {
        return $"{tenantId.Value}|{instanceId.Value}|";
    }

    internal static string DocumentId(TenantId tenantId, WorkflowInstanceId instanceId, long revision)
    {
        // D12 pads the revision to twelve digits, so 7 becomes "000000000007" and the ids of one
        // stream sort by text in revision order.
        return $"{tenantId.Value}|{instanceId.Value}|{revision.ToString("D12", CultureInfo.InvariantCulture)}";
    }

    internal static bool TryParseRevisionFromDocumentId(string documentId, out long revision)
    {
        revision = 0;
        // Only the text after the last '|' is parsed; "t|i|000000000012" yields 12, while an id
        // with no '|' or ending in '|' returns false with revision 0.
        int lastSeparator = documentId.LastIndexOf('|');
        if (lastSeparator < 0 || lastSeparator >= documentId.Length - 1)
        {
            return false;
        }

        return long.TryParse(
            documentId.AsSpan(lastSeparator + 1),
            CultureInfo.InvariantCulture,
            out revision);
    }

    private long GetCurrentRevision(ILorrovexCollection collection, string streamKey)
    {
        lock (_streamHeadRevisions)
        {
            if (_streamHeadRevisions.TryGetValue(streamKey, out long cached))
            {
                return cached;
            }
        }

        ILorrovexCollection headCollection = _database.GetCollection(StreamHeadsCollectionName);
        string headDocumentId = StreamHeadDocumentId(streamKey);
        JsonElement? headDocument = headCollection.TryGetById(headDocumentId);
        // A head document without a revision property falls through to the id scan below rather
        // than failing.
        if (headDocument is not null &&
            headDocument.Value.TryGetProperty("revision", out JsonElement revisionElement))
        {
            long persisted = revisionElement.GetInt64();
            lock (_streamHeadRevisions)
            {
                _streamHeadRevisions[streamKey] = persisted;
            }
            return persisted;
        }

        // With no head document, the highest parsed revision among the stream's ids is used, or 0
        // when there are none; the result is persisted as a head document so the scan runs once
        // per stream.
        long revision = 0;
        foreach (string documentId in collection.EnumerateDocumentIdsWithPrefix(streamKey))
        {
            if (TryParseRevisionFromDocumentId(documentId, out long parsed) && parsed > revision)
            {
                revision = parsed;
            }
        }

        PersistStreamHead(streamKey, revision);
        lock (_streamHeadRevisions)
        {
            _streamHeadRevisions[streamKey] = revision;
        }
        return revision;
    }

    private void PersistStreamHead(string streamKey, long revision)
    {
        ILorrovexCollection headCollection = _database.GetCollection(StreamHeadsCollectionName);
        string headDocumentId = StreamHeadDocumentId(streamKey);
        byte[] document = BuildHeadDocumentUtf8(revision);
        // Upsert of the head document; its callers run under the stream lock, so this
        // check-then-write is not interleaved with another append to the same instance.
        if (headCollection.TryGetById(headDocumentId) is null)
        {
            headCollection.InsertUtf8(headDocumentId, document);
        }
        else
        {
            headCollection.ReplaceUtf8(headDocumentId, document);
        }
    }

    internal static string StreamHeadDocumentId(string streamKey)
    {
        // Drops the trailing separator: stream key "t|i|" becomes head id "t|i".
        return streamKey.TrimEnd('|');
    }

    internal static string OwnerDocumentId(WorkflowInstanceId instanceId)
        => InstanceOwnerKeys.DallaBexDocumentId(instanceId);

    private TenantId? TryReadOwner(WorkflowInstanceId instanceId)
    {
        string documentId = OwnerDocumentId(instanceId);
        JsonElement? document = _database.GetCollection(InstanceOwnersCollectionName).TryGetById(documentId);
        // A missing owner document gives null, and that null is what the isolation checks receive
        // for an instance with no recorded owner.
        return document is null ? null : InstanceOwnerKeys.TryParseTenant(document.Value);
    }

    /// <summary>
    /// Runs after every non-empty append, inserting the owner record on the first one and replacing
    /// it afterwards.
    /// </summary>
    private void PersistOwner(WorkflowInstanceId instanceId, TenantId tenantId)
    {
        ILorrovexCollection ownersCollection = _database.GetCollection(InstanceOwnersCollectionName);
        string documentId = OwnerDocumentId(instanceId);
        byte[] document = InstanceOwnerKeys.ToUtf8Document(tenantId);
        if (ownersCollection.TryGetById(documentId) is null)
        {
            ownersCollection.InsertUtf8(documentId, document);
        }
        else
        {
            ownersCollection.ReplaceUtf8(documentId, document);
        }
    }

    private static byte[] BuildHeadDocumentUtf8(long revision)
    {
        using MemoryStream stream = new();
        using Utf8JsonWriter writer = new(stream);
        writer.WriteStartObject();
        writer.WriteNumber("revision", revision);
        writer.WriteEndObject();
        writer.Flush();
        return stream.ToArray();
    }

    private Lock GetStreamLock(string instanceKey)
    {
        lock (_streamLocks)
        {
            if (!_streamLocks.TryGetValue(instanceKey, out Lock? value))
            {
                value = new Lock();
                _streamLocks[instanceKey] = value;
            }

            return value;
        }
    }
}
