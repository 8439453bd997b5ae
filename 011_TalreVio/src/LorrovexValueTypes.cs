/*
 * Wraps an engine write session, addressing every engine call by one transaction id, and defines
 * the options record that supplies Commit() defaults. Row operations first throw if disposed, then
 * return an MDB_TXN_STATE error once the transaction has completed; most of them then delegate to
 * the engine's matching UnderWriteLock method. Commit and Abort mark the transaction completed
 * only when the engine reports success. Dispose aborts a transaction that is still open, releases
 * it, and then sends the after-commit notification only if a commit succeeded. Row ids are
 * allocated locally from the transaction id and a per-transaction counter.
 */
using System;
using System.Collections.Immutable;
using TalreVio.Ram;
using TalreVio.Wal;
using ValmeDor;
using Robotico.Result;
using Robotico.Result.Errors;

namespace TalreVio;

/// <summary>Optional settings for begin-write-transaction calls.</summary>
public readonly record struct LorrovexWriteTransactionOptions(
	LorrovexCommitPersistenceMode DefaultCommitPersistenceMode = LorrovexCommitPersistenceMode.RamDefault,
	TimeSpan DefaultDiskAcknowledgedCommitWaitTimeout = default,
	bool DeferDataPlaneWalUntilCommit = false);

/// <summary>Atomic write batch backed by a locked engine session.</summary>
public sealed class LorrovexWriteTransaction : IDisposable
{
	/// <summary>
	/// Performs every read and write; this class only tracks the transaction id and completion
	/// state around it.
	/// </summary>
	private readonly ILorrovexEngineWriteSession _engine;

	/// <summary>
	/// Passed to every engine call and shifted into the upper 32 bits of each id from
	/// TryAllocateRowIds.
	/// </summary>
	private readonly ulong _txnId;

	/// <summary>
	/// Read only by the parameterless Commit() for its persistence mode and wait timeout.
	/// </summary>
	private readonly LorrovexWriteTransactionOptions _beginOptions;

	/// <summary>
	/// Set by a successful Commit or Abort, or by Dispose; after that, operations return
	/// MDB_TXN_STATE and Abort returns success.
	/// </summary>
	private bool _completed;

	/// <summary>
	/// Set only by a successful Commit; Dispose uses it to decide whether to notify the engine.
	/// </summary>
	private bool _commitSucceeded;

	/// <summary>
	/// Stays 0 until Commit succeeds, then holds the barrier the engine reported.
	/// </summary>
	private ulong _walCommitPersistenceBarrier;

	/// <summary>
	/// Once true, every public method except Dispose and the two properties throws
	/// ObjectDisposedException.
	/// </summary>
	private bool _disposed;

	/// <summary>
	/// Starts at 1, so the allocator never issues suffix 0; after suffix uint.MaxValue is issued,
	/// the increment wraps to 0 and the capacity check rejects further requests.
	/// </summary>
	private uint _nextAllocatedRowIdSuffix = 1;

	/// <summary>
	/// With default options, Commit() uses RamDefault persistence and a zero wait timeout.
	/// </summary>
	internal LorrovexWriteTransaction(
		ILorrovexEngineWriteSession engine,
		ulong txnId,
		LorrovexWriteTransactionOptions beginOptions = default)
	{
		_engine = engine;
		_txnId = txnId;
		_beginOptions = beginOptions;
	}

	public ulong TxnId => _txnId;

	/// <summary>WAL sequence published after commit completes on this transaction (<c>0</c> when unknown).</summary>
	public ulong WalCommitPersistenceBarrier => _walCommitPersistenceBarrier;

	public Result TryDeleteRow(string logicalTypeName, LorrovexCellValue primaryKey)
	{
		// Disposal is checked before completion, so a disposed transaction throws rather than
		// returning a Result error.
		ObjectDisposedException.ThrowIf(_disposed, this);

		if (_completed)
		{
			return Result.Error(new SimpleError(
				"Transaction already completed.",
				"MDB_TXN_STATE"));
		}

		return _engine.TryDeleteRowUnderWriteLock(_txnId, logicalTypeName, primaryKey);
	}

	public Result TryInsertRow(
		string logicalTypeName,
		ImmutableArray<LorrovexCellValue> cells)
	{
		ObjectDisposedException.ThrowIf(_disposed, this);

		if (_completed)
		{
			return Result.Error(new SimpleError(
				"Transaction already completed.",
				"MDB_TXN_STATE"));
		}

		return _engine.TryInsertRowUnderWriteLock(_txnId, logicalTypeName, cells);
	}

	public Result TryDeleteInt32RowByFirstCell(string logicalTypeName, int keyFirstCell)
	{
		ObjectDisposedException.ThrowIf(_disposed, this);

		if (_completed)
		{
			return Result.Error(new SimpleError(
				"Transaction already completed.",
				"MDB_TXN_STATE"));
		}

		return _engine.TryDeleteInt32RowByFirstCellUnderWriteLock(
			_txnId,
			logicalTypeName,
			keyFirstCell);
	}

	public Result TryInsertInt32Row(string logicalTypeName, ImmutableArray<int> cells)
	{
		ObjectDisposedException.ThrowIf(_disposed, this);

		if (_completed)
		{
			return Result.Error(new SimpleError(
				"Transaction already completed.",
				"MDB_TXN_STATE"));
		}

		return _engine.TryInsertInt32RowUnderWriteLock(_txnId, logicalTypeName, cells);
	}

	/// <summary>Bulk-inserts rows into an open transaction. See <see cref="LorrovexBulkInsertOptions"/> for checking levels.</summary>
	public Result<int> TryInsertRows(
		string logicalTypeName,
		ImmutableArray<ImmutableArray<LorrovexCellValue>> rows,
		LorrovexBulkInsertOptions options = default)
	{
		ObjectDisposedException.ThrowIf(_disposed, this);

		if (_completed)
		{
			return Result.Error<int>(new SimpleError(
				"Transaction already completed.",
				"MDB_TXN_STATE"));
		}

		return _engine.TryInsertRowsUnderWriteLock(_txnId, logicalTypeName, rows, options);
	}

	public Result<int> TryInsertInt32Rows(
		string logicalTypeName,
		ImmutableArray<ImmutableArray<int>> rows,
		LorrovexBulkInsertOptions options = default)
	{
		ObjectDisposedException.ThrowIf(_disposed, this);

		if (_completed)
		{
			return Result.Error<int>(new SimpleError(
				"Transaction already completed.",
				"MDB_TXN_STATE"));
		}

		return _engine.TryInsertInt32RowsUnderWriteLock(_txnId, logicalTypeName, rows, options);
	}

	/// <summary>Low-level insert from a caller-owned flat row-major buffer.</summary>
	public Result<int> TryInsertInt32RowsFlat(
		string logicalTypeName,
		int[] flat,
		int colCount,
		int rowCount,
		LorrovexBulkInsertOptions options = default)
	{
		ObjectDisposedException.ThrowIf(_disposed, this);

		if (_completed)
		{
			return Result.Error<int>(new SimpleError(
				"Transaction already completed.",
				"MDB_TXN_STATE"));
		}

		return _engine.TryInsertInt32RowsFlatUnderWriteLock(
			_txnId,
			logicalTypeName,
			flat,
			colCount,
			rowCount,
			options);
	}

	public Result Commit()
	{
		// The call goes through the overload below, so it gets the same disposal and completion
		// checks.
		return Commit(
			_beginOptions.DefaultCommitPersistenceMode,
			_beginOptions.DefaultDiskAcknowledgedCommitWaitTimeout);
	}

	/// <summary>
	/// Publishes changes for this transaction. <see cref="LorrovexCommitPersistenceMode.DiskAcknowledged"/> blocks until
	/// persistence through the commit WAL frame is acknowledged.
	/// </summary>
	public Result Commit(
		LorrovexCommitPersistenceMode persistenceMode,
		TimeSpan diskAcknowledgedWaitTimeout = default)
	{
		ObjectDisposedException.ThrowIf(_disposed, this);

		if (_completed)
		{
			return Result.Error(new SimpleError(
				"Transaction already completed.",
				"MDB_TXN_STATE"));
		}

		// The barrier arrives through an out parameter and is kept only when the commit succeeds.
		var commitResult = _engine.TryCommitWriteTransactionUnderWriteLock(
			_txnId,
			out var barrier,
			persistenceMode,
			diskAcknowledgedWaitTimeout);

		// A failed commit leaves the transaction open, so the caller can retry Commit or call
		// Abort, and Dispose will still abort it.
		if (commitResult.IsSuccess())
		{
			_completed = true;
			_commitSucceeded = true;
			_walCommitPersistenceBarrier = barrier;
		}

		return commitResult;
	}

	public Result<int> TryBulkDeleteRowsWhere(
		LorrovexBulkDeletePredicate predicate,
		LorrovexBulkDeleteOptions options = default)
	{
		ObjectDisposedException.ThrowIf(_disposed, this);

		if (_completed)
		{
			return Result.Error<int>(new SimpleError(
				"Transaction already completed.",
				"MDB_TXN_STATE"));
		}

		return _engine.TryBulkDeleteRowsWhereUnderWriteLock(_txnId, predicate, options);
	}

	/// <summary>Removes rows matching <paramref name="purge"/>, then bulk-inserts <paramref name="replacementRows"/> under the same insert rules as <see cref="TryInsertRows"/>.</summary>
	public Result<(int Deleted, int Inserted)> TryReplaceSessionRows(
		LorrovexBulkDeletePredicate purge,
		ImmutableArray<ImmutableArray<LorrovexCellValue>> replacementRows,
		LorrovexBulkInsertOptions insertOptions = default)
	{
		ObjectDisposedException.ThrowIf(_disposed, this);

		if (_completed)
		{
			return Result.Error<(int, int)>(new SimpleError(
				"Transaction already completed.",
				"MDB_TXN_STATE"));
		}

		// The public method is reused, so its checks run again; the delete always uses default
		// options, not insertOptions.
		var deleted = TryBulkDeleteRowsWhere(
			purge,
			default);

		if (!deleted.IsSuccess(out var deletedCount, out var delErr))
		{
			return Result.Error<(int, int)>(delErr);
		}

		// Inserts go to the type named by the purge predicate, so both steps act on the same
		// table.
		var insert = TryInsertRows(purge.LogicalTypeName, replacementRows, insertOptions);
		// If the insert fails, the deletions are already staged in this transaction; nothing here
		// undoes them.
		if (!insert.IsSuccess(out var insertedCount, out var insErr))
		{
			return Result.Error<(int, int)>(insErr);
		}

		return Result.Success((deletedCount, insertedCount));
	}

	/// <summary>Telemetry-shaped replace: purge <c>session_id</c> then insert deterministic ids. See <see cref="ILorrovexEngineWriteSession.TryReplaceTelemetrySessionUnderWriteLock"/>.</summary>
	public Result<(int Deleted, int Inserted)> TryReplaceTelemetrySession(
		int targetSessionId,
		int firstReplacementId,
		int rowsPerSession,
		LorrovexBulkInsertOptions insertOptions = default)
	{
		ObjectDisposedException.ThrowIf(_disposed, this);

		if (_completed)
		{
			return Result.Error<(int, int)>(new SimpleError(
				"Transaction already completed.",
				"MDB_TXN_STATE"));
		}

		return _engine.TryReplaceTelemetrySessionUnderWriteLock(
			_txnId,
			targetSessionId,
			firstReplacementId,
			rowsPerSession,
			insertOptions);
	}

	/// <summary>Allocates monotonic processed-row ids local to this transaction without reading a shared global rowid lease.</summary>
	public Result<ImmutableArray<ulong>> TryAllocateRowIds(int count)
	{
		ObjectDisposedException.ThrowIf(_disposed, this);

		if (_completed)
		{
			return Result.Error<ImmutableArray<ulong>>(new SimpleError(
				"Transaction already completed.",
				"MDB_TXN_STATE"));
		}

		// Zero or negative counts are rejected before any id is produced.
		if (count <= 0)
		{
			return Result.Error<ImmutableArray<ulong>>(new SimpleError(
				"Row id allocation count must be positive.",
				"MDB_ARG"));
		}

		// This counts the suffixes still available: with the counter at 1 it is uint.MaxValue, and
		// with the counter at 10 it is uint.MaxValue − 9. Once the counter has wrapped to 0, the
		// uint arithmetic also wraps and yields 0, so every request fails.
		var remaining = uint.MaxValue - _nextAllocatedRowIdSuffix + 1;
		// The cast is exact because count is already known to be positive.
		if ((uint)count > remaining)
		{
			return Result.Error<ImmutableArray<ulong>>(new SimpleError(
				"Row id allocation exceeds transaction allocator capacity.",
				"MDB_ROWID_RANGE"));
		}

		var ids = ImmutableArray.CreateBuilder<ulong>(count);
		// For txnId 5, the prefix is 0x5_0000_0000, so the first allocation returns 0x5_0000_0001,
		// 0x5_0000_0002, and so on.
		var prefix = _txnId << 32;
		for (var i = 0; i < count; i++)
		{
			ids.Add(prefix | _nextAllocatedRowIdSuffix);
			// The counter persists across calls, so a later call continues the same sequence; a
			// call rejected above consumes no suffixes.
			_nextAllocatedRowIdSuffix++;
		}

		// The builder's capacity equals count and exactly count items were added, which
		// MoveToImmutable requires.
		return Result.Success(ids.MoveToImmutable());
	}

	public Result<int> TryDeleteInt32PrimaryKeyHalfOpenRange(
		string logicalTypeName,
		int loInclusive,
		int hiExclusive)
	{
		ObjectDisposedException.ThrowIf(_disposed, this);
		if (_completed)
		{
			return Result.Error<int>(new SimpleError(
				"Transaction already completed.",
				"MDB_TXN_STATE"));
		}

		// The name is validated only after the state checks and throws instead of returning an
		// error; the range covers keys k with loInclusive ≤ k < hiExclusive, so 10 and 13 cover
		// 10, 11 and 12.
		ArgumentException.ThrowIfNullOrWhiteSpace(logicalTypeName);

		return _engine.TryDeleteInt32PrimaryKeyHalfOpenRangeUnderWriteLock(
			_txnId,
			logicalTypeName,
			loInclusive,
			hiExclusive);
	}

	/// <summary>Deletes rows whose first cell is an <see cref="LorrovexKind.Int32"/> primary key contained in <paramref name="keys"/>.</summary>
	public Result<int> TryDeleteInt32RowsByFirstCellBatch(
		string logicalTypeName,
		ImmutableArray<int> keys)
	{
		ObjectDisposedException.ThrowIf(_disposed, this);
		if (_completed)
		{
			return Result.Error<int>(new SimpleError(
				"Transaction already completed.",
				"MDB_TXN_STATE"));
		}

		return _engine.TryDeleteInt32RowsByFirstCellBatchUnderWriteLock(_txnId, logicalTypeName, keys);
	}

	/// <summary>
	/// PK lookup under this transaction’s write-session snapshot (staged inserts/updates/deletes included).
	/// Use before <see cref="Commit()"/> for read-your-writes against staged state.
	/// </summary>
	public Result<LorrovexRowRecord> TryReadRowByPrimaryKey(
		string logicalTypeName,
		LorrovexCellValue primaryKey)
	{
		ObjectDisposedException.ThrowIf(_disposed, this);
		if (_completed)
		{
			return Result.Error<LorrovexRowRecord>(new SimpleError(
				"Transaction already completed.",
				"MDB_TXN_STATE"));
		}

		return _engine.TryReadRowByPrimaryKeyUnderWriteLock(
			_txnId,
			logicalTypeName,
			primaryKey);
	}

	/// <summary>Replaces all Int32 cells for an existing row (same contract as <see cref="ILorrovexEngineWriteSession.TryUpdateInt32RowInPlaceUnderWriteLock"/>). Publishes at <see cref="Commit()"/>.</summary>
	public Result TryUpdateInt32RowInPlace(
		string logicalTypeName,
		ImmutableArray<int> cells)
	{
		ObjectDisposedException.ThrowIf(_disposed, this);

		if (_completed)
		{
			return Result.Error(new SimpleError(
				"Transaction already completed.",
				"MDB_TXN_STATE"));
		}

		return _engine.TryUpdateInt32RowInPlaceUnderWriteLock(_txnId, logicalTypeName, cells);
	}

	/// <inheritdoc cref="TryUpdateInt32RowInPlace(string, ImmutableArray{int})"/>
	public Result TryUpdateInt32RowInPlace(string logicalTypeName, ReadOnlySpan<int> cells)
	{
		ObjectDisposedException.ThrowIf(_disposed, this);
		if (_completed)
		{
			return Result.Error(new SimpleError(
				"Transaction already completed.",
				"MDB_TXN_STATE"));
		}

		// A live database takes the span directly; any other engine needs the cells copied into an
		// ImmutableArray first.
		if (_engine is LorrovexLiveDatabase live)
		{
			return live.TryUpdateInt32RowInPlaceUnderWriteLock(_txnId, logicalTypeName, cells);
		}

		return _engine.TryUpdateInt32RowInPlaceUnderWriteLock(
			_txnId,
			logicalTypeName,
			ImmutableArray.Create(cells.ToArray()));
	}

	public Result<int> TryUpdateInt32RowsInPlace(
		string logicalTypeName,
		ImmutableArray<ImmutableArray<int>> rows,
		LorrovexBulkInsertOptions options = default)
	{
		ObjectDisposedException.ThrowIf(_disposed, this);

		if (_completed)
		{
			return Result.Error<int>(new SimpleError(
				"Transaction already completed.",
				"MDB_TXN_STATE"));
		}

		return _engine.TryUpdateInt32RowsInPlaceUnderWriteLock(_txnId, logicalTypeName, rows, options);
	}

	/// <summary>See <see cref="ILorrovexEngineWriteSession.TryUpdateInt32RowsInPlaceFlatUnderWriteLock"/>.</summary>
	public Result<int> TryUpdateInt32RowsInPlaceFlat(
		string logicalTypeName,
		int[] flat,
		int colCount,
		LorrovexBulkInsertOptions options = default)
	{
		ObjectDisposedException.ThrowIf(_disposed, this);
		if (_completed)
		{
			return Result.Error<int>(new SimpleError(
				"Transaction already completed.",
				"MDB_TXN_STATE"));
		}

		return _engine.TryUpdateInt32RowsInPlaceFlatUnderWriteLock(
			_txnId,
			logicalTypeName,
			flat,
			colCount,
			options);
	}

	/// <summary>See <see cref="ILorrovexEngineWriteSession.TryUpdateInt32ValColumnInPlaceUnderWriteLock"/>.</summary>
	public Result<int> TryUpdateInt32ValColumnInPlace(
		string logicalTypeName,
		int[] vals,
		LorrovexBulkInsertOptions options = default)
	{
		ObjectDisposedException.ThrowIf(_disposed, this);
		if (_completed)
		{
			return Result.Error<int>(new SimpleError(
				"Transaction already completed.",
				"MDB_TXN_STATE"));
		}

		return _engine.TryUpdateInt32ValColumnInPlaceUnderWriteLock(_txnId, logicalTypeName, vals, options);
	}

	/// <summary>See <see cref="ILorrovexEngineWriteSession.TryAddInt32ValColumnDeltaInPlaceUnderWriteLock"/>.</summary>
	public Result<int> TryAddInt32ValColumnDeltaInPlace(
		string logicalTypeName,
		int delta,
		LorrovexBulkInsertOptions options = default)
	{
		ObjectDisposedException.ThrowIf(_disposed, this);
		if (_completed)
		{
			return Result.Error<int>(new SimpleError(
				"Transaction already completed.",
				"MDB_TXN_STATE"));
		}

		return _engine.TryAddInt32ValColumnDeltaInPlaceUnderWriteLock(_txnId, logicalTypeName, delta, options);
	}

	/// <summary>Replaces all <see cref="LorrovexCellValue"/> cells for an existing row (same contract as <see cref="ILorrovexEngineWriteSession.TryUpdateRowInPlaceUnderWriteLock"/>).</summary>
	public Result TryUpdateRowInPlace(
		string logicalTypeName,
		ImmutableArray<LorrovexCellValue> cells)
	{
		ObjectDisposedException.ThrowIf(_disposed, this);

		if (_completed)
		{
			return Result.Error(new SimpleError(
				"Transaction already completed.",
				"MDB_TXN_STATE"));
		}

		return _engine.TryUpdateRowInPlaceUnderWriteLock(_txnId, logicalTypeName, cells);
	}

	public Result<LorrovexUpsertOutcome> TryUpsertRowByPrimaryKey(
		string logicalTypeName,
		ImmutableArray<LorrovexCellValue> cells)
	{
		ObjectDisposedException.ThrowIf(_disposed, this);

		if (_completed)
		{
			return Result.Error<LorrovexUpsertOutcome>(new SimpleError(
				"Transaction already completed.",
				"MDB_TXN_STATE"));
		}

		return _engine.TryUpsertRowByPrimaryKeyUnderWriteLock(_txnId, logicalTypeName, cells);
	}

	public Result Abort()
	{
		ObjectDisposedException.ThrowIf(_disposed, this);

		// Repeating Abort, or calling it after a successful Commit, succeeds without calling the
		// engine.
		if (_completed)
		{
			return Result.Success();
		}

		var result = _engine.TryAbortWriteTransactionUnderWriteLock(_txnId);
		// A failed abort leaves the transaction open, so Dispose will attempt the abort again.
		if (result.IsSuccess())
		{
			_completed = true;
		}

		return result;
	}

	public void Dispose()
	{
		if (_disposed)
		{
			return;
		}

		// The flag is set first, so a second Dispose returns immediately even if a later step
		// throws.
		_disposed = true;

		if (!_completed)
		{
			// The abort result is ignored, and the transaction counts as completed either way.
			_engine.TryAbortWriteTransactionUnderWriteLock(_txnId);
			_completed = true;
		}

		// The release happens in every path, after any abort and before the commit notification.
		_engine.ReleaseWriteTransaction(_txnId);

		if (_commitSucceeded)
		{
			_engine.NotifyAfterSuccessfulCommit(_txnId);
		}
	}
}
