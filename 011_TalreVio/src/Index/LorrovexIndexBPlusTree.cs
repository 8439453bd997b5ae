/*
 * Builds and queries a read-only B+tree that maps byte-string keys to directory entries. Its nodes
 * are 4096-byte checksummed pages in one contiguous image, where a page's id times 4096 is its
 * offset. Pages store no key bytes: leaf slots and internal separators hold offset/length pairs
 * into the shared payload buffer, and every comparison is bytewise over those slices. Build packs
 * sorted entries into leaves, then stacks internal levels until one root remains, while TryLoad
 * verifies an existing image instead. TrySeek descends from the root through a bounded page cache,
 * pinning and unpinning each page, and ForEachEntry scans leaf pages straight from the image.
 */
using System.Buffers.Binary;
using TalreVio.Buffers;
using TalreVio.Pages;
using Robotico.Result;
using Robotico.Result.Errors;

namespace TalreVio.Index;

internal sealed class LorrovexIndexBPlusTree : IDisposable
{
    /// <summary>
    /// 254 is the largest leaf that fits a page: 2 + 254*16 = 4066 payload bytes plus the 16 bytes
    /// ForEachEntry skips gives 4082 of 4096, and one more slot would need 4098.
    /// </summary>
    internal const int DefaultMaxEntriesPerLeaf = 254;

    private readonly ReadOnlyMemory<byte> _payload;
    private readonly ReadOnlyMemory<byte> _pageImage;
    private readonly uint _rootPageId;
    private readonly uint[] _leafPageIds;
    private readonly int _height;
    /// <summary>
    /// The one-argument TrySeek uses this cache, and it is disposed with the tree; the other
    /// TrySeek overload accepts any cache.
    /// </summary>
    private readonly LorrovexBoundedPageCache _cache;

    private LorrovexIndexBPlusTree(
        ReadOnlyMemory<byte> payload,
        ReadOnlyMemory<byte> pageImage,
        uint rootPageId,
        uint[] leafPageIds,
        int height)
    {
        _payload = payload;
        _pageImage = pageImage;
        _rootPageId = rootPageId;
        _leafPageIds = leafPageIds;
        _height = height;
        // The cache is built with the processor count clamped to the range 2..8.
        _cache = new LorrovexBoundedPageCache(Math.Clamp(Environment.ProcessorCount, 2, 8));
    }

    internal LorrovexBufferPoolStats GetCacheStats() => _cache.GetStats();

    internal bool TrySeek(ReadOnlySpan<byte> encodedKey, out LorrovexIndexDirectoryEntry entry)
    {
        return TrySeek(encodedKey, _cache, out entry);
    }

    public void Dispose() => _cache.Dispose();

    internal int Height => _height;
    /// <summary>
    /// Counts whole pages only, so an empty image gives 0.
    /// </summary>
    internal int PageCount => _pageImage.Length / 4096;
    internal int LeafCount => _leafPageIds.Length;
    internal uint RootPageId => _rootPageId;
    internal uint[] LeafPageIds => _leafPageIds;
    internal ReadOnlySpan<byte> PageImage => _pageImage.Span;

    /// <summary>
    /// A null leafPageIds throws, while a negative height or a page that fails checksum
    /// verification returns an error result instead of throwing.
    /// </summary>
    internal static Result<LorrovexIndexBPlusTree> TryLoad(
        ReadOnlyMemory<byte> payload,
        ReadOnlyMemory<byte> pageImage,
        uint rootPageId,
        uint[] leafPageIds,
        int height)
    {
        ArgumentNullException.ThrowIfNull(leafPageIds);

        if (height < 0)
        {
            return Result.Error<LorrovexIndexBPlusTree>(new SimpleError(
                "B+tree height is negative.",
                "MDB_INDEX_BTREE",
                ErrorSeverity.Critical));
        }

        Result pageVerify = LorrovexChecksummedPage.TryVerifyEncodedPagesParallel(pageImage.Span);
        if (pageVerify.IsError(out IError? verifyError))
        {
            return Result.Error<LorrovexIndexBPlusTree>(verifyError!);
        }

        return Result.Success<LorrovexIndexBPlusTree>(new LorrovexIndexBPlusTree(
            payload,
            pageImage,
            rootPageId,
            leafPageIds,
            height));
    }

    /// <summary>
    /// Requires sortedEntries ordered by bytewise key, because leaves are filled in input order and
    /// later searched by binary search. Example: 1000 entries at 254 per leaf give (1000+253)/254 =
    /// 4 leaves (ids 0-3, holding 254, 254, 254 and 238 slots), then one internal root with id 4,
    /// height 2 and a 5-page image.
    /// </summary>
    internal static LorrovexIndexBPlusTree Build(
        ReadOnlyMemory<byte> payload,
        ReadOnlySpan<LorrovexIndexDirectoryEntry> sortedEntries,
        int maxEntriesPerLeaf = DefaultMaxEntriesPerLeaf)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxEntriesPerLeaf);
        // Values above 254 are lowered so every leaf payload still fits one page; zero or negative
        // throws on the line above.
        maxEntriesPerLeaf = Math.Min(maxEntriesPerLeaf, DefaultMaxEntriesPerLeaf);

        // No entries gives an empty tree of height 0, which TrySeek reports as not found.
        if (sortedEntries.Length == 0)
        {
            return new LorrovexIndexBPlusTree(
                payload,
                ReadOnlyMemory<byte>.Empty,
                rootPageId: 0,
                leafPageIds: [],
                height: 0);
        }

        // Ceiling division, so the last leaf holds the remainder.
        int leafCount = (sortedEntries.Length + maxEntriesPerLeaf - 1) / maxEntriesPerLeaf;
        var pages = new List<byte[]>(leafCount * 2);
        uint[] leafPageIds = new uint[leafCount];
        // Each pending child is described by its first key (as payload offset and length) and its
        // page id, and parents use these keys as separators.
        var currentLevel = new (int KeyOffset, int KeyLength, uint PageId)[leafCount];

        int parallelism = Math.Min(Environment.ProcessorCount, leafCount);
        byte[][] leafPages = new byte[leafCount][];
        // Copied to an array because a span cannot be captured by the lambda below.
        LorrovexIndexDirectoryEntry[] ownedEntries = sortedEntries.ToArray();
        Parallel.For(0, leafCount, new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, parallelism) }, leafIndex =>
        {
            int start = leafIndex * maxEntriesPerLeaf;
            int count = Math.Min(maxEntriesPerLeaf, ownedEntries.Length - start);
            // Leaf i gets page id i, so the leaves occupy the first leafCount pages of the image,
            // in key order.
            leafPages[leafIndex] = EncodeLeaf(ownedEntries.AsSpan(start, count), (uint)leafIndex);
        });

        // Runs sequentially so that each page id stays equal to its position in pages.
        for (int leafIndex = 0; leafIndex < leafCount; leafIndex++)
        {
            pages.Add(leafPages[leafIndex]);
            leafPageIds[leafIndex] = (uint)leafIndex;

            int start = leafIndex * maxEntriesPerLeaf;
            LorrovexIndexDirectoryEntry firstEntry = ownedEntries[start];
            currentLevel[leafIndex] = (firstEntry.KeyOffset, firstEntry.KeyLength, (uint)leafIndex);
        }

        int height = 1;
        while (currentLevel.Length > 1)
        {
            // At least 2 so that each pass shrinks the level; with maxEntriesPerLeaf 1, a fan-out
            // of 1 would leave the count unchanged and the loop would never end.
            int fanOut = Math.Max(2, maxEntriesPerLeaf);
            int parentCount = (currentLevel.Length + fanOut - 1) / fanOut;
            var nextLevel = new (int KeyOffset, int KeyLength, uint PageId)[parentCount];
            for (int parentIndex = 0; parentIndex < parentCount; parentIndex++)
            {
                int start = parentIndex * fanOut;
                int count = Math.Min(fanOut, currentLevel.Length - start);
                // Internal pages take the next free id, so a page id again equals its index in
                // pages and its offset slot in the image.
                uint pageId = (uint)pages.Count;
                pages.Add(EncodeInternal(currentLevel.AsSpan(start, count), pageId));
                // A parent's key is the first key of its first child, which is the smallest key
                // beneath it.
                nextLevel[parentIndex] = (currentLevel[start].KeyOffset, currentLevel[start].KeyLength, pageId);
            }

            currentLevel = nextLevel;
            // Height counts every level including the leaves; a single leaf gives height 1, with
            // that leaf as the root.
            height++;
        }

        // Pages are laid out leaves first, then each internal level upward, so the root is the
        // last page.
        byte[] image = new byte[pages.Count * 4096];
        int encodeParallelism = Math.Min(Environment.ProcessorCount, pages.Count);
        Parallel.For(0, pages.Count, new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, encodeParallelism) }, pageIndex =>
        {
            pages[pageIndex].AsSpan(0, 4096)
                .CopyTo(image.AsSpan(pageIndex * 4096, 4096));
        });

        return new LorrovexIndexBPlusTree(
            payload,
            image,
            currentLevel[0].PageId,
            leafPageIds,
            height);
    }

    /// <summary>
    /// Walks exactly _height levels from the root and treats the last one as the leaf level; each
    /// page is pinned while it is read and unpinned before moving on or returning, failure paths
    /// included. Returns false for an empty tree, a page id outside the image, a pin failure or a
    /// node too short to parse.
    /// </summary>
    internal bool TrySeek(
        ReadOnlySpan<byte> encodedKey,
        LorrovexBoundedPageCache cache,
        out LorrovexIndexDirectoryEntry entry)
    {
        entry = default;
        if (_height == 0)
        {
            return false;
        }

        uint pageId = _rootPageId;
        for (int depth = 0; depth < _height; depth++)
        {
            if (!TryPinPayload(cache, pageId, out ReadOnlyMemory<byte> pagePayload))
            {
                return false;
            }

            ReadOnlySpan<byte> payloadSpan = pagePayload.Span;
            // The leaf search finishes before Unpin, so the slot is read while the page is still
            // pinned.
            if (depth == _height - 1)
            {
                bool found = TrySeekLeaf(payloadSpan, encodedKey, out entry);
                cache.Unpin(pageId);
                return found;
            }

            if (!TryDescendInternal(payloadSpan, encodedKey, out uint childPageId))
            {
                cache.Unpin(pageId);
                return false;
            }

            cache.Unpin(pageId);
            pageId = childPageId;
        }

        return false;
    }

    /// <summary>
    /// Visits leaves in _leafPageIds order and reads raw pages from the image rather than through
    /// the cache; for a tree from Build this is ascending key order. It reads the payload length at
    /// byte 8 and the body from byte 16, and skips any leaf whose body is shorter than its 2-byte
    /// count.
    /// </summary>
    internal void ForEachEntry(Action<LorrovexIndexDirectoryEntry> visitor)
    {
        ArgumentNullException.ThrowIfNull(visitor);

        foreach (uint leafPageId in _leafPageIds)
        {
            ReadOnlySpan<byte> pagePayload = _pageImage.Span.Slice((int)leafPageId * 4096, 4096);
            ushort payloadLength = BinaryPrimitives.ReadUInt16LittleEndian(pagePayload.Slice(8, sizeof(ushort)));
            ReadOnlySpan<byte> body = pagePayload.Slice(16, payloadLength);
            if (body.Length < 2)
            {
                continue;
            }

            int count = BinaryPrimitives.ReadUInt16LittleEndian(body);
            int cursor = 2;
            for (int slotIndex = 0; slotIndex < count; slotIndex++)
            {
                visitor(ReadLeafSlot(body, cursor));
                cursor += 16;
            }
        }
    }

    /// <summary>
    /// Maps the page id to its offset, pins that 4096-byte slice in the cache, then fetches the
    /// pinned payload. Example: id 3 gives offset 12288, which needs an image of at least 16384
    /// bytes. An id too large for int arithmetic throws OverflowException from the checked block
    /// rather than returning false.
    /// </summary>
    private bool TryPinPayload(
        LorrovexBoundedPageCache cache,
        uint pageId,
        out ReadOnlyMemory<byte> payload)
    {
        payload = ReadOnlyMemory<byte>.Empty;
        int pageOffset = checked((int)pageId * 4096);
        if (pageOffset < 0 || pageOffset + 4096 > _pageImage.Length)
        {
            return false;
        }

        Result pin = cache.TryPin(pageId, _pageImage.Span.Slice(pageOffset, 4096));
        if (pin.IsError(out _))
        {
            return false;
        }

        return cache.TryGetPinnedPayload(pageId, out payload).IsSuccess();
    }

    /// <summary>
    /// Binary search over the leaf's 16-byte slots after the 2-byte count, comparing each slot's
    /// key bytes in _payload with encodedKey; only an exact match counts. The returned entry has
    /// PageId 0, as ReadLeafSlot sets it.
    /// </summary>
    private bool TrySeekLeaf(
        ReadOnlySpan<byte> pagePayload,
        ReadOnlySpan<byte> encodedKey,
        out LorrovexIndexDirectoryEntry entry)
    {
        entry = default;
        if (pagePayload.Length < 2)
        {
            return false;
        }

        ushort count = BinaryPrimitives.ReadUInt16LittleEndian(pagePayload);
        int left = 0;
        int right = count - 1;
        while (left <= right)
        {
            int mid = left + ((right - left) >> 1);
            LorrovexIndexDirectoryEntry slot = ReadLeafSlot(pagePayload, 2 + mid * 16);
            int cmp = _payload.Span.Slice(slot.KeyOffset, slot.KeyLength).SequenceCompareTo(encodedKey);
            if (cmp == 0)
            {
                entry = slot;
                return true;
            }

            if (cmp < 0)
            {
                left = mid + 1;
            }
            else
            {
                right = mid - 1;
            }
        }

        return false;
    }

    /// <summary>
    /// Node payload is a 2-byte child count n, then n uint32 child ids, then n-1 eight-byte
    /// separators (offset, length), where separator j is the first key of child j+1. The search
    /// counts the separators that are &lt;= the key and takes that child. Example with separators
    /// "m" and "t": key "a" goes to child 0, "m" to child 1 and "z" to child 2.
    /// </summary>
    private bool TryDescendInternal(
        ReadOnlySpan<byte> pagePayload,
        ReadOnlySpan<byte> encodedKey,
        out uint childPageId)
    {
        childPageId = 0;
        if (pagePayload.Length < 2)
        {
            return false;
        }

        int count = BinaryPrimitives.ReadUInt16LittleEndian(pagePayload);
        if (count <= 0)
        {
            return false;
        }

        int keyCount = count - 1;
        int childBase = 2;
        int separatorBase = childBase + count * sizeof(uint);

        int left = 0;
        int right = keyCount;
        while (left < right)
        {
            int mid = left + ((right - left) >> 1);
            int separatorCursor = separatorBase + mid * 8;
            int offset = BinaryPrimitives.ReadInt32LittleEndian(pagePayload.Slice(separatorCursor));
            int length = BinaryPrimitives.ReadInt32LittleEndian(pagePayload.Slice(separatorCursor + 4));
            int cmp = _payload.Span.Slice(offset, length).SequenceCompareTo(encodedKey);
            // Equal keys go right, because the child whose first key equals encodedKey is the one
            // that holds it.
            if (cmp <= 0)
            {
                left = mid + 1;
            }
            else
            {
                right = mid;
            }
        }

        childPageId = BinaryPrimitives.ReadUInt32LittleEndian(pagePayload.Slice(childBase + left * sizeof(uint)));
        return true;
    }

    /// <summary>
    /// Slot layout is key offset, key length, IndicesByteOffset and Count, each an int32 in
    /// little-endian order.
    /// </summary>
    private static LorrovexIndexDirectoryEntry ReadLeafSlot(ReadOnlySpan<byte> pagePayload, int cursor)
    {
        return new LorrovexIndexDirectoryEntry(
            BinaryPrimitives.ReadInt32LittleEndian(pagePayload.Slice(cursor)),
            BinaryPrimitives.ReadInt32LittleEndian(pagePayload.Slice(cursor + 4)),
            BinaryPrimitives.ReadInt32LittleEndian(pagePayload.Slice(cursor + 8)),
            BinaryPrimitives.ReadInt32LittleEndian(pagePayload.Slice(cursor + 12)),
            pageId: 0);
    }

    private static byte[] EncodeLeaf(ReadOnlySpan<LorrovexIndexDirectoryEntry> entries, uint pageId)
    {
        // At most 2 + 254*16 bytes, because Build caps leaves at 254 entries.
        Span<byte> payload = stackalloc byte[2 + entries.Length * 16];
        BinaryPrimitives.WriteUInt16LittleEndian(payload, (ushort)entries.Length);
        int cursor = 2;
        for (int entryIndex = 0; entryIndex < entries.Length; entryIndex++)
        {
            LorrovexIndexDirectoryEntry entry = entries[entryIndex];
            BinaryPrimitives.WriteInt32LittleEndian(payload.Slice(cursor), entry.KeyOffset);
            BinaryPrimitives.WriteInt32LittleEndian(payload.Slice(cursor + 4), entry.KeyLength);
            BinaryPrimitives.WriteInt32LittleEndian(payload.Slice(cursor + 8), entry.IndicesByteOffset);
            BinaryPrimitives.WriteInt32LittleEndian(payload.Slice(cursor + 12), entry.Count);
            cursor += 16;
        }

        byte[] page = new byte[4096];
        LorrovexChecksummedPage.Encode(page, pageId, payload);
        return page;
    }

    private static byte[] EncodeInternal(
        ReadOnlySpan<(int KeyOffset, int KeyLength, uint PageId)> children,
        uint pageId)
    {
        // Sized for n child ids and n-1 separators; the first child needs no separator because the
        // search falls to it by default.
        Span<byte> payload = stackalloc byte[2 + children.Length * sizeof(uint) + (children.Length - 1) * 2 * sizeof(int)];
        BinaryPrimitives.WriteUInt16LittleEndian(payload, (ushort)children.Length);
        int cursor = 2;
        for (int childIndex = 0; childIndex < children.Length; childIndex++)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(payload.Slice(cursor), children[childIndex].PageId);
            cursor += sizeof(uint);
        }

        for (int separatorIndex = 1; separatorIndex < children.Length; separatorIndex++)
        {
            BinaryPrimitives.WriteInt32LittleEndian(payload.Slice(cursor), children[separatorIndex].KeyOffset);
            BinaryPrimitives.WriteInt32LittleEndian(payload.Slice(cursor + 4), children[separatorIndex].KeyLength);
            cursor += 8;
        }

        byte[] page = new byte[4096];
        LorrovexChecksummedPage.Encode(page, pageId, payload);
        return page;
    }
}
