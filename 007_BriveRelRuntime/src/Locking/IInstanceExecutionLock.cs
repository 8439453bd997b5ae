using Robotico.Result;

namespace BriveRel.Runtime.Locking;

/// <summary>Single-writer lock scoped by tenant and instance. Throwing is reserved for internal invariants.</summary>
public interface IInstanceExecutionLock
{
    /// <summary>
    /// A failed acquire returns a Result error rather than throwing.
    /// </summary>
    Task<Result<IAsyncDisposable>> TryAcquireAsync(TenantId tenantId,WorkflowInstanceId instanceId,string ownerId,TimeSpan ttl,CancellationToken cancellationToken=default);
}
