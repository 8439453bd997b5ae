/*
 * Parses a length-prefixed, little-endian postings payload into per-type, per-signature key
 * directories that point back into that payload. It then either loads persisted B+ trees for them
 * or builds the trees in parallel. TrySeek and TrySeekFirst find a directory entry in a tree and
 * turn its posting indices into a bucket: a contiguous range when possible, otherwise a view over
 * the payload. They also warm a checksummed page for small posting lists in the bounded leaf
 * cache. The payload passed to TryParse is kept for the catalog's lifetime because entries,
 * buckets and warmed pages all read from it. Dispose releases the trees and the leaf cache.
 */
using System.Runtime.InteropServices;
using System.Buffers.Binary;
using System.Text;
using Robotico.Result;
using Robotico.Result.Errors;
using TalreVio.Binary;
using TalreVio.Buffers;
using TalreVio.Pages;

namespace TalreVio.Index;

/// <summary>
/// Paged secondary index sections: one B+ tree per <c>(logicalTypeName, indexSignature)</c>.
/// Posting lists stay zero-copy over section bytes; leaf reads use a bounded internal pin cache.
/// </summary>
internal sealed class LorrovexPagedIndexCatalog : IDisposable
{
    /// <summary>
    /// Backing bytes for every directory entry and every durable posting bucket; the offsets stored
    /// in entries are positions in this memory.
    /// </summary>
    private readonly ReadOnlyMemory<byte> _payload;
    /// <summary>
    /// Keyed by logical type name, then by index signature.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, LorrovexIndexBPlusTree>> _trees;
    /// <summary>
    /// Sized from the processor count in TryParse; holds only pages made by WarmPostingLeaf,
    /// separate from each tree's own cache, which GetLeafCacheStats adds in.
    /// </summary>
    private readonly LorrovexBoundedPageCache _leafCache;
    /// <summary>
    /// Makes Dispose a no-op after its first call.
    /// </summary>
    private bool _disposed;

    private LorrovexPagedIndexCatalog(
        ReadOnlyMemory<byte> payload,
        Dictionary<string, Dictionary<string, LorrovexIndexBPlusTree>> trees,
        LorrovexBoundedPageCache leafCache)
    {
        _payload = payload;
        _trees = trees;
        _leafCache = leafCache;
    }

    internal ReadOnlyMemory<byte> Payload => _payload;

    internal LorrovexBufferPoolStats GetLeafCacheStats()
    {
        // Starts from the catalog's own cache and adds each tree's counters field by field, giving
        // one total across all caches.
        var stats = _leafCache.GetStats();
        foreach (var table in _trees.Values)
        {
            foreach (var tree in table.Values)
            {
                var treeStats = tree.GetCacheStats();
                stats = new LorrovexBufferPoolStats(
                    stats.PinnedBytesApprox + treeStats.PinnedBytesApprox,
                    stats.ActivePins + treeStats.ActivePins,
                    stats.HitCount + treeStats.HitCount,
                    stats.MissCount + treeStats.MissCount,
                    stats.EvictionCount + treeStats.EvictionCount);
            }
        }

        return stats;
    }

    internal IEnumerable<string> EnumerateTypeNames() => _trees.Keys;

    internal IEnumerable<string> EnumerateSignatures(string logicalTypeName) =>
        _trees.TryGetValue(logicalTypeName, out var sigMap) ? sigMap.Keys : Array.Empty<string>();

    internal bool TryGetTree(
        string logicalTypeName,
        string indexSignature,
        out LorrovexIndexBPlusTree? tree)
    {
        tree = null;
        // Both lookups must succeed; a known type with an unknown signature returns false with
        // tree null.
        return _trees.TryGetValue(logicalTypeName, out var sigMap)
               && sigMap.TryGetValue(indexSignature, out tree);
    }

    /// <summary>
    /// Seek using pre-encoded secondary key bytes.
    /// </summary>
    internal bool TrySeek(
        string logicalTypeName,
        string indexSignature,
        ReadOnlySpan<byte> encodedKey,
        out LorrovexIndexPostingBucket bucket)
    {
        // The out bucket is an empty list on every false return, so callers never receive null.
        bucket = LorrovexIndexPostingBucket.FromList(new List<int>());
        if (!TryGetTree(logicalTypeName, indexSignature, out var tree) || tree is null)
        {
            return false;
        }

        if (!tree.TrySeek(encodedKey, out var entry))
        {
            return false;
        }

        // The bucket is built before warming, and the warm step's outcome does not change the true
        // result.
        bucket = MaterializeBucket(entry);
        WarmPostingLeaf(entry);
        return true;
    }

    /// <summary>
    /// Seek across signatures for one logical type and return the first match
    /// whose signature is not skipped.
    /// </summary>
    internal bool TrySeekFirst(
        string logicalTypeName,
        ReadOnlySpan<byte> encodedKey,
        Func<string, bool> skipSignature,
        out LorrovexIndexPostingBucket bucket)
    {
        bucket = LorrovexIndexPostingBucket.FromList(new List<int>());
        if (!_trees.TryGetValue(logicalTypeName, out var sigMap))
        {
            return false;
        }

        // Signatures are tried in the dictionary's enumeration order, and skipSignature is called
        // before each seek; the first tree holding the key wins even if later signatures also hold
        // it.
        foreach (var pair in sigMap)
        {
            if (skipSignature(pair.Key) || !pair.Value.TrySeek(encodedKey, out var entry))
            {
                continue;
            }

            bucket = MaterializeBucket(entry);
            WarmPostingLeaf(entry);
            return true;
        }

        return false;
    }

    internal Result<byte[]> TryExportBTreePagesSection()
    {
        // Flattens the nested dictionaries into (type, signature, tree) tuples in enumeration
        // order for the wire codec; the resulting bytes are the kind a later TryParse takes as
        // persistedTreeSection.
        var ordered = new List<(string LogicalName, string IndexSignature, LorrovexIndexBPlusTree Tree)>();
        foreach (var outer in _trees)
        {
            foreach (var inner in outer.Value)
            {
                ordered.Add((outer.Key, inner.Key, inner.Value));
            }
        }

        return LorrovexIndexBTreePagesV1WireCodec.TryComposeSection(ordered);
    }

    /// <summary>
    /// Uses the default leaf fan-out and no persisted section, so trees are always built from the
    /// directories.
    /// </summary>
    internal static Result<LorrovexPagedIndexCatalog> TryParse(ReadOnlyMemory<byte> ownedPayload)
        => TryParse(ownedPayload, LorrovexIndexBPlusTree.DefaultMaxEntriesPerLeaf, ReadOnlyMemory<byte>.Empty);

    /// <summary>
    /// Parses with an explicit leaf fan-out.
    /// </summary>
    internal static Result<LorrovexPagedIndexCatalog> TryParse(
        ReadOnlyMemory<byte> ownedPayload,
        int maxEntriesPerLeaf)
        => TryParse(ownedPayload, maxEntriesPerLeaf, ReadOnlyMemory<byte>.Empty);

    /// <summary>
    /// Keeps the default fan-out, which only matters when the section cannot be used and trees are
    /// built instead.
    /// </summary>
    internal static Result<LorrovexPagedIndexCatalog> TryParse(
        ReadOnlyMemory<byte> ownedPayload,
        ReadOnlyMemory<byte> persistedTreeSection)
        => TryParse(ownedPayload, LorrovexIndexBPlusTree.DefaultMaxEntriesPerLeaf, persistedTreeSection);

    /// <summary>
    /// Layout: a u32 type count; per type a UTF-8 name and a u32 signature count; per signature a
    /// UTF-8 name and a u32 key count; per key a u32 key length, the encoded key, a u32 index count
    /// and that many 4-byte indices, all little-endian. Every field is bounds-checked before it is
    /// read, and the whole span must be consumed.
    /// </summary>
    internal static Result<LorrovexPagedIndexCatalog> TryParse(
        ReadOnlyMemory<byte> ownedPayload,
        int maxEntriesPerLeaf,
        ReadOnlyMemory<byte> persistedTreeSection)
    {
        var span = ownedPayload.Span;
        if (span.Length < 4)
        {
            return Result.Error<LorrovexPagedIndexCatalog>(new SimpleError(
                "Index postings payload empty.",
                "MDB_INDEX_POSTINGS",
                ErrorSeverity.Permanent));
        }

        var offset = 0;
        var typeCount = BinaryPrimitives.ReadUInt32LittleEndian(span.Slice(offset));
        offset += 4;

        // directoryOrder keeps every parsed directory in payload order so the parallel sort can
        // index them by position.
        var directories =
            new Dictionary<string, Dictionary<string, LorrovexIndexKeyDirectory>>(StringComparer.Ordinal);
        var directoryOrder = new List<LorrovexIndexKeyDirectory>();
        // Numbers key entries across all types and signatures in payload order, e.g. 3 keys in the
        // first signature and 2 in the next get ids 0–2 and 3–4.
        var globalDirectoryId = 0u;
        for (var t = 0u; t < typeCount; t++)
        {
            var readName = TryReadUtf8At(span, offset);
            if (!readName.IsSuccess(out var nameSeg, out var nameFail))
            {
                return Result.Error<LorrovexPagedIndexCatalog>(nameFail);
            }

            var typeName = nameSeg.Text;
            offset = nameSeg.NextOffset;
            if (span.Length < offset + 4)
            {
                return Result.Error<LorrovexPagedIndexCatalog>(new SimpleError(
                    "Index postings payload truncated.",
                    "MDB_INDEX_POSTINGS",
                    ErrorSeverity.Permanent));
            }

            var sigCount = BinaryPrimitives.ReadUInt32LittleEndian(span.Slice(offset));
            offset += 4;

            // A type name repeated in the payload merges into the existing signature map; a
            // repeated signature replaces the earlier directory in the map, though both stay in
            // directoryOrder and are sorted.
            if (!directories.TryGetValue(typeName, out var sigMap))
            {
                sigMap = new Dictionary<string, LorrovexIndexKeyDirectory>(StringComparer.Ordinal);
                directories[typeName] = sigMap;
            }

            for (var s = 0u; s < sigCount; s++)
            {
                var readSig = TryReadUtf8At(span, offset);
                if (!readSig.IsSuccess(out var sigSeg, out var sigFail))
                {
                    return Result.Error<LorrovexPagedIndexCatalog>(sigFail);
                }

                var signature = sigSeg.Text;
                offset = sigSeg.NextOffset;
                if (span.Length < offset + 4)
                {
                    return Result.Error<LorrovexPagedIndexCatalog>(new SimpleError(
                        "Index postings payload truncated.",
                        "MDB_INDEX_POSTINGS",
                        ErrorSeverity.Permanent));
                }

                var keyCount = BinaryPrimitives.ReadUInt32LittleEndian(span.Slice(offset));
                offset += 4;

                // Every entry needs at least a 4-byte key length and a 4-byte index count.
                if (keyCount > (uint)(span.Length - offset) / 8u)
                {
                    return Result.Error<LorrovexPagedIndexCatalog>(new SimpleError(
                        "Index postings payload truncated.",
                        "MDB_INDEX_POSTINGS",
                        ErrorSeverity.Permanent));
                }

                var entries = new LorrovexIndexDirectoryEntry[checked((int)keyCount)];
                for (var e = 0u; e < keyCount; e++)
                {
                    if (span.Length < offset + 4)
                    {
                        return Result.Error<LorrovexPagedIndexCatalog>(new SimpleError(
                            "Index postings payload truncated.",
                            "MDB_INDEX_POSTINGS",
                            ErrorSeverity.Permanent));
                    }

                    // checked makes a length above int.MaxValue throw OverflowException rather
                    // than return an error result.
                    var keyLen = checked((int)BinaryPrimitives.ReadUInt32LittleEndian(span.Slice(offset)));
                    offset += 4;
                    // This also guarantees that the index-count field after the key is in range,
                    // so it is read below without a separate check.
                    if (span.Length < offset + keyLen + 4)
                    {
                        return Result.Error<LorrovexPagedIndexCatalog>(new SimpleError(
                            "Index postings payload truncated.",
                            "MDB_INDEX_POSTINGS",
                            ErrorSeverity.Permanent));
                    }

                    // The key must parse and consume exactly keyLen bytes; the fallback error
                    // covers a parse that succeeded but used a different length.
                    var readKey = LorrovexIndexPostingsV1WireCodec.TryReadIndexKey(span.Slice(offset, keyLen), out var innerConsumed);
                    if (!readKey.IsSuccess(out _, out var keyFail) || innerConsumed != keyLen)
                    {
                        return Result.Error<LorrovexPagedIndexCatalog>(keyFail
                            ?? new SimpleError("Index key parse length mismatch.", "MDB_INDEX_POSTINGS", ErrorSeverity.Permanent));
                    }

                    var keyStart = offset;
                    offset += keyLen;

                    var indexCount32 = BinaryPrimitives.ReadUInt32LittleEndian(span.Slice(offset));
                    offset += 4;
                    var indexCount = checked((int)indexCount32);
                    // Each posting index takes 4 bytes, so 3 indices need 12 bytes; checked turns
                    // a multiplication overflow into an exception.
                    var idxBytes = checked(indexCount * 4);
                    if (span.Length < offset + idxBytes)
                    {
                        return Result.Error<LorrovexPagedIndexCatalog>(new SimpleError(
                            "Index postings payload truncated.",
                            "MDB_INDEX_POSTINGS",
                            ErrorSeverity.Permanent));
                    }

                    // The entry records only offsets and counts; key and index bytes stay in the
                    // payload.
                    entries[(int)e] = new LorrovexIndexDirectoryEntry(
                        keyStart,
                        keyLen,
                        offset,
                        indexCount,
                        globalDirectoryId);
                    globalDirectoryId++;
                    offset += idxBytes;
                }

                // Every directory shares the owned payload rather than copying slices of it.
                var directory = new LorrovexIndexKeyDirectory(ownedPayload, entries);
                sigMap[signature] = directory;
                directoryOrder.Add(directory);
            }
        }

        // Bytes left after the last type make the whole payload fail instead of being ignored.
        if (offset != span.Length)
        {
            return Result.Error<LorrovexPagedIndexCatalog>(new SimpleError(
                "Index postings payload trailing bytes.",
                "MDB_INDEX_POSTINGS",
                ErrorSeverity.Permanent));
        }

        // Runs after all parsing and before trees are loaded or built.
        SortDirectoriesParallel(directoryOrder);

        Dictionary<string, Dictionary<string, LorrovexIndexBPlusTree>> trees;
        // The persisted section is used only if it is non-empty, loads without error and yields at
        // least one type; otherwise trees are rebuilt from the directories, and the load error is
        // discarded.
        if (!persistedTreeSection.IsEmpty
            && LorrovexIndexBTreePagesV1WireCodec.TryLoadTrees(ownedPayload, persistedTreeSection).IsSuccess(out var loaded, out _)
            && loaded is not null
            && loaded.Count > 0)
        {
            trees = loaded;
        }
        else
        {
            trees = BuildTreesParallel(directories, maxEntriesPerLeaf);
        }

        // e.g. 1 processor gives a capacity of 2, 8 gives 8, and 32 gives 16.
        var leafCapacity = Math.Clamp(Environment.ProcessorCount, 2, 16);
        return Result.Success<LorrovexPagedIndexCatalog>(
            new LorrovexPagedIndexCatalog(
                ownedPayload,
                trees,
                new LorrovexBoundedPageCache(leafCapacity)));
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Trees are disposed before the catalog's own leaf cache.
        foreach (var sigMap in _trees.Values)
        {
            foreach (var tree in sigMap.Values)
            {
                tree.Dispose();
            }
        }

        _leafCache.Dispose();
    }

    private LorrovexIndexPostingBucket MaterializeBucket(in LorrovexIndexDirectoryEntry entry)
    {
        // Zero indices give a fresh empty-list bucket without touching the payload.
        if (entry.Count == 0)
        {
            return LorrovexIndexPostingBucket.FromList(new List<int>());
        }

        var raw = _payload.Span.Slice(entry.IndicesByteOffset, checked(entry.Count * 4));
        // The stored indices are little-endian, so reading the bytes as int is only correct on a
        // little-endian host; on other hosts the contiguous check is skipped and the
        // payload-backed bucket is used.
        if (BitConverter.IsLittleEndian
            && LorrovexIndexPostingBucket.TryDetectContiguousAscending(
                MemoryMarshal.Cast<byte, int>(raw),
                out var first,
                out var count))
        {
            // A run such as 7, 8, 9 becomes first 7 and count 3, and needs no further payload
            // reads.
            return LorrovexIndexPostingBucket.FromContiguous(first, count);
        }

        // Otherwise the bucket reads indices from the payload at the entry's offset.
        return LorrovexIndexPostingBucket.FromDurablePayload(
            _payload,
            entry.IndicesByteOffset,
            entry.Count);
    }

    private void WarmPostingLeaf(in LorrovexIndexDirectoryEntry entry)
    {
        var sliceLength = checked(entry.Count * 4);
        // Empty lists and lists over 4080 bytes (1020 indices) are not warmed; only smaller lists
        // are encoded into the 4096-byte page.
        if (sliceLength == 0 || sliceLength > 4080)
        {
            return;
        }

        // Adds the offset to int.MinValue and reinterprets the result as uint, which sets the top
        // bit: offset 100 gives 2147483748.
        var leafId = unchecked((uint)(int.MinValue + entry.IndicesByteOffset));
        // The page is encoded on the stack on each call.
        Span<byte> canonical = stackalloc byte[4096];
        LorrovexChecksummedPage.Encode(
            canonical,
            leafId,
            _payload.Span.Slice(entry.IndicesByteOffset, sliceLength));
        // A successful pin is released at once so the page stays cached without an active pin; a
        // failed pin is ignored.
        var pin = _leafCache.TryPin(leafId, canonical);
        if (pin.IsSuccess())
        {
            _leafCache.Unpin(leafId);
        }
    }

    private static Dictionary<string, Dictionary<string, LorrovexIndexBPlusTree>> BuildTreesParallel(
        Dictionary<string, Dictionary<string, LorrovexIndexKeyDirectory>> directories,
        int maxEntriesPerLeaf)
    {
        var items = new List<(string Logical, string Sig, LorrovexIndexKeyDirectory Dir)>();
        foreach (var outer in directories)
        {
            foreach (var inner in outer.Value)
            {
                items.Add((outer.Key, inner.Key, inner.Value));
            }
        }

        // Each worker writes only its own slot of built, so no locking is needed; the dictionaries
        // are filled afterwards on one thread because Dictionary is not safe for concurrent
        // writes.
        var built = new LorrovexIndexBPlusTree[items.Count];
        if (items.Count > 0)
        {
            // The worker count is capped by both the processor count and the item count.
            var workerLimit = Math.Min(Environment.ProcessorCount, items.Count);
            Parallel.For(
                0,
                items.Count,
                new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, workerLimit) },
                i =>
                {
                    built[i] = LorrovexIndexBPlusTree.Build(
                        items[i].Dir.Payload,
                        items[i].Dir.Entries,
                        maxEntriesPerLeaf);
                });
        }

        var trees = new Dictionary<string, Dictionary<string, LorrovexIndexBPlusTree>>(StringComparer.Ordinal);
        for (var i = 0; i < items.Count; i++)
        {
            if (!trees.TryGetValue(items[i].Logical, out var sigMap))
            {
                sigMap = new Dictionary<string, LorrovexIndexBPlusTree>(StringComparer.Ordinal);
                trees[items[i].Logical] = sigMap;
            }

            sigMap[items[i].Sig] = built[i];
        }

        return trees;
    }

    private static void SortDirectoriesParallel(List<LorrovexIndexKeyDirectory> directories)
    {
        var count = directories.Count;
        if (count == 0)
        {
            return;
        }

        // A single directory is sorted inline, which skips the Parallel.For setup.
        if (count == 1)
        {
            directories[0].SortInPlace();
            return;
        }

        var workerLimit = Math.Min(Environment.ProcessorCount, count);
        // Each directory sorts only its own entries, so the sorts can run concurrently.
        Parallel.For(
            0,
            count,
            new ParallelOptions { MaxDegreeOfParallelism = workerLimit },
            i => directories[i].SortInPlace());
    }

    private static Result<(string Text, int NextOffset)> TryReadUtf8At(
        ReadOnlySpan<byte> payload,
        int offset)
    {
        // The length prefix is a u32 little-endian byte count; e.g. 03 00 00 00 followed by three
        // bytes at offset 0 returns that text and a next offset of 7.
        if (payload.Length < offset + 4)
        {
            return Result.Error<(string, int)>(new SimpleError(
                "Index postings payload truncated.",
                "MDB_INDEX_POSTINGS",
                ErrorSeverity.Permanent));
        }

        var length = checked((int)BinaryPrimitives.ReadUInt32LittleEndian(payload.Slice(offset)));
        offset += 4;
        if (payload.Length < offset + length)
        {
            return Result.Error<(string, int)>(new SimpleError(
                "Index postings payload truncated.",
                "MDB_INDEX_POSTINGS",
                ErrorSeverity.Permanent));
        }

        // Encoding.UTF8.GetString replaces invalid byte sequences with U+FFFD instead of failing.
        var text = Encoding.UTF8.GetString(payload.Slice(offset, length));
        return Result.Success<(string, int)>((text, offset + length));
    }
}
