/*
 * Contract for appending and loading a workflow instance's history events, scoped by tenant and
 * instance id.
 */
using BriveRel;
using Robotico.Result;

namespace BriveRel.Persistence;

public interface IEventStore
{
    /// <summary>
    /// Callers pass the revision they expect the stream to be at, together with the whole batch of
    /// events to append.
    /// </summary>
    Task<Result> AppendAsync(
        TenantId tenantId,
        WorkflowInstanceId instanceId,
        long expectedRevision,
        IReadOnlyList<HistoryEvent> events,
        CancellationToken cancellationToken = default);

    Task<Result<IReadOnlyList<HistoryEvent>>> LoadHistoryAsync(
        TenantId tenantId,
        WorkflowInstanceId instanceId,
        long fromRevision = 0,
        CancellationToken cancellationToken = default);
}
