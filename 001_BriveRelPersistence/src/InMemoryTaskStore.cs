/*
 * Holds workflow task records in memory under a tenant:instance:task string key and assigns their
 * versions itself. Upsert stamps version 0 on the first write and the previous version plus one
 * afterwards, ignoring the Version the caller passed. ClaimAsync then uses that version as an
 * optimistic-concurrency token, checking it before a compare-and-swap that moves a Pending task to
 * Claimed.
 */
using System.Collections.Concurrent;
using BriveRel;
using Robotico.Result;
using Robotico.Result.Errors;


namespace BriveRel.Persistence;

public sealed class InMemoryTaskStore : ITaskStore
{
    private readonly ConcurrentDictionary<string, WorkflowTaskRecord> _tasks =
        new(StringComparer.Ordinal);

    public Task<Result> UpsertAsync(WorkflowTaskRecord task, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(task);
        var key = TaskKey(task.TenantId, task.InstanceId, task.TaskId);
        // Example: the first upsert of task a stores Version 0, and a second upsert of a stores 1
        // whatever Version it carries.
        if (_tasks.TryGetValue(key, out var existing))
        {
            // Assignee / status refresh: revision always bumps on successful write.
            _tasks[key] = task with { Version = existing.Version + 1 };
        }
        else
        {
            _tasks[key] = task with { Version = 0 };
        }

        return Task.FromResult(Result.Success());
    }

    public Task<Result> ClaimAsync(
        TenantId tenantId,
        WorkflowInstanceId instanceId,
        string taskId,
        string assignee,
        long expectedVersion,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(taskId);
        ArgumentException.ThrowIfNullOrWhiteSpace(assignee);

        var key = TaskKey(tenantId, instanceId, taskId);
        // A missing task reports MWF_INSTANCE_NOT_FOUND, the same code used for missing instances,
        // so callers cannot tell the two apart by code.
        if (!_tasks.TryGetValue(key, out var current))
        {
            return Task.FromResult(Result.Error(new SimpleError(
                $"Task {taskId} not found for instance {instanceId}.",
                "MWF_INSTANCE_NOT_FOUND")));
        }

        // The checks run in order: existence, then version, then status. Example: after a pending
        // v0 task is claimed it is Claimed at v1, so a caller still passing 0 gets a revision
        // conflict rather than the not-pending error.
        if (current.Version != expectedVersion)
        {
            return Task.FromResult(Result.Error(new SimpleError(
                $"Task {taskId} revision conflict: expected {expectedVersion}, actual {current.Version}.",
                "MWF_REVISION_CONFLICT")));
        }

        if (current.Status != WorkflowTaskStatus.Pending)
        {
            return Task.FromResult(Result.Error(new SimpleError(
                $"Task {taskId} is not pending.",
                "MWF_INTERPRETER_INVARIANT")));
        }

        // A claim moves Pending to Claimed and bumps the version, so a second claim with the same
        // expectedVersion fails on the version check or on the compare-and-swap below.
        if (!_tasks.TryUpdate(key, current with
        {
            Assignee = assignee,
            Status = WorkflowTaskStatus.Claimed,
            Version = current.Version + 1
        }, current))
        {
            // Reached when another writer replaced the record between the read and the swap;
            // TryUpdate compares against the whole record read above by value, so any change to
            // it, not just to the version, makes the swap fail.
            return Task.FromResult(Result.Error(new SimpleError(
                $"Task {taskId} revision conflict: expected {expectedVersion}.",
                "MWF_REVISION_CONFLICT")));
        }
        return Task.FromResult(Result.Success());
    }

    public Task<Result<WorkflowTaskRecord>> GetAsync(TenantId tenantId, WorkflowInstanceId instanceId, string taskId, CancellationToken cancellationToken = default)
    {
        var key = TaskKey(tenantId, instanceId, taskId);
        if (_tasks.TryGetValue(key, out var task))
        {
            return Task.FromResult(Result.Success<WorkflowTaskRecord>(task));
        }

        return Task.FromResult(Result.Error<WorkflowTaskRecord>(new SimpleError(
            $"Task {taskId} not found for instance {instanceId}.",
            "MWF_INSTANCE_NOT_FOUND")));
    }

    /// <summary>
    /// Built from the plain Value strings and compared ordinally, so keys are case-sensitive.
    /// </summary>
    private static string TaskKey(TenantId tenantId, WorkflowInstanceId instanceId, string taskId) =>
        $"{tenantId.Value}:{instanceId.Value}:{taskId}";
}
