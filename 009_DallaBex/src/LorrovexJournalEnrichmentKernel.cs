/*
 * Prepares document bytes and write operations before they are committed by stamping metadata
 * timestamps and revision ids through LorrovexDocumentMetadataEnricher. Which stamps apply is set
 * by the constructor flag and by Configure. For updates, the stored document is read from
 * LorrovexInMemoryDatabaseState and passed to the enricher as the prior version.
 * PrepareBeforeCommit turns field-patch operations into upserts carrying the patched and
 * timestamped document, so the journaled operation holds full bytes. StampUpdatedAt is the one
 * path that writes back to the state: it rewrites the page and reindexes the document. Current
 * time comes from the injected TimeProvider, falling back to the system clock.
 */
namespace DallaBex;

using System.Text.Json;

/// <summary>
/// Pure document-metadata and revision enrichment (no journal I/O or locks).
/// Mutates <see cref="LorrovexInMemoryDatabaseState"/> only in <see cref="StampUpdatedAt"/>.
/// </summary>
internal sealed class LorrovexJournalEnrichmentKernel
{
    /// <summary>
    /// Fixed at construction. Every internal method except EnrichUtf8ForGeneratedInsert checks it
    /// before stamping timestamps.
    /// </summary>
    private readonly bool _stampDocumentMetadataUtc;
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// Until Configure runs, revision stamping is off and the replica id is "local". A null, empty
    /// or whitespace id passed to Configure also falls back to "local".
    /// </summary>
    private bool _stampRevisionIds;
    private string _replicaId = "local";

    internal LorrovexJournalEnrichmentKernel(bool stampDocumentMetadataUtc, TimeProvider timeProvider)
    {
        _stampDocumentMetadataUtc = stampDocumentMetadataUtc;
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    internal void Configure(bool stampRevisionIds, string replicaId)
    {
        _stampRevisionIds = stampRevisionIds;
        _replicaId = string.IsNullOrWhiteSpace(replicaId) ? "local" : replicaId;
    }

    internal JsonElement EnrichJsonElement(
        LorrovexInMemoryDatabaseState state,
        string collectionName,
        string documentId,
        JsonElement document,
        bool isInsert)
    {
        // Only the metadata flag is checked here, because the JsonElement path never stamps
        // revision ids.
        if (!_stampDocumentMetadataUtc)
        {
            return document;
        }

        // Stays empty for inserts and for documents absent from the state, so the enricher sees no
        // prior version.
        var existing = ReadOnlySpan<byte>.Empty;
        if (!isInsert && TryGetExistingUtf8(state, collectionName, documentId, out var existingUtf8))
        {
            existing = existingUtf8.Span;
        }

        return LorrovexDocumentMetadataEnricher.EnrichJsonElement(
            document,
            isInsert,
            _timeProvider.GetUtcNow(),
            existing);
    }

    internal ReadOnlyMemory<byte> EnrichUtf8(
        LorrovexInMemoryDatabaseState state,
        string collectionName,
        string documentId,
        ReadOnlyMemory<byte> utf8JsonObject,
        bool isInsert)
    {
        if (!_stampDocumentMetadataUtc && !_stampRevisionIds)
        {
            return utf8JsonObject;
        }

        var existing = ReadOnlySpan<byte>.Empty;
        if (!isInsert && TryGetExistingUtf8(state, collectionName, documentId, out var existingUtf8))
        {
            existing = existingUtf8.Span;
        }

        // The caller's bytes are copied once, and each enabled stamp then replaces the array with
        // its own output.
        var payload = utf8JsonObject.ToArray();
        if (_stampDocumentMetadataUtc)
        {
            payload = LorrovexDocumentMetadataEnricher.EnrichUtf8(
                payload,
                isInsert,
                _timeProvider.GetUtcNow(),
                existing);
        }

        // Revision stamping runs second, on bytes that may already carry the timestamps.
        if (_stampRevisionIds)
        {
            payload = LorrovexDocumentMetadataEnricher.StampRevisionUtf8(
                payload,
                isInsert,
                existing,
                _replicaId);
        }

        return payload;
    }

    /// <summary>
    /// Stamps both timestamps and a revision id whatever the flags say, always as an insert with no
    /// prior document.
    /// </summary>
    internal ReadOnlyMemory<byte> EnrichUtf8ForGeneratedInsert(ReadOnlyMemory<byte> utf8JsonObject)
    {
        var payload = LorrovexDocumentMetadataEnricher.EnrichUtf8(
            utf8JsonObject.Span,
            true,
            _timeProvider.GetUtcNow(),
            ReadOnlySpan<byte>.Empty);
        return LorrovexDocumentMetadataEnricher.StampRevisionUtf8(payload, true, ReadOnlySpan<byte>.Empty, _replicaId);
    }

    internal void StampUpdatedAt(LorrovexInMemoryDatabaseState state, string collectionName, string documentId)
    {
        if (!_stampDocumentMetadataUtc)
        {
            return;
        }

        // A missing document returns null here, which makes the whole call a no-op.
        var stored = state.HydrateForMutation(collectionName, documentId);
        if (stored is null)
        {
            return;
        }

        var payload = LorrovexDocumentMetadataEnricher.StampUpdatedAtUtf8(stored.Utf8Payload, _timeProvider.GetUtcNow());
        // The page is updated in memory only, and secondary indexes are then
        // rebuilt for this document so they match the new payload.
        state.Pages.Put(collectionName, documentId, stored.WithUtf8Payload(payload), state.Directory);
        LorrovexSecondaryIndexReindexer.ApplyForDocument(state, collectionName, documentId, false);
    }

    internal IReadOnlyList<LorrovexWriteOperation> EnrichWriteOperations(
        LorrovexInMemoryDatabaseState state,
        IReadOnlyList<LorrovexWriteOperation> operations)
    {
        if (!_stampDocumentMetadataUtc || operations.Count == 0)
        {
            return operations;
        }

        var result = new List<LorrovexWriteOperation>(operations.Count);
        foreach (var operation in operations)
        {
            result.Add(EnrichSingle(state, operation));
        }

        return result;
    }

    internal IReadOnlyList<LorrovexCollectionUtf8Entry> EnrichUtf8BatchEntries(
        LorrovexInMemoryDatabaseState state,
        string collectionName,
        IReadOnlyList<LorrovexCollectionUtf8Entry> entries)
    {
        if (!_stampDocumentMetadataUtc)
        {
            return entries;
        }

        var result = new List<LorrovexCollectionUtf8Entry>(entries.Count);
        foreach (var entry in entries)
        {
            // Insert or update is decided against a state that this loop never changes. Two
            // entries sharing a new id are therefore both enriched as inserts.
            var isInsert = !state.ContainsDocument(collectionName, entry.DocumentId);
            var enriched = EnrichUtf8(state, collectionName, entry.DocumentId, entry.Utf8JsonObject, isInsert);
            result.Add(new LorrovexCollectionUtf8Entry(entry.DocumentId, enriched));
        }

        return result;
    }

    /// <summary>
    /// Returns the wire operation that will be journaled (Upsert with stamped bytes for patch ops).
    /// </summary>
    internal LorrovexWriteOperation PrepareBeforeCommit(LorrovexInMemoryDatabaseState state, LorrovexWriteOperation operation)
    {
        if (!_stampDocumentMetadataUtc)
        {
            return operation;
        }

        // Upserts are enriched in place, the listed patch kinds are rewritten as upserts, and any
        // other kind is journaled unchanged.
        if (operation.Kind == LorrovexWriteOperationKind.Upsert)
        {
            return EnrichSingle(state, operation);
        }

        if (operation.Kind
            is LorrovexWriteOperationKind.IncrementInt64Field
            or LorrovexWriteOperationKind.SetBoolField
            or LorrovexWriteOperationKind.SetInt64Field
            or LorrovexWriteOperationKind.SetStringField
            or LorrovexWriteOperationKind.UnsetField)
        {
            return SimulatePatchAndStampAsUpsert(state, operation);
        }

        return operation;
    }

    private LorrovexWriteOperation EnrichSingle(LorrovexInMemoryDatabaseState state, LorrovexWriteOperation operation)
    {
        if (operation.Kind != LorrovexWriteOperationKind.Upsert)
        {
            return operation;
        }

        var isInsert = !state.ContainsDocument(operation.CollectionName, operation.DocumentId);
        // A UTF-8 payload takes precedence over the JsonElement payload. Only the UTF-8 path can
        // also stamp a revision id.
        if (!operation.Utf8Payload.IsEmpty)
        {
            var enriched = EnrichUtf8(
                state,
                operation.CollectionName,
                operation.DocumentId,
                operation.Utf8Payload,
                isInsert);
            // The rebuilt upsert carries the enriched bytes with a null JsonElement payload.
            return new LorrovexWriteOperation(
                LorrovexWriteOperationKind.Upsert,
                operation.CollectionName,
                operation.DocumentId,
                null,
                enriched);
        }

        if (operation.Payload is not { } document)
        {
            return operation;
        }

        var payload = EnrichJsonElement(state, operation.CollectionName, operation.DocumentId, document, isInsert);
        return new LorrovexWriteOperation(
            LorrovexWriteOperationKind.Upsert,
            operation.CollectionName,
            operation.DocumentId,
            payload);
    }

    /// <summary>
    /// Applies the patch to a copy of the stored document without touching the state, then stamps
    /// only updatedAt. No revision id is added on this path. If the document is absent, the patch
    /// operation is returned unchanged.
    /// </summary>
    private LorrovexWriteOperation SimulatePatchAndStampAsUpsert(LorrovexInMemoryDatabaseState state, LorrovexWriteOperation operation)
    {
        if (!TryGetExistingUtf8(state, operation.CollectionName, operation.DocumentId, out var existingUtf8))
        {
            return operation;
        }

        byte[] merged;
        if (operation.Kind == LorrovexWriteOperationKind.IncrementInt64Field)
        {
            merged = SimulateIncrementPatch(operation, existingUtf8.Span);
        }
        else if (operation.Kind == LorrovexWriteOperationKind.SetBoolField)
        {
            merged = SimulateSetBoolPatch(operation, existingUtf8.Span);
        }
        else if (operation.Kind == LorrovexWriteOperationKind.SetInt64Field)
        {
            // SetInt64, SetString and Unset are decoded only from the binary UTF-8 payload.
            // Increment and SetBool also accept a JSON patch payload.
            LorrovexBinaryJournalPatchPayload.DecodeSetInt64(
                operation.Utf8Payload,
                out var path,
                out var value);
            merged = LorrovexUtf8JsonFieldAccess.PatchSetInt64Field(existingUtf8.Span, path, value);
        }
        else if (operation.Kind == LorrovexWriteOperationKind.SetStringField)
        {
            LorrovexBinaryJournalPatchPayload.DecodeSetString(
                operation.Utf8Payload,
                out var path,
                out var value);
            merged = LorrovexUtf8JsonFieldAccess.PatchSetStringField(existingUtf8.Span, path, value);
        }
        else if (operation.Kind == LorrovexWriteOperationKind.UnsetField)
        {
            LorrovexBinaryJournalPatchPayload.DecodeUnset(
                operation.Utf8Payload,
                out var path);
            merged = LorrovexUtf8JsonFieldAccess.PatchUnsetTopLevelField(existingUtf8.Span, path);
        }
        else
        {
            // Unreachable from PrepareBeforeCommit, whose five kinds are all handled above. The
            // stored bytes are copied unchanged.
            merged = existingUtf8.ToArray();
        }

        var stampedUtf8 = LorrovexDocumentMetadataEnricher.StampUpdatedAtUtf8(merged, _timeProvider.GetUtcNow());
        return new LorrovexWriteOperation(
            LorrovexWriteOperationKind.Upsert,
            operation.CollectionName,
            operation.DocumentId,
            null,
            stampedUtf8);
    }

    private static byte[] SimulateIncrementPatch(LorrovexWriteOperation operation, ReadOnlySpan<byte> existing)
    {
        // A binary payload is used first. The JsonElement payload is consulted only when the
        // binary payload is empty.
        if (!operation.Utf8Payload.IsEmpty)
        {
            LorrovexBinaryJournalPatchPayload.DecodeIncrement(
                operation.Utf8Payload,
                out var fieldPath,
                out var incrementBy);
            return LorrovexUtf8JsonFieldAccess.PatchInt64Field(existing, fieldPath, incrementBy);
        }

        if (operation.Payload is not { } patch)
        {
            return existing.ToArray();
        }

        // A JSON patch that describes a bool set leaves the document unchanged under an increment.
        LorrovexUtf8JsonFieldAccess.ParsePatchPayload(patch, out var fieldPath2, out var incrementBy2, out _, out var isBoolPatch);
        return isBoolPatch
            ? existing.ToArray()
            : LorrovexUtf8JsonFieldAccess.PatchInt64Field(existing, fieldPath2, incrementBy2);
    }

    private static byte[] SimulateSetBoolPatch(LorrovexWriteOperation operation, ReadOnlySpan<byte> existing)
    {
        if (!operation.Utf8Payload.IsEmpty)
        {
            LorrovexBinaryJournalPatchPayload.DecodeSetBool(
                operation.Utf8Payload,
                out var fieldPath,
                out var boolValue);
            return LorrovexUtf8JsonFieldAccess.PatchBoolField(existing, fieldPath, boolValue);
        }

        if (operation.Payload is not { } patch)
        {
            return existing.ToArray();
        }

        // A JSON patch that is not a bool set leaves the document unchanged under SetBool,
        // mirroring the increment case.
        LorrovexUtf8JsonFieldAccess.ParsePatchPayload(patch, out var fieldPath2, out _, out var boolValue2, out var isBoolPatch);
        return isBoolPatch ? LorrovexUtf8JsonFieldAccess.PatchBoolField(existing, fieldPath2, boolValue2) : existing.ToArray();
    }

    private static bool TryGetExistingUtf8(
        LorrovexInMemoryDatabaseState state,
        string collectionName,
        string documentId,
        out ReadOnlyMemory<byte> utf8)
    {
        // On a miss, utf8 stays empty, which callers treat as having no prior version.
        utf8 = ReadOnlyMemory<byte>.Empty;
        var stored = state.TryGetDocument(collectionName, documentId);
        if (stored is null)
        {
            return false;
        }

        utf8 = stored.Utf8Payload;
        return true;
    }
}
