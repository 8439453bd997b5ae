/*
 * Builds the bytes of a new primary file that holds a schema and no rows, laid out as a 512-byte
 * header, then the schema blob, then a SlabV2 data region. TryCompose serializes the schema,
 * composes an empty data region for every declared type, and works out the offsets and CRCs. It
 * passes those values to BuildHeader512 and joins the three parts in order through
 * LorrovexPrimaryFileConcatenator. Only the SlabV2 layout at format revision 5 is produced, and
 * the build id and schema hash fields are zero, so equal inputs give byte-identical files.
 */
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.Text;
using TalreVio.Checkpoint;
using TalreVio.Hashing;
using Robotico.Result;
using Robotico.Result.Errors;

namespace TalreVio.Binary;

internal static class LorrovexEmptyPrimaryFileComposer
{
    internal static Result<byte[]> TryCompose(
        ImmutableArray<LorrovexTypeDescriptor> types,
        LorrovexDataLayoutKind dataLayoutKind,
        LorrovexSlabCompressionKind slabCompression = LorrovexSlabCompressionKind.None)
    {
        // Any other layout is rejected before work starts, so nothing is serialized for a layout
        // this writer cannot emit.
        if (dataLayoutKind != LorrovexDataLayoutKind.SlabV2)
        {
            return Result.Error<byte[]>(new SimpleError(
                "Unsupported data layout for create. Writers emit SlabV2 format_revision 5 only.",
                "MDB_DATA_LAYOUT",
                ErrorSeverity.Unrecoverable));
        }

        var schemaResult = LorrovexSchemaBlobFormatter.TrySerialize(types);
        if (!schemaResult.IsSuccess(out var schemaBlob, out var schemaError)) return Result.Error<byte[]>(schemaError);

        // The revision is fixed at 5, the only revision LorrovexHeaderParser accepts, so a file
        // made here can be read back.
        uint formatRevision = 5u;
        // The schema starts right after the header and the data region right after the schema. For
        // example, a 300-byte schema blob gives a data region offset of 512 + 300 = 812.
        ulong schemaOffset = LorrovexFormatConstants.FileHeaderByteLength;
        ulong schemaByteLength = (ulong)schemaBlob.Length;
        ulong dataRegionOffset = schemaOffset + schemaByteLength;

        // Each type is paired with an empty row list, so the data region still carries a structure
        // for every type even though it holds no rows.
        var emptyTypes = ImmutableArray.CreateBuilder<(LorrovexTypeDescriptor, ImmutableArray<LorrovexRowRecord>)>();
        foreach (var type in types) emptyTypes.Add((type, ImmutableArray<LorrovexRowRecord>.Empty));
        var dataRegionResult = LorrovexSlabV2SegmentedDataRegion.TryCompose(emptyTypes.ToImmutable(), slabCompression, types);
        if (!dataRegionResult.IsSuccess(out var dataRegionBytes, out var dataError)) return Result.Error<byte[]>(dataError);

        // The payload length is the end of the data region. Continuing the example, an 812-byte
        // offset and a 100-byte data region give 912.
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
    /// Writes each field at its fixed offset from LorrovexHeaderBinaryLayout into a zeroed buffer,
    /// so any field not written here reads back as zero.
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

        var data = new byte[LorrovexFormatConstants.FileHeaderByteLength];
        Encoding.ASCII.GetBytes(LorrovexFormatConstants.FileMagicAscii).AsSpan(0, LorrovexHeaderBinaryLayout.MagicLength).CopyTo(data.AsSpan(LorrovexHeaderBinaryLayout.MagicOffset, LorrovexHeaderBinaryLayout.MagicLength));
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(LorrovexHeaderBinaryLayout.FormatIdOffset, 4), LorrovexFormatIds.TalreVioPrimary);
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(LorrovexHeaderBinaryLayout.FormatRevisionOffset, 4), formatRevision);
        // Engine build id. It is written as zero, so empty files made from the same inputs come
        // out byte-identical.
        BinaryPrimitives.WriteUInt64LittleEndian(data.AsSpan(LorrovexHeaderBinaryLayout.EngineBuildIdOffset, 8), 0UL);
        BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(LorrovexHeaderBinaryLayout.EndiannessTagOffset, 2), LorrovexEndianness.LittleEndianPayload);
        // Page size is written as zero because the slab layout this writer emits does not use it.
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(LorrovexHeaderBinaryLayout.PageSizeBytesOffset, 4), 0);
        BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(LorrovexHeaderBinaryLayout.DataLayoutKindOffset, 2), (ushort)dataLayoutKind);
        BinaryPrimitives.WriteUInt64LittleEndian(data.AsSpan(LorrovexHeaderBinaryLayout.SchemaOffsetBytesOffset, 8), schemaOffsetBytes);
        BinaryPrimitives.WriteUInt64LittleEndian(data.AsSpan(LorrovexHeaderBinaryLayout.SchemaByteLengthOffset, 8), schemaByteLength);
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(LorrovexHeaderBinaryLayout.SchemaCrc32Offset, 4), schemaCrc32);
        // Schema xxHash64, which is left at zero here.
        BinaryPrimitives.WriteUInt64LittleEndian(data.AsSpan(LorrovexHeaderBinaryLayout.SchemaXxHash64Offset, 8), 0UL);
        BinaryPrimitives.WriteUInt64LittleEndian(data.AsSpan(LorrovexHeaderBinaryLayout.DataRegionOffsetBytesOffset, 8), dataRegionOffsetBytes);
        BinaryPrimitives.WriteUInt64LittleEndian(data.AsSpan(LorrovexHeaderBinaryLayout.FilePayloadLengthBytesOffset, 8), filePayloadLengthBytes);
        // The data-region CRC field is filled only for revisions of 2 and up; with the fixed
        // revision 5 it is always written.
        if (formatRevision >= 2)
            BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(LorrovexHeaderBinaryLayout.DataRegionCrc32Offset, 4), dataRegionCrc32);
        BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(LorrovexHeaderBinaryLayout.SlabCompressionKindOffset, 2), (ushort)slabCompression);
        // Header CRC at bytes 508..511 over bytes 0..507.
        {
            // The CRC is computed last because it covers every field written before it; writing
            // any field after this step would make the stored CRC fail the reader's check.
            uint crc = LorrovexIeeeCrc32.Compute(data.AsSpan(0, LorrovexHeaderBinaryLayout.HeaderCrcCoverageLength));
            BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(LorrovexHeaderBinaryLayout.HeaderCrc32Offset, 4), crc);
        }
        return data;
    }
}
