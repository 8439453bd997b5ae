/*
 * Maintains equality secondary indexes for (collection, field) pairs, either as in-memory runs or
 * by publishing postings to the document directory attached to the database state. Each in-memory
 * run keeps two maps in step: canonical value to the set of document ids, and document id to the
 * values it was posted under, so a document can be unposted without scanning every value. Rebuild
 * and Materialize fill indexes from stored documents, the OnUpsert, OnPatch and OnDelete family
 * keeps them current per write, and Find, Count, CountWithFieldFilter and the aggregation calls
 * answer queries. ExportLanes and ImportLanes move in-memory runs to and from sidecar lanes. When
 * a directory is present, the write paths publish there and leave in-memory runs untouched, except
 * OnDelete, which clears both.
 */
using System.Text.Json;

namespace DallaBex;

/// <summary>
///     Secondary equality index registry. Postings per (collection, field) are kept in memory, or
///     published to the document directory when the database state has one attached.
/// </summary>
internal sealed class LorrovexSecondaryIndexCatalog
{
    /// <summary>
    /// Lanes keyed by IndexKey(collection, field) with ordinal comparison, so names differing only
    /// in case are separate lanes. A lane appears only through GetOrCreateRun (Materialize without
    /// a directory, OnUpsertCanons, ImportLanes); OnUpsert and OnPatch update existing lanes but
    /// never create one.
    /// </summary>
    private readonly Dictionary<string, IndexRun> _indexes = new(StringComparer.Ordinal);

    /// <summary>
    ///     Composite key for (collection, field). Prefer <see cref="IndexKey" /> at call sites so encoding
    ///     matches <see cref="Find" /> / <see cref="FindByIndexKey" />.
    /// </summary>
    internal static string IndexKey(string collectionName, string fieldName) => collectionName + "\x1F" + fieldName;

    /// <summary>
    /// Drops every in-memory lane; postings already published to a directory are not affected.
    /// </summary>
    internal void Clear() => _indexes.Clear();

    /// <summary>Distinct documents currently present under the equality index <c>(collection, field)</c>.</summary>
    internal int CountIndexedDocuments(string collectionName, string fieldName)
    {
        // An empty collection or field name cannot form a lane key that was ever materialized, so
        // it reports zero without a lookup.
        if (string.IsNullOrEmpty(collectionName) || string.IsNullOrEmpty(fieldName))
        {
            return 0;
        }

        // Counts entries in the reverse map, so a document posted under several array values
        // counts once: a document with tags ["a","b"] adds 1 here, although it sits in two posting
        // sets.
        return _indexes.TryGetValue(IndexKey(collectionName, fieldName), out IndexRun run)
            ? run.DocumentToCanonicals.Count
            : 0;
    }

    internal void Rebuild(LorrovexInMemoryDatabaseState state,
        IReadOnlyList<LorrovexSecondaryIndexDefinitionWire> defs)
    {
        // Clearing first means lanes for definitions no longer present in defs vanish instead of
        // keeping stale postings.
        Clear();
        foreach (LorrovexSecondaryIndexDefinitionWire def in defs)
        {
            Materialize(state, def);
        }
    }

    internal void Materialize(LorrovexInMemoryDatabaseState state, LorrovexSecondaryIndexDefinitionWire def)
    {
        // Only equality definitions with both names set are indexed; any other definition is
        // skipped without error.
        if (!LorrovexSecondaryIndexDefinitionWire.IsEquality(def) ||
            string.IsNullOrEmpty(def.CollectionName) || string.IsNullOrEmpty(def.FieldName))
        {
            return;
        }

        // Snapshots the collection into a local dictionary keyed by document id, so the index
        // build below does not run inside the state's enumeration callback.
        Dictionary<string, LorrovexStoredDocument> bucket = new(StringComparer.Ordinal);
        state.ForEachDocument(def.CollectionName, (id, stored) => bucket[id] = stored);
        // An empty collection returns before any lane is created; Find on a missing lane already
        // yields an empty list.
        if (bucket.Count == 0)
        {
            return;
        }

        if (state.Directory is not null)
        {
            KeyValuePair<string, LorrovexStoredDocument>[] docs = bucket.ToArray();
            LorrovexDocumentDirectory directory = state.Directory;
            // Each document is published independently, so iterations run in parallel over an
            // array copy, capped at the processor count. Documents whose payload cannot be copied
            // are skipped and keep whatever directory postings they already had.
            Parallel.For(0, docs.Length, new ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount }, i =>
            {
                KeyValuePair<string, LorrovexStoredDocument> item = docs[i];
                if (!item.Value.TryCopyUtf8Payload(out byte[] payload))
                {
                    return;
                }

                // documentIsNew stays false here, so each document's old directory postings are
                // removed before its current value is indexed.
                PublishEqualityToDirectory(directory, def, item.Key,
                    CollectCanonicalsFromUtf8(def, payload));
            });

            return;
        }

        string ik = IndexKey(def.CollectionName, def.FieldName);
        IndexRun run = GetOrCreateRun(ik);
        // The run may survive from an earlier build; both maps are emptied so postings for
        // documents or values that no longer exist do not linger.
        run.ByCanonicalValue.Clear();
        run.DocumentToCanonicals.Clear();
        RebuildEqualityBucket(def, run, bucket);
    }

    /// <summary>
    /// Number of in-memory lanes, including lanes whose maps are currently empty.
    /// </summary>
    internal int RamLaneCount => _indexes.Count;

    internal int RamPostingCount
    {
        get
        {
            // Sums indexed documents per lane, not value/document pairs: a document indexed in two
            // lanes adds 2, and one with two array values in a single lane adds 1.
            int n = 0;
            foreach (IndexRun run in _indexes.Values)
            {
                n += run.DocumentToCanonicals.Count;
            }

            return n;
        }
    }

    /// <summary>
    /// Replaces a document's postings in the directory. Unless the document is new, its old
    /// postings are removed first, so values dropped by the update disappear; an empty key list
    /// therefore only unindexes. The final IndexEquality argument is false only for the first key
    /// of a new document: keys ["a","b"] on a new document pass false then true, while on an
    /// existing document both pass true.
    /// </summary>
    private static void PublishEqualityToDirectory(
        LorrovexDocumentDirectory directory,
        LorrovexSecondaryIndexDefinitionWire def,
        string documentId,
        IReadOnlyList<string> keys,
        bool documentIsNew = false)
    {
        if (!documentIsNew)
        {
            directory.UnindexEquality(def.CollectionName, def.FieldName, documentId);
        }

        for (int i = 0; i < keys.Count; i++)
        {
            directory.IndexEquality(def.CollectionName, def.FieldName, keys[i], documentId, !documentIsNew || i > 0);
        }
    }

    /// <summary>
    /// Byte-level extraction used by the directory build: the partial filter is applied first, then
    /// the field is read top-level and, failing that, as a nested path, yielding at most one
    /// canonical value.
    /// </summary>
    private static List<string> CollectCanonicalsFromUtf8(LorrovexSecondaryIndexDefinitionWire def,
        ReadOnlySpan<byte> utf8)
    {
        if (!PassesPartialFilterUtf8(def, utf8))
        {
            return [];
        }

        if (LorrovexUtf8JsonFieldAccess.TryReadCanonicalField(utf8, def.FieldName, out string canonical) ||
            LorrovexUtf8JsonFieldAccess.TryReadNestedCanonicalField(utf8, def.FieldName, out canonical))
        {
            return [canonical];
        }

        return [];
    }

    /// <summary>
    /// Element-based extraction used by OnUpsert and OnPatch in directory mode. A missing field
    /// gives no keys; an array fans out to its scalar items; any other value, null included,
    /// becomes one key.
    /// </summary>
    private static List<string> CollectCanonicalsFromElement(JsonElement document, string fieldName)
    {
        if (!TryGetIndexedProperty(document, fieldName, out JsonElement prop))
        {
            return [];
        }

        if (prop.ValueKind == JsonValueKind.Array)
        {
            List<string> keys = new(prop.GetArrayLength());
            foreach (JsonElement item in prop.EnumerateArray())
            {
                // Object and array items have no single canonical form and are skipped, so [1,
                // {"x":2}, [3]] yields only the key for 1.
                if (item.ValueKind is JsonValueKind.Object or JsonValueKind.Array)
                {
                    continue;
                }

                string canon = LorrovexCanonicalIndexValue.Format(item);
                // Ordinal de-duplication keeps first-seen order: ["x", 1, "x"] yields two keys,
                // not three.
                if (!keys.Contains(canon, StringComparer.Ordinal))
                {
                    keys.Add(canon);
                }
            }

            return keys;
        }

        return [LorrovexCanonicalIndexValue.Format(prop)];
    }

    /// <summary>
    /// Adds one document during a bulk build; it is not thread-safe on its own, which is why
    /// RebuildEqualityBucket locks the run around it in parallel mode. Documents failing the
    /// partial filter or lacking the field are left out of both maps.
    /// </summary>
    private static void AddDocumentToRunUtf8(
        IndexRun run,
        LorrovexSecondaryIndexDefinitionWire def,
        string fieldName,
        string documentId,
        ReadOnlySpan<byte> utf8)
    {
        if (!PassesPartialFilterUtf8(def, utf8))
        {
            return;
        }

        if (!LorrovexUtf8JsonFieldAccess.TryReadCanonicalField(utf8, fieldName, out string canonical) &&
            !LorrovexUtf8JsonFieldAccess.TryReadNestedCanonicalField(utf8, fieldName, out canonical))
        {
            return;
        }

        AddPosting(run, canonical, documentId);
        // Assigned rather than merged because Materialize cleared the run before the build, so the
        // document has no earlier entry in this run.
        run.DocumentToCanonicals[documentId] = [canonical];
    }

    /// <summary>
    /// Adds a document from a parsed element. Callers remove the document from the run first, so
    /// both maps reflect only the current value afterward.
    /// </summary>
    private static void AddDocumentToRun(IndexRun run, string fieldName, string documentId, JsonElement document)
    {
        if (!TryGetIndexedProperty(document, fieldName, out JsonElement prop))
        {
            return;
        }

        if (prop.ValueKind == JsonValueKind.Array)
        {
            List<string> keys = new(prop.GetArrayLength());
            foreach (JsonElement item in prop.EnumerateArray())
            {
                if (item.ValueKind is JsonValueKind.Object or JsonValueKind.Array)
                {
                    continue;
                }

                string canon = LorrovexCanonicalIndexValue.Format(item);
                // Posting the same value twice is harmless because postings are a set; only the
                // reverse list needs the explicit de-duplication below.
                AddPosting(run, canon, documentId);
                if (!keys.Contains(canon, StringComparer.Ordinal))
                {
                    keys.Add(canon);
                }
            }

            // An empty array, or one holding only objects and arrays, leaves no reverse entry, so
            // the document is not counted and RemoveDocumentFromRun has nothing to undo.
            if (keys.Count > 0)
            {
                run.DocumentToCanonicals[documentId] = keys;
            }

            return;
        }

        // Non-array values, null and objects included, are formatted into a single key.
        string canonical = LorrovexCanonicalIndexValue.Format(prop);
        AddPosting(run, canonical, documentId);
        run.DocumentToCanonicals[documentId] = [canonical];
    }

    /// <summary>
    /// Creates the posting set lazily; RemoveDocumentFromRun deletes sets once empty, so a value
    /// key exists only while some document holds it.
    /// </summary>
    private static void AddPosting(IndexRun run, string canonical, string documentId)
    {
        if (!run.ByCanonicalValue.TryGetValue(canonical, out HashSet<string> postings))
        {
            postings = new HashSet<string>(StringComparer.Ordinal);
            run.ByCanonicalValue[canonical] = postings;
        }

        postings.Add(documentId);
    }

    /// <summary>
    /// Delegates to TryGetIndexedProperty, so it also matches case-insensitively and follows dotted
    /// paths, not only top-level names.
    /// </summary>
    internal static bool TryGetTopLevelProperty(
        JsonElement document,
        string fieldName,
        out JsonElement prop) =>
        TryGetIndexedProperty(document, fieldName, out prop);

    /// <summary>
    ///     Resolves an indexed field name against a document. Top-level lookup first, then dotted
    ///     subpath traversal (e.g. <c>pos.state</c>). Missing or non-navigable paths yield <c>false</c>.
    /// </summary>
    internal static bool TryGetIndexedProperty(
        JsonElement document,
        string fieldName,
        out JsonElement prop)
    {
        prop = default;
        // Non-object roots (arrays, scalars, undefined) and empty field names cannot hold an
        // indexed property.
        if (document.ValueKind != JsonValueKind.Object || string.IsNullOrEmpty(fieldName))
        {
            return false;
        }

        // The whole name is tried first, so a top-level key literally named "pos.state" wins over
        // a nested pos/state path.
        if (TryGetPropertyIgnoreCase(document, fieldName, out prop))
        {
            return true;
        }

        if (fieldName.IndexOf('.', StringComparison.Ordinal) < 0)
        {
            return false;
        }

        JsonElement current = document;
        // Walks one segment per dot: for "pos.state" over {"Pos":{"STATE":7}}, the first step
        // reaches Pos and the second reaches STATE, yielding 7. Split keeps empty segments, so
        // "a..b" looks up an empty property name.
        foreach (string segment in fieldName.Split('.'))
        {
            // Arrays on the path stop the walk; no segment indexes into array elements.
            if (current.ValueKind != JsonValueKind.Object ||
                !TryGetPropertyIgnoreCase(current, segment, out current))
            {
                return false;
            }
        }

        prop = current;
        return true;
    }

    /// <summary>
    /// The exact-name lookup runs first; otherwise the first property matching under
    /// OrdinalIgnoreCase, in document order, is returned. With both "Name" and "name" present,
    /// asking for "name" returns the exact match.
    /// </summary>
    private static bool TryGetPropertyIgnoreCase(
        JsonElement document,
        string fieldName,
        out JsonElement prop)
    {
        if (document.TryGetProperty(fieldName, out prop))
        {
            return true;
        }

        foreach (JsonProperty candidate in document.EnumerateObject())
        {
            if (string.Equals(candidate.Name, fieldName, StringComparison.OrdinalIgnoreCase))
            {
                prop = candidate.Value;
                return true;
            }
        }

        prop = default;
        return false;
    }

    /// <summary>
    /// Returns the existing lane for the key or registers a new empty one.
    /// </summary>
    private IndexRun GetOrCreateRun(string ik)
    {
        if (!_indexes.TryGetValue(ik, out IndexRun run))
        {
            run = new IndexRun();
            _indexes[ik] = run;
        }

        return run;
    }

    internal bool TryAggregateCounts(
        string collectionName,
        string fieldName,
        out List<LorrovexAggregationBucket>? buckets,
        LorrovexDocumentDirectory? directory = null)
    {
        // The lookup's result is ignored on purpose: a missing lane leaves run null, and a null
        // map is passed on for the aggregation helper to handle.
        _indexes.TryGetValue(IndexKey(collectionName, fieldName), out IndexRun run);
        return LorrovexSecondaryIndexAggregation.TryCounts(
            collectionName, fieldName, directory, run?.ByCanonicalValue, out buckets);
    }

    internal bool TryAggregateSums(
        LorrovexInMemoryDatabaseState state,
        string collectionName,
        string groupField,
        string sumField,
        out List<LorrovexAggregationBucket>? buckets,
        LorrovexDocumentDirectory? directory = null)
    {
        // Sums are grouped by the lane of groupField; the sum field itself needs no lane here.
        _indexes.TryGetValue(IndexKey(collectionName, groupField), out IndexRun run);
        return LorrovexSecondaryIndexAggregation.TrySums(
            state, collectionName, groupField, sumField, directory, run?.ByCanonicalValue, out buckets);
    }

    /// <summary>
    /// Appends one lane per in-memory run to the caller's list without clearing it. Document id
    /// lists are new List copies, so later index changes do not alter exported data. Postings
    /// follow the run's ordinal value order; lanes with no postings are still exported.
    /// </summary>
    internal void ExportLanes(List<LorrovexIndexCatalogSidecarWire.EqualityLane> lanes)
    {
        foreach (KeyValuePair<string, IndexRun> pair in _indexes)
        {
            LorrovexIndexCatalogSidecarWire.EqualityLane lane =
                new() { LaneKey = pair.Key };
            foreach (KeyValuePair<string, HashSet<string>> pairs in pair.Value.ByCanonicalValue)
            {
                lane.Postings.Add(new LorrovexIndexCatalogSidecarWire.EqualityPosting
                {
                    CanonicalValue = pairs.Key,
                    DocumentIds = new List<string>(pairs.Value)
                });
            }

            lanes.Add(lane);
        }
    }

    /// <summary>
    /// Replaces all in-memory lanes with the imported ones and rebuilds each reverse map from the
    /// postings. For postings a:[d1] and b:[d1,d2], the reverse map becomes d1:[a,b] and d2:[b].
    /// Lane keys are used as given, not re-split or validated.
    /// </summary>
    internal void ImportLanes(IReadOnlyList<LorrovexIndexCatalogSidecarWire.EqualityLane> lanes)
    {
        Clear();
        foreach (LorrovexIndexCatalogSidecarWire.EqualityLane lane in lanes)
        {
            IndexRun run = GetOrCreateRun(lane.LaneKey);
            foreach (LorrovexIndexCatalogSidecarWire.EqualityPosting posting in lane.Postings)
            {
                HashSet<string> set = new(StringComparer.Ordinal);
                foreach (string documentId in posting.DocumentIds)
                {
                    set.Add(documentId);
                    if (!run.DocumentToCanonicals.TryGetValue(documentId, out List<string> canons))
                    {
                        canons = [];
                        run.DocumentToCanonicals[documentId] = canons;
                    }

                    // A document listed under the same value more than once still gets that value
                    // in its reverse list only once.
                    if (!canons.Contains(posting.CanonicalValue, StringComparer.Ordinal))
                    {
                        canons.Add(posting.CanonicalValue);
                    }
                }

                run.ByCanonicalValue[posting.CanonicalValue] = set;
            }
        }
    }

    internal int Count(
        string collectionName,
        string fieldName,
        LorrovexIndexedFieldQuery query,
        LorrovexDocumentDirectory? directory = null)
    {
        // With a directory, the count is the length of the directory result; in-memory lanes are
        // not consulted.
        if (directory is not null)
        {
            return Find(collectionName, fieldName, query, directory).Count;
        }

        // For an in-memory equality query, the stored posting set's Count is read directly,
        // avoiding the list copy Find would make.
        if (query is LorrovexIndexedFieldEqualsValueQuery equality &&
            TryGetEqualityPostingSet(collectionName, fieldName, equality.Value, out HashSet<string>? postings) &&
            postings is not null)
        {
            return postings.Count;
        }

        // In-values and range queries, and equality on a missing lane or value, go through Find; a
        // missing lane or value gives 0.
        return Find(collectionName, fieldName, query, null).Count;
    }

    /// <summary>
    /// The returned set is the one held by the run, not a copy, so changing it changes the index.
    /// </summary>
    internal bool TryGetEqualityPostings(
        string collectionName,
        string fieldName,
        string canonical,
        out HashSet<string>? postings) =>
        TryGetEqualityPostingSet(collectionName, fieldName, canonical, out postings);

    internal int CountWithFieldFilter(
        LorrovexInMemoryDatabaseState state,
        string collectionName,
        string indexFieldName,
        LorrovexIndexedFieldQuery indexQuery,
        string filterFieldName,
        LorrovexIndexedFieldQuery filterQuery,
        LorrovexDocumentDirectory? directory = null)
    {
        // Checked before any lookup, so a non-equality filter throws InvalidArgument even when the
        // index query would match nothing.
        if (filterQuery is not LorrovexIndexedFieldEqualsValueQuery filterEquality)
        {
            throw new LorrovexPersistenceException(
                LorrovexPersistenceErrorCode.InvalidArgument,
                "Filtered count requires an equality query on the filter field.");
        }

        if (directory is not null)
        {
            IReadOnlyList<string> candidates =
                Find(collectionName, indexFieldName, indexQuery, directory);
            // Returning early skips fetching the filter field's postings from the directory.
            if (candidates.Count == 0)
            {
                return 0;
            }

            // The filter results go into a set so each candidate is checked in constant time.
            HashSet<string> filterMatches = new(directory
                .FindEquality(collectionName, filterFieldName, filterEquality.Value));

            int count = 0;
            foreach (string documentId in candidates)
            {
                if (filterMatches.Contains(documentId))
                {
                    count++;
                }
            }

            return count;
        }

        // When both queries are equalities and both lanes hold posting sets for the values, the
        // answer is a set intersection. Otherwise it falls through: a missing index value makes
        // Find return nothing and the count 0, while a missing filter lane or value leads to
        // reading payloads.
        if (indexQuery is LorrovexIndexedFieldEqualsValueQuery indexEquality &&
            TryCountEqualityIntersection(collectionName, indexFieldName, indexEquality.Value,
                filterFieldName, filterEquality.Value, out int intersection))
        {
            return intersection;
        }

        IReadOnlyList<string> ramCandidates = Find(collectionName, indexFieldName, indexQuery, null);
        if (ramCandidates.Count == 0)
        {
            return 0;
        }

        int matched = 0;
        // Fallback reads the filter field from each candidate's stored payload with
        // TryReadCanonicalField alone and compares it ordinally to the filter value.
        foreach (string candidateId in ramCandidates)
        {
            // Ids whose document is no longer in the state are not counted.
            LorrovexStoredDocument? stored = state.TryGetDocument(collectionName, candidateId);
            if (stored is not null &&
                LorrovexUtf8JsonFieldAccess.TryReadCanonicalField(stored.Utf8Payload, filterFieldName,
                    out string? canonical) &&
                string.Equals(canonical, filterEquality.Value, StringComparison.Ordinal))
            {
                matched++;
            }
        }

        return matched;
    }

    /// <summary>
    /// Returns false when either lane or either value has no posting set, leaving the caller to
    /// choose another path.
    /// </summary>
    private bool TryCountEqualityIntersection(
        string collectionName,
        string indexFieldName,
        string indexCanonical,
        string filterFieldName,
        string filterCanonical,
        out int count)
    {
        count = 0;
        if (!TryGetEqualityPostingSet(collectionName, indexFieldName, indexCanonical, out HashSet<string>? indexPostings) ||
            !TryGetEqualityPostingSet(collectionName, filterFieldName, filterCanonical, out HashSet<string>? filterPostings))
        {
            return false;
        }

        if (indexPostings is null || filterPostings is null)
        {
            return false;
        }

        // Iterates the smaller set and probes the larger: with 10 and 10,000 postings it makes 10
        // lookups rather than 10,000.
        if (indexPostings.Count <= filterPostings.Count)
        {
            foreach (string documentId in indexPostings)
            {
                if (filterPostings.Contains(documentId))
                {
                    count++;
                }
            }
        }
        else
        {
            foreach (string documentId in filterPostings)
            {
                if (indexPostings.Contains(documentId))
                {
                    count++;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Looks up the stored posting set for one value; false with null postings when the lane or the
    /// value is absent.
    /// </summary>
    private bool TryGetEqualityPostingSet(
        string collectionName,
        string fieldName,
        string canonical,
        out HashSet<string>? postings)
    {
        postings = null;
        string ik = IndexKey(collectionName, fieldName);
        if (!_indexes.TryGetValue(ik, out IndexRun run))
        {
            return false;
        }

        return run.ByCanonicalValue.TryGetValue(canonical, out postings);
    }

    internal IReadOnlyList<string> Find(
        string collectionName,
        string fieldName,
        LorrovexIndexedFieldQuery query,
        LorrovexDocumentDirectory? directory = null)
    {
        // A directory answers every query kind itself; in-memory lanes are ignored entirely in
        // this branch.
        if (directory is not null)
        {
            return query switch
            {
                LorrovexIndexedFieldEqualsValueQuery equality =>
                    directory.FindEquality(collectionName, fieldName, equality.Value),
                LorrovexIndexedFieldInValuesQuery membership =>
                    directory.FindEqualityIn(collectionName, fieldName, membership.Values),
                LorrovexIndexedFieldRangeQuery range =>
                    directory.FindEqualityRange(collectionName, fieldName, range.MinInclusive, range.MaxExclusive),
                _ => throw new LorrovexPersistenceException(
                    LorrovexPersistenceErrorCode.InternalInvariant,
                    "Unknown query.")
            };
        }

        string ik = IndexKey(collectionName, fieldName);
        if (!_indexes.TryGetValue(ik, out IndexRun? run))
        {
            return [];
        }

        // In-memory queries return fresh lists, never the stored sets, so callers may modify the
        // result. Any other query type throws InternalInvariant in both branches.
        return query switch
        {
            LorrovexIndexedFieldEqualsValueQuery equality =>
                run.ByCanonicalValue.TryGetValue(equality.Value, out HashSet<string>? postings)
                    ? new List<string>(postings)
                    : new List<string>(),
            LorrovexIndexedFieldInValuesQuery membership =>
                CollectIn(run.ByCanonicalValue, membership.Values),
            LorrovexIndexedFieldRangeQuery range =>
                CollectRange(run.ByCanonicalValue, range.MinInclusive, range.MaxExclusive),
            _ => throw new LorrovexPersistenceException(
                LorrovexPersistenceErrorCode.InternalInvariant,
                "Unknown query.")
        };
    }

    /// <summary>
    /// Always queries the directory, splitting the key back into collection and field at the first
    /// separator. "orders\x1Fstatus" splits at index 6 into "orders" and "status".
    /// </summary>
    internal IReadOnlyList<string> FindByIndexKey(
        string indexKey,
        LorrovexIndexedFieldQuery query,
        LorrovexDocumentDirectory directory)
    {
        // indexKey must be IndexKey(collection, field) — first U+001F split matches IndexKey encoding.
        int split = indexKey.IndexOf('\x1F');
        // split is -1 without a separator and 0 when the collection part is empty; a separator as
        // the last character leaves an empty field. Each of these returns no ids.
        if (split <= 0 || split >= indexKey.Length - 1)
        {
            return [];
        }

        string collectionName = indexKey[..split];
        string fieldName = indexKey[(split + 1)..];
        return Find(collectionName, fieldName, query, directory);
    }

    /// <summary>
    /// Unions the posting sets of the requested values, ignoring values with no postings. For
    /// values [a,b] with a:{d1} and b:{d1,d2}, the result is {d1,d2}, each id once; list order is
    /// not defined.
    /// </summary>
    private static List<string> CollectIn(SortedDictionary<string, HashSet<string>> map,
        IReadOnlyCollection<string> values)
    {
        HashSet<string> matches = new(StringComparer.Ordinal);
        foreach (string value in values)
        {
            if (map.TryGetValue(value, out HashSet<string>? postings))
            {
                foreach (string documentId in postings)
                {
                    matches.Add(documentId);
                }
            }
        }

        return [.. matches];
    }

    /// <summary>
    /// Scans every value in the lane and unions the ids whose value lies in range, so a document
    /// with several array values inside the range appears once. With both bounds null, every
    /// indexed document is returned.
    /// </summary>
    private static List<string> CollectRange(
        SortedDictionary<string, HashSet<string>> map,
        string? minInclusive,
        string? maxExclusive)
    {
        HashSet<string> matches = new(StringComparer.Ordinal);
        foreach (KeyValuePair<string, HashSet<string>> pair in map)
        {
            // Integers compare by number, which the ordinal key order does not follow, so keys
            // outside either bound are skipped one by one. A null bound leaves that side open.
            if (minInclusive is not null && LorrovexCanonicalIndexValue.Compare(pair.Key, minInclusive) < 0)
            {
                continue;
            }

            if (maxExclusive is not null && LorrovexCanonicalIndexValue.Compare(pair.Key, maxExclusive) >= 0)
            {
                continue;
            }

            foreach (string documentId in pair.Value)
            {
                matches.Add(documentId);
            }
        }

        return [.. matches];
    }

    /// <summary>
    /// Applies each equality definition for the collection. In directory mode the document's
    /// current values are published, honoring documentIsNew; otherwise an existing in-memory lane
    /// is updated by removing then re-adding, while a missing lane is left uncreated.
    /// </summary>
    internal void OnUpsert(
        LorrovexInMemoryDatabaseState state,
        string collectionName,
        string documentId,
        JsonElement document,
        IReadOnlyList<LorrovexSecondaryIndexDefinitionWire> defs,
        bool documentIsNew = false)
    {
        foreach (LorrovexSecondaryIndexDefinitionWire def in defs)
        {
            if (!LorrovexSecondaryIndexDefinitionWire.IsEquality(def) ||
                !string.Equals(def.CollectionName, collectionName, StringComparison.Ordinal))
            {
                continue;
            }

            if (state.Directory != null)
            {
                PublishEqualityToDirectory(state.Directory, def, documentId,
                    CollectCanonicalsFromElement(document, def.FieldName), documentIsNew);
                continue;
            }

            string ik = IndexKey(collectionName, def.FieldName);
            if (_indexes.TryGetValue(ik, out IndexRun? run))
            {
                RemoveDocumentFromRun(run, documentId);
                AddDocumentToRun(run, def.FieldName, documentId, document);
            }
        }
    }

    internal void OnUpsertUtf8(
        LorrovexInMemoryDatabaseState state,
        string collectionName,
        string documentId,
        ReadOnlyMemory<byte> utf8,
        IReadOnlyList<LorrovexSecondaryIndexDefinitionWire> defs)
    {
        // An empty payload is ignored: no definition is applied and existing postings stay as they
        // are.
        if (utf8.IsEmpty)
        {
            return;
        }

        // Fast path: one byte-level pass extracts the indexed fields, plus any partial-filter
        // fields, into canons, which OnUpsertCanons then applies without building a JsonDocument.
        Dictionary<string, List<string>> canons = new(StringComparer.Ordinal);
        HashSet<string> fields = CollectEqualityFields(collectionName, defs);
        if (fields.Count > 0 &&
            LorrovexUtf8JsonFieldAccess.TryExtractIndexFields(utf8.Span, fields,
                canons, null, null, null, null, true))
        {
            OnUpsertCanons(collectionName, documentId, canons, defs, state.Directory);
            return;
        }

        using JsonDocument parsed = JsonDocument.Parse(utf8);
        // Used when no fields are collected or extraction fails: the payload is parsed fully and
        // applied through OnUpsert with documentIsNew left false.
        OnUpsert(state, collectionName, documentId, parsed.RootElement, defs);
    }

    /// <summary>
    /// Applies pre-extracted values per equality definition for the collection. Both the partial
    /// filter and the indexed field are read from canonsByField, so the dictionary must hold the
    /// filter field too; CollectEqualityFields provides this.
    /// </summary>
    internal void OnUpsertCanons(
        string collectionName,
        string documentId,
        IReadOnlyDictionary<string, List<string>> canonsByField,
        IReadOnlyList<LorrovexSecondaryIndexDefinitionWire> defs,
        LorrovexDocumentDirectory? directory = null,
        bool documentIsNew = false)
    {
        foreach (LorrovexSecondaryIndexDefinitionWire def in defs)
        {
            if (!LorrovexSecondaryIndexDefinitionWire.IsEquality(def) ||
                !string.Equals(def.CollectionName, collectionName, StringComparison.Ordinal))
            {
                continue;
            }

            // A document that fails the partial filter or lacks values for the field is taken out
            // of the lane rather than skipped, so one that stops matching loses its old postings.
            if (!PassesPartialFilter(def, canonsByField) ||
                !canonsByField.TryGetValue(def.FieldName, out List<string>? canonicals) ||
                canonicals == null ||
                canonicals.Count == 0)
            {
                // A new document has nothing published yet, so unindexing is skipped.
                if (!documentIsNew)
                {
                    directory?.UnindexEquality(collectionName, def.FieldName, documentId);
                }

                if (directory == null &&
                    _indexes.TryGetValue(IndexKey(collectionName, def.FieldName), out IndexRun? staleRun))
                {
                    RemoveDocumentFromRun(staleRun, documentId);
                }

                continue;
            }

            if (directory != null)
            {
                PublishEqualityToDirectory(directory, def, documentId, canonicals, documentIsNew);
                continue;
            }

            // Unlike OnUpsert, this path creates the lane if needed, so the first write to a
            // collection can start an in-memory index.
            IndexRun run = GetOrCreateRun(IndexKey(collectionName, def.FieldName));
            RemoveDocumentFromRun(run, documentId);
            foreach (string canonical in canonicals)
            {
                AddPosting(run, canonical, documentId);
            }

            // Stored as a copy so later changes to the caller's list do not alter the run.
            run.DocumentToCanonicals[documentId] = [.. canonicals];
        }
    }

    /// <summary>
    /// Collects every field the byte extractor must read for the collection's equality definitions:
    /// each indexed field and, where set, its partial-filter field. Duplicates collapse ordinally.
    /// </summary>
    private static HashSet<string> CollectEqualityFields(
        string collectionName,
        IReadOnlyList<LorrovexSecondaryIndexDefinitionWire> defs)
    {
        HashSet<string> fields = new(StringComparer.Ordinal);
        foreach (LorrovexSecondaryIndexDefinitionWire def in defs)
        {
            if (!LorrovexSecondaryIndexDefinitionWire.IsEquality(def) ||
                !string.Equals(def.CollectionName, collectionName, StringComparison.Ordinal) ||
                string.IsNullOrEmpty(def.FieldName))
            {
                continue;
            }

            fields.Add(def.FieldName);
            if (!string.IsNullOrEmpty(def.PartialEqualField))
            {
                fields.Add(def.PartialEqualField);
            }
        }

        return fields;
    }

    /// <summary>
    /// Re-indexes only definitions whose field name ordinally equals the patched field; others keep
    /// their postings. Directory mode republishes as an existing document, and in-memory mode
    /// updates only existing lanes.
    /// </summary>
    internal void OnPatch(
        LorrovexInMemoryDatabaseState state,
        string collectionName,
        string documentId,
        JsonElement document,
        string patchedFieldName,
        IReadOnlyList<LorrovexSecondaryIndexDefinitionWire> defs)
    {
        foreach (LorrovexSecondaryIndexDefinitionWire def in defs)
        {
            if (!LorrovexSecondaryIndexDefinitionWire.IsEquality(def) ||
                !string.Equals(def.CollectionName, collectionName, StringComparison.Ordinal) ||
                !string.Equals(def.FieldName, patchedFieldName, StringComparison.Ordinal))
            {
                continue;
            }

            if (state.Directory != null)
            {
                PublishEqualityToDirectory(state.Directory, def, documentId,
                    CollectCanonicalsFromElement(document, def.FieldName), false);
                continue;
            }

            string ik = IndexKey(collectionName, def.FieldName);
            if (_indexes.TryGetValue(ik, out IndexRun? run))
            {
                RemoveDocumentFromRun(run, documentId);
                AddDocumentToRun(run, def.FieldName, documentId, document);
            }
        }
    }

    /// <summary>
    ///     Equality index repair after an Int64 field patch. Returns <c>false</c> when an in-memory
    ///     index holds no single posting for the document that could be replaced in place.
    /// </summary>
    internal bool TryOnPatchInt64Equality(
        string collectionName,
        string documentId,
        string fieldName,
        long newValue,
        IReadOnlyList<LorrovexSecondaryIndexDefinitionWire> defs,
        LorrovexDocumentDirectory? directory = null)
    {
        // With no definitions there is nothing to repair, which counts as success.
        if (defs.Count == 0)
        {
            return true;
        }

        if (directory != null)
        {
            // The canonical is formatted once and indexed with the flag true, as for an existing
            // document, under each matching definition.
            string canonical = LorrovexCanonicalIndexValue.FormatInt64(newValue);
            foreach (LorrovexSecondaryIndexDefinitionWire def in defs)
            {
                if (!LorrovexSecondaryIndexDefinitionWire.IsEquality(def) ||
                    !string.Equals(def.CollectionName, collectionName, StringComparison.Ordinal) ||
                    !string.Equals(def.FieldName, fieldName, StringComparison.Ordinal))
                {
                    continue;
                }

                directory.IndexEquality(collectionName, fieldName, canonical, documentId, true);
            }

            return true;
        }

        // No in-memory lanes means nothing could hold the document, so success is reported.
        if (_indexes.Count == 0)
        {
            return true;
        }

        foreach (LorrovexSecondaryIndexDefinitionWire def in defs)
        {
            if (!LorrovexSecondaryIndexDefinitionWire.IsEquality(def) ||
                !string.Equals(def.CollectionName, collectionName, StringComparison.Ordinal) ||
                !string.Equals(def.FieldName, fieldName, StringComparison.Ordinal))
            {
                continue;
            }

            // In-place replacement needs exactly one stored value: a missing lane, an unindexed
            // document, or an array-valued document with two values returns false. Matching
            // definitions handled earlier in the loop keep their update.
            if (!_indexes.TryGetValue(IndexKey(collectionName, fieldName), out IndexRun? run) ||
                !run.DocumentToCanonicals.TryGetValue(documentId, out List<string>? existing) ||
                existing.Count != 1)
            {
                return false;
            }

            string replacement = LorrovexCanonicalIndexValue.FormatInt64(newValue);
            // When the stored value already equals the new canonical, both maps stay as they are.
            if (!string.Equals(existing[0], replacement, StringComparison.Ordinal))
            {
                RemoveDocumentFromRun(run, documentId);
                AddPosting(run, replacement, documentId);
                run.DocumentToCanonicals[documentId] = [replacement];
            }
        }

        return true;
    }

    internal void OnDelete(
        string collectionName,
        string documentId,
        IReadOnlyList<LorrovexSecondaryIndexDefinitionWire> defs,
        LorrovexDocumentDirectory? directory = null)
    {
        // Nothing to unindex when there are no in-memory lanes and no directory, or no
        // definitions.
        if ((_indexes.Count == 0 && directory == null) || defs.Count == 0)
        {
            return;
        }

        foreach (LorrovexSecondaryIndexDefinitionWire def in defs)
        {
            if (LorrovexSecondaryIndexDefinitionWire.IsEquality(def) &&
                string.Equals(def.CollectionName, collectionName, StringComparison.Ordinal))
            {
                // Unlike the upsert paths, deletion clears the directory and any in-memory lane
                // alike, so neither store keeps postings for the removed id.
                directory?.UnindexEquality(collectionName, def.FieldName, documentId);
                if (_indexes.TryGetValue(IndexKey(collectionName, def.FieldName), out IndexRun? run))
                {
                    RemoveDocumentFromRun(run, documentId);
                }
            }
        }
    }

    /// <summary>
    /// The reverse map drives removal, so only the sets the document was posted under are touched;
    /// an id never indexed in this run is a no-op.
    /// </summary>
    private static void RemoveDocumentFromRun(IndexRun run, string documentId)
    {
        if (!run.DocumentToCanonicals.TryGetValue(documentId, out List<string>? canonicals))
        {
            return;
        }

        _ = run.DocumentToCanonicals.Remove(documentId);
        foreach (string canonical in canonicals)
        {
            if (!run.ByCanonicalValue.TryGetValue(canonical, out HashSet<string> postings))
            {
                continue;
            }

            _ = postings.Remove(documentId);
            // Emptied sets are dropped so their values leave range scans, exports and value
            // lookups.
            if (postings.Count == 0)
            {
                _ = run.ByCanonicalValue.Remove(canonical);
            }
        }
    }

    /// <summary>
    /// Fills a freshly cleared run from the snapshot. At 2048 or more documents the work runs
    /// through Parallel.ForEach, but each document is added under a lock on the run because its
    /// dictionaries are not thread-safe; 2047 documents run sequentially.
    /// </summary>
    private static void RebuildEqualityBucket(
        LorrovexSecondaryIndexDefinitionWire def,
        IndexRun run,
        Dictionary<string, LorrovexStoredDocument> bucket)
    {
        string fieldName = def.FieldName;
        if (bucket.Count >= 2048)
        {
            Parallel.ForEach(bucket, new ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount }, doc =>
            {
                lock (run)
                {
                    AddDocumentToRunUtf8(run, def, fieldName, doc.Key, doc.Value.Utf8Payload);
                }
            });
            return;
        }

        foreach (KeyValuePair<string, LorrovexStoredDocument> pair in bucket)
        {
            AddDocumentToRunUtf8(run, def, fieldName, pair.Key, pair.Value.Utf8Payload);
        }
    }

    /// <summary>
    /// Without both a partial field and a partial value there is no filter. Otherwise the document
    /// passes only when the values extracted for that field include the required canonical: with a
    /// status="active" filter, status [active] passes, and a missing status fails.
    /// </summary>
    private static bool PassesPartialFilter(
        LorrovexSecondaryIndexDefinitionWire def,
        IReadOnlyDictionary<string, List<string>> canonsByField)
    {
        if (string.IsNullOrEmpty(def.PartialEqualField) || string.IsNullOrEmpty(def.PartialEqualCanonical))
        {
            return true;
        }

        return canonsByField.TryGetValue(def.PartialEqualField, out List<string>? canons) &&
               canons is not null &&
               canons.Contains(def.PartialEqualCanonical, StringComparer.Ordinal);
    }

    /// <summary>
    /// Byte-level form of the partial filter: reads one value, top-level then nested, and compares
    /// it ordinally to the required canonical.
    /// </summary>
    private static bool PassesPartialFilterUtf8(
        LorrovexSecondaryIndexDefinitionWire def,
        ReadOnlySpan<byte> utf8)
    {
        if (string.IsNullOrEmpty(def.PartialEqualField) || string.IsNullOrEmpty(def.PartialEqualCanonical))
        {
            return true;
        }

        return (LorrovexUtf8JsonFieldAccess.TryReadCanonicalField(
                   utf8,
                   def.PartialEqualField,
                   out string? canonical) ||
               LorrovexUtf8JsonFieldAccess.TryReadNestedCanonicalField(
                   utf8,
                   def.PartialEqualField,
                   out canonical)) &&
               string.Equals(canonical, def.PartialEqualCanonical, StringComparison.Ordinal);
    }

    /// <summary>
    /// One lane's postings. Every id in a value's posting set is listed under that value in
    /// DocumentToCanonicals, which makes removal possible by document id; value keys are kept in
    /// ordinal order.
    /// </summary>
    private sealed class IndexRun
    {
        internal SortedDictionary<string, HashSet<string>> ByCanonicalValue { get; } =
            new(StringComparer.Ordinal);

        internal Dictionary<string, List<string>> DocumentToCanonicals { get; } = new(StringComparer.Ordinal);
    }
}
