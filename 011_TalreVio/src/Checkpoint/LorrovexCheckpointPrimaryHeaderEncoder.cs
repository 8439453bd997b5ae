/*
 * Serializes checkpoint header fields into a fixed-length byte array at offsets from the shared
 * layout constants, with all multibyte values little-endian. Build512 writes the magic, fixed
 * format constants and caller-supplied offsets, lengths and checksums, then seals the buffer with
 * a CRC over its covered prefix.
 */
using System.Buffers.Binary;
using System.Text;
using TalreVio.Binary;
using TalreVio.Hashing;
using TalreVio.Persistence;

namespace TalreVio.Checkpoint;

/// <summary>
/// Builds a 512-byte version-5 primary header with IEEE CRC-32 of the first 508 bytes stored at byte offset 508.
/// </summary>
internal static class LorrovexCheckpointPrimaryHeaderEncoder
{
    /// <summary>
    /// Offsets are absolute byte positions in the file. A zero index-postings or type-cardinality
    /// offset is how the composer records that the section is absent.
    /// </summary>
    internal static byte[] Build512(
        ulong schemaOffsetBytes,
        ulong schemaByteLength,
        uint schemaCrc32,
        ulong schemaXxHash64,
        ulong dataRegionOffsetBytes,
        ulong filePayloadLengthBytes,
        uint dataRegionCrc32,
        ulong indexPostingsOffsetBytes,
        ulong typeCardinalityOffsetBytes,
        ulong engineBuildId,
        LorrovexSlabCompressionKind slabCompressionKind = LorrovexSlabCompressionKind.None,
        ulong lastCheckpointedTxnId = 0)
    {
        // The buffer starts zeroed, so every byte not written below stays 0 and is still covered
        // by the header CRC.
        var buf = new byte[LorrovexFormatConstants.FileHeaderByteLength];
        // Only the first MagicLength ASCII bytes of the magic string are copied; AsSpan throws if
        // the encoded magic is shorter than that.
        Encoding.ASCII.GetBytes(LorrovexFormatConstants.FileMagicAscii).AsSpan(0, LorrovexHeaderBinaryLayout.MagicLength).CopyTo(buf.AsSpan(LorrovexHeaderBinaryLayout.MagicOffset, LorrovexHeaderBinaryLayout.MagicLength));

        // Fixed format constants written at their offsets: format id, format revision 5, and the
        // endianness tag and SlabV2 data layout kind at 24 and 30.
        BinaryPrimitives.WriteUInt32LittleEndian(buf.AsSpan(LorrovexHeaderBinaryLayout.FormatIdOffset, 4), LorrovexFormatIds.TalreVioPrimary);
        BinaryPrimitives.WriteUInt32LittleEndian(buf.AsSpan(LorrovexHeaderBinaryLayout.FormatRevisionOffset, 4), LorrovexFormatConstants.CheckpointPrimaryFormatRevision);

        BinaryPrimitives.WriteUInt64LittleEndian(buf.AsSpan(LorrovexHeaderBinaryLayout.EngineBuildIdOffset, 8), engineBuildId);
        BinaryPrimitives.WriteUInt16LittleEndian(buf.AsSpan(LorrovexHeaderBinaryLayout.EndiannessTagOffset, 2), LorrovexEndianness.LittleEndianPayload);
        // Page size is always stored as 0.
        BinaryPrimitives.WriteUInt32LittleEndian(buf.AsSpan(LorrovexHeaderBinaryLayout.PageSizeBytesOffset, 4), 0);
        BinaryPrimitives.WriteUInt16LittleEndian(buf.AsSpan(LorrovexHeaderBinaryLayout.DataLayoutKindOffset, 2), (ushort)LorrovexDataLayoutKind.SlabV2);
        BinaryPrimitives.WriteUInt64LittleEndian(buf.AsSpan(LorrovexHeaderBinaryLayout.SchemaOffsetBytesOffset, 8), schemaOffsetBytes);
        BinaryPrimitives.WriteUInt64LittleEndian(buf.AsSpan(LorrovexHeaderBinaryLayout.SchemaByteLengthOffset, 8), schemaByteLength);
        BinaryPrimitives.WriteUInt32LittleEndian(buf.AsSpan(LorrovexHeaderBinaryLayout.SchemaCrc32Offset, 4), schemaCrc32);
        BinaryPrimitives.WriteUInt64LittleEndian(buf.AsSpan(LorrovexHeaderBinaryLayout.SchemaXxHash64Offset, 8), schemaXxHash64);

        BinaryPrimitives.WriteUInt64LittleEndian(buf.AsSpan(LorrovexHeaderBinaryLayout.DataRegionOffsetBytesOffset, 8), dataRegionOffsetBytes);
        BinaryPrimitives.WriteUInt64LittleEndian(buf.AsSpan(LorrovexHeaderBinaryLayout.FilePayloadLengthBytesOffset, 8), filePayloadLengthBytes);
        BinaryPrimitives.WriteUInt32LittleEndian(buf.AsSpan(LorrovexHeaderBinaryLayout.DataRegionCrc32Offset, 4), dataRegionCrc32);

        BinaryPrimitives.WriteUInt64LittleEndian(buf.AsSpan(LorrovexHeaderBinaryLayout.IndexPostingsOffsetBytesOffset, 8), indexPostingsOffsetBytes);
        BinaryPrimitives.WriteUInt64LittleEndian(buf.AsSpan(LorrovexHeaderBinaryLayout.TypeCardinalityOffsetBytesOffset, 8), typeCardinalityOffsetBytes);
        // The compression kind is stored as its UInt16 value; the default None matches callers
        // that emit an uncompressed slab.
        BinaryPrimitives.WriteUInt16LittleEndian(buf.AsSpan(LorrovexHeaderBinaryLayout.SlabCompressionKindOffset, 2), (ushort)slabCompressionKind);
        BinaryPrimitives.WriteUInt64LittleEndian(buf.AsSpan(LorrovexHeaderBinaryLayout.LastCheckpointedTxnIdOffset, 8), lastCheckpointedTxnId);

        // The CRC must be computed last because it covers every field written above. Changing any
        // field afterward without recomputing it would make the header fail its check.
        var crc = LorrovexIeeeCrc32.Compute(buf.AsSpan(0, LorrovexHeaderBinaryLayout.HeaderCrcCoverageLength));
        BinaryPrimitives.WriteUInt32LittleEndian(buf.AsSpan(LorrovexHeaderBinaryLayout.HeaderCrc32Offset, 4), crc);
        return buf;
    }
}
