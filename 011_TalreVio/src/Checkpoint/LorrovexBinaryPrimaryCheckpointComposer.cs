/*
 * Builds a checkpoint primary file from a 512-byte header, the schema bytes, a segmented row slab,
 * optional index-postings, type-cardinality, paged B-tree and leading Int32 key-map sections, and
 * a page-CRC tail. TryComposeSegmentedToStream prepares the optional sections in memory first. It
 * then writes header space, schema and slab, appends the sections while tracking a byte cursor,
 * and passes the resulting offsets to TrySealPrimaryHeaderAndPageCrcs. Sealing seeks back to write
 * the real header and then checksums the content in fixed windows, so the destination must be
 * seekable. TryCompose is a separate single-table path that builds the whole file in memory
 * without optional sections or CRC tail.
 */
using System.Buffers.Binary;
using System.Collections.Immutable;
using TalreVio.Binary;
using TalreVio.Hashing;
using TalreVio.Index;
using TalreVio.Persistence;
using ValmeDor;
using Robotico.Result;
using Robotico.Result.Errors;

namespace TalreVio.Checkpoint;

/// <summary>
/// Production checkpoint <b>compose</b>: assembles a well-formed version-5 primary file payload from already-encoded curated structures.
/// </summary>
internal static class LorrovexBinaryPrimaryCheckpointComposer
{
    /// <param name="indexPostingSource">
    /// When configured with all-current-type indexes, supplies an exact in-memory posting export for this compacted image.
    /// </param>
    internal static Result<byte[]> TryComposeSegmented(
        LorrovexFileHeader templateHeader,
        ReadOnlySpan<byte> schemaBytes,
        ImmutableArray<(LorrovexTypeDescriptor Table, ImmutableArray<LorrovexRowRecord> Rows)> segmentsInSchemaOrder,
        ILorrovexCheckpointIndexPostingSource? indexPostingSource = null)
    {
        // The MemoryStream is seekable, as sealing requires, and lets the window-CRC step read its
        // buffer directly instead of re-reading it in chunks.
        using var mem = new MemoryStream();
        // No copied segments, catalog reuse or type counts are passed, so every segment is encoded
        // from its rows and cardinalities fall back to in-memory row counts.
        var written = TryComposeSegmentedToStream(
            mem,
            templateHeader,
            schemaBytes,
            segmentsInSchemaOrder,
            indexPostingSource,
            copiedRawSegments: null,
            reuseCatalogTypes: null,
            oldTypeCounts: null,
            newTypeCounts: null);
        if (!written.IsSuccess(out _, out var werr))
        {
            return Result.Error<byte[]>(werr!);
        }

        // ToArray covers the whole stream, including the page-CRC tail written past the content
        // end.
        return Result.Success(mem.ToArray());
    }

    /// <summary>
    /// Composes into <paramref name="dest"/> without materializing the entire file as one <see cref="byte"/> array (bounded checkpoint RAM).
    /// <paramref name="copiedRawSegments"/> must be aligned to <paramref name="segmentsInSchemaOrder"/> when non-null.
    /// </summary>
    internal static Result<long> TryComposeSegmentedToStream(
        Stream dest,
        LorrovexFileHeader templateHeader,
        ReadOnlySpan<byte> schemaBytes,
        ImmutableArray<(LorrovexTypeDescriptor Table, ImmutableArray<LorrovexRowRecord> Rows)> segmentsInSchemaOrder,
        ILorrovexCheckpointIndexPostingSource? indexPostingSource = null,
        byte[][]? copiedRawSegments = null,
        IReadOnlySet<string>? reuseCatalogTypes = null,
        int[]? oldTypeCounts = null,
        int[]? newTypeCounts = null,
        byte[][][]? preEncodedSegmentBodies = null,
        int[][]? leadingInt32PrimaryKeys = null)
    {
        ArgumentNullException.ThrowIfNull(dest);
        // The template's schema CRC must match the supplied schema bytes, because header fields
        // copied from the template would otherwise describe a different schema.
        if (LorrovexIeeeCrc32.Compute(schemaBytes) != templateHeader.SchemaCrc32)
        {
            return Result.Error<long>(new SimpleError(
                "Schema CRC mismatch while composing checkpoint (caller/schema drift).",
                "MDB_SCHEMA_CRC",
                ErrorSeverity.Error));
        }

        // Segment bodies are resolved before anything is written, so an encoding failure returns
        // with dest untouched.
        var encodedResult = TryResolveEncodedSegmentBodies(segmentsInSchemaOrder, preEncodedSegmentBodies);
        if (!encodedResult.IsSuccess(out var encoded, out var enc))
        {
            return Result.Error<long>(enc!);
        }

        byte[]? indexSection = null;
        byte[]? pagedBTreeCatalogSection = null;
        // Index sections are built only when the source reports at least one secondary index;
        // otherwise indexOffset stays 0 in the header.
        if (indexPostingSource is not null && indexPostingSource.HasAnySecondaryIndexes())
        {
            var exportResult = indexPostingSource.TryExportIndexPostingsV1PayloadFromCheckpointSegments(
                segmentsInSchemaOrder,
                reuseCatalogTypes,
                oldTypeCounts,
                newTypeCounts);
            if (!exportResult.IsSuccess(out var payload, out var eIdx))
            {
                return Result.Error<long>(eIdx!);
            }

            var composeIndex = LorrovexIndexPostingsV1WireCodec.TryComposeSection(payload);
            if (!composeIndex.IsSuccess(out indexSection, out var eComposeIdx))
            {
                return Result.Error<long>(eComposeIdx!);
            }

            // The paged B-tree catalog is optional. A parse or export failure just omits the
            // section, whereas index-section failures above abort the compose.
            var pagedResult = LorrovexPagedIndexCatalog.TryParse(payload);
            if (pagedResult.IsSuccess(out var pagedCatalog, out _))
            {
                // The parsed catalog is disposable and is released as soon as its pages section
                // has been exported.
                using (pagedCatalog)
                {
                    var pagedExport = pagedCatalog.TryExportBTreePagesSection();
                    if (pagedExport.IsSuccess(out var pagedSection, out _))
                    {
                        pagedBTreeCatalogSection = pagedSection;
                    }
                }
            }
        }

        // Computed on every compose regardless of indexPostingSource; a null result means no
        // leading-key section is written.
        var leadingMapsSection = TryComposeLeadingInt32PkMapsSection(
            segmentsInSchemaOrder,
            copiedRawSegments,
            templateHeader.SlabCompressionKind,
            leadingInt32PrimaryKeys);

        // The cardinality section is written whenever an index posting source is supplied, even
        // one without secondary indexes.
        byte[]? cardinalitySection = null;
        if (indexPostingSource is not null)
        {
            // One count per segment, in schema order, stored as UInt64.
            Span<ulong> typeCounts = stackalloc ulong[segmentsInSchemaOrder.Length];
            for (var i = 0; i < segmentsInSchemaOrder.Length; i++)
            {
                long count;
                // Count precedence is explicit newTypeCounts, then the leading little-endian
                // UInt64 of an uncompressed copied raw segment, then the in-memory row count. For
                // example, a copied segment starting with UInt64 3 and an empty Rows array yields
                // 3, not 0.
                if (newTypeCounts is not null)
                {
                    count = newTypeCounts[i];
                }
                else if (templateHeader.SlabCompressionKind == LorrovexSlabCompressionKind.None
                         && copiedRawSegments is not null
                         && copiedRawSegments[i] is { Length: >= sizeof(ulong) } rawSegment)
                {
                    // Raw bytes are read this way only when the slab kind is None; for other kinds
                    // they are not interpreted here.
                    count = (long)BinaryPrimitives.ReadUInt64LittleEndian(rawSegment);
                }
                else
                {
                    count = segmentsInSchemaOrder[i].Rows.Length;
                }

                typeCounts[i] = (ulong)count;
            }

            var composeCardinality = LorrovexTypeCardinalityV1WireCodec.TryComposeSection(typeCounts);
            if (!composeCardinality.IsSuccess(out cardinalitySection, out var eCardinality))
            {
                return Result.Error<long>(eCardinality!);
            }
        }

        // Only IOException is turned into an error result; other exceptions propagate to the
        // caller.
        try
        {
            // Zeroed bytes reserve the header slot. Sealing overwrites them once offsets, lengths
            // and the data CRC are known.
            var h = new byte[512];
            dest.Write(h);
            dest.Write(schemaBytes);

            var writeSlab = TryWriteCheckpointSlab(dest, templateHeader, segmentsInSchemaOrder, encoded, copiedRawSegments);
            if (!writeSlab.IsSuccess(out var slab, out var slabErr))
            {
                return Result.Error<long>(slabErr!);
            }

            // The schema offset is fixed at 512, right after the reserved header, and does not
            // come from templateHeader.SchemaOffsetBytes as it does in TryCompose.
            ulong schemaOffset = 512;
            ulong dataOffset = schemaOffset + (ulong)schemaBytes.Length;
            // cursor is the absolute end of written content. For example, a 300-byte schema and a
            // 1000-byte slab put it at 512+300+1000 = 1812.
            var cursor = dataOffset + (ulong)slab.ByteLength;
            ulong indexOffset = 0;
            ulong typeCardinalityOffset = 0;
            // Section order is fixed: index postings, cardinality, paged B-tree catalog,
            // leading-key maps. Only the first two get header offsets; the other two only advance
            // the cursor.
            if (indexSection is not null)
            {
                indexOffset = cursor;
                dest.Write(indexSection);
                cursor += (ulong)indexSection.Length;
            }

            if (cardinalitySection is not null)
            {
                typeCardinalityOffset = cursor;
                dest.Write(cardinalitySection);
                cursor += (ulong)cardinalitySection.Length;
            }

            if (pagedBTreeCatalogSection is not null)
            {
                dest.Write(pagedBTreeCatalogSection);
                cursor += (ulong)pagedBTreeCatalogSection.Length;
            }

            if (leadingMapsSection is not null)
            {
                dest.Write(leadingMapsSection);
                cursor += (ulong)leadingMapsSection.Length;
            }

            // cursor is now the content end, and the page-CRC tail is written after it.
            return TrySealPrimaryHeaderAndPageCrcs(
                dest,
                templateHeader,
                schemaOffset,
                schemaBytes.Length,
                slab,
                dataOffset,
                indexOffset,
                typeCardinalityOffset,
                cursor);
        }
        catch (IOException io)
        {
            return Result.Error<long>(new SimpleError(io.Message, "MDB_CHECKPOINT_IO", ErrorSeverity.Error));
        }
    }

    /// <summary>
    /// Schema + row bodies only, without index, cardinality or page-CRC sections.
    /// </summary>
    internal static Result<byte[]> TryCompose(
        LorrovexFileHeader templateHeader,
        ReadOnlySpan<byte> schemaBytes,
        ImmutableArray<LorrovexRowRecord> rows,
        LorrovexTypeDescriptor table)
    {
        ArgumentNullException.ThrowIfNull(table);
        if (LorrovexIeeeCrc32.Compute(schemaBytes) != templateHeader.SchemaCrc32)
        {
            return Result.Error<byte[]>(new SimpleError(
                "Schema CRC mismatch while composing checkpoint (caller/schema drift).",
                "MDB_SCHEMA_CRC",
                ErrorSeverity.Error));
        }

        // Region layout is a UInt64 row count, then for each row a UInt32 body length followed by
        // the body. Two rows with 10- and 6-byte bodies give 8+4+10+4+6 = 32 bytes.
        using var regionMs = new MemoryStream();
        Span<byte> head = stackalloc byte[8];
        BinaryPrimitives.WriteUInt64LittleEndian(head, (ulong)rows.Length);
        regionMs.Write(head);

        Span<byte> len4 = stackalloc byte[4];
        foreach (var row in rows)
        {
            // Every row must belong to this table and carry one cell per field; the first mismatch
            // aborts with no output.
            if (row.LogicalTypeName != table.LogicalTypeName)
            {
                return Result.Error<byte[]>(new SimpleError(
                    "Checkpoint row logical type mismatch.",
                    "MDB_CHECKPOINT_ROWS",
                    ErrorSeverity.Error));
            }

            if (row.Cells.Length != table.Fields.Length)
            {
                return Result.Error<byte[]>(new SimpleError(
                    "Checkpoint row column count mismatch.",
                    "MDB_CHECKPOINT_ROWS",
                    ErrorSeverity.Error));
            }

            var encoded = LorrovexSlabV2Codec.TryEncodeRowBody(table, row.Cells);
            if (!encoded.IsSuccess(out var body, out var err))
            {
                return Result.Error<byte[]>(err!);
            }

            BinaryPrimitives.WriteUInt32LittleEndian(len4, (uint)body.Length);
            regionMs.Write(len4);
            regionMs.Write(body);
        }

        var region = regionMs.ToArray();
        // This path places the schema at the template's schema offset, and the file length is
        // simply the end of the data region.
        ulong schemaOffset = templateHeader.SchemaOffsetBytes;
        ulong dataOffset = schemaOffset + (ulong)schemaBytes.Length;
        ulong fileLen = dataOffset + (ulong)region.Length;
        // The data CRC covers the whole region, including the leading row count.
        var dataCrc = LorrovexIeeeCrc32.Compute(region);
        // Compression is written as None and both section offsets as 0, because this path emits
        // neither a compressed slab nor index or cardinality sections.
        var hdrOut = LorrovexCheckpointPrimaryHeaderEncoder.Build512(
            templateHeader.SchemaOffsetBytes,
            (ulong)schemaBytes.Length,
            templateHeader.SchemaCrc32,
            templateHeader.SchemaXxHash64,
            dataOffset,
            fileLen,
            dataCrc,
            indexPostingsOffsetBytes: 0,
            typeCardinalityOffsetBytes: 0,
            templateHeader.EngineBuildId,
            LorrovexSlabCompressionKind.None,
            templateHeader.LastCheckpointedTxnId);

        return LorrovexPrimaryFileConcatenator.TryConcat(hdrOut, schemaBytes, region);
    }

    private static Result<(uint DataRegionCrc32, long ByteLength)> TryWriteCheckpointSlab(
        Stream dest,
        LorrovexFileHeader templateHeader,
        ImmutableArray<(LorrovexTypeDescriptor Table, ImmutableArray<LorrovexRowRecord> Rows)> segmentsInSchemaOrder,
        byte[][][] encoded,
        byte[][]? copiedRawSegments)
    {
        // For Brotli segments, one dictionary built from the table descriptors in schema order
        // serves every envelope. A null copiedRawSegments becomes an array of null slots, so every
        // segment is taken from encoded.
        if (templateHeader.SlabCompressionKind == LorrovexSlabCompressionKind.BrotliSegment)
        {
            var ordered = ImmutableArray.CreateBuilder<LorrovexTypeDescriptor>(segmentsInSchemaOrder.Length);
            foreach (var segment in segmentsInSchemaOrder)
            {
                var table = segment.Table;
                ordered.Add(table);
            }

            var dictionary = LorrovexSlabSegmentCompression.BuildSchemaDictionary(ordered.ToImmutable());
            return LorrovexSlabSegmentCompression.TryWriteEnvelopes(dest, encoded, copiedRawSegments ?? new byte[encoded.Length][], dictionary);
        }

        // Without copies, every segment is written from its encoded bodies.
        if (copiedRawSegments is null)
        {
            return LorrovexSlabV2SegmentedDataRegion.TryWriteEncodedSegments(dest, encoded);
        }

        // With copies, each slot is written from either its copied raw bytes or its encoded
        // bodies, never both.
        var merged = MergeEncodedWithCopies(encoded, copiedRawSegments);
        var copiedAligned = AlignCopiedSlots(encoded.Length, copiedRawSegments);
        return LorrovexSlabV2SegmentedDataRegion.TryWriteEncodedOrCopiedSegments(dest, merged, copiedAligned);
    }

    private static byte[][][] MergeEncodedWithCopies(byte[][][] encoded, byte[][] copiedRawSegments)
    {
        // Slots that have a copied raw segment get a null encoded entry so the writer takes the
        // copy. Slots past the end of the copies array, or with a null copy, keep their encoded
        // bodies.
        var merged = new byte[encoded.Length][][];
        for (var i = 0; i < encoded.Length; i++)
        {
            merged[i] = i < copiedRawSegments.Length && copiedRawSegments[i] is not null
                ? null!
                : encoded[i];
        }

        return merged;
    }

    private static byte[][] AlignCopiedSlots(int length, byte[][] copiedRawSegments)
    {
        // The array is reused when the lengths match; otherwise it is padded with nulls or
        // truncated. For example, 2 copies for 4 segments give [c0, c1, null, null].
        if (copiedRawSegments.Length == length)
        {
            return copiedRawSegments;
        }

        var aligned = new byte[length][];
        Array.Copy(copiedRawSegments, aligned, Math.Min(length, copiedRawSegments.Length));
        return aligned;
    }

    private static Result<byte[][][]> TryResolveEncodedSegmentBodies(
        ImmutableArray<(LorrovexTypeDescriptor Table, ImmutableArray<LorrovexRowRecord> Rows)> segmentsInSchemaOrder,
        byte[][][]? preEncodedSegmentBodies)
    {
        // Without cached bodies, every segment is encoded from its rows.
        if (preEncodedSegmentBodies is null)
        {
            return LorrovexSlabV2SegmentedDataRegion.TryEncodeSegmentBodies(segmentsInSchemaOrder);
        }

        var resolved = new byte[segmentsInSchemaOrder.Length][][];
        for (var i = 0; i < segmentsInSchemaOrder.Length; i++)
        {
            // A cached slot is used as is, without checking it against the rows. A missing or null
            // slot becomes an empty body list instead of being encoded from that segment's rows.
            resolved[i] = i < preEncodedSegmentBodies.Length && preEncodedSegmentBodies[i] is { } cached
                ? cached
                : Array.Empty<byte[]>();
        }

        return Result.Success(resolved);
    }

    /// <returns>
    /// <see langword="null"/> when no schema has a leading non-nullable Int32 PK, or encoding fails;
    /// otherwise the leading-Int32 PK maps section wire.
    /// </returns>
    private static byte[]? TryComposeLeadingInt32PkMapsSection(
        ImmutableArray<(LorrovexTypeDescriptor Table, ImmutableArray<LorrovexRowRecord> Rows)> segmentsInSchemaOrder,
        byte[][]? copiedRawSegments,
        LorrovexSlabCompressionKind compressionKind,
        int[][]? leadingInt32PrimaryKeys)
    {
        // Each table's keys come from the first available source: non-empty caller-supplied keys,
        // the first cell of each in-memory row, or the row bodies of an uncompressed copied raw
        // segment.
        var maps = new List<(string LogicalTypeName, int[] KeysAscending)>();
        for (var segIx = 0; segIx < segmentsInSchemaOrder.Length; segIx++)
        {
            var (table, rows) = segmentsInSchemaOrder[segIx];
            if (!table.IsLeadingNonNullableInt32PrimaryKey())
            {
                continue;
            }

            if (leadingInt32PrimaryKeys is not null
                && segIx < leadingInt32PrimaryKeys.Length
                && leadingInt32PrimaryKeys[segIx] is { } paired
                && paired.Length > 0)
            {
                maps.Add((table.LogicalTypeName, paired));
                continue;
            }

            if (rows.Length > 0)
            {
                var keys = new int[rows.Length];
                for (var r = 0; r < rows.Length; r++)
                {
                    var cells = rows[r].Cells;
                    // A single row whose first cell is missing, not Int32, or null drops the whole
                    // section, not just this table.
                    if (cells.Length == 0 || cells[0].WireType != ValmeDorType.Int32 || cells[0].IsNull)
                    {
                        return null;
                    }

                    keys[r] = cells[0].GetInt32();
                }

                maps.Add((table.LogicalTypeName, keys));
                continue;
            }

            // Raw segments are parsed only when the slab is uncompressed and a copy exists for
            // this slot.
            if (compressionKind != LorrovexSlabCompressionKind.None
                || copiedRawSegments is null
                || segIx >= copiedRawSegments.Length)
            {
                continue;
            }

            var raw = copiedRawSegments[segIx];
            if (raw is null || raw.Length < sizeof(ulong))
            {
                continue;
            }

            // The leading UInt64 is the row count; checked throws OverflowException for counts
            // above int.MaxValue.
            var n = checked((int)BinaryPrimitives.ReadUInt64LittleEndian(raw));
            if (n == 0)
            {
                continue;
            }

            var keysFromRaw = new int[n];
            // A failed fill skips this table and leaves the section for other tables intact.
            if (LorrovexLeadingInt32PrimaryKeyMapsV1WireCodec.TryFillKeysFromRawSlabV2Segment(raw, keysFromRaw).IsSuccess())
            {
                maps.Add((table.LogicalTypeName, keysFromRaw));
            }
        }

        // Returning null here and on compose failure both mean no section, and the caller treats
        // them alike.
        if (maps.Count == 0)
        {
            return null;
        }

        var composed = LorrovexLeadingInt32PrimaryKeyMapsV1WireCodec.TryComposeSection(maps);
        return composed.IsSuccess(out var bytes, out _) ? bytes : null;
    }

    private static Result<long> TrySealPrimaryHeaderAndPageCrcs(
        Stream dest,
        LorrovexFileHeader templateHeader,
        ulong schemaOffsetBytes,
        int schemaByteLength,
        (uint DataRegionCrc32, long ByteLength) slab,
        ulong dataRegionOffsetBytes,
        ulong indexPostingsOffsetBytes,
        ulong typeCardinalityOffsetBytes,
        ulong contentEnd)
    {
        // This check runs before any patching, since the header at offset 0 is rewritten after the
        // content.
        if (!dest.CanSeek)
        {
            return Result.Error<long>(new SimpleError(
                "Checkpoint compose stream must be seekable to patch the header.",
                "MDB_CHECKPOINT_IO",
                ErrorSeverity.Error));
        }

        var window = LorrovexSlabPageCrcV1WireCodec.WindowByteLength;
        // Ceiling division: with a 4096-byte window and contentEnd 10000, windowCount is 3 and the
        // tail is 28 + 3*4 = 40 bytes.
        var windowCount = contentEnd == 0
            ? 0
            : (int)((contentEnd + (ulong)window - 1) / (ulong)window);
        var crcSectionByteLength = 28 + (windowCount * sizeof(uint));
        // The header records a payload length that already includes the CRC tail. The tail size
        // depends only on the window count, so it is known before the tail is written.
        var filePayloadLengthWithTail = contentEnd + (ulong)crcSectionByteLength;

        var hdrFinal = LorrovexCheckpointPrimaryHeaderEncoder.Build512(
            schemaOffsetBytes,
            (ulong)schemaByteLength,
            templateHeader.SchemaCrc32,
            templateHeader.SchemaXxHash64,
            dataRegionOffsetBytes,
            filePayloadLengthWithTail,
            slab.DataRegionCrc32,
            indexPostingsOffsetBytes,
            typeCardinalityOffsetBytes,
            templateHeader.EngineBuildId,
            templateHeader.SlabCompressionKind,
            templateHeader.LastCheckpointedTxnId);

        // The header is written before the window CRCs so that the first window checksums the
        // final header, not the zeroed bytes.
        dest.Position = 0;
        dest.Write(hdrFinal);
        var crcComputed = TryComputeContentWindowCrcs(dest, (long)contentEnd);
        if (!crcComputed.IsSuccess(out var windowCrcs, out var crcErr))
        {
            return Result.Error<long>(crcErr!);
        }

        var section = LorrovexSlabPageCrcV1WireCodec.TryComposeSection(windowCrcs);
        if (!section.IsSuccess(out var sectionBytes, out var secErr))
        {
            return Result.Error<long>(secErr!);
        }

        // Position is set explicitly because the CRC pass has moved it.
        dest.Position = (long)contentEnd;
        dest.Write(sectionBytes);
        // The result is the total byte count, content plus CRC tail.
        return Result.Success((long)filePayloadLengthWithTail);
    }

    private static Result<uint[]> TryComputeContentWindowCrcs(Stream dest, long contentEnd)
    {
        // A contentEnd beyond the stream length would leave windows that cannot be read.
        if (contentEnd < 0 || contentEnd > dest.Length)
        {
            return Result.Error<uint[]>(new SimpleError(
                "Checkpoint content length is invalid for page CRCs.",
                "MDB_CHECKPOINT_IO",
                ErrorSeverity.Error));
        }

        // For a MemoryStream with an accessible buffer, CRCs are computed straight from the buffer
        // in parallel, with no seeking or copying.
        if (dest is MemoryStream ms && ms.TryGetBuffer(out var segment)
                                 && segment.Array is not null
                                 && contentEnd <= segment.Count)
        {
            return Result.Success(
                LorrovexSlabPageCrcV1WireCodec.ComputeWindowCrcsParallel(
                    segment.Array.AsSpan(segment.Offset, (int)contentEnd)));
        }

        // Otherwise each window is read in turn into one reused buffer. The last window is shorter
        // when contentEnd is not a multiple of the window size.
        var window = LorrovexSlabPageCrcV1WireCodec.WindowByteLength;
        var count = contentEnd == 0
            ? 0
            : (int)((contentEnd + window - 1) / window);
        var crcs = new uint[count];
        var buffer = new byte[window];
        dest.Position = 0;
        for (var i = 0; i < count; i++)
        {
            var start = i * (long)window;
            var len = (int)Math.Min(window, contentEnd - start);
            dest.Position = start;
            // A read that returns fewer bytes than requested fails the whole computation.
            if (dest.Read(buffer, 0, len) != len)
            {
                return Result.Error<uint[]>(new SimpleError(
                    "Checkpoint page window read was short.",
                    "MDB_CHECKPOINT_IO",
                    ErrorSeverity.Error));
            }

            crcs[i] = LorrovexSlabPageCrcV1WireCodec.ComputeWindowCrc(buffer.AsSpan(0, len));
        }

        return Result.Success(crcs);
    }
}
