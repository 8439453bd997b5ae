using System.Buffers.Binary;
using ValmeDor.Hashing;

namespace DallaBex.IO;

internal static partial class LorrovexPrimaryV3InPlaceCommit
{
    /// <summary>
    /// Synchronous twin of <see cref="ExecuteAsync"/>: truncate, tail, header patch, optional mid
    /// record, footer CRC, then flush. Returns the persisted CRC seed for the next append.
    /// </summary>
    internal static LorrovexInPlaceCrcState Execute(
        string path,
        long truncateOffset,
        ReadOnlySpan<byte> tail,
        ulong sequence,
        uint schemaVersion,
        Action<long, ReadOnlySpan<byte>> writeAt,
        Action<long> setLength,
        Func<uint> computeBodyCrc,
        Func<long> getLength,
        LorrovexInPlaceCrcState? hint,
        Stream? crcStream = null,
        Action? flushWrittenData = null,
        int arenaAppendLength = 0)
    {
        ArgumentNullException.ThrowIfNull(path);
        ArgumentNullException.ThrowIfNull(writeAt);

        // Same order as the async path: the footer lands last, so a crash before it leaves a CRC
        // mismatch rather than a file that looks valid.
        setLength(truncateOffset);
        writeAt(truncateOffset, tail);

        byte[] headerPatch = new byte[12];
        BinaryPrimitives.WriteUInt64LittleEndian(headerPatch, sequence);
        BinaryPrimitives.WriteUInt32LittleEndian(headerPatch.AsSpan(8), schemaVersion);
        writeAt(8L, headerPatch);

        uint fileCrc;
        LorrovexInPlaceCrcState seed;
        if (hint is { } crcHint && crcHint.HasMid)
        {
            fileCrc = ComputeFileCrc(crcHint, headerPatch, tail);
            seed = crcHint;
        }
        else if (crcStream is not null)
        {
            (fileCrc, seed) = LorrovexParallelIeeeCrc32.ComputeAndSeed(crcStream, truncateOffset);
        }
        else
        {
            fileCrc = computeBodyCrc();
            seed = default;
        }

        ReadOnlySpan<byte> arenaPrefix =
            arenaAppendLength > 0 && arenaAppendLength <= tail.Length
                ? tail[..arenaAppendLength]
                : default;
        LorrovexInPlaceCrcState persist = seed.HasMid ? AdvanceMid(seed, arenaPrefix) : default;
        if (persist.HasMid)
        {
            byte[] midPayload = new byte[12];
            BinaryPrimitives.WriteUInt32LittleEndian(midPayload.AsSpan(0), persist.MidCrc);
            BinaryPrimitives.WriteInt64LittleEndian(midPayload.AsSpan(4), persist.MidLength);
            uint midPayloadCrc = LorrovexIeeeCrc32.Compute(midPayload);
            fileCrc = LorrovexIeeeCrc32Combine.Combine(fileCrc, midPayloadCrc, midPayload.Length);
            writeAt(getLength(), midPayload);
            seed = persist;
        }

        byte[] footer = new byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(footer, fileCrc);
        writeAt(getLength(), footer);
        flushWrittenData?.Invoke();
        return seed;
    }
}
