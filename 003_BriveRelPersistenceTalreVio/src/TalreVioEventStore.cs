/*
 * Keeps append-only event streams per tenant and workflow instance, with optimistic revision
 * checks, a global event id counter and per-instance owner records, all held as rows in the
 * stream-head table beside the event rows. AppendAsync, under a per-instance lock, checks the
 * instance's recorded owner tenant and compares the expected revision with the stream head. In one
 * write transaction it then reads the next event id, inserts the stamped event rows and writes
 * three head rows: the stream's revision, the last event id and the owner record. LoadHistoryAsync
 * scans event rows by stream key, keeps revisions after a starting point and sorts them. When it
 * finds none, it consults the head and owner rows to choose between an empty list and the
 * isolation helper's answer.
 */
using System.Collections.Immutable;
using System.Globalization;
using TalreVio;
using BriveRel;
using ValmeDor;
using Robotico.Result;
using Robotico.Result.Errors;

namespace BriveRel.Persistence.TalreVio;

public sealed class TalreVioEventStore : IEventStore
{
    private readonly LorrovexLiveDatabase _database;
    /// <summary>
    /// Holds one lock per instance id, created on first use and kept for the life of the store.
    /// </summary>
    private readonly Dictionary<string, Lock> _streamLocks = new(StringComparer.Ordinal);

    public TalreVioEventStore(LorrovexLiveDatabase database)
    {
        ArgumentNullException.ThrowIfNull(database);
        _database = database;
    }

    /// <summary>
    /// Key of the stream-head row whose revision cell holds the last event id handed out.
    /// </summary>
    internal const string EventIdHeadStreamKey = "__mwf_next_event_id";

    public Task<Result> AppendAsync(
        TenantId tenantId,
        WorkflowInstanceId instanceId,
        long expectedRevision,
        IReadOnlyList<HistoryEvent> events,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(events);
        cancellationToken.ThrowIfCancellationRequested();
        var streamKey = StreamKey(tenantId, instanceId);
        // The lock is keyed by instance id rather than stream key, so appends for the same
        // instance under different tenants also wait on each other during the owner and revision
        // checks.
        using var streamLock = GetStreamLock(instanceId.Value).EnterScope();

        // Enforce tenant isolation keyed by instance: if this instance already has a recorded owner tenant, reject cross-tenant writes.
        var ownerResult = ReadOwner(instanceId);
        if (ownerResult.IsError(out var ownerError))
        {
            return Task.FromResult(Result.Error(ownerError));
        }

        // The owner is null when the instance has no owner row yet; the decision is left to the
        // isolation helper.
        var isolationResult = EventStoreTenantIsolation.RejectCrossTenantWrite(tenantId, ownerResult.GetValue());
        if (isolationResult.IsError(out var crossTenantError))
        {
            // The helper's result is returned directly so its error is kept.
            return Task.FromResult(isolationResult);
        }

        // The head row's revision, or 0 when the stream has no head row, so a new stream must be
        // appended with expected revision 0.
        var headResult = CountStreamEvents(streamKey, cancellationToken);
        if (headResult.IsError(out var headError))
        {
            return Task.FromResult(Result.Error(headError));
        }

        var currentRevision = headResult.GetValue();
        // For example, an expected revision of 4 against a head at 5 fails with
        // MWF_REVISION_CONFLICT and writes nothing.
        if (currentRevision != expectedRevision)
        {
            return Task.FromResult(Result.Error(
                new SimpleError(
                    $"Expected revision {expectedRevision.ToString(CultureInfo.InvariantCulture)} but stream is at {currentRevision.ToString(CultureInfo.InvariantCulture)}.",
                    "MWF_REVISION_CONFLICT")));
        }

        // An empty batch with a matching revision succeeds without writing, so it records no owner
        // and no head.
        if (events.Count == 0)
        {
            return Task.FromResult(Result.Success());
        }

        var transactionResult = _database.TryBeginWriteTransaction();
        if (transactionResult.IsError(out var transactionError))
        {
            return Task.FromResult(Result.Error(transactionError));
        }

        using var transaction = transactionResult.GetValue();
        // The next id is read inside the write transaction, which serialises writers, so two
        // appends to different instances cannot read the same next id.
        var idResult = ReadNextEventId(transaction);
        if (idResult.IsError(out var idError))
        {
            return Task.FromResult(Result.Error(idError));
        }

        var nextEventId = idResult.GetValue();
        var newRevision = currentRevision;
        var recordedAt = DateTimeOffset.UtcNow;
        var builder = ImmutableArray.CreateBuilder<ImmutableArray<LorrovexCellValue>>(events.Count);
        foreach (var historyEvent in events)
        {
            cancellationToken.ThrowIfCancellationRequested();
            newRevision++;
            // With the head at 5 and three events, they get revisions 6, 7 and 8, and any event
            // without a RecordedAt gets the same timestamp taken before the loop.
            var stamped = historyEvent with
            {
                Revision = newRevision,
                RecordedAt = historyEvent.RecordedAt == default ? recordedAt : historyEvent.RecordedAt
            };
            var json = WorkflowJsonSerializer.SerializeEvent(stamped);
            // Row cells are event id, stream key (the field the load filter matches), revision and
            // JSON (the cell the load decodes).
            builder.Add(ImmutableArray.Create(
                LorrovexCellValue.Int64(nextEventId),
                LorrovexCellValue.Utf8String(streamKey),
                LorrovexCellValue.Int64(newRevision),
                LorrovexCellValue.Utf8String(json)));
            nextEventId++;
        }

        // All the event rows go in with one call inside the same transaction as the head updates.
        var insertResult = transaction.TryInsertRows(TalreVioSchema.MwfEventTypeName, builder.ToImmutable());
        if (insertResult.IsError(out var insertError))
        {
            return Task.FromResult(Result.Error(insertError));
        }

        // The stream head's revision cell is what CountStreamEvents reads back on the next append.
        var headUpsert = UpsertStreamHead(transaction, streamKey, tenantId, instanceId, newRevision);
        if (headUpsert.IsError(out var headUpsertError))
        {
            return Task.FromResult(headUpsert);
        }

        // After the loop nextEventId is one past the last id used, so the last id itself is
        // stored: events given ids 10 to 12 store 12, and ReadNextEventId then returns 13.
        var idUpsert = UpsertStreamHead(
            transaction,
            EventIdHeadStreamKey,
            TenantId.Default,
            new WorkflowInstanceId("event-id"),
            nextEventId - 1);
        if (idUpsert.IsError(out var idUpsertError))
        {
            return Task.FromResult(idUpsert);
        }

        // The owner row stores the tenant in cell 2, which ReadOwner reads back on later appends
        // and loads.
        var ownerUpsert = UpsertStreamHead(transaction, OwnerStreamKey(instanceId), tenantId, instanceId, newRevision);
        if (ownerUpsert.IsError(out ownerError))
        {
            return Task.FromResult(ownerUpsert);
        }

        // Every earlier return leaves the transaction uncommitted, to be disposed by the using
        // declaration.
        return Task.FromResult(transaction.Commit());
    }

    public Task<Result<IReadOnlyList<HistoryEvent>>> LoadHistoryAsync(
        TenantId tenantId,
        WorkflowInstanceId instanceId,
        long fromRevision = 0,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var streamKey = StreamKey(tenantId, instanceId);
        var snapshotResult = _database.TryBeginReadSnapshot();
        if (snapshotResult.IsError(out var snapshotError))
        {
            return Task.FromResult(Result.Error<IReadOnlyList<HistoryEvent>>(snapshotError));
        }

        using var snapshot = snapshotResult.GetValue();
        var filter = new LorrovexRowFilterSpec(FieldOrdinal: 1, LorrovexCellValue.Utf8String(streamKey));
        // Rows are read in batches of up to 1024 rows or 4 MiB.
        var options = new LorrovexRowStreamOptions(maxRowsPerBatch: 1024, maxBytesPerBatch: 4 * 1024 * 1024);
        var streamResult = snapshot.TryEnumerateRowBatches(TalreVioSchema.MwfEventTypeName, options, filter);
        if (streamResult.IsError(out var streamError))
        {
            return Task.FromResult(Result.Error<IReadOnlyList<HistoryEvent>>(streamError));
        }

        var pairs = new List<(long Revision, HistoryEvent Event)>();
        foreach (var batch in streamResult.GetValue())
        {
            foreach (var row in batch.Rows)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var decodeResult = WorkflowJsonSerializer.TryDeserializeEvent(row.Cells[3].GetUtf8String());
                if (decodeResult.IsError(out var decodeError))
                {
                    return Task.FromResult(Result.Error<IReadOnlyList<HistoryEvent>>(decodeError));
                }

                var historyEvent = decodeResult.GetValue();
                // The cut uses the revision inside the decoded JSON, not cell 2; the default
                // fromRevision of 0 keeps every event, since revisions start at 1.
                if (historyEvent.Revision > fromRevision)
                {
                    pairs.Add((historyEvent.Revision, historyEvent));
                }
            }
        }

        // Sorting ascending by revision gives the replay order without relying on the order of the
        // batches.
        pairs.Sort((left, right) => left.Revision.CompareTo(right.Revision));
        // When nothing is kept but the head shows events, every event was at or below fromRevision
        // and an empty list is returned; only a stream with no head row goes on to the owner
        // check.
        if (pairs.Count == 0)
        {
            var streamExists = CountStreamEvents(streamKey, cancellationToken);
            if (streamExists.IsError(out var streamExistsError))
            {
                return Task.FromResult(Result.Error<IReadOnlyList<HistoryEvent>>(streamExistsError));
            }

            if (streamExists.GetValue() == 0)
            {
                var owner = ReadOwner(instanceId);
                if (owner.IsError(out var ownerError))
                {
                    return Task.FromResult(Result.Error<IReadOnlyList<HistoryEvent>>(ownerError));
                }

                return Task.FromResult(EventStoreTenantIsolation.EmptyOrForbidden(tenantId, owner.GetValue()));
            }
        }

        var ordered = new HistoryEvent[pairs.Count];
        for (var i = 0; i < pairs.Count; i++)
        {
            ordered[i] = pairs[i].Event;
        }

        return Task.FromResult(Result.Success<IReadOnlyList<HistoryEvent>>(ordered));
    }

    internal static string OwnerStreamKey(WorkflowInstanceId instanceId) => InstanceOwnerKeys.TalreVioDocumentId(instanceId);

    /// <summary>
    /// Returns the stream head's revision, which equals the event count because appends number
    /// revisions from 1 upward with no gaps; this opens its own snapshot separate from any
    /// caller's.
    /// </summary>
    private Result<long> CountStreamEvents(string streamKey, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var snapshotResult = _database.TryBeginReadSnapshot();
        if (snapshotResult.IsError(out var snapshotError))
        {
            return Result.Error<long>(snapshotError);
        }

        using var snapshot = snapshotResult.GetValue();
        var rowResult = snapshot.TryReadRowByPrimaryKey(TalreVioSchema.MwfStreamHeadTypeName, LorrovexCellValue.Utf8String(streamKey));
        if (rowResult.IsError(out var error))
        {
            // A missing head row means an empty stream and counts as 0; other read errors are
            // passed on.
            return error.Code == TalreVioSchema.RowNotFoundCode ? Result.Success(0L) : Result.Error<long>(error);
        }

        return Result.Success(rowResult.GetValue().Cells[1].GetInt64());
    }

    /// <summary>
    /// Returns null when the instance has no owner row, and an error only for read failures other
    /// than row not found.
    /// </summary>
    private Result<TenantId?> ReadOwner(WorkflowInstanceId instanceId)
    {
        var snapshotResult = _database.TryBeginReadSnapshot();
        if (snapshotResult.IsError(out var snapshotError))
        {
            return Result.Error<TenantId?>(snapshotError);
        }

        using var snapshot = snapshotResult.GetValue();
        var rowResult = snapshot.TryReadRowByPrimaryKey(
            TalreVioSchema.MwfStreamHeadTypeName,
            LorrovexCellValue.Utf8String(OwnerStreamKey(instanceId)));
        if (rowResult.IsError(out var error))
        {
            return error.Code == TalreVioSchema.RowNotFoundCode ? Result.Success<TenantId?>(null) : Result.Error<TenantId?>(error);
        }

        return Result.Success<TenantId?>(new TenantId(rowResult.GetValue().Cells[2].GetUtf8String()));
    }

    /// <summary>
    /// Runs inside <paramref name="transaction"/>, whose write lock refuses a read snapshot on this
    /// thread, so it reads the latest committed rows directly.
    /// </summary>
    private Result<long> ReadNextEventId(LorrovexWriteTransaction transaction)
    {
        var rowResult = _database.TryReadRowByPrimaryKeyLatestCommitted(
            TalreVioSchema.MwfStreamHeadTypeName,
            LorrovexCellValue.Utf8String(EventIdHeadStreamKey));
        if (rowResult.IsSuccess(out var row, out var error))
        {
            // A stored counter row yields the id after the last one handed out.
            return Result.Success(row.Cells[1].GetInt64() + 1);
        }

        if (error.Code != TalreVioSchema.RowNotFoundCode)
        {
            return Result.Error<long>(error);
        }

        // Without a counter row, the next id is one past the number of event rows visible to this
        // transaction, so an empty table starts at 1.
        var rows = _database.TryCollectVisibleRowPage(TalreVioSchema.MwfEventTypeName, transaction.TxnId, 0, 0);
        return rows.IsError(out var rowsError) ? Result.Error<long>(rowsError) : Result.Success(rows.GetValue().MatchingTotal + 1);
    }

    /// <summary>
    /// Writes a head row by inserting it, and on any insert failure replaces the existing row in
    /// place, returning the update's result.
    /// </summary>
    private static Result UpsertStreamHead(
        LorrovexWriteTransaction transaction,
        string streamKey,
        TenantId tenantId,
        WorkflowInstanceId instanceId,
        long currentRevision)
    {
        // Cells are key, revision, tenant, instance id and a fifth cell written empty; the readers
        // use cells 1 and 2.
        var cells = ImmutableArray.Create(
            LorrovexCellValue.Utf8String(streamKey),
            LorrovexCellValue.Int64(currentRevision),
            LorrovexCellValue.Utf8String(tenantId.Value),
            LorrovexCellValue.Utf8String(instanceId.Value),
            LorrovexCellValue.Utf8String(string.Empty));
        var insertResult = transaction.TryInsertRow(TalreVioSchema.MwfStreamHeadTypeName, cells);
        if (insertResult.IsSuccess())
        {
            return insertResult;
        }

        return transaction.TryUpdateRowInPlace(TalreVioSchema.MwfStreamHeadTypeName, cells);
    }

    /// <summary>
    /// Tenant "t1" and instance "i1" give "t1|i1", the value stored in the event rows' field 1.
    /// </summary>
    internal static string StreamKey(TenantId tenantId, WorkflowInstanceId instanceId) =>
        $"{tenantId.Value}|{instanceId.Value}";

    private Lock GetStreamLock(string instanceKey)
    {
        // Locking the dictionary makes concurrent first calls for the same instance receive the
        // same lock object.
        lock (_streamLocks)
        {
            if (!_streamLocks.TryGetValue(instanceKey, out var streamLock))
            {
                streamLock = new Lock();
                _streamLocks[instanceKey] = streamLock;
            }

            return streamLock;
        }
    }
}
