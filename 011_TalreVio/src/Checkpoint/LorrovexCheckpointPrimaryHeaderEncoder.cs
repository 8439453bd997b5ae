using System.Buffers.Binary;
using System.Text;
using TalreVio.Hashing;
using TalreVio.Persistence;

namespace TalreVio.Checkpoint;

/// <summary>
/// Builds a 512-byte version-5 primary header with IEEE CRC-32 of the first 508 bytes stored at byte offset 508.
/// </summary>
internal static class LorrovexCheckpointPrimaryHeaderEncoder
{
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
        var buf = new byte[512];
        Encoding.ASCII.GetBytes("LORROVEX1").AsSpan(0, 8).CopyTo(buf.AsSpan(0, 8));

        // Fixed format constants written at their offsets: magic word, format version 5, and the
        // fields at 24 and 30.
        BinaryPrimitives.WriteUInt32LittleEndian(buf.AsSpan(8, 4), 1296319025u);
        BinaryPrimitives.WriteUInt32LittleEndian(buf.AsSpan(12, 4), 5u);

        BinaryPrimitives.WriteUInt64LittleEndian(buf.AsSpan(16, 8), engineBuildId);
        BinaryPrimitives.WriteUInt16LittleEndian(buf.AsSpan(24, 2), 258);
        BinaryPrimitives.WriteUInt32LittleEndian(buf.AsSpan(26, 4), 0);
        BinaryPrimitives.WriteUInt16LittleEndian(buf.AsSpan(30, 2), 2);
        BinaryPrimitives.WriteUInt64LittleEndian(buf.AsSpan(32, 8), schemaOffsetBytes);
        BinaryPrimitives.WriteUInt64LittleEndian(buf.AsSpan(40, 8), schemaByteLength);
        BinaryPrimitives.WriteUInt32LittleEndian(buf.AsSpan(48, 4), schemaCrc32);
        BinaryPrimitives.WriteUInt64LittleEndian(buf.AsSpan(52, 8), schemaXxHash64);

        BinaryPrimitives.WriteUInt64LittleEndian(buf.AsSpan(60, 8), dataRegionOffsetBytes);
        BinaryPrimitives.WriteUInt64LittleEndian(buf.AsSpan(68, 8), filePayloadLengthBytes);
        BinaryPrimitives.WriteUInt32LittleEndian(buf.AsSpan(76, 4), dataRegionCrc32);

        BinaryPrimitives.WriteUInt64LittleEndian(buf.AsSpan(80, 8), indexPostingsOffsetBytes);
        BinaryPrimitives.WriteUInt64LittleEndian(buf.AsSpan(88, 8), typeCardinalityOffsetBytes);
        // Bytes 96–99 and 102–103 stay zero.
        BinaryPrimitives.WriteUInt16LittleEndian(buf.AsSpan(100, 2), (ushort)slabCompressionKind);
        BinaryPrimitives.WriteUInt64LittleEndian(buf.AsSpan(104, 8), lastCheckpointedTxnId);

        // The CRC covers bytes 0–507 and is stored in the last four bytes, so any field change
        // must happen before this point.
        var crc = LorrovexIeeeCrc32.Compute(buf.AsSpan(0, 508));
        BinaryPrimitives.WriteUInt32LittleEndian(buf.AsSpan(508, 4), crc);
        return buf;
    }
}
