/*
 * Converts a batch of all-Int32 row updates for one logical type to and from a WAL payload. Build
 * sizes one array from the header fields plus four bytes per flat cell and fills it in layout
 * order. TryParse reads the header and checks that the name fits. It then requires the payload
 * length to equal the header plus rows times columns cells, and copies the cells out in stored
 * order.
 */
namespace TalreVio.Wal;

using System.Buffers.Binary;
using Robotico.Result;
using Robotico.Result.Errors;

/// <summary>
/// Burst batch body for <see cref="LorrovexWalSemanticKind.UpdateInt32RowBatch" />:
/// u64 txnId | u32 utf8Len | utf8 logical type | u16 cols | u32 rows | i32[rows*cols].
/// </summary>
internal static class LorrovexWalUpdateInt32RowBatchPayloadCodec
{
    internal static byte[] Build(ulong txnId, ReadOnlySpan<byte> logicalTypeNameUtf8, ushort colCount, int rowCount, ReadOnlySpan<int> flatCells)
    {
        int nameLen = logicalTypeNameUtf8.Length;
        // Size comes from flatCells, not from colCount and rowCount; callers must pass exactly
        // colCount × rowCount cells, since TryParse rejects any other length.
        var payload = new byte[8 + 4 + nameLen + 2 + 4 + flatCells.Length * 4];
        var p = (Span<byte>)payload;
        BinaryPrimitives.WriteUInt64LittleEndian(p, txnId);
        p = p[8..];
        BinaryPrimitives.WriteUInt32LittleEndian(p, (uint)nameLen);
        p = p[4..];
        logicalTypeNameUtf8.CopyTo(p);
        p = p[nameLen..];
        BinaryPrimitives.WriteUInt16LittleEndian(p, colCount);
        p = p[2..];
        BinaryPrimitives.WriteUInt32LittleEndian(p, (uint)rowCount);
        p = p[4..];

        for (int i = 0; i < flatCells.Length; i++)
        {
            BinaryPrimitives.WriteInt32LittleEndian(p, flatCells[i]);
            p = p[4..];
        }

        return payload;
    }

    internal static Result<(ulong TxnId, string LogicalTypeName, ushort ColCount, int RowCount, int[] FlatCells)> TryParse(ReadOnlySpan<byte> payload)
    {
        // Eighteen bytes is the header with an empty name and no cells.
        const int minLen = 8 + 4 + 2 + 4;
        if (payload.Length < minLen)
        {
            return Result.Error<(ulong TxnId, string LogicalTypeName, ushort ColCount, int RowCount, int[] FlatCells)>(
                new SimpleError(
                    "UpdateInt32RowBatch payload too small.",
                    "MDB_WAL_PAYLOAD",
                    ErrorSeverity.Error));
        }

        ulong txnId = BinaryPrimitives.ReadUInt64LittleEndian(payload);
        int pos = 8;
        uint nameLen = BinaryPrimitives.ReadUInt32LittleEndian(payload[pos..]);
        pos += 4;
        // Summed in long so a name length near the u32 limit cannot wrap, and passing guarantees
        // room for the column and row fields after the name.
        if (payload.Length < pos + (long)nameLen + 2 + 4)
        {
            return Result.Error<(ulong TxnId, string LogicalTypeName, ushort ColCount, int RowCount, int[] FlatCells)>(
                new SimpleError(
                    "UpdateInt32RowBatch payload truncated.",
                    "MDB_WAL_PAYLOAD",
                    ErrorSeverity.Error));
        }

        var name = System.Text.Encoding.UTF8.GetString(payload.Slice(pos, (int)nameLen));
        pos += (int)nameLen;
        ushort cols = BinaryPrimitives.ReadUInt16LittleEndian(payload[pos..]);
        pos += 2;
        uint rows = BinaryPrimitives.ReadUInt32LittleEndian(payload[pos..]);
        pos += 4;
        long expectedCells = (long)rows * cols;
        // Example: a 5-byte name gives pos 23; with 2 rows and 3 columns there are 6 cells, so the
        // payload must be exactly 47 bytes.
        if (expectedCells > int.MaxValue || payload.Length != pos + expectedCells * 4L)
        {
            return Result.Error<(ulong TxnId, string LogicalTypeName, ushort ColCount, int RowCount, int[] FlatCells)>(
                new SimpleError(
                    "UpdateInt32RowBatch cell layout mismatch.",
                    "MDB_WAL_PAYLOAD",
                    ErrorSeverity.Error));
        }

        // After the check, expectedCells fits in an int and equals the remaining bytes divided by
        // four.
        var flat = new int[expectedCells];

        for (int i = 0; i < flat.Length; i++)
        {
            flat[i] = BinaryPrimitives.ReadInt32LittleEndian(payload[pos..]);
            pos += 4;
        }

        return Result.Success<(ulong TxnId, string LogicalTypeName, ushort ColCount, int RowCount, int[] FlatCells)>(
            (txnId, name, cols, (int)rows, flat));
    }
}
