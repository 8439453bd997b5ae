/*
 * Writes and reads the framed section that stores per-type, per-index B+tree page images.
 * TryComposeSection writes a tree count and then one record per tree: type name, index name, root
 * page id, height, leaf page id table, page count and the raw page image. It frames that payload
 * with the magic, version, length and CRC. TryLoadTrees checks the frame, length and CRC and then
 * hands the payload to TryReadTrees, which parses the same record layout in the same order.
 * TryReadTrees rebuilds each tree over slices of the caller's memory and groups the trees by type
 * name and then index name. LooksLikeSection lets callers test the magic before choosing this
 * codec.
 */
using System.Buffers.Binary;
using TalreVio.Hashing;
using System.IO;
using System.Text;
using Robotico.Result;
using Robotico.Result.Errors;

namespace TalreVio.Binary;

/// <summary>
/// Wire codec for the B+tree page section: an 8-byte magic, a version, the payload
/// length and a CRC-32 over the tree map that follows.
/// </summary>
internal static class LorrovexIndexBTreePagesV1WireCodec
{
    /// <summary>Composes the framed section from per-(type, index) trees.</summary>
    internal static Result<byte[]> TryComposeSection(
        IReadOnlyList<(string TypeName, string IndexName, Index.LorrovexIndexBPlusTree Tree)> trees)
    {
        ArgumentNullException.ThrowIfNull(trees);

        using var payload = new MemoryStream();
        // The two scratch buffers are reused for every integer written; each value is encoded into
        // one of them and written out at once, before the buffer is filled again.
        Span<byte> u32 = stackalloc byte[4];
        Span<byte> u16 = stackalloc byte[2];

        BinaryPrimitives.WriteUInt32LittleEndian(u32, (uint)trees.Count);
        payload.Write(u32);
        foreach (var (typeName, indexName, tree) in trees)
        {
            WriteUtf8(payload, typeName, u32);
            WriteUtf8(payload, indexName, u32);
            BinaryPrimitives.WriteUInt32LittleEndian(u32, tree.RootPageId);
            payload.Write(u32);
            // Height is narrowed to ushort, matching the two bytes the reader takes for it.
            BinaryPrimitives.WriteUInt16LittleEndian(u16, (ushort)tree.Height);
            payload.Write(u16);

            var leaves = tree.LeafPageIds;
            BinaryPrimitives.WriteUInt32LittleEndian(u32, (uint)leaves.Length);
            payload.Write(u32);
            foreach (uint leaf in leaves)
            {
                BinaryPrimitives.WriteUInt32LittleEndian(u32, leaf);
                payload.Write(u32);
            }

            ReadOnlySpan<byte> pageImage = tree.PageImage;
            // The page count is written rather than the image length, and the reader expects
            // exactly PageCount × 4096 image bytes to follow. For example, 3 pages must come with
            // a 12288-byte image, or the section will not load.
            BinaryPrimitives.WriteUInt32LittleEndian(u32, (uint)tree.PageCount);
            payload.Write(u32);
            payload.Write(pageImage);
        }

        var payloadBytes = payload.ToArray();
        // The CRC is taken over the payload alone, not the 20-byte frame, so the reader can check
        // it on the payload slice without the header.
        uint crc = LorrovexIeeeCrc32.Compute(payloadBytes);
        var section = new byte[LorrovexIndexBTreePagesSectionConstants.SectionHeaderByteLength + payloadBytes.Length];
        LorrovexIndexBTreePagesSectionConstants.MagicAscii.CopyTo(section.AsSpan(0, LorrovexIndexBTreePagesSectionConstants.MagicLength));
        BinaryPrimitives.WriteUInt32LittleEndian(
            section.AsSpan(LorrovexIndexBTreePagesSectionConstants.MagicLength, 4),
            LorrovexIndexBTreePagesSectionConstants.SectionVersion);
        // Bytes 12..15 hold the payload length and 16..19 the CRC, which follow the 8-byte magic
        // and the 4-byte version at 8..11.
        BinaryPrimitives.WriteUInt32LittleEndian(section.AsSpan(12, 4), (uint)payloadBytes.Length);
        BinaryPrimitives.WriteUInt32LittleEndian(section.AsSpan(16, 4), crc);
        payloadBytes.CopyTo(section.AsSpan(LorrovexIndexBTreePagesSectionConstants.SectionHeaderByteLength));
        return Result.Success<byte[]>(section);
    }

    /// <summary>
    /// Verifies the frame and CRC, loads each tree over slices of the section bytes,
    /// and returns the tree map.
    /// </summary>
    internal static Result<Dictionary<string, Dictionary<string, Index.LorrovexIndexBPlusTree>>> TryLoadTrees(
        ReadOnlyMemory<byte> postingsPayload,
        ReadOnlyMemory<byte> sectionBytes)
    {
        ReadOnlySpan<byte> section = sectionBytes.Span;
        // The frame must be complete before its fields are sliced, so shorter input fails here
        // instead of throwing on a slice.
        if (section.Length < LorrovexIndexBTreePagesSectionConstants.SectionHeaderByteLength)
        {
            return Result.Error<Dictionary<string, Dictionary<string, Index.LorrovexIndexBPlusTree>>>(new SimpleError(
                "Index B+tree page section header too small.", "MDB_INDEX_BTREE", ErrorSeverity.Unrecoverable));
        }
        if (!section
                .Slice(0, LorrovexIndexBTreePagesSectionConstants.MagicLength)
                .SequenceEqual(LorrovexIndexBTreePagesSectionConstants.MagicAscii))
        {
            return Result.Error<Dictionary<string, Dictionary<string, Index.LorrovexIndexBPlusTree>>>(new SimpleError(
                "Index B+tree page section magic mismatch.", "MDB_INDEX_BTREE", ErrorSeverity.Unrecoverable));
        }

        uint version = BinaryPrimitives.ReadUInt32LittleEndian(
            section.Slice(LorrovexIndexBTreePagesSectionConstants.MagicLength, 4));
        if (version != LorrovexIndexBTreePagesSectionConstants.SectionVersion)
        {
            return Result.Error<Dictionary<string, Dictionary<string, Index.LorrovexIndexBPlusTree>>>(new SimpleError(
                "Unsupported index B+tree page section version.", "MDB_INDEX_BTREE", ErrorSeverity.Unrecoverable));
        }

        // The length is kept as a long, so a length above int.MaxValue fails the length check
        // below instead of turning negative.
        long payloadLength = BinaryPrimitives.ReadUInt32LittleEndian(section.Slice(12, 4));
        uint crc = BinaryPrimitives.ReadUInt32LittleEndian(section.Slice(16, 4));
        // The section must be exactly the frame plus the payload, so both missing bytes and extra
        // bytes fail. Because section.Length is an int, a passing check also bounds payloadLength
        // to fit the int cast below.
        if (section.Length != LorrovexIndexBTreePagesSectionConstants.SectionHeaderByteLength + payloadLength)
        {
            return Result.Error<Dictionary<string, Dictionary<string, Index.LorrovexIndexBPlusTree>>>(new SimpleError(
                "Index B+tree page section length mismatch.", "MDB_INDEX_BTREE", ErrorSeverity.Unrecoverable));
        }

        // The page image inside the tree map rebinds into payloadMemory, so compute
        // the CRC over a span of those same bytes rather than copying them out.
        ReadOnlyMemory<byte> payloadMemory = sectionBytes.Slice(
            LorrovexIndexBTreePagesSectionConstants.SectionHeaderByteLength,
            (int)payloadLength);
        if (LorrovexIeeeCrc32.Compute(payloadMemory.Span) != crc)
        {
            return Result.Error<Dictionary<string, Dictionary<string, Index.LorrovexIndexBPlusTree>>>(new SimpleError(
                "Index B+tree page section CRC mismatch.", "MDB_INDEX_BTREE", ErrorSeverity.Unrecoverable));
        }

        return TryReadTrees(postingsPayload, payloadMemory);
    }

    /// <summary>True when the leading bytes carry the section frame magic.</summary>
    internal static bool LooksLikeSection(ReadOnlySpan<byte> leadingBytes)
    {
        return leadingBytes.Length >= LorrovexIndexBTreePagesSectionConstants.MagicLength
            && leadingBytes.Slice(0, LorrovexIndexBTreePagesSectionConstants.MagicLength)
                .SequenceEqual(LorrovexIndexBTreePagesSectionConstants.MagicAscii);
    }

    /// <summary>
    /// Parses records in the order TryComposeSection writes them, moving an offset forward and
    /// checking each fixed-size part against the payload length before reading it. An empty tree
    /// count is valid and yields an empty map.
    /// </summary>
    private static Result<Dictionary<string, Dictionary<string, Index.LorrovexIndexBPlusTree>>> TryReadTrees(
        ReadOnlyMemory<byte> postingsPayload,
        ReadOnlyMemory<byte> payloadMemory)
    {
        ReadOnlySpan<byte> payload = payloadMemory.Span;
        if (payload.Length < 4)
        {
            return Result.Error<Dictionary<string, Dictionary<string, Index.LorrovexIndexBPlusTree>>>(new SimpleError(
                "Index B+tree page payload empty.", "MDB_INDEX_BTREE", ErrorSeverity.Unrecoverable));
        }

        int offset = 0;
        uint treeCount = BinaryPrimitives.ReadUInt32LittleEndian(payload.Slice(offset));
        offset += 4;
        var result = new Dictionary<string, Dictionary<string, Index.LorrovexIndexBPlusTree>>(StringComparer.Ordinal);

        // treeCount is not checked against the payload size in advance; the per-record truncation
        // checks end the loop with an error if the payload runs out.
        for (uint i = 0; i < treeCount; i++)
        {
            var typeNameResult = TryReadUtf8(payload, offset);
            if (!typeNameResult.IsSuccess(out var typeName, out var error)) return Result.Error<Dictionary<string, Dictionary<string, Index.LorrovexIndexBPlusTree>>>(error);
            offset = typeName.NextOffsetBytes;

            var indexNameResult = TryReadUtf8(payload, offset);
            if (!indexNameResult.IsSuccess(out var indexName, out var indexError)) return Result.Error<Dictionary<string, Dictionary<string, Index.LorrovexIndexBPlusTree>>>(indexError);
            offset = indexName.NextOffsetBytes;

            // Ten bytes must remain for the root page id (4), height (2) and leaf count (4) before
            // any of them is read.
            if (payload.Length < offset + 4 + 2 + 4)
            {
                return Result.Error<Dictionary<string, Dictionary<string, Index.LorrovexIndexBPlusTree>>>(new SimpleError(
                    "Index B+tree page record truncated.", "MDB_INDEX_BTREE", ErrorSeverity.Unrecoverable));
            }

            uint rootPageId = BinaryPrimitives.ReadUInt32LittleEndian(payload.Slice(offset));
            offset += 4;
            int height = BinaryPrimitives.ReadUInt16LittleEndian(payload.Slice(offset));
            offset += 2;
            // The checked conversion throws OverflowException for a stored count above
            // int.MaxValue instead of returning an error result.
            int leafCount = checked((int)BinaryPrimitives.ReadUInt32LittleEndian(payload.Slice(offset)));
            offset += 4;
            // The leaf table and the 4-byte page count that follows it are checked together, so
            // the page count read after the loop is in bounds.
            if (payload.Length < offset + leafCount * 4 + 4)
            {
                return Result.Error<Dictionary<string, Dictionary<string, Index.LorrovexIndexBPlusTree>>>(new SimpleError(
                    "Index B+tree leaf id table truncated.", "MDB_INDEX_BTREE", ErrorSeverity.Unrecoverable));
            }

            var leafPageIds = new uint[leafCount];
            for (int leaf = 0; leaf < leafCount; leaf++)
            {
                leafPageIds[leaf] = BinaryPrimitives.ReadUInt32LittleEndian(payload.Slice(offset));
                offset += 4;
            }

            int pageCount = checked((int)BinaryPrimitives.ReadUInt32LittleEndian(payload.Slice(offset)));
            offset += 4;
            // Every page is taken as 4096 bytes, so the image length comes from the page count;
            // for example, 2 pages means 8192 bytes, and the checked multiply throws if the
            // product overflows an int.
            int imageLength = checked(pageCount * 4096);
            if (payload.Length < offset + imageLength)
            {
                return Result.Error<Dictionary<string, Dictionary<string, Index.LorrovexIndexBPlusTree>>>(new SimpleError(
                    "Index B+tree page image truncated.", "MDB_INDEX_BTREE", ErrorSeverity.Unrecoverable));
            }

            // The image is sliced from payloadMemory, not copied, so each loaded tree refers to
            // the caller's section buffer, and that buffer's contents must not change while the
            // trees are in use.
            var pageImage = payloadMemory.Slice(offset, imageLength);
            offset += imageLength;

            var treeResult = Index.LorrovexIndexBPlusTree.TryLoad(postingsPayload, pageImage, rootPageId, leafPageIds, height);
            if (!treeResult.IsSuccess(out var tree, out var treeError)) return Result.Error<Dictionary<string, Dictionary<string, Index.LorrovexIndexBPlusTree>>>(treeError);

            // Both dictionary levels use ordinal comparison; if two records repeat a type and
            // index name pair, the later tree replaces the earlier one.
            if (!result.TryGetValue(typeName.Value, out var typeMap))
            {
                typeMap = new Dictionary<string, Index.LorrovexIndexBPlusTree>(StringComparer.Ordinal);
                result[typeName.Value] = typeMap;
            }
            typeMap[indexName.Value] = tree;
        }

        // Bytes left after the last record are treated as corruption, so the tree count must
        // account for the whole payload.
        if (offset != payload.Length)
        {
            return Result.Error<Dictionary<string, Dictionary<string, Index.LorrovexIndexBPlusTree>>>(new SimpleError(
                "Index B+tree page payload trailing bytes.", "MDB_INDEX_BTREE", ErrorSeverity.Unrecoverable));
        }

        return Result.Success<Dictionary<string, Dictionary<string, Index.LorrovexIndexBPlusTree>>>(result);
    }

    /// <summary>
    /// Each name is written as a 4-byte UTF-8 byte count followed by its bytes, with no terminator;
    /// this is the layout TryReadUtf8 expects.
    /// </summary>
    private static void WriteUtf8(MemoryStream dest, string text, Span<byte> u32)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        BinaryPrimitives.WriteUInt32LittleEndian(u32, (uint)bytes.Length);
        dest.Write(u32);
        dest.Write(bytes);
    }

    /// <summary>
    /// Returns the decoded name together with the offset just past it, so the caller can continue
    /// parsing from there. A zero length gives an empty string.
    /// </summary>
    private static Result<(string Value, int NextOffsetBytes)> TryReadUtf8(ReadOnlySpan<byte> payload, int offset)
    {
        if (payload.Length < offset + 4)
        {
            return Result.Error<(string Value, int NextOffsetBytes)>(new SimpleError(
                "Index B+tree name truncated.", "MDB_INDEX_BTREE", ErrorSeverity.Unrecoverable));
        }

        int length = checked((int)BinaryPrimitives.ReadUInt32LittleEndian(payload.Slice(offset)));
        offset += 4;
        if (payload.Length < offset + length)
        {
            return Result.Error<(string Value, int NextOffsetBytes)>(new SimpleError(
                "Index B+tree name truncated.", "MDB_INDEX_BTREE", ErrorSeverity.Unrecoverable));
        }

        return Result.Success<(string Value, int NextOffsetBytes)>(
            (Encoding.UTF8.GetString(payload.Slice(offset, length)), offset + length));
    }
}
