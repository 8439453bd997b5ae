/*
 * Forwards id and row snapshot reads to the read kernel. The ILorrovexDocumentSnapshotSource
 * members are implemented explicitly, so they are reachable only through that interface. The rest
 * are internal helpers used inside the assembly. No member checks disposal or arguments at this
 * level.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace DallaBex;

public sealed partial class LorrovexDatabase
{
    internal LorrovexStoredDocument? TryGetStoredUnderLock(string collectionName, string documentId)
        => _readKernel.TryGetStoredUnderLock(collectionName, documentId);

    internal IReadOnlyList<string> EnumerateIdsUnderLock(string collectionName)
        => _readKernel.EnumerateIdsUnderLock(collectionName);

    internal IEnumerable<string> EnumerateIdsStreaming(string collectionName)
        => _readKernel.EnumerateIdsStreaming(collectionName);

    /// <summary>Copies a sorted id snapshot of the collection under the read lock.</summary>
    List<string> ILorrovexDocumentSnapshotSource.CopySortedDocumentIdsUnderReadLock(string collectionName)
        => _readKernel.CopySortedDocumentIdsUnderReadLock(collectionName);

    /// <summary>
    /// Same as the sorted id copy, restricted to ids matching the secondary index query.
    /// </summary>
    List<string> ILorrovexDocumentSnapshotSource.CopySortedSecondaryIndexMatchIdsUnderReadLock(
        string collectionName,
        string topLevelJsonPropertyName,
        LorrovexIndexedFieldQuery query)
        => _readKernel.CopySortedSecondaryIndexMatchIdsUnderReadLock(collectionName, topLevelJsonPropertyName, query);

    /// <summary>
    /// Each row carries the id, a field version token and a nullable UTF-8 body; includeUtf8Bodies
    /// controls whether bodies are requested from the kernel.
    /// </summary>
    List<(string DocumentId, int FieldVersionToken, byte[]? Utf8JsonObject)> ILorrovexDocumentSnapshotSource.CopySortedPrimaryKeySnapshotRowsUnderReadLock(
        string collectionName,
        bool includeUtf8Bodies)
        => _readKernel.CopySortedPrimaryKeySnapshotRowsUnderReadLock(collectionName, includeUtf8Bodies);

    /// <summary>
    /// Row form of the index-matched snapshot, with the same nullable body slot.
    /// </summary>
    List<(string DocumentId, int FieldVersionToken, byte[]? Utf8JsonObject)> ILorrovexDocumentSnapshotSource.CopySortedSecondaryIndexMatchSnapshotRowsUnderReadLock(
        string collectionName,
        string topLevelJsonPropertyName,
        LorrovexIndexedFieldQuery query,
        bool includeUtf8Bodies)
        => _readKernel.CopySortedSecondaryIndexMatchSnapshotRowsUnderReadLock(collectionName, topLevelJsonPropertyName, query, includeUtf8Bodies);

    /// <summary>
    /// The parameter names mark the range as inclusive at the minimum and exclusive at the maximum.
    /// </summary>
    internal IReadOnlyList<string> EnumerateIdsInKeyRangeUnderReadLock(string collectionName, string minInclusive, string maxExclusive)
        => _readKernel.EnumerateIdsInKeyRangeUnderReadLock(collectionName, minInclusive, maxExclusive);

    internal int CountIdsInKeyRangeUnderReadLock(string collectionName, string minInclusive, string maxExclusive)
        => _readKernel.CountIdsInKeyRangeUnderReadLock(collectionName, minInclusive, maxExclusive);

    /// <summary>
    /// Descending variant, with skip and limit handled by the read kernel.
    /// </summary>
    internal IReadOnlyList<string> EnumerateIdsInKeyRangeDescendingUnderReadLock(string collectionName, string minInclusive, string maxExclusive, int skip, int limit)
        => _readKernel.EnumerateIdsInKeyRangeDescendingUnderReadLock(collectionName, minInclusive, maxExclusive, skip, limit);

    /// <summary>
    /// Returns ids that start with the given prefix, under the read lock.
    /// </summary>
    internal IReadOnlyList<string> EnumerateIdsWithPrefixUnderReadLock(string collectionName, string prefix)
        => _readKernel.EnumerateIdsWithPrefixUnderReadLock(collectionName, prefix);
}
