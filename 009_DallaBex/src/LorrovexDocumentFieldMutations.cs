/*
 * Edits one field of a stored document by patching its UTF-8 JSON bytes, then brings the page
 * store, hot-column cache and indexes in line with the patched copy. Every public method checks
 * state, notes the document as superseded, hydrates it or throws DocumentNotFound, and patches the
 * bytes. It then wraps the bytes with WithUtf8Payload and puts the result back under the same id.
 * Only SetBoolField can stop before the put. Int64 writes pass the new number to the indexes' Try
 * patch methods first; other writes go to the payload-based index paths.
 */
using System.Text.Json;

namespace DallaBex;

/// <summary>Hot-column targeted UTF-8 field edits without full document JSON round-trips when possible.</summary>
internal static class LorrovexDocumentFieldMutations
{
    /// <summary>
    /// Adds delta to an int64 field. The value PatchInt64Field reports through int64AfterAdd, not
    /// delta itself, is what the hot column and the indexes receive.
    /// </summary>
    internal static void IncrementField(
        LorrovexInMemoryDatabaseState state,
        string collectionName,
        string documentId,
        string fieldName,
        long delta)
    {
        ArgumentNullException.ThrowIfNull(state);
        LorrovexPackedLocatorGarbage.NoteSuperseded(state, collectionName, documentId);
        LorrovexStoredDocument current = RequireHydrated(state, collectionName, documentId);

        byte[] patched = LorrovexUtf8JsonFieldAccess.PatchInt64Field(current.Utf8Payload, fieldName, delta, out long int64AfterAdd);
        LorrovexStoredDocument updated = current.WithUtf8Payload(patched);
        state.Pages.Put(collectionName, documentId, updated, state.Directory);
        // Stores the post-edit number so the hot-column entry matches what the patched payload now
        // holds.
        state.HotColumns.Set(collectionName, documentId, fieldName, int64AfterAdd);
        PatchSecondaryIndexesAfterInt64FieldWrite(state, collectionName, documentId, updated, fieldName, int64AfterAdd);
    }

    /// <summary>
    /// Writes a JSON boolean. Unlike the int64 and string setters, it leaves the field's hot-column
    /// entry untouched.
    /// </summary>
    internal static void SetBoolField(
        LorrovexInMemoryDatabaseState state,
        string collectionName,
        string documentId,
        string fieldName,
        bool value)
    {
        ArgumentNullException.ThrowIfNull(state);
        LorrovexPackedLocatorGarbage.NoteSuperseded(state, collectionName, documentId);
        LorrovexStoredDocument current = RequireHydrated(state, collectionName, documentId);
        byte[]? patched = LorrovexUtf8JsonFieldAccess.PatchBoolFieldIfChanged(current.Utf8Payload, fieldName, value);
        // A null result from PatchBoolFieldIfChanged ends the call here, with no Put and no index
        // work.
        if (patched is null)
        {
            return;
        }

        LorrovexStoredDocument updated = current.WithUtf8Payload(patched);
        state.Pages.Put(collectionName, documentId, updated, state.Directory);
        PatchSecondaryIndexesAfterFieldWrite(state, collectionName, documentId, updated, fieldName);
    }

    /// <summary>
    /// Overwrites an int64 field. Unlike IncrementField, the caller's value goes to the hot column
    /// and the indexes exactly as given.
    /// </summary>
    internal static void SetInt64Field(
        LorrovexInMemoryDatabaseState state,
        string collectionName,
        string documentId,
        string fieldName,
        long value)
    {
        ArgumentNullException.ThrowIfNull(state);
        LorrovexPackedLocatorGarbage.NoteSuperseded(state, collectionName, documentId);
        LorrovexStoredDocument current = RequireHydrated(state, collectionName, documentId);

        byte[] patched = LorrovexUtf8JsonFieldAccess.PatchSetInt64Field(current.Utf8Payload, fieldName, value);
        LorrovexStoredDocument updated = current.WithUtf8Payload(patched);
        state.Pages.Put(collectionName, documentId, updated, state.Directory);
        state.HotColumns.Set(collectionName, documentId, fieldName, value);
        PatchSecondaryIndexesAfterInt64FieldWrite(state, collectionName, documentId, updated, fieldName, value);
    }

    /// <summary>
    /// The hot-column entry is removed rather than updated, since HotColumns.Set takes only a long
    /// and the field now holds a string.
    /// </summary>
    internal static void SetStringField(
        LorrovexInMemoryDatabaseState state,
        string collectionName,
        string documentId,
        string fieldName,
        string value)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(value);
        LorrovexPackedLocatorGarbage.NoteSuperseded(state, collectionName, documentId);
        LorrovexStoredDocument current = RequireHydrated(state, collectionName, documentId);
        byte[] patched = LorrovexUtf8JsonFieldAccess.PatchSetStringField(current.Utf8Payload, fieldName, value);
        LorrovexStoredDocument updated = current.WithUtf8Payload(patched);
        state.Pages.Put(collectionName, documentId, updated, state.Directory);
        state.HotColumns.RemoveField(collectionName, documentId, fieldName);
        PatchSecondaryIndexesAfterFieldWrite(state, collectionName, documentId, updated, fieldName);
    }

    /// <summary>
    /// Removes a top-level field. Its hot-column entry is dropped too, and the index step is given
    /// the patched document, which lacks the field.
    /// </summary>
    internal static void UnsetField(
        LorrovexInMemoryDatabaseState state,
        string collectionName,
        string documentId,
        string fieldName)
    {
        ArgumentNullException.ThrowIfNull(state);
        LorrovexPackedLocatorGarbage.NoteSuperseded(state, collectionName, documentId);
        LorrovexStoredDocument current = RequireHydrated(state, collectionName, documentId);
        byte[] patched = LorrovexUtf8JsonFieldAccess.PatchUnsetTopLevelField(current.Utf8Payload, fieldName);
        LorrovexStoredDocument updated = current.WithUtf8Payload(patched);
        state.Pages.Put(collectionName, documentId, updated, state.Directory);
        state.HotColumns.RemoveField(collectionName, documentId, fieldName);
        PatchSecondaryIndexesAfterFieldWrite(state, collectionName, documentId, updated, fieldName);
    }

    /// <summary>
    /// A null from HydrateForMutation becomes a DocumentNotFound exception naming the id, so no
    /// caller goes on to patch a missing document.
    /// </summary>
    private static LorrovexStoredDocument RequireHydrated(
        LorrovexInMemoryDatabaseState state,
        string collectionName,
        string documentId)
    {
        return state.HydrateForMutation(collectionName, documentId)
               ?? throw new LorrovexPersistenceException(
                   LorrovexPersistenceErrorCode.DocumentNotFound,
                   $"Document '{documentId}' not found.");
    }

    /// <summary>
    /// Index sync for non-int64 writes. Equality indexes on the field are patched from the parsed
    /// Element of the updated document.
    /// </summary>
    private static void PatchSecondaryIndexesAfterFieldWrite(
        LorrovexInMemoryDatabaseState state,
        string collectionName,
        string documentId,
        LorrovexStoredDocument updated,
        string fieldName)
    {
        IReadOnlyList<LorrovexSecondaryIndexDefinitionWire> defs = state.SecondaryIndexDefinitions;
        if (LorrovexSecondaryIndexDefinitionWire.HasEquality(defs, collectionName, fieldName))
        {
            state.SecondaryIndexes.OnPatch(state, collectionName, documentId, updated.Element, fieldName, defs);
        }

        // One condition drives both calls. For example, a field used only by a compound index
        // still reruns the typed int64 upsert for this document.
        if (LorrovexSecondaryIndexDefinitionWire.HasTypedInt64(defs, collectionName, fieldName) ||
            LorrovexSecondaryIndexDefinitionWire.HasCompoundTouchingField(defs, collectionName, fieldName))
        {
            state.TypedInt64Indexes.OnUpsertUtf8(collectionName, documentId, updated.Utf8Payload, defs, state.Directory);
            state.CompoundIndexes.OnUpsertUtf8(collectionName, documentId, updated.Utf8Payload, defs, state.Directory);
        }
    }

    /// <summary>
    /// Index sync for int64 writes, where newInt64Value is the field's value after the edit. Each
    /// index family first tries a targeted patch with that number; a false result sends that family
    /// to a rebuild from the patched document instead.
    /// </summary>
    private static void PatchSecondaryIndexesAfterInt64FieldWrite(
        LorrovexInMemoryDatabaseState state,
        string collectionName,
        string documentId,
        LorrovexStoredDocument updated,
        string fieldName,
        long newInt64Value)
    {
        IReadOnlyList<LorrovexSecondaryIndexDefinitionWire> defs = state.SecondaryIndexDefinitions;
        // TryOnPatchInt64Equality runs only when an equality index covers the field. OnPatch runs
        // only when that try returns false.
        if (LorrovexSecondaryIndexDefinitionWire.HasEquality(defs, collectionName, fieldName) &&
            !state.SecondaryIndexes.TryOnPatchInt64Equality(
                collectionName,
                documentId,
                fieldName,
                newInt64Value,
                defs,
                state.Directory))
        {
            state.SecondaryIndexes.OnPatch(state, collectionName, documentId, updated.Element, fieldName, defs);
        }

        // Same try-then-fallback shape for typed int64 indexes. On false, OnUpsertUtf8 reindexes
        // this document from its full payload.
        if (LorrovexSecondaryIndexDefinitionWire.HasTypedInt64(defs, collectionName, fieldName) &&
            !state.TypedInt64Indexes.TryOnPatchInt64Field(
                collectionName,
                documentId,
                fieldName,
                newInt64Value,
                defs,
                state.Directory))
        {
            state.TypedInt64Indexes.OnUpsertUtf8(collectionName, documentId, updated.Utf8Payload, defs, state.Directory);
        }

        // Compound indexes are handled last, and only when a definition involves the field. This
        // return skips both the try and the fallback.
        if (!LorrovexSecondaryIndexDefinitionWire.HasCompoundTouchingField(defs, collectionName, fieldName))
        {
            return;
        }

        // When the sort-field patch declines, this document's compound entries are rebuilt from
        // the full payload.
        if (!state.CompoundIndexes.TryOnPatchInt64SortField(
                collectionName,
                documentId,
                fieldName,
                newInt64Value,
                defs,
                state.Directory))
        {
            state.CompoundIndexes.OnUpsertUtf8(collectionName, documentId, updated.Utf8Payload, defs, state.Directory);
        }
    }
}
