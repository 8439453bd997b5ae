/*
 * Gives one collection of a LorrovexDatabase its write, read and query calls. Each instance holds
 * only the database and the collection name, and every call forwards that name. Whole-document
 * writes first validate the id. They then inspect the currently stored bytes, either to fail early
 * or to return a completed task when nothing would change. Finally they call CommitImmediateAsync
 * with a mutator that checks the commit's state again, plus a LorrovexWriteOperation describing
 * the change. Field setters first require a stored field of the expected JSON type and wrap their
 * mutator with WrapPatchMutatorWithMetadataStamp.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DallaBex;

public sealed class LorrovexAsyncCollectionSession : ILorrovexAsyncCollection
{
    /// <summary>
    /// Both fields are set once in the constructor; every call pairs _collectionName with this
    /// database.
    /// </summary>
    private readonly LorrovexDatabase _database;
    private readonly string _collectionName;

    /// <summary>
    /// Stores the arguments without checking them, so code in this assembly must supply a usable
    /// database and name.
    /// </summary>
    internal LorrovexAsyncCollectionSession(LorrovexDatabase database, string collectionName)
    {
        _database = database;
        _collectionName = collectionName;
    }

    /// <inheritdoc />
    public async Task<string> InsertNewAsync(JsonElement document, CancellationToken cancellationToken = default)
    {
        // The id is created before anything is stored and returned only after the commit task
        // completes, so a failed commit reaches the caller as an exception rather than an id.
        var id = LorrovexDocumentIds.NewDocumentId();
        // Serializes the element's JSON to UTF-8 so the generated insert can go through the
        // byte-based path.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(document);
        await InsertUtf8GeneratedAsync(id, bytes, cancellationToken).ConfigureAwait(false);
        return id;
    }

    /// <summary>
    /// Inserts under a caller-chosen id: a null id throws ArgumentNullException and an empty one
    /// throws InvalidArgument, both before any lookup.
    /// </summary>
    public Task InsertUtf8Async(string documentId, ReadOnlyMemory<byte> utf8JsonObject, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(documentId);
        if (documentId.Length == 0)
            throw new LorrovexPersistenceException(LorrovexPersistenceErrorCode.InvalidArgument, "Document id must not be empty.");

        // First check of the id against the stored copy, made outside the commit; the lambda below
        // repeats it against the commit's state and raises DocumentAlreadyExists if the document
        // is there by then.
        LorrovexStoredField.ThrowIfPresent(
            TryGetUtf8ById(documentId, out _), documentId);

        // Enrichment runs inside the mutator, with the commit's state and isInsert true; the write
        // operation records the caller's original bytes, not the enriched ones.
        return _database.CommitImmediateAsync(state =>
        {
            if (state.ContainsDocument(_collectionName, documentId))
                throw new LorrovexPersistenceException(LorrovexPersistenceErrorCode.DocumentAlreadyExists, $"Document '{documentId}' already exists.");
            LorrovexDocumentPlaceMutations.UpsertUtf8(
                state,
                _collectionName,
                documentId,
                _database.EnrichUtf8ForCommit(state, _collectionName, documentId, utf8JsonObject, isInsert: true));
        }, new LorrovexWriteOperation(
            LorrovexWriteOperationKind.Upsert,
            _collectionName,
            documentId,
            Utf8Payload: utf8JsonObject), cancellationToken);
    }

    /// <summary>
    /// Receives ids made by InsertNewAsync, so it does not repeat the null and empty checks the
    /// public inserts make.
    /// </summary>
    private Task InsertUtf8GeneratedAsync(
        string documentId,
        ReadOnlyMemory<byte> utf8JsonObject,
        CancellationToken cancellationToken)
    {
        // Enriched once, outside the commit and without the state, so the very same bytes go to
        // the stored document and to the write operation.
        var enriched = _database.EnrichUtf8ForGeneratedInsert(utf8JsonObject);
        LorrovexStoredField.ThrowIfPresent(
            TryGetUtf8ById(documentId, out _), documentId);

        return _database.CommitImmediateAsync(state =>
        {
            if (state.ContainsDocument(_collectionName, documentId))
                throw new LorrovexPersistenceException(LorrovexPersistenceErrorCode.DocumentAlreadyExists, $"Document '{documentId}' already exists.");
            LorrovexDocumentPlaceMutations.UpsertUtf8(
                state,
                _collectionName,
                documentId,
                enriched);
        }, new LorrovexWriteOperation(
            LorrovexWriteOperationKind.Upsert,
            _collectionName,
            documentId,
            Utf8Payload: enriched), cancellationToken);
    }

    /// <summary>
    /// Batch insert: an empty list returns a completed task, and every id is checked before
    /// anything is committed, so a single empty id fails the whole call with nothing written.
    /// </summary>
    public Task InsertManyAsync(IReadOnlyList<LorrovexCollectionUtf8Entry> entries, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(entries);
        if (entries.Count == 0)
            return Task.CompletedTask;

        var operations = new List<LorrovexWriteOperation>(entries.Count);
        foreach (var entry in entries)
        {
            if (string.IsNullOrEmpty(entry.DocumentId))
                throw new LorrovexPersistenceException(LorrovexPersistenceErrorCode.InvalidArgument, "Document id must not be empty.");

            // One Upsert operation per entry, in list order, carrying that entry's raw bytes.
            operations.Add(new LorrovexWriteOperation(
                LorrovexWriteOperationKind.Upsert,
                _collectionName,
                entry.DocumentId,
                Utf8Payload: entry.Utf8JsonObject));
        }

        // The lookup turns a missing id into null; when AllStored returns true for the entries and
        // what is stored, the call ends without any commit.
        if (LorrovexDocumentUserJson.AllStored(entries, id => TryGetUtf8ById(id, out var bytes) ? bytes : null))
            return Task.CompletedTask;

        // Entries and the prebuilt operations go together to the database, which commits them as
        // one batch.
        return _database.CommitBatchWithUtf8UpsertsAsync(_collectionName, entries, operations, cancellationToken);
    }

    /// <inheritdoc />
    public Task InsertAsync(string documentId, JsonElement document, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(documentId);
        if (documentId.Length == 0)
            throw new LorrovexPersistenceException(LorrovexPersistenceErrorCode.InvalidArgument, "Document id must not be empty.");

        LorrovexStoredField.ThrowIfPresent(
            TryGetUtf8ById(documentId, out _), documentId);

        // Same shape as InsertUtf8Async, but the element is enriched as JSON and stored through
        // Upsert, and the operation keeps the element itself.
        return _database.CommitImmediateAsync(state =>
        {
            if (state.ContainsDocument(_collectionName, documentId))
                throw new LorrovexPersistenceException(LorrovexPersistenceErrorCode.DocumentAlreadyExists, $"Document '{documentId}' already exists.");
            LorrovexDocumentPlaceMutations.Upsert(
                state,
                _collectionName,
                documentId,
                _database.EnrichJsonElementForCommit(state, _collectionName, documentId, document, isInsert: true));
        }, new LorrovexWriteOperation(
            LorrovexWriteOperationKind.Upsert,
            _collectionName,
            documentId,
            document), cancellationToken);
    }

    /// <inheritdoc />
    public Task ReplaceAsync(string documentId, JsonElement document, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(documentId);
        if (documentId.Length == 0)
            throw new LorrovexPersistenceException(LorrovexPersistenceErrorCode.InvalidArgument, "Document id must not be empty.");

        // Serialized only to compare with the stored bytes; the commit stores the enriched
        // element, not these bytes.
        var incoming = JsonSerializer.SerializeToUtf8Bytes(document);
        // When the stored document matches the incoming JSON, the call returns without committing,
        // so replacing a document with identical JSON costs no write.
        if (_database.TryPeekStoredUtf8(_collectionName, documentId, out var existing))
        {
            if (LorrovexDocumentUserJson.Same(existing.Span, incoming))
                return Task.CompletedTask;
        }
        else
        {
            // The peek found nothing, so false is passed as the lookup result; inside the commit,
            // a missing document raises DocumentNotFound.
            LorrovexStoredField.ThrowIfAbsent(false, documentId);
        }

        return _database.CommitImmediateAsync(state =>
        {
            if (!state.ContainsDocument(_collectionName, documentId))
                throw new LorrovexPersistenceException(LorrovexPersistenceErrorCode.DocumentNotFound, $"Document '{documentId}' not found.");
            // isInsert is false because the commit has just confirmed the document exists.
            LorrovexDocumentPlaceMutations.Upsert(
                state,
                _collectionName,
                documentId,
                _database.EnrichJsonElementForCommit(state, _collectionName, documentId, document, isInsert: false));
        }, new LorrovexWriteOperation(
            LorrovexWriteOperationKind.Upsert,
            _collectionName,
            documentId,
            document), cancellationToken);
    }

    public Task ReplaceUtf8Async(string documentId, ReadOnlyMemory<byte> utf8JsonObject, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(documentId);
        if (documentId.Length == 0)
            throw new LorrovexPersistenceException(LorrovexPersistenceErrorCode.InvalidArgument, "Document id must not be empty.");

        // Same flow as ReplaceAsync, comparing the caller's bytes directly instead of serializing
        // an element.
        if (_database.TryPeekStoredUtf8(_collectionName, documentId, out var existing))
        {
            if (LorrovexDocumentUserJson.Same(existing.Span, utf8JsonObject.Span))
                return Task.CompletedTask;
        }
        else
        {
            LorrovexStoredField.ThrowIfAbsent(false, documentId);
        }

        return _database.CommitImmediateAsync(state =>
        {
            if (!state.ContainsDocument(_collectionName, documentId))
                throw new LorrovexPersistenceException(LorrovexPersistenceErrorCode.DocumentNotFound, $"Document '{documentId}' not found.");
            LorrovexDocumentPlaceMutations.UpsertUtf8(
                state,
                _collectionName,
                documentId,
                _database.EnrichUtf8ForCommit(state, _collectionName, documentId, utf8JsonObject, isInsert: false));
        }, new LorrovexWriteOperation(
            LorrovexWriteOperationKind.Upsert,
            _collectionName,
            documentId,
            Utf8Payload: utf8JsonObject), cancellationToken);
    }

    /// <inheritdoc />
    public Task PutAsync(string key, JsonElement value, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(key);
        if (key.Length == 0)
            throw new LorrovexPersistenceException(LorrovexPersistenceErrorCode.InvalidArgument, "Document id must not be empty.");

        // Upsert: only a stored document with identical JSON skips the commit; a missing key falls
        // through to a commit that creates it.
        if (TryGetUtf8ById(key, out var existing)
            && LorrovexDocumentUserJson.Same(existing.Span, JsonSerializer.SerializeToUtf8Bytes(value)))
        {
            return Task.CompletedTask;
        }

        return _database.CommitImmediateAsync(state =>
        {
            // Insert versus replace is decided from the commit's state, not from the earlier
            // lookup, and passed to enrichment as isInsert.
            var isNewDocument = !state.ContainsDocument(_collectionName, key);
            LorrovexDocumentPlaceMutations.Upsert(
                state,
                _collectionName,
                key,
                _database.EnrichJsonElementForCommit(state, _collectionName, key, value, isNewDocument));
        }, new LorrovexWriteOperation(
            LorrovexWriteOperationKind.Upsert,
            _collectionName,
            key,
            value), cancellationToken);
    }

    /// <summary>
    /// Increments a top-level int64 field in storage when the stored document is an object. Prefer this over
    /// read-modify-write <see cref="ReplaceAsync(string,JsonElement,CancellationToken)"/> / <see cref="ReplaceUtf8Async(string,ReadOnlyMemory{byte},CancellationToken)"/> for IoT counters.
    /// </summary>
    public Task IncrementFieldAsync(string documentId, string fieldName, long delta = 1L,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(fieldName);
        // A zero delta the database reports as already applied needs no commit; otherwise the
        // stored field is validated and a commit follows.
        if (delta == 0L && _database.TryIsZeroInt64IncrementAlreadyApplied(_collectionName, documentId, fieldName))
            return Task.CompletedTask;

        // Throws unless the stored document has a top-level int64 field with this name; see
        // RequireField.
        RequireInt64Field(documentId, fieldName);

        // The operation describing the increment is the commit's write operation, while the
        // wrapped mutator applies the same delta to the commit's state.
        var op = LorrovexUtf8JsonFieldAccess.BuildIncrementOperation(_collectionName, documentId, fieldName, delta);
        // The field mutation is wrapped together with a metadata stamp for this document before it
        // runs in the commit.
        return _database.CommitImmediateAsync(
            _database.WrapPatchMutatorWithMetadataStamp(
                state => LorrovexDocumentFieldMutations.IncrementField(state, _collectionName, documentId, fieldName, delta),
                _collectionName,
                documentId),
            op,
            cancellationToken);
    }

    /// <summary>
    /// Sets a top-level field to JSON <c>true</c> / <c>false</c> with a single UTF-8 patch when the replacement has the same length as the existing token.
    /// </summary>
    public Task SetScalarFieldAsync(string documentId, string fieldName, bool value,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(fieldName);
        // When the database reports the field already holds this value, the call returns without
        // committing.
        if (_database.TryIsIdempotentBoolSetAlreadyApplied(_collectionName, documentId, fieldName, value))
            return Task.CompletedTask;

        // The stored field must locate as a JSON boolean; "a boolean" is the expectation text
        // handed to the check.
        RequireField(documentId, fieldName,
            span => LorrovexUtf8JsonFieldAccess.TryLocateBoolToken(span, fieldName, out _, out _, out _), "a boolean");

        var op = LorrovexUtf8JsonFieldAccess.BuildSetBoolOperation(_collectionName, documentId, fieldName, value);
        return _database.CommitImmediateAsync(
            _database.WrapPatchMutatorWithMetadataStamp(
                state => LorrovexDocumentFieldMutations.SetBoolField(state, _collectionName, documentId, fieldName, value),
                _collectionName,
                documentId),
            op,
            cancellationToken);
    }

    /// <summary>
    /// Sets an existing top-level int64 field when the replacement digit token has the same UTF-8 length; otherwise falls back to replace-by-rewrite for that mutation.
    /// </summary>
    public Task SetInt64FieldAsync(string documentId, string fieldName, long value,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(fieldName);
        // An int64 set the database reports as already applied skips the commit.
        if (_database.TryIsIdempotentInt64SetAlreadyApplied(_collectionName, documentId, fieldName, value))
            return Task.CompletedTask;

        RequireInt64Field(documentId, fieldName);

        // Built after validation, so the operation only describes sets on documents that held an
        // int64 field at check time.
        var op = LorrovexUtf8JsonFieldAccess.BuildSetInt64Operation(_collectionName, documentId, fieldName, value);
        return _database.CommitImmediateAsync(
            _database.WrapPatchMutatorWithMetadataStamp(
                state => LorrovexDocumentFieldMutations.SetInt64Field(state, _collectionName, documentId, fieldName, value),
                _collectionName,
                documentId),
            op,
            cancellationToken);
    }

    /// <summary>
    /// Overwrites a required top-level JSON string when the replacement's UTF-8 byte length matches the existing literal (including escapes);
    /// otherwise falls back to the standard merged replace path.
    /// </summary>
    public Task SetStringFieldAsync(string documentId, string fieldName, string value,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(fieldName);
        // A null value is rejected, while an empty string passes on to the checks below.
        ArgumentNullException.ThrowIfNull(value);
        if (_database.TryIsIdempotentStringSetAlreadyApplied(_collectionName, documentId, fieldName, value))
            return Task.CompletedTask;

        // The field must already exist as a JSON string, so this call overwrites a string rather
        // than adding a field.
        RequireField(documentId, fieldName,
            span => LorrovexUtf8JsonFieldAccess.TryLocateStringToken(span, fieldName, out _, out _, out _), "a string");

        // A field patch holds at most 65535 value bytes, so a longer value is written as a
        // whole-document replace; the stored updatedAt is dropped so the replace stamps a new one.
        if (Encoding.UTF8.GetByteCount(value) > ushort.MaxValue && TryGetUtf8ById(documentId, out var storedUtf8))
        {
            // Example: a 70,000-byte value exceeds 65,535, so the stored object is parsed, the
            // field set and the result sent through ReplaceUtf8Async, which rechecks existence;
            // AsObject throws if the stored JSON is not an object, and when the lookup finds
            // nothing the patch path below is used.
            var replacement = JsonNode.Parse(storedUtf8.Span)!.AsObject();
            replacement[fieldName] = value;
            replacement.Remove("_lorrovex_updatedAtUtc");
            return ReplaceUtf8Async(documentId, JsonSerializer.SerializeToUtf8Bytes(replacement), cancellationToken);
        }

        // Values within the patch limit take the same patch route as the other setters.
        var op = LorrovexUtf8JsonFieldAccess.BuildSetStringOperation(_collectionName, documentId, fieldName, value);
        return _database.CommitImmediateAsync(
            _database.WrapPatchMutatorWithMetadataStamp(
                state => LorrovexDocumentFieldMutations.SetStringField(state, _collectionName, documentId, fieldName, value),
                _collectionName,
                documentId),
            op,
            cancellationToken);
    }

    /// <summary>
    /// Removes a required top-level field from the stored JSON object. The document must already exist; JSON <c>null</c> for that property is rejected when the document is committed.
    /// </summary>
    public Task UnsetFieldAsync(string documentId, string fieldName, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(fieldName);
        // The lookup's found flag and its bytes, empty when not found, are handed over together so
        // the check can refuse before a commit is queued.
        LorrovexStoredField.ThrowIfUnsetWouldFail(
            TryGetUtf8ById(documentId, out var rootUtf8), rootUtf8.Span, documentId, fieldName);

        var op = LorrovexUtf8JsonFieldAccess.BuildUnsetOperation(_collectionName, documentId, fieldName);

        return _database.CommitImmediateAsync(
            _database.WrapPatchMutatorWithMetadataStamp(
                state => LorrovexDocumentFieldMutations.UnsetField(state, _collectionName, documentId, fieldName),
                _collectionName,
                documentId),
            op,
            cancellationToken);
    }

    /// <summary>
    /// Int64 precondition shared by IncrementFieldAsync and SetInt64FieldAsync.
    /// </summary>
    private void RequireInt64Field(string documentId, string fieldName) =>
        RequireField(documentId, fieldName,
            span => LorrovexUtf8JsonFieldAccess.TryLocateInt64Token(span, fieldName, out _, out _, out _), "an int64");

    /// <summary>
    /// Reads the stored bytes once and passes the found flag, the bytes, the locator callback and
    /// the expected-type text to ThrowUnlessField.
    /// </summary>
    private void RequireField(string documentId, string fieldName,
        Func<ReadOnlySpan<byte>, bool> located, string expectation) =>
        LorrovexStoredField.ThrowUnlessField(
            TryGetUtf8ById(documentId, out var bytes), bytes.Span, documentId, fieldName, located, expectation);

    /// <inheritdoc />
    public Task DeleteAsync(string documentId, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(documentId);
        if (documentId.Length == 0)
            throw new LorrovexPersistenceException(LorrovexPersistenceErrorCode.InvalidArgument, "Document id must not be empty.");

        // The document must be stored before the commit is queued; if TryDelete returns false
        // against the commit's state, DocumentNotFound is raised there.
        LorrovexStoredField.ThrowIfAbsent(TryGetUtf8ById(documentId, out _), documentId);

        return _database.CommitImmediateAsync(state =>
        {
            if (!LorrovexDocumentDeleteMutations.TryDelete(state, _collectionName, documentId))
                throw new LorrovexPersistenceException(LorrovexPersistenceErrorCode.DocumentNotFound, $"Document '{documentId}' not found.");
        }, new LorrovexWriteOperation(
            LorrovexWriteOperationKind.Delete,
            _collectionName,
            documentId), cancellationToken);
    }

    /// <inheritdoc />
    public Task<JsonElement?> TryGetByIdAsync(string documentId, CancellationToken cancellationToken = default)
    {
        // The lookup itself is synchronous: cancellation is checked once beforehand and the result
        // comes back as an already-completed task.
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(TryGetById(documentId));
    }

    /// <inheritdoc />
    public IReadOnlyList<LorrovexCollectionUtf8Entry> TryGetManyUtf8ById(IReadOnlyList<string> documentIds)
    {
        ArgumentNullException.ThrowIfNull(documentIds);
        // The whole list is looked up by the database in one call for this collection.
        return _database.TryGetManyUtf8UnderLock(_collectionName, documentIds);
    }

    /// <inheritdoc />
    public Task<IReadOnlyList<LorrovexCollectionUtf8Entry>> TryGetManyUtf8ByIdAsync(
        IReadOnlyList<string> documentIds,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(documentIds);
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(_database.TryGetManyUtf8UnderLock(_collectionName, documentIds));
    }

    /// <inheritdoc />
    public JsonElement? TryGetById(string documentId)
    {
        ArgumentNullException.ThrowIfNull(documentId);
        // TryParseObject turns the found flag and bytes into the nullable element returned here.
        return LorrovexUtf8JsonDocuments.TryParseObject(_database.TryGetUtf8UnderLock(_collectionName, documentId, out var bytes), bytes);
    }

    /// <inheritdoc />
    public bool Exists(string documentId)
    {
        ArgumentNullException.ThrowIfNull(documentId);
        // Existence is judged by a non-null stored entry, without parsing any JSON.
        return _database.TryGetStoredUnderLock(_collectionName, documentId) is not null;
    }

    /// <inheritdoc />
    public bool TryGetUtf8ById(string documentId, out ReadOnlyMemory<byte> utf8JsonObject)
    {
        ArgumentNullException.ThrowIfNull(documentId);
        // The insert, put, delete and field-setter checks in this class use this lookup; the
        // replace methods use TryPeekStoredUtf8 instead.
        return _database.TryGetUtf8UnderLock(_collectionName, documentId, out utf8JsonObject);
    }

    /// <inheritdoc />
    public IReadOnlyList<string> EnumerateDocumentIds()
        => _database.EnumerateIdsUnderLock(_collectionName);

    /// <inheritdoc />
    public IReadOnlyList<string> EnumerateDocumentIdsInKeyRange(string minInclusive, string maxExclusive)
        => _database.EnumerateIdsInKeyRangeUnderReadLock(_collectionName, minInclusive, maxExclusive);

    /// <inheritdoc />
    public int CountDocumentIdsInKeyRange(string minInclusive, string maxExclusive)
        => _database.CountIdsInKeyRangeUnderReadLock(_collectionName, minInclusive, maxExclusive);

    /// <inheritdoc />
    public IReadOnlyList<string> EnumerateDocumentIdsWithPrefix(string prefix)
    {
        // Only null is rejected; an empty prefix is forwarded unchanged.
        ArgumentNullException.ThrowIfNull(prefix);
        return _database.EnumerateIdsWithPrefixUnderReadLock(_collectionName, prefix);
    }

    /// <inheritdoc />
    public IAsyncEnumerable<LorrovexDocumentQueryBatch> EnumerateDocumentIdBatchesAsync(
        int maxIdsPerBatch,
        CancellationToken cancellationToken = default)
        => EnumerateDocumentIdBatchesAsync(
            new LorrovexDocumentQueryStreamOptions(maxIdsPerBatch),
            cancellationToken);

    /// <inheritdoc />
    public IAsyncEnumerable<LorrovexDocumentQueryBatch> EnumerateDocumentIdBatchesAsync(
        LorrovexDocumentQueryStreamOptions options,
        CancellationToken cancellationToken = default)
        => DallaBex.Query.LorrovexCollectionDocumentIdBatchEnumerable.EnumerateAsync(
            _database, _collectionName, options, cancellationToken);

    /// <inheritdoc />
    public IObservable<LorrovexDocumentQueryBatch> ObserveDocumentIdBatches(int maxIdsPerBatch)
        => ObserveDocumentIdBatches(new LorrovexDocumentQueryStreamOptions(maxIdsPerBatch));

    /// <inheritdoc />
    public IObservable<LorrovexDocumentQueryBatch> ObserveDocumentIdBatches(
        LorrovexDocumentQueryStreamOptions options)
        => new DallaBex.Query.LorrovexCollectionDocumentIdBatchObservable(
            _database, _collectionName, options);

    /// <inheritdoc />
    public IAsyncEnumerable<LorrovexDocumentQueryBatch> EnumerateSecondaryIndexDocumentIdBatchesAsync(
        string topLevelJsonPropertyName,
        LorrovexIndexedFieldQuery query,
        int maxIdsPerBatch,
        CancellationToken cancellationToken = default)
        => EnumerateSecondaryIndexDocumentIdBatchesAsync(
            topLevelJsonPropertyName,
            query,
            new LorrovexDocumentQueryStreamOptions(maxIdsPerBatch),
            cancellationToken);

    /// <inheritdoc />
    public IAsyncEnumerable<LorrovexDocumentQueryBatch> EnumerateSecondaryIndexDocumentIdBatchesAsync(
        string topLevelJsonPropertyName,
        LorrovexIndexedFieldQuery query,
        LorrovexDocumentQueryStreamOptions options,
        CancellationToken cancellationToken = default)
        => DallaBex.Query.LorrovexSecondaryIndexDocumentIdBatchEnumerable.EnumerateAsync(
            _database, _collectionName, topLevelJsonPropertyName, query, options, cancellationToken);

    /// <inheritdoc />
    public IObservable<LorrovexDocumentQueryBatch> ObserveSecondaryIndexDocumentIdBatches(
        string topLevelJsonPropertyName,
        LorrovexIndexedFieldQuery query,
        int maxIdsPerBatch)
        => ObserveSecondaryIndexDocumentIdBatches(
            topLevelJsonPropertyName,
            query,
            new LorrovexDocumentQueryStreamOptions(maxIdsPerBatch));

    /// <inheritdoc />
    public IObservable<LorrovexDocumentQueryBatch> ObserveSecondaryIndexDocumentIdBatches(
        string topLevelJsonPropertyName,
        LorrovexIndexedFieldQuery query,
        LorrovexDocumentQueryStreamOptions options)
        => new DallaBex.Query.LorrovexSecondaryIndexDocumentIdBatchObservable(
            _database, _collectionName, topLevelJsonPropertyName, query, options);
}
