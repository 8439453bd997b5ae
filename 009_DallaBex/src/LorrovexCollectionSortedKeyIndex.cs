/*
 * Keeps, per collection, an ordinally sorted set of document IDs and answers range queries over it
 * (inclusive min, exclusive max) as an ascending list, a count, or a descending page.
 * RebuildFromState replaces all sets from the merged state, and OnUpsert and OnDelete keep them in
 * step afterwards. Each range method takes a GetViewBetween view, whose bounds are both inclusive,
 * and then excludes the maximum itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DallaBex;

/// <summary>
/// Per-collection ordinally sorted <see cref="string"/> entries for range scans
/// (inclusive min, exclusive max) in ascending and descending order.
/// Rebuilt from <see cref="LorrovexInMemoryDatabaseState"/> and maintained on upserts and deletes.
/// </summary>
internal sealed class LorrovexCollectionSortedKeyIndex
{
    // Key = collection name, Value = sorted set of document IDs in that collection.
    private readonly Dictionary<string, SortedSet<string>> _sortedByCollection =
        new(StringComparer.Ordinal);

    internal void Clear() => _sortedByCollection.Clear();

    internal void RebuildFromState(LorrovexInMemoryDatabaseState state)
    {
        // Clearing first drops sets for collections that no longer exist in the state.
        Clear();
        foreach (var cName in state.EnumerateCollectionNamesMerged())
        {
            var docIds = state.EnumerateDocumentIdsMerged(cName, null, null, int.MaxValue);
            _sortedByCollection[cName] = new SortedSet<string>(docIds, StringComparer.Ordinal);
        }
    }

    internal void OnUpsert(string collectionName, string documentId)
    {
        var collectionSet = GetOrCreate(collectionName);
        collectionSet.Add(documentId);
    }

    internal void OnDelete(string collectionName, string documentId)
    {
        // A delete for an unknown collection does nothing. Emptied sets stay in the dictionary,
        // which is why the range methods also check Count == 0.
        if (_sortedByCollection.TryGetValue(collectionName, out var collectionSet))
        {
            collectionSet.Remove(documentId);
        }
    }

    /// <summary>Inclusive min, exclusive max (ordinal), sorted; empty if nothing in range.</summary>
    internal IReadOnlyList<string> EnumerateKeyRange(
        string collectionName,
        string minInclusive,
        string? maxExclusive)
    {
        if (!_sortedByCollection.TryGetValue(collectionName, out var lexicographicSet) ||
            lexicographicSet.Count == 0)
        {
            return Array.Empty<string>();
        }

        var lo = minInclusive ?? string.Empty;
        // "\uFFFF" serves as the upper bound when no maximum is given.
        var hi = maxExclusive ?? "\uFFFF";
        // This view includes hi when hi is present in the set, so the loop below stops at
        // maxExclusive.
        var between = lexicographicSet.GetViewBetween(lo, hi);
        if (maxExclusive is null)
        {
            return between.ToArray();
        }

        var result = new List<string>();
        foreach (var k in between)
        {
            if (string.CompareOrdinal(k, maxExclusive) >= 0)
                break;
            result.Add(k);
        }

        return result;
    }

    internal int CountKeyRange(string collectionName, string minInclusive, string? maxExclusive)
    {
        if (!_sortedByCollection.TryGetValue(collectionName, out var lexSorted) || lexSorted.Count == 0)
            return 0;
        var lo = minInclusive ?? string.Empty;
        var hi = maxExclusive ?? "\uFFFF";
        var between = lexSorted.GetViewBetween(lo, hi);
        if (maxExclusive is null)
            return between.Count;
        // The view includes maxExclusive if it is stored. For example, with {a, b, c}, min "a" and
        // max "c", the view holds three keys and the result is 2.
        return between.Contains(maxExclusive) ? between.Count - 1 : between.Count;
    }

    /// <summary>Descending key order, bounded retrieval (inclusive min, exclusive max).</summary>
    internal IReadOnlyList<string> EnumerateKeyRangeDescending(
        string collectionName,
        string minInclusive,
        string? maxExclusive,
        int skip,
        int limit)
    {
        if (limit <= 0)
            return Array.Empty<string>();
        if (skip < 0) skip = 0;
        // Counting first lets the method work out which ascending positions form the requested
        // descending page.
        var matchCount = CountKeyRange(collectionName, minInclusive, maxExclusive);
        if (matchCount == 0 || skip >= matchCount)
            return Array.Empty<string>();

        // The set is looked up again because CountKeyRange does not hand it back.
        if (!_sortedByCollection.TryGetValue(collectionName, out var lexSorted))
            return Array.Empty<string>();
        var lo = minInclusive ?? string.Empty;
        var hi = maxExclusive ?? "\uFFFF";
        var between = lexSorted.GetViewBetween(lo, hi);
        // For example, with 10 matches, skip 2 and limit 3: startIx is 5 and take is 3. Ascending
        // positions 5, 6 and 7 are collected and then reversed, which skips the two largest keys.
        // If skip plus limit exceeds the match count, startIx clamps to 0 and take shrinks to
        // matchCount minus skip.
        var startIx = matchCount - skip - limit;
        if (startIx < 0) startIx = 0;
        var take = Math.Min(limit, matchCount - skip);
        var result = new List<string>(take);
        var ix = 0;
        foreach (var s in between)
        {
            if (maxExclusive is not null && string.CompareOrdinal(s, maxExclusive) >= 0)
                break;
            if (ix++ < startIx)
                continue;
            result.Add(s);
            if (result.Count >= take)
                break;
        }

        // Keys are collected in ascending order, so they are reversed to give the descending
        // result.
        result.Reverse();
        return result;
    }

    private SortedSet<string> GetOrCreate(string collectionName)
    {
        if (!_sortedByCollection.TryGetValue(collectionName, out var set))
        {
            set = new SortedSet<string>(StringComparer.Ordinal);
            _sortedByCollection[collectionName] = set;
        }

        return set;
    }
}
