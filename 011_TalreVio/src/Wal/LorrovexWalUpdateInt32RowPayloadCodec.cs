/*
 * Converts a single row update whose cells are all Int32 to and from a WAL payload. Build writes
 * the transaction id, a length-prefixed UTF-8 type name, a 16-bit cell count and the cells.
 * TryParse checks the fixed header, then the name bounds, then requires the payload to end exactly
 * after the counted cells. It returns the cells as an immutable array.
 */
namespace TalreVio.Wal;

using System.Buffers.Binary;
using System.Collections.Immutable;
using Robotico.Result;
using Robotico.Result.Errors;

/// <summary>
/// Frame body for <see cref="LorrovexWalSemanticKind.UpdateInt32Row" />:
/// <c>u64 LE txnId</c> | <c>u32 LE utf8Len</c> | <c>utf8 logical type name</c> |
/// <c>u16 LE cellCount</c> | <c>i32 LE</c> × cellCount. Deterministic encode/decode (no JSON).
/// </summary>
internal static class LorrovexWalUpdateInt32RowPayloadCodec
{
    /// <summary>Serializes an all-Int32 row update without boxing cells.</summary>
    internal static byte[] Build(ulong txnId, ReadOnlySpan<byte> logicalTypeNameUtf8, ReadOnlySpan<int> cells)
    {
        int nameLen = logicalTypeNameUtf8.Length;
        // The buffer is sized exactly, so every slice below lands inside it and nothing trails the
        // last cell.
        var payload = new byte[8 + 4 + nameLen + 2 + cells.Length * 4];
        var p = (Span<byte>)payload;
        BinaryPrimitives.WriteUInt64LittleEndian(p, txnId);
        p = p[8..];
        BinaryPrimitives.WriteUInt32LittleEndian(p, (uint)nameLen);
        p = p[4..];
        logicalTypeNameUtf8.CopyTo(p);
        p = p[nameLen..];
        // The count field is 16 bits, so a row must have at most 65535 cells for the count to
        // match the cells written after it.
        BinaryPrimitives.WriteUInt16LittleEndian(p, (ushort)cells.Length);
        p = p[2..];

        for (int i = 0; i < cells.Length; i++)
        {
            BinaryPrimitives.WriteInt32LittleEndian(p, cells[i]);
            p = p[4..];
        }

        return payload;
    }

    internal static Result<(ulong TxnId, string LogicalTypeName, ImmutableArray<int> Cells)> TryParse(ReadOnlySpan<byte> payload)
    {
        if (payload.Length < 8 + 4 + 2)
        {
            return Result.Error<(ulong TxnId, string LogicalTypeName, ImmutableArray<int> Cells)>(
                new SimpleError(
                    "UpdateInt32Row payload too small.",
                    "MDB_WAL_PAYLOAD",
                    ErrorSeverity.Error));
        }

        ulong txnId = BinaryPrimitives.ReadUInt64LittleEndian(payload);
        int pos = 8;
        uint nameLen = BinaryPrimitives.ReadUInt32LittleEndian(payload[pos..]);
        pos += 4;
        // Computed in long so a corrupt name length cannot wrap; passing also ensures the cell
        // count field follows the name.
        if (payload.Length < pos + (long)nameLen + 2)
        {
            return Result.Error<(ulong TxnId, string LogicalTypeName, ImmutableArray<int> Cells)>(
                new SimpleError(
                    "UpdateInt32Row payload truncated.",
                    "MDB_WAL_PAYLOAD",
                    ErrorSeverity.Error));
        }

        var name = System.Text.Encoding.UTF8.GetString(payload.Slice(pos, (int)nameLen));
        pos += (int)nameLen;
        ushort n = BinaryPrimitives.ReadUInt16LittleEndian(payload[pos..]);
        pos += 2;
        // n is at most 65535, so n * 4 fits easily in an int; a 4-byte name with two cells puts
        // pos at 18 and requires exactly 26 bytes.
        if (payload.Length != pos + n * 4)
        {
            return Result.Error<(ulong TxnId, string LogicalTypeName, ImmutableArray<int> Cells)>(
                new SimpleError(
                    "UpdateInt32Row cell count mismatch.",
                    "MDB_WAL_PAYLOAD",
                    ErrorSeverity.Error));
        }

        var cells = new int[n];

        for (int i = 0; i < n; i++)
        {
            cells[i] = BinaryPrimitives.ReadInt32LittleEndian(payload[pos..]);
            pos += 4;
        }

        return Result.Success<(ulong TxnId, string LogicalTypeName, ImmutableArray<int> Cells)>((txnId, name, ImmutableArray.Create(cells)));
    }
}
