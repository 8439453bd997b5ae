/*
 * Writes whole documents into the in-memory state, either from a JsonElement or from UTF-8 bytes.
 * Both paths note the superseded locator, put the document and learn whether the id is new, and
 * update sorted keys only when there is no Directory. They then harvest top-level int64 values
 * into hot columns and update the indexes. The UTF-8 path can skip the harvest and the index work
 * through flags.
 */
using System.Runtime.InteropServices;
using System.Text.Json;

namespace DallaBex;

/// <summary>Primitive locator updates: upsert paths and superseded accounting for stale spool placements.</summary>
internal static class LorrovexDocumentPlaceMutations
{
    internal static void Upsert(
        LorrovexInMemoryDatabaseState state,
        string collectionName,
        string documentId,
        JsonElement document)
    {
        ArgumentNullException.ThrowIfNull(state);
        LorrovexPackedLocatorGarbage.NoteSuperseded(state, collectionName, documentId);
        LorrovexStoredDocument storedDocument = LorrovexStoredDocument.FromIncoming(document);
        // wasNew comes from Put and is passed to the secondary and compound index upserts.
        bool wasNew = state.Pages.Put(collectionName, documentId, storedDocument, state.Directory);
        // Sorted keys are maintained here only when state.Directory is null.
        if (state.Directory is null)
        {
            state.SortedKeys.OnUpsert(collectionName, documentId);
        }

        LorrovexUtf8JsonFieldAccess.HarvestTopLevelInt64(
            storedDocument.Utf8Payload,
            collectionName,
            documentId,
            state.HotColumns);
        state.SecondaryIndexes.OnUpsert(
            state,
            collectionName,
            documentId,
            storedDocument.Element,
            state.SecondaryIndexDefinitions,
            wasNew);
        state.CompoundIndexes.OnUpsert(
            collectionName,
            documentId,
            storedDocument.Element,
            state.SecondaryIndexDefinitions,
            state.Directory,
            wasNew);
        state.TypedInt64Indexes.OnUpsertUtf8(
            collectionName,
            documentId,
            storedDocument.Utf8Payload,
            state.SecondaryIndexDefinitions,
            state.Directory);
    }

    /// <summary>
    /// Returns Put's wasNew, and knownNew is forwarded to Put. When harvestHotColumns is false,
    /// Reindex is told through its last argument that harvesting was skipped.
    /// </summary>
    internal static bool UpsertUtf8(
        LorrovexInMemoryDatabaseState state,
        string collectionName,
        string documentId,
        ReadOnlyMemory<byte> utf8Payload,
        bool updateSecondaryIndexes = true,
        bool harvestHotColumns = true,
        bool knownNew = false)
    {
        ArgumentNullException.ThrowIfNull(state);
        LorrovexPackedLocatorGarbage.NoteSuperseded(state, collectionName, documentId);
        LorrovexStoredDocument storedDocument;
        // Only a Memory spanning an entire array (offset 0, count equal to the array length) hands
        // that array to FromOwnedUtf8Payload. For example, a slice starting at byte 10 of a
        // 100-byte array takes the span path instead.
        if (MemoryMarshal.TryGetArray(utf8Payload, out ArraySegment<byte> segment) &&
            segment.Array is not null &&
            segment.Offset == 0 &&
            segment.Count == segment.Array.Length)
        {
            storedDocument = LorrovexStoredDocument.FromOwnedUtf8Payload(segment.Array);
        }
        else
        {
            storedDocument = LorrovexStoredDocument.FromUtf8Payload(utf8Payload.Span);
        }

        bool wasNew = state.Pages.Put(collectionName, documentId, storedDocument, state.Directory, knownNew);
        if (state.Directory is null)
        {
            state.SortedKeys.OnUpsert(collectionName, documentId);
        }

        if (harvestHotColumns)
        {
            LorrovexUtf8JsonFieldAccess.HarvestTopLevelInt64(
                storedDocument.Utf8Payload,
                collectionName,
                documentId,
                state.HotColumns);
        }

        // With updateSecondaryIndexes false, no index is touched for this write.
        if (updateSecondaryIndexes)
        {
            LorrovexSecondaryIndexReindexer.Reindex(
                state,
                collectionName,
                documentId,
                storedDocument.Utf8Payload,
                wasNew,
                !harvestHotColumns);
        }

        return wasNew;
    }
}
