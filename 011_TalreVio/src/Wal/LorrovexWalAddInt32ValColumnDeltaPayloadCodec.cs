/*
 * Encodes and decodes the payload that records a signed Int32 delta for one transaction and one
 * logical type name. The layout is little-endian: an 8-byte transaction id, a 4-byte name length,
 * the UTF-8 name bytes, then a 4-byte delta. Build sizes the buffer with GetPayloadByteLength and
 * fills it with WritePayload. TryParse checks the layout before decoding anything.
 */
using System.Buffers.Binary;
using Robotico.Result;
using Robotico.Result.Errors;

namespace TalreVio.Wal;

/// <summary>
/// WAL payload: txn id, logical CLR type name UTF-8, upsert value-column delta (signed) for one key.
/// </summary>
internal static class LorrovexWalAddInt32ValColumnDeltaPayloadCodec
{
	/// <summary>
	/// There are 12 fixed bytes before the name (id and length) and 4 after it (delta). For
	/// example, a 10-byte name gives 26.
	/// </summary>
	internal static int GetPayloadByteLength(int logicalTypeNameUtf8ByteCount)
	{
		return 12 + logicalTypeNameUtf8ByteCount + 4;
	}

	/// <summary>
	/// destination must be at least GetPayloadByteLength bytes long. If it is shorter, one of the
	/// Slice or write calls throws. Bytes past the delta are left untouched.
	/// </summary>
	internal static void WritePayload(Span<byte> destination, ulong txnId, ReadOnlySpan<byte> logicalTypeNameUtf8, int delta)
	{
		var p = destination;
		BinaryPrimitives.WriteUInt64LittleEndian(p, txnId);
		p = p.Slice(8);
		BinaryPrimitives.WriteUInt32LittleEndian(p, (uint)logicalTypeNameUtf8.Length);
		p = p.Slice(4);
		logicalTypeNameUtf8.CopyTo(p);
		p = p.Slice(logicalTypeNameUtf8.Length);
		BinaryPrimitives.WriteInt32LittleEndian(p, delta);
	}

	internal static byte[] Build(ulong txnId, ReadOnlySpan<byte> logicalTypeNameUtf8, int delta)
	{
		var payload = new byte[GetPayloadByteLength(logicalTypeNameUtf8.Length)];
		WritePayload(payload, txnId, logicalTypeNameUtf8, delta);
		return payload;
	}

	internal static Result<(ulong TxnId, string LogicallyAssignedTypeName, int Delta)> TryParse(ReadOnlySpan<byte> payload)
	{
		// 16 bytes is the size with an empty name, so anything shorter cannot hold the fixed
		// fields.
		if (payload.Length < 12 + 4)
		{
			return Result.Error<(ulong, string, int)>(new SimpleError("AddInt32ValColumnDelta payload too small.", "MDB_WAL_PAYLOAD"));
		}

		var txn = BinaryPrimitives.ReadUInt64LittleEndian(payload);
		var nameLen = BinaryPrimitives.ReadUInt32LittleEndian(payload.Slice(8));
		var off = 12;
		// The sum is computed in long, so a huge stored length cannot overflow. Requiring an exact
		// match also proves that nameLen fits in int for the casts below. For example, a 26-byte
		// payload accepts only nameLen 10.
		if (payload.Length != off + (long)nameLen + 4)
		{
			return Result.Error<(ulong, string, int)>(new SimpleError("AddInt32ValColumnDelta payload size mismatch.", "MDB_WAL_PAYLOAD"));
		}

		var name = System.Text.Encoding.UTF8.GetString(payload.Slice(off, (int)nameLen));
		off += (int)nameLen;
		var delta = BinaryPrimitives.ReadInt32LittleEndian(payload.Slice(off));
		return Result.Success<(ulong, string, int)>((txn, name, delta));
	}
}
