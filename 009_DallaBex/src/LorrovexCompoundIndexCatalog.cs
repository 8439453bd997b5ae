/*
 * Maintains compound secondary indexes that pair an equality field with a top-level Int64 sort
 * field, and answers equality queries with id windows ordered by that sort key. Each index either
 * lives in RAM as a CompoundRun, or is written to and read from a LorrovexDocumentDirectory when
 * one is passed, in which case RAM lanes are bypassed. A CompoundRun holds, for each canonical eq
 * value, a sorted set of (sort, id) postings, plus a per-document reverse map used for exact
 * removal. Upserts arrive as UTF-8, as pre-extracted fields or as a parsed JsonElement, and each
 * path first filters definitions to compound ones for the collection. Rebuild and Materialize fill
 * lanes from stored documents, and ExportLanes and ImportLanes move RAM lanes to and from sidecar
 * wire objects.
 */
namespace DallaBex;

using System.Collections.Generic;
using System.Text.Json;

/// <summary>
/// Bounded compound secondary indexes: equality field + adjacent top-level Int64 sort field, ordered posting lanes.
/// Canonical: <see cref="LorrovexDocumentDirectory"/> B-tree only when present — no mirrored RAM lane walk.
/// </summary>
internal sealed class LorrovexCompoundIndexCatalog
{
    /// <summary>
    /// RAM lanes keyed by IndexKey; upsert and Materialize calls that carry a directory never add
    /// entries here.
    /// </summary>
    private readonly Dictionary<string, CompoundRun> _indexes =
        new(StringComparer.Ordinal);

    internal static string IndexKey(
        string collectionName,
        string eqField,
        string sortField,
        bool sortDescending) =>
        collectionName + "\u001F"
        + eqField + "\u001F"
        + sortField + "\u001F"
        + (sortDescending ? "d" : "a");

    internal void Clear() => _indexes.Clear();

    internal int RamLaneCount => _indexes.Count;

    internal void Rebuild(
        LorrovexInMemoryDatabaseState state,
        IReadOnlyList<LorrovexSecondaryIndexDefinitionWire> defs)
    {
        // Clearing first drops lanes for definitions no longer in defs; each remaining definition
        // is then rebuilt from stored documents.
        Clear();
        foreach (var def in defs)
            Materialize(state, def);
    }

    internal void Materialize(LorrovexInMemoryDatabaseState state, LorrovexSecondaryIndexDefinitionWire def)
    {
        // Non-compound definitions, and any with a missing collection, eq or sort field name, are
        // ignored and leave lanes untouched.
        if (!LorrovexSecondaryIndexDefinitionWire.IsCompound(def)
            || string.IsNullOrEmpty(def.CollectionName)
            || string.IsNullOrEmpty(def.FieldName)
            || string.IsNullOrEmpty(def.SortFieldName))
            return;

        // Directory mode republishes every stored document's UTF-8 payload to the directory for
        // this one definition and creates no RAM lane; documents whose payload cannot be copied
        // are skipped.
        if (state.Directory is not null)
        {
            state.ForEachDocument(def.CollectionName, (id, stored) =>
            {
                if (stored.TryCopyUtf8Payload(out var buf))
                    OnUpsertUtf8(
                        def.CollectionName,
                        id,
                        buf.AsMemory(),
                        new[] { def },
                        state.Directory);
            });
            return;
        }

        var ik = IndexKey(def.CollectionName, def.FieldName, def.SortFieldName, def.SortDescending);
        // An existing run is emptied in place, so postings for documents that have since changed
        // or been removed do not survive the rebuild.
        if (_indexes.TryGetValue(ik, out var existing))
        {
            existing.ByEqCanonical.Clear();
            existing.DocumentToEntries.Clear();
        }

        // Creates the run even when the collection has no documents, so the lane is counted in
        // RamLaneCount and included in ExportLanes.
        GetOrCreateRun(ik, def.SortDescending);

        // No directory is passed here, so OnUpsertUtf8 takes the RAM path.
        state.ForEachDocument(def.CollectionName, (id, stored) =>
        {
            if (stored.TryCopyUtf8Payload(out var buf))
                OnUpsertUtf8(def.CollectionName, id, buf.AsMemory(), new[] { def });
        });
    }

    internal IReadOnlyList<string> OrderedWindow(
        string collectionName,
        string eqField,
        string sortField,
        bool sortDescending,
        LorrovexIndexedFieldQuery query,
        int skip,
        int limit,
        LorrovexDocumentDirectory? directory = null)
    {
        // Only equality queries are served; In and range queries yield an empty list rather than
        // an error.
        if (query is not LorrovexIndexedFieldEqualsValueQuery eq)
            return System.Array.Empty<string>();

        var ik = IndexKey(collectionName, eqField, sortField, sortDescending);
        // With a directory, the RAM lanes are not consulted at all.
        if (directory is not null)
            return directory.FindCompoundWindow(collectionName, eqField, eq.Value, sortDescending, skip, limit);

        if (!_indexes.TryGetValue(ik, out var run))
            return System.Array.Empty<string>();

        // A missing value means no document currently holds it, because empty lanes are removed.
        if (!run.ByEqCanonical.TryGetValue(eq.Value, out var lane))
            return System.Array.Empty<string>();

        // Capacity is capped at 64 so a large limit does not preallocate a large list.
        var ids = new List<string>(System.Math.Min(limit, 64));
        var skipped = 0;
        // The lane is already ordered by the run's comparer, so a linear skip-then-take yields the
        // window; e.g. skip 2 and limit 2 over ids a, b, c, d, e returns c, d.
        foreach (var (_, id) in lane)
        {
            if (skipped < skip)
            {
                skipped++;
                continue;
            }

            ids.Add(id);
            if (ids.Count >= limit)
                break;
        }

        return ids;
    }

    /// <summary>
    /// The direction only matters when the run is first created; a later call with the same key
    /// reuses the existing comparer.
    /// </summary>
    private CompoundRun GetOrCreateRun(string ik, bool sortDescending)
    {
        if (!_indexes.TryGetValue(ik, out var run))
        {
            run = new CompoundRun(sortDescending);
            _indexes[ik] = run;
        }

        return run;
    }

    private static void RemoveDocumentFromRun(CompoundRun run, string documentId)
    {
        // The reverse map names exactly the lanes holding this document, so removal never scans
        // every lane; a document absent from the map is a no-op.
        if (!run.DocumentToEntries.TryGetValue(documentId, out var entries))
            return;
        run.DocumentToEntries.Remove(documentId);
        foreach (var (eqCanon, sortKey) in entries)
        {
            if (!run.ByEqCanonical.TryGetValue(eqCanon, out var lane))
                continue;
            // The tuple must carry the same sort key that was inserted, which is why the reverse
            // map stores it.
            lane.Remove((sortKey, documentId));
            // Empty lanes are dropped so ByEqCanonical only holds values that still have postings.
            if (lane.Count == 0)
                run.ByEqCanonical.Remove(eqCanon);
        }
    }

    private static void AddDocumentToRun(
        CompoundRun run,
        string eqField,
        string sortField,
        string documentId,
        JsonElement document)
    {
        // A document is indexed only if both fields are top-level and the sort value is a JSON
        // number that fits Int64; 3.5 or 1e30 fail TryGetInt64 and leave the document out of this
        // lane.
        if (!LorrovexSecondaryIndexCatalog.TryGetTopLevelProperty(document, eqField, out var eqProp)
            || !LorrovexSecondaryIndexCatalog.TryGetTopLevelProperty(document, sortField, out var sortProp)
            || sortProp.ValueKind != JsonValueKind.Number
            || !sortProp.TryGetInt64(out var sortKey))
            return;

        // An array eq value is multikey: each scalar element gets its own posting under the same
        // sort key.
        if (eqProp.ValueKind == JsonValueKind.Array)
        {
            var emitted = new List<(string Canon, long Sort)>(eqProp.GetArrayLength());
            foreach (var element in eqProp.EnumerateArray())
            {
                // Nested objects and arrays are not used as eq values and are skipped.
                if (element.ValueKind is JsonValueKind.Undefined or JsonValueKind.Object or JsonValueKind.Array)
                    continue;
                var c = LorrovexCanonicalIndexValue.Format(element);
                AddCompoundPosting(run, c, sortKey, documentId);
                var pair = (Canon: c, Sort: sortKey);
                // Duplicate elements such as ["x","x"] are recorded once in the reverse map; the
                // SortedSet already ignores the repeated posting.
                if (!emitted.Contains(pair))
                    emitted.Add(pair);
            }

            // An array with no scalar elements leaves no reverse entry, matching its lack of
            // postings.
            if (emitted.Count > 0)
                run.DocumentToEntries[documentId] = emitted;
            return;
        }

        // Every non-array kind is formatted as a single eq value.
        var canon = LorrovexCanonicalIndexValue.Format(eqProp);
        AddCompoundPosting(run, canon, sortKey, documentId);
        // Overwrites the reverse entry; both callers remove the old postings first.
        run.DocumentToEntries[documentId] = new List<(string, long)> { (canon, sortKey) };
    }

    /// <summary>Publish one compound coordinate directly to the canonical B-tree. Array eq → multi-element.</summary>
    private static void PublishCompoundElementToDirectory(
        LorrovexDocumentDirectory directory,
        string collectionName,
        LorrovexSecondaryIndexDefinitionWire def,
        string documentId,
        JsonElement document,
        bool documentIsNew = false)
    {
        // When the document no longer qualifies, its previous directory rows are removed, except
        // for a new document, which has none yet.
        if (!LorrovexSecondaryIndexCatalog.TryGetTopLevelProperty(document, def.FieldName, out var eqProp)
            || !LorrovexSecondaryIndexCatalog.TryGetTopLevelProperty(document, def.SortFieldName, out var sortProp)
            || sortProp.ValueKind != JsonValueKind.Number
            || !sortProp.TryGetInt64(out var sortKey))
        {
            if (!documentIsNew)
                directory.UnindexCompound(
                    collectionName,
                    def.FieldName,
                    def.SortFieldName,
                    def.SortDescending,
                    documentId);
            return;
        }

        // Values are deduplicated with ordinal comparison, so the directory receives each eq value
        // once.
        var canons = new List<string>();
        if (eqProp.ValueKind == JsonValueKind.Array)
        {
            foreach (var element in eqProp.EnumerateArray())
            {
                if (element.ValueKind is JsonValueKind.Undefined or JsonValueKind.Object or JsonValueKind.Array)
                    continue;
                var c = LorrovexCanonicalIndexValue.Format(element);
                if (!canons.Contains(c, StringComparer.Ordinal))
                    canons.Add(c);
            }
        }
        else
            canons.Add(LorrovexCanonicalIndexValue.Format(eqProp));

        // An empty array, or one holding only objects or arrays, counts as not indexable.
        if (canons.Count == 0)
        {
            if (!documentIsNew)
                directory.UnindexCompound(
                    collectionName,
                    def.FieldName,
                    def.SortFieldName,
                    def.SortDescending,
                    documentId);
            return;
        }

        // removePrevious is false only for new documents, which have no earlier rows.
        directory.IndexCompound(
            collectionName,
            def.FieldName,
            def.SortFieldName,
            def.SortDescending,
            sortKey,
            documentId,
            canons,
            removePrevious: !documentIsNew);
    }

    /// <summary>
    /// Drops the sort keys, which are all equal after a patch, because IndexCompound takes one sort
    /// key and a list of eq values.
    /// </summary>
    private static List<string> ExtractEqCanons(List<(string Canon, long Sort)> entries)
    {
        var list = new List<string>(entries.Count);
        foreach (var (canon, _) in entries)
            list.Add(canon);
        return list;
    }

    private static void AddCompoundPosting(
        CompoundRun run,
        string eqCanonical,
        long sortKey,
        string documentId)
    {
        // Lanes are created on first use with the run's comparer, so their order follows the run's
        // direction.
        if (!run.ByEqCanonical.TryGetValue(eqCanonical, out var lane))
        {
            lane = new SortedSet<(long Sort, string Id)>(run.Comparer);
            run.ByEqCanonical[eqCanonical] = lane;
        }

        // Re-adding an identical (sort, id) pair is ignored by the SortedSet.
        lane.Add((sortKey, documentId));
    }

    internal void OnUpsert(
        string collectionName,
        string documentId,
        JsonElement root,
        IReadOnlyList<LorrovexSecondaryIndexDefinitionWire> defs,
        LorrovexDocumentDirectory? directory = null,
        bool documentIsNew = false)
    {
        // Only compound definitions for this collection apply; other entries in defs are skipped.
        foreach (var def in defs)
        {
            if (!LorrovexSecondaryIndexDefinitionWire.IsCompound(def))
                continue;
            if (!string.Equals(def.CollectionName, collectionName, StringComparison.Ordinal))
                continue;

            // Directory mode writes straight to the directory and never touches RAM lanes.
            if (directory is not null)
            {
                PublishCompoundElementToDirectory(
                    directory,
                    collectionName,
                    def,
                    documentId,
                    root,
                    documentIsNew);
                continue;
            }

            var ik = IndexKey(collectionName, def.FieldName, def.SortFieldName, def.SortDescending);
            var run = GetOrCreateRun(ik, def.SortDescending);
            // Old postings are removed before new ones are added, so a changed eq or sort value
            // leaves no stale entry; a document that no longer qualifies ends up in no lane.
            RemoveDocumentFromRun(run, documentId);
            AddDocumentToRun(run, def.FieldName, def.SortFieldName, documentId, root);
        }
    }

    /// <summary>Prefer single-pass UTF-8 field extract; DOM fallback.</summary>
    internal void OnUpsertUtf8(
        string collectionName,
        string documentId,
        System.ReadOnlyMemory<byte> utf8,
        IReadOnlyList<LorrovexSecondaryIndexDefinitionWire> defs,
        LorrovexDocumentDirectory? directory = null)
    {
        // An empty payload is ignored entirely, without removing earlier postings.
        if (utf8.IsEmpty)
            return;

        // Gathers the eq and sort fields of every matching definition so that one UTF-8 pass
        // extracts them all.
        var fields = CollectCompoundFields(collectionName, defs);
        var canonsByField = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        var int64ByField = new Dictionary<string, long>(StringComparer.Ordinal);
        // When there are no compound fields or extraction fails, the payload is parsed as a DOM
        // instead; with no matching definitions, OnUpsert then does nothing.
        if (fields.Count > 0
            && LorrovexUtf8JsonFieldAccess.TryExtractIndexFields(
                utf8.Span,
                fields,
                canonsByField,
                int64ByField,
                null,
                null,
                null,
                true))
        {
            OnUpsertCanons(collectionName, documentId, canonsByField, int64ByField, defs, directory);
            return;
        }

        // The document is disposed only after OnUpsert returns, because the root element is valid
        // only while it lives; invalid JSON makes Parse throw.
        using var doc = JsonDocument.Parse(utf8);
        OnUpsert(collectionName, documentId, doc.RootElement, defs, directory);
    }

    /// <summary>Upsert path: compound coordinates from extracted UTF-8 fields — O(fields), no DOM.</summary>
    internal void OnUpsertCanons(
        string collectionName,
        string documentId,
        IReadOnlyDictionary<string, List<string>> canonsByField,
        IReadOnlyDictionary<string, long> int64ByField,
        IReadOnlyList<LorrovexSecondaryIndexDefinitionWire> defs,
        LorrovexDocumentDirectory? directory = null,
        bool documentIsNew = false)
    {
        foreach (var def in defs)
        {
            if (!LorrovexSecondaryIndexDefinitionWire.IsCompound(def))
                continue;
            if (!string.Equals(def.CollectionName, collectionName, StringComparison.Ordinal))
                continue;

            // A missing eq field, an empty eq list or a missing Int64 sort value removes the
            // document from this index. In directory mode its rows are removed unless the document
            // is new; in RAM mode it is removed from an existing run, and no run is created.
            if (!canonsByField.TryGetValue(def.FieldName, out var eqCanons) || eqCanons.Count == 0
                || !int64ByField.TryGetValue(def.SortFieldName, out var sortKey))
            {
                if (!documentIsNew)
                    directory?.UnindexCompound(
                        collectionName,
                        def.FieldName,
                        def.SortFieldName,
                        def.SortDescending,
                        documentId);
                if (directory is null)
                {
                    var ikEmpty = IndexKey(
                        collectionName,
                        def.FieldName,
                        def.SortFieldName,
                        def.SortDescending);
                    if (_indexes.TryGetValue(ikEmpty, out var runEmpty))
                        RemoveDocumentFromRun(runEmpty, documentId);
                }

                continue;
            }

            // The extracted eq values go to the directory as given, replacing previous rows unless
            // the document is new.
            if (directory is not null)
            {
                directory.IndexCompound(
                    collectionName,
                    def.FieldName,
                    def.SortFieldName,
                    def.SortDescending,
                    sortKey,
                    documentId,
                    eqCanons,
                    removePrevious: !documentIsNew);
                continue;
            }

            var ik = IndexKey(collectionName, def.FieldName, def.SortFieldName, def.SortDescending);
            var run = GetOrCreateRun(ik, def.SortDescending);
            // Uses the same remove-then-add order as OnUpsert, so a changed value does not leave
            // its old posting behind.
            RemoveDocumentFromRun(run, documentId);
            var emitted = new List<(string Canon, long Sort)>(eqCanons.Count);
            foreach (var canon in eqCanons)
            {
                AddCompoundPosting(run, canon, sortKey, documentId);
                var pair = (Canon: canon, Sort: sortKey);
                // Repeated eq values from the extract are stored once in the reverse map.
                if (!emitted.Contains(pair))
                    emitted.Add(pair);
            }

            run.DocumentToEntries[documentId] = emitted;
        }
    }

    private static HashSet<string> CollectCompoundFields(
        string collectionName,
        IReadOnlyList<LorrovexSecondaryIndexDefinitionWire> defs)
    {
        // An ordinal set, so a field used by several definitions, or as both eq and sort, is
        // requested once.
        var fields = new HashSet<string>(StringComparer.Ordinal);
        foreach (var def in defs)
        {
            if (!LorrovexSecondaryIndexDefinitionWire.IsCompound(def))
                continue;
            if (!string.Equals(def.CollectionName, collectionName, StringComparison.Ordinal))
                continue;
            if (!string.IsNullOrEmpty(def.FieldName))
                fields.Add(def.FieldName);
            if (!string.IsNullOrEmpty(def.SortFieldName))
                fields.Add(def.SortFieldName);
        }

        return fields;
    }

    /// <summary>
    /// Targeted compound sort-key patch (directory rows or compound-only RAM lanes).
    /// </summary>
    internal bool TryOnPatchInt64SortField(
        string collectionName,
        string documentId,
        string sortFieldName,
        long newSortKey,
        IReadOnlyList<LorrovexSecondaryIndexDefinitionWire> defs,
        LorrovexDocumentDirectory? directory = null)
    {
        // With no definitions there is nothing to maintain, so the patch counts as done.
        if (defs.Count == 0)
            return true;

        // With a directory but no RAM lanes, there are no recorded old coordinates to move, so
        // false is returned and nothing is patched here.
        if (directory is not null && _indexes.Count == 0)
            return false;

        // Without a directory and with no RAM lanes, no compound index exists to update.
        if (_indexes.Count == 0)
            return true;

        foreach (var def in defs)
        {
            if (!LorrovexSecondaryIndexDefinitionWire.IsCompound(def))
                continue;
            if (!string.Equals(def.CollectionName, collectionName, StringComparison.Ordinal))
                continue;

            // Patching the eq field would change which lanes the document belongs to, which this
            // sort-only path cannot do, so it reports false.
            if (string.Equals(def.FieldName, sortFieldName, StringComparison.Ordinal))
                return false;

            // Definitions that sort on another field are unaffected.
            if (!string.Equals(def.SortFieldName, sortFieldName, StringComparison.Ordinal))
                continue;

            var ik = IndexKey(collectionName, def.FieldName, def.SortFieldName, def.SortDescending);
            // A missing run, or a document with no recorded entries, gives no old sort key to
            // move, so the patch is declined.
            if (!_indexes.TryGetValue(ik, out var run))
                return false;

            if (!run.DocumentToEntries.TryGetValue(documentId, out var entries) || entries.Count == 0)
                return false;

            var updated = new List<(string Canon, long Sort)>(entries.Count);
            // Each posting moves to the new sort key under the same eq value; e.g. entries ("x",
            // 5) and ("y", 5) with newSortKey 9 become (9, id) in lanes x and y.
            foreach (var (canon, oldSort) in entries)
            {
                // Remove stale entry and insert at new sort.
                if (run.ByEqCanonical.TryGetValue(canon, out var lane))
                {
                    lane.Remove((oldSort, documentId));
                    if (lane.Count == 0)
                        run.ByEqCanonical.Remove(canon);
                }
                AddCompoundPosting(run, canon, newSortKey, documentId);
                updated.Add((Canon: canon, Sort: newSortKey));
            }
            run.DocumentToEntries[documentId] = updated;
            // The directory, if given, receives the same eq values at the new sort key, replacing
            // its previous rows.
            directory?.IndexCompound(
                collectionName,
                def.FieldName,
                def.SortFieldName,
                def.SortDescending,
                newSortKey,
                documentId,
                ExtractEqCanons(updated),
                removePrevious: true);
        }

        return true;
    }

    internal void OnDelete(
        string collectionName,
        string documentId,
        IReadOnlyList<LorrovexSecondaryIndexDefinitionWire> defs,
        LorrovexDocumentDirectory? directory = null)
    {
        // There is nothing to remove when there are no RAM lanes and no directory.
        if (_indexes.Count == 0 && directory is null)
            return;

        if (defs.Count == 0)
            return;

        foreach (var def in defs)
        {
            if (!LorrovexSecondaryIndexDefinitionWire.IsCompound(def))
                continue;
            if (!string.Equals(def.CollectionName, collectionName, StringComparison.Ordinal))
                continue;

            // RAM removal happens only for an existing run, while the directory is asked to
            // unindex for every matching definition.
            var ik = IndexKey(collectionName, def.FieldName, def.SortFieldName, def.SortDescending);
            if (_indexes.TryGetValue(ik, out var run))
                RemoveDocumentFromRun(run, documentId);
            directory?.UnindexCompound(
                collectionName,
                def.FieldName,
                def.SortFieldName,
                def.SortDescending,
                documentId);
        }
    }

    internal bool TryFindCompoundDefinition(
        IReadOnlyList<LorrovexSecondaryIndexDefinitionWire> defs,
        string collectionName,
        string eqField,
        string sortField,
        bool sortDescending,
        out LorrovexSecondaryIndexDefinitionWire definition)
    {
        // Returns the first compound definition matching all four coordinates by ordinal
        // comparison and direction; on a miss, definition is null despite its non-nullable type.
        foreach (var def in defs)
        {
            if (!LorrovexSecondaryIndexDefinitionWire.IsCompound(def))
                continue;
            if (!string.Equals(def.CollectionName, collectionName, StringComparison.Ordinal))
                continue;
            if (!string.Equals(def.FieldName, eqField, StringComparison.Ordinal))
                continue;
            if (!string.Equals(def.SortFieldName, sortField, StringComparison.Ordinal))
                continue;
            if (def.SortDescending != sortDescending)
                continue;

            definition = def;
            return true;
        }

        definition = null!;
        return false;
    }

    internal void ExportLanes(List<LorrovexIndexCatalogSidecarWire.CompoundLane> lanes)
    {
        // Appends one wire lane per run to the caller's list, keyed by IndexKey; buckets follow
        // dictionary order, and entries follow the run's sort order.
        foreach (var (ik, run) in _indexes)
        {
            var compoundLane = new LorrovexIndexCatalogSidecarWire.CompoundLane
            {
                LaneKey = ik,
                SortDescending = run.SortDescending,
            };
            foreach (var (eqCanon, entries) in run.ByEqCanonical)
            {
                var bucket = new LorrovexIndexCatalogSidecarWire.CompoundBucket { EqCanonical = eqCanon };
                foreach (var (sortKey, documentId) in entries)
                {
                    bucket.Entries.Add(new LorrovexIndexCatalogSidecarWire.CompoundEntry
                    {
                        SortKey = sortKey,
                        DocumentId = documentId,
                    });
                }

                compoundLane.Buckets.Add(bucket);
            }

            lanes.Add(compoundLane);
        }
    }

    internal void ImportLanes(IReadOnlyList<LorrovexIndexCatalogSidecarWire.CompoundLane> lanes)
    {
        // Replaces all RAM lanes and rebuilds each document's reverse entries from the buckets, so
        // later upserts, patches and deletes can find its postings.
        Clear();
        foreach (var compoundLane in lanes)
        {
            // LaneKey is used as stored, so it must equal IndexKey for later calls to find the
            // lane.
            var run = GetOrCreateRun(compoundLane.LaneKey, compoundLane.SortDescending);
            foreach (var bucket in compoundLane.Buckets)
            {
                // Built with the run's comparer, so entries take this run's direction whatever
                // their order in the bucket.
                var lane = new SortedSet<(long Sort, string Id)>(run.Comparer);
                foreach (var entry in bucket.Entries)
                {
                    lane.Add((entry.SortKey, entry.DocumentId));
                    if (!run.DocumentToEntries.TryGetValue(entry.DocumentId, out var docLane))
                    {
                        docLane = new List<(string Canon, long Sort)>();
                        run.DocumentToEntries[entry.DocumentId] = docLane;
                    }

                    var pair = (Canon: bucket.EqCanonical, Sort: entry.SortKey);
                    // The same (value, sort) pair listed twice is recorded once.
                    if (!docLane.Contains(pair))
                        docLane.Add(pair);
                }

                run.ByEqCanonical[bucket.EqCanonical] = lane;
            }
        }
    }

    /// <summary>
    /// RAM form of one compound index: ByEqCanonical maps a canonical eq value to its ordered
    /// (sort, id) postings, and DocumentToEntries maps a document id back to the (value, sort)
    /// pairs it was posted under.
    /// </summary>
    private sealed class CompoundRun
    {
        public CompoundRun(bool sortDescending)
        {
            SortDescending = sortDescending;
            ByEqCanonical = new Dictionary<string, SortedSet<(long Sort, string Id)>>(StringComparer.Ordinal);
            DocumentToEntries = new Dictionary<string, List<(string Canon, long Sort)>>(StringComparer.Ordinal);
            Comparer = sortDescending ? CompoundEntryComparer.Descending : CompoundEntryComparer.Ascending;
        }

        internal bool SortDescending { get; }
        internal Dictionary<string, SortedSet<(long Sort, string Id)>> ByEqCanonical { get; }
        internal Dictionary<string, List<(string Canon, long Sort)>> DocumentToEntries { get; }
        internal IComparer<(long Sort, string Id)> Comparer { get; }
    }

    /// <summary>
    /// Orders postings by sort key in the chosen direction, then by id ordinal ascending in both
    /// directions; e.g. descending gives (9,"a"), (5,"a"), (5,"b").
    /// </summary>
    private sealed class CompoundEntryComparer : IComparer<(long Sort, string Id)>
    {
        internal static CompoundEntryComparer Ascending { get; } = new(false);
        internal static CompoundEntryComparer Descending { get; } = new(true);

        private readonly bool _desc;

        public CompoundEntryComparer(bool descending) => _desc = descending;

        public int Compare(
            (long Sort, string Id) x,
            (long Sort, string Id) y)
        {
            // Swapping the operands reverses the order without negating a comparison result.
            var sortCompare = _desc ? y.Sort.CompareTo(x.Sort) : x.Sort.CompareTo(y.Sort);
            if (sortCompare != 0)
                return sortCompare;
            // The id tie-break keeps documents with equal sort keys distinct in the SortedSet
            // instead of being treated as duplicates.
            return string.CompareOrdinal(x.Id, y.Id);
        }
    }
}
