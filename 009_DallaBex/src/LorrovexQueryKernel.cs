/*
 * Answers field-filter queries and group-by aggregations over one collection, trying sources in a
 * fixed order. First comes a published read snapshot whose root pin holds an equality lane. Next
 * comes a scan of that published snapshot when no equality index covers the field. Last comes the
 * live state under its read lock, where either the secondary index answers or the documents are
 * copied out. Parallel scans and aggregations run on the copied arrays after the lock is released.
 * Unindexed finds throw unless the allowUnindexedQuery delegate returns true.
 */
namespace DallaBex;

/// <summary>Indexed and scan document queries; snapshots corpus under live lock then releases to parallel work.</summary>
internal sealed class LorrovexQueryKernel
{
    private readonly LorrovexLiveStore _live;
    /// <summary>
    /// Evaluated on each unindexed find rather than read once, so its answer can differ between
    /// calls.
    /// </summary>
    private readonly Func<bool> _allowUnindexedQuery;
    private readonly ILorrovexPersistenceInstrumentation? _instrumentation;
    private readonly Action _throwIfDisposed;

    internal LorrovexQueryKernel(
        LorrovexLiveStore live,
        Func<bool> allowUnindexedQuery,
        ILorrovexPersistenceInstrumentation? instrumentation,
        Action throwIfDisposed)
    {
        ArgumentNullException.ThrowIfNull(live);
        ArgumentNullException.ThrowIfNull(allowUnindexedQuery);
        ArgumentNullException.ThrowIfNull(throwIfDisposed);
        _live = live;
        _allowUnindexedQuery = allowUnindexedQuery;
        _instrumentation = instrumentation;
        _throwIfDisposed = throwIfDisposed;
    }

    /// <summary>
    /// Both properties read through the live store on every access; the Try helpers copy Published
    /// into a local once, so a single call works against one snapshot.
    /// </summary>
    private LorrovexInMemoryDatabaseState State => _live.State;
    private LorrovexPublishedReadSnapshot? Published => _live.Published;

    internal IReadOnlyList<string> FindDocuments(string collectionName, string fieldName, LorrovexIndexedFieldQuery query)
    {
        _throwIfDisposed();
        if (TryFindDocumentsAtPublishedPin(collectionName, fieldName, query, out var pinnedHits))
        {
            return pinnedHits;
        }

        if (TryUnindexedScanAtPublishedSnapshot(collectionName, fieldName, query, out var snapshotHits))
        {
            return snapshotHits;
        }

        KeyValuePair<string, LorrovexStoredDocument>[]? snapshot = null;
        IReadOnlyList<string>? indexedIds = null;

        _live.EnterRead();
        try
        {
            // Exists and regex predicates never use the equality index, even when one is defined,
            // so they always take the scan branch.
            var compareQuery = query is LorrovexIndexedFieldExistsQuery or LorrovexIndexedFieldRegexQuery;
            if (!compareQuery &&
                LorrovexSecondaryIndexDefinitionWire.HasEquality(State.SecondaryIndexDefinitions, collectionName, fieldName))
            {
                indexedIds = State.SecondaryIndexes.Find(collectionName, fieldName, query, State.Directory);
            }
            else
            {
                ThrowIfUnindexedForbidden(collectionName, fieldName);
                // Only id and document pairs are gathered under the lock; matching the payloads
                // waits until after ExitRead.
                snapshot = CopyScanSnapshot(State, collectionName);
            }
        }
        finally
        {
            _live.ExitRead();
        }

        // The branch above sets exactly one of indexedIds and snapshot, so the null-forgiving
        // snapshot is reached only after the scan branch ran.
        return indexedIds ?? ScanDocumentsParallel(snapshot!, fieldName, query);
    }

    internal IReadOnlyList<LorrovexAggregationBucket> Aggregate(
        string collectionName,
        string groupField,
        string? sumField)
    {
        _throwIfDisposed();
        if (TryAggregateAtPublishedPin(collectionName, groupField, sumField, out var pinnedBuckets))
        {
            return pinnedBuckets;
        }

        if (TryAggregateScanAtPublishedSnapshot(collectionName, groupField, sumField, out var snapshotBuckets))
        {
            return snapshotBuckets;
        }

        KeyValuePair<string, LorrovexStoredDocument>[]? snapshot = null;
        List<LorrovexAggregationBucket>? indexedBuckets = null;

        _live.EnterRead();
        try
        {
            // Counts come from the index when no sum field is given, and sums from
            // TryAggregateSums. If the chosen call fails, indexedBuckets stays null and the scan
            // copy below is taken under the same lock.
            if (LorrovexSecondaryIndexDefinitionWire.HasEquality(State.SecondaryIndexDefinitions, collectionName, groupField))
            {
                if (sumField is null &&
                    State.SecondaryIndexes.TryAggregateCounts(collectionName, groupField, out var counts, State.Directory))
                {
                    LorrovexQueryPlanTelemetry.Notify(
                        _instrumentation,
                        LorrovexQueryPlanId.EqualityIndexScan,
                        counts.Count);
                    indexedBuckets = counts;
                }
                else if (sumField is not null &&
                         State.SecondaryIndexes.TryAggregateSums(
                             State,
                             collectionName,
                             groupField,
                             sumField,
                             out var sums,
                             State.Directory))
                {
                    LorrovexQueryPlanTelemetry.Notify(
                        _instrumentation,
                        LorrovexQueryPlanId.EqualityIndexScan,
                        sums.Count);
                    indexedBuckets = sums;
                }
            }

            if (indexedBuckets is null)
            {
                snapshot = CopyScanSnapshot(State, collectionName);
            }
        }
        finally
        {
            _live.ExitRead();
        }

        return indexedBuckets ?? AggregateScan(snapshot!, groupField, sumField);
    }

    private bool TryFindDocumentsAtPublishedPin(
        string collectionName,
        string fieldName,
        LorrovexIndexedFieldQuery query,
        out IReadOnlyList<string> ids)
    {
        // Succeeds only when the published snapshot has a root pin, a directory and definitions,
        // the field has an equality definition, and the directory holds that lane at the pin; any
        // gap returns false so the next source is tried.
        ids = null!;
        if (query is LorrovexIndexedFieldExistsQuery or LorrovexIndexedFieldRegexQuery)
        {
            return false;
        }

        var snap = Published;
        if (snap?.RootPin is not { } pin ||
            snap.Directory is not { } directory ||
            snap.IndexDefinitions is not { } definitions)
        {
            return false;
        }

        if (!LorrovexSecondaryIndexDefinitionWire.HasEquality(definitions, collectionName, fieldName) ||
            !directory.HasEqualityLaneAtPin(pin, collectionName, fieldName))
        {
            return false;
        }

        ids = directory.FindEqualityQueryAtPin(pin, collectionName, fieldName, query);
        return true;
    }

    private bool TryAggregateAtPublishedPin(
        string collectionName,
        string groupField,
        string? sumField,
        out IReadOnlyList<LorrovexAggregationBucket> buckets)
    {
        buckets = null!;
        var snap = Published;
        if (snap is null) return false;
        if (snap.RootPin is not { } pin ||
            snap.Directory is not { } directory ||
            snap.IndexDefinitions is not { } definitions)
        {
            return false;
        }

        if (!LorrovexSecondaryIndexDefinitionWire.HasEquality(definitions, collectionName, groupField) ||
            !directory.HasEqualityLaneAtPin(pin, collectionName, groupField))
        {
            return false;
        }

        var groups = directory.CollectEqualityGroupsAtPin(pin, collectionName, groupField);
        // Zero groups returns false, leaving the later paths to build the buckets.
        if (groups.Count == 0) return false;

        var local = new LorrovexAggregationBucket[groups.Count];
        // Each group writes only its own slot of local, so the parallel loop needs no lock and
        // bucket order follows the order of groups.
        System.Threading.Tasks.Parallel.For(
            0,
            groups.Count,
            new System.Threading.Tasks.ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount },
            i =>
            {
                var entry = groups[i];
                long sum = 0;
                // Count is the number of ids in the group, while the sum skips ids whose document
                // is missing or whose field does not read as Int64; ids a and b with a.qty 3 and
                // no qty on b give count 2, sum 3.
                if (sumField is not null)
                {
                    foreach (var id in entry.Value)
                    {
                        var doc = snap.TryGetDocument(collectionName, id);
                        if (doc is not null &&
                            LorrovexUtf8JsonFieldAccess.TryReadInt64(doc.Utf8Payload, sumField, out var n))
                        {
                            // checked makes overflow throw OverflowException, which Parallel.For
                            // rethrows wrapped in an AggregateException.
                            sum = checked(sum + n);
                        }
                    }
                }

                local[i] = new LorrovexAggregationBucket(entry.Key, entry.Value.Count, sum);
            });

        buckets = local;
        LorrovexQueryPlanTelemetry.Notify(
            _instrumentation,
            LorrovexQueryPlanId.EqualityIndexScan,
            buckets.Count);
        return true;
    }

    private bool TryUnindexedScanAtPublishedSnapshot(
        string collectionName,
        string fieldName,
        LorrovexIndexedFieldQuery query,
        out IReadOnlyList<string> ids)
    {
        ids = null!;
        var snap = Published;
        if (snap is null) return false;

        var compareQuery = query is LorrovexIndexedFieldExistsQuery or LorrovexIndexedFieldRegexQuery;
        // A query other than exists or regex on a field with an equality definition is left for
        // the live indexed path; this test reads only the definitions, not the lane.
        if (!compareQuery &&
            LorrovexSecondaryIndexDefinitionWire.HasEquality(snap.IndexDefinitions, collectionName, fieldName))
        {
            return false;
        }

        // Throws before anything is copied when unindexed queries are not allowed.
        ThrowIfUnindexedForbidden(collectionName, fieldName);
        var snapshot = CopyScanSnapshot(snap, collectionName);
        ids = ScanDocumentsParallel(snapshot, fieldName, query);
        return true;
    }

    private bool TryAggregateScanAtPublishedSnapshot(
        string collectionName,
        string groupField,
        string? sumField,
        out IReadOnlyList<LorrovexAggregationBucket> buckets)
    {
        buckets = null!;
        var snap = Published;
        if (snap is null) return false;

        // If the published pin holds an equality index, the indexed path already ran; do not bypass it.
        if (LorrovexSecondaryIndexDefinitionWire.HasEquality(snap.IndexDefinitions, collectionName, groupField) &&
            snap.Directory is not null &&
            snap.RootPin is { } groupPin &&
            snap.Directory.HasEqualityLaneAtPin(groupPin, collectionName, groupField))
        {
            // This also catches a lane that yielded zero groups in TryAggregateAtPublishedPin, so
            // such an aggregation continues to the live path.
            return false;
        }

        var snapshot = CopyScanSnapshot(snap, collectionName);
        buckets = AggregateScan(snapshot, groupField, sumField);
        return true;
    }

    private void ThrowIfUnindexedForbidden(string collectionName, string fieldName)
    {
        if (!_allowUnindexedQuery())
        {
            throw new LorrovexPersistenceException(
                LorrovexPersistenceErrorCode.InvalidArgument,
                $"FindDocuments requires a registered secondary index on '{collectionName}.{fieldName}'. Open with AllowUnindexedQuery to opt in to a parallel corpus scan.");
        }
    }

    private static KeyValuePair<string, LorrovexStoredDocument>[] CopyScanSnapshot(
        LorrovexInMemoryDatabaseState state,
        string collectionName)
    {
        return CopyScanSnapshot(state.EnumerateDocumentIdsMerged(collectionName), id =>
            state.TryGetDocument(collectionName, id));
    }

    private static KeyValuePair<string, LorrovexStoredDocument>[] CopyScanSnapshot(
        LorrovexPublishedReadSnapshot snap,
        string collectionName)
    {
        return CopyScanSnapshot(snap.EnumerateIds(collectionName), id => snap.TryGetDocument(collectionName, id));
    }

    private static KeyValuePair<string, LorrovexStoredDocument>[] CopyScanSnapshot(
        List<string> ids,
        Func<string, LorrovexStoredDocument?> resolve)
    {
        if (ids.Count == 0)
        {
            return Array.Empty<KeyValuePair<string, LorrovexStoredDocument>>();
        }

        // Ids whose document no longer resolves are skipped and the array is trimmed; five ids
        // with one unresolved give a four-element array.
        var snapshot = new KeyValuePair<string, LorrovexStoredDocument>[ids.Count];
        var written = 0;
        foreach (var id in ids)
        {
            var doc = resolve(id);
            if (doc is not null)
            {
                snapshot[written++] = new KeyValuePair<string, LorrovexStoredDocument>(id, doc);
            }
        }

        if (written != snapshot.Length)
        {
            Array.Resize(ref snapshot, written);
        }

        return snapshot;
    }

    private static IReadOnlyList<string> ScanDocumentsParallel(
        KeyValuePair<string, LorrovexStoredDocument>[] snapshot,
        string fieldName,
        LorrovexIndexedFieldQuery query)
    {
        if (snapshot.Length == 0)
        {
            return Array.Empty<string>();
        }

        // hits lines up with snapshot by index, so each iteration writes only its own slot;
        // non-matches stay null and are dropped below.
        var hits = new string?[snapshot.Length];
        System.Threading.Tasks.Parallel.For(
            0,
            snapshot.Length,
            new System.Threading.Tasks.ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount },
            i =>
            {
                if (LorrovexUtf8JsonFieldAccess.MatchesIndexedQuery(snapshot[i].Value.Utf8Payload, fieldName, query))
                {
                    hits[i] = snapshot[i].Key;
                }
            });

        var result = new List<string>();
        foreach (var hit in hits)
        {
            if (hit is not null)
            {
                result.Add(hit);
            }
        }

        // The ordinal sort makes the result independent of thread scheduling and of the input id
        // order.
        result.Sort(StringComparer.Ordinal);
        return result;
    }

    private static List<LorrovexAggregationBucket> AggregateScan(
        KeyValuePair<string, LorrovexStoredDocument>[] snapshot,
        string groupField,
        string? sumField)
    {
        var groups = new Dictionary<string, (int Count, long Sum)>(StringComparer.Ordinal);
        // Each worker folds documents into its own dictionary, and the final delegate merges those
        // under a lock on groups, the only place the shared dictionary is written.
        System.Threading.Tasks.Parallel.For(
            0,
            snapshot.Length,
            new System.Threading.Tasks.ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount },
            () => new Dictionary<string, (int Count, long Sum)>(StringComparer.Ordinal),
            (i, _, local) =>
            {
                var document = snapshot[i].Value;
                string groupKey;
                // Documents without a readable canonical value for the group field all share the
                // empty-string key.
                if (LorrovexUtf8JsonFieldAccess.TryReadCanonicalField(document.Utf8Payload, groupField, out var canonical))
                {
                    groupKey = canonical;
                }
                else
                {
                    groupKey = string.Empty;
                }

                long sumValue = 0;
                // A missing or non-Int64 sum field adds 0, but the document still counts toward
                // its group.
                if (sumField is not null &&
                    LorrovexUtf8JsonFieldAccess.TryReadInt64(document.Utf8Payload, sumField, out var parsedSum))
                {
                    sumValue = parsedSum;
                }

                if (local.TryGetValue(groupKey, out var existing))
                {
                    local[groupKey] = (existing.Count + 1, existing.Sum + sumValue);
                }
                else
                {
                    local[groupKey] = (1, sumValue);
                }

                return local;
            },
            local =>
            {
                lock (groups)
                {
                    foreach (var kvp in local)
                    {
                        if (groups.TryGetValue(kvp.Key, out var merged))
                        {
                            groups[kvp.Key] = (merged.Count + kvp.Value.Count, merged.Sum + kvp.Value.Sum);
                        }
                        else
                        {
                            groups[kvp.Key] = kvp.Value;
                        }
                    }
                }
            });

        var buckets = new List<LorrovexAggregationBucket>();
        foreach (var kvp in groups)
        {
            buckets.Add(new LorrovexAggregationBucket(kvp.Key, kvp.Value.Count, kvp.Value.Sum));
        }

        // The ordinal sort puts the empty key first: {color:red,qty:2}, {color:red,qty:5} and
        // {qty:1} give the empty bucket (count 1, sum 1) before red's (count 2, sum 7).
        buckets.Sort((a, b) => string.CompareOrdinal(a.Key, b.Key));
        return buckets;
    }
}
