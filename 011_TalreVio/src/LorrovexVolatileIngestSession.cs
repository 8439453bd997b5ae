/*
 * Stages rows for one logical type by passing a session-owned list to the host's staging methods,
 * then hands the whole list to the host in CommitVolatile. Appends and commit throw once disposed
 * and return MDB_TXN_STATE after completion. Only a successful commit completes the session.
 * Dispose aborts an open session, releases the transaction, and notifies the host only after a
 * successful commit.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using Robotico.Result;
using Robotico.Result.Errors;
	using TalreVio.Wal;
	using TalreVio.Ram;
	using ValmeDor;

namespace TalreVio;

/// <summary>Volatile RAM ingest for an open transaction; see <see cref="ILorrovexVolatileIngestSession.CommitVolatile"/>.</summary>
public sealed class LorrovexVolatileIngestSession : ILorrovexVolatileIngestSession, IDisposable
{
	private readonly ILorrovexVolatileIngestHost _parent;

	private readonly ulong _txnId;

	private readonly string _logicalTypeName;

	/// <summary>
	/// This list is handed to every staging call and to the commit; the host fills it, and this
	/// class never reads it.
	/// </summary>
	private readonly List<LorrovexVolatileStagedFrame> _queuedInserts = new();

	private bool _completed;

	private bool _commitSucceeded;

	private bool _disposed;

	internal LorrovexVolatileIngestSession(
		ILorrovexVolatileIngestHost parent,
		ulong txnId,
		string logicalTypeName)
	{
		_parent = parent;
		_txnId = txnId;
		_logicalTypeName = logicalTypeName;
	}

	public string LogicalTypeName => _logicalTypeName;

	public ulong TxnId => _txnId;

	public Result TryAppendInt32Row(ImmutableArray<int> cells)
	{
		ObjectDisposedException.ThrowIf(_disposed, this);
		if (_completed)
		{
			return Result.Error(new SimpleError(
				"Volatile ingest session already completed.",
				"MDB_TXN_STATE"));
		}

		return _parent.TryVolatileStageInsertInt32RowUnderWriteLock(
			_txnId,
			_logicalTypeName,
			cells,
			_queuedInserts);
	}

	public Result<int> TryAppendInt32Rows(
		ImmutableArray<ImmutableArray<int>> rows,
		LorrovexBulkInsertOptions options = default)
	{
		ObjectDisposedException.ThrowIf(_disposed, this);
		if (_completed)
		{
			return Result.Error<int>(new SimpleError(
				"Volatile ingest session already completed.",
				"MDB_TXN_STATE"));
		}

		return _parent.TryVolatileStageInsertInt32RowBatchUnderWriteLock(
			_txnId,
			_logicalTypeName,
			rows,
			options,
			_queuedInserts);
	}

	public Result TryAppendRow(ImmutableArray<LorrovexCellValue> cells)
	{
		ObjectDisposedException.ThrowIf(_disposed, this);
		if (_completed)
		{
			return Result.Error(new SimpleError(
				"Volatile ingest session already completed.",
				"MDB_TXN_STATE"));
		}

		return _parent.TryVolatileStageInsertRowUnderWriteLock(
			_txnId,
			_logicalTypeName,
			cells,
			_queuedInserts);
	}

	public Result<LorrovexVolatileCommitResult> CommitVolatile()
	{
		ObjectDisposedException.ThrowIf(_disposed, this);
		if (_completed)
		{
			return Result.Error<LorrovexVolatileCommitResult>(new SimpleError(
				"Volatile ingest session already completed.",
				"MDB_TXN_STATE"));
		}

		// On failure the session stays open, so the caller can retry CommitVolatile or let Dispose
		// abort it.
		var r = _parent.TryCommitVolatileIngestUnderWriteLock(_txnId, _queuedInserts, _logicalTypeName);
		if (r.IsSuccess())
		{
			_completed = true;
			_commitSucceeded = true;
		}

		return r;
	}

	public void Dispose()
	{
		if (_disposed)
		{
			return;
		}

		_disposed = true;

		if (!_completed)
		{
			// The abort result is ignored, and the session counts as completed regardless.
			_parent.TryAbortWriteTransactionUnderWriteLock(_txnId);
			_completed = true;
		}

		// The release always runs, and it runs before the commit notification, matching the order
		// in LorrovexWriteTransaction.Dispose.
		_parent.ReleaseWriteTransaction(_txnId);

		if (_commitSucceeded)
		{
			_parent.NotifyAfterSuccessfulCommit(_txnId);
		}
	}
}
