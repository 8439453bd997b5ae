/*
 * Keeps an ordered map from non-empty UTF-8 keys to byte values as a copy-on-write B+tree of
 * 4096-byte pages addressed by integer page id, held in memory or read lazily from a bound file
 * through an LRU cache. A write copies each page on its root-to-leaf path that is not private, so
 * persisted pages and pages reachable from a live pin stay unchanged, and each change installs a
 * new root and bumps the generation. Pins let readers keep querying an older root, and operations
 * that clear or renumber pages first freeze pinned roots into a separate page set. Persist writes
 * a full image, optionally compacted to reachable pages, while TryPersistAppend writes only the
 * pages added since the file's last image and then rewrites the header. Tree state is read and
 * changed under one lock, and page CRCs left stale by in-place edits are stamped when dirty pages
 * are sealed before a write-out.
 */
using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using System.Text;
using DallaBex.IO;

namespace DallaBex;

/// <summary>
/// Page ids are dense from 0 to the page count minus one, and a newly allocated page always takes
/// the current page count as its id. Ids are reassigned only by a bulk load or a compaction, which
/// rebuild the whole page set.
/// </summary>
internal sealed class LorrovexPagedBPlusTree
{
    /// <summary>
    /// Each page, leaf or internal, occupies exactly this many bytes in memory and on disk, and the
    /// image writers reject a page of any other length.
    /// </summary>
    internal const int PageSize = 4096;
    /// <summary>
    /// Bytes reserved for the image header before page 0, so page n starts at base offset + 64 + n
    /// * 4096. Page 2 of a standalone image starts at byte 8256.
    /// </summary>
    internal const int HeaderSize = 64;
    /// <summary>
    /// Caps slots per leaf during bulk packing and separators per internal page, on top of the byte
    /// limit of the page.
    /// </summary>
    internal const int MaxKeysPerPage = 256;
    /// <summary>
    /// Default bound on cached pages. Eviction only runs while the tree is bound to a file, and
    /// binding raises any smaller value to at least 8.
    /// </summary>
    internal const int DefaultMaxResidentPages = 4096;
    internal const int CurrentFormatVersion = 2;
    internal const int MinSupportedFormatVersion = 1;
    internal const int PrevPageIdOffset = 12;

    /// <summary>
    /// Pages indexed by page id. A null slot marks a page that is not resident, because it was
    /// evicted or has not been read since a bind cleared the list. Such pages are then fetched from
    /// the bound file.
    /// </summary>
    private readonly List<byte[]> _heap = [];
    /// <summary>
    /// Cached pages keyed by id. Together with the recency list it forms the LRU cache that
    /// CachePut trims once the tree is bound to a file.
    /// </summary>
    private readonly Dictionary<int, byte[]> _cache = [];
    /// <summary>
    /// Cached page ids in recency order, least recently used first, so eviction takes ids from the
    /// front.
    /// </summary>
    private readonly LinkedList<int> _lru = [];
    /// <summary>
    /// List node for each cached id, so Touch can move an id to the back without searching the
    /// list.
    /// </summary>
    private readonly Dictionary<int, LinkedListNode<int>> _lruNodes = [];
    /// <summary>
    /// Pins taken by readers. Unfrozen pins raise the floor below which pages count as shared. All
    /// unfrozen pins are frozen before page ids are reused.
    /// </summary>
    private readonly List<LorrovexBtreeRootPin> _rootPins = [];
    /// <summary>
    /// Page id of the current root. Each write installs the root returned by the copy-on-write
    /// descent.
    /// </summary>
    private int _root;
    /// <summary>
    /// Number of allocated page ids. The next allocated page takes this id.
    /// </summary>
    private int _pageCount;
    /// <summary>
    /// Incremented by each change to the tree and stored in the image header.
    /// </summary>
    private int _generation;
    /// <summary>
    /// Counter stored in the image header. The tree only reads and writes it through the property
    /// and the header.
    /// </summary>
    private ulong _sequence;
    private int _maxResidentPages = DefaultMaxResidentPages;
    /// <summary>
    /// File port and path of the bound file. When both are set, pages missing from memory are read
    /// from that file.
    /// </summary>
    private IRandomAccessFilePort? _files;
    private string? _filePath;
    /// <summary>Byte offset of MBPT header from file start (0 for standalone images).</summary>
    private long _fileBaseOffset;
    /// <summary>
    /// Pages with an id below this count exist in the bound file and can be read back after
    /// eviction.
    /// </summary>
    private int _filePageCount;
    /// <summary>
    /// Pages with an id below this bound belong to a persisted or loaded image and are not modified
    /// in place. Writers copy them first.
    /// </summary>
    private int _immutableBelow;
    /// <summary>
    /// Root recorded in the last written image, or -1. The next image names it as its previous
    /// root.
    /// </summary>
    private int _persistedRoot = -1;
    private int _headerPrevRoot = -1;
    /// <summary>Unique keys present; meaningful only while <see cref="_liveKeyCountKnown"/> is set.</summary>
    private int _liveKeyCount;
    /// <summary>False for trees opened header-only through <see cref="OpenBound"/>.</summary>
    private bool _liveKeyCountKnown = true;
    /// <summary>
    /// Ids of pages changed in place whose CRC has not been restamped. SealDirtyPagesUnlocked
    /// stamps them before any write-out.
    /// </summary>
    private readonly HashSet<int> _crcDirty = [];

    /// <summary>Reader-safe B+tree view. Writers may copy-on-write pages and update the root.</summary>
    private readonly Lock _gate = new();

    /// <summary>
    /// A new tree holds one empty leaf as its root, with no next leaf, so lookups and inserts
    /// always reach a leaf.
    /// </summary>
    internal LorrovexPagedBPlusTree()
    {
        var page = LorrovexBtreePageCodec.CreateLeaf(next: -1);
        _heap.Add(page);
        _pageCount = 1;
        _root = 0;
    }

    internal int RootPageId
    {
        get
        {
            using var _ = _gate.EnterScope();
            return _root;
        }
    }

    internal int Generation
    {
        get
        {
            using var _ = _gate.EnterScope();
            return _generation;
        }
    }

    internal int PageCount
    {
        get
        {
            using var _ = _gate.EnterScope();
            return _pageCount;
        }
    }

    internal int ResidentPageCount
    {
        get
        {
            using var _ = _gate.EnterScope();
            // Cached pages plus heap slots that hold a page not also in the cache, so a page held
            // in both is counted once.
            return _cache.Count + CountHeapResident();
        }
    }

    /// <summary>Unique keys in the tree; <see cref="int.MaxValue"/> while the count is unknown.</summary>
    internal int LiveKeyCount
    {
        get
        {
            if (!_liveKeyCountKnown)
            {
                return int.MaxValue;
            }

            return _liveKeyCount;
        }
    }

    internal ulong Sequence
    {
        get
        {
            using var _ = _gate.EnterScope();
            return _sequence;
        }
        set
        {
            using var _ = _gate.EnterScope();
            _sequence = value;
        }
    }

    /// <summary>On-disk header <c>prevRoot</c> from last persist or bind; -1 when none.</summary>
    internal int OnDiskPrevRootPageId
    {
        get
        {
            using var _ = _gate.EnterScope();
            return _headerPrevRoot;
        }
    }

    /// <summary>
    /// Reads the previous-page id from the page header. PrepareWritable stamps this id into a
    /// copied page so that the copy names the page it came from.
    /// </summary>
    internal static int ReadPrevPageId(ReadOnlySpan<byte> page) =>
        LorrovexBtreePageCodec.ReadPrevPageId(page);

    /// <summary>
    /// Fetches the page, reading it from the bound file if needed, and returns its stored
    /// previous-page id.
    /// </summary>
    internal int PrevPageIdOf(int pageId)
    {
        using var _ = _gate.EnterScope();
        return ReadPrevPageId(GetPageUnlocked(pageId));
    }

    internal bool TryGet(string key, out byte[] value)
    {
        // Keys are compared as UTF-8 bytes. A null or empty key throws before the lock is taken.
        ArgumentException.ThrowIfNullOrEmpty(key);
        using var _ = _gate.EnterScope();
        // The lock is held for the whole descent, so no writer changes pages on the path while it
        // runs.
        return TryGetAt(_root, Utf8.GetBytes(key), out value);
    }

    internal bool TryGetAtRoot(int rootPageId, string key, out byte[] value)
    {
        ArgumentException.ThrowIfNullOrEmpty(key);
        using var _ = _gate.EnterScope();
        // The walk follows whatever pages the given root id reaches in the live heap, cache or
        // file.
        return TryGetAt(rootPageId, Utf8.GetBytes(key), out value);
    }

    internal bool TryGetAtPin(LorrovexBtreeRootPin pin, string key, out byte[] value)
    {
        ArgumentNullException.ThrowIfNull(pin);
        ArgumentException.ThrowIfNullOrEmpty(key);
        using var _ = _gate.EnterScope();
        // A frozen pin reads from its own page set, which survives bulk loads and compactions that
        // reuse the live page ids.
        if (pin.Frozen is { } view)
        {
            return TryGetAtFrozen(view, view.RootPageId, Utf8.GetBytes(key), out value);
        }

        // An unfrozen pin reads the live pages. While it is registered, IsPrivate treats pages
        // below its floor as shared, so writers copy those pages instead of changing them in
        // place.
        return TryGetAt(pin.RootPageId, Utf8.GetBytes(key), out value);
    }

    internal LorrovexBtreeRootPin PinRoot(int rootPageId)
    {
        using var _ = _gate.EnterScope();
        // The pin records the root and the current page count. Every page the root reaches has a
        // smaller id, because ids are allocated in increasing order.
        var pin = new LorrovexBtreeRootPin(rootPageId, _pageCount);
        _rootPins.Add(pin);
        return pin;
    }

    internal void UnpinRoot(LorrovexBtreeRootPin pin)
    {
        ArgumentNullException.ThrowIfNull(pin);
        using var _ = _gate.EnterScope();
        // Once removed, the pin no longer raises the private floor, so pages it protected may
        // again be changed in place.
        _rootPins.Remove(pin);
    }

    internal bool Contains(string key) => TryGet(key, out _);

    internal bool Remove(string key)
    {
        ArgumentException.ThrowIfNullOrEmpty(key);
        using var _ = _gate.EnterScope();
        // RemoveCow returns the root of the copied path. When the key is absent nothing is copied
        // and the root stays the same.
        var removed = RemoveCow(_root, Utf8.GetBytes(key), out var newRoot);
        if (removed)
        {
            _root = newRoot;
            // The count is kept only while it is known, and it stays at zero rather than going
            // negative.
            if (_liveKeyCountKnown && _liveKeyCount > 0)
            {
                _liveKeyCount--;
            }

            // Only a real removal bumps the generation. A miss leaves it unchanged.
            _generation++;
        }

        return removed;
    }

    private bool TryGetAt(int pageId, byte[] key, out byte[] value)
    {
        // Recursive descent: each internal page routes the key to one child through FindChild
        // until a leaf answers.
        var page = GetPageUnlocked(pageId);
        if (LorrovexBtreePageCodec.IsLeaf(page))
        {
            return LorrovexBtreePageCodec.TryGetLeaf(page, key, out value);
        }

        return TryGetAt(LorrovexBtreePageCodec.FindChild(page, key), key, out value);
    }

    private int Alloc(byte[] page)
    {
        // New pages always take the next id. The heap is padded with null slots up to that id,
        // because a bind may have cleared it.
        var pageId = _pageCount;
        while (_heap.Count <= pageId)
        {
            _heap.Add(null!);
        }

        _heap[pageId] = page;
        _pageCount = pageId + 1;
        // Each allocation also enters the cache, so in a bound tree it can evict older pages.
        CachePut(pageId, page);
        return pageId;
    }
    private void WritePage(int pageId, byte[] page)
    {
        // Stores a rebuilt page under an existing id and refreshes the cache entry, replacing the
        // old array.
        while (_heap.Count <= pageId)
        {
            _heap.Add(null!);
        }

        _heap[pageId] = page;
        CachePut(pageId, page);
    }

    private byte[] GetPageUnlocked(int pageId)
    {
        // Lookup order is heap slot, then cache, then bound file. A heap hit does not update
        // recency.
        if (pageId < _heap.Count && _heap[pageId] is { } resident)
        {
            return resident;
        }

        if (_cache.TryGetValue(pageId, out var cached))
        {
            // Moves the id to the most-recent end of the list, so it is evicted last.
            Touch(pageId);
            return cached;
        }

        // Only ids that exist in the file can be read from it. Pages allocated after the bind have
        // no file copy and must still be resident.
        if (_files is not null && _filePath is not null && pageId >= 0 && pageId < _filePageCount)
        {
            var page = new byte[PageSize];
            // File offset = base + 64 + id * 4096. With base 0, page 3 starts at byte 12352.
            _files.ReadAt(_filePath, _fileBaseOffset + HeaderSize + pageId * (long)PageSize, page);
            // The CRC is checked on every file read, before the page enters the cache.
            LorrovexBtreePageCodec.VerifyPageCrc(page);
            CachePut(pageId, page);
            return page;
        }

        // Reaching here means the page is neither in memory nor readable from a bound file.
        throw new LorrovexPersistenceException(LorrovexPersistenceErrorCode.InternalInvariant, $"B+tree page {pageId} is not resident.");
    }

    private void CachePut(int pageId, byte[] page)
    {
        // Putting an id that is already cached only refreshes its recency and content, so the
        // cache cannot grow.
        if (_cache.ContainsKey(pageId))
        {
            Touch(pageId);
            _cache[pageId] = page;
            return;
        }

        _cache[pageId] = page;
        _lruNodes[pageId] = _lru.AddLast(pageId);
        // Without a file no page could be read back, so an unbound tree never evicts and its cache
        // grows with every page put.
        if (_files is null)
        {
            return;
        }

        // Evicts least recently used ids until the cache is back within the limit.
        while (_cache.Count > _maxResidentPages && _lru.First is { } oldest)
        {
            var evicted = oldest.Value;
            _lru.RemoveFirst();
            _lruNodes.Remove(evicted);
            _cache.Remove(evicted);
            // The heap slot is cleared only for ids the file can supply again, and never for the
            // root. Otherwise the heap keeps the page, so it stays reachable after leaving the
            // cache.
            if (evicted < _heap.Count && evicted != _root && evicted < _filePageCount)
            {
                _heap[evicted] = null!;
            }
        }
    }

    private void Touch(int pageId)
    {
        // Ids missing from the recency list, such as pages held only in the heap, are ignored.
        if (_lruNodes.TryGetValue(pageId, out var node))
        {
            _lru.Remove(node);
            _lruNodes[pageId] = _lru.AddLast(pageId);
        }
    }

    private int CountHeapResident()
    {
        var count = 0;
        for (var i = 0; i < _heap.Count; i++)
        {
            if (_heap[i] is not null && !_cache.ContainsKey(i))
            {
                count++;
            }
        }

        return count;
    }

    /// <summary>Builds internal pages bottom-up. Children are read from the in-memory heap; all
    /// building occurs under one lock, so every heap slot populated by <c>BulkLoadSorted</c>
    /// is still resident (file binding happens after the build and is not copied).</summary>
    private int BuildParents(List<int> children)
    {
        // A single node is the root. Otherwise each parent takes one child as its first child,
        // plus separators for the following children, where each separator is the smallest key
        // under that child. A parent closes at 256 separators or when the next one would overflow
        // the encoded size. With keys of at most 7 bytes, 600 leaves give parents of 257, 257 and
        // 86 children, and the next level gives a root over those 3.
        if (children.Count == 1)
        {
            return children[0];
        }

        var parents = new List<int>();
        var i = 0;
        while (i < children.Count)
        {
            var first = children[i++];
            var seps = new List<(byte[] Key, int Child)>();
            while (i < children.Count && seps.Count < MaxKeysPerPage)
            {
                var separator = FirstKeyOfSubtree(children[i]);
                // The size check runs before a separator is added, so a page never exceeds 4096
                // bytes. A first separator that cannot fit throws, because the parent could not
                // take any child past its first.
                if (InternalEncodedLength(seps) + 8 + separator.Length > LorrovexPagedBPlusTree.PageSize)
                {
                    if (seps.Count == 0)
                    {
                        throw new LorrovexPersistenceException(LorrovexPersistenceErrorCode.InternalInvariant, "B+tree internal separator does not fit in a page.");
                    }

                    break;
                }

                seps.Add((separator, children[i]));
                i++;
            }

            // Parent ids follow the heap length, so each level is placed after the level below it.
            var pageId = _heap.Count;
            _heap.Add(LorrovexBtreePageCodec.BuildInternal(-1, first, seps));
            parents.Add(pageId);
        }

        return BuildParents(parents);
    }

    private byte[] FirstKeyOfSubtree(int pageId)
    {
        // Follows first children down to the leftmost leaf and reads its first slot. That key is
        // the lower bound of the subtree and serves as its separator.
        var page = GetPageUnlocked(pageId);
        if (LorrovexBtreePageCodec.IsLeaf(page))
        {
            var offset = LorrovexBtreePageCodec.HeaderSize;
            LorrovexBtreePageCodec.ReadSlot(page, ref offset, out var key, out _);
            return key;
        }

        return FirstKeyOfSubtree(LorrovexBtreePageCodec.FirstChild(page));
    }
    private void SetNextLeaf(int pageId, int next)
    {
        // Changes the page in place and stamps its CRC immediately instead of marking it dirty.
        var page = GetPageUnlocked(pageId);
        LorrovexBtreePageCodec.WriteNextLeaf(page, next);
        LorrovexBtreePageCodec.StampCrc(page);
        WritePage(pageId, page);
    }

    private int NewRoot(int left, byte[] separator, int right)
    {
        // Adds one level after a root split. The new internal page routes keys below the separator
        // to the old root and the rest to the split-off right page.
        var page = LorrovexBtreePageCodec.CreateInternal();
        var id = Alloc(page);
        SetFirstChild(id, left);
        AddInternalSeparator(id, separator, right);
        return id;
    }

    internal void BulkLoadSorted(IReadOnlyList<(string Key, byte[] Value)> sorted)
    {
        ArgumentNullException.ThrowIfNull(sorted);
        // Keys are encoded to UTF-8 and re-sorted by byte order, because the tree compares bytes
        // and ordinal UTF-16 order can differ from UTF-8 byte order for characters outside the
        // basic plane.
        var utf8 = new List<(byte[] Key, byte[] Value)>(sorted.Count);
        foreach (var (key, value) in sorted)
        {
            utf8.Add((Utf8.GetBytes(key), value));
        }

        utf8.Sort(static (a, b) => a.Key.AsSpan().SequenceCompareTo(b.Key));
        BulkLoadSortedUtf8(utf8);
    }

    internal void RebuildWithOverlay(List<(byte[] Key, byte[] Value)> overlaySortedUnique)
    {
        // Merges the tree's current pairs with an overlay sorted by byte key. On equal keys the
        // overlay value wins and the old pair is dropped. For example, existing [a:1, c:3] with
        // overlay [b:9, c:7] gives [a:1, b:9, c:7], which then replaces the whole tree through a
        // bulk load.
        ArgumentNullException.ThrowIfNull(overlaySortedUnique);
        using var _ = _gate.EnterScope();
        var existing = ExportPairsUnlocked();
        var merged = new List<(byte[] Key, byte[] Value)>(existing.Count + overlaySortedUnique.Count);
        var i = 0;
        var j = 0;
        while (i < existing.Count && j < overlaySortedUnique.Count)
        {
            var cmp = existing[i].Key.AsSpan().SequenceCompareTo(overlaySortedUnique[j].Key.AsSpan());
            if (cmp < 0)
            {
                merged.Add(existing[i++]);
                continue;
            }

            if (cmp > 0)
            {
                merged.Add(overlaySortedUnique[j++]);
                continue;
            }

            // Equal keys: keep the overlay pair and advance past both entries.
            merged.Add(overlaySortedUnique[j++]);
            i++;
        }

        // At most one of these two tail loops copies anything, namely the remainder of the list
        // not yet used up.
        while (i < existing.Count)
        {
            merged.Add(existing[i++]);
        }

        while (j < overlaySortedUnique.Count)
        {
            merged.Add(overlaySortedUnique[j++]);
        }

        BulkLoadSortedUnlocked(merged);
    }

    internal void BulkLoadSortedUtf8(List<(byte[] Key, byte[] Value)> sorted)
    {
        // The pairs must already be in byte order. Nothing on this path sorts them.
        ArgumentNullException.ThrowIfNull(sorted);
        using var _ = _gate.EnterScope();
        BulkLoadSortedUnlocked(sorted);
    }

    private void BulkLoadSortedUnlocked(IReadOnlyList<(byte[] Key, byte[] Value)> sorted)
    {
        // Pinned readers get their pages captured first, because the heap is about to be cleared
        // and its page ids reused by the new tree.
        FreezePinnedRootsUnlocked();
        _heap.Clear();
        _cache.Clear();
        _lru.Clear();
        _lruNodes.Clear();
        _crcDirty.Clear();
        // The new pages exist only in memory. With the immutable bound reset to 0, every page is
        // private to writers, and an append onto a file that already holds pages is refused.
        _files = null;
        _filePath = null;
        _fileBaseOffset = 0;
        _filePageCount = 0;
        _persistedRoot = -1;
        _headerPrevRoot = -1;
        _immutableBelow = 0;
        // Every input row is counted as one key.
        _liveKeyCount = sorted.Count;
        _liveKeyCountKnown = true;

        // An empty input leaves a single empty leaf as the root, as in a new tree.
        if (sorted.Count == 0)
        {
            _heap.Add(LorrovexBtreePageCodec.CreateLeaf(next: -1));
            _pageCount = 1;
            _root = 0;
            _generation++;
            return;
        }

        var starts = PlanLeafStarts(sorted);
        // Fill the leaves on every core: packing is the dominant cost of a bulk load and
        // each leaf range is independent. Leaf ids stay dense and ordered, so the level
        // above links with one linear pass.
        var packed = new byte[starts.Count][];
        System.Threading.Tasks.Parallel.For(0, starts.Count,
            new System.Threading.Tasks.ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount },
            i =>
        {
            var begin = starts[i];
            var end = i + 1 < starts.Count ? starts[i + 1] : sorted.Count;
            packed[i] = LorrovexBtreePageCodec.CreateLeafFrom(sorted, begin, end - begin);
        });

        var leaves = new List<int>();
        foreach (var page in packed)
        {
            leaves.Add(_heap.Count);
            _heap.Add(page);
        }

        _pageCount = _heap.Count;
        // Next-leaf links are written serially after packing and before the CRCs are stamped, so
        // each leaf's CRC covers its final next pointer.
        for (var i = 0; i < leaves.Count - 1; i++)
        {
            LorrovexBtreePageCodec.WriteNextLeaf(GetPageUnlocked(leaves[i]), leaves[i + 1]);
        }

        System.Threading.Tasks.Parallel.For(0, leaves.Count,
            new System.Threading.Tasks.ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount },
            i => LorrovexBtreePageCodec.StampCrc(packed[i]));
        // Internal levels are built over the leaf ids. The last page built is the root.
        _root = BuildParents(leaves);
        // Refreshed because BuildParents appended internal pages to the heap.
        _pageCount = _heap.Count;
        _generation++;
    }

    private static List<int> PlanLeafStarts(IReadOnlyList<(byte[] Key, byte[] Value)> sorted)
    {
        // Greedy packing: each entry costs 8 bytes plus its key and value lengths, and a leaf
        // starts after the codec header. A new leaf begins when the current one holds 256 entries
        // or the next entry would pass 4096 bytes. For example, 118-byte entries fill a leaf at
        // the largest n for which header + 118 n stays within 4096.
        var starts = new List<int>(Math.Max(1, sorted.Count / 32));
        var bytes = LorrovexBtreePageCodec.HeaderSize;
        var slots = 0;
        for (var i = 0; i < sorted.Count; i++)
        {
            var encoded = 8 + sorted[i].Key.Length + sorted[i].Value.Length;
            // The slots > 0 test means the first entry of a leaf is always taken, even if it alone
            // exceeds the page.
            if (slots > 0 && (slots >= LorrovexPagedBPlusTree.MaxKeysPerPage || bytes + encoded > LorrovexPagedBPlusTree.PageSize))
            {
                bytes = LorrovexBtreePageCodec.HeaderSize;
                slots = 0;
            }

            if (slots == 0)
            {
                starts.Add(i);
            }

            bytes += encoded;
            slots++;
        }

        return starts;
    }

    private List<(byte[] Key, byte[] Value)> ExportPairsUnlocked()
    {
        // The known key count only sizes the list. A tree with an unknown count starts with room
        // for 16 pairs.
        var pairs = new List<(byte[] Key, byte[] Value)>(_liveKeyCountKnown ? Math.Max(_liveKeyCount, 0) : 16);
        if (_pageCount == 0)
        {
            return pairs;
        }

        var seen = new HashSet<int>();
        var order = new List<int>();
        // Leaves are taken from the tree itself in key order, because copied leaves are not
        // relinked in the next-leaf chain.
        CollectReachable(_root, seen, order);
        // CollectReachable lists children before parents, left to right, so leaves come out in
        // ascending key order. Internal pages in the list are skipped.
        foreach (var leaf in order)
        {
            var page = GetPageUnlocked(leaf);
            if (!LorrovexBtreePageCodec.IsLeaf(page))
            {
                continue;
            }

            // Slots inside each leaf are already in key order, so appending leaf after leaf gives
            // a sorted export.
            var count = LorrovexBtreePageCodec.LeafCount(page);
            var offset = LorrovexBtreePageCodec.HeaderSize;
            for (var i = 0; i < count; i++)
            {
                LorrovexBtreePageCodec.ReadSlot(page, ref offset, out var key, out var value);
                pairs.Add((key, value));
            }
        }

        return pairs;
    }

    /// <summary>Leftmost descent: the first leaf of every subtree holds its smallest keys.</summary>
    private int LeftmostLeaf(int pageId)
    {
        var page = GetPageUnlocked(pageId);
        return LorrovexBtreePageCodec.IsLeaf(page)
            ? pageId
            : LeftmostLeaf(LorrovexBtreePageCodec.FirstChild(page));
    }

    internal static LorrovexPagedBPlusTree Load(ReadOnlySpan<byte> bytes)
    {
        // The magic check and the header parse both throw on failure, so a returned tree always
        // has a parsed header.
        LorrovexBtreeImageHeader.ThrowIfNotMbpt(bytes);
        if (!LorrovexBtreeImageHeader.TryParse(bytes, out var header))
        {
            throw new LorrovexPersistenceException(LorrovexPersistenceErrorCode.CorruptSnapshotEnvelope, "Not an MBPT B+tree image.");
        }

        // Starts from a new tree and discards its empty leaf, so each heap index equals the image
        // page id.
        var tree = new LorrovexPagedBPlusTree();
        tree._heap.Clear();
        tree._root = header.Root;
        tree._pageCount = header.PageCount;
        tree._generation = header.Generation;
        tree._sequence = header.Sequence;
        tree._headerPrevRoot = header.PrevRoot;
        tree._persistedRoot = tree._root;
        var offset = HeaderSize;
        // Pages follow the header back to back. Each one is copied out of the span and its CRC
        // verified before it is stored.
        for (var i = 0; i < tree._pageCount; i++)
        {
            var page = bytes.Slice(offset, PageSize).ToArray();
            LorrovexBtreePageCodec.VerifyPageCrc(page);
            tree._heap.Add(page);
            offset += PageSize;
            if (LorrovexBtreePageCodec.IsLeaf(page))
            {
                // The live key count is the sum of slot counts over the leaf pages in the image.
                tree._liveKeyCount += LorrovexBtreePageCodec.LeafCount(page);
            }
        }

        // Every loaded page belongs to the image, so the first write to any of them copies it.
        tree._immutableBelow = tree._pageCount;
        tree._liveKeyCountKnown = true;
        return tree;
    }

    /// <summary>
    /// Binds with the image header at the start of the file.
    /// </summary>
    internal void BindFile(IRandomAccessFilePort files, string path, int maxResidentPages = DefaultMaxResidentPages) =>
        BindFile(files, path, maxResidentPages, 0);

    internal void BindFile(
        IRandomAccessFilePort files,
        string path,
        int maxResidentPages,
        long fileBaseOffset)
    {
        ArgumentNullException.ThrowIfNull(files);
        ArgumentException.ThrowIfNullOrEmpty(path);
        ArgumentOutOfRangeException.ThrowIfNegative(fileBaseOffset);
        using var _ = _gate.EnterScope();
        BindFileUnlocked(files, path, maxResidentPages, fileBaseOffset);
    }

    internal void UpdateFileBaseOffset(long fileBaseOffset)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(fileBaseOffset);
        using var _ = _gate.EnterScope();
        // Only changes where later page reads look. Pages already in memory and all counts are
        // kept.
        _fileBaseOffset = fileBaseOffset;
    }

    private void BindFileUnlocked(
        IRandomAccessFilePort files,
        string path,
        int maxResidentPages,
        long fileBaseOffset = 0)
    {
        // Binding takes every current page id as present in the file. All ids become readable from
        // it and immutable, and in-memory pages are dropped, to be read back on demand.
        _files = files;
        _filePath = path;
        _fileBaseOffset = fileBaseOffset;
        _filePageCount = _pageCount;
        _immutableBelow = _pageCount;
        // At least 8 pages stay cached, whatever limit is passed.
        _maxResidentPages = Math.Max(8, maxResidentPages);
        _heap.Clear();
        _cache.Clear();
        _lru.Clear();
        _lruNodes.Clear();
        // Pending CRC work is discarded along with the pages, which are read back from disk with
        // their stored CRCs.
        _crcDirty.Clear();
    }

    /// <summary>
    /// Short form for callers that need only the root, page count and sequence.
    /// </summary>
    internal static bool TryLoadHeader(
        IRandomAccessFilePort files,
        string path,
        out int root,
        out int pageCount,
        out ulong sequence) =>
        TryLoadHeader(files, path, out root, out pageCount, out sequence, out _, out _, out _);

    internal static bool TryLoadHeader(
        IRandomAccessFilePort files,
        string path,
        out int root,
        out int pageCount,
        out ulong sequence,
        out int generation,
        out int prevRoot,
        out int formatVersion)
    {
        // On a missing or unparsable header every output gets a neutral value: zeros, and -1 for
        // the previous root.
        if (!LorrovexBtreeImageHeader.TryLoad(files, path, out var header))
        {
            root = 0;
            pageCount = 0;
            sequence = 0;
            generation = 0;
            prevRoot = -1;
            formatVersion = 0;
            return false;
        }

        root = header.Root;
        pageCount = header.PageCount;
        sequence = header.Sequence;
        generation = header.Generation;
        prevRoot = header.PrevRoot;
        formatVersion = header.FormatVersion;
        return true;
    }

    /// <summary>Opens a tree for lazy reads from an existing file (header only, no Load).</summary>
    internal static LorrovexPagedBPlusTree OpenBound(
        IRandomAccessFilePort files,
        string path,
        int maxResidentPages = DefaultMaxResidentPages)
    {
        // A missing or truncated header throws here, whereas TryLoadHeader only returns false.
        if (!TryLoadHeader(
                files,
                path,
                out var root,
                out var pageCount,
                out var sequence,
                out var generation,
                out var prevRoot,
                out _))
        {
            throw new LorrovexPersistenceException(
                LorrovexPersistenceErrorCode.CorruptSnapshotEnvelope,
                "B+tree sidecar header is missing or truncated.");
        }

        // The tree keeps the header's root and page count and reads no page yet. Pages come from
        // the file on first use.
        var tree = new LorrovexPagedBPlusTree();
        tree._heap.Clear();
        tree._root = root;
        tree._pageCount = pageCount;
        tree._generation = generation;
        tree._sequence = sequence;
        tree._headerPrevRoot = prevRoot;
        tree._persistedRoot = root;
        // Without a scan of the leaves the key count is unknown, so inserts and removals stop
        // adjusting it.
        tree._liveKeyCountKnown = false;
        // Binding sets the file page count from the header's page count and makes every page
        // immutable.
        tree.BindFile(files, path, maxResidentPages);
        return tree;
    }

    private bool IsPrivate(int pageId)
    {
        // A page is private, and so may be changed in place, when it is at or above the persisted
        // bound and at or above the highest floor among unfrozen pins. Frozen pins are skipped
        // because they read their own page set. With the immutable bound at 10 and a pin floor of
        // 12, page 11 is shared and copied on write, while page 12 is private.
        if (pageId < _immutableBelow)
        {
            return false;
        }

        var minLiveFloor = 0;
        foreach (var pin in _rootPins)
        {
            if (pin.Frozen is not null)
            {
                continue;
            }

            if (pin.ExclusivePageId > minLiveFloor)
            {
                minLiveFloor = pin.ExclusivePageId;
            }
        }

        return pageId >= minLiveFloor;
    }

    private int PrepareWritable(int pageId)
    {
        // Returns the id to write to: the same id when the page is private, otherwise a new id
        // holding a copy. The copy records the id it came from and is marked dirty, so its CRC is
        // stamped at the next seal. Callers then repoint the parent to the returned id.
        if (IsPrivate(pageId))
        {
            return pageId;
        }

        var copy = LorrovexBtreePageCodec.ClonePage(GetPageUnlocked(pageId));
        var newId = Alloc(copy);
        LorrovexBtreePageCodec.StampPrevPageId(GetPageUnlocked(newId), pageId, false);
        MarkPageDirty(newId);
        return newId;
    }

    private void MarkPageDirty(int pageId)
    {
        _crcDirty.Add(pageId);
    }

    private void SealDirtyPagesUnlocked()
    {
        // Stamps each dirty page's CRC once, however many in-place edits it received. This runs
        // before an image or an append reads pages out.
        if (_crcDirty.Count == 0)
        {
            return;
        }

        foreach (var pid in _crcDirty)
        {
            LorrovexBtreePageCodec.StampCrc(GetPageUnlocked(pid));
        }

        _crcDirty.Clear();
    }

    private int InsertCow(int pageId, byte[] key, byte[] value, out Split? split, out bool inserted)
    {
        // Copies the page first if it is shared, then works on the writable id. In a leaf it
        // replaces an existing key's value, or inserts a slot in place, or splits. In an internal
        // page it recurses into the routing child, repoints it if the child was copied, and
        // absorbs a child split as a new separator, splitting this page too when it is full. The
        // split output reports a new right sibling for the caller to link.
        var writable = PrepareWritable(pageId);
        var page = GetPageUnlocked(writable);
        if (LorrovexBtreePageCodec.IsLeaf(page))
        {
            if (TryReplaceLeaf(writable, key, value, out split))
            {
                // Replacing a value adds no key, so the live count is unchanged.
                inserted = false;
                return writable;
            }

            // With sealCrc false the CRC is deferred to the next seal through the dirty set.
            if (LorrovexBtreePageCodec.TryInsertLeafSlot(page, key, value, sealCrc: false))
            {
                MarkPageDirty(writable);
                split = null;
                inserted = true;
                return writable;
            }

            // No room for another slot, so the leaf splits and the new pair goes into one of the
            // halves.
            split = SplitLeafIncluding(writable, key, value);
            inserted = true;
            return writable;
        }

        var child = LorrovexBtreePageCodec.FindChild(page, key);
        var newChild = InsertCow(child, key, value, out var childSplit, out inserted);
        if (newChild != child)
        {
            // The copied child's id replaces the old one in this writable page.
            ReplaceChild(writable, child, newChild);
        }

        if (childSplit is null)
        {
            split = null;
            return writable;
        }

        // A separator is added only below the 256 limit and only when it fits. Otherwise this page
        // splits and passes a separator upward.
        if (LorrovexBtreePageCodec.InternalCount(GetPageUnlocked(writable)) < MaxKeysPerPage
            && TryAddInternalSeparator(writable, childSplit.Value.Separator, childSplit.Value.RightId))
        {
            split = null;
            return writable;
        }

        split = SplitInternalIncluding(writable, childSplit.Value);
        return writable;
    }

    private bool RemoveCow(int pageId, byte[] key, out int newPageId)
    {
        // Walks down without copying until the key is found, so a miss leaves the tree untouched.
        // On a hit, the leaf and then each ancestor on the way back are made writable and
        // repointed. No page is merged or freed, so a leaf may end up empty.
        var page = GetPageUnlocked(pageId);
        if (LorrovexBtreePageCodec.IsLeaf(page))
        {
            if (!LorrovexBtreePageCodec.LeafContains(page, key))
            {
                newPageId = pageId;
                return false;
            }

            var writable = PrepareWritable(pageId);
            newPageId = writable;
            var leaf = GetPageUnlocked(writable);
            if (!LorrovexBtreePageCodec.TryRemoveLeafSlot(leaf, key, sealCrc: false))
            {
                return false;
            }

            MarkPageDirty(writable);
            return true;
        }

        var child = LorrovexBtreePageCodec.FindChild(page, key);
        if (!RemoveCow(child, key, out var newChild))
        {
            newPageId = pageId;
            return false;
        }

        // The parent is made writable only after the child reported a removal.
        var updated = PrepareWritable(pageId);
        if (newChild != child)
        {
            ReplaceChild(updated, child, newChild);
        }

        newPageId = updated;
        return true;
    }

    private bool TryReplaceLeaf(int pageId, byte[] key, byte[] value, out Split? split)
    {
        // First tries to overwrite the value in place. If that fails but the key is present, the
        // leaf is rebuilt from all its slots with the new value, which may need a split when the
        // value grew. It returns false only when the key is absent, which tells the caller to
        // insert.
        var page = GetPageUnlocked(pageId);
        if (LorrovexBtreePageCodec.TryReplaceLeafValue(page, key, value, sealCrc: false))
        {
            MarkPageDirty(pageId);
            split = null;
            return true;
        }

        if (!LorrovexBtreePageCodec.LeafContains(page, key))
        {
            split = null;
            return false;
        }

        var slots = LorrovexBtreePageCodec.ReadAllLeaf(page);
        var index = slots.FindIndex(s => LorrovexBtreePageCodec.Compare(s.Key, key) == 0);
        if (index < 0)
        {
            split = null;
            return false;
        }

        // The passed key replaces the stored one, and the two compare equal.
        slots[index] = (key, value);
        if (!SlotsFit(slots))
        {
            split = WriteSplit(pageId, slots);
            return true;
        }

        // WriteLeaf builds a fresh page that keeps the previous-page id and the existing next-leaf
        // link.
        WriteLeaf(pageId, slots, LorrovexBtreePageCodec.NextLeaf(page));
        split = null;
        return true;
    }

    private Split SplitLeafIncluding(int pageId, byte[] key, byte[] value)
    {
        var slots = LorrovexBtreePageCodec.ReadAllLeaf(GetPageUnlocked(pageId));
        // The new pair goes before the first slot whose key is not smaller, or at the end when
        // every key is smaller. The list is then cut in two.
        var insert = slots.FindIndex(s => LorrovexBtreePageCodec.Compare(s.Key, key) >= 0);
        if (insert < 0)
        {
            slots.Add((key, value));
        }
        else
        {
            slots.Insert(insert, (key, value));
        }

        var cut = SplitCut(slots);
        var left = slots.GetRange(0, cut);
        var right = slots.GetRange(cut, slots.Count - cut);
        // The right half takes over the old next link and the left half links to the right, so the
        // leaf chain stays in key order.
        var oldNext = LorrovexBtreePageCodec.NextLeaf(GetPageUnlocked(pageId));
        var rightId = Alloc(LorrovexBtreePageCodec.CreateLeaf(next: oldNext));
        WriteLeaf(pageId, left, rightId);
        WriteLeaf(rightId, right, oldNext);
        // The right half's first key is passed up as the separator for the new page.
        return new Split(rightId, right[0].Key);
    }

    private Split WriteSplit(int pageId, List<(byte[] Key, byte[] Value)> slots)
    {
        // Same cut and relinking as SplitLeafIncluding, applied to a slot list that already holds
        // the change.
        var cut = SplitCut(slots);
        var left = slots.GetRange(0, cut);
        var right = slots.GetRange(cut, slots.Count - cut);
        var oldNext = LorrovexBtreePageCodec.NextLeaf(GetPageUnlocked(pageId));
        var rightId = Alloc(LorrovexBtreePageCodec.CreateLeaf(next: oldNext));
        WriteLeaf(pageId, left, rightId);
        WriteLeaf(rightId, right, oldNext);
        return new Split(rightId, right[0].Key);
    }

    private static int SplitCut(List<(byte[] Key, byte[] Value)> slots)
    {
        // Looks for a cut where both halves fit in one page, first from the middle down to 1, then
        // from the middle up. For 10 slots it tries 5, 4, 3, 2, 1 and then 5 to 9, so with two or
        // more slots each half holds at least one. When no cut works, some entry cannot share a
        // page and this throws.
        for (var cut = Math.Max(1, slots.Count / 2); cut >= 1; cut--)
        {
            if (SlotsFit(slots, 0, cut) && SlotsFit(slots, cut, slots.Count))
            {
                return cut;
            }
        }

        for (var cut = slots.Count / 2; cut < slots.Count; cut++)
        {
            if (SlotsFit(slots, 0, cut) && SlotsFit(slots, cut, slots.Count))
            {
                return cut;
            }
        }

        throw new LorrovexPersistenceException(LorrovexPersistenceErrorCode.InternalInvariant, "B+tree leaf entry does not fit in a page.");
    }

    private static bool SlotsFit(List<(byte[] Key, byte[] Value)> slots) =>
        SlotsFit(slots, 0, slots.Count);

    private static bool SlotsFit(List<(byte[] Key, byte[] Value)> slots, int start, int end)
    {
        // Uses the same cost model as bulk packing: the header, plus 8 bytes and the key and value
        // lengths per slot. It returns false as soon as the running sum passes 4096.
        var bytes = LorrovexBtreePageCodec.HeaderSize;
        for (var i = start; i < end; i++)
        {
            bytes += 8 + slots[i].Key.Length + slots[i].Value.Length;
            if (bytes > PageSize)
            {
                return false;
            }
        }

        return true;
    }

    private void WriteLeaf(int pageId, List<(byte[] Key, byte[] Value)> slots, int next)
    {
        // Rebuilds the page from a slot list, keeping the previous-page id of the page it
        // replaces.
        var prev = ReadPrevPageId(GetPageUnlocked(pageId));
        WritePage(pageId, LorrovexBtreePageCodec.BuildLeaf(prev, next, slots));
    }

    private void AddInternalSeparator(int pageId, byte[] separator, int rightChild)
    {
        // Used for a fresh root, where the single separator is expected to fit. A failure throws.
        if (!TryAddInternalSeparator(pageId, separator, rightChild))
        {
            throw new LorrovexPersistenceException(LorrovexPersistenceErrorCode.InternalInvariant, "B+tree internal separator does not fit in a page.");
        }
    }

    private bool TryAddInternalSeparator(int pageId, byte[] separator, int rightChild)
    {
        // Rebuilds the separator list with the new entry in key order, and writes it back only if
        // the encoding fits. On false the page is left unchanged and the caller splits it.
        var page = GetPageUnlocked(pageId);
        var firstChild = LorrovexBtreePageCodec.FirstChild(page);
        var keys = LorrovexBtreePageCodec.ReadInternalKeys(page);
        InsertSeparator(keys, separator, rightChild);
        if (InternalEncodedLength(keys) > LorrovexPagedBPlusTree.PageSize)
        {
            return false;
        }

        WriteInternal(pageId, firstChild, keys);
        return true;
    }

    private static void InsertSeparator(List<(byte[] Key, int Child)> keys, byte[] separator, int rightChild)
    {
        // Inserts before the first separator that is not smaller, so an equal key goes ahead of
        // the existing one.
        var index = keys.FindIndex(s => LorrovexBtreePageCodec.Compare(s.Key, separator) >= 0);
        if (index < 0)
        {
            keys.Add((separator, rightChild));
        }
        else
        {
            keys.Insert(index, (separator, rightChild));
        }
    }

    private static int InternalEncodedLength(List<(byte[] Key, int Child)> keys)
    {
        // Internal page size is 20 fixed bytes plus 8 bytes and the key length per separator.
        // Three 10-byte separators take 20 + 3 * 18 = 74 bytes.
        var length = 20;
        foreach (var pair in keys)
        {
            length += 8 + pair.Key.Length;
        }

        return length;
    }

    private Split SplitInternalIncluding(int pageId, Split incoming)
    {
        // After the incoming separator is inserted, the middle separator moves up instead of
        // staying in either page. With 257 separators the middle is 128. The left page keeps
        // separators 0 to 127, separator 128 goes to the parent with its child becoming the right
        // page's first child, and the right page gets separators 129 to 256.
        var page = GetPageUnlocked(pageId);
        var firstChild = LorrovexBtreePageCodec.FirstChild(page);
        var keys = LorrovexBtreePageCodec.ReadInternalKeys(page);
        InsertSeparator(keys, incoming.Separator, incoming.RightId);
        var middle = keys.Count / 2;
        var separator = keys[middle].Key;
        var rightFirst = keys[middle].Child;
        var left = keys.GetRange(0, middle);
        var right = keys.GetRange(middle + 1, keys.Count - middle - 1);
        // The left half is written under the existing id, which InsertCow has already made
        // writable.
        WriteInternal(pageId, firstChild, left);
        var rightId = Alloc(LorrovexBtreePageCodec.CreateInternal());
        WriteInternal(rightId, rightFirst, right);
        return new Split(rightId, separator);
    }

    private void WriteInternal(int pageId, int firstChild, List<(byte[] Key, int Child)> keys)
    {
        // Like WriteLeaf, this keeps the previous-page id of the page being rebuilt.
        var prev = ReadPrevPageId(GetPageUnlocked(pageId));
        WritePage(pageId, LorrovexBtreePageCodec.BuildInternal(prev, firstChild, keys));
    }

    private void SetFirstChild(int pageId, int child)
    {
        // Used on a fresh root. It stamps the CRC at once.
        var page = GetPageUnlocked(pageId);
        LorrovexBtreePageCodec.WriteFirstChild(page, child);
        LorrovexBtreePageCodec.StampCrc(page);
        WritePage(pageId, page);
    }

    private void ReplaceChild(int pageId, int oldChild, int newChild)
    {
        // Patches child pointers in place instead of rebuilding the page. After the codec header
        // come the 4-byte first child, then for each separator a 4-byte length, the key bytes and
        // a 4-byte child id. Every pointer equal to the old id is rewritten, and the CRC is
        // deferred through the dirty set.
        if (oldChild == newChild)
        {
            return;
        }

        var page = GetPageUnlocked(pageId);
        if (LorrovexBtreePageCodec.FirstChild(page) == oldChild)
        {
            LorrovexBtreePageCodec.WriteFirstChild(page, newChild);
        }

        var count = LorrovexBtreePageCodec.InternalCount(page);
        var offset = LorrovexBtreePageCodec.HeaderSize + sizeof(int);
        for (var i = 0; i < count; i++)
        {
            var keyLength = BinaryPrimitives.ReadInt32LittleEndian(page.AsSpan(offset));
            offset += sizeof(int) + keyLength;
            if (BinaryPrimitives.ReadInt32LittleEndian(page.AsSpan(offset)) == oldChild)
            {
                BinaryPrimitives.WriteInt32LittleEndian(page.AsSpan(offset), newChild);
            }

            offset += sizeof(int);
        }

        MarkPageDirty(pageId);
    }

    internal byte[] Persist()
    {
        using var _ = _gate.EnterScope();
        // Writes a full image that keeps unreachable pages, so page ids in the image match the
        // live ids.
        return WriteImageUnlocked(compactLive: false);
    }

    internal byte[] PersistCompacted()
    {
        using var _ = _gate.EnterScope();
        // Compacts only when some page is unreachable from the root. Otherwise the image is the
        // same as Persist's.
        var compact = !AllPagesReachableUnlocked();
        return WriteImageUnlocked(compactLive: compact);
    }

    /// <summary>Freezes every live pin onto cloned copies of the pages it reaches, keeping their
    /// page ids, so pinned reads stay valid while the live tree changes.</summary>
    internal void DetachLivePins()
    {
        // Unlike FreezePinnedRootsUnlocked, this clones the pages, so later in-place writes to
        // live pages do not show through the frozen views. All live pins share one page
        // generation.
        using var _ = _gate.EnterScope();
        var live = new List<LorrovexBtreeRootPin>();
        foreach (var pin in _rootPins)
        {
            if (pin.Frozen is null)
            {
                live.Add(pin);
            }
        }

        if (live.Count == 0)
        {
            return;
        }

        var seen = new HashSet<int>();
        var order = new List<int>();
        foreach (var pin in live)
        {
            // The seen set is shared across pins, so pages reached from several pins are collected
            // once.
            CollectReachable(pin.RootPageId, seen, order);
        }

        var pages = new Dictionary<int, byte[]>(order.Count);
        foreach (var pageId in order)
        {
            pages[pageId] = LorrovexBtreePageCodec.ClonePage(GetPageUnlocked(pageId));
        }

        var generation = new LorrovexBtreePageGeneration(pages);
        foreach (var pin in live)
        {
            pin.Frozen = new LorrovexFrozenBtreeView(pin.RootPageId, generation);
        }
    }

    private bool AllPagesReachableUnlocked()
    {
        var seen = new HashSet<int>();
        var order = new List<int>();
        CollectReachable(_root, seen, order);
        return order.Count == _pageCount;
    }

    /// <summary>Appends CoW pages after the current file length and rewrites the V2 header in place.
    /// Intended for index-only generations (no artifact records in the same fsync). Requires matching
    /// file binding and complete earlier pages on disk.</summary>
    internal bool TryPersistAppend(
        IRandomAccessWritePort write,
        IRandomAccessFilePort read,
        string path)
    {
        ArgumentNullException.ThrowIfNull(write);
        ArgumentNullException.ThrowIfNull(read);
        ArgumentException.ThrowIfNullOrEmpty(path);

        // Returns false without writing when the file's pages cannot be taken as a prefix of this
        // tree.
        if (!TryPrepareAppend(read, path, out var plan))
        {
            return false;
        }

        // In one write session, the new pages are written at their offset past the existing ones,
        // then the header at offset 0, then the data is flushed durably. Only after that does the
        // tree record the append.
        using var session = write.OpenWrite(path);
        if (plan.Packed is not null)
        {
            session.Write(plan.PackedOffset, plan.Packed);
        }

        session.Write(0, plan.Header);
        session.FlushDataDurable();
        // CommitAppend runs only after a successful flush. An exception before it leaves the
        // persisted state unchanged, except for the immutable bound raised while preparing.
        CommitAppend(read, path, plan);
        return true;
    }

    internal async ValueTask<bool> TryPersistAppendAsync(
        IRandomAccessWritePort write,
        IRandomAccessFilePort read,
        string path,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(write);
        ArgumentNullException.ThrowIfNull(read);
        ArgumentException.ThrowIfNullOrEmpty(path);

        if (!TryPrepareAppend(read, path, out var plan))
        {
            return false;
        }

        // Same order as the synchronous path. The session is disposed before CommitAppend runs.
        var session = write.OpenWriteAsync(path);
        await using (session.ConfigureAwait(false))
        {
            if (plan.Packed is not null)
            {
                await session
                    .WriteAsync(plan.PackedOffset, plan.Packed, cancellationToken)
                    .ConfigureAwait(false);
            }

            await session.WriteAsync(0, plan.Header, cancellationToken).ConfigureAwait(false);
            await session.FlushDataDurableAsync(cancellationToken).ConfigureAwait(false);
        }

        CommitAppend(read, path, plan);
        return true;
    }

    private bool TryPrepareAppend(IRandomAccessFilePort read, string path, out AppendPlan plan)
    {
        // Under the lock, this seals CRCs, finds how many leading pages the file already holds,
        // copies the rest into one buffer and builds the header. When the tree is bound to this
        // same path, the file holds the bound page count. Otherwise an existing header of version
        // 1 or 2 supplies the count, and any other or missing file counts as 0 pages.
        plan = default;
        using var _ = _gate.EnterScope();
        SealDirtyPagesUnlocked();

        int priorPageCount;
        var boundHere = _files is not null
            && string.Equals(_filePath, path, StringComparison.Ordinal);
        if (boundHere)
        {
            // A tree with fewer pages than its bound file cannot be written as an append to it.
            if (_pageCount < _filePageCount)
            {
                return false;
            }

            priorPageCount = _filePageCount;
        }
        else
        {
            priorPageCount = 0;
            if (read.FileExists(path)
                && TryLoadHeader(
                    read,
                    path,
                    out int _,
                    out var priorPages,
                    out ulong _,
                    out int _,
                    out int _,
                    out var priorVersion)
                && priorVersion >= 1
                && priorVersion <= 2)
            {
                // Pages on disk are a prefix of this tree only up to _immutableBelow; after a bulk
                // load they hold another tree, so nothing is appended.
                if (priorPages > _pageCount || priorPages > _immutableBelow)
                {
                    return false;
                }

                priorPageCount = priorPages;
            }
        }

        // The root of the last image becomes the new header's previous root.
        var previousRoot = _persistedRoot;
        var appendFrom = priorPageCount;
        // Example: a tree loaded from 10 pages and grown to 13 packs pages 10 to 12 and writes
        // them from byte 64 + 10 * 4096 = 41024.
        var appendCount = _pageCount - appendFrom;
        byte[]? packed = null;
        if (appendCount > 0)
        {
            packed = new byte[appendCount * PageSize];
            for (var i = 0; i < appendCount; i++)
            {
                var page = GetPageUnlocked(appendFrom + i);
                if (page.Length != PageSize)
                {
                    throw new LorrovexPersistenceException(
                        LorrovexPersistenceErrorCode.InternalInvariant,
                        "B+tree page size mismatch.");
                }

                page.AsSpan().CopyTo(packed.AsSpan(i * PageSize));
            }
        }

        // Pages copied into the plan are treated as persisted from here on, so writers before the
        // commit copy them rather than change them in place.
        _immutableBelow = _pageCount;
        plan = new AppendPlan
        {
            Packed = packed,
            PackedOffset = HeaderSize + (long)appendFrom * PageSize,
            Header = BuildHeaderUnlocked(previousRoot),
            PrevRoot = previousRoot,
            BoundHere = boundHere,
            PageCount = _pageCount,
            Root = _root
        };
        return true;
    }

    private void CommitAppend(IRandomAccessFilePort read, string path, in AppendPlan plan)
    {
        // Records the plan's root and page count as persisted. Pages that writers add between
        // prepare and commit lie above the recorded bound and stay in memory.
        using var _ = _gate.EnterScope();
        _headerPrevRoot = plan.PrevRoot;
        _persistedRoot = plan.Root;
        _immutableBelow = plan.PageCount;
        if (plan.BoundHere)
        {
            // The bound file now holds the plan's pages, so they can be read back after eviction.
            _filePageCount = plan.PageCount;
        }
        else if (_pageCount == plan.PageCount)
        {
            // After the first append to an unbound path, the tree binds to that file and drops its
            // in-memory pages, which are read back lazily. It stays unbound while pages added after
            // the plan exist only in memory.
            BindFileUnlocked(read, path, _maxResidentPages);
        }
    }

    private void CompactLivePagesUnlocked()
    {
        // Renumbers reachable pages densely in post-order, children before parents, so the root
        // gets the last id. Pointers inside each copy are remapped through the table and their
        // CRCs restamped. Pins are frozen first because ids are reused. The result exists only in
        // memory, is unbound and has no previous root.
        FreezePinnedRootsUnlocked();
        var seen = new HashSet<int>();
        var order = new List<int>();
        CollectReachable(_root, seen, order);
        var remap = new Dictionary<int, int>();
        var newPages = new List<byte[]>();
        foreach (var oldId in order)
        {
            remap[oldId] = newPages.Count;
            newPages.Add((byte[])GetPageUnlocked(oldId).Clone());
        }

        for (var i = 0; i < newPages.Count; i++)
        {
            LorrovexBtreePageCodec.RemapPagePointers(newPages[i], remap);
            LorrovexBtreePageCodec.StampCrc(newPages[i]);
        }

        _heap.Clear();
        _cache.Clear();
        _lru.Clear();
        _lruNodes.Clear();
        foreach (var page in newPages)
        {
            _heap.Add(page);
        }

        _pageCount = newPages.Count;
        _root = remap[_root];
        _headerPrevRoot = -1;
        _persistedRoot = -1;
        _files = null;
        _filePath = null;
        _fileBaseOffset = 0;
        _filePageCount = 0;
    }

    private byte[] WriteImageUnlocked(bool compactLive)
    {
        // Image layout is the 64-byte header, then every page from id 0 in order, so the image is
        // 64 + pages * 4096 bytes long. After the write, the current root becomes the persisted
        // root and every page becomes immutable.
        SealDirtyPagesUnlocked();
        if (compactLive)
        {
            CompactLivePagesUnlocked();
            _crcDirty.Clear();
        }

        // A compacted image has renumbered pages, so no earlier root is valid in it and its
        // previous root is -1.
        var header = BuildHeaderUnlocked(compactLive ? -1 : _persistedRoot);
        var image = new byte[HeaderSize + _pageCount * PageSize];
        header.CopyTo(image, 0);
        var offset = HeaderSize;
        for (var i = 0; i < _pageCount; i++)
        {
            var page = GetPageUnlocked(i);
            if (page.Length != PageSize)
            {
                throw new LorrovexPersistenceException(LorrovexPersistenceErrorCode.InternalInvariant, "B+tree page size mismatch.");
            }

            page.CopyTo(image, offset);
            offset += PageSize;
        }

        _headerPrevRoot = compactLive ? -1 : _persistedRoot;
        _persistedRoot = _root;
        _immutableBelow = _pageCount;
        return image;
    }

    private byte[] BuildHeaderUnlocked(int prevRoot) =>
        LorrovexBtreeImageHeader.Build(_root, _pageCount, _generation, _sequence, prevRoot);

    private void FreezePinnedRootsUnlocked()
    {
        // For every unfrozen pin, captures the page arrays it reaches in one shared page
        // generation. The arrays are taken by reference, and both callers then clear or replace
        // the heap, so the captured arrays are no longer the live ones.
        var live = new List<LorrovexBtreeRootPin>();
        foreach (var pin in _rootPins)
        {
            if (pin.Frozen is null)
            {
                live.Add(pin);
            }
        }

        if (live.Count == 0)
        {
            return;
        }

        var reachable = new HashSet<int>();
        var ordered = new List<int>();
        foreach (var pin in live)
        {
            CollectReachable(pin.RootPageId, reachable, ordered);
        }

        var pages = new Dictionary<int, byte[]>(ordered.Count);
        foreach (var pid in ordered)
        {
            pages[pid] = GetPageUnlocked(pid);
        }

        var generation = new LorrovexBtreePageGeneration(pages);
        foreach (var pin in live)
        {
            pin.Frozen = new LorrovexFrozenBtreeView(pin.RootPageId, generation);
        }
    }

    private bool TryGetAtFrozen(
        LorrovexFrozenBtreeView view,
        int pageId,
        byte[] key,
        out byte[] value)
    {
        // Same descent as TryGetAt, but pages come only from the frozen view, never from the heap
        // or the file.
        var page = view.GetPage(pageId);
        if (LorrovexBtreePageCodec.IsLeaf(page))
        {
            return LorrovexBtreePageCodec.TryGetLeaf(page, key, out value);
        }

        return TryGetAtFrozen(
            view,
            LorrovexBtreePageCodec.FindChild(page, key),
            key,
            out value);
    }

    private void CollectReachable(int pageId, HashSet<int> seen, List<int> order)
    {
        // Depth-first post-order: children left to right, then the page itself. Negative ids and
        // pages already seen are skipped, so a shared subtree is listed once.
        if (pageId < 0 || !seen.Add(pageId))
        {
            return;
        }

        var page = GetPageUnlocked(pageId);
        if (!LorrovexBtreePageCodec.IsLeaf(page))
        {
            CollectReachable(LorrovexBtreePageCodec.FirstChild(page), seen, order);
            foreach (var (_, child) in LorrovexBtreePageCodec.ReadInternalKeys(page))
            {
                CollectReachable(child, seen, order);
            }
        }

        order.Add(pageId);
    }

    /// <summary>Keys in [min, max) read from a stable root via this tree's page heap.</summary>
    internal List<string> RangeKeysAtPin(
        LorrovexBtreeRootPin pin,
        string? minInclusive,
        string? maxExclusive,
        int limit = int.MaxValue)
    {
        ArgumentNullException.ThrowIfNull(pin);
        using var _ = _gate.EnterScope();
        // A frozen pin reads from its own page set. Otherwise the walk reads live pages from the
        // pin's root.
        if (pin.Frozen is { } view)
        {
            return RangeKeysAtFrozenUnlocked(view, minInclusive, maxExclusive, limit);
        }

        return RangeKeysAt(pin.RootPageId, minInclusive, maxExclusive, limit);
    }


    /// <summary>Keys in [min, max) read from the current live root.</summary>
    internal List<string> RangeKeys(
        string? minInclusive,
        string? maxExclusive,
        int limit = int.MaxValue)
    {
        using var _ = _gate.EnterScope();
        return RangeKeysAt(_root, minInclusive, maxExclusive, limit);
    }

    /// <summary>Skip/limit window over [min, max) in descending key order (artifact-key DESC paging).</summary>
    internal List<string> RangeKeysDescending(
        string? minInclusive,
        string? maxExclusive,
        int skip,
        int limit)
    {
        using var _ = _gate.EnterScope();
        // A non-positive limit returns an empty list before any page is read, and a negative skip
        // counts as zero.
        if (limit <= 0)
        {
            return [];
        }

        var keys = new List<string>();
        var min = minInclusive is null ? null : Utf8.GetBytes(minInclusive);
        var max = maxExclusive is null ? null : Utf8.GetBytes(maxExclusive);
        var skipped = 0;
        // Example: for keys a to f with skip 2 and limit 3, f and e are skipped and d, c, b are
        // returned.
        WalkRangeDescending(_root, min, max, keys, skip < 0 ? 0 : skip, limit, ref skipped);
        return keys;
    }

    /// <summary>Keys and merged values in [min, max) for packed datom-index recovery.</summary>
    internal List<(string Key, byte[] Value)> RangePairs(
        string? minInclusive,
        string? maxExclusive,
        int limit = int.MaxValue)
    {
        using var _ = _gate.EnterScope();
        var pairs = new List<(string Key, byte[] Value)>();
        var min = minInclusive is null ? null : Utf8.GetBytes(minInclusive);
        var max = maxExclusive is null ? null : Utf8.GetBytes(maxExclusive);
        // Same pruning and leaf scan as WalkRange, returning each stored value with its key.
        WalkRangePairs(_root, min, max, pairs, limit);
        return pairs;
    }

    internal List<string> RangeKeysAtRoot(
        int rootPageId,
        string? minInclusive,
        string? maxExclusive,
        int limit = int.MaxValue)
    {
        using var _ = _gate.EnterScope();
        return RangeKeysAt(rootPageId, minInclusive, maxExclusive, limit);
    }

    internal IEnumerable<string> EnumerateRange(string? minInclusive, string? maxExclusive)
    {
        int root;
        // Only the root id is read under the lock. The enumeration then follows that root and
        // takes the lock once per page as it goes.
        using (_gate.EnterScope())
        {
            root = _root;
        }

        return EnumerateRangeAtRoot(root, minInclusive, maxExclusive);
    }

    internal IEnumerable<string> EnumerateRangeAtRoot(
        int rootPageId,
        string? minInclusive,
        string? maxExclusive)
    {
        // As an iterator, this encodes no key and reads no page until the first MoveNext.
        var min = minInclusive is null ? null : Utf8.GetBytes(minInclusive);
        var max = maxExclusive is null ? null : Utf8.GetBytes(maxExclusive);
        foreach (var key in WalkRangeYield(rootPageId, min, max))
        {
            yield return key;
        }
    }

    internal int CountRange(string? minInclusive, string? maxExclusive)
    {
        using var _ = _gate.EnterScope();
        // Counts without decoding keys to strings, comparing the stored bytes in place.
        return CountRangeAt(_root, minInclusive, maxExclusive);
    }

    internal int CountRangeAtPin(LorrovexBtreeRootPin pin, string? minInclusive, string? maxExclusive)
    {
        ArgumentNullException.ThrowIfNull(pin);
        using var _ = _gate.EnterScope();
        if (pin.Frozen is { } view)
        {
            var count = 0;
            var min = minInclusive is null ? null : Utf8.GetBytes(minInclusive);
            var max = maxExclusive is null ? null : Utf8.GetBytes(maxExclusive);
            WalkRangeCountFrozen(view, view.RootPageId, min, max, ref count);
            return count;
        }

        return CountRangeAt(pin.RootPageId, minInclusive, maxExclusive);
    }

    internal List<string> RangeKeysDescendingAtPin(
        LorrovexBtreeRootPin pin,
        string? minInclusive,
        string? maxExclusive,
        int skip,
        int limit)
    {
        ArgumentNullException.ThrowIfNull(pin);
        using var _ = _gate.EnterScope();
        if (limit <= 0)
        {
            return [];
        }

        var min = minInclusive is null ? null : Utf8.GetBytes(minInclusive);
        var max = maxExclusive is null ? null : Utf8.GetBytes(maxExclusive);
        var keys = new List<string>();
        var skipped = 0;
        if (pin.Frozen is { } view)
        {
            WalkRangeDescendingFrozen(view, view.RootPageId, min, max, keys, skip < 0 ? 0 : skip, limit, ref skipped);
        }
        else
        {
            WalkRangeDescending(pin.RootPageId, min, max, keys, skip < 0 ? 0 : skip, limit, ref skipped);
        }

        return keys;
    }

    private List<string> RangeKeysAtFrozenUnlocked(
        LorrovexFrozenBtreeView view,
        string? minInclusive,
        string? maxExclusive,
        int limit)
    {
        var keys = new List<string>();
        var min = minInclusive is null ? null : Utf8.GetBytes(minInclusive);
        var max = maxExclusive is null ? null : Utf8.GetBytes(maxExclusive);
        WalkRangeFrozen(view, view.RootPageId, min, max, keys, limit);
        return keys;
    }

    private void WalkRangeFrozen(
        LorrovexFrozenBtreeView view,
        int pageId,
        byte[]? min,
        byte[]? max,
        List<string> keys,
        int limit)
    {
        // Same walk as WalkRange, over the frozen view's pages.
        if (keys.Count >= limit)
        {
            return;
        }

        var page = view.GetPage(pageId);
        if (LorrovexBtreePageCodec.IsLeaf(page))
        {
            var count = LorrovexBtreePageCodec.LeafCount(page);
            var offset = LorrovexBtreePageCodec.HeaderSize;
            for (var i = 0; i < count && keys.Count < limit; i++)
            {
                LorrovexBtreePageCodec.ReadSlot(page, ref offset, out var key, out _);
                if (min is not null && LorrovexBtreePageCodec.Compare(key, min) < 0)
                {
                    continue;
                }

                if (max is not null && LorrovexBtreePageCodec.Compare(key, max) >= 0)
                {
                    break;
                }

                keys.Add(Utf8.GetString(key));
            }

            return;
        }

        VisitOverlappingChildren(page, min, max, child =>
            WalkRangeFrozen(view, child, min, max, keys, limit));
    }

    private List<string> RangeKeysAt(
        int pageId,
        string? minInclusive,
        string? maxExclusive,
        int limit)
    {
        var keys = new List<string>();
        var min = minInclusive is null ? null : Utf8.GetBytes(minInclusive);
        var max = maxExclusive is null ? null : Utf8.GetBytes(maxExclusive);
        WalkRange(pageId, min, max, keys, limit);
        return keys;
    }

    private int CountRangeAt(int pageId, string? minInclusive, string? maxExclusive)
    {
        var count = 0;
        var min = minInclusive is null ? null : Utf8.GetBytes(minInclusive);
        var max = maxExclusive is null ? null : Utf8.GetBytes(maxExclusive);
        WalkRangeCount(pageId, min, max, ref count);
        return count;
    }

    private void WalkRange(
        int pageId,
        byte[]? min,
        byte[]? max,
        List<string> keys,
        int limit)
    {
        // Stops once limit keys are gathered. The limit is checked on entry and for each slot.
        if (keys.Count >= limit)
        {
            return;
        }

        var page = GetPageUnlocked(pageId);
        if (LorrovexBtreePageCodec.IsLeaf(page))
        {
            var count = LorrovexBtreePageCodec.LeafCount(page);
            var offset = LorrovexBtreePageCodec.HeaderSize;
            for (var i = 0; i < count && keys.Count < limit; i++)
            {
                LorrovexBtreePageCodec.ReadSlot(page, ref offset, out var key, out _);
                // Leaf slots are in key order: keys below min are skipped, and the first key at or
                // past max ends this leaf. Children are visited left to right, so the output is
                // ascending.
                if (min is not null && LorrovexBtreePageCodec.Compare(key, min) < 0)
                {
                    continue;
                }

                if (max is not null && LorrovexBtreePageCodec.Compare(key, max) >= 0)
                {
                    break;
                }

                keys.Add(Utf8.GetString(key));
            }

            return;
        }

        VisitOverlappingChildren(page, min, max, child => WalkRange(child, min, max, keys, limit));
    }

    private void VisitOverlappingChildren(byte[] page, byte[]? min, byte[]? max, Action<int> visit)
    {
        foreach (var child in OverlappingChildren(page, min, max))
        {
            visit(child);
        }
    }

    private List<int> OverlappingChildren(byte[] page, byte[]? min, byte[]? max)
    {
        // Child i covers keys from separator i-1 up to separator i, with no lower bound for the
        // first child and no upper bound for the last. A child whose lower bound is at or past max
        // ends the scan, and a child whose upper bound is at or below min is skipped. With
        // separators g and p, min h and max q, the first child is skipped and the other two are
        // kept.
        var base_ = LorrovexBtreePageCodec.FirstChild(page);
        var seps = LorrovexBtreePageCodec.ReadInternalKeys(page);
        var children = new List<int>();
        for (var i = 0; i <= seps.Count; i++)
        {
            var childLowerBound = i > 0 ? seps[i - 1].Key : null;
            var childUpperBound = i < seps.Count ? seps[i].Key : null;
            if (childLowerBound is not null && max is not null
                && LorrovexBtreePageCodec.Compare(childLowerBound, max) >= 0)
            {
                break;
            }

            if (childUpperBound is not null && min is not null
                && LorrovexBtreePageCodec.Compare(childUpperBound, min) <= 0)
            {
                continue;
            }

            children.Add(i == 0 ? base_ : seps[i - 1].Child);
        }

        return children;
    }

    private void WalkRangeDescending(
        int pageId,
        byte[]? min,
        byte[]? max,
        List<string> keys,
        int skip,
        int limit,
        ref int skipped)
    {
        if (keys.Count >= limit)
        {
            return;
        }

        var page = GetPageUnlocked(pageId);
        // A leaf is filtered in ascending order into a list and then emitted from its end. Skip is
        // used up across leaves through the shared skipped counter.
        if (LorrovexBtreePageCodec.IsLeaf(page))
        {
            var count = LorrovexBtreePageCodec.LeafCount(page);
            var offset = LorrovexBtreePageCodec.HeaderSize;
            var inRange = new List<byte[]>(count);
            for (var i = 0; i < count; i++)
            {
                LorrovexBtreePageCodec.ReadSlot(page, ref offset, out var key, out _);
                if (min is not null && LorrovexBtreePageCodec.Compare(key, min) < 0)
                {
                    continue;
                }

                if (max is not null && LorrovexBtreePageCodec.Compare(key, max) >= 0)
                {
                    break;
                }

                inRange.Add(key);
            }

            for (var i = inRange.Count - 1; i >= 0 && keys.Count < limit; i--)
            {
                if (skipped < skip)
                {
                    skipped++;
                    continue;
                }

                keys.Add(Utf8.GetString(inRange[i]));
            }

            return;
        }

        var base_ = LorrovexBtreePageCodec.FirstChild(page);
        var seps = LorrovexBtreePageCodec.ReadInternalKeys(page);
        // Children are visited right to left with the same bound tests as OverlappingChildren.
        // Because the order is reversed, a child past max is skipped and the loop continues
        // instead of stopping.
        for (var i = seps.Count; i >= 0; i--)
        {
            if (keys.Count >= limit)
            {
                return;
            }

            var lo = i > 0 ? seps[i - 1].Key : null;
            var hi = i < seps.Count ? seps[i].Key : null;
            if (lo is not null && max is not null && LorrovexBtreePageCodec.Compare(lo, max) >= 0)
            {
                continue;
            }

            if (hi is not null && min is not null && LorrovexBtreePageCodec.Compare(hi, min) <= 0)
            {
                continue;
            }

            var child = i == 0 ? base_ : seps[i - 1].Child;
            WalkRangeDescending(child, min, max, keys, skip, limit, ref skipped);
        }
    }

    private void WalkRangePairs(
        int pageId,
        byte[]? min,
        byte[]? max,
        List<(string Key, byte[] Value)> pairs,
        int limit)
    {
        if (pairs.Count >= limit)
        {
            return;
        }

        var page = GetPageUnlocked(pageId);
        if (LorrovexBtreePageCodec.IsLeaf(page))
        {
            var count = LorrovexBtreePageCodec.LeafCount(page);
            var offset = LorrovexBtreePageCodec.HeaderSize;
            for (var i = 0; i < count && pairs.Count < limit; i++)
            {
                LorrovexBtreePageCodec.ReadSlot(page, ref offset, out var key, out var value);
                if (min is not null && LorrovexBtreePageCodec.Compare(key, min) < 0)
                {
                    continue;
                }

                if (max is not null && LorrovexBtreePageCodec.Compare(key, max) >= 0)
                {
                    break;
                }

                pairs.Add((Utf8.GetString(key), value));
            }

            return;
        }

        VisitOverlappingChildren(page, min, max, child => WalkRangePairs(child, min, max, pairs, limit));
    }

    private void WalkRangeCount(int pageId, byte[]? min, byte[]? max, ref int count)
    {
        // There is no limit here, so every overlapping leaf is counted.
        var page = GetPageUnlocked(pageId);
        if (LorrovexBtreePageCodec.IsLeaf(page))
        {
            CountLeaf(page, min, max, ref count);

            return;
        }

        foreach (var child in OverlappingChildren(page, min, max))
        {
            WalkRangeCount(child, min, max, ref count);
        }
    }

    private IEnumerable<string> WalkRangeYield(int pageId, byte[]? min, byte[]? max)
    {
        byte[] page;
        // The lock covers only the page fetch. The rest of the page is scanned, and nested pages
        // fetched, between the caller's MoveNext calls without holding it.
        using (_gate.EnterScope())
        {
            page = GetPageUnlocked(pageId);
        }

        if (LorrovexBtreePageCodec.IsLeaf(page))
        {
            var count = LorrovexBtreePageCodec.LeafCount(page);
            var offset = LorrovexBtreePageCodec.HeaderSize;
            for (var i = 0; i < count; i++)
            {
                LorrovexBtreePageCodec.ReadSlot(page, ref offset, out var key, out _);
                if (min is not null && LorrovexBtreePageCodec.Compare(key, min) < 0)
                {
                    continue;
                }

                if (max is not null && LorrovexBtreePageCodec.Compare(key, max) >= 0)
                {
                    break;
                }

                yield return Utf8.GetString(key);
            }

            yield break;
        }

        var firstChild = LorrovexBtreePageCodec.FirstChild(page);
        var seps = LorrovexBtreePageCodec.ReadInternalKeys(page);
        for (var i = 0; i <= seps.Count; i++)
        {
            var childLowerBound = i > 0 ? seps[i - 1].Key : null;
            var childUpperBound = i < seps.Count ? seps[i].Key : null;
            if (childLowerBound is not null && max is not null
                && LorrovexBtreePageCodec.Compare(childLowerBound, max) >= 0)
            {
                break;
            }

            if (childUpperBound is not null && min is not null
                && LorrovexBtreePageCodec.Compare(childUpperBound, min) <= 0)
            {
                continue;
            }

            var child = i == 0 ? firstChild : seps[i - 1].Child;
            foreach (var key in WalkRangeYield(child, min, max))
            {
                yield return key;
            }
        }
    }

    private static void CountLeaf(byte[] page, byte[]? min, byte[]? max, ref int count)
    {
        var rows = LorrovexBtreePageCodec.LeafCount(page);
        var offset = LorrovexBtreePageCodec.HeaderSize;
        for (var i = 0; i < rows; i++)
        {
            // SkipSlot gives the key's position and length in the page, so comparisons read the
            // page bytes without allocating a key array.
            LorrovexBtreePageCodec.SkipSlot(page, ref offset, out var keyStart, out var keyLength);
            if (min is not null
                && LorrovexBtreePageCodec.CompareStoredKey(page, keyStart, keyLength, min) < 0)
            {
                continue;
            }

            if (max is not null
                && LorrovexBtreePageCodec.CompareStoredKey(page, keyStart, keyLength, max) >= 0)
            {
                break;
            }

            count++;
        }
    }

    private void WalkRangeCountFrozen(
        LorrovexFrozenBtreeView view,
        int pageId,
        byte[]? min,
        byte[]? max,
        ref int count)
    {
        var page = view.GetPage(pageId);
        if (LorrovexBtreePageCodec.IsLeaf(page))
        {
            CountLeaf(page, min, max, ref count);

            return;
        }

        foreach (var child in OverlappingChildren(page, min, max))
        {
            WalkRangeCountFrozen(view, child, min, max, ref count);
        }
    }

    private void WalkRangeDescendingFrozen(
        LorrovexFrozenBtreeView view,
        int pageId,
        byte[]? min,
        byte[]? max,
        List<string> keys,
        int skip,
        int limit,
        ref int skipped)
    {
        if (keys.Count >= limit)
        {
            return;
        }

        // Mirror of WalkRangeDescending over the frozen view's pages.
        var page = view.GetPage(pageId);
        if (LorrovexBtreePageCodec.IsLeaf(page))
        {
            var count = LorrovexBtreePageCodec.LeafCount(page);
            var offset = LorrovexBtreePageCodec.HeaderSize;
            var inRange = new List<byte[]>(count);
            for (var i = 0; i < count; i++)
            {
                LorrovexBtreePageCodec.ReadSlot(page, ref offset, out var key, out _);
                if (min is not null && LorrovexBtreePageCodec.Compare(key, min) < 0)
                {
                    continue;
                }

                if (max is not null && LorrovexBtreePageCodec.Compare(key, max) >= 0)
                {
                    break;
                }

                inRange.Add(key);
            }

            for (var i = inRange.Count - 1; i >= 0 && keys.Count < limit; i--)
            {
                if (skipped < skip)
                {
                    skipped++;
                    continue;
                }

                keys.Add(Utf8.GetString(inRange[i]));
            }

            return;
        }

        var base_ = LorrovexBtreePageCodec.FirstChild(page);
        var seps = LorrovexBtreePageCodec.ReadInternalKeys(page);
        for (var i = seps.Count; i >= 0; i--)
        {
            if (keys.Count >= limit)
            {
                return;
            }

            var lo = i > 0 ? seps[i - 1].Key : null;
            var hi = i < seps.Count ? seps[i].Key : null;
            if (lo is not null && max is not null && LorrovexBtreePageCodec.Compare(lo, max) >= 0)
            {
                continue;
            }

            if (hi is not null && min is not null && LorrovexBtreePageCodec.Compare(hi, min) <= 0)
            {
                continue;
            }

            var child = i == 0 ? base_ : seps[i - 1].Child;
            WalkRangeDescendingFrozen(view, child, min, max, keys, skip, limit, ref skipped);
        }
    }

    internal bool Upsert(string key, ReadOnlySpan<byte> value)
    {
        ArgumentException.ThrowIfNullOrEmpty(key);
        // The value span is copied to an array, so the caller's buffer may change afterwards.
        return UpsertUtf8(Utf8.GetBytes(key), value.ToArray());
    }

    internal bool UpsertUtf8(byte[] keyUtf8, byte[] value)
    {
        ArgumentNullException.ThrowIfNull(keyUtf8);
        if (keyUtf8.Length == 0)
        {
            throw new ArgumentException("Key must not be empty.", nameof(keyUtf8));
        }

        ArgumentNullException.ThrowIfNull(value);
        using var _ = _gate.EnterScope();
        // InsertCow returns the possibly copied root, and a root split adds one level through
        // NewRoot.
        var newRoot = InsertCow(_root, keyUtf8, value, out var split, out var inserted);
        _root = split is null ? newRoot : NewRoot(newRoot, split.Value.Separator, split.Value.RightId);
        if (inserted && _liveKeyCountKnown)
        {
            _liveKeyCount++;
        }

        _generation++;
        // True when a key was added, false when an existing value was replaced.
        return inserted;
    }

    /// <summary>
    /// Inserts a batch of rows, sorted by key internally. Rows arrive in ascending key order
    /// (the artifact index reduce) and every CoW copy of a leaf accepts appends while it stays
    /// private to the batch, so loading N frames costs O(N) page work instead of O(N · height)
    /// head copies. Values must be unique per key -- the artifact index is a set keyed by the
    /// artifact encoding.
    /// </summary>
    internal void UpsertMany(List<(string Key, byte[] Value)> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);
        if (rows.Count == 0)
        {
            return;
        }

        // Sorts by UTF-16 ordinal first, but UpsertManyUtf8 sorts again by UTF-8 bytes, which is
        // the order the tree uses. The caller's list is reordered in place.
        rows.Sort(static (a, b) => string.CompareOrdinal(a.Key, b.Key));
        var utf8 = new List<(byte[] Key, byte[] Value)>(rows.Count);
        foreach (var (key, value) in rows)
        {
            utf8.Add((Utf8.GetBytes(key), value));
        }

        UpsertManyUtf8(utf8, alreadySorted: false);
    }

    internal void UpsertManyUtf8(List<(byte[] Key, byte[] Value)> rows, bool alreadySorted = false)
    {
        ArgumentNullException.ThrowIfNull(rows);
        if (rows.Count == 0)
        {
            return;
        }

        if (!alreadySorted)
        {
            // Unsorted input is sorted in place by byte order.
            rows.Sort(static (a, b) => a.Key.AsSpan().SequenceCompareTo(b.Key));
        }

        using var _ = _gate.EnterScope();
        // Active leaf = private CoW head plus the exclusive upper bound of the keys it holds.
        var head = -1;
        byte[]? upper = null;
        // Running slot cursor: the head is private (no readers can observe it while this
        // batch appends), so each append continues from where the last one stopped instead
        // of re-walking the slot directory from the front every time.
        var headSlot = 0;
        var headOffset = LorrovexBtreePageCodec.HeaderSize;
        foreach (var (key, value) in rows)
        {
            // A head that is no longer private must not be changed in place, so it is dropped and
            // a full insert runs instead.
            if (head >= 0 && !IsPrivate(head))
            {
                head = -1;
                upper = null;
            }

            // The head's range ends at or below this key. Move along the leaf chain while the next
            // leaf is private, taking its upper bound and resetting the cursor.
            while (head >= 0 && upper is not null && LorrovexBtreePageCodec.Compare(upper, key) <= 0)
            {
                // Keys arrive in ascending order, so a head whose range is behind us is never
                // needed again by this batch.
                var nextLeaf = LorrovexBtreePageCodec.NextLeaf(GetPageUnlocked(head));
                if (nextLeaf < 0 || !IsPrivate(nextLeaf))
                {
                    head = -1;
                    upper = null;
                    break;
                }

                head = nextLeaf;
                upper = LeafUpperBound(head);
                headSlot = 0;
                headOffset = LorrovexBtreePageCodec.HeaderSize;
            }

            if (head >= 0)
            {
                var headPage = GetPageUnlocked(head);
                // An existing key has its value replaced, searching from the cursor onward.
                if (LorrovexBtreePageCodec.TryReplaceLeafValueForward(
                        headPage, key, value, ref headSlot, ref headOffset))
                {
                    MarkPageDirty(head);
                    _generation++;
                    continue;
                }

                // A new key is inserted in place only when it is below the head's upper bound and
                // the root routes it to the head, so it cannot belong to another leaf.
                if (upper is not null
                    && LorrovexBtreePageCodec.Compare(upper, key) > 0
                    && DescendLeaf(_root, key) == head
                    && LorrovexBtreePageCodec.TryInsertLeafSlot(headPage, key, value, sealCrc: false))
                {
                    MarkPageDirty(head);
                    if (_liveKeyCountKnown)
                    {
                        _liveKeyCount++;
                    }

                    _generation++;
                    // An in-place insert shifts the later slots, so the cursor restarts at the
                    // first slot.
                    headSlot = 0;
                    headOffset = LorrovexBtreePageCodec.HeaderSize;
                    continue;
                }
            }

            // Key lands outside the active head (left neighbor of a split right half, or a
            // leaf that went public): one full CoW insert, then re-anchor on the affected leaf.
            var newRoot = InsertCow(_root, key, value, out var split, out var inserted);
            _root = split is null ? newRoot : NewRoot(newRoot, split.Value.Separator, split.Value.RightId);
            if (inserted && _liveKeyCountKnown)
            {
                _liveKeyCount++;
            }

            _generation++;
            // Re-anchors on the leaf that now holds the key. It becomes the head only if it is
            // private, with a fresh upper bound and cursor.
            head = DescendLeaf(_root, key);
            if (IsPrivate(head))
            {
                upper = LeafUpperBound(head);
                headSlot = 0;
                headOffset = LorrovexBtreePageCodec.HeaderSize;
            }
            else
            {
                head = -1;
                upper = null;
            }
        }
    }

    private int DescendLeaf(int pageId, byte[] key)
    {
        // Same routing as TryGetAt, returning the leaf id instead of a value.
        var page = GetPageUnlocked(pageId);
        return LorrovexBtreePageCodec.IsLeaf(page)
            ? pageId
            : DescendLeaf(LorrovexBtreePageCodec.FindChild(page, key), key);
    }

    /// <summary>True when <paramref name="key"/> belongs in this leaf: not below the leaf's own
    /// first key and below <paramref name="upper"/> when one is given.</summary>
    private bool LeafCovers(int leafId, byte[]? upper, byte[] key)
    {
        // A negative id, an internal page or an empty leaf is never covered.
        if (leafId < 0)
        {
            return false;
        }

        var page = GetPageUnlocked(leafId);
        if (!LorrovexBtreePageCodec.IsLeaf(page) || LorrovexBtreePageCodec.LeafCount(page) == 0)
        {
            return false;
        }

        var offset = LorrovexBtreePageCodec.HeaderSize;
        LorrovexBtreePageCodec.SkipSlot(page, ref offset, out var first, out var firstLen);
        if (LorrovexBtreePageCodec.CompareStoredKey(page, first, firstLen, key) > 0)
        {
            return false;
        }

        return upper is null || LorrovexBtreePageCodec.Compare(upper, key) > 0;
    }

    /// <summary>First key of the next leaf, if any: the exclusive bound of <paramref name="leafId"/>.</summary>
    private byte[]? LeafUpperBound(int leafId)
    {
        // No next leaf, or an empty next leaf, gives no bound. Removals can leave an empty leaf in
        // the chain.
        var nextLeaf = LorrovexBtreePageCodec.NextLeaf(GetPageUnlocked(leafId));
        if (nextLeaf < 0)
        {
            return null;
        }

        var page = GetPageUnlocked(nextLeaf);
        if (LorrovexBtreePageCodec.LeafCount(page) == 0)
        {
            return null;
        }

        var offset = LorrovexBtreePageCodec.HeaderSize;
        LorrovexBtreePageCodec.ReadSlot(page, ref offset, out var key, out _);
        return key;
    }

    /// <summary>
    /// Holds everything TryPrepareAppend computes under the lock that CommitAppend needs
    /// afterwards, so the file writes can run without the lock.
    /// </summary>
    private readonly struct AppendPlan
    {
        /// <summary>
        /// Null when no page was added since the file's image, in which case only the header is
        /// rewritten.
        /// </summary>
        internal byte[]? Packed { get; init; }

        /// <summary>
        /// Byte offset of the first appended page: 64 + prior page count * 4096.
        /// </summary>
        internal long PackedOffset { get; init; }

        internal byte[] Header { get; init; }

        internal int PrevRoot { get; init; }

        /// <summary>
        /// True when the tree was already bound to the target path.
        /// </summary>
        internal bool BoundHere { get; init; }

        internal int PageCount { get; init; }

        internal int Root { get; init; }
    }

    /// <summary>
    /// Shared encoding for keys. The false argument means no byte order mark is emitted.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false);

    /// <summary>
    /// Result of a split: the id of the new right page and the key passed up to separate it from
    /// the left page.
    /// </summary>
    private readonly record struct Split(int RightId, byte[] Separator);
}
