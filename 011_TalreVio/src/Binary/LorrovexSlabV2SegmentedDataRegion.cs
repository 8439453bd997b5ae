/*
 * Builds and walks a segmented data region, all little-endian. The region is a u32 segment count,
 * then for each segment a u64 row count followed by rows, each a u32 body length and the body
 * bytes. TryCompose encodes every segment's rows through TryEncodeSegmentBodies. It then either
 * frames them uncompressed with TryWriteEncodedSegments or passes them to the compression envelope
 * writer with a dictionary built from the schema types. The writers stream bytes to a destination
 * while accumulating a CRC-32 and a byte count. Readers use TryReadSegmentCount and
 * TrySeekSegmentRowCountOffset to locate a segment by skipping earlier rows through their length
 * prefixes, and ResolveSlabEndExclusive chooses where the region stops.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.IO.MemoryMappedFiles;
using TalreVio.Hashing;
using Robotico.Result;
using Robotico.Result.Errors;

namespace TalreVio.Binary;

/// <summary>
/// Segmented MDB v2 data region (rev 4).
/// </summary>
internal static class LorrovexSlabV2SegmentedDataRegion
{
    internal const uint MultiSegmentFormatRevision = 4u;

    internal static Result<byte[]> TryCompose(
        ImmutableArray<(LorrovexTypeDescriptor Type, ImmutableArray<LorrovexRowRecord> Rows)> segmentsInSchemaOrder,
        LorrovexSlabCompressionKind compression = LorrovexSlabCompressionKind.None,
        ImmutableArray<LorrovexTypeDescriptor> schemaTypes = default)
    {
        // All rows are encoded before anything is written, so an encoding error returns while the
        // stream is still empty.
        var encodedResult = TryEncodeSegmentBodies(segmentsInSchemaOrder);
        if (!encodedResult.IsSuccess(out var encoded, out var encErr))
        {
            return Result.Error<byte[]>(encErr);
        }

        using var ms = new MemoryStream();
        var effectiveSchemaTypes = schemaTypes;
        // When no schema types are passed (default or empty), the segment descriptors in segment
        // order become the type list. Only the compressed path reads this list, to build its
        // dictionary.
        if (effectiveSchemaTypes.IsDefaultOrEmpty)
        {
            var builder = ImmutableArray.CreateBuilder<LorrovexTypeDescriptor>(segmentsInSchemaOrder.Length);
            foreach (var segment in segmentsInSchemaOrder)
            {
                builder.Add(segment.Type);
            }
            effectiveSchemaTypes = builder.ToImmutable();
        }

        // None selects plain framing. Any other kind passes the encoded bodies plus an array of
        // encoded.Length null entries to the envelope writer.
        var shape = compression == LorrovexSlabCompressionKind.None
            ? TryWriteEncodedSegments(ms, encoded)
            : LorrovexSlabSegmentCompression.TryWriteEnvelopes(
                ms,
                encoded,
                new byte[encoded.Length][],
                LorrovexSlabSegmentCompression.BuildSchemaDictionary(effectiveSchemaTypes));
        // Only success is checked; the CRC and length returned by the writer are discarded, and
        // the full stream contents are returned.
        if (!shape.IsSuccess(out _, out var wErr))
        {
            return Result.Error<byte[]>(wErr);
        }

        return Result.Success(ms.ToArray());
    }

    internal static Result<uint> TryReadSegmentCount(ReadOnlySpan<byte> dataRegionPrefix)
    {
        // At least 4 bytes are needed for the leading u32; bytes after it are ignored.
        if (dataRegionPrefix.Length < 4)
        {
            return Result.Error<uint>(new SimpleError(
                "Data region too small for segment_count.",
                "MDB_DATA_RANGE",
                ErrorSeverity.Recoverable));
        }

        return Result.Success(BinaryPrimitives.ReadUInt32LittleEndian(dataRegionPrefix));
    }

    /// <summary>Seek the absolute file offset of a segment's row_count u64 (segmented layout walk).</summary>
    internal static Result<long> TrySeekSegmentRowCountOffset(
        MemoryMappedViewAccessor accessor,
        long fileLengthBytes,
        long dataRegionOffset,
        uint segmentCount,
        int segmentIndex)
    {
        // Negative indexes are rejected first; the remaining comparison of the int index with the
        // uint count is done in a wider type, so it cannot wrap.
        if (segmentIndex < 0 || segmentIndex >= segmentCount)
        {
            return Result.Error<long>(new SimpleError(
                "Segment index out of range.",
                "MDB_DATA_RANGE",
                ErrorSeverity.Recoverable));
        }

        // The cursor is an absolute file offset and starts just past the region's 4-byte segment
        // count.
        var cursor = dataRegionOffset + sizeof(uint);
        // Both buffers are allocated once and reused for every header and prefix read during the
        // walk.
        var hdrBuf = new byte[8];
        var prefixBuf = new byte[4];
        // Only the segments before the target are walked. Example: segment 0 holds 2 rows of 10
        // and 6 bytes. Reading its row count moves the cursor from region+4 to region+12. The rows
        // then move it to +26 and +36, so segment 1's row count is at region+36.
        for (var seg = 0; seg < segmentIndex; seg++)
        {
            if (cursor + 8 > fileLengthBytes)
            {
                return Result.Error<long>(new SimpleError(
                    "Segment header out of range.",
                    "MDB_DATA_RANGE",
                    ErrorSeverity.Recoverable));
            }

            accessor.ReadArray(cursor, hdrBuf, 0, 8);
            var rowCount = BinaryPrimitives.ReadUInt64LittleEndian(hdrBuf);
            cursor += 8;
            for (ulong row = 0; row < rowCount; row++)
            {
                if (cursor + sizeof(uint) > fileLengthBytes)
                {
                    return Result.Error<long>(new SimpleError(
                        "Row prefix out of range.",
                        "MDB_DATA_RANGE",
                        ErrorSeverity.Recoverable));
                }

                accessor.ReadArray(cursor, prefixBuf, 0, 4);
                var bodyLen = BinaryPrimitives.ReadUInt32LittleEndian(prefixBuf);
                // The uint body length is added to a long cursor. The negative test rejects a sum
                // that wrapped, and the upper test rejects a row that runs past the file end.
                var next = cursor + sizeof(uint) + bodyLen;
                if (next > fileLengthBytes || next < 0)
                {
                    return Result.Error<long>(new SimpleError(
                        "Row body extends past file end.",
                        "MDB_DATA_RANGE",
                        ErrorSeverity.Recoverable));
                }

                cursor = next;
            }
        }

        // The target's own 8-byte row count must also lie inside the file, so the returned offset
        // can be read directly.
        if (cursor + 8 > fileLengthBytes)
        {
            return Result.Error<long>(new SimpleError(
                "Segment row count out of range.",
                "MDB_DATA_RANGE",
                ErrorSeverity.Recoverable));
        }

        return Result.Success(cursor);
    }

    /// <summary>
    /// End exclusive of the data region before remaining sections (slab measurement).
    /// </summary>
    internal static long ResolveSlabEndExclusive(LorrovexFileHeader header)
    {
        // Zero offsets are skipped. The region ends at the index postings offset if it is set,
        // else the type cardinality offset if set, else the payload length.
        if (header.IndexPostingsOffsetBytes > 0)
        {
            return (long)header.IndexPostingsOffsetBytes;
        }

        if (header.TypeCardinalityOffsetBytes > 0)
        {
            return (long)header.TypeCardinalityOffsetBytes;
        }

        return (long)header.FilePayloadLengthBytes;
    }

    /// <summary>
    /// Writes the MDB segmented data region: shared by fresh compose (all per-type bodies new)
    /// and rollover (some per-type bodies r1-framed verbatim). Either <paramref name="encodedOrNull"/>[i]
    /// or <paramref name="copiedRawOrNull"/>[i] must be non-null for every i.
    /// </summary>
    internal static Result<(uint Crc32, long BytesWritten)> TryWriteEncodedOrCopiedSegments(
        Stream dest,
        byte[][]?[] encodedOrNull,
        byte[]?[] copiedRawOrNull)
    {
        ArgumentNullException.ThrowIfNull(dest);
        ArgumentNullException.ThrowIfNull(encodedOrNull);
        ArgumentNullException.ThrowIfNull(copiedRawOrNull);
        // The two arrays are paired index by index, so unequal lengths are rejected before any
        // byte is written.
        if (encodedOrNull.Length != copiedRawOrNull.Length)
        {
            return Result.Error<(uint Crc32, long BytesWritten)>(new SimpleError(
                "Encoded/copied segment arrays must align.",
                "MDB_DATA_LAYOUT",
                ErrorSeverity.Recoverable));
        }

        try
        {
            // The CRC starts at all ones and is XORed with all ones at the end, the usual IEEE
            // CRC-32 convention. The written count includes every framing byte.
            uint crc32Remainder = uint.MaxValue;
            long written = 0;

            // Every write goes through this local function, so the CRC and byte count always match
            // exactly what reached dest.
            void WriteHashed(ReadOnlySpan<byte> bytes)
            {
                dest.Write(bytes);
                crc32Remainder = LorrovexIeeeCrc32.Accumulate(crc32Remainder, bytes);
                written += bytes.Length;
            }

            // segmentCountBuf is reused later as the 4-byte per-row length prefix.
            Span<byte> segmentCountBuf = stackalloc byte[4];
            Span<byte> rowCountBuf = stackalloc byte[8];
            // The segment count covers every slot, whether copied or freshly encoded.
            BinaryPrimitives.WriteUInt32LittleEndian(segmentCountBuf, (uint)encodedOrNull.Length);
            WriteHashed(segmentCountBuf);

            for (int tableIndex = 0; tableIndex < encodedOrNull.Length; tableIndex++)
            {
                var copiedRaw = copiedRawOrNull[tableIndex];
                // No row count or row prefixes are added to a copied image, so its bytes must
                // already carry that segment's u64 row count and row framing.
                if (copiedRaw is not null)
                {
                    // r1-frame copied segment: copy verbatim.
                    WriteHashed(copiedRaw);
                    continue;
                }

                // A slot with neither an encoded table nor a copied image throws
                // InvalidOperationException. The handler catches only IOException, so this
                // exception reaches the caller.
                var rows = encodedOrNull[tableIndex] ?? throw new InvalidOperationException(
                    $"Segment {tableIndex} has neither encoded bodies nor a copied image.");
                BinaryPrimitives.WriteUInt64LittleEndian(rowCountBuf, (ulong)rows.Length);
                WriteHashed(rowCountBuf);
                foreach (var body in rows)
                {
                    BinaryPrimitives.WriteUInt32LittleEndian(segmentCountBuf, (uint)body.Length);
                    WriteHashed(segmentCountBuf);
                    WriteHashed(body);
                }
            }

            return Result.Success((crc32Remainder ^ uint.MaxValue, written));
        }
        catch (IOException ex)
        {
            // Only IOException becomes an error result; any bytes already written stay in dest,
            // and the partial CRC is lost.
            return Result.Error<(uint Crc32, long BytesWritten)>(new SimpleError(
                ex.Message,
                "MDB_CHECKPOINT_IO",
                ErrorSeverity.Recoverable));
        }
    }

    /// <summary>Write the segmented data-region framing from <b>pre-encoded</b> v2 bodies.</summary>
    internal static Result<(uint Crc32, long BytesWritten)> TryWriteEncodedSegments(
        Stream dest,
        byte[][][] encodedTables)
    {
        ArgumentNullException.ThrowIfNull(dest);
        ArgumentNullException.ThrowIfNull(encodedTables);

        try
        {
            uint crc32Remainder = uint.MaxValue;
            long written = 0;

            void WriteHashed(ReadOnlySpan<byte> bytes)
            {
                dest.Write(bytes);
                crc32Remainder = LorrovexIeeeCrc32.Accumulate(crc32Remainder, bytes);
                written += bytes.Length;
            }

            Span<byte> segmentCountBuf = stackalloc byte[4];
            Span<byte> rowCountBuf = stackalloc byte[8];
            BinaryPrimitives.WriteUInt32LittleEndian(segmentCountBuf, (uint)encodedTables.Length);
            WriteHashed(segmentCountBuf);

            // Framing is identical to the non-copied path of the mixed writer. One table with rows
            // of 3 and 5 bytes writes 4 + 8 + (4+3) + (4+5) = 28 bytes.
            for (int tableIndex = 0; tableIndex < encodedTables.Length; tableIndex++)
            {
                var rows = encodedTables[tableIndex];
                BinaryPrimitives.WriteUInt64LittleEndian(rowCountBuf, (ulong)rows.Length);
                WriteHashed(rowCountBuf);
                foreach (var body in rows)
                {
                    BinaryPrimitives.WriteUInt32LittleEndian(segmentCountBuf, (uint)body.Length);
                    WriteHashed(segmentCountBuf);
                    WriteHashed(body);
                }
            }

            return Result.Success((crc32Remainder ^ uint.MaxValue, written));
        }
        catch (IOException ex)
        {
            return Result.Error<(uint Crc32, long BytesWritten)>(new SimpleError(
                ex.Message,
                "MDB_CHECKPOINT_IO",
                ErrorSeverity.Recoverable));
        }
    }

    /// <summary>Encodes all per-type row bodies. The per-column encoders are stateless and the segments
    /// are disjoint, so segments encode in parallel — full-compose throughput scales with cores.</summary>
    internal static Result<byte[][][]> TryEncodeSegmentBodies(
        ImmutableArray<(LorrovexTypeDescriptor Type, ImmutableArray<LorrovexRowRecord> Rows)> segmentsInSchemaOrder)
    {
        // A default or empty segment list is rejected before any work starts.
        if (segmentsInSchemaOrder.IsDefaultOrEmpty)
        {
            return Result.Error<byte[][][]>(new SimpleError(
                "Segment list must not be empty.",
                "MDB_DATA_LAYOUT",
                ErrorSeverity.Recoverable));
        }

        var tableCount = segmentsInSchemaOrder.Length;
        var encoded = new byte[tableCount][][];
        // Outer parallelism is capped at both the core count and the table count, with a minimum
        // of 1.
        var maxThreads = Math.Min(Environment.ProcessorCount, tableCount);
        var parallelism = new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, maxThreads) };
        // encodeError is shared by all workers. It is assigned under errorGate with ??, so the
        // first recorded error is kept and later errors are dropped.
        IError? encodeError = null;
        var errorGate = new Lock();
        Parallel.For(0, tableCount, parallelism, t =>
        {
            // Volatile.Read lets a worker see an error recorded on another thread and skip its
            // table; work already in flight still runs to completion.
            if (Volatile.Read(in encodeError) is not null)
            {
                return;
            }

            var (type, rows) = segmentsInSchemaOrder[t];
            var bodies = new byte[rows.Length][];
            // Inner row-level parallelism for single-type append layout: throughput scales with cores.
            // (The table-level Parallel.For uses min(ProcessorCount, tableCount); a lone table left
            // row encoding on one thread.) Errors are recorded by gate, and any sequential row fallback
            // still checks the record so a failed row terminates its table promptly.
            var innerParallelism = tableCount == 1
                ? Math.Min(Environment.ProcessorCount, Math.Max(1, rows.Length))
                : 1;
            // Rows run in parallel only when there is exactly one table, there is more than one
            // core, and the table has at least 32 rows. Otherwise the worker encodes its rows
            // sequentially.
            if (innerParallelism > 1 && rows.Length >= 32)
            {
                var rowParallelism = new ParallelOptions { MaxDegreeOfParallelism = innerParallelism };
                Parallel.For(0, rows.Length, rowParallelism, r =>
                {
                    if (Volatile.Read(in encodeError) is not null)
                    {
                        return;
                    }

                    var row = rows[r];
                    // Before encoding, each row must carry the segment's logical type name and
                    // have one cell per descriptor field.
                    if (row.LogicalTypeName != type.LogicalTypeName)
                    {
                        lock (errorGate)
                        {
                            encodeError = encodeError ?? new SimpleError(
                                "Row logical type does not match segment descriptor.",
                                "MDB_CHECKPOINT_ROWS",
                                ErrorSeverity.Recoverable);
                        }

                        return;
                    }

                    if (row.Cells.Length != type.Fields.Length)
                    {
                        lock (errorGate)
                        {
                            encodeError = encodeError ?? new SimpleError(
                                "Checkpoint row column count mismatch.",
                                "MDB_CHECKPOINT_ROWS",
                                ErrorSeverity.Recoverable);
                        }

                        return;
                    }

                    var encResult = LorrovexSlabV2Codec.TryEncodeRowBody(type, row.Cells);
                    if (!encResult.IsSuccess(out var enc, out var encErr))
                    {
                        lock (errorGate)
                        {
                            encodeError = encodeError ?? encErr;
                        }

                        return;
                    }

                    // Each iteration writes a distinct index r, so filling bodies needs no lock.
                    bodies![r] = enc;
                });
            }
            else
            {
                for (var r = 0; r < rows.Length; r++)
                {
                    if (Volatile.Read(in encodeError) is not null)
                    {
                        return;
                    }

                    var row = rows[r];
                    if (row.LogicalTypeName != type.LogicalTypeName)
                    {
                        lock (errorGate)
                        {
                            encodeError = encodeError ?? new SimpleError(
                                "Row logical type does not match segment descriptor.",
                                "MDB_CHECKPOINT_ROWS",
                                ErrorSeverity.Recoverable);
                        }

                        return;
                    }

                    if (row.Cells.Length != type.Fields.Length)
                    {
                        lock (errorGate)
                        {
                            encodeError = encodeError ?? new SimpleError(
                                "Checkpoint row column count mismatch.",
                                "MDB_CHECKPOINT_ROWS",
                                ErrorSeverity.Recoverable);
                        }

                        return;
                    }

                    var encResult = LorrovexSlabV2Codec.TryEncodeRowBody(type, row.Cells);
                    if (!encResult.IsSuccess(out var enc, out var encErr))
                    {
                        lock (errorGate)
                        {
                            encodeError = encodeError ?? encErr;
                        }

                        return;
                    }

                    bodies[r] = enc;
                }
            }

            // A table that hit an error may leave null entries in bodies; the whole call then
            // returns the error, so those entries are never framed.
            encoded[t] = bodies;
        });

        // Parallel.For returns only after all iterations have finished, so reading encodeError
        // here needs no lock.
        return encodeError is not null
            ? Result.Error<byte[][][]>(encodeError)
            : Result.Success(encoded);
    }

    internal static Result ValidateSegmentCountMatchesSchema(uint segmentCount, int schemaTypeCount)
    {
        // The uint count and int schema count are compared in a wider type, so a negative schema
        // count never matches.
        if (segmentCount != schemaTypeCount)
        {
            return Result.Error(new SimpleError(
                $"segment_count ({segmentCount}) must equal schema type count ({schemaTypeCount}).",
                "MDB_SEGMENT_SCHEMA",
                ErrorSeverity.Recoverable));
        }

        return Result.Success();
    }
}
