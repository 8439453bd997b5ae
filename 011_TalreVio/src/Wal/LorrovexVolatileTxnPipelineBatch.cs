namespace TalreVio.Wal;

/// <summary>
/// Volatile txn work queued as one item to avoid FIFO gaps between DETF begin and commit.
/// </summary>
internal sealed class LorrovexVolatileTxnPipelineBatch
{
	internal required ulong TxnId { get; init; }

	internal required bool BeginFlush { get; init; }

	internal required bool CommitFlush { get; init; }

	/// <summary>
	/// Accounted byte totals are stored as given; nothing here checks that the begin, commit and
	/// data parts add up to the total.
	/// </summary>
	internal required ulong CommitBarrier { get; init; }

	internal required int BeginAccountedBytes { get; init; }

	internal required int CommitAccountedBytes { get; init; }

	internal required int TotalAccountedBytes { get; init; }

	/// <summary>
	/// Defaults to empty so the worker can iterate without a null check when a txn has no frames.
	/// </summary>
	internal LorrovexWalAsyncQueuedFrame[] DataFrames { get; init; } = Array.Empty<LorrovexWalAsyncQueuedFrame>();

	internal LorrovexVolatileStagedFrame[] StagedFrames { get; init; } = Array.Empty<LorrovexVolatileStagedFrame>();

	internal byte[] LogicalTypeNameUtf8 { get; init; } = Array.Empty<byte>();
}
