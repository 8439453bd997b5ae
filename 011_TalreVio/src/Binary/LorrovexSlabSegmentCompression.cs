/*
 * Packs v2 slab segments into envelopes of one codec byte, a little-endian 32-bit payload length
 * and the payload, and reads them back. TryWriteEnvelopes encodes each segment's bodies with
 * EncodeRawSegment, wraps them in parallel with TryWrapRawSegment, and writes a 4-byte segment
 * count followed by the envelopes back to back. TrySeekEnvelopeOffset and TryReadEnvelope walk
 * that same layout in a memory-mapped file, and TryInflateEnvelope restores the raw bytes.
 * Compression prefixes each segment with the bytes from BuildSchemaDictionary, so readers must
 * pass the dictionary the writer used.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.IO;
using System.IO.Compression;
using System.IO.MemoryMappedFiles;
using System.Text;
using System.Threading;
using ValmeDor;
using Robotico.Result;
using Robotico.Result.Errors;

namespace TalreVio.Binary;

/// <summary>
/// Compresses v2 slab segments into Brotli or stored envelopes, primed with a shared per-table
/// schema dictionary, and reads those envelopes back out of a mapped file.
/// </summary>
internal static class LorrovexSlabSegmentCompression
{
    internal const byte CodecStored = 0;
    internal const byte CodecBrotli = 1;
    /// <summary>
    /// One codec byte plus a little-endian uint32 payload length.
    /// </summary>
    internal const int EnvelopeHeaderBytes = 5;
    /// <summary>
    /// Inflated offsets start at 2^48 and give each segment a 2^32-byte slot, so segment 3 at local
    /// offset 10 maps to base + 3 * 2^32 + 10, and InflatedSegmentIndex recovers 3 from it.
    /// </summary>
    internal const long InflatedOffsetBase = 0x0001_0000_0000_0000L;
    internal const long InflatedStride = 0x1_0000_0000L;

    internal static bool IsInflatedOffset(long offset) => offset >= InflatedOffsetBase;

    internal static int InflatedSegmentIndex(long offset) => (int)((offset - InflatedOffsetBase) / InflatedStride);

    internal static long InflatedOffset(int segmentIndex, int localOffset = 0) =>
        InflatedOffsetBase + (long)segmentIndex * InflatedStride + localOffset;

    /// <summary>Builds the per-table schema dictionary (logical type + field names).</summary>
    internal static byte[] BuildSchemaDictionary(ImmutableArray<LorrovexTypeDescriptor> types)
    {
        using var stream = new MemoryStream();
        // Each type contributes its logical name and then its field names in declaration order, so
        // the same types in the same order must be passed to get identical dictionary bytes.
        foreach (LorrovexTypeDescriptor type in types)
        {
            WriteUtf8(stream, type.LogicalTypeName);
            foreach (LorrovexFieldDescriptor field in type.Fields)
            {
                WriteUtf8(stream, field.NameUtf8);
            }
        }

        return stream.ToArray();
    }

    /// <summary>Compresses a raw v2 segment; keeps it Stored when Brotli does not shrink it.</summary>
    internal static Result<byte[]> TryWrapRawSegment(ReadOnlySpan<byte> raw, ReadOnlySpan<byte> dictionary)
    {
        // A raw segment opens with an 8-byte body count, so anything shorter cannot be a valid
        // segment.
        if (raw.Length < 8)
        {
            return Result.Error<byte[]>(
                new SimpleError("Raw segment too small to compress.", "MDB_DATA_RANGE"));
        }

        // The dictionary is written as a plain prefix of the compressed input, letting Brotli
        // match segment content against schema names; TryInflateEnvelope strips it again by
        // length.
        var input = new byte[dictionary.Length + raw.Length];
        dictionary.CopyTo(input);
        raw.CopyTo(input.AsSpan(dictionary.Length));

        var compressed = new byte[BrotliEncoder.GetMaxCompressedLength(input.Length)];
        // Brotli is kept only if its output, dictionary prefix included, is smaller than the raw
        // segment alone; if compression fails or does not shrink the data, the raw bytes are
        // stored.
        if (BrotliEncoder.TryCompress(input, compressed, out int written, quality: 4, window: 22)
            && written < raw.Length)
        {
            return Result.Success(WriteEnvelope(CodecBrotli, compressed.AsSpan(0, written)));
        }

        return Result.Success(WriteEnvelope(CodecStored, raw));
    }

    /// <summary>Inflates a compressed segment envelope to its raw v2 bytes using the shared dictionary.</summary>
    internal static Result<byte[]> TryInflateEnvelope(ReadOnlySpan<byte> envelope, ReadOnlySpan<byte> dictionary)
    {
        if (envelope.Length < EnvelopeHeaderBytes)
        {
            return Result.Error<byte[]>(
                new SimpleError("Compressed segment envelope is truncated.", "MDB_DATA_RANGE"));
        }

        byte codec = envelope[0];
        uint payloadLength = BinaryPrimitives.ReadUInt32LittleEndian(envelope.Slice(1, 4));
        // The int-plus-uint comparison is evaluated as long, so a huge declared length is rejected
        // here rather than wrapping; once it passes, the length fits in an int for the slice.
        if (envelope.Length < EnvelopeHeaderBytes + payloadLength)
        {
            return Result.Error<byte[]>(
                new SimpleError("Compressed segment payload is truncated.", "MDB_DATA_RANGE"));
        }

        ReadOnlySpan<byte> payload = envelope.Slice(EnvelopeHeaderBytes, (int)payloadLength);
        if (codec == CodecStored)
        {
            return Result.Success(payload.ToArray());
        }

        if (codec != CodecBrotli)
        {
            return Result.Error<byte[]>(
                new SimpleError("Unknown slab segment compression codec.", "MDB_DATA_LAYOUT"));
        }

        // The first guess is eight times the payload, but never less than the dictionary plus
        // eight bytes; for example, a 1000-byte payload with a 200-byte dictionary starts at 8000
        // bytes.
        var buffer = new byte[Math.Max(dictionary.Length + 8, payload.Length * 8)];
        while (true)
        {
            // Failure is taken to mean the buffer was too small, so the loop doubles it and
            // retries until the buffer has reached 256 MiB after a failed attempt.
            if (BrotliDecoder.TryDecompress(payload, buffer, out int written))
            {
                if (written < dictionary.Length)
                {
                    return Result.Error<byte[]>(
                        new SimpleError(
                            "Decompressed segment is smaller than the dictionary prefix.",
                            "MDB_DATA_LAYOUT"));
                }

                // Only the length of the dictionary is stripped, not its content, so a dictionary
                // of a different length silently yields shifted bytes.
                return Result.Success(buffer.AsSpan(dictionary.Length, written - dictionary.Length).ToArray());
            }

            if (buffer.Length >= 256 * 1024 * 1024)
            {
                return Result.Error<byte[]>(
                    new SimpleError("Decompressed segment exceeds the 256 MiB cap.", "MDB_DATA_SIZE"));
            }

            Array.Resize(ref buffer, buffer.Length * 2);
        }
    }

    /// <summary>Walks the back-to-back compressed envelopes to a segment's envelope offset, bounds-checked.</summary>
    internal static Result<long> TrySeekEnvelopeOffset(
        MemoryMappedViewAccessor accessor,
        long fileLengthBytes,
        long dataRegionOffset,
        uint segmentCount,
        int segmentIndex)
    {
        if (segmentIndex < 0 || segmentIndex >= segmentCount)
        {
            return Result.Error<long>(
                new SimpleError("Segment index out of range.", "MDB_DATA_RANGE"));
        }

        // The first 4 bytes of the data region hold the segment count written by
        // TryWriteEnvelopes, so the first envelope starts just after them.
        long cursor = dataRegionOffset + 4;
        var header = new byte[EnvelopeHeaderBytes];
        // Envelopes carry no index, so reaching segment N means reading the headers of all N
        // envelopes before it.
        for (int i = 0; i < segmentIndex; i++)
        {
            if (cursor + EnvelopeHeaderBytes > fileLengthBytes)
            {
                return Result.Error<long>(
                    new SimpleError("Compressed segment header out of range.", "MDB_DATA_RANGE"));
            }

            accessor.ReadArray(cursor, header, 0, EnvelopeHeaderBytes);
            uint payloadLength = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(1, 4));
            long next = cursor + EnvelopeHeaderBytes + payloadLength;
            // The negative test catches an offset that wrapped past long's range.
            if (next > fileLengthBytes || next < 0)
            {
                return Result.Error<long>(
                    new SimpleError("Compressed segment payload extends past file end.", "MDB_DATA_RANGE"));
            }

            cursor = next;
        }

        // The target envelope's own header must also fit before its offset is returned; its
        // payload is checked later by TryReadEnvelope.
        if (cursor + EnvelopeHeaderBytes > fileLengthBytes)
        {
            return Result.Error<long>(
                new SimpleError("Compressed segment header out of range.", "MDB_DATA_RANGE"));
        }

        return Result.Success(cursor);
    }

    /// <summary>Reads one complete envelope (header + payload) out of the mapping.</summary>
    internal static Result<byte[]> TryReadEnvelope(
        MemoryMappedViewAccessor accessor,
        long fileLengthBytes,
        long envelopeOffset)
    {
        if (envelopeOffset + EnvelopeHeaderBytes > fileLengthBytes)
        {
            return Result.Error<byte[]>(
                new SimpleError("Compressed segment header out of range.", "MDB_DATA_RANGE"));
        }

        var header = new byte[EnvelopeHeaderBytes];
        accessor.ReadArray(envelopeOffset, header, 0, EnvelopeHeaderBytes);
        uint payloadLength = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(1, 4));
        // Because the cast sits inside checked, a payload length above int.MaxValue throws
        // OverflowException instead of returning an error result.
        int total = checked(EnvelopeHeaderBytes + (int)payloadLength);
        if (envelopeOffset + total > fileLengthBytes)
        {
            return Result.Error<byte[]>(
                new SimpleError("Compressed segment payload extends past file end.", "MDB_DATA_RANGE"));
        }

        var envelope = new byte[total];
        header.CopyTo(envelope, 0);
        if (payloadLength > 0)
        {
            accessor.ReadArray(envelopeOffset + EnvelopeHeaderBytes, envelope, EnvelopeHeaderBytes, (int)payloadLength);
        }

        return Result.Success(envelope);
    }

    /// <summary>
    /// Writes the segment count and the envelopes to <paramref name="dest"/>, returning the data CRC and byte count.
    /// </summary>
    /// <remarks>
    /// <paramref name="copiedEnvelopesOrNull"/> carries the bytes of envelopes that are copied verbatim
    /// from a prior file, so only the segments without a copied envelope are encoded and compressed.
    /// </remarks>
    internal static Result<(uint DataCrc, long ByteCount)> TryWriteEnvelopes(
        Stream dest,
        byte[][][]? encodedOrNull,
        byte[][]? copiedEnvelopesOrNull,
        ReadOnlySpan<byte> dictionary)
    {
        ArgumentNullException.ThrowIfNull(dest);
        ArgumentNullException.ThrowIfNull(encodedOrNull);
        ArgumentNullException.ThrowIfNull(copiedEnvelopesOrNull);

        if (encodedOrNull.Length != copiedEnvelopesOrNull.Length)
        {
            return Result.Error<(uint, long)>(
                new SimpleError("Encoded/copied segment arrays must align.", "MDB_DATA_LAYOUT"));
        }

        var envelopes = new byte[encodedOrNull.Length][];
        IError? error = null;
        // Only the first error is kept; the lock guards that single assignment, and the volatile
        // read lets later iterations skip work once an error exists.
        var gate = new Lock();
        var dictionaryBytes = dictionary.ToArray();
        // With zero segments the fanout is 0, which is why the degree of parallelism is clamped to
        // at least 1.
        int fanout = Math.Min(Environment.ProcessorCount, encodedOrNull.Length);

        // Brotli-compressing each segment is independent of every other, so fan the work across cores.
        System.Threading.Tasks.Parallel.For(
            0,
            encodedOrNull.Length,
            new System.Threading.Tasks.ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, fanout) },
            t =>
            {
                if (System.Threading.Volatile.Read(ref error) is not null)
                {
                    return;
                }

                // A copied envelope is used exactly as given, with no recompression or check of
                // its contents.
                byte[]? copied = copiedEnvelopesOrNull[t];
                if (copied is not null)
                {
                    envelopes[t] = copied;
                    return;
                }

                // A segment with neither form throws, and Parallel.For surfaces that as an
                // AggregateException rather than an error result.
                byte[][] bodies = encodedOrNull[t]
                    ?? throw new InvalidOperationException(
                        $"Segment {t} has neither encoded bodies nor a copied envelope.");
                byte[] raw = EncodeRawSegment(bodies);
                Result<byte[]> wrapped = TryWrapRawSegment(raw, dictionaryBytes);
                if (!wrapped.IsSuccess(out byte[]? envelope, out IError problem))
                {
                    using (gate.EnterScope())
                    {
                        error ??= problem;
                    }

                    return;
                }

                envelopes[t] = envelope!;
            });
        // Writing starts only after every segment is wrapped, so a compression error leaves dest
        // untouched.
        if (error is not null)
        {
            return Result.Error<(uint, long)>(error);
        }

        try
        {
            // The CRC starts at all ones and is inverted at the end, the standard CRC-32 pre- and
            // post-conditioning, and it covers the count prefix and every envelope in write order.
            uint remainder = uint.MaxValue;
            long written = 0;

            Span<byte> tableCountBuffer = stackalloc byte[4];
            BinaryPrimitives.WriteUInt32LittleEndian(tableCountBuffer, (uint)envelopes.Length);
            Append(tableCountBuffer);
            foreach (byte[] envelope in envelopes)
            {
                Append(envelope);
            }

            return Result.Success((remainder ^ uint.MaxValue, written));

            void Append(ReadOnlySpan<byte> bytes)
            {
                dest.Write(bytes);
                remainder = Hashing.LorrovexIeeeCrc32.Accumulate(remainder, bytes);
                written += bytes.Length;
            }
        }
        catch (IOException io)
        {
            // Only IOException becomes an error result; other exceptions from dest propagate.
            return Result.Error<(uint, long)>(new SimpleError(io.Message, "MDB_CHECKPOINT_IO"));
        }
    }

    /// <summary>Encodes a v2 segment's per-table bodies into the raw v2 wire layout.</summary>
    internal static byte[] EncodeRawSegment(byte[][] bodies)
    {
        // The layout is a uint64 body count followed by a uint32 length and the bytes for each
        // body; for example, bodies of 3 and 5 bytes give 8 + 7 + 9 = 24 bytes.
        int total = 8;
        foreach (byte[] body in bodies)
        {
            total = checked(total + 4 + body.Length);
        }

        var raw = new byte[total];
        BinaryPrimitives.WriteUInt64LittleEndian(raw, (ulong)bodies.Length);
        int cursor = 8;
        foreach (byte[] body in bodies)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(raw.AsSpan(cursor, 4), (uint)body.Length);
            cursor += 4;
            body.CopyTo(raw, cursor);
            cursor += body.Length;
        }

        return raw;
    }

    private static byte[] WriteEnvelope(byte codec, ReadOnlySpan<byte> payload)
    {
        var envelope = new byte[EnvelopeHeaderBytes + payload.Length];
        envelope[0] = codec;
        BinaryPrimitives.WriteUInt32LittleEndian(envelope.AsSpan(1, 4), (uint)payload.Length);
        payload.CopyTo(envelope.AsSpan(EnvelopeHeaderBytes));
        return envelope;
    }

    private static void WriteUtf8(MemoryStream stream, string text)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(text);
        Span<byte> length = stackalloc byte[2];
        // Names longer than 65535 UTF-8 bytes are truncated to that many bytes, and every entry
        // ends with a zero byte after its length-prefixed text.
        BinaryPrimitives.WriteUInt16LittleEndian(length, (ushort)Math.Min(bytes.Length, ushort.MaxValue));
        stream.Write(length);
        stream.Write(bytes.AsSpan(0, Math.Min(bytes.Length, ushort.MaxValue)));
        stream.WriteByte(0);
    }
}
