using System.Runtime.CompilerServices;
using BriveRel.Persistence;
using Robotico.Result;
using Robotico.Result.Errors;

namespace BriveRel.Runtime;

/// <summary>
/// Moves an instance on after a command: evaluates the next commands, appends their events as
/// kind "Tick", dispatches their side effects, and repeats until the interpreter has nothing
/// more to record.
/// </summary>
internal sealed class WorkflowTickRunner
{
    private readonly WorkflowEngineContext _context;
    private readonly WorkflowSideEffectDispatcher _dispatcher;
    /// <summary>
    /// One node index per definition object, shared by command loading, appends and ticks.
    /// </summary>
    private readonly ConditionalWeakTable<WorkflowDefinition, IReadOnlyDictionary<string, ControlFlowNode>> _nodeIndexes = new();

    /// <summary>
    /// The snapshot store is not needed here: the tick continues from the cursor it is given
    /// and never reloads the instance.
    /// </summary>
    internal WorkflowTickRunner(
        WorkflowEngineContext context,
        WorkflowSideEffectDispatcher dispatcher,
        IWorkflowSnapshotStore? snapshotStore)
    {
        _context = context;
        _dispatcher = dispatcher;
    }

    internal IReadOnlyDictionary<string, ControlFlowNode> GetNodeIndex(WorkflowDefinition definition) =>
        _nodeIndexes.GetValue(definition, static d => WorkflowInterpreter.BuildNodeIndex(d.Root));

    /// <summary>
    /// Returns the first error met; events appended before it stay in history. An instance that
    /// a tick moves into a terminal status leaves the active-instance count.
    /// </summary>
    internal async Task<Result> TickUntilIdleAsync(
        TenantId tenantId,
        WorkflowInstanceId instanceId,
        WorkflowDefinition definition,
        AppliedInstanceCursor cursor,
        CancellationToken cancellationToken)
    {
        IReadOnlyDictionary<string, ControlFlowNode> nodeIndex = GetNodeIndex(definition);
        while (true)
        {
            IReadOnlyList<WorkflowCommand> commands = WorkflowInterpreter.EvaluateNextCommands(definition, cursor.State, nodeIndex);
            Result<IReadOnlyList<HistoryEvent>> mapped = WorkflowHistoryMapper.CommandsToEvents(commands, _context.Clock.UtcNow);
            if (mapped.IsError(out IError mapError))
            {
                return Result.Error(mapError);
            }

            // NoOp commands map to no events: the instance waits, is terminal, or has not started.
            IReadOnlyList<HistoryEvent> events = mapped.GetValue();
            if (events.Count == 0)
            {
                return Result.Success();
            }

            Result<AppliedInstanceCursor> appended = await _context.AppendAppliedAsync(
                tenantId,
                instanceId,
                cursor.StreamRevision,
                events,
                "Tick",
                definition,
                cursor.State,
                nodeIndex,
                cancellationToken).ConfigureAwait(false);
            if (appended.IsError(out IError appendError))
            {
                return Result.Error(appendError);
            }

            cursor = appended.GetValue();
            foreach (HistoryEvent historyEvent in events)
            {
                Result dispatched = await _dispatcher.DispatchAsync(tenantId, instanceId, historyEvent, cancellationToken).ConfigureAwait(false);
                if (dispatched.IsError(out _))
                {
                    return dispatched;
                }
            }

            if (WorkflowInterpreter.IsTerminal(cursor.State.Status))
            {
                Interlocked.Decrement(ref _context.ActiveInstances);
            }
        }
    }
}
