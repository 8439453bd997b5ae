/*
 * Routes writes through one of two durability paths, Fast or Secure: single operations, operation
 * batches and UTF-8 upsert batches, each in sync and async form. A commit enriches its operations
 * for the journal, which also stages them as pending change-feed entries. It then allocates the
 * next journal sequence and encoded line and hands both to LorrovexCommitPersistence, together
 * with a mutation wrapped to bump the live generation. Fast unary commits skip the lock here and
 * go to a coalescer, which flushes queued commits together. Every path ends in
 * RaiseCommitCallbacks, called directly or passed in as a callback, which publishes the read
 * snapshot and notifies observers.
 */
using DallaBex.Internal;
using DallaBex.IO;

namespace DallaBex;

public sealed partial class LorrovexDatabase
{
    /// <summary>
    /// Shared by commit and compaction notices. A commit notice is only built when the hub reports
    /// committed observers.
    /// </summary>
    private readonly DallaBex.Internal.DallaBexObservableHub _observableHub = new();

    internal async Task CommitBatchWithUtf8UpsertsAsync(
        string collectionName,
        IReadOnlyList<LorrovexCollectionUtf8Entry> entries,
        IReadOnlyList<LorrovexWriteOperation> journalOperations,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(entries);
        ArgumentNullException.ThrowIfNull(journalOperations);
        // An empty entry list returns before the disposal and quiesce checks, so the call is a
        // no-op even on a disposed or quiesced instance. In that case journalOperations is checked
        // only for null.
        if (entries.Count == 0)
        {
            return;
        }

        ThrowIfDisposed();
        ThrowIfBackupQuiesced();
        _engine.Volume.RequireAsyncFiles();
        await _engine.Persist.EnterExclusiveAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Entries drive the in-memory mutation, while journalOperations is what gets
            // journaled. Both are enriched after the lock is taken. Enrichment also overwrites the
            // shared _changeFeedPending field, so doing it inside the lock keeps another locked
            // commit from replacing it before this commit's callbacks consume it.
            var enrichedEntries = EnrichUtf8BatchEntries(collectionName, entries);
            var ops = EnrichWriteOperationsForJournal(journalOperations);
            Action<LorrovexInMemoryDatabaseState> mutateBatch = state =>
                ApplyUtf8UpsertBatchWithUndo(state, collectionName, enrichedEntries);
            // After the mutation applies, the wrapper bumps the live generation and publishes a
            // new MVCC snapshot. If the mutation throws, no bump happens.
            var wrappedBatchMutation = WrapMutationWithGenerationBump(mutateBatch);

            if (_engine.Persist.WriteDurability == LorrovexWriteDurability.Fast)
            {
                // The async Fast path receives only the encoded line and the operation count, not
                // the operation list itself.
                var (nextJournalSeq, journalLineFastBatch) = LorrovexCommitProtocol.AllocateNextJournalLine(_engine.Live, ops);
                await FlushFastAsyncCommitAfterPreparedJournalAsync(
                        wrappedBatchMutation,
                        nextJournalSeq,
                        journalLineFastBatch,
                        ops.Count,
                        cancellationToken)
                    .ConfigureAwait(false);
                return;
            }

            // Secure mode also passes the enriched operation list along with the encoded line.
            var (nextSeqBatch, journalLineLateBatch) = LorrovexCommitProtocol.AllocateNextJournalLine(_engine.Live, ops);
            await FlushSecureAsyncJournalFirstLiveStateAsync(
                    wrappedBatchMutation,
                    ops,
                    nextSeqBatch,
                    journalLineLateBatch,
                    ops.Count,
                    cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            _engine.Persist.ExitExclusive();
        }
    }

    internal async Task CommitImmediateAsync(
        Action<LorrovexInMemoryDatabaseState> mutator,
        LorrovexWriteOperation journalOperation,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(mutator);
        ThrowIfDisposed();
        ThrowIfBackupQuiesced();
        _engine.Volume.RequireAsyncFiles();

        // In Fast mode the exclusive lock is not taken here. The coalescer receives the mutator,
        // the operation and FlushCoalescedFastUnaryBatch as its flush callback.
        if (_engine.Persist.WriteDurability == LorrovexWriteDurability.Fast)
        {
            await _engine.Persist.FastUnary.SubmitAsync(
                    mutator,
                    journalOperation,
                    FlushCoalescedFastUnaryBatch,
                    cancellationToken)
                .ConfigureAwait(false);
            return;
        }

        // Secure mode holds the exclusive lock across prepare, flush and publish.
        await _engine.Persist.EnterExclusiveAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await CommitImmediateSecureAsync(mutator, journalOperation, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _engine.Persist.ExitExclusive();
        }
    }

    internal async Task CommitBatchAsync(
        IReadOnlyList<LorrovexWriteOperation> operations,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(operations);
        if (operations.Count == 0)
        {
            return;
        }

        ThrowIfDisposed();
        ThrowIfBackupQuiesced();
        _engine.Volume.RequireAsyncFiles();
        await _engine.Persist.EnterExclusiveAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_engine.Persist.WriteDurability == LorrovexWriteDurability.Fast)
            {
                await CommitBatchFastAsync(operations, cancellationToken).ConfigureAwait(false);
                return;
            }

            await CommitBatchSecureAsync(operations, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _engine.Persist.ExitExclusive();
        }
    }

    private async Task CommitImmediateSecureAsync(
        Action<LorrovexInMemoryDatabaseState> mutator,
        LorrovexWriteOperation journalOperation,
        CancellationToken cancellationToken)
    {
        // PrepareUnaryJournal runs the operation through PrepareJournalOperationBeforeAsyncCommit
        // and returns the allocated sequence, the encoded line and the prepared operation.
        var (nextSeq, journalLine, preparedJournalOp) = LorrovexCommitProtocol.PrepareUnaryJournal(
            _engine.Live,
            journalOperation,
            PrepareJournalOperationBeforeAsyncCommit);

        // A fresh one-element array is built on every call, whereas the sync path reuses a shared
        // slot.
        var secureAsyncOps = new[] { preparedJournalOp };
        // Unary commits do not pass through EnrichWriteOperationsForJournal, so the prepared
        // operation is staged for the change feed here. RaiseCommitCallbacks records it and clears
        // the field.
        _changeFeedPending = [preparedJournalOp];
        await FlushSecureAsyncJournalFirstLiveStateAsync(
                WrapMutationWithGenerationBump(mutator),
                secureAsyncOps,
                nextSeq,
                journalLine,
                journalOperationCount: 1,
                cancellationToken)
            .ConfigureAwait(false);
    }

    private async Task CommitBatchFastAsync(
        IReadOnlyList<LorrovexWriteOperation> operations,
        CancellationToken cancellationToken)
    {
        // Enrichment also stages the enriched list as the pending change-feed entries for this
        // commit.
        var enriched = EnrichWriteOperationsForJournal(operations);
        var (nextSeq, journalLine) = LorrovexCommitProtocol.AllocateNextJournalLine(_engine.Live, enriched);
        await FlushFastAsyncCommitAfterPreparedJournalAsync(
                WrapMutationWithGenerationBump(state => LorrovexBatchCommitUndo.ApplyOperationsWithUndo(state, enriched)),
                nextSeq,
                journalLine,
                enriched.Count,
                cancellationToken)
            .ConfigureAwait(false);
    }

    private async Task CommitBatchSecureAsync(
        IReadOnlyList<LorrovexWriteOperation> operations,
        CancellationToken cancellationToken)
    {
        var enriched = EnrichWriteOperationsForJournal(operations);
        var (nextSeq, journalLine) = LorrovexCommitProtocol.AllocateNextJournalLine(_engine.Live, enriched);

        await FlushSecureAsyncJournalFirstLiveStateAsync(
                WrapMutationWithGenerationBump(state => LorrovexBatchCommitUndo.ApplyOperationsWithUndo(state, enriched)),
                enriched,
                nextSeq,
                journalLine,
                enriched.Count,
                cancellationToken)
            .ConfigureAwait(false);
    }

    internal void CommitImmediate(
        Action<LorrovexInMemoryDatabaseState> mutator,
        LorrovexWriteOperation journalOperation)
    {
        ArgumentNullException.ThrowIfNull(mutator);
        ThrowIfDisposed();
        ThrowIfBackupQuiesced();

        if (_engine.Persist.WriteDurability == LorrovexWriteDurability.Fast)
        {
            // Fast unary writes are handed synchronously to the coalescer with
            // FlushCoalescedFastUnaryBatch as the flush; this method does not take the exclusive
            // lock.
            _engine.Persist.FastUnary.SubmitSync(mutator, journalOperation, FlushCoalescedFastUnaryBatch);
            return;
        }

        _engine.Persist.EnterExclusive();
        try
        {
            var (nextSeq, journalLine, preparedJournalOp) = LorrovexCommitProtocol.PrepareUnaryJournal(
                _engine.Live,
                journalOperation,
                PrepareJournalOperationBeforeAsyncCommit);

            // SingleJournalOps is a shared one-element list owned by the persistence state.
            // Holding the exclusive lock is what keeps another commit from overwriting the slot
            // before the flush reads it.
            _engine.Persist.SingleJournalOps[0] = preparedJournalOp;
            _changeFeedPending = [preparedJournalOp];
            var telemetry = LorrovexCommitPersistence.FlushSecureJournalFirst(
                _engine.Volume,
                _engine.Live,
                _engine.Persist.GroupCommit,
                WrapMutationWithGenerationBump(mutator),
                _engine.Persist.SingleJournalOps,
                nextSeq,
                journalLine,
                _engine.Persist.V3PrimaryCache,
                _engine.Persist.CodecContext);
            // The synchronous Secure flush returns telemetry, so callbacks are raised here while
            // the lock is still held.
            RaiseCommitCallbacks(in telemetry);
        }
        finally
        {
            _engine.Persist.ExitExclusive();
        }
    }

    internal void CommitBatch(IReadOnlyList<LorrovexWriteOperation> operations)
    {
        ArgumentNullException.ThrowIfNull(operations);
        // As with the UTF-8 batch, an empty list returns before the disposal and quiesce checks.
        if (operations.Count == 0)
        {
            return;
        }

        ThrowIfDisposed();
        ThrowIfBackupQuiesced();
        _engine.Persist.EnterExclusive();
        try
        {
            if (_engine.Persist.WriteDurability == LorrovexWriteDurability.Fast)
            {
                CommitBatchFastJournalFirst(operations);
                return;
            }

            // In Secure mode the operation list goes to the flush, where Fast mode passes only its
            // count.
            var enriched = EnrichWriteOperationsForJournal(operations);
            var (nextSeq, journalLine) = LorrovexCommitProtocol.AllocateNextJournalLine(_engine.Live, enriched);
            var telemetry = LorrovexCommitPersistence.FlushSecureJournalFirst(
                _engine.Volume,
                _engine.Live,
                _engine.Persist.GroupCommit,
                WrapMutationWithGenerationBump(state => LorrovexBatchCommitUndo.ApplyOperationsWithUndo(state, enriched)),
                enriched,
                nextSeq,
                journalLine,
                _engine.Persist.V3PrimaryCache,
                _engine.Persist.CodecContext);
            RaiseCommitCallbacks(in telemetry);
        }
        finally
        {
            _engine.Persist.ExitExclusive();
        }
    }

    /// <summary>
    /// Sync UTF-8 upsert batch. Like CommitBatch, it checks backup quiesce.
    /// </summary>
    internal void CommitBatchWithUtf8Upserts(
        string collectionName,
        IReadOnlyList<LorrovexCollectionUtf8Entry> entries,
        IReadOnlyList<LorrovexWriteOperation> journalOperations)
    {
        ArgumentNullException.ThrowIfNull(entries);
        ArgumentNullException.ThrowIfNull(journalOperations);
        if (entries.Count == 0)
        {
            return;
        }

        ThrowIfDisposed();
        ThrowIfBackupQuiesced();
        _engine.Persist.EnterExclusive();
        try
        {
            var enrichedEntries = EnrichUtf8BatchEntries(collectionName, entries);
            var ops = EnrichWriteOperationsForJournal(journalOperations);

            if (_engine.Persist.WriteDurability == LorrovexWriteDurability.Fast)
            {
                // The sync Fast flush takes the mutation, the encoded line and the operation
                // count. The Secure branch below also passes the operation list and the primary
                // cache.
                var (fastSeq, fastJournalLine) = LorrovexCommitProtocol.AllocateNextJournalLine(_engine.Live, ops);
                var fastTelemetry = LorrovexCommitPersistence.FlushFastJournalFirst(
                    _engine.Volume,
                    _engine.Live,
                    _engine.Persist.FastJournal,
                    _engine.Persist.GroupCommit,
                    TryNotifyCheckpointCompleted,
                    WrapMutationWithGenerationBump(state => ApplyUtf8UpsertBatchWithUndo(state, collectionName, enrichedEntries)),
                    fastSeq,
                    fastJournalLine,
                    ops.Count,
                    _engine.Persist.CodecContext);
                RaiseCommitCallbacks(in fastTelemetry);
                return;
            }

            var (nextSeq, journalLine) = LorrovexCommitProtocol.AllocateNextJournalLine(_engine.Live, ops);
            var telemetry = LorrovexCommitPersistence.FlushSecureJournalFirst(
                _engine.Volume,
                _engine.Live,
                _engine.Persist.GroupCommit,
                WrapMutationWithGenerationBump(state => ApplyUtf8UpsertBatchWithUndo(state, collectionName, enrichedEntries)),
                ops,
                nextSeq,
                journalLine,
                _engine.Persist.V3PrimaryCache,
                _engine.Persist.CodecContext);
            RaiseCommitCallbacks(in telemetry);
        }
        finally
        {
            _engine.Persist.ExitExclusive();
        }
    }

    private void FlushCoalescedFastUnaryBatch(IReadOnlyList<LorrovexFastUnaryCommitCoalescer.Slot> batch)
    {
        var count = batch.Count;
        // Queued unary commits are prepared together, and one telemetry slot is filled for each.
        var prepared = LorrovexCommitPersistence.PrepareCoalescedFastUnary(
            _engine.Live,
            batch,
            PrepareJournalOperationBeforeAsyncCommit);
        var telemetries = new LorrovexCommitTelemetry[count];
        LorrovexCommitPersistence.FlushFastJournalFirstMany(
            _engine.Volume,
            _engine.Live,
            _engine.Persist.FastJournal,
            _engine.Persist.GroupCommit,
            TryNotifyCheckpointCompleted,
            prepared,
            telemetries,
            _engine.Persist.CodecContext);
        // The prepared mutations are not wrapped with a generation bump, so the generation is
        // bumped and published once for the whole coalesced batch. For example, three queued
        // commits produce one bump and then three callback rounds.
        _engine.Live.BumpGenerationAndPublish();

        // Each slot completes on its own. An exception thrown while raising one slot's callbacks
        // is passed to that slot's CompleteSlot, and the loop still completes the remaining slots.
        for (var i = 0; i < count; i++)
        {
            Exception? failure = null;
            try
            {
                // Staging each slot's operation before its callbacks attaches the change-feed
                // record to that slot's own sequence.
                _changeFeedPending = [batch[i].JournalOperation];
                RaiseCommitCallbacks(in telemetries[i]);
            }
            catch (Exception ex)
            {
                failure = ex;
            }

            LorrovexFastUnaryCommitCoalescer.CompleteSlot(batch[i], failure, telemetries[i]);
        }
    }

    private void CommitBatchFastJournalFirst(IReadOnlyList<LorrovexWriteOperation> operations)
    {
        var enriched = EnrichWriteOperationsForJournal(operations);
        var (nextSeq, journalLine) = LorrovexCommitProtocol.AllocateNextJournalLine(_engine.Live, enriched);
        // Sync Fast batch, reached from CommitBatch with the exclusive lock already held.
        var telemetry = LorrovexCommitPersistence.FlushFastJournalFirst(
            _engine.Volume,
            _engine.Live,
            _engine.Persist.FastJournal,
            _engine.Persist.GroupCommit,
            TryNotifyCheckpointCompleted,
            WrapMutationWithGenerationBump(state => LorrovexBatchCommitUndo.ApplyOperationsWithUndo(state, enriched)),
            nextSeq,
            journalLine,
            enriched.Count,
            _engine.Persist.CodecContext);
        RaiseCommitCallbacks(in telemetry);
    }

    /// <summary>
    /// Applies every upsert, then reindexes all of them, with index changes buffered in a directory
    /// batch. On any exception the index batch is discarded and the undo actions run newest-first.
    /// The first undo action deletes, in reverse order, every id the directory reported absent;
    /// because it was added first, it runs last. Example: A is known absent and B exists with
    /// payload P. The undo list is [delete created, restore B to P], so on failure B is restored
    /// first and then A is deleted.
    /// </summary>
    private static void ApplyUtf8UpsertBatchWithUndo(
        LorrovexInMemoryDatabaseState state,
        string collectionName,
        IReadOnlyList<LorrovexCollectionUtf8Entry> entries)
    {
        var undo = new List<Action<LorrovexInMemoryDatabaseState>>(entries.Count);
        var upsertResults = new bool[entries.Count];
        var created = new List<string>(entries.Count);
        state.Directory?.BeginIndexBatch();
        undo.Add(st =>
        {
            for (var i = created.Count - 1; i >= 0; i--)
            {
                LorrovexDocumentDeleteMutations.Delete(st, collectionName, created[i]);
            }
        });

        try
        {
            for (var i = 0; i < entries.Count; i++)
            {
                var entry = entries[i];
                // Comparing with true treats a null Directory as not known absent, so every entry
                // then takes the prior-document lookup in PushUndoUtf8Upsert.
                var knownAbsent = state.Directory?.BatchKnowsAbsent(collectionName, entry.DocumentId) == true;
                if (knownAbsent)
                {
                    // Known-absent ids skip the per-id lookup and are covered by the single bulk
                    // delete registered first.
                    created.Add(entry.DocumentId);
                }
                else
                {
                    PushUndoUtf8Upsert(state, collectionName, entry.DocumentId, undo);
                }

                upsertResults[i] = LorrovexDocumentPlaceMutations.UpsertUtf8(
                    state,
                    collectionName,
                    entry.DocumentId,
                    entry.Utf8JsonObject,
                    false,
                    false,
                    knownAbsent);
            }

            // Reindexing runs only after every upsert in the batch has been applied, using each
            // upsert's result.
            for (var i = 0; i < entries.Count; i++)
            {
                LorrovexSecondaryIndexReindexer.Reindex(
                    state,
                    collectionName,
                    entries[i].DocumentId,
                    entries[i].Utf8JsonObject,
                    upsertResults[i],
                    true);
            }

            // The buffered index changes are flushed only when both passes succeed.
            state.Directory?.FlushIndexBatch();
        }
        catch
        {
            // The index batch is discarded before the undo mutations run against the state.
            state.Directory?.DiscardIndexBatch();
            for (var i = undo.Count - 1; i >= 0; i--)
            {
                undo[i](state);
            }

            throw;
        }
    }

    private static void PushUndoUtf8Upsert(
        LorrovexInMemoryDatabaseState state,
        string collectionName,
        string documentId,
        List<Action<LorrovexInMemoryDatabaseState>> undo)
    {
        var prior = state.TryGetDocument(collectionName, documentId);
        // With no stored document, the undo deletes the id. Otherwise the current payload
        // reference is captured now, before the upsert replaces the document, and the undo upserts
        // it back.
        if (prior is null)
        {
            undo.Add(st => LorrovexDocumentDeleteMutations.Delete(st, collectionName, documentId));
            return;
        }

        byte[] priorUtf8 = prior.Utf8Payload;
        undo.Add(st => LorrovexDocumentPlaceMutations.UpsertUtf8(st, collectionName, documentId, priorUtf8, true, true, false));
    }

    private Task FlushFastAsyncCommitAfterPreparedJournalAsync(
        Action<LorrovexInMemoryDatabaseState> applyMutationAfterJournalDurable,
        ulong nextSeq,
        byte[] journalLine,
        int journalOperationCount,
        CancellationToken cancellationToken)
        => LorrovexCommitPersistence.FlushFastAsyncCommitAfterPreparedJournalAsync(
            _engine.Volume,
            _engine.Live,
            _engine.Persist.FastJournal,
            _engine.Persist.GroupCommit,
            TryNotifyCheckpointCompleted,
            telemetry => RaiseCommitCallbacks(in telemetry),
            applyMutationAfterJournalDurable,
            nextSeq,
            journalLine,
            journalOperationCount,
            _engine.Persist.CodecContext,
            cancellationToken);

    private Task FlushSecureAsyncJournalFirstLiveStateAsync(
        Action<LorrovexInMemoryDatabaseState> applyCommittedMutationAfterJournalDurable,
        IReadOnlyList<LorrovexWriteOperation> journalOperations,
        ulong nextSeq,
        byte[] journalLine,
        int journalOperationCount,
        CancellationToken cancellationToken)
        => LorrovexCommitPersistence.FlushSecureAsyncJournalFirstLiveStateAsync(
            _engine.Volume,
            _engine.Live,
            _engine.Persist.GroupCommit,
            telemetry => RaiseCommitCallbacks(in telemetry),
            applyCommittedMutationAfterJournalDurable,
            journalOperations,
            nextSeq,
            journalLine,
            journalOperationCount,
            _engine.Persist.V3PrimaryCache,
            _engine.Persist.CodecContext,
            cancellationToken);

    private void RaiseCommitCallbacks(in LorrovexCommitTelemetry telemetry)
    {
        // Publishing first means everything notified below runs after the commit's read snapshot
        // is published.
        _engine.Live.PublishReadSnapshot();
        _lastCommitDuration = telemetry.Duration;
        RecordCommitLatencySample(telemetry.Duration);
        // Exceptions from instrumentation and from the commit event are swallowed, but the
        // change-feed record and hub publish that follow are not guarded.
        if (_instrumentation is not null)
        {
            try
            {
                _instrumentation.OnCommitCompleted(in telemetry);
            }
            catch (Exception)
            {
            }
        }

        // The pending list is consumed and cleared, so a commit with nothing staged records no
        // change-feed entries.
        if (_changeFeedPending is { } changeFeedOps)
        {
            RecordCommittedChanges(telemetry.NewSequence, changeFeedOps);
            _changeFeedPending = null;
        }

        if (_observableHub.HasCommittedObservers)
        {
            // The notice is only built when observers exist.
            _observableHub.PublishCommitted(DallaBexCommitNotice.From(in telemetry));
        }

        if (_commitCompleted is null)
        {
            return;
        }

        try
        {
            _commitCompleted(
                new LorrovexCommitCompletedEventArgs(
                    telemetry.NewSequence,
                    telemetry.OperationCount,
                    telemetry.Duration,
                    telemetry.JournalLineLengthBytes,
                    telemetry.SnapshotLengthBytes));
        }
        catch (Exception)
        {
            // best-effort observer notification
        }
    }

    private void RaiseStorageCompactionCompleted(in LorrovexStorageCompactionNotice notice)
    {
        // Instrumentation failures are swallowed; the hub publish that follows is not guarded.
        if (_instrumentation is not null)
        {
            try
            {
                _instrumentation.OnStorageCompactionCompleted(in notice);
            }
            catch (Exception)
            {
            }
        }

        _observableHub.PublishCompaction(in notice);
    }

    /// <summary>
    /// Checkpoint durations are reported only to instrumentation; nothing is done when no
    /// instrumentation is attached.
    /// </summary>
    private void TryNotifyCheckpointCompleted(TimeSpan duration)
    {
        if (_instrumentation is null)
        {
            return;
        }

        try
        {
            var telemetry = new LorrovexCheckpointTelemetry(duration);
            _instrumentation.OnCheckpointCompleted(in telemetry);
        }
        catch (Exception)
        {
        }
    }

    private void NotifyCheckpointPhase(LorrovexCheckpointPhase phase)
    {
        if (_instrumentation is null)
        {
            return;
        }

        try
        {
            _instrumentation.OnCheckpointPhaseChanged(phase);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Runs body in the persistence layer's checkpoint state machine, with NotifyCheckpointPhase as
    /// its phase callback.
    /// </summary>
    private void RunCheckpointStateMachine(Action body)
        => _engine.Persist.RunCheckpoint(body, NotifyCheckpointPhase);

    internal void CompleteOpenPersistenceDiagnostics(int journalCommitsReplayed, bool snapshotRewrittenAfterJournalReplay)
    {
        // Builds up to two open-time notices: the replay count when it is positive, and a
        // snapshot-rewrite notice when the flag is set. Each goes to instrumentation and into the
        // replay array. For example, 3 replayed commits plus a rewrite produce two notices, the
        // first carrying "3" as invariant-culture text.
        var replayList = new List<LorrovexPersistenceNotice>();

        if (journalCommitsReplayed > 0)
        {
            var n1 = new LorrovexPersistenceNotice(
                "MDO_JOURNAL_REPLAY",
                journalCommitsReplayed.ToString(System.Globalization.CultureInfo.InvariantCulture));
            replayList.Add(n1);
            if (_instrumentation is not null)
            {
                try
                {
                    _instrumentation.OnPersistenceNotice(in n1);
                }
                catch (Exception)
                {
                }
            }
        }

        if (snapshotRewrittenAfterJournalReplay)
        {
            var n2 = new LorrovexPersistenceNotice("MDO_SNAPSHOT_REWRITTEN_AFTER_REPLAY", null);
            replayList.Add(n2);
            if (_instrumentation is not null)
            {
                try
                {
                    _instrumentation.OnPersistenceNotice(in n2);
                }
                catch (Exception)
                {
                }
            }
        }

        // Replaces the replay array that PersistenceNotices replays to its subscribers.
        _openPersistenceReplay = [.. replayList];
    }

    private void RecordCommitLatencySample(TimeSpan elapsed)
    {
        // A null ring means sampling was not enabled when the instance was constructed.
        if (_commitLatencyRing is null)
        {
            return;
        }

        lock (_latencyRingLock)
        {
            var cap = _commitLatencyRing.Length;
            // The ring fills slots in order while the head stays at 0, then overwrites the oldest
            // sample at the head and advances it. Example with capacity 3: samples a, b, c fill
            // slots 0 to 2; d overwrites slot 0 and the head becomes 1, so reading from the head
            // yields b, c, d.
            if (_latencyRingCount < cap)
            {
                _commitLatencyRing[_latencyRingCount] = elapsed;
                _latencyRingCount++;
            }
            else
            {
                _commitLatencyRing[_latencyRingHead] = elapsed;
                _latencyRingHead = (_latencyRingHead + 1) % cap;
            }
        }
    }
}
