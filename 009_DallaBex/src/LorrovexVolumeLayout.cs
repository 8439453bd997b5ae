/*
 * Reads and writes the footer that closes a packed volume, whose payload holds the primary,
 * journal, indexes and btree sections back to back from offset zero. The 48-byte footer with
 * 64-bit lengths is tried before the 40-byte one with 32-bit lengths, either from a span or by
 * reading the file's tail. A footer counts only when its magic matches and its four lengths plus
 * the footer size equal the file length. Finish then derives each section's offset, and the CRC
 * helpers check the stored checksum over the payload, streamed from disk or from a buffer.
 */
using System.Buffers;
using System.Buffers.Binary;
using DallaBex.IO;
using ValmeDor.Hashing;

namespace DallaBex;

/// <summary>Packed volume footer: primary + journal + indexes + btree, CRC32 over payload ahead of footer.</summary>
internal readonly struct LorrovexVolumeLayout
{
    internal const int FooterV1 = 40;
    internal const int FooterV2 = 48;
    /// <summary>
    /// One MiB, the amount read at a time when checksumming a payload from disk.
    /// </summary>
    internal const int CopyChunk = 1024 * 1024;

    public LorrovexVolumeLayout(
        long primaryLength,
        long journalOffset,
        long journalLength,
        long indexesOffset,
        long indexesLength,
        long btreeOffset,
        long btreeLength,
        uint crc,
        int footerLength)
    {
        PrimaryLength = primaryLength;
        JournalOffset = journalOffset;
        JournalLength = journalLength;
        IndexesOffset = indexesOffset;
        IndexesLength = indexesLength;
        BtreeOffset = btreeOffset;
        BtreeLength = btreeLength;
        // Footer bytes are excluded, so PayloadLength plus FooterLength equals the file length the
        // readers accepted.
        PayloadLength = primaryLength + journalLength + indexesLength + btreeLength;
        Crc = crc;
        FooterLength = footerLength;
    }

    private static ReadOnlySpan<byte> MagicV1 => "MISHVOL1"u8;

    private static ReadOnlySpan<byte> MagicV2 => "MISHVOL2"u8;

    internal long PrimaryLength { get; }

    internal long JournalOffset { get; }

    internal long JournalLength { get; }

    internal long IndexesOffset { get; }

    internal long IndexesLength { get; }

    internal long BtreeOffset { get; }

    internal long BtreeLength { get; }

    internal long PayloadLength { get; }

    internal uint Crc { get; }

    internal int FooterLength { get; }

    internal static bool TryRead(ReadOnlySpan<byte> raw, out LorrovexVolumeLayout layout)
    {
        // Buffers shorter than 48 bytes pass an empty span, which TryReadV2 rejects on length,
        // leaving only the 40-byte format.
        var tailV2 = raw.Length >= FooterV2 ? raw[^FooterV2..] : default;
        if (TryReadV2(tailV2, raw.Length, out layout))
        {
            return true;
        }

        var tailV1 = raw.Length >= FooterV1 ? raw[^FooterV1..] : default;
        return TryReadV1(tailV1, raw.Length, out layout);
    }

    internal static bool TryReadFromTail(
        IFileAccessPort files,
        IRandomAccessFilePort random,
        string primaryPath,
        out LorrovexVolumeLayout layout)
    {
        layout = default;
        var fileLength = files.GetFileLengthBytes(primaryPath);
        if (fileLength < FooterV1)
        {
            return false;
        }

        // Reads at most 48 bytes from the end; a file of 40 to 47 bytes is tried only as the
        // 40-byte format.
        var footerMax = (int)Math.Min(fileLength, FooterV2);
        var scratch = new byte[footerMax];
        random.ReadAt(primaryPath, fileLength - footerMax, scratch);
        if (footerMax >= FooterV2 && TryReadV2(scratch.AsSpan(footerMax - FooterV2), fileLength, out layout))
        {
            return true;
        }

        return TryReadV1(scratch.AsSpan(footerMax - FooterV1), fileLength, out layout);
    }

    internal static byte[] BuildV2(long primaryLen, long journalLen, long indexesLen, long btreeLen, uint crc)
    {
        var tail = new byte[FooterV2];
        // Layout: four lengths at offsets 0, 8, 16 and 24, CRC at 32, bytes 36 to 39 left zero,
        // magic at 40.
        BinaryPrimitives.WriteInt64LittleEndian(tail, primaryLen);
        BinaryPrimitives.WriteInt64LittleEndian(tail.AsSpan(8), journalLen);
        BinaryPrimitives.WriteInt64LittleEndian(tail.AsSpan(16), indexesLen);
        BinaryPrimitives.WriteInt64LittleEndian(tail.AsSpan(24), btreeLen);
        BinaryPrimitives.WriteUInt32LittleEndian(tail.AsSpan(32), crc);
        MagicV2.CopyTo(tail.AsSpan(FooterV1));
        return tail;
    }

    internal static bool VerifyPayloadCrc(IRandomAccessFilePort random, string path, long payloadLength, uint expected)
    {
        // Starts from all ones and inverts at the end; an empty payload skips the loop and matches
        // only an expected value of zero.
        var hash = uint.MaxValue;
        var buf = ArrayPool<byte>.Shared.Rent(CopyChunk);
        try
        {
            var remaining = payloadLength;
            var offset = 0L;
            while (remaining > 0)
            {
                // The pool may return a larger array, so only the first take bytes are read and
                // hashed.
                var take = (int)Math.Min(CopyChunk, remaining);
                random.ReadAt(path, offset, buf.AsSpan(0, take));
                hash = LorrovexIeeeCrc32.Accumulate(hash, buf.AsSpan(0, take));
                offset += take;
                remaining -= take;
            }
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buf);
        }

        return (hash ^ uint.MaxValue) == expected;
    }

    internal static bool VerifyBufferCrc(ReadOnlySpan<byte> raw, in LorrovexVolumeLayout layout)
    {
        if (raw.Length < layout.FooterLength)
        {
            return false;
        }

        // Hashes everything ahead of the footer, which equals the payload when raw is the whole
        // file the layout came from.
        return LorrovexIeeeCrc32.Compute(raw[..^layout.FooterLength]) == layout.Crc;
    }

    private static bool TryReadV2(ReadOnlySpan<byte> tail, long fileLength, out LorrovexVolumeLayout layout)
    {
        layout = default;
        if (tail.Length < FooterV2 || !tail[FooterV1..].StartsWith(MagicV2))
        {
            return false;
        }

        var primaryLen = BinaryPrimitives.ReadInt64LittleEndian(tail);
        var journalLen = BinaryPrimitives.ReadInt64LittleEndian(tail[8..]);
        var indexesLen = BinaryPrimitives.ReadInt64LittleEndian(tail[16..]);
        var btreeLen = BinaryPrimitives.ReadInt64LittleEndian(tail[24..]);
        // Example: lengths 1000, 200, 50 and 0 are accepted only for a 1298-byte file, 1250 plus
        // 48.
        if (primaryLen < 0 || journalLen < 0 || indexesLen < 0 || btreeLen < 0
            || primaryLen + journalLen + indexesLen + btreeLen + FooterV2 != fileLength)
        {
            return false;
        }

        var crc = BinaryPrimitives.ReadUInt32LittleEndian(tail[32..]);
        layout = Finish(primaryLen, journalLen, indexesLen, btreeLen, crc, FooterV2);
        return true;
    }

    private static bool TryReadV1(ReadOnlySpan<byte> tail, long fileLength, out LorrovexVolumeLayout layout)
    {
        layout = default;
        // This footer holds four 32-bit lengths in bytes 0 to 15, the CRC at 16 and the magic at
        // 24.
        if (tail.Length < FooterV1 || !tail[24..].StartsWith(MagicV1))
        {
            return false;
        }

        var primaryLen = BinaryPrimitives.ReadInt32LittleEndian(tail);
        var journalLen = BinaryPrimitives.ReadInt32LittleEndian(tail[4..]);
        var metaLen = BinaryPrimitives.ReadInt32LittleEndian(tail[8..]);
        var blobLen = BinaryPrimitives.ReadInt32LittleEndian(tail[12..]);
        if (primaryLen < 0 || journalLen < 0 || metaLen < 0 || blobLen < 0
            || (long)primaryLen + journalLen + metaLen + blobLen + FooterV1 != fileLength)
        {
            return false;
        }

        var crc = BinaryPrimitives.ReadUInt32LittleEndian(tail[16..]);
        layout = Finish(primaryLen, journalLen, metaLen, blobLen, crc, FooterV1);
        return true;
    }

    private static LorrovexVolumeLayout Finish(
        long primaryLen,
        long journalLen,
        long indexesLen,
        long btreeLen,
        uint crc,
        int footer)
    {
        // Sections are contiguous: for lengths 1000, 200 and 50, the journal starts at 1000,
        // indexes at 1200 and the btree at 1250.
        return new LorrovexVolumeLayout(
            primaryLen,
            primaryLen,
            journalLen,
            primaryLen + journalLen,
            indexesLen,
            primaryLen + journalLen + indexesLen,
            btreeLen,
            crc,
            footer);
    }
}
