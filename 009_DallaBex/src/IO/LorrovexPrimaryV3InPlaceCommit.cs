/*
 * Commits an append to a primary file in place. It truncates at the given offset, writes the tail,
 * patches the sequence and schema version into bytes 8–19, and then appends a 4-byte little-endian
 * IEEE CRC-32 footer, sometimes preceded by a 12-byte mid-state record. The file CRC comes from
 * the first available of three sources: a saved seed combined arithmetically, a chunked scan of a
 * stream, or a caller-supplied body CRC. The seed splits the file into bytes 0–7, bytes 20 up to
 * the catalog position, and the rest. ExecuteAsync returns an advanced seed so the next commit can
 * pass it back as its hint.
 */
using System.Buffers.Binary;
using ValmeDor.Hashing;

namespace DallaBex.IO;

/// <summary>
/// Transactional V3 primary commit that updates header7, writes the tail at
/// <paramref name="truncateOffset" />, and rewrites the final IEEE CRC. Does not rewrite the arena
/// prefix and does not use temp-file replacement.
/// </summary>
internal static partial class LorrovexPrimaryV3InPlaceCommit
{
    internal static void Execute(
        string path,
        long truncateOffset,
        ReadOnlySpan<byte> tail,
        ulong sequence,
        uint schemaVersion,
        Action<long, ReadOnlySpan<byte>> writeAt,
        Action<long> setLength,
        Func<uint> computeBodyCrc,
        Func<long> getLength)
    {
        // Forwards with no hint, no CRC stream, no flush callback and a zero arena append length.
        Execute(
            path,
            truncateOffset,
            tail,
            sequence,
            schemaVersion,
            writeAt,
            setLength,
            computeBodyCrc,
            getLength,
            null,
            null,
            null,
            0
        );
    }

    internal static async ValueTask<LorrovexInPlaceCrcState> ExecuteAsync(
        string path,
        long truncateOffset,
        ReadOnlyMemory<byte> tail,
        ulong sequence,
        uint schemaVersion,
        Func<long, ReadOnlyMemory<byte>, CancellationToken, ValueTask> writeAtAsync,
        Action<long> setLength,
        Func<uint> computeBodyCrc,
        Func<long> getLength,
        LorrovexInPlaceCrcState? hint,
        Stream? crcStream,
        Func<CancellationToken, ValueTask>? flushWrittenDataAsync,
        int arenaAppendLength,
        CancellationToken cancellationToken
    )
    {
        ArgumentNullException.ThrowIfNull(path);
        ArgumentNullException.ThrowIfNull(writeAtAsync);
        cancellationToken.ThrowIfCancellationRequested();

        // Truncating first drops the old footer and anything past the body, so the tail lands at
        // exactly truncateOffset.
        setLength(truncateOffset);
        await writeAtAsync(truncateOffset, tail, cancellationToken).ConfigureAwait(false);

        // Bytes 8–15 take the sequence and bytes 16–19 the schema version. This 12-byte patch is
        // exactly the gap between the seed's 8-byte prefix and its mid span.
        byte[] headerPatch = new byte[12];
        BinaryPrimitives.WriteUInt64LittleEndian(headerPatch, sequence);
        BinaryPrimitives.WriteUInt32LittleEndian(headerPatch.AsSpan(8), schemaVersion);
        await writeAtAsync(
                8L,
                headerPatch,
                cancellationToken
            )
            .ConfigureAwait(false);

        uint fileCrc;
        LorrovexInPlaceCrcState seed;
        // Reads no file bytes, but is valid only when the hint's mid span ends exactly at
        // truncateOffset. A seed without a mid span is skipped.
        if (hint is { } crcHint && crcHint.HasMid)
        {
            fileCrc = ComputeFileCrc(crcHint, headerPatch, tail.Span);
            seed = crcHint;
        }
        else if (crcStream is not null)
        {
            (fileCrc, seed) = LorrovexParallelIeeeCrc32.ComputeAndSeed(crcStream, truncateOffset);
        }
        else
        {
            // Last resort: the caller computes the CRC and the seed stays empty, so no mid record
            // is written.
            fileCrc = computeBodyCrc();
            seed = default;
        }

        // Only the first arenaAppendLength tail bytes extend the mid span. A zero or too-large
        // length gives an empty slice, which leaves the mid unchanged.
        ReadOnlyMemory<byte> arenaPrefix =
            arenaAppendLength > 0 && arenaAppendLength <= tail.Length
                ? tail[..arenaAppendLength]
                : default;
        LorrovexInPlaceCrcState persist = seed.HasMid ? AdvanceMid(seed, arenaPrefix.Span) : default;
        // The mid CRC and length are stored as 4 plus 8 bytes and folded into the file CRC by
        // combination, so the footer still covers every byte before it.
        if (persist.HasMid)
        {
            byte[] midPayload = new byte[12];
            BinaryPrimitives.WriteUInt32LittleEndian(midPayload.AsSpan(0), persist.MidCrc);
            BinaryPrimitives.WriteInt64LittleEndian(midPayload.AsSpan(4), persist.MidLength);
            uint midPayloadCrc = LorrovexIeeeCrc32.Compute(midPayload);
            fileCrc = LorrovexIeeeCrc32Combine.Combine(fileCrc, midPayloadCrc, midPayload.Length);
            // getLength() is read at each write, so the record and then the footer land at the
            // current end of file.
            await writeAtAsync(getLength(), midPayload, cancellationToken).ConfigureAwait(false);
            seed = persist;
        }

        byte[] footer = new byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(footer, fileCrc);
        // The footer goes last, so stopping before it leaves a CRC mismatch.
        await writeAtAsync(getLength(), footer, cancellationToken).ConfigureAwait(false);
        // One flush after all writes covers the body, header, mid record and footer together.
        if (flushWrittenDataAsync is not null)
            await flushWrittenDataAsync(cancellationToken).ConfigureAwait(false);
        return seed;
    }

    /// <summary>
    /// Combines the pieces in file order. With MidLength 100, they cover bytes 0–7, 8–19
    /// (header12), 20–119 and 120 onward (tail).
    /// </summary>
    internal static uint ComputeFileCrc(
        LorrovexInPlaceCrcState seed,
        ReadOnlySpan<byte> header12,
        ReadOnlySpan<byte> tail)
    {
        uint headerCrc = LorrovexIeeeCrc32.Compute(header12);
        uint tailCrc = LorrovexIeeeCrc32.Compute(tail);
        return LorrovexIeeeCrc32Combine.Combine(
            LorrovexIeeeCrc32Combine.Combine(
                LorrovexIeeeCrc32Combine.Combine(seed.Prefix8Crc, headerCrc, header12.Length),
                seed.MidCrc,
                seed.MidLength
            ),
            tailCrc,
            tail.Length
        );
    }

    /// <summary>Extends <paramref name="seed" /> with <paramref name="arenaAppend" /> (pure append).</summary>
    internal static LorrovexInPlaceCrcState AdvanceMid(
        LorrovexInPlaceCrcState seed,
        ReadOnlySpan<byte> arenaAppend)
    {
        // An empty append returns the seed as is.
        if (arenaAppend.IsEmpty)
            return seed;

        uint tailCrc = LorrovexIeeeCrc32.Compute(arenaAppend);
        // Example: a 100-byte mid advanced by 30 bytes becomes 130 bytes, with a CRC equal to
        // hashing those 30 bytes after the old mid.
        return seed with
        {
            MidCrc = LorrovexIeeeCrc32Combine.Combine(seed.MidCrc, tailCrc, arenaAppend.Length),
            MidLength = seed.MidLength + arenaAppend.Length,
        };
    }

    internal static LorrovexInPlaceCrcState SeedFromBody(ReadOnlySpan<byte> body, long catalogPos)
    {
        // Returns an empty seed for bodies under 8 bytes or for catalog positions outside 20 to
        // body length. At exactly 20, midLen is 0 and HasMid is false.
        if (body.Length < 8 || catalogPos < 20L || catalogPos > body.Length)
            return default;

        int midLen = checked((int)(catalogPos - 20L));
        return new LorrovexInPlaceCrcState(
            LorrovexIeeeCrc32.Compute(body[..8]),
            LorrovexIeeeCrc32.Compute(body.Slice(20, midLen)),
            midLen
        );
    }

    internal static uint ComputeStreamCrc(Stream stream)
    {
        // catalogPos 0 captures no mid, so only the file CRC matters here.
        var (fileCrc, _) = LorrovexParallelIeeeCrc32.ComputeAndSeed(stream, catalogPos: 0L);
        return fileCrc;
    }

    /// <summary>
    /// Whole-file IEEE CRC plus three-piece seed, without materializing the whole file. Parallel
    /// chunked scan above a size threshold, in-order scan below it. Restores
    /// <see cref="Stream.Position" />.
    /// </summary>
    internal static (uint FileCrc, LorrovexInPlaceCrcState Seed) ComputeStreamCrcAndSeed(Stream stream, long catalogPos)
    {
        return LorrovexParallelIeeeCrc32.ComputeAndSeed(stream, catalogPos);
    }

    /// <summary>
    /// In-order whole-file scan that also captures the rolling seed. Used as the small-file
    /// fallback of the parallel path.
    /// </summary>
    internal static (uint FileCrc, LorrovexInPlaceCrcState Seed) ComputeStreamCrcAndSeedSequential(
        Stream stream,
        long catalogPos)
    {
        ArgumentNullException.ThrowIfNull(stream);

        // The position is saved and restored in finally, so the caller's stream position survives
        // even a failed read.
        long saved = stream.Position;
        try
        {
            // The scan always starts at byte 0, whatever the current position.
            stream.Position = 0;
            // Three CRC registers start at all ones and are inverted at the end: one for the whole
            // file, one for bytes 0–7 and one for bytes 20 to catalogPos.
            uint fileRemainder = 0xFFFF_FFFFu;
            uint prefixRemainder = 0xFFFF_FFFFu;
            uint midRemainder = 0xFFFF_FFFFu;

            const int chunk = 65536;
            byte[] buffer = new byte[chunk];
            long toCheck = stream.Length;
            long pos = 0;
            while (toCheck > 0)
            {
                int want = (int)Math.Min(buffer.Length, toCheck);
                int got = stream.Read(buffer, 0, want);
                if (got <= 0)
                    break;

                ReadOnlySpan<byte> window = buffer.AsSpan(0, got);
                fileRemainder = LorrovexIeeeCrc32.Accumulate(fileRemainder, window);
                AccumulateRange(ref prefixRemainder, window, pos, rangeStart: 0, rangeEnd: 8);
                // No mid is accumulated unless catalogPos exceeds 20.
                if (catalogPos > 20L)
                    AccumulateRange(ref midRemainder, window, pos, rangeStart: 20, rangeEnd: catalogPos);

                pos += got;
                toCheck -= got;
            }

            uint fileCrc = fileRemainder ^ 0xFFFF_FFFFu;
            // The prefix was accumulated, but it is discarded because no mid span exists.
            if (catalogPos <= 20L)
                return (fileCrc, default);

            return (
                fileCrc,
                new LorrovexInPlaceCrcState(
                    prefixRemainder ^ 0xFFFF_FFFFu,
                    midRemainder ^ 0xFFFF_FFFFu,
                    catalogPos - 20L
                )
            );
        }
        finally
        {
            stream.Position = saved;
        }
    }

    /// <summary>
    /// Feeds into remainder only the part of the window inside [rangeStart, rangeEnd). Example: a
    /// window at 0 with the range 20–100 gives localStart 20 and len 80. A window at 65536 for the
    /// same range adds nothing.
    /// </summary>
    private static void AccumulateRange(
        ref uint remainder,
        ReadOnlySpan<byte> window,
        long windowStart,
        long rangeStart,
        long rangeEnd)
    {
        long overlapStart = Math.Max(windowStart, rangeStart);
        long overlapEnd = Math.Min(windowStart + window.Length, rangeEnd);
        if (overlapEnd <= overlapStart)
            return;

        int localStart = (int)(overlapStart - windowStart);
        int len = (int)(overlapEnd - overlapStart);
        remainder = LorrovexIeeeCrc32.Accumulate(remainder, window.Slice(localStart, len));
    }
}
