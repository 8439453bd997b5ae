namespace DallaBex.IO;

/// <summary>
/// Parallel IEEE CRC-32 over a chunked file read via <c>Parallel.For</c>, merging per-chunk
/// CRCs in ascending offset order so the file CRC and <c>MidCrc</c> seed are bit-for-bit the same
/// as a single in-order scan. Chunk CRCs are independent, so reads fan out across every core and
/// only the O(chunk count) merge is serialized.
/// </summary>
internal static class LorrovexParallelIeeeCrc32
{
    /// <summary>Below this body size the parallel orchestration overhead dominates; fall back.</summary>
    internal const int SequentialThresholdBytes = 256 * 1024;

    /// <summary>Fixed chunk size so the result does not vary with parallelism degree.</summary>
    internal const int ChunkBytes = 256 * 1024;

    /// <summary>Seekable stream seeded path; returns the whole-file CRC and <see cref="LorrovexInPlaceCrcState"/>.</summary>
    internal static (uint FileCrc, LorrovexInPlaceCrcState Seed) ComputeAndSeed(Stream stream, long catalogPos)
    {
        // Streams that cannot seek, or are shorter than the threshold, take the in-order scan,
        // which produces the same CRC and seed.
        ArgumentNullException.ThrowIfNull(stream);
        if (!stream.CanSeek || stream.Length < SequentialThresholdBytes)
            return LorrovexPrimaryV3InPlaceCommit.ComputeStreamCrcAndSeedSequential(stream, catalogPos);

        long saved = stream.Position;
        try
        {
            long length = stream.Length;
            // Each buffer is a fixed ChunkBytes, so the degree changes only how many chunks are
            // read per round, never where chunk boundaries fall or the final CRC.
            int degree = Math.Max(1, Environment.ProcessorCount);
            var buffers = new byte[degree][];
            for (int i = 0; i < degree; i++)
                buffers[i] = new byte[ChunkBytes];
            var lens = new int[degree];
            var partCrc = new uint[degree];
            var midCrc = new uint[degree];
            var midLen = new int[degree];

            uint fileRemainder = 0;
            bool fileAccumulated = false;
            uint midCombined = 0;
            long midTotal = 0;
            bool midAccumulated = false;
            uint prefixCrc = 0;
            bool prefixCaptured = false;

            stream.Position = 0;
            long pos = 0;
            while (pos < length)
            {
                int parts = 0;
                // Reads stay sequential on the one stream; only the hashing below runs in
                // parallel.
                for (int i = 0; i < degree && pos < length; i++)
                {
                    int want = (int)Math.Min(buffers[i].Length, length - pos);
                    int got = stream.Read(buffers[i], 0, want);
                    if (got <= 0)
                        break;

                    lens[i] = got;
                    // The 8-byte prefix is captured only when the very first read returns at least
                    // 8 bytes. A shorter first read leaves prefixCrc at 0 even if a mid range is
                    // later recorded.
                    if (!prefixCaptured && pos == 0 && got >= 8)
                    {
                        // First read started at byte 0, so its first 8 bytes are the arena prefix.
                        // CRC them from the buffer already held.
                        prefixCrc = ValmeDor.Hashing.LorrovexIeeeCrc32.Compute(buffers[i].AsSpan(0, 8));
                        prefixCaptured = true;
                    }

                    long chunkStart = pos;
                    pos += got;
                    parts++;

                    // Mid slices cover bytes 20 up to catalogPos and are hashed here on the
                    // reading thread, one slice per chunk.
                    CaptureMidSlice(
                        buffers[i],
                        got,
                        chunkStart,
                        catalogPos,
                        out midCrc[i],
                        out midLen[i]
                    );
                }

                if (parts == 0)
                    break;

                int batch = parts;
                // Each iteration writes only its own partCrc slot, so no locking is needed.
                Parallel.For(
                    0,
                    batch,
                    new ParallelOptions { MaxDegreeOfParallelism = degree },
                    i => partCrc[i] = ValmeDor.Hashing.LorrovexIeeeCrc32.Compute(
                        buffers[i].AsSpan(0, lens[i]))
                );

                // Merging in ascending chunk order makes the combined CRC match a single pass. For
                // example, 3 chunks of 256 KiB combine as ((c0,c1),c2).
                for (int i = 0; i < batch; i++)
                {
                    fileRemainder = fileAccumulated
                        ? LorrovexIeeeCrc32Combine.Combine(fileRemainder, partCrc[i], lens[i])
                        : partCrc[i];
                    fileAccumulated = true;

                    if (midLen[i] > 0)
                    {
                        midCombined = midAccumulated
                            ? LorrovexIeeeCrc32Combine.Combine(midCombined, midCrc[i], midLen[i])
                            : midCrc[i];
                        midTotal += midLen[i];
                        midAccumulated = true;
                    }
                }
            }

            // With an empty stream, the result is the CRC of zero bytes and no seed.
            if (!fileAccumulated)
                return (ValmeDor.Hashing.LorrovexIeeeCrc32.Compute([]), default);

            uint fileFinal = fileRemainder;
            if (!midAccumulated)
                return (fileFinal, default);

            // midTotal is catalogPos - 20 only when the stream reaches catalogPos; a shorter
            // stream gives a shorter MidLength.
            return (fileFinal, new LorrovexInPlaceCrcState(prefixCrc, midCombined, midTotal));
        }
        finally
        {
            // Position is restored even on failure, so a caller's cursor survives the scan.
            stream.Position = saved;
        }
    }

    private static void CaptureMidSlice(
        byte[] buffer,
        int length,
        long chunkStart,
        long catalogPos,
        out uint sliceCrc,
        out int sliceLen)
    {
        sliceCrc = 0;
        sliceLen = 0;
        // Bytes 8 to 19 are the header patch that is rewritten on every commit, so they are left
        // out of the mid range and re-hashed per commit instead.
        if (catalogPos <= 20L)
            return;

        long midStart = Math.Max(chunkStart, 20L);
        long midEnd = Math.Min(chunkStart + length, catalogPos);
        if (midEnd <= midStart)
            return;

        // Both casts are bounded by the chunk length, which is an int.
        int localStart = (int)(midStart - chunkStart);
        sliceLen = (int)(midEnd - midStart);
        sliceCrc = ValmeDor.Hashing.LorrovexIeeeCrc32.Compute(
            buffer.AsSpan(localStart, sliceLen));
    }
}
