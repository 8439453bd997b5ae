using System.Text.Json;
using Robotico.Result;

namespace DallaBex;

/// <summary>Holds collection buckets, persistence sequence, and optional secondary index definitions.</summary>
/// <remarks>Populated and persisted by <see cref="InMemoryDocumentDatabase"/> as the single source of truth.</remarks>
internal sealed class LorrovexInMemoryDatabaseState
{
    /// <summary>Paged corpus slot table. Canonical RAM tier — same instance as <see cref="Pages"/>.</summary>
    public Dictionary<string, Dictionary<string, LorrovexStoredDocument>> Collections => Pages.Slots;

    /// <summary>Page/Frame/Slot corpus; canonical RAM tier for the hydration ladder.</summary>
    internal LorrovexPageCorpus Pages { get; } = new LorrovexPageCorpus();

    /// <summary>Declared indexes (kind + field) derived from user filter shapes, persisted in envelope.</summary>
    public List<LorrovexSecondaryIndexDefinitionWire> SecondaryIndexDefinitions { get; } =
        new List<LorrovexSecondaryIndexDefinitionWire>();

    /// <summary>Maintained secondary equality indexes (rebuilt on load and updated on writes).</summary>
    public LorrovexSecondaryIndexCatalog SecondaryIndexes { get; } = new LorrovexSecondaryIndexCatalog();

    /// <summary>Maintained <c>Int64</c> typed indexes (supersedes JSON secondary rows on numeric lanes).</summary>
    public LorrovexTypedInt64IndexCatalog TypedInt64Indexes { get; } = new LorrovexTypedInt64IndexCatalog();

    /// <summary>Compound catalog (<c>Int64&amp;JsonEqual</c> v2 with v1 fallback).</summary>
    public LorrovexCompoundIndexCatalog CompoundIndexes { get; } = new LorrovexCompoundIndexCatalog();

    /// <summary>Spatial indexes with native rectangle candidates for lat/lon queries.</summary>
    public LorrovexSpatialIndexCatalog SpatialIndexes { get; } = new LorrovexSpatialIndexCatalog();

    /// <summary>First-class ANN lanes with native nearest candidate keys.</summary>
    public LorrovexVectorIndexCatalog VectorIndexes { get; } = new LorrovexVectorIndexCatalog();

    /// <summary>Built-in native columns/covering payloads for the hot lane.</summary>
    public LorrovexHotColumnCatalog HotColumns { get; } = new LorrovexHotColumnCatalog();

    /// <summary>Durable write sequence after the last successful <c>SaveChanges</c>/save flush.</summary>
    public ulong LastCommittedSequence { get; set; }

    /// <summary>Schema version captured on <c>SaveChanges</c> when persisting.</summary>
    public uint SchemaVersion { get; set; }

    /// <summary>Ordered history for CDC; appended together with every durable data mutation, reset with the corpus.</summary>
    public List<LorrovexChangeRecord> ChangeFeed { get; } = new List<LorrovexChangeRecord>();

    /// <summary>Mutation-time reclaimable-byte evidence for compaction triggers and victim selection.
    /// Credited when an older copy is cut loose (stale replaced/deleted blobs).</summary>
    internal LorrovexArenaFreeSpaceMap FreeSpace { get; } = new LorrovexArenaFreeSpaceMap();

    /// <summary>Per-collection sorted key index.</summary>
    public LorrovexCollectionSortedKeyIndex SortedKeys { get; } = new LorrovexCollectionSortedKeyIndex();

    /// <summary>Durable btree directory (id → arena blob). Rebuilt on open; loaded envelopes project
    /// into the same tree after <see cref="FromEnvelope"/>.</summary>
    internal LorrovexDocumentDirectory? Directory { get; set; }

    /// <summary>Demand pager for lazy arena reads.</summary>
    internal LorrovexDocumentPager? Pager { get; set; }

    /// <summary>
    /// The directory is created up front so a fresh volume routes lookups, counts and id walks
    /// through the directory paths rather than treating the overlay as the whole corpus.
    /// </summary>
    internal static LorrovexInMemoryDatabaseState CreateEmptyVolume() =>
        new LorrovexInMemoryDatabaseState { Directory = new LorrovexDocumentDirectory() };

    /// <summary>
    /// Counts allocator-resident bytes plus every slot that already holds UTF-8; paged cells
    /// without a resident copy add nothing, so this never forces a pager read.
    /// </summary>
    internal long OverlayResidentUtf8Bytes()
    {
        long total = Pages.Allocator.ResidentBytes;
        foreach (Dictionary<string, LorrovexStoredDocument> bucket in Collections.Values)
        {
            foreach (LorrovexStoredDocument stored in bucket.Values)
            {
                if (stored.TryGetResidentUtf8(out byte[] residentUtf8))
                {
                    total += residentUtf8.Length;
                }
            }
        }

        return total;
    }

    /// <summary>Live opened v3 file when demand-backed — O(1) stats and directory metadata without stream round-trips.</summary>
    internal LorrovexPrimaryV3Codec.ParsedFile? OpenPrimaryParsed { get; set; }

    /// <summary>Cached sum of live arena blob bytes — slot-index summary, O(1) stats.</summary>
    internal long CachedLivePackedBytes { get; set; }

    internal bool LivePackedBytesValid { get; set; }

    /// <summary>Credit old blob bytes when a mutation supersedes or deletes an arena locator.</summary>
    internal void NotePackedBlobGarbage(LorrovexPrimaryV3Codec.BlobRef blob)
    {
        // A negative offset or a non-positive length means there is no arena blob to credit, so
        // the free-space map and the cached total stay untouched.
        if (blob.Offset < 0 || blob.Length <= 0)
        {
            return;
        }

        // The free-space map reports whether this range was new; crediting the same blob twice
        // would subtract its bytes from the cached total twice.
        if (!FreeSpace.Add(blob.Offset, blob.Length))
        {
            return; // already credited
        }

        // Only an established total is adjusted; while invalid it is left alone until
        // SetLivePackedBytes supplies a fresh figure.
        if (LivePackedBytesValid)
        {
            // Clamped at zero, so a credit larger than the cached total cannot leave a negative
            // byte count.
            CachedLivePackedBytes = Math.Max(0, CachedLivePackedBytes - blob.Length);
        }
    }

    internal void SetLivePackedBytes(long packed)
    {
        // Negative input is clamped to zero, and setting a value is what makes later garbage
        // credits adjust it.
        CachedLivePackedBytes = Math.Max(0, packed);
        LivePackedBytesValid = true;
    }

    /// <summary>After atomic copy-forward reclaims arena file space, cached packed bytes follow the new tail growth only — clear index-driven garbage credits.</summary>
    internal void MarkPackedAfterCopyForward(long packed)
    {
        SetLivePackedBytes(packed);
        // Credits refer to offsets in the arena before copy-forward; keeping them would
        // double-count space the copy already reclaimed.
        FreeSpace.Clear();
    }

    internal void PinOverlayBucket(Dictionary<string, LorrovexStoredDocument> bucket)
    {
        Pages.PinBucket(bucket);
    }

    internal void UnpinOverlayBucket(Dictionary<string, LorrovexStoredDocument> bucket)
    {
        Pages.UnpinBucket(bucket);
    }

    internal Dictionary<string, LorrovexStoredDocument> WritableCollectionBucket(string collectionName)
    {
        // Pinned pages are shared with the directory-warmed tier (and possibly a published committed
        // snapshot): they may not be patched in place. A private page is copied first (copy-on-write).
        return Pages.WritableBucket(collectionName);
    }

    /// <summary>
    /// Equality, typed Int64 and compound catalogs rebuild from the full definition list first;
    /// spatial and vector lanes are collected separately from the same list.
    /// </summary>
    internal void RebuildAllIndexes()
    {
        SecondaryIndexes.Rebuild(this, SecondaryIndexDefinitions);
        TypedInt64Indexes.Rebuild(this, SecondaryIndexDefinitions);
        CompoundIndexes.Rebuild(this, SecondaryIndexDefinitions);
        // Ordinal set so that several spatial definitions on one collection trigger a single
        // spatial rebuild for it.
        HashSet<string> spatialCollections = new HashSet<string>(StringComparer.Ordinal);
        foreach (LorrovexSecondaryIndexDefinitionWire definition in SecondaryIndexDefinitions)
        {
            if (LorrovexSecondaryIndexDefinitionWire.IsSpatial(definition))
            {
                if (definition.CollectionName is { } spatialCollection)
                {
                    spatialCollections.Add(spatialCollection);
                }
            }

            // For vector definitions the dimension count travels in SortFieldName; a definition
            // whose value does not parse as an invariant integer registers no lane.
            if (LorrovexSecondaryIndexDefinitionWire.IsVector(definition)
                && definition.CollectionName is { } vectorCollection
                && definition.FieldName is { } vectorField
                && int.TryParse(definition.SortFieldName, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int vectorDims))
            {
                VectorIndexes.Register(vectorCollection, vectorField, vectorDims);
            }
        }

        // Spatial rebuild is skipped entirely when no spatial definition names a collection.
        if (spatialCollections.Count > 0)
        {
            SpatialIndexes.Rebuild(this, spatialCollections);
        }

        foreach ((string collection, _, _) in VectorIndexes.RegisteredLanes())
        {
            ForEachDocument(
                collection,
                (id, stored) =>
                {
                    // A document whose locator cannot be read is left out of the vector lane
                    // instead of aborting the whole rebuild.
                    if (stored.TryCopyUtf8Payload(out byte[] payload))
                    {
                        VectorIndexes.IndexDocument(collection, id, payload, Directory);
                    }
                });
        }
    }

    internal void MaterializeDefinition(LorrovexSecondaryIndexDefinitionWire def)
    {
        ArgumentNullException.ThrowIfNull(def);
        // A spatial definition without a collection name falls through to the vector check and
        // then to the equality, typed and compound catalogs.
        if (LorrovexSecondaryIndexDefinitionWire.IsSpatial(def))
        {
            if (def.CollectionName is { } spatialCollection)
            {
                SpatialIndexes.Register(spatialCollection);
                ForEachDocument(
                    spatialCollection,
                    (id, stored) => SpatialIndexes.IndexDocument(spatialCollection, id, stored.Utf8Payload, Directory));
                return;
            }
        }

        if (LorrovexSecondaryIndexDefinitionWire.IsVector(def)
            && def.CollectionName is { } vectorCollection
            && def.FieldName is { } vectorField
            && int.TryParse(def.SortFieldName, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int vectorDims))
        {
            VectorIndexes.Register(vectorCollection, vectorField, vectorDims);
            ForEachDocument(
                vectorCollection,
                (id, stored) => VectorIndexes.IndexDocument(vectorCollection, id, stored.Utf8Payload, Directory));
            return;
        }

        SecondaryIndexes.Materialize(this, def);
        TypedInt64Indexes.Materialize(this, def);
        CompoundIndexes.Materialize(this, def);
    }

    public LorrovexInMemoryDatabaseState Clone()
    {
        LorrovexInMemoryDatabaseState copy = new LorrovexInMemoryDatabaseState
        {
            LastCommittedSequence = LastCommittedSequence,
            SchemaVersion = SchemaVersion,
            OpenPrimaryParsed = OpenPrimaryParsed,
        };
        // Page rows are reference-shared; the copy's bucket dicts are private (a later write copies the
        // affected page first or rebinds the bucket), so the staged writer's slot mutations
        // never bleed back into this generation.
        copy.Pages.CopyFrom(Pages);
        // Each slot is replaced with its own cell copy so the staged generation never shares a
        // document object with this one.
        foreach (Dictionary<string, LorrovexStoredDocument> bucket in copy.Pages.Slots.Values)
        {
            // Keys are copied to a list because assigning through the indexer while enumerating
            // the dictionary keys would invalidate the enumerator.
            foreach (string id in bucket.Keys.ToList())
            {
                bucket[id] = bucket[id].CloneCell();
            }
        }

        foreach (LorrovexSecondaryIndexDefinitionWire definition in SecondaryIndexDefinitions)
        {
            copy.SecondaryIndexDefinitions.Add(definition.Clone());
        }

        // Change records are shared by reference; only the list itself is new.
        copy.ChangeFeed.AddRange(ChangeFeed);

        if (Directory != null)
        {
            // The directory tree is round-tripped through its compacted form so the copy owns an
            // independent tree; the pager stays shared because it only reads the image.
            copy.Directory = new LorrovexDocumentDirectory(LorrovexPagedBPlusTree.Load(Directory.PersistCompacted()))
            {
                Sequence = Directory.Sequence,
            };
            copy.Pager = Pager;
        }

        // Indexes are rebuilt after Directory is assigned, so documents reachable only through
        // the directory are indexed too.
        copy.RebuildAllIndexes();
        // As on load, the sorted-key index is rebuilt only when there is no directory.
        if (copy.Directory == null)
        {
            copy.SortedKeys.RebuildFromState(copy);
        }

        return copy;
    }

    /// <summary>Slot index first, directory locator second.</summary>
    internal bool ContainsDocument(string collectionName, string documentId) =>
        Pages.ContainsSlot(collectionName, documentId)
        || (Directory != null && Directory.Contains(collectionName, documentId));

    internal LorrovexStoredDocument? TryGetDocument(string collectionName, string documentId)
    {
        if (Pages.TryGetSlot(collectionName, documentId, out LorrovexStoredDocument? hot))
        {
            return hot;
        }

        if (Directory != null && Directory.TryGetBlob(collectionName, documentId, out LorrovexPrimaryV3Codec.BlobRef blob))
        {
            // A blob already resident in the page corpus is served from RAM before falling back to
            // a demand pager read.
            if (Pages.TryReadRam(in blob, out LorrovexStoredDocument? paged))
            {
                return paged;
            }

            // A negative offset has no arena image behind it, so such an entry yields null even
            // though the directory lists it.
            if (Pager != null && blob.Offset >= 0)
            {
                // UTF-8 is demand-materialized from the image only when a caller exposes the element or writes.
                return LorrovexStoredDocument.FromLocator(Pager, blob);
            }
        }

        return null;
    }

    internal LorrovexStoredDocument? HydrateForMutation(string collectionName, string documentId)
    {
        if (Pages.TryGetSlot(collectionName, documentId, out LorrovexStoredDocument? hot))
        {
            return hot;
        }

        // Reuses the cold lookup chain; null means the id exists neither in a slot nor in the
        // directory.
        LorrovexStoredDocument? cold = TryGetDocument(collectionName, documentId);
        if (cold == null)
        {
            return null;
        }

        // Promote into its page (copied if shared/pinned) — the warms-on-mutation ladder.
        Pages.Put(collectionName, documentId, cold, Directory, knownNew: false);
        return cold;
    }

    internal List<string> EnumerateCollectionNamesMerged()
    {
        HashSet<string> set = new HashSet<string>(StringComparer.Ordinal);
        foreach (string name in Collections.Keys)
        {
            set.Add(name);
        }

        if (Directory != null)
        {
            foreach (string name in Directory.EnumerateCollectionNames())
            {
                set.Add(name);
            }
        }

        List<string> merged = set.ToList();
        merged.Sort(StringComparer.Ordinal);
        return merged;
    }

    internal List<string> EnumerateDocumentIdsMerged(
        string collectionName,
        string? minInclusive = null,
        string? maxExclusive = null,
        int limit = int.MaxValue)
    {
        HashSet<string> ids = new HashSet<string>(StringComparer.Ordinal);
        if (Directory != null)
        {
            // The directory is asked for at most limit ids, then overlay ids in range are merged;
            // the final sort and trim reapply the limit over the union.
            foreach (string id in Directory.EnumerateIds(collectionName, minInclusive, maxExclusive, limit))
            {
                ids.Add(id);
            }
        }

        if (Collections.TryGetValue(collectionName, out Dictionary<string, LorrovexStoredDocument>? bucket))
        {
            foreach (string id in bucket.Keys)
            {
                if ((minInclusive == null || string.CompareOrdinal(id, minInclusive) >= 0) &&
                    (maxExclusive == null || string.CompareOrdinal(id, maxExclusive) < 0))
                {
                    ids.Add(id);
                }
            }
        }

        List<string> merged = ids.ToList();
        merged.Sort(StringComparer.Ordinal);
        // Example: limit 10 with 8 directory ids and 5 new overlay ids gives 13 merged, trimmed to
        // the 10 lowest in ordinal order.
        if (merged.Count > limit)
        {
            merged.RemoveRange(limit, merged.Count - limit);
        }

        return merged;
    }

    internal int CountDocumentsMerged(string collectionName, string? minInclusive = null, string? maxExclusive = null)
    {
        // Without a directory the count falls back to enumerating the overlay, which materializes
        // the id list.
        if (Directory == null)
        {
            return EnumerateDocumentIdsMerged(collectionName, minInclusive, maxExclusive).Count;
        }

        int total = Directory.CountIds(collectionName, minInclusive, maxExclusive);
        if (Collections.TryGetValue(collectionName, out Dictionary<string, LorrovexStoredDocument>? bucket))
        {
            foreach (string id in bucket.Keys)
            {
                if ((minInclusive == null || string.CompareOrdinal(id, minInclusive) >= 0)
                    && (maxExclusive == null || string.CompareOrdinal(id, maxExclusive) < 0))
                {
                    // Overlay ids already counted by the directory are skipped so a warmed
                    // document is counted once.
                    if (!Directory.Contains(collectionName, id))
                    {
                        total++;
                    }
                }
            }
        }

        return total;
    }

    internal IReadOnlyList<string> EnumerateDocumentIdsMergedDescending(
        string collectionName,
        string? minInclusive,
        string? maxExclusive,
        int skip,
        int limit)
    {
        // This descending path serves only directory-backed states; with no directory it always
        // returns an empty list.
        if (Directory == null)
        {
            return Array.Empty<string>();
        }

        int bucketExtra = Collections.TryGetValue(collectionName, out Dictionary<string, LorrovexStoredDocument>? hotBucket)
            ? hotBucket.Count
            : 0;
        if (bucketExtra == 0)
        {
            return Directory.EnumerateIdsDescending(collectionName, minInclusive, maxExclusive, skip, limit);
        }

        // The directory window is widened by the overlay size because every overlay id can push
        // one directory id out of the requested page.
        IReadOnlyList<string> directoryWindow = Directory.EnumerateIdsDescending(
            collectionName,
            minInclusive,
            maxExclusive,
            0,
            skip + limit + bucketExtra);
        HashSet<string> merged = new HashSet<string>(directoryWindow, StringComparer.Ordinal);
        if (hotBucket != null)
        {
            foreach (string id in hotBucket.Keys)
            {
                if ((minInclusive == null || string.CompareOrdinal(id, minInclusive) >= 0) &&
                    (maxExclusive == null || string.CompareOrdinal(id, maxExclusive) < 0))
                {
                    merged.Add(id);
                }
            }
        }

        List<string> sorted = merged.ToList();
        sorted.Sort(StringComparer.Ordinal);
        int total = sorted.Count;
        if (total == 0 || skip >= total || limit == 0)
        {
            return Array.Empty<string>();
        }

        // Example: 20 sorted ids, skip 3, limit 5 gives start 17 and floor 12, so indexes 16 down
        // to 12 are returned.
        int start = total - skip;
        int floor = Math.Max(0, start - limit);
        List<string> window = new List<string>(start - floor);
        for (int index = start - 1; index >= floor; index--)
        {
            window.Add(sorted[index]);
        }

        return window;
    }

    /// <summary>
    /// Ascending id stream for one collection: walks the directory ids front-to-back, then yields the
    /// in-memory overlay ids that the directory does not hold, in ordinal order.
    /// </summary>
    internal IEnumerable<string> EnumerateDocumentIdsStreaming(string collectionName)
    {
        if (Directory == null)
        {
            // No directory (transient/test base): the overlay bucket IS the whole corpus.
            if (Collections.TryGetValue(collectionName, out Dictionary<string, LorrovexStoredDocument>? bucket))
            {
                if (bucket.Count == 0)
                {
                    yield break;
                }

                List<string> hot = bucket.Keys.ToList();
                hot.Sort(StringComparer.Ordinal);
                foreach (string id in hot)
                {
                    yield return id;
                }
            }

            yield break;
        }

        HashSet<string>? extra = null;
        if (Collections.TryGetValue(collectionName, out Dictionary<string, LorrovexStoredDocument>? overlay) && overlay.Count > 0)
        {
            extra = new HashSet<string>(overlay.Keys, StringComparer.Ordinal);
        }

        foreach (string id in Directory.EnumerateIdsStreaming(collectionName, null, null))
        {
            // Directory ids come first; the set keeps only overlay ids the directory does not
            // hold, which then follow in ordinal order, so the stream is not globally sorted once
            // both sources contribute.
            extra?.Remove(id); // already yielded from the directory
            yield return id;
        }

        if (extra != null && extra.Count > 0)
        {
            List<string> hot = extra.ToList();
            hot.Sort(StringComparer.Ordinal);
            foreach (string id in hot)
            {
                yield return id;
            }
        }
    }

    internal void ForEachDocument(string collectionName, Action<string, LorrovexStoredDocument> action)
    {
        ArgumentNullException.ThrowIfNull(action);
        foreach (string id in EnumerateDocumentIdsMerged(collectionName, null, null))
        {
            // A listed id that no longer resolves to a document is skipped instead of passed to
            // the action as null.
            LorrovexStoredDocument? stored = TryGetDocument(collectionName, id);
            if (stored != null)
            {
                action(id, stored);
            }
        }
    }

    /// <summary>Builds in-memory state from a validated wire envelope (JSON).</summary>
    public static LorrovexInMemoryDatabaseState FromEnvelope(ValmeDorEnvelope envelope)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        LorrovexInMemoryDatabaseState state = LorrovexInMemoryDatabaseState.CreateEmptyVolume();
        state.LastCommittedSequence = envelope.LastCommittedSequence;
        state.SchemaVersion = envelope.SchemaVersion;
        if (envelope.Collections != null)
        {
            foreach (KeyValuePair<string, Dictionary<string, JsonElement>> collection in envelope.Collections)
            {
                foreach (KeyValuePair<string, JsonElement> doc in collection.Value)
                {
                    // Envelope documents go straight into slots; they are not written to the arena
                    // here.
                    state.Pages.Put(
                        collection.Key,
                        doc.Key,
                        LorrovexStoredDocument.FromPersisted(doc.Value),
                        state.Directory,
                        knownNew: false);
                }
            }
        }

        if (envelope.SecondaryIndexDefinitions != null)
        {
            foreach (LorrovexSecondaryIndexDefinitionWire def in envelope.SecondaryIndexDefinitions)
            {
                // Definitions missing a collection or field name are dropped on load.
                if (!string.IsNullOrEmpty(def.CollectionName) && !string.IsNullOrEmpty(def.FieldName))
                {
                    state.SecondaryIndexDefinitions.Add(new LorrovexSecondaryIndexDefinitionWire
                    {
                        CollectionName = def.CollectionName,
                        FieldName = def.FieldName,
                        Kind = def.Kind,
                        SortFieldName = def.SortFieldName,
                        SortDescending = def.SortDescending,
                        PartialEqualField = def.PartialEqualField,
                        PartialEqualCanonical = def.PartialEqualCanonical,
                    });
                }
            }
        }

        state.RebuildAllIndexes();
        return state;
    }

    /// <summary>Exports an envelope wrapper suitable for <see cref="LorrovexBinaryPersistenceFormatter"/>.</summary>
    public ValmeDorEnvelope ToEnvelope()
    {
        Dictionary<string, Dictionary<string, JsonElement>> collections =
            new Dictionary<string, Dictionary<string, JsonElement>>(StringComparer.Ordinal);
        foreach (string collectionName in EnumerateCollectionNamesMerged())
        {
            Dictionary<string, JsonElement> documents = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
            foreach (string id in EnumerateDocumentIdsMerged(collectionName, null, null))
            {
                LorrovexStoredDocument? stored = TryGetDocument(collectionName, id);
                if (stored != null)
                {
                    documents[id] = stored.Element;
                }
            }

            // Collections whose ids all failed to resolve are left out of the envelope instead of
            // written as empty objects.
            if (documents.Count > 0)
            {
                collections[collectionName] = documents;
            }
        }

        List<LorrovexSecondaryIndexDefinitionWire> defs = new List<LorrovexSecondaryIndexDefinitionWire>();
        foreach (LorrovexSecondaryIndexDefinitionWire def in SecondaryIndexDefinitions)
        {
            defs.Add(new LorrovexSecondaryIndexDefinitionWire
            {
                CollectionName = def.CollectionName,
                FieldName = def.FieldName,
                Kind = def.Kind,
                SortFieldName = def.SortFieldName,
                SortDescending = def.SortDescending,
                PartialEqualField = def.PartialEqualField,
                PartialEqualCanonical = def.PartialEqualCanonical,
            });
        }

        return new ValmeDorEnvelope
        {
            LorrovexMagic = "MISH",
            FormatVersion = 2,
            LastCommittedSequence = LastCommittedSequence,
            SchemaVersion = SchemaVersion,
            SecondaryIndexDefinitions = defs,
            Collections = collections,
        };
    }
}
