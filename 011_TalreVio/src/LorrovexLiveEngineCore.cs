/*
 * Wraps one replaceable LorrovexLiveEngineState and forwards every read, write, staging, commit,
 * WAL and query call to whichever state is current when the call is made. TryCreateFromMapped
 * builds the first state from a mapped database and can finish hydrating secondary indexes from
 * persisted postings. TryRebindFromMappedAfterCheckpoint builds a replacement the same way and
 * installs it through ReplaceStateAfterCheckpoint. The only extra value this class keeps is the
 * live materialized-row cap, so that each installed state receives it. Insert and update staging
 * methods run admission and secondary-overlay checks here before handing the rows to the state.
 */
namespace TalreVio;

/// <summary>
/// Thin facade over a swappable LorrovexLiveEngineState. Every call goes to whatever state is
/// current, so after a checkpoint rebind all reads and writes reach the rebuilt state without
/// callers holding a new reference.
/// </summary>
internal sealed class LorrovexLiveEngineCore
{
    /// <summary>
    /// The single current state. It is reassigned only in ReplaceStateAfterCheckpoint, and each
    /// forwarding member reads it when called, so a reference taken before a swap would still point
    /// at the replaced state.
    /// </summary>
    private LorrovexLiveEngineState _state;
    /// <summary>
    /// Remembered cap, defaulting to 1_048_576 row versions. The constructor does not push it into
    /// the state it receives, so that state keeps its own cap until ConfigureLiveMaterializedRowCap
    /// runs. From then on each swapped-in state is given this value.
    /// </summary>
    private int _maxLiveMaterializedRowVersions = 1_048_576;

    /// <summary>
    /// Throws ArgumentNullException on a null state, so _state is never null after construction.
    /// </summary>
    internal LorrovexLiveEngineCore(LorrovexLiveEngineState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        _state = state;
    }

    /// <summary>
    /// Applies the database-wide live materialized-row cap. The cap is also carried over to state installed after a checkpoint.
    /// </summary>
    internal void ConfigureLiveMaterializedRowCap(int maxLiveMaterializedRowVersions)
    {
        // Stored before forwarding so a later checkpoint swap hands the same value to the rebuilt
        // state. The value is passed on unchanged, with no range check here.
        _maxLiveMaterializedRowVersions = maxLiveMaterializedRowVersions;
        _state.ConfigureLiveMaterializedRowCap(maxLiveMaterializedRowVersions);
    }

    /// <summary>
    /// Like every expression-bodied member below, this reads the state installed at call time, so
    /// after a rebind it reports the rebuilt state.
    /// </summary>
    internal bool PrimaryRewriteRequired
        => _state.PrimaryRewriteRequired;

    /// <summary>True when this type's secondary index data is marked stale.</summary>
    internal bool IsLogicalTypeDirty(string logicalTypeName) => _state.IsLogicalTypeDirty(logicalTypeName);

    /// <summary>
    /// Per-type count taken from the current state's overlay of ordered posting keys.
    /// </summary>
    internal int CountOverlayOrderedPostingKeysForType(string logicalTypeName)
        => _state.CountOverlayOrderedPostingKeysForType(logicalTypeName);

    /// <summary>Distinct index hash codes in the clean materialization first-key overlay.</summary>
    internal int OverlayCleanFirstKeyCount
        => _state.OverlayCleanFirstKeyCount;

    /// <summary>Entries in the live materialized-row dictionary (<see cref="LorrovexLiveEngineState.LiveMaterializedRowCount"/>).</summary>
    internal int LiveMaterializedRowCount
        => _state.LiveMaterializedRowCount;

    /// <summary>
    /// Dirty slab delta tail entry count from <see cref="LorrovexLiveEngineState.LiveDirtyTailCount"/>.
    /// </summary>
    internal int LiveDirtyTailCount
        => _state.LiveDirtyTailCount;

    /// <summary>
    /// Packed slab row versions from <see cref="LorrovexLiveEngineState.PackedInt32LiveVersionCount"/>.
    /// </summary>
    internal int PackedInt32LiveVersionCount
        => _state.PackedInt32LiveVersionCount;

    /// <summary>
    /// Deferred-decode diagnostics, read from the current state. They reset to whatever the rebuilt
    /// state reports after a swap.
    /// </summary>
    internal int DeferredCleanDecodedCount
        => _state.DeferredCleanDecodedCount;

    /// <summary>
    /// Count of deferred tombstone overlay entries in the current state.
    /// </summary>
    internal int DeferredTombstoneOverlayCount
        => _state.DeferredTombstoneOverlayCount;

    /// <summary>
    /// Debug-only view of the int32 primary-key map size for one logical type.
    /// </summary>
    internal int DebugInt32PrimaryKeyMapCount(string logicalTypeName)
        => _state.DebugInt32PrimaryKeyMapCount(logicalTypeName);

    /// <summary>
    /// Debug flags that show whether deferred primary-key maps and virtual deferred rows are active
    /// in the current state.
    /// </summary>
    internal bool DebugDeferredPrimaryKeyMapsReady
        => _state.DebugDeferredPrimaryKeyMapsReady;

    internal bool DebugVirtualDeferredRowsActive
        => _state.DebugVirtualDeferredRowsActive;

    /// <summary>
    /// Returns the number the state reports for its clean decoded working-set eviction.
    /// </summary>
    internal int EvictCleanDecodedWorkingSet()
        => _state.EvictCleanDecodedWorkingSet();

    /// <summary>
    /// Mirrors the current state's flag for indexing of virtual deferred rows.
    /// </summary>
    internal bool IsVirtualDeferredRowIndexingActive
        => _state.IsVirtualDeferredRowIndexingActive;

    /// <param name="deferredSlabShellsOnly">
    /// When <c>true</c>, builds only primary-key slabs and leaves the rest of the clean state deferred.
    /// </param>
    internal static Robotico.Result.Result<LorrovexLiveEngineCore> TryCreateFromMapped(
        LorrovexMappedDatabase database,
        bool deferSecondaryIndexMaintenanceUntilWalReplayCompletes,
        bool skipSecondaryRebuildBecauseDurablePostingsWillLoad,
        bool deferredSlabShellsOnly)
    {
        // A null database throws before any bootstrap work starts.
        ArgumentNullException.ThrowIfNull(database);
        // All three flags go straight into the bootstrap, which decides how much clean state is
        // built up front.
        var stateBuild = LorrovexLiveDatabaseBootstrap.TryBuildInitialState(
            database,
            deferSecondaryIndexMaintenanceUntilWalReplayCompletes,
            skipSecondaryRebuildBecauseDurablePostingsWillLoad,
            deferredSlabShellsOnly);
        // On a bootstrap failure no core is created and the bootstrap error is returned as it is.
        if(!stateBuild.IsSuccess(out var state, out var stateError))
        {
            return Robotico.Result.Result.Error<LorrovexLiveEngineCore>(stateError!);
        }

        // The core is created first so postings hydration below goes through the same forwarding
        // path later callers use.
        var core = new LorrovexLiveEngineCore(state);
        // Postings hydration runs only when the caller asked to skip the secondary rebuild and the
        // database actually carries a postings payload. With the flag set but no payload, the core
        // is returned without this step. Missing B-tree pages are passed as empty memory.
        if(skipSecondaryRebuildBecauseDurablePostingsWillLoad && database.IndexPostingsPayload is { } postings)
        {
            var finish = core.FinishHydrationFromDurableIndexPostings(
                postings,
                database.IndexBTreePagesPayload ?? ReadOnlyMemory<byte>.Empty);
            // A hydration error discards the new core, so the caller never receives a partly
            // hydrated engine.
            if(finish.IsError(out var postingsError))
            {
                return Robotico.Result.Result.Error<LorrovexLiveEngineCore>(postingsError!);
            }
        }

        return Robotico.Result.Result.Success(core);
    }

    /// <summary>
    /// Installs checkpoint-rebuilt clean state after a persist. Pending transactions live in the state that the swap
    /// replaces, so the checkpoint runs this only when no write transaction is open or staged.
    /// </summary>
    internal Robotico.Result.Result TryRebindFromMappedAfterCheckpoint(
        LorrovexMappedDatabase database,
        bool durablePostings,
        bool deferredSlabShellsOnly)
    {
        // Null is rejected before any rebuild work, so the current state stays installed.
        ArgumentNullException.ThrowIfNull(database);
        // WAL-replay deferral is always off here because a rebind follows a persist. Only
        // durablePostings and deferredSlabShellsOnly shape the rebuilt state.
        var stateBuild = LorrovexLiveDatabaseBootstrap.TryBuildInitialState(
            database,
            deferSecondaryIndexMaintenanceUntilWalReplayCompletes: false,
            skipSecondaryRebuildBecauseDurablePostingsWillLoad: durablePostings,
            deferredSlabShellsOnly);
        // A bootstrap failure returns before the swap, leaving the previous state current.
        if(!stateBuild.IsSuccess(out var rebuilt, out var stateError))
        {
            return Robotico.Result.Result.Error(stateError!);
        }

        // With durablePostings set, the rebuilt state is hydrated from the persisted postings.
        // Then deferred maintenance is ended without a rebuild, since the postings already hold
        // the index contents. .Value means the database must carry a postings payload whenever
        // durablePostings is true.
        if(durablePostings)
        {
            var finish = rebuilt.FinishHydrationFromDurableIndexPostings(
                database.IndexPostingsPayload!.Value,
                database.IndexBTreePagesPayload ?? ReadOnlyMemory<byte>.Empty);
            // A postings failure returns before the swap, so the half-hydrated rebuilt state is
            // dropped.
            if(finish.IsError(out var postingsError))
            {
                return Robotico.Result.Result.Error(postingsError!);
            }

            rebuilt.EndDeferredSecondaryIndexMaintenanceWithoutRebuild();
        }
        else if(deferredSlabShellsOnly)
        {
            // Shell-only rebuild without durable postings: the secondary indexes are rebuilt from
            // rows instead of loaded. With neither flag set, the bootstrap output is used as it
            // is.
            rebuilt.FinishDeferredSecondaryIndexHydrationAndRebuild();
        }

        // Deferred path: hydrate the primary-key maps before the rebound state goes live.
        if(deferredSlabShellsOnly)
        {
            // Runs for shell-only rebinds whether or not durable postings were loaded above,
            // because both branches can leave the primary-key maps deferred.
            rebuilt.EnsurePrimaryKeyMapsReadyAfterDeferredRebind();
        }

        // The swap happens last. Any earlier failure returns with the previous state still
        // installed and untouched.
        ReplaceStateAfterCheckpoint(rebuilt);
        // Success is reported only after the rebuilt state is current.
        return Robotico.Result.Result.Success();
    }

    /// <summary>
    /// Swaps the engine state to a rebuilt candidate, carrying over the configured live materialized-row cap.
    /// </summary>
    internal void ReplaceStateAfterCheckpoint(LorrovexLiveEngineState rebuilt)
    {
        // Rejects null before touching _state, so a failed call keeps the old state.
        ArgumentNullException.ThrowIfNull(rebuilt);
        // The cap is applied to the candidate before it becomes current, so the first call that
        // reaches the new state already sees the configured cap.
        rebuilt.ConfigureLiveMaterializedRowCap(_maxLiveMaterializedRowVersions);
        // After this assignment, every later facade call, including pending-transaction counts,
        // reads only the rebuilt state.
        _state = rebuilt;
    }

    /// <summary>
    /// Points deferred row decode at a remapped primary of unchanged content (a checkpoint whose publish failed).
    /// </summary>
    internal void RebindMappedDatabaseForDeferredDecode(LorrovexMappedDatabase mapped)
        => _state.BindMappedDatabaseForDeferredDecode(mapped);

    /// <summary>
    /// Replays one decoded WAL frame into the current state and returns the state's result.
    /// </summary>
    internal Robotico.Result.Result ApplyWalFrame(TalreVio.Wal.LorrovexWalDecodedFrame frame)
        => _state.ApplyWalFrame(frame);

    /// <summary>Appends a data-plane WAL frame through the engine WAL append coordinator.</summary>
    internal Robotico.Result.Result TryAppendDataPlaneWalFrame(
        ILorrovexEngineWalAppendSink sink,
        LorrovexWalDurabilityMode durability,
        TalreVio.Wal.LorrovexWalPayloadKind kind,
        ReadOnlySpan<byte> payload,
        ulong walCommitPersistenceBarrier,
        bool diskAcknowledgedCommit)
        => LorrovexEngineWalAppendCoordinator.TryAppend(sink, durability, kind, payload, walCommitPersistenceBarrier, diskAcknowledgedCommit);

    /// <summary>Registers secondary-index maintenance for transactions applied only from uncheckpointed WAL (see <c>LorrovexLiveDatabaseBootstrap</c>).</summary>
    internal void FinishDeferredSecondaryIndexHydrationAfterWalReplay()
        => _state.FinishDeferredSecondaryIndexHydrationAndRebuild();

    /// <summary>
    /// The default B-tree pages argument is default ReadOnlyMemory, which is empty, the same value
    /// the construction paths pass when the database has no pages.
    /// </summary>
    internal Robotico.Result.Result FinishHydrationFromDurableIndexPostings(System.ReadOnlyMemory<byte> postingsPayload, System.ReadOnlyMemory<byte> persistedBTreePages = default)
        => _state.FinishHydrationFromDurableIndexPostings(postingsPayload, persistedBTreePages);

    /// <summary>
    /// Pairs with <see cref="FinishHydrationFromDurableIndexPostings"/> to end deferred secondary-index maintenance
    /// without a rebuild.
    /// </summary>
    internal void EndDeferredSecondaryIndexMaintenanceWithoutRebuild()
        => _state.EndDeferredSecondaryIndexMaintenanceWithoutRebuild();

    /// <summary>Busy-window secondary maintenance during WAL replay; ends with
    /// <see cref="FinishDeferredSecondaryIndexHydrationAfterWalReplay"/>.</summary>
    internal void ApplySecondaryIndexesForUncheckpointedTail()
        => _state.ApplySecondaryIndexesForUncheckpointedTail();

    /// <summary>Rebuild of in-memory indices from committed rows (same code path as internal load/replay).</summary>
    internal void RebuildSecondaryIndexesFromCommittedRowsForTests()
        => _state.RebuildSecondaryIndexesFromCommittedRowsForTests();

    /// <summary>
    /// Transaction counters and ids come from the current state, so a swap also resets their source
    /// to the rebuilt state.
    /// </summary>
    internal ulong LastCommittedTxnId => _state.LastCommittedTxnId;

    /// <summary>
    /// Live row count reported by the current state.
    /// </summary>
    internal int LiveRowCount => _state.LiveRowCount;

    /// <summary>Pending write transactions staged on this core.</summary>
    internal int PendingTxnCount => _state.PendingTxnCount;

    /// <summary>
    /// Byte estimates for retained MVCC versions and for staged transaction payloads, taken from
    /// the current state.
    /// </summary>
    internal long EstimateMvccRetainedPayloadBytes()
        => _state.EstimateMvccRetainedPayloadBytes();

    internal long EstimatePendingTxnStagingPayloadBytes()
        => _state.EstimatePendingTxnStagingPayloadBytes();

    /// <summary>
    /// Txn ids are allocated by the state, so ids handed out before a swap are not tracked by the
    /// state installed afterwards.
    /// </summary>
    internal ulong AllocateTxnId()
        => _state.AllocateTxnId();

    /// <summary>
    /// Opens a write transaction in the current state. Staging calls below take the same id.
    /// </summary>
    internal void BeginWriteTxn(ulong txn) => _state.BeginWriteTxn(txn);

    /// <summary>
    /// Checks run in order: duplicate key, row-cap admission, overlay reservation. The row is
    /// staged only if all three pass. If the type is unknown, the key cannot be encoded, or no row
    /// maps to it, the duplicate check is skipped and staging continues. Visibility is tested at
    /// LastCommittedTxnId. Example: a committed row with key 5 visible at that id makes a second
    /// insert of key 5 fail with MDB_DUPLICATE_KEY.
    /// </summary>
    internal Robotico.Result.Result StageInsert(ulong txn, string logicalTypeName, System.Collections.Immutable.ImmutableArray<ValmeDor.LorrovexCellValue> cells)
    {
        // A key that already has a visible committed row is refused; staging it would leave two
        // live versions of one key.
        if(_state.FindType(logicalTypeName) is { } table
           && LorrovexSlabV2Codec.TryEncodePrimaryKey(table, cells).IsSuccess(out var primaryKeyBytes, out _)
           && _state.TryGetPrimaryKeyRowIndex(logicalTypeName, primaryKeyBytes, out var existingRow)
           && LorrovexLiveEngineState.IsVisibleAtSnapshot(_state.GetVersionedRow(existingRow), _state.LastCommittedTxnId))
        {
            return Robotico.Result.Result.Error(new Robotico.Result.Errors.SimpleError(
                "A visible row already has this primary key.",
                "MDB_DUPLICATE_KEY"));
        }

        // Admits one new live row version. On refusal the admission error is returned and nothing
        // is staged.
        var admit = _state.TryAdmitLiveMaterializedGrowth(1);
        if(admit.IsError(out var admitErr))
        {
            return admit;
        }

        // Reserves secondary-overlay room for this row's cells. An error here returns before the
        // row is staged.
        var overlay = _state.TryReserveSecondaryOverlayForCells(logicalTypeName, cells);
        if(overlay.IsError(out var overlayErr))
        {
            return overlay;
        }

        // Reached only after the duplicate, admission and overlay checks all succeed.
        _state.StageInsert(txn, logicalTypeName, cells);
        return Robotico.Result.Result.Success();
    }

    /// <summary>
    /// The whole batch is admitted in one call sized by rows.Length. An empty batch asks for zero
    /// growth and stages nothing new.
    /// </summary>
    internal Robotico.Result.Result StageInsertRowBatch(ulong txn, string logicalTypeName, System.Collections.Immutable.ImmutableArray<System.Collections.Immutable.ImmutableArray<ValmeDor.LorrovexCellValue>> rows)
    {
        var admit = _state.TryAdmitLiveMaterializedGrowth(rows.Length);
        if(admit.IsError(out var admitErr))
        {
            return admit;
        }

        // Overlay reservation is tried row by row. The first failing row's error is returned, and
        // no row of the batch is staged.
        for(var i = 0; i < rows.Length; i++)
        {
            var overlay = _state.TryReserveSecondaryOverlayForCells(logicalTypeName, rows[i]);
            if(overlay.IsError(out var overlayErr))
            {
                return overlay;
            }
        }

        // The batch is staged as one call only after admission and every overlay reservation
        // succeed.
        _state.StageInsertRowBatch(txn, logicalTypeName, rows);
        return Robotico.Result.Result.Success();
    }

    /// <summary>
    /// Only row-cap admission for rowCount is done here. Rows built from the templates get no
    /// overlay reservation in this method before staging.
    /// </summary>
    internal Robotico.Result.Result StageInsertRowBatchFromPkTemplates(
        ulong txn,
        string logicalTypeName,
        ValmeDor.LorrovexCellValue[][] cellRows,
        int firstReplacementPk,
        int rowCount)
    {
        var admit = _state.TryAdmitLiveMaterializedGrowth(rowCount);
        if(admit.IsError(out var admitErr))
        {
            return admit;
        }

        _state.StageInsertRowBatchFromPkTemplates(txn, logicalTypeName, cellRows, firstReplacementPk, rowCount);
        return Robotico.Result.Result.Success();
    }

    /// <summary>
    /// Pre-sizes the state's pending-insert storage for txn by additionalRows.
    /// </summary>
    internal void EnsurePendingInsertCapacity(ulong txn, int additionalRows)
        => _state.EnsurePendingInsertCapacity(txn, additionalRows);

    /// <summary>
    /// flat is row-major: row r occupies flat[r * colCount] through flat[r * colCount + colCount -
    /// 1]. Example: with colCount 3, row 2 is flat[6..8].
    /// </summary>
    internal Robotico.Result.Result StageInt32DenseInsert(ulong txn, string logicalTypeName, int[] flat, int colCount, int rowCount)
    {
        var admit = _state.TryAdmitLiveMaterializedGrowth(rowCount);
        if(admit.IsError(out var admitErr))
        {
            return admit;
        }

        // Rows are turned into cells only when the type has overlay lookups and at least one
        // column exists. Otherwise the per-row materialization is skipped and the ints are staged
        // directly.
        if(colCount > 0 && _state.HasSecondaryOverlayLookups(logicalTypeName))
        {
            for(var rowIndex = 0; rowIndex < rowCount; rowIndex++)
            {
                var cells = LorrovexInt32RowCellMaterializer.ToImmutableCells(
                    flat.AsSpan(rowIndex * colCount, colCount));
                // The first row whose overlay reservation fails ends the call with that error
                // before any row is staged.
                var overlay = _state.TryReserveSecondaryOverlayForCells(logicalTypeName, cells);
                if(overlay.IsError(out var overlayErr))
                {
                    return overlay;
                }
            }
        }

        // Stages the dense ints unchanged once admission and any overlay checks have passed.
        _state.StageInt32DenseInsert(txn, logicalTypeName, flat, colCount, rowCount);
        return Robotico.Result.Result.Success();
    }

    /// <summary>
    /// Resolves a prior committed row for primary-key delete, or classifies absence (insert-only idempotent path).
    /// </summary>
    internal Robotico.Result.Result<LorrovexDeletePrepareOutcome> TryPrepareDeleteForTxn(
        ulong txn,
        string logicalTypeName,
        ReadOnlySpan<byte> primaryKeyBytes)
        => _state.TryPrepareDeleteForTxn(txn, logicalTypeName, primaryKeyBytes);

    /// <summary>
    /// Stages a delete for the encoded key. TryPrepareDeleteForTxn is the call that resolves or
    /// classifies the target row.
    /// </summary>
    internal void StageDelete(ulong txn, string logicalTypeName, byte[] primaryKeyBytes)
        => _state.StageDelete(txn, logicalTypeName, primaryKeyBytes);

    /// <summary>Clears prefix-bulk tombstones for <paramref name="txnId"/>.</summary>
    internal void ClearBulkIndexPrefixPurge(ulong txnId)
        => _state.ClearBulkIndexPrefixPurge(txnId);

    /// <summary>Stages tombstones for every committed-visible row satisfying <paramref name="predicate"/>.</summary>
    internal Robotico.Result.Result<int> TryStageBulkDeleteByIndexPrefix(
        ulong txnId,
        LorrovexTypeDescriptor table,
        LorrovexBulkDeletePredicate predicate,
        ulong committedSnapshotTxnId)
        => _state.TryStageBulkDeleteByIndexPrefix(txnId, table, predicate, committedSnapshotTxnId);

    internal System.Collections.Generic.IEnumerable<(LorrovexRowRecord Row, bool FromPending)> EnumerateRowsForBulkDeletePredicateScan(
        ulong txnId,
        string logicalTypeName,
        ulong committedSnapshotTxnId)
        => _state.EnumerateRowsForBulkDeletePredicateScan(txnId, logicalTypeName, committedSnapshotTxnId);

    /// <summary>Rows staged by this write txn but not yet published.</summary>
    internal System.Collections.Generic.IEnumerable<LorrovexRowRecord> EnumeratePendingInsertRowsForTxn(
        ulong txnId,
        string logicalTypeName)
        => _state.EnumeratePendingInsertRowsForTxn(txnId, logicalTypeName);

    /// <summary>
    /// Aborts txn in the current state.
    /// </summary>
    internal void AbortWriteTxn(ulong txn) => _state.AbortWriteTxn(txn);

    /// <summary>MVCC garbage-collection horizon (minimum active read snapshot).</summary>
    internal void SetCommitSnapshotHorizon(ulong? minimumActiveSnapshot)
        => _state.SetCommitSnapshotHorizon(minimumActiveSnapshot);

    /// <summary>
    /// After a successful commit, the two Consume methods below return the posting ops and
    /// cardinality deltas produced by that commit.
    /// </summary>
    internal Robotico.Result.Result CommitWriteTxn(ulong txn)
        => _state.CommitWriteTxn(txn);

    /// <summary>B-tree postings mutated by the last successful <see cref="CommitWriteTxn"/>.</summary>
    internal System.Collections.Generic.IReadOnlyList<TalreVio.Index.LorrovexIndexPostingWalOp> ConsumeLastCommitIndexPostingWalOps()
        => _state.ConsumeLastCommitIndexPostingWalOps();

    /// <summary>Per-type physical row-count deltas produced by the last successful <see cref="CommitWriteTxn"/>.</summary>
    internal System.Collections.Generic.IReadOnlyList<(ushort TypeCode, long DeltaPhysicalRows)> ConsumeLastCommitTypeCardinalityWalDeltas()
        => _state.ConsumeLastCommitTypeCardinalityWalDeltas();

    /// <summary>
    /// Committed physical row count for one type, read from the current state.
    /// </summary>
    internal long GetCommittedPhysicalRowCount(string logicalTypeName)
        => _state.GetCommittedPhysicalRowCount(logicalTypeName);

    /// <summary>
    /// Removes at most maxRowsToRemove rows, using minimumActiveSnapshot as the horizon, and
    /// returns the state's count.
    /// </summary>
    internal int TryVacuumRows(ulong? minimumActiveSnapshot, int maxRowsToRemove)
        => _state.TryVacuumRows(minimumActiveSnapshot, maxRowsToRemove);

    /// <summary>
    /// Visible-row enumeration and counting at readSnapshotTxnId. CollectVisibleRowPage builds on
    /// EnumerateVisibleRows.
    /// </summary>
    internal System.Collections.Generic.IEnumerable<LorrovexRowRecord> EnumerateVisibleRows(string logicalTypeName, ulong readSnapshotTxnId)
        => _state.EnumerateVisibleRows(logicalTypeName, readSnapshotTxnId);

    internal int CountVisibleRows(string logicalTypeName, ulong readSnapshotTxnId)
        => _state.CountVisibleRows(logicalTypeName, readSnapshotTxnId);

    /// <summary>
    /// A spec with an index seek is always counted through the index. Without one, the count falls
    /// back to a scan only if AllowFullTableScan is set, capped by MaxCostRows. Otherwise it fails
    /// with MDB_INDEX_REQUIRED at Failure severity.
    /// </summary>
    internal Robotico.Result.Result<long> TryCountVisibleRowsForIndexSeek(string logicalTypeName, LorrovexTypeDescriptor table, LorrovexRowCountSpec spec, ulong readSnapshotTxnId)
    {
        if(spec.IndexSeek is { } seek)
        {
            return _state.TryCountVisibleRowsForIndexSeek(logicalTypeName, table, seek, readSnapshotTxnId);
        }
        if(!spec.Options.AllowFullTableScan)
        {
            return Robotico.Result.Result.Error<long>(new Robotico.Result.Errors.SimpleError(
                "Selective count requires index alignment or AllowFullTableScan.",
                "MDB_INDEX_REQUIRED",
                Robotico.Result.Errors.ErrorSeverity.Failure));
        }
        return _state.TryCountVisibleRowsWithOptionalScanCap(logicalTypeName, readSnapshotTxnId, spec.Options.MaxCostRows);
    }

    /// <summary>
    /// The range is half-open: lo 10 and hi 20 cover keys 10 through 19, which is 10 keys. lo equal
    /// to hi is an empty range.
    /// </summary>
    internal Robotico.Result.Result<int> TryCountVisibleInt32PrimaryKeyHalfOpenRange(
        string logicalTypeName,
        LorrovexTypeDescriptor table,
        int loInclusive,
        int hiExclusive,
        ulong readSnapshotTxnId)
        => _state.TryCountVisibleInt32PrimaryKeyHalfOpenRange(logicalTypeName, table, loInclusive, hiExclusive, readSnapshotTxnId);

    /// <summary>
    /// Sums the product of two int32 columns over rows visible at the snapshot, with the total
    /// returned as long.
    /// </summary>
    internal Robotico.Result.Result<long> TrySumVisibleInt32ColumnProduct(
        string logicalTypeName,
        LorrovexTypeDescriptor table,
        ushort leftFieldOrdinal,
        ushort rightFieldOrdinal,
        ulong readSnapshotTxnId)
        => _state.TrySumVisibleInt32ColumnProduct(logicalTypeName, table, leftFieldOrdinal, rightFieldOrdinal, readSnapshotTxnId);

    /// <summary>
    /// The filter bounds are both inclusive. The part-key ordinal and allowed set default to null
    /// and are forwarded as given.
    /// </summary>
    internal Robotico.Result.Result<long> TrySumVisibleInt32ColumnWhereInt32InRange(
        string logicalTypeName,
        LorrovexTypeDescriptor table,
        ushort valueFieldOrdinal,
        ushort filterFieldOrdinal,
        int filterMinInclusive,
        int filterMaxInclusive,
        ulong readSnapshotTxnId,
        ushort? restrictPartKeyFieldOrdinal = null,
        System.Collections.Generic.IReadOnlySet<int>? allowedPartKeys = null)
        => _state.TrySumVisibleInt32ColumnWhereInt32InRange(
            logicalTypeName,
            table,
            valueFieldOrdinal,
            filterFieldOrdinal,
            filterMinInclusive,
            filterMaxInclusive,
            readSnapshotTxnId,
            restrictPartKeyFieldOrdinal,
            allowedPartKeys);

    /// <summary>
    /// Price, discount and filter columns are named by ordinal. The filter range is inclusive at
    /// both ends.
    /// </summary>
    internal Robotico.Result.Result<long> TrySumVisibleInt32DiscountedPriceWhereInt32InRange(
        string logicalTypeName,
        LorrovexTypeDescriptor table,
        ushort priceFieldOrdinal,
        ushort discountFieldOrdinal,
        ushort filterFieldOrdinal,
        int filterMinInclusive,
        int filterMaxInclusive,
        ulong readSnapshotTxnId)
        => _state.TrySumVisibleInt32DiscountedPriceWhereInt32InRange(
            logicalTypeName,
            table,
            priceFieldOrdinal,
            discountFieldOrdinal,
            filterFieldOrdinal,
            filterMinInclusive,
            filterMaxInclusive,
            readSnapshotTxnId);

    /// <summary>
    /// Counts visible rows whose equals column matches equalsValue and whose other column is
    /// strictly below lessThanExclusive.
    /// </summary>
    internal Robotico.Result.Result<long> TryCountVisibleInt32WhereEqualsAndLessThan(
        string logicalTypeName,
        LorrovexTypeDescriptor table,
        ushort equalsFieldOrdinal,
        int equalsValue,
        ushort lessThanFieldOrdinal,
        int lessThanExclusive,
        ulong readSnapshotTxnId)
        => _state.TryCountVisibleInt32WhereEqualsAndLessThan(
            logicalTypeName,
            table,
            equalsFieldOrdinal,
            equalsValue,
            lessThanFieldOrdinal,
            lessThanExclusive,
            readSnapshotTxnId);

    /// <summary>
    /// Calls visit for each visible row's cells, forwarding the state's result.
    /// </summary>
    internal Robotico.Result.Result TryVisitVisibleRowCells(
        string logicalTypeName,
        ulong readSnapshotTxnId,
        LorrovexVisibleRowCellsVisitor visit)
        => _state.TryVisitVisibleRowCells(logicalTypeName, readSnapshotTxnId, visit);

    /// <summary>
    /// Returns false when the state cannot supply the cell. value is then whatever the state
    /// assigned.
    /// </summary>
    internal bool TryReadInt32CellByInt32PrimaryKey(
        string logicalTypeName,
        int primaryKey,
        int cellIndex,
        ulong readSnapshotTxnId,
        out int value)
        => _state.TryReadInt32CellByInt32PrimaryKey(
            logicalTypeName,
            primaryKey,
            cellIndex,
            readSnapshotTxnId,
            out value);

    /// <summary>
    /// Half-open primary-key range [loInclusive, hiExclusive) combined with a strict less-than test
    /// on the cell at lessThanCellIndex.
    /// </summary>
    internal Robotico.Result.Result<long> TryCountVisibleInt32PrimaryKeyHalfOpenRangeWhereInt32LessThan(
        string logicalTypeName,
        int loInclusive,
        int hiExclusive,
        int lessThanCellIndex,
        int lessThanExclusive,
        ulong readSnapshotTxnId)
        => _state.TryCountVisibleInt32PrimaryKeyHalfOpenRangeWhereInt32LessThan(
            logicalTypeName,
            loInclusive,
            hiExclusive,
            lessThanCellIndex,
            lessThanExclusive,
            readSnapshotTxnId);

    /// <summary>
    /// Equality lookup on an indexed field. The bool tells whether the state could answer through
    /// the index.
    /// </summary>
    internal bool TryEnumerateVisibleRowsByIndexedFieldEquality(
        string logicalTypeName,
        ushort fieldOrdinal,
        ValmeDor.LorrovexCellValue fieldValue,
        ulong readSnapshotTxnId,
        out System.Collections.Generic.IEnumerable<LorrovexRowRecord> rows)
        => _state.TryEnumerateVisibleRowsByIndexedFieldEquality(logicalTypeName, fieldOrdinal, fieldValue, readSnapshotTxnId, out rows);

    /// <summary>
    /// Index-seek enumeration that returns a materialized list rather than a lazy sequence.
    /// </summary>
    internal bool TryEnumerateVisibleRowsForIndexSeek(
        string logicalTypeName,
        LorrovexTypeDescriptor table,
        LorrovexIndexSeekSpec seek,
        ulong readSnapshotTxnId,
        out System.Collections.Generic.IReadOnlyList<LorrovexRowRecord> rows)
        => _state.TryEnumerateVisibleRowsForIndexSeek(logicalTypeName, table, seek, readSnapshotTxnId, out rows);

    /// <summary>
    /// The update is counted as one new live row version, and admission runs before the state
    /// stages it.
    /// </summary>
    internal Robotico.Result.Result TryStageUpdateForTxn(ulong txn, string logicalTypeName, System.ReadOnlySpan<byte> primaryKeyBytes, System.Collections.Immutable.ImmutableArray<ValmeDor.LorrovexCellValue> newCells)
    {
        var admit = _state.TryAdmitLiveMaterializedGrowth(1);
        if(admit.IsError(out var admitErr))
        {
            return admit;
        }

        return _state.TryStageUpdateForTxn(txn, logicalTypeName, primaryKeyBytes, newCells);
    }

    /// <summary>
    /// Same single-row admission as TryStageUpdateForTxn, with the new row given as dense int32
    /// cells.
    /// </summary>
    internal Robotico.Result.Result TryStageInt32RowUpdateForTxn(ulong txn, string logicalTypeName, LorrovexTypeDescriptor table, int[] denseCells)
    {
        var admit = _state.TryAdmitLiveMaterializedGrowth(1);
        if(admit.IsError(out var admitErr))
        {
            return admit;
        }

        return _state.TryStageInt32RowUpdateForTxn(txn, logicalTypeName, table, denseCells);
    }

    /// <summary>
    /// Patches and commits in one state call, with no admission step in this method.
    /// </summary>
    internal Robotico.Result.Result TryPatchPackedInt32RowAndCommit(ulong txn, string logicalTypeName, System.ReadOnlySpan<int> cells)
        => _state.TryPatchPackedInt32RowAndCommit(txn, logicalTypeName, cells);

    /// <summary>
    /// Admission failure is rewrapped as Result&lt;int&gt; because this method returns the staged
    /// row count.
    /// </summary>
    internal Robotico.Result.Result<int> TryStageInt32UpdateBatchForTxn(ulong txn, string logicalTypeName, LorrovexTypeDescriptor table, int[] flat, int colCount, int rowCount)
    {
        var admit = _state.TryAdmitLiveMaterializedGrowth(rowCount);
        if(admit.IsError(out var admitErr))
        {
            return Robotico.Result.Result.Error<int>(admitErr);
        }

        return _state.TryStageInt32UpdateBatchForTxn(txn, logicalTypeName, table, flat, colCount, rowCount);
    }

    // Narrow half-open int32 primary-key DELETE. See TryCountVisibleInt32PrimaryKeyHalfOpenRange for the
    // keying convention (restricted by declared int32 primary key range).
    internal Robotico.Result.Result<int> TryStageInt32PrimaryKeyHalfOpenDeleteForTxn(ulong txn, string logicalTypeName, LorrovexTypeDescriptor table, int loInclusive, int hiExclusive)
        => _state.TryStageInt32PrimaryKeyHalfOpenDeleteForTxn(txn, logicalTypeName, table, loInclusive, hiExclusive);

    /// <summary>
    /// Batch value-column staging. The returned int comes straight from the state.
    /// </summary>
    internal Robotico.Result.Result<int> TryStageInt32ValColumnBatchForTxn(ulong txn, string logicalTypeName, LorrovexTypeDescriptor table, int[] vals)
        => _state.TryStageInt32ValColumnBatchForTxn(txn, logicalTypeName, table, vals);

    /// <summary>
    /// Adds delta to the value column through the state and returns the state's count.
    /// </summary>
    internal Robotico.Result.Result<int> TryStageAddInt32ValColumnDeltaForTxn(ulong txn, string logicalTypeName, LorrovexTypeDescriptor table, int delta)
        => _state.TryStageAddInt32ValColumnDeltaForTxn(txn, logicalTypeName, table, delta);

    /// <summary>
    /// Reports where the postings for firstKey on the given field sit, as a start index and a
    /// count.
    /// </summary>
    internal bool TryGetContiguousIndexFirstKeyPostingRange(string logicalTypeName, LorrovexTypeDescriptor table, ushort fieldOrdinal, ValmeDor.LorrovexCellValue firstKey, out int rangeStart, out int rangeCount)
        => _state.TryGetContiguousIndexFirstKeyPostingRange(logicalTypeName, table, fieldOrdinal, firstKey, out rangeStart, out rangeCount);

    /// <summary>
    /// Stages one payload per string starting at rangeStart, the position
    /// TryGetContiguousIndexFirstKeyPostingRange or TryMatchTelemetrySessionInPlacePrimaryKeys can
    /// report.
    /// </summary>
    internal Robotico.Result.Result<int> TryStageTelemetryPayloadBatchForTxn(ulong txn, string logicalTypeName, LorrovexTypeDescriptor table, int rangeStart, string[] payloads)
        => _state.TryStageTelemetryPayloadBatchForTxn(txn, logicalTypeName, table, rangeStart, payloads);

    /// <summary>
    /// Checks whether a session's primary keys can be replaced in place, and if so reports the
    /// first matching position in rangeStart.
    /// </summary>
    internal bool TryMatchTelemetrySessionInPlacePrimaryKeys(string logicalTypeName, LorrovexTypeDescriptor table, int targetSessionId, int firstReplacementId, int rowsPerSession, out int rangeStart)
        => _state.TryMatchTelemetrySessionInPlacePrimaryKeys(logicalTypeName, table, targetSessionId, firstReplacementId, rowsPerSession, out rangeStart);

    /// <summary>
    /// Primary-key reads and visits at snapshotTxnId. The int32 variant takes the key unencoded.
    /// </summary>
    internal Robotico.Result.Result<LorrovexRowRecord> TryReadVisibleRowByPrimaryKey(string logicalTypeName, System.ReadOnlySpan<byte> primaryKeyBytes, ulong snapshotTxnId)
        => _state.TryReadVisibleRowByPrimaryKey(logicalTypeName, primaryKeyBytes, snapshotTxnId);

    internal Robotico.Result.Result TryVisitVisibleRowByPrimaryKey(string logicalTypeName, System.ReadOnlySpan<byte> primaryKeyBytes, ulong snapshotTxnId, LorrovexVisibleRowCellsVisitor visit)
        => _state.TryVisitVisibleRowByPrimaryKey(logicalTypeName, primaryKeyBytes, snapshotTxnId, visit);

    internal Robotico.Result.Result TryVisitVisibleRowByInt32PrimaryKey(string logicalTypeName, int primaryKey, ulong snapshotTxnId, LorrovexVisibleRowCellsVisitor visit)
        => _state.TryVisitVisibleRowByInt32PrimaryKey(logicalTypeName, primaryKey, snapshotTxnId, visit);

    /// <summary>
    /// Asks the current state whether the seek resolves to a declared index on the table.
    /// </summary>
    internal bool TryResolveDeclaredIndexForSeek(LorrovexTypeDescriptor table, LorrovexIndexSeekSpec seek)
        => _state.TryResolveDeclaredIndexForSeek(table, seek);

    /// <summary>
    /// The query receives this facade rather than _state, so its reads go through the forwarding
    /// members and reach the state current at each call.
    /// </summary>
    internal Robotico.Result.Result<System.Collections.Generic.IEnumerable<LorrovexRowBatch>> TryEnumerateRowBatchesForIndexSeek(
        string logicalTypeName,
        LorrovexTypeDescriptor table,
        LorrovexIndexSeekSpec seek,
        LorrovexRowStreamOptions options,
        ulong snapshotTxnId)
        => LorrovexIndexSeekBatchQuery.TryExecute(this, table, logicalTypeName, seek, options, snapshotTxnId);

    /// <summary>
    /// skip and take are applied by the collector over the lazy visible-row sequence after match
    /// filters each row.
    /// </summary>
    internal LorrovexVisibleRowPage CollectVisibleRowPage(string logicalTypeName, ulong snapshotTxnId, int skip, int take, System.Func<LorrovexRowRecord, bool> match)
        => LorrovexVisibleRowPageCollector.Collect(EnumerateVisibleRows(logicalTypeName, snapshotTxnId), skip, take, match);

    /// <summary>
    /// Serializes the current state's index postings into a byte payload.
    /// </summary>
    internal Robotico.Result.Result<byte[]> TryExportIndexPostingsV1Payload()
        => _state.TryExportIndexPostingsV1Payload();

    /// <summary>
    /// Looks up the ordered posting bucket for firstKey in one type.
    /// </summary>
    internal bool TryGetFirstKeyOrderedPostingBucket(string logicalTypeName, ValmeDor.LorrovexCellValue firstKey, out LorrovexIndexPostingBucket bucket)
        => _state.TryGetFirstKeyOrderedPostingBucket(logicalTypeName, firstKey, out bucket);

    /// <summary>
    /// Streams the segmented checkpoint primary container for this store into <paramref name="dest"/>.
    /// <paramref name="schemaBytes"/> must be precomputed from the same schema identity used to load this store.
    /// </summary>
    internal Robotico.Result.Result<long> TryComposeCheckpointPrimaryToStream(
        System.IO.Stream dest,
        LorrovexFileHeader templateHeader,
        System.ReadOnlySpan<byte> schemaBytes,
        System.Collections.Immutable.ImmutableArray<(LorrovexTypeDescriptor CatalogType, System.Collections.Immutable.ImmutableArray<LorrovexRowRecord> Versions)> segmentsInSchemaOrder,
        byte[][]? copiedRawSegments = null,
        System.Collections.Generic.IReadOnlySet<string>? reuseCatalogTypes = null,
        int[]? oldTypeCounts = null,
        int[]? newTypeCounts = null,
        byte[][][]? preEncodedSegmentBodies = null,
        int[][]? leadingInt32PrimaryKeys = null)
        => TalreVio.Persistence.LorrovexCheckpointComposerAdapter.Instance.TryComposeSegmentedToStream(dest, templateHeader, schemaBytes, segmentsInSchemaOrder, _state, copiedRawSegments, reuseCatalogTypes, oldTypeCounts, newTypeCounts, preEncodedSegmentBodies, leadingInt32PrimaryKeys);
}
