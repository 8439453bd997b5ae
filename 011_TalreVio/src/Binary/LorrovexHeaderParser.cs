/*
 * Validates a 512-byte file header and turns it into a LorrovexFileHeader, or returns an
 * Unrecoverable error with an MDB_ code that names the first check that failed. Identity checks
 * run first: length, magic, format id and revision 5, the endianness tag and the SlabV2 layout.
 * The remaining fields are then read and the header CRC is verified over the covered bytes. After
 * that, the schema and data offsets are checked against the real file length, and the slab
 * compression kind is checked. This is the read-side counterpart of
 * LorrovexEmptyPrimaryFileComposer and accepts only what that writer produces.
 */
using System.Buffers.Binary;
using System.Text;
using TalreVio.Hashing;
using Robotico.Result;
using Robotico.Result.Errors;

namespace TalreVio.Binary;

internal static class LorrovexHeaderParser
{
    internal static Result<LorrovexFileHeader> TryParse(
        ReadOnlySpan<byte> header512,
        long actualFileLengthBytes)
    {
        // A slice of any other length is rejected before any offset is read, so every fixed-offset
        // slice below stays in bounds.
        if (header512.Length != LorrovexFormatConstants.FileHeaderByteLength)
        {
            return Result.Error<LorrovexFileHeader>(new SimpleError(
                "Expected 512 header bytes.", "MDB_HEADER_LENGTH", ErrorSeverity.Unrecoverable));
        }

        var magic = header512.Slice(LorrovexHeaderBinaryLayout.MagicOffset, LorrovexHeaderBinaryLayout.MagicLength);
        var expectedMagic = Encoding.ASCII.GetBytes(LorrovexFormatConstants.FileMagicAscii).AsSpan(0, LorrovexHeaderBinaryLayout.MagicLength);
        if (!magic.SequenceEqual(expectedMagic))
        {
            return Result.Error<LorrovexFileHeader>(new SimpleError(
                "Invalid file magic.", "MDB_MAGIC", ErrorSeverity.Unrecoverable));
        }

        uint formatId = BinaryPrimitives.ReadUInt32LittleEndian(header512.Slice(LorrovexHeaderBinaryLayout.FormatIdOffset, 4));
        uint formatRevision = BinaryPrimitives.ReadUInt32LittleEndian(header512.Slice(LorrovexHeaderBinaryLayout.FormatRevisionOffset, 4));
        // Id and revision are checked together; either one differing gives MDB_FORMAT_VERSION, and
        // the message reports both values.
        if (formatId != LorrovexFormatIds.TalreVioPrimary || formatRevision != 5u)
        {
            return Result.Error<LorrovexFileHeader>(new SimpleError(
                $"Unsupported format id/revision: {formatId}/{formatRevision}.",
                "MDB_FORMAT_VERSION",
                ErrorSeverity.Unrecoverable));
        }

        ulong engineBuildId = BinaryPrimitives.ReadUInt64LittleEndian(header512.Slice(LorrovexHeaderBinaryLayout.EngineBuildIdOffset, 8));

        ushort endian = BinaryPrimitives.ReadUInt16LittleEndian(header512.Slice(LorrovexHeaderBinaryLayout.EndiannessTagOffset, 2));
        if (endian != LorrovexEndianness.LittleEndianPayload)
        {
            return Result.Error<LorrovexFileHeader>(new SimpleError(
                "Unsupported endianness tag.", "MDB_ENDIANNESS", ErrorSeverity.Unrecoverable));
        }

        uint pageSizeBytes = BinaryPrimitives.ReadUInt32LittleEndian(header512.Slice(LorrovexHeaderBinaryLayout.PageSizeBytesOffset, 4));
        // The raw ushort is cast to the enum without a range check, so the equality test that
        // follows is what rejects unknown values.
        var dataLayoutKind = (LorrovexDataLayoutKind)BinaryPrimitives.ReadUInt16LittleEndian(header512.Slice(LorrovexHeaderBinaryLayout.DataLayoutKindOffset, 2));
        if (dataLayoutKind != LorrovexDataLayoutKind.SlabV2)
        {
            return Result.Error<LorrovexFileHeader>(new SimpleError(
                "Unsupported data layout kind. Readers accept SlabV2 format_revision 5 only.",
                "MDB_DATA_LAYOUT",
                ErrorSeverity.Unrecoverable));
        }

        ulong schemaOffsetBytes = BinaryPrimitives.ReadUInt64LittleEndian(header512.Slice(LorrovexHeaderBinaryLayout.SchemaOffsetBytesOffset, 8));
        ulong schemaByteLength = BinaryPrimitives.ReadUInt64LittleEndian(header512.Slice(LorrovexHeaderBinaryLayout.SchemaByteLengthOffset, 8));
        uint schemaCrc32 = BinaryPrimitives.ReadUInt32LittleEndian(header512.Slice(LorrovexHeaderBinaryLayout.SchemaCrc32Offset, 4));
        // The schema hash, the index postings and type cardinality offsets, and the last
        // checkpointed txn id are read but not checked against the file length here.
        ulong schemaXxHash64 = BinaryPrimitives.ReadUInt64LittleEndian(header512.Slice(LorrovexHeaderBinaryLayout.SchemaXxHash64Offset, 8));
        ulong dataRegionOffsetBytes = BinaryPrimitives.ReadUInt64LittleEndian(header512.Slice(LorrovexHeaderBinaryLayout.DataRegionOffsetBytesOffset, 8));
        ulong filePayloadLengthBytes = BinaryPrimitives.ReadUInt64LittleEndian(header512.Slice(LorrovexHeaderBinaryLayout.FilePayloadLengthBytesOffset, 8));
        uint dataRegionCrc32 = BinaryPrimitives.ReadUInt32LittleEndian(header512.Slice(LorrovexHeaderBinaryLayout.DataRegionCrc32Offset, 4));
        ulong indexPostingsOffsetBytes = BinaryPrimitives.ReadUInt64LittleEndian(header512.Slice(LorrovexHeaderBinaryLayout.IndexPostingsOffsetBytesOffset, 8));
        ulong typeCardinalityOffsetBytes = BinaryPrimitives.ReadUInt64LittleEndian(header512.Slice(LorrovexHeaderBinaryLayout.TypeCardinalityOffsetBytesOffset, 8));
        var slabCompression = (LorrovexSlabCompressionKind)BinaryPrimitives.ReadUInt16LittleEndian(header512.Slice(LorrovexHeaderBinaryLayout.SlabCompressionKindOffset, 2));
        ulong lastCheckpointedTxnId = BinaryPrimitives.ReadUInt64LittleEndian(header512.Slice(LorrovexHeaderBinaryLayout.LastCheckpointedTxnIdOffset, 8));
        uint headerCrc = BinaryPrimitives.ReadUInt32LittleEndian(header512.Slice(LorrovexHeaderBinaryLayout.HeaderCrc32Offset, 4));
        // The CRC covers everything before the stored CRC field, so a change to any field,
        // including the magic and revision checked earlier, is caught here.
        uint computedHeaderCrc = LorrovexIeeeCrc32.Compute(header512.Slice(0, LorrovexHeaderBinaryLayout.HeaderCrcCoverageLength));
        if (computedHeaderCrc != headerCrc)
        {
            return Result.Error<LorrovexFileHeader>(new SimpleError(
                "Header CRC32 mismatch.", "MDB_HEADER_CRC", ErrorSeverity.Unrecoverable));
        }

        // Checking each value against the file length on its own first keeps the sum on the next
        // check from wrapping in ulong. For example, with a 1000-byte file, an offset of 512 and a
        // length of 600 pass here but fail below, because 1112 > 1000.
        if (schemaOffsetBytes > (ulong)actualFileLengthBytes ||
            schemaByteLength > (ulong)actualFileLengthBytes)
        {
            return Result.Error<LorrovexFileHeader>(new SimpleError(
                "Schema region out of range.", "MDB_SCHEMA_RANGE", ErrorSeverity.Unrecoverable));
        }

        if (schemaOffsetBytes + schemaByteLength > (ulong)actualFileLengthBytes)
        {
            return Result.Error<LorrovexFileHeader>(new SimpleError(
                "Schema region extends past file end.", "MDB_SCHEMA_RANGE", ErrorSeverity.Unrecoverable));
        }

        // Only the start of the data region is checked against the file length here; the payload
        // length and the data CRC are returned as they were read.
        if (dataRegionOffsetBytes > (ulong)actualFileLengthBytes)
        {
            return Result.Error<LorrovexFileHeader>(new SimpleError(
                "Data region offset out of range.", "MDB_DATA_RANGE", ErrorSeverity.Unrecoverable));
        }

        // The cast from ushort does not limit the enum to its defined members, so only None and
        // BrotliSegment are let through and any other number is rejected.
        if (slabCompression != LorrovexSlabCompressionKind.None
            && slabCompression != LorrovexSlabCompressionKind.BrotliSegment)
        {
            return Result.Error<LorrovexFileHeader>(new SimpleError(
                "Unsupported slab compression kind.", "MDB_DATA_LAYOUT", ErrorSeverity.Unrecoverable));
        }

        if (slabCompression != LorrovexSlabCompressionKind.None && dataLayoutKind != LorrovexDataLayoutKind.SlabV2)
        {
            return Result.Error<LorrovexFileHeader>(new SimpleError(
                "Slab compression requires SlabV2.", "MDB_DATA_LAYOUT", ErrorSeverity.Unrecoverable));
        }

        // Every field read above is returned, including the ones that were not validated, so
        // callers get the header exactly as it was stored.
        return Result.Success<LorrovexFileHeader>(new LorrovexFileHeader(
            formatId,
            formatRevision,
            engineBuildId,
            pageSizeBytes,
            dataLayoutKind,
            schemaOffsetBytes,
            schemaByteLength,
            schemaCrc32,
            schemaXxHash64,
            dataRegionOffsetBytes,
            filePayloadLengthBytes,
            dataRegionCrc32,
            indexPostingsOffsetBytes,
            typeCardinalityOffsetBytes,
            headerCrc,
            slabCompression,
            lastCheckpointedTxnId));
    }
}
