/*
 * Keeps a document catalog and its secondary indexes as rows of one ordered B+ tree. Each row is
 * keyed by a lane letter followed by parts joined with the 0x1F separator, and the string and
 * UTF-8 byte builders produce the same key. Document rows ('d') carry a packed blob reference and
 * collection rows ('c') mark that a collection exists. Each index lane pairs forward rows, which
 * sort by value, with reverse rows keyed by document id whose stored value lets a later re-index
 * or unindex find and delete the old forward rows. Between BeginIndexBatch and FlushIndexBatch or
 * DiscardIndexBatch, document upserts and batched equality and compound writes are queued, then
 * sorted, collapsed to the last value per key and applied in one tree update, while removals and
 * the typed, spatial and vector lanes write the tree directly. Reads run against the current tree,
 * a given root page id, or a pinned root.
 */
using System.Buffers.Binary;
using System.Text;
using DallaBex.IO;
using DallaBex.Query;

namespace DallaBex;

internal sealed partial class LorrovexDocumentDirectory
{
    /// <summary>
    /// Separator between the lane letter and each key part; the UTF-8 builders write the same value
    /// as byte 0x1F, so a string key and its byte form name the same tree row.
    /// </summary>
    internal const char Sep = '\x1F';

    /// <summary>
    /// Holds every row this class reads or writes: documents, collection markers and all index
    /// lanes.
    /// </summary>
    private readonly LorrovexPagedBPlusTree _tree;
    /// <summary>
    /// Collections whose 'c' marker row this instance has written or queued, so UpsertBlob emits
    /// each marker at most once.
    /// </summary>
    private readonly HashSet<string> _markedCollections = new(StringComparer.Ordinal);

    /// <summary>
    /// Live documents whose blobs are file-backed (0 = none; -1 = unknown).
    /// </summary>
    internal int FileBackedDocumentCount { get; private set; }
    internal bool CompactSidecarIsCurrent { get; set; }
    /// <summary>
    /// Non-null only while a batch is open; queued UTF-8 rows in arrival order, where a later row
    /// for the same key wins at flush.
    /// </summary>
    private List<(byte[] Key, byte[] Value)>? _indexBatch;
    /// <summary>
    /// String document keys queued in the open batch, used by UpsertBlob and BatchKnowsAbsent to
    /// tell a first write from a repeat.
    /// </summary>
    private readonly HashSet<string> _batchKeys = new(StringComparer.Ordinal);
    /// <summary>
    /// Document keys present in the tree when the batch began, or null when the tree was too large
    /// to snapshot.
    /// </summary>
    private HashSet<string>? _batchExistingDocs;
    /// <summary>
    /// FileBackedDocumentCount as it was at BeginIndexBatch, put back by DiscardIndexBatch.
    /// </summary>
    private int _fileBackedAtBatch;
    /// <summary>
    /// Collections first marked during the open batch, so a discard can unmark them and a later
    /// upsert writes their marker again.
    /// </summary>
    private readonly List<string> _batchMarkedCollections = new();

    internal LorrovexDocumentDirectory(LorrovexPagedBPlusTree? tree = null)
    {
        // A fresh tree has no documents, so the count starts at 0. A supplied tree may already
        // hold file-backed rows this instance never counted, so the count is -1 (unknown). That
        // value switches off incremental tracking in UpsertBlob and RemoveDocument until a catalog
        // load sets an exact count.
        _tree = tree ?? new LorrovexPagedBPlusTree();
        FileBackedDocumentCount = tree == null ? 0 : -1;
    }

    internal LorrovexPagedBPlusTree Tree => _tree;

    /// <summary>Start coalescing index writes (sidecar not mutated until FlushIndexBatch).</summary>
    internal void BeginIndexBatch()
    {
        // A nested Begin leaves the open batch, its saved count and its snapshot untouched.
        if (_indexBatch != null)
        {
            return;
        }

        _indexBatch = new List<(byte[] Key, byte[] Value)>();
        _fileBackedAtBatch = FileBackedDocumentCount;
        // The snapshot costs a full scan of the 'd' range, so it is taken only while the tree has
        // fewer than 4096 live keys of any lane. Above that, new-ness is checked per key against
        // the tree and BatchKnowsAbsent answers false.
        if (_tree.LiveKeyCount < 4096)
        {
            _batchExistingDocs = SnapshotDocumentKeys();
        }
    }

    /// <summary>Apply pending coalesced index mutations in one tree update (overlay rebuild or sorted bulk upsert).</summary>
    internal void FlushIndexBatch()
    {
        // Batch state is cleared before the empty-batch return, so even a flush with nothing
        // queued ends the batch. After this, DiscardIndexBatch can no longer unmark collections.
        var batch = _indexBatch;
        _indexBatch = null;
        _batchKeys.Clear();
        _batchMarkedCollections.Clear();
        _batchExistingDocs = null;
        if (batch is null || batch.Count == 0)
            return;
        // Leaves the rows sorted by key bytes with one row per key, which the alreadySorted bulk
        // upsert below relies on.
        CollapseLastKeyWins(batch);
        // Rebuilds when the batch has at least 1024 rows and is no smaller than the live key
        // count. For example, 5000 rows into a 3000-key tree rebuilds, while 500 rows always take
        // the sorted bulk upsert.
        if (batch.Count >= 1024 && batch.Count >= _tree.LiveKeyCount)
            _tree.RebuildWithOverlay(batch);
        else
            _tree.UpsertManyUtf8(batch, alreadySorted: true);
    }

    /// <summary>Abort immutable-B+-tree batch without mutating existing directory keys.</summary>
    internal void DiscardIndexBatch()
    {
        if (_indexBatch != null)
        {
            // Queued rows are simply dropped; only the count and the collection marks need
            // undoing, because batched writes never reached the tree.
            FileBackedDocumentCount = _fileBackedAtBatch;
            foreach (string marked in _batchMarkedCollections)
            {
                _markedCollections.Remove(marked);
            }
            _batchMarkedCollections.Clear();
        }
        _indexBatch = null;
        _batchKeys.Clear();
        _batchExistingDocs = null;
    }

    /// <summary>True when (collection, id) is absent from both the pre-batch snapshot and the pending batch.</summary>
    internal bool BatchKnowsAbsent(string collection, string id)
    {
        // Without a snapshot, absence cannot be answered cheaply, so false here means "not known
        // absent", not "present".
        if (_batchExistingDocs == null)
        {
            return false;
        }
        string docKey = DocumentKey(collection, id);
        // For example, with snapshot {"d␟users␟1"}, id "2" in "users" is absent until UpsertBlob
        // queues it, and id "1" never is.
        return !_batchExistingDocs.Contains(docKey) && !_batchKeys.Contains(docKey);
    }

    private HashSet<string> SnapshotDocumentKeys()
    {
        var set = new HashSet<string>(StringComparer.Ordinal);
        // The range starts at "d␟" and reaches up to "e", so it can include any key beginning with
        // 'd'; the check below keeps only those whose second char is the separator.
        foreach (var key in _tree.RangeKeys("d\x1F", "e", int.MaxValue))
        {
            if (key.Length > 1 && key[0] == 'd' && key[1] == Sep)
            {
                set.Add(key);
            }
        }
        return set;
    }

    /// <summary>
    /// Stable sort first, so equal keys sit together in queue order; each later duplicate then
    /// overwrites the previous write slot. For example, (k1,A),(k2,B),(k1,C) sorts to
    /// (k1,A),(k1,C),(k2,B) and collapses to (k1,C),(k2,B).
    /// </summary>
    private static void CollapseLastKeyWins(List<(byte[] Key, byte[] Value)> rows)
    {
        SortIndexKeys(rows);
        // Write index for compacting in place; entries before it are the kept rows.
        int w = 0;
        for (int r = 0; r < rows.Count; r++)
        {
            if (w > 0 && rows[w - 1].Key.AsSpan().SequenceEqual(rows[r].Key))
            {
                rows[w - 1] = rows[r];
                continue;
            }
            rows[w++] = rows[r];
        }
        // Trims the tail left over once duplicates have been folded in.
        if (w < rows.Count)
        {
            rows.RemoveRange(w, rows.Count - w);
        }
    }
    /// <summary>
    /// Lists with fewer than two rows are already sorted. Otherwise the rows are sorted through an
    /// array copy and written back in their new order.
    /// </summary>
    private static void SortIndexKeys(List<(byte[] Key, byte[] Value)> rows)
    {
        if (rows.Count < 2)
            return;
        var src = rows.ToArray();
        var aux = new (byte[] Key, byte[] Value)[src.Length];
        // Bucket 0 is "key ended at this depth" and buckets 1..256 are byte values 0..255, so
        // shorter keys sort before their extensions. Each table is 257 ints on the stack, reused
        // by every recursion level.
        Span<int> count = stackalloc int[257];
        Span<int> start = stackalloc int[257];
        Span<int> pos = stackalloc int[257];
        RadixIndexKeys(src, aux, count, start, pos, 0, src.Length, 0);
        for (int i = 0; i < src.Length; i++)
            rows[i] = src[i];
    }

    /// <summary>
    /// Stable MSD radix sort of src[lo..hi) on the key bytes from <paramref name="depth"/> on, one
    /// counting pass per byte position. The count, start and pos spans are shared by every level,
    /// so each level reads its bucket runs back from the sorted slice before recursing. Keys that
    /// end at this depth (bucket 0) are equal and keep their insertion order.
    /// </summary>
    private static void RadixIndexKeys(
        (byte[] Key, byte[] Value)[] src,
        (byte[] Key, byte[] Value)[] aux,
        Span<int> count,
        Span<int> start,
        Span<int> pos,
        int lo,
        int hi,
        int depth)
    {
        // The loop lets a level where all keys share one byte move one byte deeper without
        // recursing.
        while (hi - lo > 1)
        {
            // Runs of 16 or fewer are finished by insertion sort, comparing only the bytes from
            // depth on.
            if (hi - lo <= 16)
            {
                InsertionSortIndexKeys(src, lo, hi, depth);
                return;
            }

            count.Clear();
            for (int i = lo; i < hi; i++)
                count[KeyBucket(src[i].Key, depth)]++;

            // Every key in one bucket: nothing moves at this depth.
            int first = KeyBucket(src[lo].Key, depth);
            // When every key falls in one bucket, nothing moves. If that bucket is 0, all keys
            // have ended and are equal, so the run is done; otherwise the next byte decides.
            if (count[first] == hi - lo)
            {
                if (first == 0)
                    return;
                depth++;
                continue;
            }

            // Prefix sums give the first slot of each bucket within [lo,hi). For example, with
            // lo=10, two ended keys and three keys with byte 0x61, start[0]=10 and bucket 0x62
            // starts at 12.
            start[0] = lo;
            for (int b = 1; b < 257; b++)
                start[b] = start[b - 1] + count[b - 1];
            // pos holds moving write cursors; scanning src in order keeps equal bytes in their
            // original order, which keeps the sort stable.
            start.CopyTo(pos);
            for (int i = lo; i < hi; i++)
                aux[pos[KeyBucket(src[i].Key, depth)]++] = src[i];
            Array.Copy(aux, lo, src, lo, hi - lo);

            // Ended keys (bucket 0) occupy the first count[0] slots and are already final, so run
            // scanning begins after them.
            int run = lo + count[0];
            while (run < hi)
            {
                int bucket = KeyBucket(src[run].Key, depth);
                int end = run + 1;
                while (end < hi && KeyBucket(src[end].Key, depth) == bucket)
                    end++;
                // Each run of one byte value is sorted on the following byte; this call overwrites
                // count, start and pos.
                RadixIndexKeys(src, aux, count, start, pos, run, end, depth + 1);
                run = end;
            }

            return;
        }
    }

    /// <summary>Stable insertion sort for small runs; the keys share their first depth bytes.</summary>
    private static void InsertionSortIndexKeys((byte[] Key, byte[] Value)[] src, int lo, int hi, int depth)
    {
        // Only strictly greater keys are shifted, so equal keys keep their order. Comparing from
        // depth is enough because the run shares its earlier bytes.
        for (int i = lo + 1; i < hi; i++)
        {
            var item = src[i];
            int j = i - 1;
            while (j >= lo && src[j].Key.AsSpan(depth).SequenceCompareTo(item.Key.AsSpan(depth)) > 0)
            {
                src[j + 1] = src[j];
                j--;
            }
            src[j + 1] = item;
        }
    }

    /// <summary>
    /// Maps a byte to 1..256 and a position past the key's end to 0. For example, key {0x61} gives
    /// 0x62 at depth 0 and 0 at depth 1.
    /// </summary>
    private static int KeyBucket(byte[] key, int depth) =>
        (uint)depth < (uint)key.Length ? key[depth] + 1 : 0;
    /// <summary>
    /// Inside a batch the row is only queued, so reads against the tree will not see it until
    /// FlushIndexBatch.
    /// </summary>
    private void PutIndexKey(byte[] key, byte[] value)
    {
        if (_indexBatch != null)
        {
            _indexBatch.Add((key, value));
            return;
        }
        _tree.UpsertUtf8(key, value);
    }

    internal int RootPageId => _tree.RootPageId;

    /// <summary>
    /// Forwards to the tree; the returned pin is the handle that this class's AtPin readers take.
    /// </summary>
    internal LorrovexBtreeRootPin PinRoot(int rootPageId) => _tree.PinRoot(rootPageId);

    internal void UnpinRoot(LorrovexBtreeRootPin pin) => _tree.UnpinRoot(pin);

    internal int ResidentPageCount => _tree.ResidentPageCount;

    /// <summary>
    /// Read and written straight through to the tree; the directory keeps no copy.
    /// </summary>
    internal ulong Sequence
    {
        get => _tree.Sequence;
        set => _tree.Sequence = value;
    }
    /// <summary>
    /// Two layouts, told apart only by length: 20 bytes with a 64-bit offset when the offset
    /// exceeds int.MaxValue, otherwise 16 bytes with a 32-bit offset. The bytes after the algorithm
    /// byte stay zero.
    /// </summary>
    internal static byte[] PackBlob(LorrovexPrimaryV3Codec.BlobRef blob)
    {
        if (blob.Offset > int.MaxValue)
        {
            var p = new byte[20]; // Int64 offset + length + CRC + algorithm (wide segment form)
            BinaryPrimitives.WriteInt64LittleEndian(p, blob.Offset);
            BinaryPrimitives.WriteInt32LittleEndian(p.AsSpan(8), blob.Length);
            BinaryPrimitives.WriteUInt32LittleEndian(p.AsSpan(12), blob.Crc32);
            p[16] = (byte)blob.CompressionAlgorithm;
            return p;
        }
        var narrow = new byte[16]; // Int32 offset + length + CRC + algorithm (compact common form)
        // Cannot overflow on this path: the offset is at most int.MaxValue, and negative offsets
        // such as -1 also fit in an int.
        BinaryPrimitives.WriteInt32LittleEndian(narrow, checked((int)blob.Offset));
        BinaryPrimitives.WriteInt32LittleEndian(narrow.AsSpan(4), blob.Length);
        BinaryPrimitives.WriteUInt32LittleEndian(narrow.AsSpan(8), blob.Crc32);
        narrow[12] = (byte)blob.CompressionAlgorithm;
        return narrow;
    }

    /// <summary>
    /// The layout is chosen by length alone: 20 or more bytes read as wide, 16 to 19 as narrow, and
    /// anything shorter, such as the empty value on a collection marker, fails with a default blob.
    /// For example, a 16-byte value packed from offset 4096 reads back as 4096.
    /// </summary>
    internal static bool TryUnpackBlob(ReadOnlySpan<byte> bytes, out LorrovexPrimaryV3Codec.BlobRef blob)
    {
        if (bytes.Length >= 20) // wide offset form
        {
            long offset = BinaryPrimitives.ReadInt64LittleEndian(bytes);
            int length = BinaryPrimitives.ReadInt32LittleEndian(bytes[8..]);
            uint crc = BinaryPrimitives.ReadUInt32LittleEndian(bytes[12..]);
            blob = new LorrovexPrimaryV3Codec.BlobRef(offset, length, crc, (LorrovexCompressionAlgorithm)bytes[16]);
            return true;
        }
        if (bytes.Length < 16)
        {
            blob = default;
            return false;
        }
        long narrowOffset = BinaryPrimitives.ReadInt32LittleEndian(bytes);
        int narrowLength = BinaryPrimitives.ReadInt32LittleEndian(bytes[4..]);
        uint narrowCrc = BinaryPrimitives.ReadUInt32LittleEndian(bytes[8..]);
        blob = new LorrovexPrimaryV3Codec.BlobRef(narrowOffset, narrowLength, narrowCrc, (LorrovexCompressionAlgorithm)bytes[12]);
        return true;
    }
    /// <summary>
    /// Builds every collection marker and document row from the catalog and hands them to
    /// BulkLoadSorted in one ordered list.
    /// </summary>
    internal void BulkLoadFromCatalog(Dictionary<string, Dictionary<string, LorrovexPrimaryV3Codec.BlobRef>> catalog)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        var pairs = new List<(string Key, byte[] Val)>();
        var collections = catalog.Keys.ToList();
        collections.Sort(StringComparer.Ordinal);
        foreach (var c in collections)
        {
            // Marker rows carry an empty value; their meaning is in the key alone.
            pairs.Add((CollectionKey(c), []));
            var ids = catalog[c].Keys.ToList();
            ids.Sort(StringComparer.Ordinal);
            foreach (var id in ids)
            {
                pairs.Add((DocumentKey(c, id), PackBlob(catalog[c][id])));
            }
        }
        // The list interleaves 'c' and 'd' rows collection by collection, so a global ordinal sort
        // is still needed. After it, every marker precedes every document row.
        pairs.Sort((a, b) => string.CompareOrdinal(a.Key, b.Key));
        _tree.BulkLoadSorted(pairs);
        // Marks the loaded collections, so later UpsertBlob calls do not write their markers
        // again.
        _markedCollections.UnionWith(collections);
        // Counts blobs with offset 0 or more as file-backed, so sentinel rows at -1 are excluded.
        // The exact total replaces any earlier value, including -1.
        int filed = 0;
        foreach (var ids in catalog.Values)
        {
            foreach (var blob in ids.Values)
            {
                if (blob.Offset >= 0)
                {
                    filed++;
                }
            }
        }
        FileBackedDocumentCount = filed;
    }

    /// <summary>
    /// Fails when the key is missing, its value is null, or the value is shorter than the 16-byte
    /// narrow form.
    /// </summary>
    internal bool TryGetBlob(string collection, string id, out LorrovexPrimaryV3Codec.BlobRef blob)
    {
        blob = default;
        return _tree.TryGet(DocumentKey(collection, id), out var raw) && raw is not null && TryUnpackBlob(raw, out blob);
    }

    /// <summary>
    /// Same lookup against the tree as of the given root page id instead of the current root.
    /// </summary>
    internal bool TryGetBlobAtRoot(int rootPageId, string collection, string id, out LorrovexPrimaryV3Codec.BlobRef blob)
    {
        blob = default;
        return _tree.TryGetAtRoot(rootPageId, DocumentKey(collection, id), out var raw) && raw is not null && TryUnpackBlob(raw, out blob);
    }

    /// <summary>
    /// Same lookup through a pinned root obtained from PinRoot.
    /// </summary>
    internal bool TryGetBlobAtPin(LorrovexBtreeRootPin pin, string collection, string id, out LorrovexPrimaryV3Codec.BlobRef blob)
    {
        blob = default;
        return _tree.TryGetAtPin(pin, DocumentKey(collection, id), out var raw) && raw is not null && TryUnpackBlob(raw, out blob);
    }

    /// <summary>
    /// Tests only that the key exists; unlike TryGetBlob, it does not check that the stored value
    /// unpacks.
    /// </summary>
    internal bool Contains(string collection, string id) => _tree.Contains(DocumentKey(collection, id));

    internal bool UpsertBlob(string collection, string id, LorrovexPrimaryV3Codec.BlobRef blob, bool knownNew = false)
    {
        string docKey = DocumentKey(collection, id);
        byte[] packed = PackBlob(blob);
        bool fileBacked = blob.Offset >= 0L;
        // Tracking runs only while the count is known. It also skips the old-row lookup when the
        // count is 0 and the new blob is not file-backed, since no count change is possible then.
        // knownNew skips the lookup as well. For example, with a count of 3, replacing a
        // file-backed blob with the -1 sentinel leaves 2.
        if (FileBackedDocumentCount >= 0 && (FileBackedDocumentCount > 0 || fileBacked))
        {
            bool wasFileBacked = !knownNew
                && _tree.TryGet(docKey, out var oldRaw)
                && oldRaw is not null
                && TryUnpackBlob(oldRaw, out var old)
                && old.Offset >= 0L;
            if (wasFileBacked && !fileBacked)
            {
                FileBackedDocumentCount--;
            }
            else if (!wasFileBacked && fileBacked)
            {
                FileBackedDocumentCount++;
            }
        }

        // The first upsert into a collection in this instance writes or queues its marker. A
        // queued marker is recorded so a discard can unmark it.
        if (_markedCollections.Add(collection))
        {
            if (_indexBatch is not null)
            {
                _indexBatch.Add((CollectionKeyUtf8(collection), []));
                _batchMarkedCollections.Add(collection);
            }
            else
            {
                _tree.Upsert(CollectionKey(collection), default);
            }
        }
        // In a batch, new-ness is judged from the keys already queued, then the snapshot, and only
        // then the tree. With knownNew the caller's word is taken, except for repeats in the same
        // batch. For example, the second queued write of one id returns false.
        if (_indexBatch is not null)
        {
            bool existed = _batchKeys.Contains(docKey);
            bool wasNew = knownNew
                ? !existed
                : (_batchExistingDocs is not null ? !existed && !_batchExistingDocs.Contains(docKey) : !existed && !_tree.Contains(docKey));
            _batchKeys.Add(docKey);
            _indexBatch.Add((DocumentKeyUtf8(collection, id), packed));
            return wasNew;
        }
        // Outside a batch, the result is whatever the tree's Upsert reports.
        return _tree.Upsert(docKey, packed);
    }

    /// <summary>Session bulk hot rows: lane sentinel until durable commit overlays file offsets.</summary>
    internal void UpsertLiveOverlay(string collection, string id)
        => UpsertBlob(collection, id, LiveOverlaySentinel);

    internal void RemoveDocument(string collection, string id)
    {
        // The count drops only when it is positive and the stored blob is file-backed; a count of
        // -1 is left alone.
        if (FileBackedDocumentCount > 0
            && TryGetBlob(collection, id, out var blob)
            && blob.Offset >= 0L)
        {
            FileBackedDocumentCount--;
        }
        // Removes only the document row and does so directly, even with a batch open; the
        // collection marker and any index rows stay.
        _tree.Remove(DocumentKey(collection, id));
    }

    /// <summary>
    /// Scans the marker lane; the second bound is the first possible document key.
    /// </summary>
    internal List<string> EnumerateCollectionNames()
    {
        string from = "c\x1F";
        string to = "d\x1F";
        var names = new List<string>();
        foreach (var key in _tree.RangeKeys(from, to, int.MaxValue))
        {
            // A marker with an empty collection name (key "c␟") is skipped along with any stray
            // key.
            if (key.Length <= 2 || key[0] != 'c' || key[1] != Sep)
            {
                continue;
            }
            names.Add(key[2..]);
        }
        return names;
    }

    /// <summary>
    /// Ids are bounded by whole document keys. For example, collection "users" with min "b" starts
    /// at "d␟users␟b", and a null max ends at the prefix plus U+FFFF.
    /// </summary>
    internal List<string> EnumerateIds(string collection, string? minInclusive, string? maxExclusive, int limit = int.MaxValue)
    {
        string prefix = DocumentKey(collection, string.Empty);
        string from = minInclusive is null ? prefix : DocumentKey(collection, minInclusive);
        string to = maxExclusive is null ? SuccessorPrefix(prefix) : DocumentKey(collection, maxExclusive);
        var ids = new List<string>();
        foreach (var key in _tree.RangeKeys(from, to, limit))
        {
            // The range is ordered, so the first key outside the prefix ends the scan.
            if (!key.StartsWith(prefix, StringComparison.Ordinal))
            {
                break;
            }
            ids.Add(key[prefix.Length..]);
        }
        return ids;
    }

    /// <summary>
    /// Counts by key bounds alone, with no prefix check; the bounds are built from the same
    /// document prefix as EnumerateIds.
    /// </summary>
    internal int CountIds(string collection, string? minInclusive, string? maxExclusive)
    {
        string docPrefix = DocumentKey(collection, string.Empty);
        string from = minInclusive is null ? docPrefix : DocumentKey(collection, minInclusive);
        string to = maxExclusive is null ? SuccessorPrefix(docPrefix) : DocumentKey(collection, maxExclusive);
        return _tree.CountRange(from, to);
    }

    internal int CountIdsAtPin(LorrovexBtreeRootPin pin, string collection, string? minInclusive, string? maxExclusive)
    {
        string docPrefix = DocumentKey(collection, string.Empty);
        string from = minInclusive is null ? docPrefix : DocumentKey(collection, minInclusive);
        string to = maxExclusive is null ? SuccessorPrefix(docPrefix) : DocumentKey(collection, maxExclusive);
        return _tree.CountRangeAtPin(pin, from, to);
    }

    /// <summary>Descending document ids over a range, skipping <paramref name="skip"/> ids then up to <paramref name="limit"/>.</summary>
    internal List<string> EnumerateIdsDescending(string collection, string? minInclusive, string? maxExclusive, int skip, int limit)
    {
        // A limit of zero or less returns empty without touching the tree. A negative skip is
        // treated as 0.
        if (limit <= 0)
        {
            return [];
        }
        string prefix = DocumentKey(collection, string.Empty);
        string from = minInclusive is null ? prefix : DocumentKey(collection, minInclusive);
        string to = maxExclusive is null ? SuccessorPrefix(prefix) : DocumentKey(collection, maxExclusive);
        var keys = _tree.RangeKeysDescending(from, to, skip < 0 ? 0 : skip, limit);
        var ids = new List<string>(keys.Count);
        foreach (var key in keys)
        {
            // Keys outside the prefix are skipped here rather than ending the loop.
            if (!key.StartsWith(prefix, StringComparison.Ordinal))
            {
                continue;
            }
            ids.Add(key[prefix.Length..]);
        }
        return ids;
    }

    internal List<string> EnumerateIdsDescendingAtPin(LorrovexBtreeRootPin pin, string collection, string? minInclusive, string? maxExclusive, int skip, int limit)
    {
        if (limit <= 0)
        {
            return [];
        }
        string prefix = DocumentKey(collection, string.Empty);
        string from = minInclusive is null ? prefix : DocumentKey(collection, minInclusive);
        string to = maxExclusive is null ? SuccessorPrefix(prefix) : DocumentKey(collection, maxExclusive);
        var keys = _tree.RangeKeysDescendingAtPin(pin, from, to, skip < 0 ? 0 : skip, limit);
        var ids = new List<string>(keys.Count);
        foreach (var key in keys)
        {
            if (!key.StartsWith(prefix, StringComparison.Ordinal))
            {
                continue;
            }
            ids.Add(key[prefix.Length..]);
        }
        return ids;
    }

    /// <summary>
    /// Same as EnumerateIds, but read from the tree as of the given root page id.
    /// </summary>
    internal List<string> EnumerateIdsAtRoot(int rootPageId, string collection, string? minInclusive, string? maxExclusive, int limit = int.MaxValue)
    {
        string prefix = DocumentKey(collection, string.Empty);
        string from = minInclusive is null ? prefix : DocumentKey(collection, minInclusive);
        string to = maxExclusive is null ? SuccessorPrefix(prefix) : DocumentKey(collection, maxExclusive);
        var ids = new List<string>();
        foreach (var key in _tree.RangeKeysAtRoot(rootPageId, from, to, limit))
        {
            if (!key.StartsWith(prefix, StringComparison.Ordinal))
            {
                break;
            }
            ids.Add(key[prefix.Length..]);
        }
        return ids;
    }

    /// <summary>
    /// Same as EnumerateIds, but read through a pinned root.
    /// </summary>
    internal List<string> EnumerateIdsAtPin(LorrovexBtreeRootPin pin, string collection, string? minInclusive, string? maxExclusive, int limit = int.MaxValue)
    {
        string prefix = DocumentKey(collection, string.Empty);
        string from = minInclusive is null ? prefix : DocumentKey(collection, minInclusive);
        string to = maxExclusive is null ? SuccessorPrefix(prefix) : DocumentKey(collection, maxExclusive);
        var ids = new List<string>();
        foreach (var key in _tree.RangeKeysAtPin(pin, from, to, limit))
        {
            if (!key.StartsWith(prefix, StringComparison.Ordinal))
            {
                break;
            }
            ids.Add(key[prefix.Length..]);
        }
        return ids;
    }

    /// <summary>
    /// Upserts a marker row for each catalog collection and a document row for each of its ids. It
    /// does not delete tree documents that are missing from the catalog.
    /// </summary>
    internal void ApplyCatalogBlobs(Dictionary<string, Dictionary<string, LorrovexPrimaryV3Codec.BlobRef>> catalog)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        var rows = new List<(byte[] Key, byte[] Val)>();
        int filed = 0;
        foreach (var (collection, ids) in catalog)
        {
            _markedCollections.Add(collection);
            rows.Add((CollectionKeyUtf8(collection), []));
            foreach (var (id, blob) in ids)
            {
                rows.Add((DocumentKeyUtf8(collection, id), PackBlob(blob)));
                if (blob.Offset >= 0L)
                {
                    filed++;
                }
            }
        }
        // An empty catalog writes nothing and leaves live pins attached, but the count below is
        // still set to 0.
        if (rows.Count > 0)
        {
            _tree.DetachLivePins();
            // The rows are unsorted, so the tree is told to sort them.
            _tree.UpsertManyUtf8(rows, false);
        }
        // The count becomes the number of catalog blobs with offset 0 or more, regardless of what
        // the tree held before.
        FileBackedDocumentCount = filed;
    }

    /// <summary>Apply catalog rows only for touched documents.</summary>
    internal void ApplyTouchedBlobs(
        Dictionary<string, Dictionary<string, LorrovexPrimaryV3Codec.BlobRef>> catalog,
        LorrovexCommitTouchSet touch)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        ArgumentNullException.ThrowIfNull(touch);

        // Each touched document with a catalog entry is upserted through UpsertBlob, which keeps
        // the count and the collection marker. A touched document with no entry is removed.
        // Untouched documents are left as they are.
        touch.ForEachTouchedDocument((collection, id) =>
        {
            if (catalog.TryGetValue(collection, out var ids)
                && ids.TryGetValue(id, out var blob))
            {
                UpsertBlob(collection, id, blob);
                return;
            }
            RemoveDocument(collection, id);
        });
    }
    internal byte[] Persist() => _tree.Persist();

    /// <summary>Rewrite sidecar as one bulk-loaded tree (compaction); mitigates delete/rewrite bloat.</summary>
    internal byte[] PersistCompacted() => _tree.PersistCompacted();

    internal bool TryPersistAppend(IRandomAccessWritePort write, IRandomAccessFilePort read, string path) =>
        _tree.TryPersistAppend(write, read, path);

    internal ValueTask<bool> TryPersistAppendAsync(IRandomAccessWritePort write, IRandomAccessFilePort read, string path, CancellationToken cancellationToken = default) =>
        _tree.TryPersistAppendAsync(write, read, path, cancellationToken);

    internal int OnDiskPrevRootPageId => _tree.OnDiskPrevRootPageId;

    /// <summary>
    /// Binds with a base offset of 0; the overload below takes an explicit offset.
    /// </summary>
    internal void BindFile(IRandomAccessFilePort files, string path, int maxResidentPages)
        => _tree.BindFile(files, path, maxResidentPages, fileBaseOffset: 0L);

    internal void BindFile(IRandomAccessFilePort files, string path, int maxResidentPages, long fileBaseOffset)
        => _tree.BindFile(files, path, maxResidentPages, fileBaseOffset);

    /// <summary>Rebind live pages after a packed segment header or tail relocates.</summary>
    internal void UpdatePackedOffset(long fileBaseOffset) => _tree.UpdateFileBaseOffset(fileBaseOffset);

    /// <summary>
    /// For example, "data.db" gives "data.db.btree".
    /// </summary>
    internal static string SidecarPath(string primaryPath) => primaryPath + ".btree";

    /// <summary>
    /// Reads at most one key and is true only when that first key carries the prefix.
    /// </summary>
    private bool HasPrefixedKeyAtPin(LorrovexBtreeRootPin pin, string prefix)
    {
        foreach (var key in _tree.RangeKeysAtPin(pin, prefix, SuccessorPrefix(prefix), 1))
        {
            return key.StartsWith(prefix, StringComparison.Ordinal);
        }
        return false;
    }

    /// <summary>
    /// The trailing separator keeps canonical "ab" from matching rows for "abc".
    /// </summary>
    private static string EqualityPrefix(string collection, string field, string canonical) =>
        $"i\x1F{collection}\x1F{field}\x1F{canonical}\x1F";

    internal static string SuccessorPrefix(string prefix) => prefix + '\uFFFF';

    /// <summary>
    /// For example, ("users", "42") gives "d␟users␟42"; with an empty id this is the prefix of
    /// every document in the collection.
    /// </summary>
    internal static string DocumentKey(string collection, string id) => $"d{Sep}{collection}{Sep}{id}";
    internal static string CollectionKey(string collection) => $"c{Sep}{collection}";

    /// <summary>
    /// The canonical value comes before the id, so all ids sharing one value are contiguous and a
    /// prefix scan finds them.
    /// </summary>
    internal static string EqualityKey(string collection, string field, string canonical, string id) =>
        $"i{Sep}{collection}{Sep}{field}{Sep}{canonical}{Sep}{id}";

    /// <summary>
    /// The reverse row is keyed by id alone and stores the canonical value, which IndexEquality and
    /// UnindexEquality use to find the forward row.
    /// </summary>
    internal static string ReverseEqualityKey(string collection, string field, string id) =>
        $"r{Sep}{collection}{Sep}{field}{Sep}{id}";

    /// <summary>64-bit ordinal sort key; <paramref name="descending"/> inverts order via complement.</summary>
    internal static string EncodeInt64OrderKey(long value, bool descending = false)
    {
        // Adding long.MinValue flips the sign bit, so signed order becomes unsigned order, and 16
        // lowercase hex digits make string order match numeric order. For example, long.MinValue
        // gives "0000000000000000", -1 gives "7fffffffffffffff" and 0 gives "8000000000000000".
        ulong encoded = unchecked((ulong)(value + long.MinValue));
        if (descending)
        {
            // The complement reverses order. For example, 0 descending gives "7fffffffffffffff",
            // which sorts before 1 descending ("7ffffffffffffffe" sorts even earlier).
            encoded = ~encoded;
        }
        return encoded.ToString("x16", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>Typed integer lane: <c>t␟collection␟field␟orderKey16␟id</c>.</summary>
    internal static string TypedKey(string collection, string field, long value, string id) =>
        $"t{Sep}{collection}{Sep}{field}{Sep}{EncodeInt64OrderKey(value)}{Sep}{id}";

    /// <summary>
    /// Reverse row keyed by id; IndexTyped stores the 8-byte value here so the forward key can be
    /// rebuilt.
    /// </summary>
    internal static string ReverseTypedKey(string collection, string field, string id) =>
        $"u{Sep}{collection}{Sep}{field}{Sep}{id}";

    /// <summary>Compound lane: <c>p␟collection␟eqField␟canon␟a|d␟orderKey16␟id</c>.</summary>
    internal static string CompoundKey(
        string collection,
        string eqField,
        string eqCanon,
        bool descending,
        long sort,
        string id)
    {
        // The direction letter keeps ascending and descending entries in separate ranges. In
        // descending rows the order key is complemented, so a forward scan meets the largest sort
        // value first.
        var dir = descending ? "d" : "a";
        return $"p{Sep}{collection}{Sep}{eqField}{Sep}{eqCanon}{Sep}{dir}{Sep}{EncodeInt64OrderKey(sort, descending)}{Sep}{id}";
    }

    internal static string ReverseCompoundKey(
        string collection,
        string eqField,
        string sortField,
        bool descending,
        string id)
    {
        // Keyed by sort field and direction rather than by canonical value, so one reverse row
        // covers every forward row a document has in that lane.
        var dir = descending ? "d" : "a";
        return $"q{Sep}{collection}{Sep}{eqField}{Sep}{sortField}{Sep}{dir}{Sep}{id}";
    }

    /// <summary>
    /// Spatial row holding the packed box, one per document in the collection.
    /// </summary>
    internal static string SpatialKey(string collection, string id) =>
        $"s{Sep}{collection}{Sep}{id}";

    /// <summary>
    /// One grid row per cell the box covers; the id is last, so a cell prefix lists every document
    /// in that cell.
    /// </summary>
    internal static string SpatialGridKey(string collection, ushort cellX, ushort cellY, string id) =>
        $"g{Sep}{collection}{Sep}{LorrovexSpatialGrid.CellToken(cellX, cellY)}{Sep}{id}";

    /// <summary>
    /// Used instead of grid rows when LorrovexSpatialGrid.TryListCells fails for the box.
    /// </summary>
    internal static string SpatialOverflowKey(string collection, string id) =>
        $"o{Sep}{collection}{Sep}{id}";

    /// <summary>
    /// Vector row holding the packed floats.
    /// </summary>
    internal static string VectorKey(string collection, string field, string id) =>
        $"v{Sep}{collection}{Sep}{field}{Sep}{id}";

    /// <summary>
    /// Holds the neighbor ids, joined by the separator.
    /// </summary>
    internal static string VectorNeighborKey(string collection, string field, string id) =>
        $"n{Sep}{collection}{Sep}{field}{Sep}{id}";

    /// <summary>
    /// Each byte builder yields the UTF-8 encoding of the matching string key, so rows queued as
    /// bytes and rows read back by string name the same keys.
    /// </summary>
    internal static byte[] DocumentKeyUtf8(string collection, string id)
        => Compose((byte)'d', collection, id);

    internal static byte[] CollectionKeyUtf8(string collection)
        => Compose((byte)'c', collection);

    internal static byte[] EqualityKeyUtf8(string collection, string field, string canonical, string id)
        => Compose((byte)'i', collection, field, canonical, id);

    internal static byte[] ReverseEqualityKeyUtf8(string collection, string field, string id)
        => Compose((byte)'r', collection, field, id);

    internal static byte[] ReverseCompoundKeyUtf8(
        string collection, string eqField, string sortField, bool descending, string id)
        => Compose((byte)'q', collection, eqField, sortField, descending ? "d" : "a", id);

    /// <summary>
    /// Any non-ASCII part falls back to encoding the string key. Otherwise 24 fixed bytes are used:
    /// the tag, 6 separators, the direction letter and 16 order digits.
    /// </summary>
    internal static byte[] CompoundKeyUtf8(
        string collection,
        string eqField,
        string eqCanon,
        bool descending,
        long sort,
        string id)
    {
        if (!IsAscii(collection) || !IsAscii(eqField) || !IsAscii(eqCanon) || !IsAscii(id))
        {
            return Encoding.UTF8.GetBytes(CompoundKey(collection, eqField, eqCanon, descending, sort, id));
        }
        byte[] byteArray = new byte[24 + collection.Length + eqField.Length + eqCanon.Length + id.Length];
        // 'p','␟',coll,'␟',eqField,'␟',eqCanon,'␟',dir,'␟',order16,'␟',id
        int o = 0;
        byteArray[o++] = (byte)'p';
        o = WritePart(byteArray, o, collection);
        o = WritePart(byteArray, o, eqField);
        o = WritePart(byteArray, o, eqCanon);
        o = WritePart(byteArray, o, descending ? "d" : "a");
        // The order key is not written by WritePart, so its separator is added explicitly.
        byteArray[o++] = 0x1F;
        WriteOrderKey(byteArray.AsSpan(o, 16), sort, descending);
        o += 16;
        // This last part fills the array exactly to its end.
        WritePart(byteArray, o, id);
        return byteArray;
    }

    /// <summary>
    /// Lowercase digits match the "x16" format, so byte and string order keys are identical.
    /// </summary>
    private static readonly byte[] Hex = "0123456789abcdef"u8.ToArray();
    private static void WriteOrderKey(Span<byte> dest, long value, bool descending)
    {
        // Same mapping as EncodeInt64OrderKey, written without a string. Digits are filled from
        // the right, low nibble first; for example, ascending 0 writes "8000000000000000".
        ulong encoded = unchecked((ulong)(value + long.MinValue));
        if (descending)
        {
            encoded = ~encoded;
        }
        for (int i = 15; i >= 0; i--)
        {
            dest[i] = Hex[encoded & 0xFUL];
            encoded >>= 4;
        }
    }
    /// <summary>
    /// Tagged UTF-8 key: <c>tag + ∑(0x1F ++ part)</c>; ASCII fast path with a UTF-8 slow path.
    /// </summary>
    private static byte[] Compose(byte tag, params ReadOnlySpan<string> parts)
    {
        bool ascii = true;
        // Counts the tag plus one separator and one byte per char for each part, which is exact
        // only when every part is ASCII. For example, ('c', "users") gives 7 bytes: 'c', 0x1F,
        // 'u', 's', 'e', 'r', 's'.
        int n = 1;
        foreach (string p in parts)
        {
            n += 1 + p.Length;
            if (ascii && !IsAscii(p))
            {
                ascii = false;
            }
        }
        // A non-ASCII part sends the whole key down the UTF-8 path, which sizes it again by
        // encoded byte counts.
        if (!ascii)
        {
            return ComposeEncoded(tag, parts);
        }
        var k = new byte[n];
        int o = 0;
        k[o++] = tag;
        foreach (string p in parts)
        {
            o = WritePart(k, o, p);
        }
        return k;
    }
    private static byte[] ComposeEncoded(byte tag, ReadOnlySpan<string> parts)
    {
        int n = 1;
        foreach (string p in parts)
        {
            // Sizing by GetByteCount lets GetBytes fill the array exactly.
            n += 1 + Encoding.UTF8.GetByteCount(p);
        }
        var k = new byte[n];
        int o = 0;
        k[o++] = tag;
        foreach (string p in parts)
        {
            k[o++] = 0x1F;
            o += Encoding.UTF8.GetBytes(p, k.AsSpan(o));
        }
        return k;
    }

    // ASCII part: 0x1F separator, then chars.
    private static int WritePart(byte[] buf, int o, string part)
    {
        // Writes each char as one byte, so callers pass only parts that IsAscii accepted.
        buf[o++] = 0x1F;
        string s = part;
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            buf[o++] = (byte)c;
        }
        return o;
    }
    private static bool IsAscii(string value)
    {
        string s = value;
        for (int i = 0; i < s.Length; i++)
        {
            // Any char above 127, surrogates included, rejects the string.
            if (s[i] > 127)
            {
                return false;
            }
        }
        return true;
    }

    internal void IndexEquality(string collection, string field, string canonical, string id, bool removePrevious = true)
    {
        // Removal runs in two steps. First, a forward row still queued in this batch is dropped.
        // Then the tree's forward row named by the stored reverse row is deleted directly. For
        // example, changing "color" from "red" to "blue" removes "i␟c␟color␟red␟id" and writes the
        // "blue" rows. With removePrevious false neither step runs.
        if (removePrevious)
        {
            DropQueuedEquality(collection, field, id);
        }
        if (removePrevious
            && _tree.TryGet(ReverseEqualityKey(collection, field, id), out var oldRaw)
            && oldRaw is { Length: > 0 })
        {
            string oldCanon = Encoding.UTF8.GetString(oldRaw);
            _tree.Remove(EqualityKey(collection, field, oldCanon, id));
        }
        // The new reverse row overwrites the old one, so it needs no separate removal.
        PutIndexKey(EqualityKeyUtf8(collection, field, canonical, id), []);
        PutIndexKey(ReverseEqualityKeyUtf8(collection, field, id), Encoding.UTF8.GetBytes(canonical));
    }

    /// <summary>Removes the queued forward equality row named by the latest queued reverse row.</summary>
    private void DropQueuedEquality(string collection, string field, string id)
    {
        if (_indexBatch == null)
        {
            return;
        }
        byte[] revKey = ReverseEqualityKeyUtf8(collection, field, id);
        // Scans from the newest end, so the latest queued canonical value decides which forward
        // rows are dropped.
        for (int i = _indexBatch.Count - 1; i >= 0; i--)
        {
            if (_indexBatch[i].Key.AsSpan().SequenceEqual(revKey))
            {
                if (_indexBatch[i].Value is { Length: > 0 } queued)
                {
                    byte[] fwd = EqualityKeyUtf8(collection, field, Encoding.UTF8.GetString(queued), id);
                    _indexBatch.RemoveAll(r => r.Key.AsSpan().SequenceEqual(fwd));
                }
                return;
            }
        }
    }

    internal void UnindexEquality(string collection, string field, string id)
    {
        // In a batch, both queued forward and queued reverse rows for this id are dropped; tree
        // rows are then removed directly either way.
        if (_indexBatch != null)
        {
            DropQueuedEquality(collection, field, id);
            byte[] revKey = ReverseEqualityKeyUtf8(collection, field, id);
            _indexBatch.RemoveAll(r => r.Key.AsSpan().SequenceEqual(revKey));
        }
        // An empty or missing reverse value leaves only the reverse row to delete.
        if (_tree.TryGet(ReverseEqualityKey(collection, field, id), out var raw)
            && raw is { Length: > 0 })
        {
            string canonical = Encoding.UTF8.GetString(raw);
            _tree.Remove(EqualityKey(collection, field, canonical, id));
        }
        _tree.Remove(ReverseEqualityKey(collection, field, id));
    }

    internal List<string> FindEquality(string collection, string field, string canonical)
    {
        // The prefix ends in the separator, so the scan covers exactly this canonical value.
        string prefix = EqualityPrefix(collection, field, canonical);
        return LorrovexDirectoryIndexScan.CollectPrefixedIds(
            _tree.RangeKeys(prefix, SuccessorPrefix(prefix), int.MaxValue),
            prefix);
    }

    internal List<string> FindEqualityAtPin(LorrovexBtreeRootPin pin, string collection, string field, string canonical)
    {
        string prefix = EqualityPrefix(collection, field, canonical);
        return LorrovexDirectoryIndexScan.CollectPrefixedIds(
            _tree.RangeKeysAtPin(pin, prefix, SuccessorPrefix(prefix), int.MaxValue),
            prefix);
    }

    internal int CountEqualityAtPin(LorrovexBtreeRootPin pin, string collection, string field, string canonical)
    {
        string prefix = EqualityPrefix(collection, field, canonical);
        // Counts the value's rows without extracting ids.
        return _tree.CountRangeAtPin(pin, prefix, SuccessorPrefix(prefix));
    }

    internal List<string> FindEqualityIn(string collection, string field, IReadOnlyCollection<string> canons)
    {
        // Runs one range scan per canonical value and merges the results without duplicates. The
        // result is sorted ordinally, and empty canons give an empty list.
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (string canon in canons)
        {
            foreach (string id in FindEquality(collection, field, canon))
            {
                ids.Add(id);
            }
        }
        var list = ids.ToList();
        list.Sort(StringComparer.Ordinal);
        return list;
    }

    internal List<string> FindEqualityInAtPin(
        LorrovexBtreeRootPin pin,
        string collection,
        string field,
        IReadOnlyCollection<string> canons)
    {
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (string canon in canons)
        {
            foreach (string id in FindEqualityAtPin(pin, collection, field, canon))
            {
                ids.Add(id);
            }
        }
        var list = ids.ToList();
        list.Sort(StringComparer.Ordinal);
        return list;
    }

    internal List<string> FindEqualityRange(string collection, string field, string minInclusive, string maxExclusive)
        => LorrovexDirectoryIndexScan.CollectEqualityRangeIds(
            (min, max) => _tree.RangeKeys(min, max, int.MaxValue),
            collection, field, minInclusive, maxExclusive);

    internal List<string> FindEqualityRangeAtPin(
        LorrovexBtreeRootPin pin,
        string collection,
        string field,
        string minInclusive,
        string maxExclusive)
        => LorrovexDirectoryIndexScan.CollectEqualityRangeIds(
            (min, max) => _tree.RangeKeysAtPin(pin, min, max, int.MaxValue),
            collection, field, minInclusive, maxExclusive);

    /// <summary>
    /// Hands the three pin-bound finders to DispatchEquality, so every branch reads the same pinned
    /// root.
    /// </summary>
    internal IReadOnlyList<string> FindEqualityQueryAtPin(
        LorrovexBtreeRootPin pin,
        string collection,
        string field,
        LorrovexIndexedFieldQuery query)
        => LorrovexDirectoryIndexScan.DispatchEquality(
            query,
            collection,
            field,
            (c, f, canon) => FindEqualityAtPin(pin, c, f, canon),
            (c, f, canons) => FindEqualityInAtPin(pin, c, f, canons),
            (c, f, min, max) => FindEqualityRangeAtPin(pin, c, f, min, max));

    /// <summary>
    /// Lane prefixes end in the separator, so field "a" does not match rows of field "ab".
    /// </summary>
    internal bool HasEqualityLane(string collection, string field) =>
        HasLivePrefix($"i{Sep}{collection}{Sep}{field}{Sep}");

    internal bool HasTypedLane(string collection, string field) =>
        HasLivePrefix($"t{Sep}{collection}{Sep}{field}{Sep}");

    /// <summary>
    /// Checks only the equality field, covering every canonical value, direction and sort value
    /// under it.
    /// </summary>
    internal bool HasCompoundLane(string collection, string eqField) =>
        HasLivePrefix($"p{Sep}{collection}{Sep}{eqField}{Sep}");

    internal bool HasEqualityLaneAtPin(LorrovexBtreeRootPin pin, string collection, string field) =>
        HasPrefixedKeyAtPin(pin, $"i{Sep}{collection}{Sep}{field}{Sep}");

    internal bool HasTypedLaneAtPin(LorrovexBtreeRootPin pin, string collection, string field) =>
        HasPrefixedKeyAtPin(pin, $"t{Sep}{collection}{Sep}{field}{Sep}");

    internal bool HasCompoundLaneAtPin(LorrovexBtreeRootPin pin, string collection, string eqField) =>
        HasPrefixedKeyAtPin(pin, $"p{Sep}{collection}{Sep}{eqField}{Sep}");

    internal List<KeyValuePair<string, List<string>>> CollectEqualityGroups(string collection, string field)
    {
        string prefix = $"i{Sep}{collection}{Sep}{field}{Sep}";
        return CollectEqualityGroupsFromKeys(_tree.RangeKeys(prefix, SuccessorPrefix(prefix), int.MaxValue), prefix);
    }

    internal List<KeyValuePair<string, List<string>>> CollectEqualityGroupsAtPin(
        LorrovexBtreeRootPin pin,
        string collection,
        string field)
    {
        string prefix = $"i{Sep}{collection}{Sep}{field}{Sep}";
        return CollectEqualityGroupsFromKeys(_tree.RangeKeysAtPin(pin, prefix, SuccessorPrefix(prefix), int.MaxValue), prefix);
    }

    private static List<KeyValuePair<string, List<string>>> CollectEqualityGroupsFromKeys(
        IEnumerable<string> keys,
        string prefix)
    {
        var groups = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        foreach (string key in keys)
        {
            if (!key.StartsWith(prefix, StringComparison.Ordinal))
            {
                break;
            }
            // The id is the text after the last separator and the canonical value sits between the
            // prefix and that separator. For example, prefix "i␟c␟f␟" and key "i␟c␟f␟red␟7" give
            // "red" and "7".
            int idSep = key.LastIndexOf(Sep);
            // Skips a key with no separator after the prefix, or one ending in the separator (an
            // empty id).
            if (idSep <= prefix.Length - 1 || idSep >= key.Length - 1)
            {
                continue;
            }
            string canon = key[prefix.Length..idSep];
            string id = key[(idSep + 1)..];
            if (!groups.TryGetValue(canon, out var ids))
            {
                ids = new List<string>();
                groups[canon] = ids;
            }
            ids.Add(id);
        }
        // Groups are returned sorted by canonical value; ids keep their scan order.
        var result = groups.ToList();
        result.Sort((a, b) => string.CompareOrdinal(a.Key, b.Key));
        return result;
    }

    internal void IndexTyped(string collection, string field, long value, string id)
    {
        // Always clears the old forward row first. The writes that follow go straight to the tree,
        // even with a batch open.
        UnindexTyped(collection, field, id);
        var valueBytes = new byte[8];
        // Stored as 8 little-endian bytes, so UnindexTyped can rebuild the forward key. For
        // example, 42 is stored as 2A 00 00 00 00 00 00 00.
        BinaryPrimitives.WriteInt64LittleEndian(valueBytes, value);
        _tree.Upsert(TypedKey(collection, field, value, id), default);
        _tree.Upsert(ReverseTypedKey(collection, field, id), valueBytes);
    }

    internal void UnindexTyped(string collection, string field, string id)
    {
        // Only an 8-byte value is used to rebuild the forward key; the reverse row is removed in
        // every case.
        if (_tree.TryGet(ReverseTypedKey(collection, field, id), out var raw)
            && raw is { Length: 8 })
        {
            long value = BinaryPrimitives.ReadInt64LittleEndian(raw);
            _tree.Remove(TypedKey(collection, field, value, id));
        }
        _tree.Remove(ReverseTypedKey(collection, field, id));
    }

    internal List<string> FindTypedWindow(
        string collection,
        string field,
        long minInclusive,
        long maxExclusive,
        bool descending,
        int skip,
        int limit)
        => LorrovexDirectoryIndexScan.CollectTypedWindow(
            (min, max) => _tree.RangeKeys(min, max, int.MaxValue),
            collection, field, minInclusive, maxExclusive,
            descending, skip, limit);

    internal List<string> FindTypedWindowAtPin(
        LorrovexBtreeRootPin pin,
        string collection,
        string field,
        long minInclusive,
        long maxExclusive,
        bool descending,
        int skip,
        int limit)
        => LorrovexDirectoryIndexScan.CollectTypedWindow(
            (min, max) => _tree.RangeKeysAtPin(pin, min, max, int.MaxValue),
            collection, field, minInclusive, maxExclusive,
            descending, skip, limit);

    internal void IndexCompound(
        string collection,
        string eqField,
        string sortField,
        bool descending,
        long sort,
        string id,
        IReadOnlyList<string> eqCanons,
        bool removePrevious = true)
    {
        if (removePrevious)
        {
            UnindexCompound(collection, eqField, sortField, descending, id);
        }
        // With no canonical values, the document ends up absent from this lane after the old rows
        // are removed.
        if (eqCanons.Count == 0)
        {
            return;
        }
        // One forward row per canonical value, all sharing the same sort key.
        foreach (string canon in eqCanons)
        {
            PutIndexKey(CompoundKeyUtf8(collection, eqField, canon, descending, sort, id), []);
        }
        // The reverse value holds the canonical values joined by U+001E, a newline, then the sort
        // value in invariant decimal. For example, ["red", "blue"] with sort -5 gives "red",
        // U+001E, "blue", newline, "-5".
        string rev = string.Join('\x1E', eqCanons) + "\n" + sort.ToString(System.Globalization.CultureInfo.InvariantCulture);
        PutIndexKey(ReverseCompoundKeyUtf8(collection, eqField, sortField, descending, id), Encoding.UTF8.GetBytes(rev));
    }

    internal void UnindexCompound(
        string collection,
        string eqField,
        string sortField,
        bool descending,
        string id)
    {
        string revKey = ReverseCompoundKey(collection, eqField, sortField, descending, id);
        if (_indexBatch != null)
        {
            // Rows queued earlier in the open batch are not in the tree yet, so they are dropped
            // from the batch by the latest queued reverse row.
            byte[] revUtf8 = Encoding.UTF8.GetBytes(revKey);
            // Only the latest queued reverse row is read for the forward keys to drop, and then
            // every queued reverse row for this id is dropped.
            int last = _indexBatch.FindLastIndex(r => r.Key.AsSpan().SequenceEqual(revUtf8));
            if (last >= 0)
            {
                foreach (string key in CompoundKeysFromReverse(_indexBatch[last].Value, collection, eqField, descending, id))
                {
                    // The string key's UTF-8 bytes match what CompoundKeyUtf8 queued, so the byte
                    // comparison finds those rows.
                    byte[] fwd = Encoding.UTF8.GetBytes(key);
                    _indexBatch.RemoveAll(r => r.Key.AsSpan().SequenceEqual(fwd));
                }
                _indexBatch.RemoveAll(r => r.Key.AsSpan().SequenceEqual(revUtf8));
            }
        }
        // Removes the forward rows named by the tree's reverse row, and then that reverse row
        // itself.
        if (_tree.TryGet(revKey, out var raw))
        {
            foreach (string key in CompoundKeysFromReverse(raw, collection, eqField, descending, id))
            {
                _tree.Remove(key);
            }
        }
        _tree.Remove(revKey);
    }

    private static List<string> CompoundKeysFromReverse(byte[]? raw, string collection, string eqField, bool descending, string id)
    {
        var keys = new List<string>();
        if (raw is { Length: > 0 })
        {
            string text = Encoding.UTF8.GetString(raw);
            // The last newline splits the canonical list from the sort value. A value with no
            // newline, nothing before it, or an unparsable number yields no keys, so only the
            // reverse row is removed.
            int sep = text.LastIndexOf('\n');
            if (sep > 0 && long.TryParse(text.AsSpan(sep + 1), System.Globalization.CultureInfo.InvariantCulture, out long sort))
            {
                foreach (string canon in text[..sep].Split('\x1E'))
                {
                    keys.Add(CompoundKey(collection, eqField, canon, descending, sort, id));
                }
            }
        }
        return keys;
    }

    internal List<string> FindCompoundWindow(
        string collection,
        string eqField,
        string eqCanon,
        bool descending,
        int skip,
        int limit)
        => LorrovexDirectoryIndexScan.CollectCompoundWindow(
            (min, max, take) => _tree.RangeKeys(min, max, take),
            collection, eqField, eqCanon, descending, skip, limit);

    internal List<string> FindCompoundWindowAtPin(
        LorrovexBtreeRootPin pin,
        string collection,
        string eqField,
        string eqCanon,
        bool descending,
        int skip,
        int limit)
        => LorrovexDirectoryIndexScan.CollectCompoundWindow(
            (min, max, take) => _tree.RangeKeysAtPin(pin, min, max, take),
            collection, eqField, eqCanon, descending, skip, limit);

    internal IEnumerable<string> EnumerateIdsStreaming(string collection, string? minInclusive, string? maxExclusive)
    {
        string prefix = DocumentKey(collection, string.Empty);
        string from = minInclusive is null ? prefix : DocumentKey(collection, minInclusive);
        string to = maxExclusive is null ? SuccessorPrefix(prefix) : DocumentKey(collection, maxExclusive);
        foreach (string key in _tree.EnumerateRange(from, to))
        {
            if (!key.StartsWith(prefix, StringComparison.Ordinal))
            {
                break;
            }
            yield return key[prefix.Length..];
        }
    }

    internal bool HasSpatialLane(string collection)
        => HasLivePrefix(SpatialKey(collection, string.Empty));

    internal bool HasVectorLane(string collection, string field)
        => HasLivePrefix(VectorKey(collection, field, string.Empty));

    private bool HasLivePrefix(string prefix)
    {
        // Reads at most one key; a null result counts as no lane.
        var rows = _tree.RangeKeys(prefix, SuccessorPrefix(prefix), 1);
        return rows != null && rows.Count > 0 && rows[0].StartsWith(prefix, StringComparison.Ordinal);
    }

    internal void IndexSpatial(string collection, string id, LorrovexBoundingBox box)
    {
        // Clears the old spatial, cell and overflow rows first, so a moved box leaves no stale
        // cells. The new rows are written straight to the tree.
        UnindexSpatial(collection, id);
        byte[] packed = PackBox(box);
        _tree.Upsert(SpatialKey(collection, id), packed);
        var cells = new List<(ushort CellX, ushort CellY)>();
        if (LorrovexSpatialGrid.TryListCells(box, cells))
        {
            foreach ((ushort cellX, ushort cellY) in cells)
            {
                // Every cell row carries a copy of the packed box.
                _tree.Upsert(SpatialGridKey(collection, cellX, cellY, id), packed);
            }
            return;
        }
        _tree.Upsert(SpatialOverflowKey(collection, id), packed);
    }

    internal void UnindexSpatial(string collection, string id)
    {
        // Cells are recomputed from the stored 32-byte box, so the same rows IndexSpatial wrote
        // for that box are removed. The main spatial row is removed in every case.
        if (_tree.TryGet(SpatialKey(collection, id), out var raw) && raw is { Length: 32 })
        {
            LorrovexBoundingBox box = UnpackBox(raw);
            var cells = new List<(ushort CellX, ushort CellY)>();
            if (LorrovexSpatialGrid.TryListCells(box, cells))
            {
                foreach ((ushort cellX, ushort cellY) in cells)
                {
                    _tree.Remove(SpatialGridKey(collection, cellX, cellY, id));
                }
            }
            else
            {
                _tree.Remove(SpatialOverflowKey(collection, id));
            }
        }
        _tree.Remove(SpatialKey(collection, id));
    }

    internal void IndexVector(string collection, string field, string id, ReadOnlySpan<float> values)
    {
        // Four little-endian bytes per float; an empty span stores a zero-length value.
        byte[] packed = new byte[values.Length * sizeof(float)];
        for (int i = 0; i < values.Length; i++)
        {
            BinaryPrimitives.WriteSingleLittleEndian(packed.AsSpan(i * sizeof(float)), values[i]);
        }
        _tree.Upsert(VectorKey(collection, field, id), packed);
    }

    internal void IndexVectorNeighbors(string collection, string field, string id, IReadOnlyList<string> neighbors)
    {
        ArgumentNullException.ThrowIfNull(neighbors);
        // An empty neighbor list deletes the row instead of storing an empty value.
        if (neighbors.Count == 0)
        {
            _tree.Remove(VectorNeighborKey(collection, field, id));
            return;
        }
        byte[] packed = Encoding.UTF8.GetBytes(string.Join(Sep, neighbors));
        _tree.Upsert(VectorNeighborKey(collection, field, id), packed);
    }

    internal IReadOnlyList<(string Id, float[] Values, string[] Neighbors)> CollectVectorPostings(
        string collection,
        string field,
        int dimensions)
    {
        string vectorPrefix = VectorKey(collection, field, string.Empty);
        var vectorRows = _tree.RangePairs(vectorPrefix, SuccessorPrefix(vectorPrefix), int.MaxValue);
        // Returns empty before reading the neighbor lane when the field has no vectors.
        if (vectorRows.Count == 0)
        {
            return [];
        }
        string neighborPrefix = VectorNeighborKey(collection, field, string.Empty);
        var neighborRows = _tree.RangePairs(neighborPrefix, SuccessorPrefix(neighborPrefix), int.MaxValue);
        var neighborById = new Dictionary<string, string[]>(neighborRows.Count, StringComparer.Ordinal);
        foreach ((string nKey, byte[] nVal) in neighborRows)
        {
            // Empty neighbor values are skipped, so those ids get an empty array below.
            if (nKey.StartsWith(neighborPrefix, StringComparison.Ordinal) && nVal.Length > 0)
            {
                neighborById[nKey[neighborPrefix.Length..]] = Encoding.UTF8.GetString(nVal).Split(Sep);
            }
        }
        // Rows of any other length are skipped. For example, 3 dimensions needs exactly 12 bytes.
        int byteLength = dimensions * sizeof(float);
        var postings = new List<(string Id, float[] Values, string[] Neighbors)>(vectorRows.Count);
        foreach ((string key, byte[] raw) in vectorRows)
        {
            if (!key.StartsWith(vectorPrefix, StringComparison.Ordinal) || raw.Length != byteLength)
            {
                continue;
            }
            var values = new float[dimensions];
            for (int j = 0; j < dimensions; j++)
            {
                values[j] = BinaryPrimitives.ReadSingleLittleEndian(raw.AsSpan(j * sizeof(float)));
            }
            string id = key[vectorPrefix.Length..];
            postings.Add((id, values, neighborById.TryGetValue(id, out var n) ? n : []));
        }
        return postings;
    }

    internal IReadOnlyList<(string Id, LorrovexBoundingBox Box)> CollectSpatialBoxes(string collection)
    {
        string prefix = SpatialKey(collection, string.Empty);
        var rows = _tree.RangePairs(prefix, SuccessorPrefix(prefix), int.MaxValue);
        if (rows.Count == 0)
        {
            return [];
        }
        var boxes = new List<(string Id, LorrovexBoundingBox Box)>(rows.Count);
        foreach ((string key, byte[] raw) in rows)
        {
            // Only 32-byte values, the size PackBox writes, are decoded.
            if (key.StartsWith(prefix, StringComparison.Ordinal) && raw is { Length: 32 })
            {
                boxes.Add((key[prefix.Length..], UnpackBox(raw)));
            }
        }
        return boxes;
    }

    internal void UnindexVector(string collection, string field, string id)
    {
        // Removes both the vector and its neighbor row; no batch is consulted.
        _tree.Remove(VectorKey(collection, field, id));
        _tree.Remove(VectorNeighborKey(collection, field, id));
    }

    /// <summary>
    /// Hands the tree itself to the spatial search, which reads the current tree.
    /// </summary>
    internal IReadOnlyList<string> QuerySpatialIntersects(string collection, LorrovexBoundingBox query)
        => LorrovexDirectorySpatialSearch.QueryIntersects(_tree, collection, query);

    internal IReadOnlyList<(string Id, float Distance)> FindNearestVectors(
        string collection,
        string field,
        ReadOnlySpan<float> query,
        int k)
        => LorrovexDirectoryVectorSearch.FindNearest(_tree, collection, field, query, k);

    private static byte[] PackBox(LorrovexBoundingBox box)
    {
        // Four little-endian doubles in the order MinX, MinY, MaxX, MaxY, making 32 bytes.
        byte[] bytes = new byte[32];
        BinaryPrimitives.WriteDoubleLittleEndian(bytes.AsSpan(0), box.MinX);
        BinaryPrimitives.WriteDoubleLittleEndian(bytes.AsSpan(8), box.MinY);
        BinaryPrimitives.WriteDoubleLittleEndian(bytes.AsSpan(16), box.MaxX);
        BinaryPrimitives.WriteDoubleLittleEndian(bytes.AsSpan(24), box.MaxY);
        return bytes;
    }

    internal static LorrovexBoundingBox UnpackBox(ReadOnlySpan<byte> packed)
    {
        // Reads 32 bytes; the callers shown check the length first.
        double minX = BinaryPrimitives.ReadDoubleLittleEndian(packed);
        double minY = BinaryPrimitives.ReadDoubleLittleEndian(packed[8..]);
        double maxX = BinaryPrimitives.ReadDoubleLittleEndian(packed[16..]);
        double maxY = BinaryPrimitives.ReadDoubleLittleEndian(packed[24..]);
        return new LorrovexBoundingBox(minX, minY, maxX, maxY);
    }

    // Value marker only; never resolved through the blob cache or segment reader.
    internal static LorrovexPrimaryV3Codec.BlobRef LiveOverlaySentinel { get; } = new(-1, 0, 0, 0);
}
