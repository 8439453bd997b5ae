/*
 * Deletes one document from the in-memory state and reports whether anything existed to delete. It
 * first records the packed locator as superseded, even when the document turns out to be absent.
 * Secondary, typed Int64 and compound indexes are updated while the page slot and directory row
 * still exist. Then the page slot, directory row, spatial, vector and hot-column entries are
 * removed.
 */
namespace DallaBex;

/// <summary>Delete path after packed locator superseded work.</summary>
internal static class LorrovexDocumentDeleteMutations
{
    internal static void Delete(LorrovexInMemoryDatabaseState state, string collectionName, string documentId) =>
        _ = TryDelete(state, collectionName, documentId);

    internal static bool TryDelete(LorrovexInMemoryDatabaseState state, string collectionName, string documentId)
    {
        ArgumentNullException.ThrowIfNull(state);
        // This runs before the existence check, so it happens even when false is returned.
        LorrovexPackedLocatorGarbage.NoteSuperseded(state, collectionName, documentId);

        bool hasPageSlot = state.Pages.ContainsSlot(collectionName, documentId);
        bool hasDirectoryRow = state.Directory is not null && state.Directory.Contains(collectionName, documentId);
        if (!hasPageSlot && !hasDirectoryRow)
            return false;

        state.SecondaryIndexes.OnDelete(collectionName, documentId, state.SecondaryIndexDefinitions, state.Directory);
        state.TypedInt64Indexes.OnDelete(collectionName, documentId, state.SecondaryIndexDefinitions, state.Directory);
        state.CompoundIndexes.OnDelete(collectionName, documentId, state.SecondaryIndexDefinitions, state.Directory);
        // Sorted keys are maintained here only when no directory is present.
        if (state.Directory is null)
            state.SortedKeys.OnDelete(collectionName, documentId);

        // The flag passed is true only when there is no directory.
        state.Pages.RemoveSlot(collectionName, documentId, state.Directory is null);
        state.Directory?.RemoveDocument(collectionName, documentId);
        state.SpatialIndexes.RemoveDocument(collectionName, documentId, state.Directory);
        state.VectorIndexes.RemoveDocument(collectionName, documentId, state.Directory);
        state.HotColumns.RemoveDocument(collectionName, documentId);
        return true;
    }
}
