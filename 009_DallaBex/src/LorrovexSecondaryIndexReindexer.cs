/*
 * Refreshes every index structure for one document from its UTF-8 JSON body. Reindex first
 * classifies the collection's definitions, then gathers the fields that equality and compound
 * indexes need. It tries a single-pass extractor, and if that fails it falls back to parsing a
 * JsonDocument for element-based upserts. Typed int64, spatial and vector indexes are updated
 * afterwards on their own paths. The scratch collections are per thread and cleared whenever they
 * are rented, so calls must not nest on one thread while a previous call still uses them.
 */
using System.Text.Json;

namespace DallaBex;

/// <summary>
/// Refreshes known ordinal lanes for one collection: typed int64, equality, and compound — scanning
/// UTF-8 once and materializing at most one JsonDocument when needed.
/// </summary>
internal static class LorrovexSecondaryIndexReindexer
{
    /// <summary>
    /// One instance per thread, created lazily and reused across calls to avoid allocation; its
    /// contents are valid only until the next rent on the same thread.
    /// </summary>
    [ThreadStatic]
    private static HashSet<string>? t_indexFieldScratch;

    [ThreadStatic]
    private static Dictionary<string, List<string>>? t_indexCanonScratch;

    [ThreadStatic]
    private static Dictionary<string, long>? t_indexInt64Scratch;

    internal static void ApplyForDocument(LorrovexInMemoryDatabaseState state, string collectionName, string documentId, bool documentIsNew = false)
    {
        // A missing document is a no-op; existing index entries for that id are left untouched.
        var stored = state.TryGetDocument(collectionName, documentId);
        if (stored is null)
        {
            return;
        }

        Reindex(state, collectionName, documentId, stored.Utf8Payload, documentIsNew);
    }

    internal static void Reindex(
        LorrovexInMemoryDatabaseState state,
        string collectionName,
        string documentId,
        ReadOnlyMemory<byte> utf8Payload,
        bool documentIsNew = false,
        bool harvestHotColumns = false)
    {
        var defs = state.SecondaryIndexDefinitions;
        // An empty body returns before any index is touched, including spatial and vector.
        if (utf8Payload.IsEmpty)
        {
            return;
        }

        // With no definitions at all, only the spatial catalog is updated; vector indexing and
        // hot-column harvesting are skipped on this path.
        if (defs.Count == 0)
        {
            state.SpatialIndexes.IndexDocumentIfRegistered(collectionName, documentId, utf8Payload.Span, state.Directory);
            return;
        }

        var hasEquality = false;
        var hasCompound = false;
        var hasTyped = false;
        // Each definition of this collection sets at most one flag; spatial and vector kinds set
        // none.
        foreach (var def in defs)
        {
            if (!string.Equals(def.CollectionName, collectionName, StringComparison.Ordinal))
            {
                continue;
            }

            if (LorrovexSecondaryIndexDefinitionWire.IsEquality(def))
            {
                hasEquality = true;
            }
            else if (LorrovexSecondaryIndexDefinitionWire.IsCompound(def))
            {
                hasCompound = true;
            }
            else if (LorrovexSecondaryIndexDefinitionWire.IsTypedInt64(def))
            {
                hasTyped = true;
            }
        }

        if (hasEquality || hasCompound)
        {
            var fieldsLane = RentIndexFieldScratch();
            foreach (var def in defs)
            {
                if (!string.Equals(def.CollectionName, collectionName, StringComparison.Ordinal))
                {
                    continue;
                }

                // An equality definition needs a non-empty FieldName. Its partial-equal field is
                // extracted too, so the filter value comes from the same document.
                if (LorrovexSecondaryIndexDefinitionWire.IsEquality(def) && !string.IsNullOrEmpty(def.FieldName))
                {
                    fieldsLane.Add(def.FieldName);
                    if (!string.IsNullOrEmpty(def.PartialEqualField))
                    {
                        fieldsLane.Add(def.PartialEqualField);
                    }

                    continue;
                }

                if (LorrovexSecondaryIndexDefinitionWire.IsCompound(def))
                {
                    if (!string.IsNullOrEmpty(def.FieldName))
                    {
                        fieldsLane.Add(def.FieldName);
                    }

                    if (!string.IsNullOrEmpty(def.SortFieldName))
                    {
                        fieldsLane.Add(def.SortFieldName);
                    }
                }
            }

            var canonLane = RentIndexCanonScratch();
            var int64Lane = RentIndexInt64Scratch();
            // An empty field set or a false result from the extractor sends the work to the
            // JsonDocument fallback. Hot columns are handed to the extractor only when harvesting
            // is requested. clearAbsentExpires is passed as the negation of documentIsNew.
            if (fieldsLane.Count > 0
                && LorrovexUtf8JsonFieldAccess.TryExtractIndexFields(
                    utf8Payload.Span,
                    fieldsLane,
                    canonLane,
                    int64Lane,
                    harvestHotColumns ? state.HotColumns : null,
                    harvestHotColumns ? collectionName : null,
                    harvestHotColumns ? documentId : null,
                    clearAbsentExpires: !documentIsNew))
            {
                // Int64 values found during extraction go into hot columns whether or not
                // harvesting was requested.
                foreach (var kv in int64Lane)
                {
                    state.HotColumns.Set(collectionName, documentId, kv.Key, kv.Value);
                }

                if (hasEquality)
                {
                    state.SecondaryIndexes.OnUpsertCanons(
                        collectionName,
                        documentId,
                        canonLane,
                        defs,
                        state.Directory,
                        documentIsNew);
                }

                if (hasCompound)
                {
                    state.CompoundIndexes.OnUpsertCanons(
                        collectionName,
                        documentId,
                        canonLane,
                        int64Lane,
                        defs,
                        state.Directory,
                        documentIsNew);
                }
            }
            else
            {
                // On this path the extractor did not harvest, so the top-level int64 harvest runs
                // as a separate call.
                if (harvestHotColumns)
                {
                    LorrovexUtf8JsonFieldAccess.HarvestTopLevelInt64(
                        utf8Payload.Span,
                        collectionName,
                        documentId,
                        state.HotColumns);
                }

                // Invalid JSON makes Parse throw out of Reindex. The document is disposed when
                // this block ends.
                using var doc = JsonDocument.Parse(utf8Payload);
                var root = doc.RootElement;
                if (hasEquality)
                {
                    state.SecondaryIndexes.OnUpsert(state, collectionName, documentId, root, defs, documentIsNew);
                }

                if (hasCompound)
                {
                    state.CompoundIndexes.OnUpsert(collectionName, documentId, root, defs, state.Directory, documentIsNew);
                }
            }
        }

        // Harvesting also applies when neither equality nor compound indexes exist for the
        // collection, since the branch above did not run.
        if (harvestHotColumns && !hasEquality && !hasCompound)
        {
            LorrovexUtf8JsonFieldAccess.HarvestTopLevelInt64(
                utf8Payload.Span,
                collectionName,
                documentId,
                state.HotColumns);
        }

        // The typed int64 index reads the raw payload itself, independent of the lanes above.
        if (hasTyped)
        {
            state.TypedInt64Indexes.OnUpsertUtf8(collectionName, documentId, utf8Payload, defs, state.Directory);
        }

        state.SpatialIndexes.IndexDocumentIfRegistered(collectionName, documentId, utf8Payload.Span, state.Directory);
        // Called unconditionally; any per-collection filtering is left to the vector index.
        state.VectorIndexes.IndexDocument(
            collectionName,
            documentId,
            utf8Payload.Span,
            state.Directory);
    }

    /// <summary>
    /// Lazily creates the thread's set and clears it, so leftovers from a previous document never
    /// leak into this one.
    /// </summary>
    private static HashSet<string> RentIndexFieldScratch()
    {
        var set = t_indexFieldScratch ??= new HashSet<string>(StringComparer.Ordinal);
        set.Clear();
        return set;
    }

    private static Dictionary<string, List<string>> RentIndexCanonScratch()
    {
        var canonLane = t_indexCanonScratch ??= new Dictionary<string, List<string>>(StringComparer.Ordinal);
        canonLane.Clear();
        return canonLane;
    }

    private static Dictionary<string, long> RentIndexInt64Scratch()
    {
        var int64Lane = t_indexInt64Scratch ??= new Dictionary<string, long>(StringComparer.Ordinal);
        int64Lane.Clear();
        return int64Lane;
    }
}
