using System.Buffers.Binary;
using System.Collections.Immutable;
using System.Text;
using TalreVio.Checkpoint;
using TalreVio.Hashing;
using Robotico.Result;
using Robotico.Result.Errors;

namespace TalreVio.Binary;

/// <summary>
/// Builds the bytes of a new, empty primary file: a 512-byte header, then the schema blob, then an
/// empty data region.
/// </summary>
internal static class LorrovexEmptyPrimaryFileComposer
{
    internal static Result<byte[]> TryCompose(
        ImmutableArray<LorrovexTypeDescriptor> types,
        LorrovexDataLayoutKind dataLayoutKind,
        LorrovexSlabCompressionKind slabCompression = LorrovexSlabCompressionKind.None)
    {
        // Only SlabV2 is written, which matches the only layout the header parser accepts.
        if (dataLayoutKind != LorrovexDataLayoutKind.SlabV2)
        {
            return Result.Error<byte[]>(new SimpleError(
                "Unsupported data layout for create. Writers emit SlabV2 format_revision 5 only.",
                "MDB_DATA_LAYOUT",
                ErrorSeverity.Unrecoverable));
        }

        var schemaResult = LorrovexSchemaBlobFormatter.TrySerialize(types);
        if (!schemaResult.IsSuccess(out var schemaBlob, out var schemaError)) return Result.Error<byte[]>(schemaError);

        // Revision 5 is the only revision the header parser accepts, so a change here must be
        // matched there.
        uint formatRevision = 5u;
        // The schema starts right after the 512-byte header, and the data region starts right
        // after the schema with no padding.
        ulong schemaOffset = 512UL;
        ulong schemaByteLength = (ulong)schemaBlob.Length;
        ulong dataRegionOffset = schemaOffset + schemaByteLength;

        // Each type gets an empty row list, so the data region still carries a slab for every type
        // and stays in the same order as the schema.
        var emptyTypes = ImmutableArray.CreateBuilder<(LorrovexTypeDescriptor, ImmutableArray<LorrovexRowRecord>)>();
        foreach (var type in types) emptyTypes.Add((type, ImmutableArray<LorrovexRowRecord>.Empty));
        var dataRegionResult = LorrovexSlabV2SegmentedDataRegion.TryCompose(emptyTypes.ToImmutable(), slabCompression, types);
        if (!dataRegionResult.IsSuccess(out var dataRegionBytes, out var dataError)) return Result.Error<byte[]>(dataError);

        // Total file length. For example, a 300-byte schema and an 80-byte data region give 512 +
        // 300 + 80 = 892.
        ulong filePayloadLength = dataRegionOffset + (ulong)dataRegionBytes.Length;
        uint dataRegionCrc = LorrovexIeeeCrc32.Compute(dataRegionBytes);
        return LorrovexPrimaryFileConcatenator.TryConcat(
            BuildHeader512(
                formatRevision,
                dataLayoutKind,
                schemaOffset,
                (ulong)schemaBlob.Length,
                LorrovexSchemaBlobFormatter.ComputeCrc32(schemaBlob),
                dataRegionOffset,
                filePayloadLength,
                dataRegionCrc,
                slabCompression),
            schemaBlob,
            dataRegionBytes);
    }

    /// <summary>
    /// Writes the fixed 512-byte little-endian header. Bytes not written here stay zero, and the
    /// CRC written last covers those zero bytes too.
    /// </summary>
    private static byte[] BuildHeader512(
        uint formatRevision,
        LorrovexDataLayoutKind dataLayoutKind,
        ulong schemaOffsetBytes,
        ulong schemaByteLength,
        uint schemaCrc32,
        ulong dataRegionOffsetBytes,
        ulong filePayloadLengthBytes,
        uint dataRegionCrc32,
        LorrovexSlabCompressionKind slabCompression = LorrovexSlabCompressionKind.None)
    {

        var data = new byte[512];
        Encoding.ASCII.GetBytes("LORROVEX1").AsSpan(0, 8).CopyTo(data.AsSpan(0, 8));
        // Format id, which the parser checks against this exact constant.
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(8, 4), 0x4D444231u);
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(12, 4), formatRevision);
        // Engine build id. It is written as zero, so empty files made from the same inputs come
        // out byte-identical.
        BinaryPrimitives.WriteUInt64LittleEndian(data.AsSpan(16, 8), 0UL);
        // Endianness tag. The parser rejects any value other than 0x0102.
        BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(24, 2), (ushort)0x0102);
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(26, 4), 0);
        BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(30, 2), (ushort)dataLayoutKind);
        BinaryPrimitives.WriteUInt64LittleEndian(data.AsSpan(32, 8), schemaOffsetBytes);
        BinaryPrimitives.WriteUInt64LittleEndian(data.AsSpan(40, 8), schemaByteLength);
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(48, 4), schemaCrc32);
        // Schema xxHash64, which is left at zero here.
        BinaryPrimitives.WriteUInt64LittleEndian(data.AsSpan(52, 8), 0UL);
        BinaryPrimitives.WriteUInt64LittleEndian(data.AsSpan(60, 8), dataRegionOffsetBytes);
        BinaryPrimitives.WriteUInt64LittleEndian(data.AsSpan(68, 8), filePayloadLengthBytes);
        // This is always true for revision 5, so the data region CRC is always written.
        if (formatRevision >= 2)
            BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(76, 4), dataRegionCrc32);
        BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(100, 2), (ushort)slabCompression);
        // Header CRC at bytes 508..511 over bytes 0..507.
        {
            // The CRC must be computed after every other field is written, because any later write
            // to bytes 0..507 would make it stale.
            uint crc = LorrovexIeeeCrc32.Compute(data.AsSpan(0, 508));
            BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(508, 4), crc);
        }
        return data;
    }
}
