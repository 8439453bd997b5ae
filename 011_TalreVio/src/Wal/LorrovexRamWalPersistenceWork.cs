/*
 * Describes one item of background WAL work. The item is one of four kinds: a single queued frame,
 * a batch of volatile frames, a whole volatile transaction, or a request to flush to the OS with a
 * completion callback. Each factory fills exactly one payload member and leaves the others null. A
 * consumer tells the kinds apart by checking IsOsFlush and which member is non-null.
 */
namespace TalreVio.Wal;

/// <summary>
/// One unit of work for background WAL persistence (either a staged data frame or a DETF flush completion callback).
/// </summary>
internal readonly struct LorrovexRamWalPersistenceWork
{
	/// <summary>
	/// The constructor is private, so items can only come from the four factories. That keeps at
	/// most one payload member set per item.
	/// </summary>
	private LorrovexRamWalPersistenceWork(
		bool isOsFlush,
		LorrovexWalAsyncQueuedFrame? frame,
		LorrovexWalAsyncQueuedFrame[]? volatileBatch,
		Action<Result>? flushComplete,
		LorrovexVolatileTxnPipelineBatch? volatileTxn)
	{
		IsOsFlush = isOsFlush;
		Frame = frame;
		VolatileBatch = volatileBatch;
		FlushComplete = flushComplete;
		VolatileTxn = volatileTxn;
	}

	public bool IsOsFlush { get; }

	public LorrovexWalAsyncQueuedFrame? Frame { get; }

	public LorrovexWalAsyncQueuedFrame[]? VolatileBatch { get; }

	public Action<Result>? FlushComplete { get; }

	public LorrovexVolatileTxnPipelineBatch? VolatileTxn { get; }

	public static LorrovexRamWalPersistenceWork FromFrame(LorrovexWalAsyncQueuedFrame frame)
	{
		return new LorrovexRamWalPersistenceWork(false, frame, null, null, null);
	}

	public static LorrovexRamWalPersistenceWork FromOsFlush(Action<Result> onFlushComplete)
	{
		// This is the only factory that sets IsOsFlush to true and supplies FlushComplete. Frame
		// stays null because no frame is written for a flush request.
		return new LorrovexRamWalPersistenceWork(true, default, null, onFlushComplete, null);
	}

	public static LorrovexRamWalPersistenceWork FromVolatileFrameBatch(LorrovexWalAsyncQueuedFrame[] frames)
	{
		return new LorrovexRamWalPersistenceWork(false, default, frames, null, null);
	}

	public static LorrovexRamWalPersistenceWork FromVolatileTxn(LorrovexVolatileTxnPipelineBatch batch)
	{
		return new LorrovexRamWalPersistenceWork(false, default, null, null, batch);
	}
}
