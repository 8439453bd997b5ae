/*
 * Applies document changes to the in-memory database state and keeps the derived structures in
 * step. These are the document bucket, either the sorted-key list (no directory attached) or the
 * directory's live overlay, the int64 hot columns, and the equality, compound, typed int64,
 * spatial and vector indexes. Whole-document upserts arrive as a JsonElement or as UTF-8 bytes.
 * Single-field patches rewrite only the UTF-8 payload and refresh only the indexes that can read
 * that field, trying int64 fast paths first. Three thread-static scratch collections are reused
 * across calls on one thread and cleared on each rent.
 */
using System.Buffers;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace DallaBex;

/// <summary>
/// In-memory document and index mutations under logical write locks (callers own locking).
/// </summary>
internal static class LorrovexDatabaseMutations
{
    /// <summary>
    /// Reusable per-thread set of the top-level fields that equality or compound
    /// indexes over the same collection need, so only those fields are extracted.
    /// </summary>
    [ThreadStatic]
    private static HashSet<string>? t_indexFieldScratch;

    /// <summary>
    /// Reusable per-thread field-&gt;canon-key-lines map for index upserts. Safe
    /// because index updates are synchronous and do not retain the dictionary or
    /// its lists past the call.
    /// </summary>
    [ThreadStatic]
    private static Dictionary<string, List<string>>? t_indexCanonScratch;

    /// <summary>
    /// Reusable per-thread int64-field equality map for index upserts, paired with
    /// the canon map: integers are harvested raw rather than rendered to a canon
    /// string. Cleared per use; not retained past the call.
    /// </summary>
    [ThreadStatic]
    private static Dictionary<string, long>? t_indexInt64Scratch;

    /// <summary>
    /// Builds a stored document from the incoming element, then updates sorted keys or the
    /// directory overlay and harvests top-level int64 fields into hot columns. Equality, compound
    /// and typed int64 indexes are then updated from the stored document's element and payload, not
    /// from the caller's element.
    /// </summary>
    public static void Upsert(
        LorrovexInMemoryDatabaseState state,
        string collectionName,
        string documentId,
        JsonElement document)
    {
        ArgumentNullException.ThrowIfNull(state);

        var collection = state.WritableCollectionBucket(collectionName);
        var storedDocument = LorrovexStoredDocument.FromIncoming(document);

        // The indexer replaces any document with the same id, so a repeat upsert overwrites
        // instead of failing.
        collection[documentId] = storedDocument;
        // Sorted keys are maintained only when no directory is attached; with a directory, the
        // live overlay update records the change instead.
        if (state.Directory is null)
        {
            state.SortedKeys.OnUpsert(collectionName, documentId);
        }

        state.Directory?.UpsertLiveOverlay(collectionName, documentId);

        // Top-level int64 fields are copied from the payload bytes into hot columns, keyed by
        // collection, id and field name.
        LorrovexUtf8JsonFieldAccess.HarvestTopLevelInt64(
            storedDocument.Utf8Payload.AsSpan(),
            collectionName,
            documentId,
            state.HotColumns);

        state.SecondaryIndexes.OnUpsert(
            state,
            collectionName,
            documentId,
            storedDocument.Element,
            state.SecondaryIndexDefinitions);

        state.CompoundIndexes.OnUpsert(
            collectionName,
            documentId,
            storedDocument.Element,
            state.SecondaryIndexDefinitions,
            state.Directory);

        state.TypedInt64Indexes.OnUpsertUtf8(
            collectionName,
            documentId,
            storedDocument.Utf8Payload,
            state.SecondaryIndexDefinitions,
            state.Directory);
    }

    /// <summary>
    /// Inserts a document from UTF-8 bytes without materializing <see cref="JsonElement"/> on the write path.
    /// Callers must not share <paramref name="utf8Payload"/> with other mutable buffers.
    /// </summary>
    /// <param name="updateSecondaryIndexes">
    /// Skip secondary-index reindexing when index state is rebuilt immediately afterward (for example fast replay).
    /// </param>
    public static void UpsertUtf8(
        LorrovexInMemoryDatabaseState state,
        string collectionName,
        string documentId,
        ReadOnlyMemory<byte> utf8Payload,
        bool updateSecondaryIndexes = true)
    {
        ArgumentNullException.ThrowIfNull(state);

        var collection = state.WritableCollectionBucket(collectionName);
        LorrovexStoredDocument storedDocument;
        // The array is adopted only when the memory covers a whole array starting at offset 0.
        // Example: a 120-byte array wrapped whole is adopted, while a slice of bytes 10 to 119 of
        // it goes through the span-based factory.
        if (MemoryMarshal.TryGetArray(utf8Payload, out var segment)
            && segment.Array is not null
            && segment.Offset == 0
            && segment.Count == segment.Array.Length)
        {
            // Adopt an exactly-sized backing array without copying it again.
            storedDocument = LorrovexStoredDocument.FromOwnedUtf8Payload(segment.Array);
        }
        else
        {
            storedDocument = LorrovexStoredDocument.FromUtf8Payload(utf8Payload.Span);
        }

        collection[documentId] = storedDocument;
        if (state.Directory is null)
        {
            state.SortedKeys.OnUpsert(collectionName, documentId);
        }

        state.Directory?.UpsertLiveOverlay(collectionName, documentId);

        LorrovexUtf8JsonFieldAccess.HarvestTopLevelInt64(
            storedDocument.Utf8Payload.AsSpan(),
            collectionName,
            documentId,
            state.HotColumns);

        // When false, hot columns are still harvested, but the equality, compound, typed, spatial
        // and vector indexes are left as they were.
        if (updateSecondaryIndexes)
        {
            ReindexSecondaryIndexesForDocument(state, collectionName, documentId, storedDocument.Utf8Payload);
        }
    }

    /// <summary>
    /// Refreshes the index kinds for one document from its UTF-8 payload. Definitions are scanned
    /// once to find which kinds apply to this collection. The equality and compound fields are
    /// extracted in one pass when possible, with a full JsonDocument parse as the fallback. Typed
    /// int64, spatial and vector indexes are fed the raw payload.
    /// </summary>
    private static void ReindexSecondaryIndexesForDocument(
        LorrovexInMemoryDatabaseState state,
        string collectionName,
        string documentId,
        ReadOnlyMemory<byte> utf8Payload)
    {
        // An empty payload leaves every index and hot column unchanged.
        if (utf8Payload.IsEmpty)
        {
            return;
        }

        var definitions = state.SecondaryIndexDefinitions;
        // With no definitions at all, only the spatial index is refreshed, and the method returns
        // before the vector step at the end.
        if (definitions.Count == 0)
        {
            state.SpatialIndexes.IndexDocumentIfRegistered(
                collectionName,
                documentId,
                utf8Payload.Span);
            return;
        }

        var hasEqualityDef = false;
        var hasCompoundDef = false;
        var hasTypedInt64Def = false;
        // Collection names are compared ordinally. Each definition sets at most one flag, checked
        // in equality, compound, typed order.
        foreach (var definition in definitions)
        {
            if (!string.Equals(
                    definition.CollectionName,
                    collectionName,
                    StringComparison.Ordinal))
            {
                continue;
            }

            if (LorrovexSecondaryIndexDefinitionWire.IsEquality(definition))
            {
                hasEqualityDef = true;
            }
            else if (LorrovexSecondaryIndexDefinitionWire.IsCompound(definition))
            {
                hasCompoundDef = true;
            }
            else if (LorrovexSecondaryIndexDefinitionWire.IsTypedInt64(definition))
            {
                hasTypedInt64Def = true;
            }
        }

        // Typed int64 indexes need no field list, so extraction runs only when equality or
        // compound definitions exist.
        if (hasEqualityDef || hasCompoundDef)
        {
            var indexScratch = RentIndexFieldScratch();
            // Collects the union of fields those definitions read. Example: equality on status
            // with partial field region, plus compound on owner sorted by createdAt, gives the set
            // status, region, owner, createdAt. An equality definition with an empty FieldName
            // adds nothing, not even its partial field.
            foreach (var definition in definitions)
            {
                if (!string.Equals(
                        definition.CollectionName,
                        collectionName,
                        StringComparison.Ordinal))
                {
                    continue;
                }

                if (LorrovexSecondaryIndexDefinitionWire.IsEquality(definition) && !string.IsNullOrEmpty(definition.FieldName))
                {
                    indexScratch.Add(definition.FieldName);
                    if (!string.IsNullOrEmpty(definition.PartialEqualField))
                    {
                        indexScratch.Add(definition.PartialEqualField);
                    }
                }
                else if (LorrovexSecondaryIndexDefinitionWire.IsCompound(definition))
                {
                    if (!string.IsNullOrEmpty(definition.FieldName))
                    {
                        indexScratch.Add(definition.FieldName);
                    }

                    if (!string.IsNullOrEmpty(definition.SortFieldName))
                    {
                        indexScratch.Add(definition.SortFieldName);
                    }
                }
            }

            // Both maps come back cleared; extraction fills canon lines and raw int64 values only
            // for the requested fields.
            var canonScratch = RentIndexCanonScratch();
            var int64Scratch = RentIndexInt64Scratch();
            // An empty field set skips extraction entirely and takes the parse fallback below.
            if (indexScratch.Count > 0
                && LorrovexUtf8JsonFieldAccess.TryExtractIndexFields(
                    utf8Payload.Span,
                    indexScratch,
                    canonScratch,
                    int64Scratch))
            {
                // Int64 values found during extraction also refresh hot columns. This covers
                // callers such as ApplySecondaryIndexesForDocument, which do not harvest hot
                // columns first.
                foreach (var hot in int64Scratch)
                {
                    state.HotColumns.Set(collectionName, documentId, hot.Key, hot.Value);
                }

                if (hasEqualityDef)
                {
                    state.SecondaryIndexes.OnUpsertCanons(
                        collectionName,
                        documentId,
                        canonScratch,
                        definitions,
                        state.Directory);
                }

                if (hasCompoundDef)
                {
                    state.CompoundIndexes.OnUpsertCanons(
                        collectionName,
                        documentId,
                        canonScratch,
                        int64Scratch,
                        definitions,
                        state.Directory);
                }
            }
            else
            {
                // Runs when extraction returns false or no fields were gathered. The payload is
                // parsed once, the element-based equality and compound updates run, and the parsed
                // document is disposed afterwards.
                using var doc = JsonDocument.Parse(utf8Payload);
                var root = doc.RootElement;
                if (hasEqualityDef)
                {
                    state.SecondaryIndexes.OnUpsert(state, collectionName, documentId, root, definitions);
                }

                if (hasCompoundDef)
                {
                    state.CompoundIndexes.OnUpsert(
                        collectionName,
                        documentId,
                        root,
                        definitions,
                        state.Directory);
                }
            }
        }

        // Typed int64 indexes read the full payload, whichever extraction branch ran above.
        if (hasTypedInt64Def)
        {
            state.TypedInt64Indexes.OnUpsertUtf8(
                collectionName,
                documentId,
                utf8Payload,
                definitions,
                state.Directory);
        }

        // Spatial and vector indexes are refreshed last whenever any definition exists, even if
        // none belongs to this collection.
        state.SpatialIndexes.IndexDocumentIfRegistered(
            collectionName,
            documentId,
            utf8Payload.Span);
        state.VectorIndexes.IndexDocument(
            collectionName,
            documentId,
            utf8Payload.Span);
    }

    /// <summary>
    /// Lazily creates this thread's set and clears it on every rent. A caller must finish with it
    /// before anything on the same thread rents it again, or the contents are wiped mid-use.
    /// </summary>
    private static HashSet<string> RentIndexFieldScratch()
    {
        var scratch = t_indexFieldScratch ??= new HashSet<string>(StringComparer.Ordinal);
        scratch.Clear();
        return scratch;
    }

    /// <summary>
    /// Same lazy-create-and-clear rule as the field set; the lists held as values are dropped with
    /// the clear, not reused.
    /// </summary>
    private static Dictionary<string, List<string>> RentIndexCanonScratch()
    {
        var scratch = t_indexCanonScratch ??= new Dictionary<string, List<string>>(StringComparer.Ordinal);
        scratch.Clear();
        return scratch;
    }

    private static Dictionary<string, long> RentIndexInt64Scratch()
    {
        var scratch = t_indexInt64Scratch ??= new Dictionary<string, long>(StringComparer.Ordinal);
        scratch.Clear();
        return scratch;
    }

    /// <summary>
    /// Reindexes a document already in state from its stored payload, without rewriting the
    /// document. When TryGetDocument finds nothing, the call is a no-op.
    /// </summary>
    public static void ApplySecondaryIndexesForDocument(
        LorrovexInMemoryDatabaseState state,
        string collectionName,
        string documentId)
    {
        var document = state.TryGetDocument(collectionName, documentId);
        if (document is null)
        {
            return;
        }

        ReindexSecondaryIndexesForDocument(
            state,
            collectionName,
            documentId,
            document.Utf8Payload);
    }

    /// <summary>
    /// Changes an int64 field by patching the UTF-8 payload directly, stores the new document and
    /// marks the directory overlay. It then sets the hot column to the resulting value and patches
    /// only the indexes that use the field. Sorted keys are not touched because the id does not
    /// change.
    /// </summary>
    public static void IncrementField(
        LorrovexInMemoryDatabaseState state,
        string collectionName,
        string documentId,
        string fieldName,
        long delta)
    {
        ArgumentNullException.ThrowIfNull(state);

        // HydrateForMutation must yield the document, and the bucket must also exist; a miss at
        // either step raises DocumentNotFound before anything is modified.
        var document = state.HydrateForMutation(collectionName, documentId)
            ?? throw new LorrovexPersistenceException(
                LorrovexPersistenceErrorCode.DocumentNotFound,
                $"Document '{documentId}' not found.");

        if (!state.Collections.TryGetValue(collectionName, out var collection))
        {
            throw new LorrovexPersistenceException(
                LorrovexPersistenceErrorCode.DocumentNotFound,
                $"Document '{documentId}' not found.");
        }

        // newValue is the field's value as written by the patch. It feeds both the hot column and
        // the int64 index fast paths below.
        var patchedUtf8 = LorrovexUtf8JsonFieldAccess.PatchInt64Field(
            document.Utf8Payload,
            fieldName,
            delta,
            out var newValue);

        var updated = document.WithUtf8Payload(patchedUtf8);
        collection[documentId] = updated;

        state.Directory?.UpsertLiveOverlay(collectionName, documentId);

        state.HotColumns.Set(collectionName, documentId, fieldName, newValue);

        PatchSecondaryIndexesAfterInt64FieldWrite(state, collectionName, documentId, updated, fieldName, newValue);
    }

    /// <summary>
    /// Writes a boolean field in the UTF-8 payload and refreshes only the indexes that read it. No
    /// hot column is set because the value is not an int64.
    /// </summary>
    public static void SetBoolField(
        LorrovexInMemoryDatabaseState state,
        string collectionName,
        string documentId,
        string fieldName,
        bool value)
    {
        ArgumentNullException.ThrowIfNull(state);

        var document = state.HydrateForMutation(collectionName, documentId)
            ?? throw new LorrovexPersistenceException(
                LorrovexPersistenceErrorCode.DocumentNotFound,
                $"Document '{documentId}' not found.");

        if (!state.Collections.TryGetValue(collectionName, out var collection))
        {
            throw new LorrovexPersistenceException(
                LorrovexPersistenceErrorCode.DocumentNotFound,
                $"Document '{documentId}' not found.");
        }

        var patchedUtf8 = LorrovexUtf8JsonFieldAccess.PatchBoolFieldIfChanged(
            document.Utf8Payload,
            fieldName,
            value);
        // A null patch result ends the call, leaving the stored document, overlay and indexes
        // unchanged.
        if (patchedUtf8 is null)
        {
            return;
        }

        var updated = document.WithUtf8Payload(patchedUtf8);
        collection[documentId] = updated;

        state.Directory?.UpsertLiveOverlay(collectionName, documentId);

        PatchSecondaryIndexesAfterFieldWrite(
            state,
            collectionName,
            documentId,
            updated,
            fieldName);
    }

    /// <summary>
    /// After a single-field write, refresh only index shapes whose key fields can have changed.
    /// Typed and compound indexes touching the field are refreshed from the full UTF-8 payload.
    /// </summary>
    private static void PatchSecondaryIndexesAfterFieldWrite(
        LorrovexInMemoryDatabaseState state,
        string collectionName,
        string documentId,
        LorrovexStoredDocument updated,
        string fieldName)
    {
        var definitions = state.SecondaryIndexDefinitions;
        // Equality entries are patched from the parsed element of the updated document, and only
        // when an equality definition names this field.
        if (LorrovexSecondaryIndexDefinitionWire.HasEquality(definitions, collectionName, fieldName))
        {
            state.SecondaryIndexes.OnPatch(
                state,
                collectionName,
                documentId,
                updated.Element,
                fieldName,
                definitions);
        }

        // If the field matters to either typed or compound definitions, both kinds are refreshed
        // together, even when only one of them references it.
        if (LorrovexSecondaryIndexDefinitionWire.HasTypedInt64(definitions, collectionName, fieldName)
            || LorrovexSecondaryIndexDefinitionWire.HasCompoundTouchingField(definitions, collectionName, fieldName))
        {
            state.TypedInt64Indexes.OnUpsertUtf8(
                collectionName,
                documentId,
                updated.Utf8Payload,
                definitions,
                state.Directory);
            state.CompoundIndexes.OnUpsertUtf8(
                collectionName,
                documentId,
                updated.Utf8Payload,
                definitions,
                state.Directory);
        }
    }

    /// <summary>
    /// Uses the same index selection as the generic field-write path, but each kind first tries an
    /// int64 fast patch with the known new value. It falls back to a full refresh only when that
    /// attempt returns false. Unlike the generic path, typed and compound indexes are decided
    /// separately.
    /// </summary>
    private static void PatchSecondaryIndexesAfterInt64FieldWrite(
        LorrovexInMemoryDatabaseState state,
        string collectionName,
        string documentId,
        LorrovexStoredDocument updated,
        string fieldName,
        long newInt64Value)
    {
        var definitions = state.SecondaryIndexDefinitions;

        if (LorrovexSecondaryIndexDefinitionWire.HasEquality(definitions, collectionName, fieldName))
        {
            if (!state.SecondaryIndexes.TryOnPatchInt64Equality(
                    collectionName,
                    documentId,
                    fieldName,
                    newInt64Value,
                    definitions,
                    state.Directory))
            {
                // The fast equality patch declined, so the entry is rebuilt from the updated
                // document's element.
                state.SecondaryIndexes.OnPatch(
                    state,
                    collectionName,
                    documentId,
                    updated.Element,
                    fieldName,
                    definitions);
            }
        }

        if (LorrovexSecondaryIndexDefinitionWire.HasTypedInt64(definitions, collectionName, fieldName))
        {
            if (!state.TypedInt64Indexes.TryOnPatchInt64Field(
                    collectionName,
                    documentId,
                    fieldName,
                    newInt64Value,
                    definitions,
                    state.Directory))
            {
                state.TypedInt64Indexes.OnUpsertUtf8(
                    collectionName,
                    documentId,
                    updated.Utf8Payload,
                    definitions,
                    state.Directory);
            }
        }

        // Compound work is skipped unless a compound definition on this collection touches the
        // field.
        if (!LorrovexSecondaryIndexDefinitionWire.HasCompoundTouchingField(definitions, collectionName, fieldName))
        {
            return;
        }

        // TryOnPatchInt64SortField is tried first; a false result rebuilds the compound entries
        // from the full payload.
        if (!state.CompoundIndexes.TryOnPatchInt64SortField(
                collectionName,
                documentId,
                fieldName,
                newInt64Value,
                definitions,
                state.Directory))
        {
            state.CompoundIndexes.OnUpsertUtf8(
                collectionName,
                documentId,
                updated.Utf8Payload,
                definitions,
                state.Directory);
        }
    }

    /// <summary>
    /// Discards TryDelete's result, so deleting a missing document is silent instead of an error.
    /// </summary>
    public static void Delete(LorrovexInMemoryDatabaseState state, string collectionName, string documentId)
    {
        TryDelete(state, collectionName, documentId);
    }

    /// <summary>
    /// Removes a document without throwing when absent. Used by index replay and rollback after journals can reference
    /// deletes that never landed on primary (for example crash between journal sync and primary write).
    /// </summary>
    public static bool TryDelete(LorrovexInMemoryDatabaseState state, string collectionName, string documentId)
    {
        ArgumentNullException.ThrowIfNull(state);

        // A document counts as present if it is in a materialized bucket or, when a directory is
        // attached, listed there. Only when neither holds does the call return false with nothing
        // changed.
        var hadMaterializedBucket = state.Collections.TryGetValue(collectionName, out var collection)
            && collection.ContainsKey(documentId);
        Dictionary<string, LorrovexStoredDocument>? bucket = null;
        if (hadMaterializedBucket)
        {
            // The writable bucket is fetched before any change, and the removal below goes through
            // it.
            bucket = state.WritableCollectionBucket(collectionName)!;
        }

        var presentInDirectory = state.Directory is not null && state.Directory.Contains(collectionName, documentId);
        if (!hadMaterializedBucket && !presentInDirectory)
        {
            return false;
        }

        // Equality, typed and compound entries are removed while the document is still in its
        // bucket and in the directory; both are cleared only afterwards.
        state.SecondaryIndexes.OnDelete(
            collectionName,
            documentId,
            state.SecondaryIndexDefinitions,
            state.Directory);
        state.TypedInt64Indexes.OnDelete(
            collectionName,
            documentId,
            state.SecondaryIndexDefinitions,
            state.Directory);
        state.CompoundIndexes.OnDelete(
            collectionName,
            documentId,
            state.SecondaryIndexDefinitions,
            state.Directory);
        // Sorted keys are maintained only without a directory, matching the upsert paths.
        if (state.Directory is null)
        {
            state.SortedKeys.OnDelete(collectionName, documentId);
        }

        if (hadMaterializedBucket && bucket is not null)
        {
            bucket.Remove(documentId);
            // An emptied bucket is dropped from Collections only when no directory is attached;
            // with a directory, the empty bucket stays.
            if (bucket.Count == 0 && state.Directory is null)
            {
                state.Collections.Remove(collectionName);
            }
        }

        // Directory, spatial, vector and hot-column entries are cleared last. The method then
        // returns true, even when the document existed only in the directory.
        state.Directory?.RemoveDocument(collectionName, documentId);
        state.SpatialIndexes.RemoveDocument(collectionName, documentId);
        state.VectorIndexes.RemoveDocument(collectionName, documentId);
        state.HotColumns.RemoveDocument(collectionName, documentId);
        return true;
    }
}
