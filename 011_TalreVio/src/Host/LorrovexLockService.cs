/*
 * Wraps a non-recursive reader-writer lock and a single-slot commit barrier, and records which
 * thread holds the write lock and why. Callers pair NoteWriteLockEnter and NoteWriteLockExit with
 * the lock calls themselves. Reasons that replace the committed snapshot move the write epoch on
 * entry and again on exit, so a reader that sees a changed ReadWriteEpoch knows such a writer or a
 * snapshot mutation ran in between. Checkpoint publishing is allowed only from inside the write
 * lock.
 */
using System.Threading;
using TalreVio.Persistence;
using Robotico.Result;

namespace TalreVio.Host;

/// <summary>
/// Guards shared mutable state (WAL append, flush marker, write epoch).
/// Fine-grained primary/secondary/posting structures use <see cref="Lock"/> objects.
/// </summary>
internal sealed class LorrovexLockService : IDisposable
{
	private readonly ReaderWriterLockSlim _rw = new(LockRecursionPolicy.NoRecursion);

	/// <summary>
	/// Capacity-1 slot, so at most one commit barrier holder exists at a time.
	/// </summary>
	private readonly SemaphoreSlim _commitBarrierWriterSlot = new(1, 1);

	private bool _disposed;
	private int _writeLockOwnerThreadId;
	private string? _writeLockReason;
	private int _writeEpoch;
	/// <summary>
	/// True only when the current writer moved the epoch on entry; exit then moves it once more,
	/// and nested snapshot mutations skip their own moves.
	/// </summary>
	private bool _writeEpochHeldWithLock;
	/// <summary>
	/// Nesting depth of snapshot mutations; only the outermost enter and exit move the epoch.
	/// </summary>
	private int _writeEpochMutationDepth;

	internal bool IsWriteLockHeld => _rw.IsWriteLockHeld;

	internal bool IsReadLockHeld => _rw.IsReadLockHeld;

	internal int CurrentReadCount => _rw.CurrentReadCount;

	internal int WaitingWriteCount => _rw.WaitingWriteCount;

	internal int WaitingReadCount => _rw.WaitingReadCount;

	internal int WriteLockOwnerThreadId => _writeLockOwnerThreadId;

	internal string? WriteLockReason => _writeLockReason;

	internal bool CommitBarrierHeld { get; private set; }

	internal ulong CommitBarrierOwnerTxnId { get; private set; }

	internal int ReadWriteEpoch() => Volatile.Read(in _writeEpoch);

	internal bool TryEnterWriteLock(int millisecondsTimeout) => _rw.TryEnterWriteLock(millisecondsTimeout);

	internal void ExitWriteLock() => _rw.ExitWriteLock();

	internal bool TryEnterReadLock(int millisecondsTimeout) => _rw.TryEnterReadLock(millisecondsTimeout);

	internal void ExitReadLock() => _rw.ExitReadLock();

	/// <summary>
	/// Waiting only takes the slot; ownership must also be recorded, or ReleaseCommitBarrier sees
	/// CommitBarrierHeld false and never gives the slot back.
	/// </summary>
	internal bool TryWaitCommitBarrier(int millisecondsTimeout) => _commitBarrierWriterSlot.Wait(millisecondsTimeout);

	internal void MarkCommitBarrierHeld() => CommitBarrierHeld = true;

	internal void SetCommitBarrierOwner(ulong ownerTxnId) => CommitBarrierOwnerTxnId = ownerTxnId;

	internal void NoteCommitBarrierAcquired(ulong ownerTxnId)
	{
		CommitBarrierHeld = true;
		CommitBarrierOwnerTxnId = ownerTxnId;
	}

	internal void ReleaseCommitBarrier()
	{
		// Returning early makes repeat releases harmless; releasing the capacity-1 semaphore twice
		// would throw SemaphoreFullException.
		if (!CommitBarrierHeld)
		{
			return;
		}

		CommitBarrierHeld = false;
		CommitBarrierOwnerTxnId = 0;
		_commitBarrierWriterSlot.Release();
	}

	/// <summary>
	/// Writer regions that are expected to replace or restore the committed in-memory tuple snapshot
	/// (vacuum publish, checkpoint compaction, flush, dispose). Ordinary commits and reads stay on
	/// the same <see cref="ReadWriteEpoch"/>.
	/// </summary>
	internal static bool WriteLockReasonMutatesCommittedSnapshot(string? reason) =>
		reason is "vacuum" or "checkpoint" or "checkpoint-publish" or "flush" or "dispose-drain" or "quiesce" or "commit-barrier-reenter";

	internal void NoteWriteLockEnter(string? reason)
	{
		_writeLockOwnerThreadId = Environment.CurrentManagedThreadId;
		_writeLockReason = reason;
		// Example: reason "flush" moves the epoch from 4 to 5 here and exit moves it to 6; a null
		// or unlisted reason leaves it at 4.
		if (WriteLockReasonMutatesCommittedSnapshot(reason))
		{
			Interlocked.Increment(ref _writeEpoch);
			_writeEpochHeldWithLock = true;
		}
	}

	internal void NoteWriteLockExit()
	{
		if (_writeEpochHeldWithLock)
		{
			Interlocked.Increment(ref _writeEpoch);
			_writeEpochHeldWithLock = false;
		}

		_writeLockReason = null;
		_writeLockOwnerThreadId = 0;
	}

	/// <summary>
	/// Advances the read/write epoch while tuple rows are being swapped under a concurrent
	/// <see cref="ILorrovexMemoryFirstReadModel"/> overlay read lock.
	/// </summary>
	internal void EnterCommittedSnapshotMutation()
	{
		// The depth is counted even when the held-lock case suppresses the move, so the matching
		// exit still balances it.
		if (Interlocked.Increment(ref _writeEpochMutationDepth) == 1 &&
			!_writeEpochHeldWithLock)
		{
			Interlocked.Increment(ref _writeEpoch);
		}
	}

	internal void ExitCommittedSnapshotMutation()
	{
		if (Interlocked.Decrement(ref _writeEpochMutationDepth) == 0 &&
			!_writeEpochHeldWithLock)
		{
			Interlocked.Increment(ref _writeEpoch);
		}
	}

	internal Result<long> TryPublishPrimary(
		ILorrovexCheckpointPublisher publisher,
		string primaryPath,
		string tempPath,
		long composedPrimaryLength,
		bool encryptionAtRest,
		bool compactPrimary)
	{
		// IsWriteLockHeld checks the calling thread, so a write lock held by another thread does
		// not satisfy this.
		if (!IsWriteLockHeld)
		{
			throw new InvalidOperationException("Checkpoint publish requires the write lock.");
		}

		return publisher.TryPublish(primaryPath, tempPath, composedPrimaryLength, encryptionAtRest, compactPrimary);
	}

	public void Dispose()
	{
		// Repeat calls return early so both primitives are disposed only once.
		if (_disposed)
		{
			return;
		}

		_disposed = true;
		_rw.Dispose();
		_commitBarrierWriterSlot.Dispose();
	}
}
