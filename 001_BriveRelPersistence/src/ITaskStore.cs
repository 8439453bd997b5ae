/*
 * Contract for saving, reading and claiming workflow tasks, each found by tenant, instance and
 * string task id.
 */
using Robotico.Result;

namespace BriveRel.Persistence;

public interface ITaskStore
{
    Task<Result> UpsertAsync(
        WorkflowTaskRecord task,
        CancellationToken cancellationToken = default);

    Task<Result<WorkflowTaskRecord>> GetAsync(
        TenantId tenantId,
        WorkflowInstanceId instanceId,
        string taskId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Claim names the assignee and passes the version the caller expects the task record to have.
    /// </summary>
    Task<Result> ClaimAsync(
        TenantId tenantId,
        WorkflowInstanceId instanceId,
        string taskId,
        string assignee,
        long expectedVersion,
        CancellationToken cancellationToken = default);
}
