/*
 * Builds the delete-by-first-cell WAL payload: u64 txn id, u32 UTF-8 name length, name bytes, then
 * the int32 key, all little-endian; a null, empty or whitespace name throws.
 */
using System.Buffers.Binary;

namespace TalreVio.Wal;

/// <summary>Materializes delete-by-first-cell WAL payloads.</summary>
internal static class LorrovexWalDeleteByFirstCellRowPayloadBuilder
{
    public static byte[] Build(ulong txnId, string logicalTypeName, int keyFirstCell)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(logicalTypeName);
        byte[] nameBuf = new byte[System.Text.Encoding.UTF8.GetMaxByteCount(logicalTypeName.Length)];
        int nameByteLen = System.Text.Encoding.UTF8.GetBytes(logicalTypeName.AsSpan(), nameBuf);
        // The name is encoded into a worst-case buffer and only the actual byte count is kept; for
        // example, "Order" gives 8+4+5+4 = 21 bytes.
        var payload = new byte[8 + 4 + nameByteLen + 4];
        Span<byte> span = payload;
        BinaryPrimitives.WriteUInt64LittleEndian(span, txnId);
        span = span[8..];
        BinaryPrimitives.WriteUInt32LittleEndian(span, (uint)nameByteLen);
        span = span[4..];
        nameBuf.AsSpan(0, nameByteLen).CopyTo(span);
        span = span[nameByteLen..];
        BinaryPrimitives.WriteInt32LittleEndian(span, keyFirstCell);
        return payload;
    }
}
