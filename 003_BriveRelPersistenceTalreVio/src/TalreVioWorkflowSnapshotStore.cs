/*
 * Stores one JSON snapshot per tenant and workflow instance in a Lorrovex table and reads it back.
 * A save wraps the revision and state in a small document and keys it by tenant and instance.
 * Under a lock it tries an insert, falls back to an in-place update, then commits. A load opens a
 * read snapshot and looks up the same key. Both methods finish synchronously and return completed
 * tasks.
 */
using TalreVio;
using ValmeDor;
using Robotico.Result;
using Robotico.Result.Errors;
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace BriveRel.Persistence.TalreVio;

public sealed class TalreVioWorkflowSnapshotStore : IWorkflowSnapshotStore
{
    private readonly LorrovexLiveDatabase _database;
    /// <summary>
    /// Saves through this store object run one at a time; loads never take this lock.
    /// </summary>
    private readonly System.Threading.Lock _writeLock = new();

    public TalreVioWorkflowSnapshotStore(LorrovexLiveDatabase database)
    {
        ArgumentNullException.ThrowIfNull(database);
        _database = database;
    }

    public Task<Result> SaveAsync(TenantId tenantId, WorkflowInstanceId instanceId, long revision, string stateJson, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(stateJson);
        cancellationToken.ThrowIfCancellationRequested();

        using var scope = _writeLock.EnterScope();
        string documentId = DocumentId(tenantId, instanceId);
        string json = JsonSerializer.Serialize(new SnapshotDocument(revision, stateJson));
        var row = ImmutableCollectionsMarshal.AsImmutableArray([
            LorrovexCellValue.Utf8String(documentId),
            LorrovexCellValue.Utf8String(json)
        ]);
        Result<LorrovexWriteTransaction> transaction = _database.TryBeginWriteTransaction();
        if (transaction.IsError(out IError? error))
        {
            return Task.FromResult(Result.Error(error));
        }

        using LorrovexWriteTransaction tx = transaction.GetValue();
        // Any insert error, not only a clash on an existing key, leads to an update attempt, and
        // only the update's error is reported.
        Result inserted = tx.TryInsertRow(TalreVioSchema.MwfSnapshotTypeName, row);
        if (inserted.IsError(out _))
        {
            Result updated = tx.TryUpdateRowInPlace(TalreVioSchema.MwfSnapshotTypeName, row);
            if (updated.IsError(out IError? updateError))
            {
                return Task.FromResult(Result.Error(updateError));
            }
        }

        // The commit result becomes the save's result; the earlier error returns dispose the
        // transaction without committing.
        return Task.FromResult(tx.Commit());
    }

    public Task<Result<WorkflowSnapshotRecord?>> TryLoadLatestAsync(TenantId tenantId, WorkflowInstanceId instanceId, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        string documentId = DocumentId(tenantId, instanceId);
        Result<LorrovexReadSnapshot> snapshotResult = _database.TryBeginReadSnapshot();
        if (snapshotResult.IsError(out IError? error))
        {
            return Task.FromResult(Result.Error<WorkflowSnapshotRecord?>(error));
        }

        using LorrovexReadSnapshot snapshot = snapshotResult.GetValue();
        Result<LorrovexRowRecord> row = snapshot.TryReadRowByPrimaryKey(TalreVioSchema.MwfSnapshotTypeName, LorrovexCellValue.Utf8String(documentId));
        // Any read error, not just a missing row, is reported as success with no snapshot.
        if (row.IsError(out _))
        {
            return Task.FromResult(Result.Success<WorkflowSnapshotRecord?>(null));
        }

        // Cell 1 holds the serialized document, matching the row built in SaveAsync where cell 0
        // is the key.
        Result<SnapshotDocument> document = PersistenceJson.TryDeserialize<SnapshotDocument>(row.GetValue().Cells[1].GetUtf8String(), "MWF_UNKNOWN_EVENT");
        if (document.IsError(out IError? jsonError))
        {
            return Task.FromResult(Result.Error<WorkflowSnapshotRecord?>(jsonError));
        }

        SnapshotDocument value = document.GetValue();
        return Task.FromResult(Result.Success<WorkflowSnapshotRecord?>(new WorkflowSnapshotRecord(value.Revision, value.StateJson)));
    }

    /// <summary>
    /// For tenant value "t1" and instance value "w9" the key is "t1|w9".
    /// </summary>
    internal static string DocumentId(TenantId tenantId, WorkflowInstanceId instanceId) => tenantId.Value + "|" + instanceId.Value;

    /// <summary>
    /// StateJson is stored as a JSON string field, so the state text is escaped inside the wrapper.
    /// </summary>
    private sealed record SnapshotDocument(long Revision, string StateJson);
}
