/*
 * Keeps, for each collection and field lane, an ordered map from int64 field values to the ids of
 * documents holding them, plus a reverse map from each id to its value. It answers skip/limit
 * windows over a value range, in ascending or descending order. Rebuild and Materialize fill lanes
 * by scanning stored JSON payloads; OnUpsertUtf8, TryOnPatchInt64Field and OnDelete keep lanes in
 * step with writes; ExportLanes and ImportLanes move lanes to and from the sidecar wire form. When
 * a LorrovexDocumentDirectory is present, the work goes to it instead of the in-memory runs,
 * except in OnDelete, which updates both. Each run caches an ascending array of its keys, and the
 * cache is dropped whenever a key appears or disappears.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ValmeDor;

namespace DallaBex;

/// <summary>
/// Order-preserving typed int64 serving index for OrderedWindow execution.
/// 
/// Incrementally updated on CRUD. Stores sorted postings per collection + field lane:
///   Key: int64 value
///   Value: set of document IDs with that value
/// 
/// When a document directory is supplied, maintenance and lookups are delegated to it.
/// </summary>
internal sealed class LorrovexTypedInt64IndexCatalog
{
    /// <summary>
    /// Keyed by IndexKey(collection, field); a lane appears here when Materialize without a
    /// directory, a matching upsert without a directory, or ImportLanes creates it.
    /// </summary>
    private readonly Dictionary<string, TypedRun> _indexes = new(StringComparer.Ordinal); // indexKey -> run

    /// <summary>
    /// Joins the two names with the U+001F unit separator, so collection "a" with field "b" gives
    /// "a\x1Fb". This keeps pairs such as ("ab","c") and ("a","bc") on distinct keys, as long as
    /// neither name contains the separator.
    /// </summary>
    internal static string IndexKey(string collectionName, string fieldName) =>
        collectionName + "\x1F" + fieldName;

    internal void Clear() => _indexes.Clear();

    /// <summary>
    /// Number of collection+field typed lanes currently materialized.
    /// </summary>
    internal int RamLaneCount => _indexes.Count;

    internal void Rebuild(LorrovexInMemoryDatabaseState state, IReadOnlyList<LorrovexSecondaryIndexDefinitionWire> defs)
    {
        // Clearing first drops lanes whose definitions are no longer in defs, so only the listed
        // definitions come back.
        Clear();
        foreach (var def in defs)
            Materialize(state, def);
    }

    /// <summary>
    /// Materializes a single typed int64 index definition.
    /// Iterates all documents in the collection, extracts the int64 value
    /// at the field path, and inserts into the sorted run (or the directory when present).
    /// </summary>
    internal void Materialize(LorrovexInMemoryDatabaseState state, LorrovexSecondaryIndexDefinitionWire def)
    {
        // Definitions that are not typed int64, or that lack a collection or field name, are
        // ignored without touching any lane.
        if (!LorrovexSecondaryIndexDefinitionWire.IsTypedInt64(def) ||
            string.IsNullOrEmpty(def.CollectionName) || string.IsNullOrEmpty(def.FieldName))
            return;

        if (state.Directory is not null)
        {
            state.ForEachDocument(def.CollectionName, (id, stored) =>
            {
                // Documents whose payload cannot be copied out as UTF-8 are skipped.
                if (!stored.TryCopyUtf8Payload(out var utf8))
                    return;

                // The flat field reader is tried first; only when it fails is the field name read
                // as a nested path.
                if (LorrovexUtf8JsonFieldAccess.TryReadInt64(utf8, def.FieldName, out var value) ||
                    LorrovexUtf8JsonFieldAccess.TryReadNestedInt64(utf8, def.FieldName, out value))
                {
                    state.Directory.IndexTyped(def.CollectionName, def.FieldName, value, id);
                }
                else
                {
                    // A document without a readable int64 at the path is removed from the
                    // directory lane, so a value left from an earlier write does not survive the
                    // scan.
                    state.Directory.UnindexTyped(def.CollectionName, def.FieldName, id);
                }
            });
            return;
        }

        var ik = IndexKey(def.CollectionName, def.FieldName);
        var run = GetOrCreateRun(ik);
        // The run is emptied before the scan so the lane reflects only the documents visited now.
        // The same run object stays in the dictionary.
        run.ByValue.Clear();
        run.DocumentToValue.Clear();
        run.InvalidateKeySnapshot();

        state.ForEachDocument(def.CollectionName, (id, stored) =>
        {
            if (!stored.TryCopyUtf8Payload(out var utf8))
                return;

            if (LorrovexUtf8JsonFieldAccess.TryReadInt64(utf8, def.FieldName, out var value) ||
                LorrovexUtf8JsonFieldAccess.TryReadNestedInt64(utf8, def.FieldName, out value))
            {
                AddValueToRun(run, id, value);
            }
        });
    }

    /// <summary>
    /// Incrementally maintains typed int64 indexes on Upsert.
    /// Removes the document from all old runs, then inserts into the new run
    /// if the new JSON contains a valid int64 at the field path.
    /// </summary>
    internal void OnUpsertUtf8(string collectionName, string documentId, ReadOnlyMemory<byte> utf8, IReadOnlyList<LorrovexSecondaryIndexDefinitionWire> defs, LorrovexDocumentDirectory? directory = null)
    {
        // An empty payload returns before any removal, so the document keeps whatever values the
        // lanes already hold for it.
        if (utf8.IsEmpty) return;

        foreach (var def in defs)
        {
            if (!LorrovexSecondaryIndexDefinitionWire.IsTypedInt64(def) ||
                !string.Equals(def.CollectionName, collectionName, StringComparison.Ordinal))
                continue;

            if (directory is not null)
            {
                // Unindexing before re-reading means a document whose new JSON no longer carries
                // the field drops out of the directory lane.
                directory.UnindexTyped(collectionName, def.FieldName, documentId);
                // TryReadInt64 and the nested reader are both tried here, as in Materialize.
                if (LorrovexUtf8JsonFieldAccess.TryReadInt64(utf8.Span, def.FieldName, out var value) ||
                    LorrovexUtf8JsonFieldAccess.TryReadNestedInt64(utf8.Span, def.FieldName, out value))
                    directory.IndexTyped(collectionName, def.FieldName, value, documentId);
                continue;
            }

            var ik = IndexKey(collectionName, def.FieldName);
            var run = GetOrCreateRun(ik);

            // Removing first handles a changed value. With old value 5 and new value 8, the id
            // leaves the 5 set (and the 5 key, if that set empties) before joining 8; if the new
            // JSON lacks the field, the id just leaves the lane.
            RemoveDocumentFromRun(run, documentId);

            if (LorrovexUtf8JsonFieldAccess.TryReadInt64(utf8.Span, def.FieldName, out var val) ||
                LorrovexUtf8JsonFieldAccess.TryReadNestedInt64(utf8.Span, def.FieldName, out val))
                AddValueToRun(run, documentId, val);
        }
    }

    internal bool TryOnPatchInt64Field(string collectionName, string documentId, string fieldName, long newValue,
        IReadOnlyList<LorrovexSecondaryIndexDefinitionWire> defs,
        LorrovexDocumentDirectory? directory = null)
    {
        // With no definitions at all there is nothing to index, so the patch counts as applied.
        if (defs.Count == 0)
            return true;

        if (directory is not null)
        {
            foreach (var def in defs)
            {
                if (!LorrovexSecondaryIndexDefinitionWire.IsTypedInt64(def) ||
                    !string.Equals(def.CollectionName, collectionName, StringComparison.Ordinal) ||
                    !string.Equals(def.FieldName, fieldName, StringComparison.Ordinal))
                    continue;

                // IndexTyped receives the new value directly; this path does not look up the
                // document's existing value.
                directory.IndexTyped(collectionName, fieldName, newValue, documentId);
            }
            return true;
        }

        if (_indexes.Count == 0)
            return true;

        foreach (var def in defs)
        {
            if (!LorrovexSecondaryIndexDefinitionWire.IsTypedInt64(def) ||
                !string.Equals(def.CollectionName, collectionName, StringComparison.Ordinal) ||
                !string.Equals(def.FieldName, fieldName, StringComparison.Ordinal))
                continue;

            var ik = IndexKey(collectionName, fieldName);
            // Returns false when the lane is absent or holds no value for this document, leaving
            // that run untouched.
            if (!_indexes.TryGetValue(ik, out var run) || !run.DocumentToValue.TryGetValue(documentId, out var oldValue))
                return false;

            // An unchanged value skips the remove-and-add pair, which could otherwise remove and
            // re-add the key and invalidate the snapshot.
            if (oldValue == newValue)
                continue;

            RemoveDocumentFromRun(run, documentId);
            AddValueToRun(run, documentId, newValue);
        }
        return true;
    }

    /// <summary>
    /// Incrementally maintains typed int64 indexes on Delete.
    /// Removes the document from all runs.
    /// </summary>
    internal void OnDelete(string collectionName, string documentId, IReadOnlyList<LorrovexSecondaryIndexDefinitionWire> defs, LorrovexDocumentDirectory? directory = null)
    {
        // Returns early only when there are no definitions, or when there is neither an in-memory
        // lane nor a directory.
        if ((_indexes.Count == 0 && directory is null) || defs.Count == 0) return;

        foreach (var def in defs)
        {
            if (!LorrovexSecondaryIndexDefinitionWire.IsTypedInt64(def) ||
                !string.Equals(def.CollectionName, collectionName, StringComparison.Ordinal))
                continue;

            var ik = IndexKey(collectionName, def.FieldName);
            // The in-memory run is updated if it exists, and the directory is updated too when one
            // is passed.
            if (_indexes.TryGetValue(ik, out var run))
                RemoveDocumentFromRun(run, documentId);
            directory?.UnindexTyped(collectionName, def.FieldName, documentId);
        }
    }

    internal bool TryGet(string collectionName, string fieldName, string documentId, out long value)
    {
        value = default;
        // Reads only the in-memory reverse map; value stays 0 when the lane or the document is
        // absent.
        return _indexes.TryGetValue(IndexKey(collectionName, fieldName), out var run) &&
               run.DocumentToValue.TryGetValue(documentId, out value);
    }

    /// <summary>
    /// Removes a document from a typed index run, cleaning up empty ByValue entries.
    /// </summary>
    private static void RemoveDocumentFromRun(TypedRun run, string documentId)
    {
        // The reverse map decides membership: an id absent from it is treated as not indexed in
        // this run.
        if (!run.DocumentToValue.TryGetValue(documentId, out var oldValue))
            return;

        run.DocumentToValue.Remove(documentId);
        if (run.ByValue.TryGetValue(oldValue, out var ids))
        {
            ids.Remove(documentId);
            // When the last id leaves a value, the key is removed and the snapshot is invalidated,
            // so OrderedWindow does not walk a key that has no ids.
            if (ids.Count == 0)
            {
                run.ByValue.Remove(oldValue);
                run.InvalidateKeySnapshot();
            }
        }
    }

    /// <summary>
    /// Adds a document value to a typed index run.
    /// </summary>
    private static void AddValueToRun(TypedRun run, string documentId, long value)
    {
        // A new key changes the ordered key set, so the cached snapshot is dropped; adding an id
        // under an existing key keeps the snapshot valid.
        if (!run.ByValue.TryGetValue(value, out var ids))
        {
            ids = new HashSet<string>(StringComparer.Ordinal);
            run.ByValue[value] = ids;
            run.InvalidateKeySnapshot();
        }
        ids.Add(documentId);
        // The reverse map is overwritten here, which is why the update paths remove the document
        // before calling this; otherwise the id would also stay in its old value set.
        run.DocumentToValue[documentId] = value;
    }

    /// <summary>
    /// Exports all materialized typed int64 lanes to the sidecar wire format.
    /// </summary>
    internal void ExportLanes(List<LorrovexIndexCatalogSidecarWire.TypedInt64Lane> lanes)
    {
        foreach (var (key, run) in _indexes)
        {
            var lane = new LorrovexIndexCatalogSidecarWire.TypedInt64Lane { LaneKey = key };
            // SortedDictionary enumerates keys in ascending order, so postings are exported by
            // ascending value; the ids within a posting follow HashSet order.
            foreach (var (value, ids) in run.ByValue)
            {
                lane.Postings.Add(new LorrovexIndexCatalogSidecarWire.TypedInt64Posting
                {
                    Value = value,
                    DocumentIds = ids.ToList()
                });
            }
            lanes.Add(lane);
        }
    }

    /// <summary>
    /// Imports typed int64 lanes from sidecar wire format.
    /// Replaces current state entirely.
    /// </summary>
    internal void ImportLanes(IReadOnlyList<LorrovexIndexCatalogSidecarWire.TypedInt64Lane> lanes)
    {
        // Clear discards the old run objects, so every imported run starts with no cached
        // snapshot.
        Clear();
        foreach (var lane in lanes)
        {
            var run = GetOrCreateRun(lane.LaneKey);
            foreach (var posting in lane.Postings)
            {
                var ids = new HashSet<string>(StringComparer.Ordinal);
                foreach (var docId in posting.DocumentIds)
                {
                    ids.Add(docId);
                    // Each id is recorded in the reverse map with its posting's value, so later
                    // upserts, patches and deletes can find and remove it.
                    run.DocumentToValue[docId] = posting.Value;
                }
                run.ByValue[posting.Value] = ids;
            }
        }
    }

    internal IReadOnlyList<string> OrderedWindow(string collectionName, string fieldName, LorrovexIndexedFieldQuery query, bool descending, int skip, int limit, LorrovexDocumentDirectory? directory = null)
    {
        // Queries that are neither ranges nor parseable int64 equality give an empty window.
        if (!TryParseInt64Range(query, out var min, out var maxExclusive))
            return Array.Empty<string>();

        if (directory is not null)
            return directory.FindTypedWindow(collectionName, fieldName, min, maxExclusive, descending, skip, limit);

        var ik = IndexKey(collectionName, fieldName);
        if (!_indexes.TryGetValue(ik, out var run))
            return Array.Empty<string>();

        // Initial capacity is capped at 64, so a large limit does not preallocate a large list.
        var results = new List<string>(Math.Min(limit, 64));
        int skipped = 0;

        // The snapshot is reused across calls until a key is added or removed. Any key that is
        // missing from ByValue is skipped.
        var orderedKeys = run.AscendingKeySnapshot();
        if (descending)
        {
            for (int index = orderedKeys.Length - 1; index >= 0; index--)
            {
                long value = orderedKeys[index];
                // Walking from the largest key, the first value below min ends the scan; values at
                // or above maxExclusive are passed over until the range begins.
                if (value < min) break;
                if (value >= maxExclusive) continue;
                if (!run.ByValue.TryGetValue(value, out var ids)) continue;
                foreach (var id in ids)
                {
                    // skip counts individual ids, not values. With key 5 holding two ids and key 7
                    // holding one, skip 1 and limit 2 in ascending order drop the first id under 5
                    // and return the second id under 5 plus the id under 7.
                    if (skipped < skip) { skipped++; continue; }
                    results.Add(id);
                    if (results.Count >= limit) return results;
                }
            }
        }
        else
        {
            for (int index = 0; index < orderedKeys.Length; index++)
            {
                long value = orderedKeys[index];
                // In ascending order, reaching maxExclusive ends the scan. For keys 3, 5 and 9
                // with min 4 and maxExclusive 9, key 3 is passed over, key 5 is read and key 9
                // stops the loop.
                if (value >= maxExclusive) break;
                if (value < min) continue;
                if (!run.ByValue.TryGetValue(value, out var ids)) continue;
                foreach (var id in ids)
                {
                    if (skipped < skip) { skipped++; continue; }
                    results.Add(id);
                    if (results.Count >= limit) return results;
                }
            }
        }

        return results;
    }

    internal static bool TryParseInt64Range(LorrovexIndexedFieldQuery query, out long minInclusive, out long maxExclusive)
    {
        minInclusive = long.MinValue;
        maxExclusive = long.MaxValue;

        switch (query)
        {
            case LorrovexIndexedFieldRangeQuery range:
                // A missing or unparseable bound leaves that side open, so a range with only
                // MinInclusive "n:i:10" covers 10 through long.MaxValue - 1.
                minInclusive = ParseCanonicalInt64(range.MinInclusive) ?? long.MinValue;
                maxExclusive = ParseCanonicalInt64(range.MaxExclusive) ?? long.MaxValue;
                return true;
            case LorrovexIndexedFieldEqualsValueQuery eq:
                var v = ParseCanonicalInt64(eq.Value);
                if (v is null) return false;
                minInclusive = v.Value;
                // Equality becomes the half-open range [v, v+1), so "n:i:7" gives min 7 and
                // maxExclusive 8. For long.MaxValue, the checked addition throws
                // OverflowException.
                maxExclusive = checked(v.Value + 1);
                return true;
            default:
                return false;
        }
    }

    private static long? ParseCanonicalInt64(string? canonical)
    {
        if (canonical is null) return null;
        // Only strings with the "n:i:" prefix followed by an invariant-culture integer parse. So
        // "n:i:-3" gives -3, while "n:i:4.5" or any other prefix gives null.
        if (canonical.StartsWith("n:i:", StringComparison.Ordinal) &&
            long.TryParse(canonical.AsSpan(4), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var v))
            return v;
        return null;
    }

    private TypedRun GetOrCreateRun(string ik)
    {
        if (!_indexes.TryGetValue(ik, out var run))
        {
            run = new TypedRun();
            _indexes[ik] = run;
        }
        return run;
    }

    private sealed class TypedRun
    {
        internal SortedDictionary<long, HashSet<string>> ByValue { get; } = new();
        internal Dictionary<string, long> DocumentToValue { get; } = new(StringComparer.Ordinal);
        /// <summary>
        /// Holds ByValue's keys in ascending order; it is null until first requested and again
        /// after each invalidation.
        /// </summary>
        private long[]? _ascendingKeySnapshot;

        internal void InvalidateKeySnapshot() => _ascendingKeySnapshot = null;

        internal ReadOnlySpan<long> AscendingKeySnapshot()
        {
            // Besides explicit invalidation, the array is also rebuilt whenever its length differs
            // from the current key count.
            if (_ascendingKeySnapshot is null || _ascendingKeySnapshot.Length != ByValue.Count)
            {
                _ascendingKeySnapshot = new long[ByValue.Count];
                ByValue.Keys.CopyTo(_ascendingKeySnapshot, 0);
            }

            return _ascendingKeySnapshot;
        }
    }
}
