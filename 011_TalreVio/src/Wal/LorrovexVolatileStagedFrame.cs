/*
 * Holds a volatile insert in one of four shapes: a single Int32 row, a flat Int32 batch, a row
 * body, or a payload that is already built. Marshal runs later and turns the held shape into WAL
 * payload bytes, given the transaction id and the type name. AccountedBytes is fixed when the
 * value is built, so queue accounting needs no marshaling. Each factory sets only the fields its
 * own Marshal branch reads.
 */
using System.Collections.Immutable;

namespace TalreVio.Wal;

/// <summary>
/// Volatile WAL frame staged on the foreground thread; WAL bytes are marshaled on the background worker.
/// </summary>
internal readonly struct LorrovexVolatileStagedFrame
{
	/// <summary>
	/// These private fields are filled only by the batch factory (_int32Flat, _columnCount,
	/// _rowCount) or the row-body factory (_rowBody). The other factories leave them null or zero.
	/// </summary>
	private readonly int[]? _int32Flat;
	private readonly ushort _columnCount;
	private readonly int _rowCount;
	private readonly byte[]? _rowBody;

	private LorrovexVolatileStagedFrame(
		LorrovexWalPayloadKind kind,
		ImmutableArray<int> int32Cells,
		int[]? int32Flat,
		ushort columnCount,
		int rowCount,
		byte[]? rowBody,
		byte[]? payload,
		int payloadBytes,
		bool flush)
	{
		Kind = kind;
		Int32Cells = int32Cells;
		_int32Flat = int32Flat;
		_columnCount = columnCount;
		_rowCount = rowCount;
		_rowBody = rowBody;
		Payload = payload;
		PayloadBytes = payloadBytes;
		// This is the 24-byte frame overhead plus the payload size. For example, payloadBytes 100
		// gives 124. The checked context throws OverflowException if the sum would pass
		// int.MaxValue.
		AccountedBytes = checked(24 + payloadBytes);
		Flush = flush;
	}

	public LorrovexWalPayloadKind Kind { get; }

	public ImmutableArray<int> Int32Cells { get; }

	public byte[]? Payload { get; }

	public int PayloadBytes { get; }

	public int AccountedBytes { get; }

	public bool Flush { get; }

	/// <summary>
	/// Only Prebuilt sets Payload, so this is true only for frames made by that factory.
	/// </summary>
	public bool HasPrebuiltWalPayload => Payload is not null;

	/// <summary>
	/// payloadBytes is given by the caller and is used only for accounting. The real payload is
	/// built later in Marshal, so the two sizes are not checked against each other here.
	/// </summary>
	public static LorrovexVolatileStagedFrame Int32Row(ImmutableArray<int> cells, int payloadBytes, bool flush)
	{
		return new LorrovexVolatileStagedFrame(
			LorrovexWalPayloadKind.InsertInt32Row,
			cells,
			null,
			0,
			0,
			null,
			null,
			payloadBytes,
			flush);
	}

	public static LorrovexVolatileStagedFrame Int32Batch(int[] flatCells, ushort columnCount, int rowCount, int payloadBytes, bool flush)
	{
		return new LorrovexVolatileStagedFrame(
			LorrovexWalPayloadKind.InsertInt32RowBatch,
			default,
			flatCells,
			columnCount,
			rowCount,
			null,
			null,
			payloadBytes,
			flush);
	}

	public static LorrovexVolatileStagedFrame SlabV2Row(byte[] rowBody, int payloadBytes, bool flush)
	{
		return new LorrovexVolatileStagedFrame(
			LorrovexWalPayloadKind.InsertRow,
			default,
			null,
			0,
			0,
			rowBody,
			null,
			payloadBytes,
			flush);
	}

	/// <summary>
	/// The payload size comes from the array length, so AccountedBytes matches the bytes that will
	/// be written.
	/// </summary>
	public static LorrovexVolatileStagedFrame Prebuilt(LorrovexWalPayloadKind kind, byte[] payload, bool flush)
	{
		return new LorrovexVolatileStagedFrame(kind, default, null, 0, 0, null, payload, payload.Length, flush);
	}

	/// <summary>
	/// A prebuilt payload is returned as the same array. In that case txnId and the type name are
	/// ignored, so any transaction id must already be inside those bytes. The other kinds build a
	/// new array each time Marshal is called.
	/// </summary>
	public byte[] Marshal(ulong txnId, ReadOnlySpan<byte> logicalTypeNameUtf8)
	{
		if (Payload is not null)
		{
			return Payload;
		}

		if (Kind == LorrovexWalPayloadKind.InsertInt32Row)
		{
			return LorrovexWalFrameMarshaller.BuildInsertInt32RowPayload(txnId, logicalTypeNameUtf8, Int32Cells.AsSpan());
		}

		if (Kind == LorrovexWalPayloadKind.InsertInt32RowBatch)
		{
			return LorrovexWalFrameMarshaller.BuildInsertInt32RowBatchPayload(
				txnId,
				logicalTypeNameUtf8,
				_columnCount,
				_rowCount,
				_int32Flat);
		}

		if (Kind == LorrovexWalPayloadKind.InsertRow)
		{
			return LorrovexWalFrameMarshaller.BuildInsertRowBodyPayload(txnId, logicalTypeNameUtf8, _rowBody!);
		}

		// Reached only if Kind is not one of the three built kinds and no prebuilt payload exists.
		// This can happen with a default-constructed value.
		throw new InvalidOperationException("Unsupported staged volatile frame kind.");
	}
}
