/*
 * Records a document's previous packed blob as garbage before its locator is replaced or dropped,
 * checking the directory first and the page slot second.
 */
namespace DallaBex;

/// <summary>Updates packed-blob garbage when a primary locator is superseded or removed.</summary>
internal static class LorrovexPackedLocatorGarbage
{
    internal static void NoteSuperseded(
        LorrovexInMemoryDatabaseState state,
        string collectionName,
        string documentId)
    {
        if (state.Directory is { } directory &&
            directory.TryGetBlob(collectionName, documentId, out var oldBlob) &&
            oldBlob.Length > 0)
        {
            state.NotePackedBlobGarbage(oldBlob);
            // Returning here means the page slot is only consulted when the directory holds no
            // non-empty blob for this document.
            return;
        }

        if (state.Pages.TryGetSlot(collectionName, documentId, out var oldSlot) &&
            oldSlot is not null &&
            oldSlot.TryGetLocatorBlob(out var page2Blob) &&
            page2Blob.Length > 0)
        {
            state.NotePackedBlobGarbage(page2Blob);
        }
    }
}
