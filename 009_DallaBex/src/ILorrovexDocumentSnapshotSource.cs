/*
 * Four copy methods split two ways: ids alone or full rows, and the whole collection or a
 * secondary-index match.
 */
namespace DallaBex;

/// <summary>Sorted id and row snapshots copied under the read lock, for the batch streams in <c>Query</c>.</summary>
internal interface ILorrovexDocumentSnapshotSource
{
    List<string> CopySortedDocumentIdsUnderReadLock(string collectionName);

    List<string> CopySortedSecondaryIndexMatchIdsUnderReadLock(
        string collectionName,
        string topLevelJsonPropertyName,
        LorrovexIndexedFieldQuery query);

    /// <summary>
    /// Rows pair each id with an int field version token; includeUtf8Bodies decides whether bodies
    /// are copied, which is why the byte array is nullable.
    /// </summary>
    List<(string DocumentId, int FieldVersionToken, byte[]? Utf8JsonObject)> CopySortedPrimaryKeySnapshotRowsUnderReadLock(
        string collectionName,
        bool includeUtf8Bodies);

    List<(string DocumentId, int FieldVersionToken, byte[]? Utf8JsonObject)> CopySortedSecondaryIndexMatchSnapshotRowsUnderReadLock(
        string collectionName,
        string topLevelJsonPropertyName,
        LorrovexIndexedFieldQuery query,
        bool includeUtf8Bodies);
}
