/*
 * Contract for storing workflow instance headers and reading them back by id, for a whole tenant,
 * by status, or by a due-before time. Every read except TryResolveTenantAsync needs a TenantId.
 * That method takes only the instance id and returns its TenantId, which a caller can then pass to
 * the tenant-scoped methods.
 */
using BriveRel;
using Robotico.Result;

namespace BriveRel.Persistence;

public interface IInstanceStore
{
    Task<Result> UpsertAsync(
        WorkflowInstanceHeader header,
        CancellationToken cancellationToken = default);

    Task<Result<WorkflowInstanceHeader>> GetAsync(
        TenantId tenantId,
        WorkflowInstanceId instanceId,
        CancellationToken cancellationToken = default);

    Task<Result<TenantId>> TryResolveTenantAsync(
        WorkflowInstanceId instanceId,
        CancellationToken cancellationToken = default);

    Task<Result<IReadOnlyList<WorkflowInstanceHeader>>> ListAsync(
        TenantId tenantId,
        CancellationToken cancellationToken = default);

    Task<Result<IReadOnlyList<WorkflowInstanceHeader>>> QueryByStatusAsync(
        TenantId tenantId,
        WorkflowInstanceStatus status,
        CancellationToken cancellationToken = default);

    Task<Result<IReadOnlyList<WorkflowInstanceHeader>>> PollDueInstancesAsync(
        TenantId tenantId,
        DateTimeOffset dueBefore,
        CancellationToken cancellationToken = default);
}
