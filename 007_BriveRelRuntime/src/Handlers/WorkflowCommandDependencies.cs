/*
 * Bundles the services a workflow command handler needs and wraps them in short calls. Loading and
 * appending both go through the engine context, each supplied with the tick runner's node-index
 * lookup. Ticking is handed to the tick runner, and side effects are dispatched one event at a
 * time. Task projections buffered in an optional owned channel are copied into the task store on
 * request. All properties are fixed at construction.
 */
using System.Threading.Channels;
using BriveRel.Persistence;
using Robotico.Result;

namespace BriveRel.Runtime.Handlers;

internal sealed class WorkflowCommandDependencies
{
    internal WorkflowCommandDependencies(
        WorkflowEngineContext context,
        IWorkflowSnapshotStore snapshotStore,
        ITaskStore? taskStore,
        WorkflowTickRunner tickRunner,
        WorkflowSideEffectDispatcher sideEffects,
        CompensationScopeRunner compensationRunner,
        Channel<ProjectionWrite>? ownedProjectionChannel)
    {
        Context = context;
        SnapshotStore = snapshotStore;
        TaskStore = taskStore;
        TickRunner = tickRunner;
        SideEffects = sideEffects;
        CompensationRunner = compensationRunner;
        OwnedProjectionChannel = ownedProjectionChannel;
    }

    internal WorkflowEngineContext Context { get; }
    internal IWorkflowSnapshotStore SnapshotStore { get; }
    internal ITaskStore? TaskStore { get; }
    internal WorkflowTickRunner TickRunner { get; }
    internal WorkflowSideEffectDispatcher SideEffects { get; }
    internal CompensationScopeRunner CompensationRunner { get; }
    internal Channel<ProjectionWrite>? OwnedProjectionChannel { get; }
    internal ChannelReader<ProjectionWrite>? ProjectionReader => OwnedProjectionChannel?.Reader;

    /// <summary>
    /// Passes GetNodeIndex as a delegate, so the context can build the node index for whichever
    /// definition it loads.
    /// </summary>
    internal Task<Result<LoadedInstanceContext>> LoadCommandContextAsync(
        TenantId tenantId,
        WorkflowInstanceId instanceId,
        CancellationToken cancellationToken) =>
        Context.LoadContextAsync(
            tenantId,
            instanceId,
            SnapshotStore,
            TickRunner.GetNodeIndex,
            cancellationToken);

    /// <summary>
    /// Unlike loading, the definition is already known here, so the node index is computed up front
    /// and handed to the context.
    /// </summary>
    internal Task<Result<AppliedInstanceCursor>> AppendAppliedAsync(
        TenantId tenantId,
        WorkflowInstanceId instanceId,
        long expectedRevision,
        IReadOnlyList<HistoryEvent> events,
        string commandKind,
        WorkflowDefinition definition,
        InterpreterState prior,
        CancellationToken cancellationToken) =>
        Context.AppendAppliedAsync(
            tenantId,
            instanceId,
            expectedRevision,
            events,
            commandKind,
            definition,
            prior,
            TickRunner.GetNodeIndex(definition),
            cancellationToken);

    internal Task<Result> TickFromAsync(
        TenantId tenantId,
        WorkflowInstanceId instanceId,
        WorkflowDefinition definition,
        AppliedInstanceCursor cursor,
        CancellationToken cancellationToken) =>
        TickRunner.TickUntilIdleAsync(tenantId, instanceId, definition, cursor, cancellationToken);

    /// <summary>
    /// Dispatches events in list order and returns the first error unchanged; events dispatched
    /// before it are not undone. An empty list yields Success.
    /// </summary>
    internal async Task<Result> DispatchAllAsync(
        TenantId tenantId,
        WorkflowInstanceId instanceId,
        IReadOnlyList<HistoryEvent> events,
        CancellationToken cancellationToken)
    {
        foreach (var e in events)
        {
            var result = await SideEffects.DispatchAsync(tenantId, instanceId, e, cancellationToken).ConfigureAwait(false);
            if (result.IsError(out _))
                return result;
        }

        return Result.Success();
    }

    internal async Task DrainOwnedProjectionsAsync(CancellationToken cancellationToken)
    {
        // Without an owned channel or a task store there is nothing to drain, so the call silently
        // does nothing.
        if (OwnedProjectionChannel is null || TaskStore is null || ProjectionReader is null)
            return;

        // TryRead only takes items already buffered and never waits for more, so the loop ends
        // once the channel is momentarily empty. Each record is upserted in turn.
        while (ProjectionReader.TryRead(out var pw))
            await TaskStore.UpsertAsync(pw.TaskRecord, cancellationToken).ConfigureAwait(false);
    }
}
