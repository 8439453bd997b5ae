/*
 * Stores workflow task records as JSON text in the MwfTask table, one row per tenant, instance and
 * task id joined into a text key. The two write methods hold the store's lock while they read the
 * current row through a read snapshot, compute the next version, and then write in a separate
 * write transaction. Because of that lock, two writes through the same store object cannot
 * interleave between their read and their write. Reads go through TryReadTask, which maps a
 * missing row to null, and every method runs synchronously and returns an already completed task.
 */
using TalreVio;
using ValmeDor;
using BriveRel;
using Robotico.Result;
using Robotico.Result.Errors;
using System.Runtime.InteropServices;

namespace BriveRel.Persistence.TalreVio;

public sealed class TalreVioTaskStore : ITaskStore
{
    private readonly LorrovexLiveDatabase _database;
    /// <summary>
    /// The lock belongs to this store object only, so it orders read-then-write steps for callers
    /// sharing this instance but not across separate store objects over the same database.
    /// </summary>
    private readonly Lock _writeLock = new();

    public TalreVioTaskStore(LorrovexLiveDatabase database)
    {
        ArgumentNullException.ThrowIfNull(database);
        _database = database;
    }

    public Task<Result> UpsertAsync(WorkflowTaskRecord task, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(task);
        cancellationToken.ThrowIfCancellationRequested();

        // Held until the method returns, covering both the version read and the commit.
        using var _ = _writeLock.EnterScope();
        var documentId = DocumentId(task.TenantId, task.InstanceId, task.TaskId);
        var existingRead = TryReadTask(documentId);
        if (existingRead.IsError(out var error))
        {
            return Task.FromResult(Result.Error(error!));
        }

        var existingTask = existingRead.GetValue()!;
        // The caller's Version is ignored: a new task is stored at version 0, and one already
        // stored at version 3 is written as 4.
        var nextVersion = existingTask is null ? 0 : existingTask.Version + 1;
        var updated = task with { Version = nextVersion };
        var json = SerializeTask(updated);
        var cells = ImmutableCollectionsMarshal.AsImmutableArray(new[] { LorrovexCellValue.Utf8String(documentId), LorrovexCellValue.Utf8String(json) });
        var txResult = _database.TryBeginWriteTransaction();
        if (txResult.IsError(out error))
        {
            return Task.FromResult(Result.Error(error!));
        }

        using var transaction = txResult.GetValue();
        // If the insert returns any error, the row is updated in place instead, and only the
        // update's error is returned.
        var insert = transaction.TryInsertRow(TalreVioSchema.MwfTaskTypeName, cells);
        if (insert.IsError(out var insertError))
        {
            var update = transaction.TryUpdateRowInPlace(TalreVioSchema.MwfTaskTypeName, cells);
            if (update.IsError(out var updateError))
            {
                return Task.FromResult(Result.Error(updateError!));
            }
        }

        // The Result from Commit is returned as it is, so a commit failure reaches the caller.
        return Task.FromResult(transaction.Commit());
    }

    /// <summary>
    /// Takes no lock; it reads through its own snapshot and reports a missing task with the
    /// MWF_INSTANCE_NOT_FOUND code.
    /// </summary>
    public Task<Result<WorkflowTaskRecord>> GetAsync(TenantId tenantId, WorkflowInstanceId instanceId, string taskId, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var documentId = DocumentId(tenantId, instanceId, taskId);
        var read = TryReadTask(documentId);
        if (read.IsError(out var error))
        {
            return Task.FromResult(Result.Error<WorkflowTaskRecord>(error!));
        }

        var task = read.GetValue();
        return Task.FromResult(task is null
            ? Result.Error<WorkflowTaskRecord>(new SimpleError($"Task {taskId} not found for instance {instanceId}.", "MWF_INSTANCE_NOT_FOUND"))
            : Result.Success(task));
    }

    public Task<Result> ClaimAsync(TenantId tenantId, WorkflowInstanceId instanceId, string taskId, string assignee, long expectedVersion, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(taskId);
        ArgumentException.ThrowIfNullOrWhiteSpace(assignee);
        cancellationToken.ThrowIfCancellationRequested();

        using var _ = _writeLock.EnterScope();
        var documentId = DocumentId(tenantId, instanceId, taskId);
        var existingRead = TryReadTask(documentId);
        if (existingRead.IsError(out var error))
        {
            return Task.FromResult(Result.Error(error!));
        }

        var existing = existingRead.GetValue()!;
        if (existing is null)
        {
            return Task.FromResult(Result.Error(new SimpleError($"Task {taskId} not found for instance {instanceId}.", "MWF_INSTANCE_NOT_FOUND")));
        }

        // A caller that read version 4 must pass 4; if another write has already raised the task
        // to 5, the claim fails with MWF_REVISION_CONFLICT and nothing is written.
        if (existing.Version != expectedVersion)
        {
            return Task.FromResult(Result.Error(new SimpleError($"Task {taskId} revision conflict: expected {expectedVersion}, actual {existing.Version}.", "MWF_REVISION_CONFLICT")));
        }

        // Only a Pending task can be claimed, so a second claim that passes the new version still
        // fails here once the status is Claimed.
        if (existing.Status != WorkflowTaskStatus.Pending)
        {
            return Task.FromResult(Result.Error(new SimpleError($"Task {taskId} is not pending.", "MWF_INTERPRETER_INVARIANT")));
        }

        // Claiming a task at version 4 stores it as Claimed by the given assignee at version 5.
        var claimed = existing with
        {
            Assignee = assignee,
            Status = WorkflowTaskStatus.Claimed,
            Version = existing.Version + 1
        };
        var json = SerializeTask(claimed);
        var cells = ImmutableCollectionsMarshal.AsImmutableArray(new[] { LorrovexCellValue.Utf8String(documentId), LorrovexCellValue.Utf8String(json) });
        var txResult = _database.TryBeginWriteTransaction();
        if (txResult.IsError(out error))
        {
            return Task.FromResult(Result.Error(error!));
        }

        using var transaction = txResult.GetValue();
        // Only an update is attempted here, since the row was just read.
        var update = transaction.TryUpdateRowInPlace(TalreVioSchema.MwfTaskTypeName, cells);
        if (update.IsError(out var updateError))
        {
            return Task.FromResult(Result.Error(updateError!));
        }

        return Task.FromResult(transaction.Commit());
    }

    /// <summary>
    /// Builds the primary key by joining tenant, instance and task with "|", e.g. "t1|i9|review".
    /// </summary>
    internal static string DocumentId(TenantId tenantId, WorkflowInstanceId instanceId, string taskId) =>
        tenantId.Value + "|" + instanceId.Value + "|" + taskId;

    private static string SerializeTask(WorkflowTaskRecord task) =>
        System.Text.Json.JsonSerializer.Serialize(task);

    /// <summary>
    /// Opens a fresh read snapshot per call and disposes it on return, so inside the write methods
    /// this read is separate from the later write transaction.
    /// </summary>
    private Result<WorkflowTaskRecord?> TryReadTask(string documentId)
    {
        var snapshotResult = _database.TryBeginReadSnapshot();
        if (snapshotResult.IsError(out var snapshotError))
        {
            return Result.Error<WorkflowTaskRecord?>(snapshotError!);
        }

        using var snapshot = snapshotResult.GetValue();
        // Only a missing row is treated as "no task"; other read failures are returned.
        var row = snapshot.TryReadRowByPrimaryKey(TalreVioSchema.MwfTaskTypeName, LorrovexCellValue.Utf8String(documentId));
        if (row.IsError(out var rowError))
        {
            return rowError.Code == TalreVioSchema.RowNotFoundCode
                ? Result.Success<WorkflowTaskRecord?>(null)
                : Result.Error<WorkflowTaskRecord?>(rowError);
        }

        // Position 1 is the TaskJson column in the schema; JSON that cannot be deserialized
        // becomes an error rather than a null task.
        var json = row.GetValue().Cells[1].GetUtf8String();
        var deserialize = PersistenceJson.TryDeserialize<WorkflowTaskRecord>(json, "MWF_UNKNOWN_EVENT");
        if (deserialize.IsError(out var error))
        {
            return Result.Error<WorkflowTaskRecord?>(error!);
        }

        return Result.Success(deserialize.GetValue()!);
    }
}
