/*
 * Replays one history event onto an interpreter state by choosing the handler from the event's
 * runtime type. Apply first stamps the event's revision onto the state, then looks up the exact
 * runtime type in a fixed table and passes the stamped state, the definition, the node index and
 * the event to the handler. A type with no entry yields a Critical error instead of an exception,
 * so an unrecognised event stops the replay through the Result path.
 */
using Robotico.Result;
using Robotico.Result.Errors;

namespace BriveRel.Interpretation;

/// <summary>Maps each <see cref="HistoryEvent"/> type to its <see cref="EventAppliers"/> handler via a typed table (dispatch is static, not <c>is</c>-chains).</summary>
internal static class EventApplierRegistry
{
    /// <summary>
    /// Keys are concrete event types and values are EventAppliers methods with one shared
    /// signature, so each handler can cast the event to the type it was registered under.
    /// </summary>
    private static readonly Dictionary<Type, Func<InterpreterState, WorkflowDefinition, IReadOnlyDictionary<string, ControlFlowNode>, HistoryEvent, Result<InterpreterState>>> Appliers = new()
    {
        [typeof(WorkflowStartedEvent)] = EventAppliers.Started,
        [typeof(ActivityScheduledEvent)] = EventAppliers.ActivityScheduled,
        [typeof(ActivityCompletedEvent)] = EventAppliers.ActivityCompleted,
        [typeof(ActivityFailedEvent)] = EventAppliers.ActivityFailed,
        [typeof(TimerStartedEvent)] = EventAppliers.TimerStarted,
        [typeof(TimerFiredEvent)] = EventAppliers.TimerFired,
        [typeof(TimerCanceledEvent)] = EventAppliers.TimerCanceled,
        [typeof(SignalWaitStartedEvent)] = EventAppliers.SignalWaitStarted,
        [typeof(SignalReceivedEvent)] = EventAppliers.SignalReceived,
        [typeof(HumanTaskCreatedEvent)] = EventAppliers.HumanTaskCreated,
        [typeof(HumanTaskClaimedEvent)] = EventAppliers.HumanTaskClaimed,
        [typeof(HumanTaskEscalatedEvent)] = EventAppliers.HumanTaskEscalated,
        [typeof(WorkflowVersionMigratedEvent)] = EventAppliers.VersionMigrated,
        [typeof(HumanTaskCompletedEvent)] = EventAppliers.HumanTaskCompleted,
        [typeof(ChoiceSelectedEvent)] = EventAppliers.ChoiceSelected,
        [typeof(LoopIterationEvent)] = EventAppliers.LoopIteration,
        [typeof(ParallelForkEvent)] = EventAppliers.ParallelFork,
        [typeof(ParallelJoinEvent)] = EventAppliers.ParallelJoin,
        [typeof(CompensationStartedEvent)] = EventAppliers.CompensationStarted,
        [typeof(WorkflowCompletedEvent)] = EventAppliers.WorkflowCompleted,
        [typeof(WorkflowFailedEvent)] = EventAppliers.WorkflowFailed,
        [typeof(WorkflowCanceledEvent)] = EventAppliers.WorkflowCanceled,
        [typeof(WorkflowSnapshotEvent)] = EventAppliers.Snapshot
    };

    internal static Result<InterpreterState> Apply(
        InterpreterState state,
        WorkflowDefinition definition,
        IReadOnlyDictionary<string, ControlFlowNode> nodeIndex,
        HistoryEvent historyEvent)
    {
        // The revision is applied before dispatch, so every handler, including Snapshot, which
        // copies state.Revision, works on the state already carrying this event's revision.
        InterpreterState advanced = state with { Revision = historyEvent.Revision };

        // Lookup uses the exact runtime type, so a subclass of a registered event type finds no
        // entry and falls into the unknown-event error.
        if (!Appliers.TryGetValue(historyEvent.GetType(), out Func<InterpreterState, WorkflowDefinition, IReadOnlyDictionary<string, ControlFlowNode>, HistoryEvent, Result<InterpreterState>>? apply))
        {
            // The error is returned with the pre-event state discarded; nothing in the table is
            // consulted for a fallback.
            return Result.Error<InterpreterState>(new SimpleError(
                message: $"Unknown history event kind '{historyEvent.GetType().Name}'.",
                code: "MWF_UNKNOWN_EVENT",
                severity: ErrorSeverity.Critical));
        }

        return apply(advanced, definition, nodeIndex, historyEvent);
    }
}
