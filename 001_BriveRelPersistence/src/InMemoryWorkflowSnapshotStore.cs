/*
 * Keeps only the most recent snapshot per tenant and instance in memory: each save overwrites the
 * previous one, and a load with nothing saved succeeds with a null value rather than an error.
 */
using System.Collections.Concurrent;
using BriveRel;
using Robotico.Result;


namespace BriveRel.Persistence;

public sealed class InMemoryWorkflowSnapshotStore : IWorkflowSnapshotStore
{
    private readonly ConcurrentDictionary<string, WorkflowSnapshotRecord> _snapshots =
        new(StringComparer.Ordinal);

    public Task<Result> SaveAsync(
        TenantId tenantId,
        WorkflowInstanceId instanceId,
        long revision,
        string stateJson,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(stateJson);
        var key = SnapshotKey(tenantId, instanceId);
        // The revision is stored as given and not compared, so saving revision 3 after revision 5
        // leaves revision 3 as the latest.
        _snapshots[key] = new WorkflowSnapshotRecord(revision, stateJson);
        return Task.FromResult(Result.Success());
    }

    public Task<Result<WorkflowSnapshotRecord?>> TryLoadLatestAsync(
        TenantId tenantId,
        WorkflowInstanceId instanceId,
        CancellationToken cancellationToken = default)
    {
        var key = SnapshotKey(tenantId, instanceId);
        if (_snapshots.TryGetValue(key, out var snapshot))
        {
            return Task.FromResult(Result.Success<WorkflowSnapshotRecord?>(snapshot));
        }

        return Task.FromResult(Result.Success<WorkflowSnapshotRecord?>(null));
    }

    private static string SnapshotKey(TenantId tenantId, WorkflowInstanceId instanceId) =>
        $"{tenantId.Value}:{instanceId.Value}";
}

/// <summary>
/// Holds the revision and serialized state exactly as they were passed to SaveAsync.
/// </summary>
public sealed record WorkflowSnapshotRecord(long Revision, string StateJson);
