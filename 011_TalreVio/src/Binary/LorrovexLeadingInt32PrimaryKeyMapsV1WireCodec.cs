/*
 * Encodes and decodes a framed binary section that maps type-name strings to arrays of Int32 keys,
 * and reads keys out of a row-count-prefixed segment of length-prefixed records. TryComposeSection
 * builds the payload, and WrapSection puts a 20-byte header in front of it. The header holds the
 * magic, version, payload length and the payload's CRC32. TryLoad checks that header field by
 * field before TryReadMaps parses the payload. Most malformed input comes back as a fatal error
 * result with code MDB_PK_MAPS, while null arguments throw. LooksLikeSection is a cheap probe that
 * checks only the magic prefix.
 */
using System.Buffers.Binary;
using System.Text;
using TalreVio.Binary;
using TalreVio.Hashing;
using Robotico.Result;
using Robotico.Result.Errors;

namespace TalreVio.Binary;

/// <summary>
/// Leading PK map section wire layout: magic / version / payload length / CRC32 / payload.
/// </summary>
internal static class LorrovexLeadingInt32PrimaryKeyMapsSectionConstants
{
    /// <summary>
    /// The magic fills bytes 0 to 7; the version follows at 8, the payload length at 12 and the CRC
    /// at 16.
    /// </summary>
    internal const int MagicLength = 8;

    internal const uint SectionVersion = 1;

    /// <summary>
    /// 20 = 8 magic + 4 version + 4 payload length + 4 CRC; the payload starts right after.
    /// </summary>
    internal const int SectionHeaderByteLength = 20;

    internal static ReadOnlySpan<byte> MagicAscii => "PKMAPS01"u8;
}

/// <summary>
/// Binary codec for per-type leading Int32 PK map sections persisted between mmap mount reloads.
/// </summary>
internal static class LorrovexLeadingInt32PrimaryKeyMapsV1WireCodec
{
    /// <summary>
    /// Payload layout: a map count, then for each map a UTF-8 name with a 4-byte byte-length
    /// prefix, a key count and the keys, all little-endian. For example, one map "A" with keys [5]
    /// gives a 17-byte payload (4 + 4 + 1 + 4 + 4) and a 37-byte section. A null entry throws
    /// instead of returning an error.
    /// </summary>
    internal static Result<byte[]> TryComposeSection(IReadOnlyList<(string Type, int[] Keys)> maps)
    {
        ArgumentNullException.ThrowIfNull(maps);

        using var payload = new MemoryStream();
        // One scratch buffer is reused for the map count and for every length and count prefix.
        Span<byte> scratchU32 = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(scratchU32, (uint)maps.Count);
        payload.Write(scratchU32);

        Span<byte> scratchI32 = stackalloc byte[4];
        foreach (var (typeName, keys) in maps)
        {
            if (typeName is null || keys is null)
            {
                throw new ArgumentNullException(nameof(maps), "Each Int32 PK map entry must have a type name and a key array.");
            }

            // The prefix is the UTF-8 byte count, not the character count, so "é" writes a length
            // of 2.
            var utf8 = Encoding.UTF8.GetBytes(typeName);
            BinaryPrimitives.WriteUInt32LittleEndian(scratchU32, (uint)utf8.Length);
            payload.Write(scratchU32);
            payload.Write(utf8);

            BinaryPrimitives.WriteUInt32LittleEndian(scratchU32, (uint)keys.Length);
            payload.Write(scratchU32);
            // Each key takes exactly 4 bytes, which is what lets the reader check the whole key
            // block with keyCount * 4.
            foreach (var key in keys)
            {
                BinaryPrimitives.WriteInt32LittleEndian(scratchI32, key);
                payload.Write(scratchI32);
            }
        }

        return WrapSection(payload.ToArray());
    }

    /// <summary>
    /// The checks run in a fixed order, and each one guards the reads after it. The span must hold
    /// 20 bytes before offsets 8, 12 and 16 are read, and the CRC is checked only after the exact
    /// length check.
    /// </summary>
    internal static Result<Dictionary<string, int[]>> TryLoad(ReadOnlySpan<byte> sectionBytes)
    {
        if (sectionBytes.Length < LorrovexLeadingInt32PrimaryKeyMapsSectionConstants.SectionHeaderByteLength)
        {
            return Result.Error<Dictionary<string, int[]>>(
                new SimpleError(
                    "Int32 PK map section header too small.",
                    "MDB_PK_MAPS",
                    ErrorSeverity.Fatal));
        }

        var magic = sectionBytes[..LorrovexLeadingInt32PrimaryKeyMapsSectionConstants.MagicLength];
        if (!magic.SequenceEqual(LorrovexLeadingInt32PrimaryKeyMapsSectionConstants.MagicAscii))
        {
            return Result.Error<Dictionary<string, int[]>>(
                new SimpleError(
                    "Int32 PK map section magic mismatch.",
                    "MDB_PK_MAPS",
                    ErrorSeverity.Fatal));
        }

        var version = BinaryPrimitives.ReadUInt32LittleEndian(sectionBytes[8..]);
        if (version != LorrovexLeadingInt32PrimaryKeyMapsSectionConstants.SectionVersion)
        {
            return Result.Error<Dictionary<string, int[]>>(
                new SimpleError(
                    "Unsupported Int32 PK map section version.",
                    "MDB_PK_MAPS",
                    ErrorSeverity.Fatal));
        }

        // The declared length is kept as a long, so a length above int.MaxValue fails the length
        // check below as an error.
        long payloadLength = BinaryPrimitives.ReadUInt32LittleEndian(sectionBytes[12..]);
        var declaredCrc = BinaryPrimitives.ReadUInt32LittleEndian(sectionBytes[16..]);
        // The section must be exactly header plus payload, so bytes past the declared payload are
        // rejected here rather than ignored.
        if (sectionBytes.Length != LorrovexLeadingInt32PrimaryKeyMapsSectionConstants.SectionHeaderByteLength + payloadLength)
        {
            return Result.Error<Dictionary<string, int[]>>(
                new SimpleError(
                    "Int32 PK map section length mismatch.",
                    "MDB_PK_MAPS",
                    ErrorSeverity.Fatal));
        }

        // The equality above bounds payloadLength by the span length, so this int cast cannot
        // truncate.
        var payload = sectionBytes.Slice(LorrovexLeadingInt32PrimaryKeyMapsSectionConstants.SectionHeaderByteLength, (int)payloadLength);
        // The CRC covers only the payload bytes, not the header.
        if (LorrovexIeeeCrc32.Compute(payload) != declaredCrc)
        {
            return Result.Error<Dictionary<string, int[]>>(
                new SimpleError(
                    "Int32 PK map section CRC mismatch.",
                    "MDB_PK_MAPS",
                    ErrorSeverity.Fatal));
        }

        return TryReadMaps(payload);
    }

    /// <summary>
    /// A true result only means the first 8 bytes match the magic; version, length and CRC are
    /// still unchecked until TryLoad.
    /// </summary>
    internal static bool LooksLikeSection(ReadOnlySpan<byte> leadingBytes)
    {
        return leadingBytes.Length >= LorrovexLeadingInt32PrimaryKeyMapsSectionConstants.MagicLength
            && leadingBytes[..LorrovexLeadingInt32PrimaryKeyMapsSectionConstants.MagicLength]
                .SequenceEqual(LorrovexLeadingInt32PrimaryKeyMapsSectionConstants.MagicAscii);
    }

    /// <summary>
    /// Expected layout: an 8-byte little-endian row count, then for each row a 4-byte record length
    /// followed by that many record bytes. The first 4 record bytes are read as the key. For
    /// example, a count of 2 and records of 6 and 4 bytes span 8 + (4 + 6) + (4 + 4) = 26 bytes.
    /// Any bytes after the last record are not checked.
    /// </summary>
    internal static Result TryFillKeysFromRawSlabV2Segment(ReadOnlySpan<byte> rawSegment, int[] destination)
    {
        ArgumentNullException.ThrowIfNull(destination);

        if (rawSegment.Length < 8)
        {
            return Result.Error(
                new SimpleError(
                    "Copied SlabV2 segment missing row count.",
                    "MDB_PK_MAPS",
                    ErrorSeverity.Fatal));
        }

        var declaredRowCount = BinaryPrimitives.ReadUInt64LittleEndian(rawSegment);
        // The destination must be sized in advance to match the segment's row count exactly.
        if (declaredRowCount != (ulong)destination.Length)
        {
            return Result.Error(
                new SimpleError(
                    "Copied SlabV2 segment row count mismatch.",
                    "MDB_PK_MAPS",
                    ErrorSeverity.Fatal));
        }

        var scanOffset = 8;
        for (var i = 0; i < destination.Length; i++)
        {
            if (rawSegment.Length < scanOffset + 4)
            {
                return Result.Error(
                    new SimpleError(
                        "Copied SlabV2 segment truncated at length prefix.",
                        "MDB_PK_MAPS",
                        ErrorSeverity.Fatal));
            }

            var recordTotal = BinaryPrimitives.ReadUInt32LittleEndian(rawSegment[scanOffset..]);
            scanOffset += 4;
            // A record shorter than 4 bytes cannot hold the Int32 key. int + uint is computed as
            // long here, so a huge recordTotal cannot wrap the bound.
            if (recordTotal < 4 || rawSegment.Length < scanOffset + recordTotal)
            {
                return Result.Error(
                    new SimpleError(
                        "Copied SlabV2 segment truncated at Int32 PK.",
                        "MDB_PK_MAPS",
                        ErrorSeverity.Fatal));
            }

            destination[i] = BinaryPrimitives.ReadInt32LittleEndian(rawSegment[scanOffset..]);
            // The offset advances past the whole record, skipping whatever follows the key inside
            // it.
            scanOffset += (int)recordTotal;
        }

        return Result.Success();
    }

    /// <summary>
    /// Walks the payload with a running offset, checking before each read that enough bytes remain.
    /// </summary>
    private static Result<Dictionary<string, int[]>> TryReadMaps(ReadOnlySpan<byte> payload)
    {
        // Even a section with zero maps has the 4-byte map count.
        if (payload.Length < 4)
        {
            return Result.Error<Dictionary<string, int[]>>(
                new SimpleError(
                    "Int32 PK map payload empty.",
                    "MDB_PK_MAPS",
                    ErrorSeverity.Fatal));
        }

        var offset = 0;
        var mapCount = BinaryPrimitives.ReadUInt32LittleEndian(payload[offset..]);
        offset += 4;

        // If a type name appears twice, the later key array replaces the earlier one.
        var maps = new Dictionary<string, int[]>(StringComparer.Ordinal);
        for (var mapIndex = 0U; mapIndex < mapCount; mapIndex++)
        {
            if (payload.Length < offset + 4)
            {
                return Result.Error<Dictionary<string, int[]>>(
                    new SimpleError(
                        "Int32 PK map type name truncated.",
                        "MDB_PK_MAPS",
                        ErrorSeverity.Fatal));
            }

            // A length above int.MaxValue throws OverflowException here instead of returning an
            // error result.
            var typeNameLength = checked((int)BinaryPrimitives.ReadUInt32LittleEndian(payload[offset..]));
            offset += 4;
            // This also reserves the 4-byte key count that follows the name, so the read after the
            // name stays in range.
            if (payload.Length < offset + typeNameLength + 4)
            {
                return Result.Error<Dictionary<string, int[]>>(
                    new SimpleError(
                        "Int32 PK map type name truncated.",
                        "MDB_PK_MAPS",
                        ErrorSeverity.Fatal));
            }

            var typeName = Encoding.UTF8.GetString(payload.Slice(offset, typeNameLength));
            offset += typeNameLength;

            var keyCount = checked((int)BinaryPrimitives.ReadUInt32LittleEndian(payload[offset..]));
            offset += 4;
            // The whole key block is checked once, up front, so the loop below reads without
            // further bounds checks.
            if (payload.Length < offset + (keyCount * 4))
            {
                return Result.Error<Dictionary<string, int[]>>(
                    new SimpleError(
                        "Int32 PK map keys truncated.",
                        "MDB_PK_MAPS",
                        ErrorSeverity.Fatal));
            }

            var keys = new int[keyCount];
            for (var k = 0; k < keyCount; k++)
            {
                keys[k] = BinaryPrimitives.ReadInt32LittleEndian(payload[offset..]);
                offset += 4;
            }

            maps[typeName] = keys;
        }

        // Every payload byte must be consumed by the declared maps; leftovers are an error.
        if (offset != payload.Length)
        {
            return Result.Error<Dictionary<string, int[]>>(
                new SimpleError(
                    "Int32 PK map payload trailing bytes.",
                    "MDB_PK_MAPS",
                    ErrorSeverity.Fatal));
        }

        return Result.Success(maps);
    }

    /// <summary>
    /// The CRC is computed over the payload alone, and the header then matches the layout TryLoad
    /// reads.
    /// </summary>
    private static Result<byte[]> WrapSection(byte[] payloadBytes)
    {
        var crc = LorrovexIeeeCrc32.Compute(payloadBytes);
        var section = new byte[LorrovexLeadingInt32PrimaryKeyMapsSectionConstants.SectionHeaderByteLength + payloadBytes.Length];
        LorrovexLeadingInt32PrimaryKeyMapsSectionConstants.MagicAscii.CopyTo(section.AsSpan(0, LorrovexLeadingInt32PrimaryKeyMapsSectionConstants.MagicLength));
        BinaryPrimitives.WriteUInt32LittleEndian(section.AsSpan(8), LorrovexLeadingInt32PrimaryKeyMapsSectionConstants.SectionVersion);
        BinaryPrimitives.WriteUInt32LittleEndian(section.AsSpan(12), (uint)payloadBytes.Length);
        BinaryPrimitives.WriteUInt32LittleEndian(section.AsSpan(16), crc);
        payloadBytes.CopyTo(section.AsSpan(LorrovexLeadingInt32PrimaryKeyMapsSectionConstants.SectionHeaderByteLength));
        return Result.Success(section);
    }
}
