/*
 * Builds per-key buckets for an equality GROUP BY on one field, either counts only or counts with
 * a sum of a second field. Group keys and id sets come from a document directory when one is
 * given, and only otherwise from an in-memory postings map. Buckets are built in parallel into
 * per-index array slots and then copied into the output list. Sums are read per id from hot
 * columns, then typed Int64 indexes for the in-memory path, and finally from the JSON payload.
 */
namespace DallaBex;

/// <summary>Equality GROUP BY from directory or HAMT RAM postings (parallel tail).</summary>
internal static class LorrovexSecondaryIndexAggregation
{
    /// <summary>
    /// Returns false when nothing can be grouped; buckets is then an empty list, never null.
    /// </summary>
    internal static bool TryCounts(
        string collectionName,
        string fieldName,
        LorrovexDocumentDirectory? directory,
        IReadOnlyDictionary<string, HashSet<string>>? ramPostings,
        out List<LorrovexAggregationBucket> buckets)
    {
        buckets = new List<LorrovexAggregationBucket>();
        // A directory takes precedence: if it yields no groups the call returns false even when
        // in-memory postings exist.
        if (directory is not null)
        {
            var groups = directory.CollectEqualityGroups(collectionName, fieldName);
            if (groups.Count == 0)
            {
                return false;
            }

            buckets = new List<LorrovexAggregationBucket>(groups.Count);
            foreach (var (key, ids) in groups)
            {
                // The third bucket value is 0 because only counts are computed here.
                buckets.Add(new LorrovexAggregationBucket(key, ids.Count, 0));
            }

            // Directory buckets keep the order returned by CollectEqualityGroups and are not
            // sorted here.
            return true;
        }

        if (ramPostings is null || ramPostings.Count == 0)
        {
            return false;
        }

        // Copying to an array gives stable indexes, so each parallel iteration writes only its own
        // slot.
        var postings = ramPostings.ToArray();
        var local = new LorrovexAggregationBucket[postings.Length];
        Parallel.For(0, postings.Length, new ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount }, i =>
        {
            var (key, idSet) = postings[i];
            local[i] = new LorrovexAggregationBucket(key, idSet.Count, 0);
        });
        buckets.AddRange(local);
        // Dictionary order is not defined, so the in-memory buckets are sorted by key with an
        // ordinal comparison.
        buckets.Sort((a, b) => string.CompareOrdinal(a.Key, b.Key));
        return true;
    }

    internal static bool TrySums(
        LorrovexInMemoryDatabaseState state,
        string collectionName,
        string groupField,
        string sumField,
        LorrovexDocumentDirectory? directory,
        IReadOnlyDictionary<string, HashSet<string>>? ramPostings,
        out List<LorrovexAggregationBucket> buckets)
    {
        buckets = new List<LorrovexAggregationBucket>();
        if (directory is not null)
        {
            var groups = directory.CollectEqualityGroups(collectionName, groupField);
            if (groups.Count == 0)
            {
                return false;
            }

            var dirBuckets = new LorrovexAggregationBucket[groups.Count];
            Parallel.For(0, groups.Count, new ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount }, i =>
            {
                var (bucketKey, ids) = groups[i];
                // The directory path skips the typed Int64 index lookup when summing.
                dirBuckets[i] = new LorrovexAggregationBucket(bucketKey, ids.Count, SumIds(state, collectionName, sumField, ids, typedLane: false));
            });
            buckets.AddRange(dirBuckets);
            return true;
        }

        if (ramPostings is null || ramPostings.Count == 0)
        {
            return false;
        }

        var rows = ramPostings.ToArray();
        var local = new LorrovexAggregationBucket[rows.Length];
        Parallel.For(0, rows.Length, new ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount }, i =>
        {
            var (key, idSet) = rows[i];
            local[i] = new LorrovexAggregationBucket(key, idSet.Count, SumIds(state, collectionName, sumField, idSet, typedLane: true));
        });
        buckets.AddRange(local);
        buckets.Sort((a, b) => string.CompareOrdinal(a.Key, b.Key));
        return true;
    }

    /// <summary>
    /// Adds the sumField value of every id, trying the hot column first, then the typed Int64 index
    /// when typedLane is set, then the document's JSON payload. An id found in none of these, or
    /// missing its document, adds nothing, so the sum for an empty set is 0.
    /// </summary>
    private static long SumIds(
        LorrovexInMemoryDatabaseState state,
        string collectionName,
        string sumField,
        IEnumerable<string> ids,
        bool typedLane)
    {
        long sum = 0;
        foreach (var id in ids)
        {
            if (state.HotColumns.TryGet(collectionName, id, sumField, out var hot))
            {
                sum += hot;
                continue;
            }

            if (typedLane && state.TypedInt64Indexes.TryGet(collectionName, sumField, id, out var typed))
            {
                sum += typed;
                continue;
            }

            var document = state.TryGetDocument(collectionName, id);
            if (document is not null && LorrovexUtf8JsonFieldAccess.TryReadInt64(document.Utf8Payload, sumField, out var value))
            {
                sum += value;
            }
        }

        return sum;
    }
}
