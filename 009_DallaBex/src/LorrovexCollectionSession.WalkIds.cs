/*
 * Lists document ids for this collection, each method a direct pass-through to a database call
 * bound to the collection name.
 */
namespace DallaBex;

public sealed partial class LorrovexCollectionSession
{
    public IReadOnlyList<string> EnumerateDocumentIds()
    {
        return _database.EnumerateIdsUnderLock(_collectionName);
    }

    /// <summary>
    /// Returns the database's sequence as it is, where EnumerateDocumentIds returns a read-only
    /// list.
    /// </summary>
    public IEnumerable<string> EnumerateDocumentIdsStreaming()
    {
        return _database.EnumerateIdsStreaming(_collectionName);
    }

    public IReadOnlyList<string> EnumerateDocumentIdsInKeyRange(string minInclusive, string maxExclusive)
    {
        return _database.EnumerateIdsInKeyRangeUnderReadLock(_collectionName, minInclusive, maxExclusive);
    }

    public int CountDocumentIdsInKeyRange(string minInclusive, string maxExclusive) =>
        _database.CountIdsInKeyRangeUnderReadLock(_collectionName, minInclusive, maxExclusive);

    /// <summary>
    /// Only this range query takes a nullable lower bound, and it adds skip and limit for paging.
    /// </summary>
    public IReadOnlyList<string> EnumerateDocumentIdsInKeyRangeDescending(
            string? minInclusive,
            string maxExclusive,
            int skip,
            int limit) =>
        _database.EnumerateIdsInKeyRangeDescendingUnderReadLock(_collectionName, minInclusive, maxExclusive, skip, limit);

    public IReadOnlyList<string> EnumerateDocumentIdsWithPrefix(string prefix)
    {
        ArgumentNullException.ThrowIfNull(prefix);
        return _database.EnumerateIdsWithPrefixUnderReadLock(_collectionName, prefix);
    }
}
