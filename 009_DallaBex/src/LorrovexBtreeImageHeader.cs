/*
 * Holds, writes and reads the fixed 64-byte header at the start of a paged B+tree image file. The
 * header contains the ASCII tag MBPT, a format version, root page, page count, generation,
 * sequence and previous root, all little-endian. Build always writes version 2, while TryParse and
 * ThrowIfNotMbpt accept versions 1 and 2, and version 1 headers report PrevRoot as -1. TryLoad
 * reads the header through IRandomAccessFilePort and also checks that the file is long enough for
 * every page.
 */
using System.Buffers.Binary;
using DallaBex.IO;

namespace DallaBex;

/// <summary>64-byte MBPT header for paged B+tree snapshot images (v1 split, v2 add prevRoot).</summary>
internal readonly struct LorrovexBtreeImageHeader
{
    public LorrovexBtreeImageHeader(
        int formatVersion,
        int root,
        int pageCount,
        int generation,
        ulong sequence,
        int prevRoot)
    {
        FormatVersion = formatVersion;
        Root = root;
        PageCount = pageCount;
        Generation = generation;
        Sequence = sequence;
        PrevRoot = prevRoot;
    }

    internal int FormatVersion { get; }

    internal int Root { get; }

    internal int PageCount { get; }

    internal int Generation { get; }

    internal ulong Sequence { get; }

    internal int PrevRoot { get; }

    /// <summary>
    /// Offsets: tag 0–3, version 4, root 8, page count 12, generation 16, sequence 20–27, previous
    /// root 28; bytes 32–63 stay zero.
    /// </summary>
    internal static byte[] Build(
        int root,
        int pageCount,
        int generation,
        ulong sequence,
        int prevRoot)
    {
        var header = new byte[64];
        "MBPT"u8.CopyTo(header);
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(4), 2);
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(8), root);
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(12), pageCount);
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(16), generation);
        BinaryPrimitives.WriteUInt64LittleEndian(header.AsSpan(20), sequence);
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(28), prevRoot);
        return header;
    }

    internal static bool TryParse(
        ReadOnlySpan<byte> bytes,
        out LorrovexBtreeImageHeader header)
    {
        header = default;
        if (bytes.Length < 64 || !bytes[..4].SequenceEqual("MBPT"u8))
        {
            return false;
        }

        var version = BinaryPrimitives.ReadInt32LittleEndian(bytes[4..]);
        if (version is < 1 or > 2)
        {
            return false;
        }

        var root = BinaryPrimitives.ReadInt32LittleEndian(bytes[8..]);
        var pageCount = BinaryPrimitives.ReadInt32LittleEndian(bytes[12..]);
        var generation = BinaryPrimitives.ReadInt32LittleEndian(bytes[16..]);
        var sequence = BinaryPrimitives.ReadUInt64LittleEndian(bytes[20..]);
        // Version 1 headers carry no previous-root field, so -1 is reported for them.
        var prevRoot = version >= 2
            ? BinaryPrimitives.ReadInt32LittleEndian(bytes[28..])
            : -1;

        header = new LorrovexBtreeImageHeader(version, root, pageCount, generation, sequence, prevRoot);
        return true;
    }

    /// <summary>
    /// Throws instead of returning false: CorruptSnapshotEnvelope for a short span or a wrong tag,
    /// and UnsupportedSnapshotFormatVersion for a version outside 1–2; the remaining fields are not
    /// read.
    /// </summary>
    internal static void ThrowIfNotMbpt(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length < 64 || !bytes[..4].SequenceEqual("MBPT"u8))
        {
            throw new LorrovexPersistenceException(
                LorrovexPersistenceErrorCode.CorruptSnapshotEnvelope,
                "Not an MBPT B+tree image.");
        }

        var version = BinaryPrimitives.ReadInt32LittleEndian(bytes[4..]);
        if (version is < 1 or > 2)
        {
            throw new LorrovexPersistenceException(
                LorrovexPersistenceErrorCode.UnsupportedSnapshotFormatVersion,
                $"Unsupported MBPT version {version}.");
        }
    }

    /// <summary>True when the file starts with a valid MBPT header and is long enough for all its pages.</summary>
    internal static bool TryLoad(IRandomAccessFilePort files, string path, out LorrovexBtreeImageHeader header)
    {
        header = default;
        // A missing file, or one shorter than the header, gives false rather than an exception.
        if (!files.FileExists(path) || files.GetFileLengthBytes(path) < 64)
        {
            return false;
        }

        var headerBytes = new byte[64];
        files.ReadAt(path, 0, headerBytes);
        if (!TryParse(headerBytes, out header))
        {
            return false;
        }

        // Pages are 4096 bytes each after the 64-byte header; e.g. PageCount 3 needs at least 64 +
        // 12288 = 12352 bytes. The long literal keeps the product out of int range, and extra
        // trailing bytes are accepted.
        var expectedLength = 64 + header.PageCount * 4096L;
        return files.GetFileLengthBytes(path) >= expectedLength;
    }
}
