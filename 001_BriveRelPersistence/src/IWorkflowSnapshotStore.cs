/*
 * Contract for saving serialized workflow state as JSON at a given history revision, and for
 * loading the latest saved snapshot.
 */
using BriveRel;
using Robotico.Result;

namespace BriveRel.Persistence;

public interface IWorkflowSnapshotStore
{
    Task<Result> SaveAsync(
        TenantId tenantId,
        WorkflowInstanceId instanceId,
        long revision,
        string stateJson,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The record is nullable inside the Result, so a successful load may carry no snapshot.
    /// </summary>
    Task<Result<WorkflowSnapshotRecord?>> TryLoadLatestAsync(
        TenantId tenantId,
        WorkflowInstanceId instanceId,
        CancellationToken cancellationToken = default);
}
