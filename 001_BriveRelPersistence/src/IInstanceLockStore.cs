/*
 * Contract for leasing a workflow instance to one owner until an expiry time, and for releasing
 * that lease.
 */
using Robotico.Result;

namespace BriveRel.Persistence;

public interface IInstanceLockStore
{
    Task<Result<long>> TryAcquireLeaseAsync(
        TenantId tenantId,
        WorkflowInstanceId instanceId,
        string ownerId,
        DateTimeOffset expiresAtUtc,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Release takes the owner id together with the long token that TryAcquireLeaseAsync returned.
    /// </summary>
    Task<Result> ReleaseLeaseAsync(
        TenantId tenantId,
        WorkflowInstanceId instanceId,
        string ownerId,
        long leaseToken,
        CancellationToken cancellationToken = default);
}
