/*
 * Writes and validates the type cardinality section. The section is a 20-byte header followed by
 * one little-endian u64 count per schema type. The header holds an 8-byte ASCII magic, a u32
 * version, a u32 payload length and a u32 CRC-32 of the payload. TryComposeSection serializes the
 * counts in the given order and prepends the header. TryValidateAndExtractCounts checks the header
 * fields in turn, then the payload size against the expected type count, then the CRC, and finally
 * decodes the counts into a new array.
 */
using System.Buffers.Binary;
using TalreVio.Hashing;
using Robotico.Result;
using Robotico.Result.Errors;

namespace TalreVio.Binary;

internal static class LorrovexTypeCardinalitySectionConstants
{
    internal const int MagicLength = 8;
    internal const uint SectionVersion = 1;
    internal const int SectionHeaderByteLength = 20;

    internal static ReadOnlySpan<byte> MagicAscii => "TYPCARD1"u8;
}

internal static class LorrovexTypeCardinalityV1WireCodec
{
    internal static Result<byte[]> TryComposeSection(ReadOnlySpan<ulong> countsInSchemaOrder)
    {
        // Each count takes 8 bytes, so 3 types give a 24-byte payload and a 44-byte section.
        var payload = new byte[countsInSchemaOrder.Length * 8];
        for (int i = 0; i < countsInSchemaOrder.Length; i++)
        {
            BinaryPrimitives.WriteUInt64LittleEndian(payload.AsSpan(i * 8), countsInSchemaOrder[i]);
        }

        // The CRC covers only the payload, not the header.
        var crc = LorrovexIeeeCrc32.Compute(payload);
        var section = new byte[LorrovexTypeCardinalitySectionConstants.SectionHeaderByteLength + payload.Length];

        // Header layout: magic at bytes 0–7, version at 8, payload length at 12, CRC at 16.
        LorrovexTypeCardinalitySectionConstants.MagicAscii.CopyTo(section.AsSpan(0, LorrovexTypeCardinalitySectionConstants.MagicLength));
        BinaryPrimitives.WriteUInt32LittleEndian(section.AsSpan(8), LorrovexTypeCardinalitySectionConstants.SectionVersion);
        BinaryPrimitives.WriteUInt32LittleEndian(section.AsSpan(12), (uint)payload.Length);
        BinaryPrimitives.WriteUInt32LittleEndian(section.AsSpan(16), crc);
        payload.CopyTo(section.AsSpan(LorrovexTypeCardinalitySectionConstants.SectionHeaderByteLength));

        return Result.Success(section);
    }

    internal static Result<ReadOnlyMemory<ulong>> TryValidateAndExtractCounts(ReadOnlySpan<byte> sectionBytes, int expectedTypeCount)
    {
        // Each check below returns a recoverable MDB_TYPE_CARDINALITY error. Fewer than 20 bytes
        // cannot hold the header fields that the later checks read.
        if (sectionBytes.Length < LorrovexTypeCardinalitySectionConstants.SectionHeaderByteLength)
        {
            return Result.Error<ReadOnlyMemory<ulong>>(new SimpleError(
                "Type cardinality section header too small.",
                "MDB_TYPE_CARDINALITY",
                ErrorSeverity.Recoverable));
        }

        if (!sectionBytes[..LorrovexTypeCardinalitySectionConstants.MagicLength].SequenceEqual(
                LorrovexTypeCardinalitySectionConstants.MagicAscii))
        {
            return Result.Error<ReadOnlyMemory<ulong>>(new SimpleError(
                "Type cardinality section magic mismatch.",
                "MDB_TYPE_CARDINALITY",
                ErrorSeverity.Recoverable));
        }

        var version = BinaryPrimitives.ReadUInt32LittleEndian(sectionBytes[8..]);
        if (version != LorrovexTypeCardinalitySectionConstants.SectionVersion)
        {
            return Result.Error<ReadOnlyMemory<ulong>>(new SimpleError(
                "Unsupported type cardinality section version.",
                "MDB_TYPE_CARDINALITY",
                ErrorSeverity.Recoverable));
        }

        // The length is compared as a 64-bit value, so a length above int.MaxValue is reported as a
        // length mismatch error result.
        var payloadByteLength = BinaryPrimitives.ReadUInt32LittleEndian(sectionBytes[12..]);
        var sectionCrc = BinaryPrimitives.ReadUInt32LittleEndian(sectionBytes[16..]);
        // The section must be exactly header plus payload; trailing bytes after the payload are
        // rejected too.
        if ((long)sectionBytes.Length != (long)LorrovexTypeCardinalitySectionConstants.SectionHeaderByteLength + payloadByteLength)
        {
            return Result.Error<ReadOnlyMemory<ulong>>(new SimpleError(
                "Type cardinality section length mismatch.",
                "MDB_TYPE_CARDINALITY",
                ErrorSeverity.Recoverable));
        }

        // The int cast fits, because the length equality bounds the payload length by the span
        // length.
        var payload = sectionBytes.Slice(
            LorrovexTypeCardinalitySectionConstants.SectionHeaderByteLength,
            (int)payloadByteLength);

        // The size check runs before the CRC; 3 expected types need exactly 24 payload bytes.
        if (payload.Length != expectedTypeCount * 8)
        {
            return Result.Error<ReadOnlyMemory<ulong>>(new SimpleError(
                "Type cardinality payload length mismatch.",
                "MDB_TYPE_CARDINALITY",
                ErrorSeverity.Recoverable));
        }

        if (LorrovexIeeeCrc32.Compute(payload) != sectionCrc)
        {
            return Result.Error<ReadOnlyMemory<ulong>>(new SimpleError(
                "Type cardinality section CRC mismatch.",
                "MDB_TYPE_CARDINALITY",
                ErrorSeverity.Recoverable));
        }

        // When expectedTypeCount is 0 and the payload is empty, an empty array is returned.
        var counts = new ulong[expectedTypeCount];
        for (int i = 0; i < expectedTypeCount; i++)
        {
            counts[i] = BinaryPrimitives.ReadUInt64LittleEndian(payload[(i * 8)..]);
        }

        return Result.Success<ReadOnlyMemory<ulong>>(counts);
    }
}
