/*
 * Holds the per-event state transitions that EventApplierRegistry dispatches to, each taking the
 * current state and returning a new one through `with` copies or a Critical SimpleError. Most
 * appliers cast the event and delegate to an index helper (VersionIndex, InvocationIndex,
 * WaitIndex, TaskIndex, ControlFlowIndex). Activity outcomes, terminal transitions and snapshots
 * are handled here. An activity failure outside a try leaves status Failed. A later schedule of a
 * different activity inside a saga scope moves the instance to Compensating, and that activity's
 * completion ends it as Compensated. Invariant breaches such as completing a non-pending
 * invocation or a second terminal event come back as errors rather than exceptions.
 */
using System.Text.Json;
using Robotico.Result;
using Robotico.Result.Errors;

namespace BriveRel.Interpretation;

/// <summary>One applier per event kind; each returns <c>Result&lt;InterpreterState&gt;</c> and owns its pending-list, status, frame and outcome mutations.</summary>
internal static class EventAppliers
{
    internal static Result<InterpreterState> Started(InterpreterState state, WorkflowDefinition definition, IReadOnlyDictionary<string, ControlFlowNode> nodeIndex, HistoryEvent historyEvent)
        => VersionIndex.RecordStarted(state, definition, (WorkflowStartedEvent)historyEvent);

    /// <summary>
    /// The schedule is recorded first; if InvocationIndex rejects it, that error is returned
    /// unchanged and the compensation check is skipped.
    /// </summary>
    internal static Result<InterpreterState> ActivityScheduled(InterpreterState state, WorkflowDefinition definition, IReadOnlyDictionary<string, ControlFlowNode> nodeIndex, HistoryEvent historyEvent)
    {
        ActivityScheduledEvent typed = (ActivityScheduledEvent)historyEvent;
        Result<InterpreterState> scheduled = InvocationIndex.RecordScheduled(state, typed.InvocationId, typed.ActivityName, typed.InputJson);
        // Scheduled on a step that failed inside a compensation scope, an activity other than that
        // step (whose own schedule is a retry) is its undo: the instance compensates and leaves the
        // forward path.
        if (scheduled.IsSuccess(out InterpreterState next) && state is { Status: WorkflowInstanceStatus.Failed, ActiveSagaScopeId: not null }
            && GraphNavigator.ResolveCurrentNode(definition.Root, nodeIndex, state) is ActivityNode step && step.ActivityName != typed.ActivityName)
        {
            // Status and the current node come from the pre-schedule state, while the returned
            // state keeps the recorded schedule. For example, with a failed ChargeCard step,
            // scheduling RefundCard yields Compensating; scheduling ChargeCard again leaves status
            // Failed.
            return Result.Success(next with { Status = WorkflowInstanceStatus.Compensating });
        }

        return scheduled;
    }

    internal static Result<InterpreterState> ActivityCompleted(InterpreterState state, WorkflowDefinition definition, IReadOnlyDictionary<string, ControlFlowNode> nodeIndex, HistoryEvent historyEvent)
    {
        ActivityCompletedEvent typed = (ActivityCompletedEvent)historyEvent;
        // A completion for an id that is not pending, such as a duplicate or one never scheduled,
        // is a Critical invariant error and leaves state untouched.
        if (!state.IsPendingInvocation(typed.InvocationId))
        {
            return Result.Error<InterpreterState>(new SimpleError($"Invocation '{typed.InvocationId}' is not pending.", "MWF_INTERPRETER_INVARIANT", ErrorSeverity.Critical));
        }

        // The id is removed from the pending set before its outcome is stored, so every branch
        // below starts from a state without this invocation pending.
        InterpreterState next = InvocationIndex.RecordOutcome(ClearInvocation(state, typed.InvocationId), typed.InvocationId, InvocationOutcome.Completed);
        // The undo's completion ends a compensating instance; no later step runs.
        if (state.Status == WorkflowInstanceStatus.Compensating)
        {
            return Result.Success(next with { Status = WorkflowInstanceStatus.Compensated, OutputJson = typed.OutputJson });
        }

        // Inside an open fork, completions are only collected with the latest output; the cursor
        // is not advanced here.
        if (state.ActiveForkId is not null)
        {
            List<string> forkDone = state.CompletedForkInvocationIds.ToList();
            // An id already in the collected list is not added again, so the list holds each
            // completed fork invocation once.
            if (!forkDone.Contains(typed.InvocationId, StringComparer.Ordinal))
            {
                forkDone.Add(typed.InvocationId);
            }

            return Result.Success(next with { CompletedForkInvocationIds = forkDone, OutputJson = typed.OutputJson });
        }

        // Outside a fork, the output is stored and also handed to GraphNavigator to move past the
        // finished step.
        return Result.Success(GraphNavigator.AdvanceAfterChildStep(next with { OutputJson = typed.OutputJson }, nodeIndex, typed.OutputJson));
    }

    internal static Result<InterpreterState> ActivityFailed(InterpreterState state, WorkflowDefinition definition, IReadOnlyDictionary<string, ControlFlowNode> nodeIndex, HistoryEvent historyEvent)
    {
        ActivityFailedEvent typed = (ActivityFailedEvent)historyEvent;
        if (!state.IsPendingInvocation(typed.InvocationId))
        {
            return Result.Error<InterpreterState>(new SimpleError($"Invocation '{typed.InvocationId}' is not pending.", "MWF_INTERPRETER_INVARIANT", ErrorSeverity.Critical));
        }

        InterpreterState next = InvocationIndex.RecordOutcome(ClearInvocation(state, typed.InvocationId), typed.InvocationId, InvocationOutcome.Failed);
        // A failure inside a try scope is routed to its catch branch and the status is not set to
        // Failed.
        if (GraphNavigator.IsInsideTry(next, nodeIndex))
        {
            return Result.Success(GraphNavigator.EnterCatch(next, nodeIndex));
        }

        // Failed here is the status that a following ActivityScheduled checks to begin
        // compensation.
        return Result.Success(next with { Status = WorkflowInstanceStatus.Failed });
    }

    internal static Result<InterpreterState> TimerStarted(InterpreterState state, WorkflowDefinition definition, IReadOnlyDictionary<string, ControlFlowNode> nodeIndex, HistoryEvent historyEvent)
        => WaitIndex.RecordTimerStarted(state, (TimerStartedEvent)historyEvent);

    internal static Result<InterpreterState> TimerFired(InterpreterState state, WorkflowDefinition definition, IReadOnlyDictionary<string, ControlFlowNode> nodeIndex, HistoryEvent historyEvent)
        => WaitIndex.RecordTimerFired(state, (TimerFiredEvent)historyEvent, nodeIndex);

    internal static Result<InterpreterState> TimerCanceled(InterpreterState state, WorkflowDefinition definition, IReadOnlyDictionary<string, ControlFlowNode> nodeIndex, HistoryEvent historyEvent)
        => WaitIndex.RecordTimerCanceled(state, (TimerCanceledEvent)historyEvent, nodeIndex);

    internal static Result<InterpreterState> SignalWaitStarted(InterpreterState state, WorkflowDefinition definition, IReadOnlyDictionary<string, ControlFlowNode> nodeIndex, HistoryEvent historyEvent)
        => WaitIndex.RecordSignalWaitStarted(state, (SignalWaitStartedEvent)historyEvent);

    internal static Result<InterpreterState> SignalReceived(InterpreterState state, WorkflowDefinition definition, IReadOnlyDictionary<string, ControlFlowNode> nodeIndex, HistoryEvent historyEvent)
        => WaitIndex.RecordSignalReceived(state, (SignalReceivedEvent)historyEvent, nodeIndex);

    internal static Result<InterpreterState> HumanTaskCreated(InterpreterState state, WorkflowDefinition definition, IReadOnlyDictionary<string, ControlFlowNode> nodeIndex, HistoryEvent historyEvent)
        => TaskIndex.RecordCreated(state, ((HumanTaskCreatedEvent)historyEvent).TaskId);

    internal static Result<InterpreterState> VersionMigrated(InterpreterState state, WorkflowDefinition definition, IReadOnlyDictionary<string, ControlFlowNode> nodeIndex, HistoryEvent historyEvent)
        => VersionIndex.RecordMigrated(state, definition, (WorkflowVersionMigratedEvent)historyEvent);

    /// <summary>
    /// Claiming and escalation both go through TaskIndex.RequirePending, whose result is returned
    /// as the new state.
    /// </summary>
    internal static Result<InterpreterState> HumanTaskClaimed(InterpreterState state, WorkflowDefinition definition, IReadOnlyDictionary<string, ControlFlowNode> nodeIndex, HistoryEvent historyEvent)
        => TaskIndex.RequirePending(state, ((HumanTaskClaimedEvent)historyEvent).TaskId);

    internal static Result<InterpreterState> HumanTaskEscalated(InterpreterState state, WorkflowDefinition definition, IReadOnlyDictionary<string, ControlFlowNode> nodeIndex, HistoryEvent historyEvent)
        => TaskIndex.RequirePending(state, ((HumanTaskEscalatedEvent)historyEvent).TaskId);

    internal static Result<InterpreterState> HumanTaskCompleted(InterpreterState state, WorkflowDefinition definition, IReadOnlyDictionary<string, ControlFlowNode> nodeIndex, HistoryEvent historyEvent)
        => TaskIndex.RecordCompleted(state, (HumanTaskCompletedEvent)historyEvent, nodeIndex);

    internal static Result<InterpreterState> ChoiceSelected(InterpreterState state, WorkflowDefinition definition, IReadOnlyDictionary<string, ControlFlowNode> nodeIndex, HistoryEvent historyEvent)
        => ControlFlowIndex.RecordChoiceSelected(state, definition, nodeIndex, (ChoiceSelectedEvent)historyEvent);

    internal static Result<InterpreterState> LoopIteration(InterpreterState state, WorkflowDefinition definition, IReadOnlyDictionary<string, ControlFlowNode> nodeIndex, HistoryEvent historyEvent)
        => ControlFlowIndex.RecordLoopIteration(state, nodeIndex, (LoopIterationEvent)historyEvent);

    internal static Result<InterpreterState> ParallelFork(InterpreterState state, WorkflowDefinition definition, IReadOnlyDictionary<string, ControlFlowNode> nodeIndex, HistoryEvent historyEvent)
        => ControlFlowIndex.RecordParallelFork(state, definition, nodeIndex, (ParallelForkEvent)historyEvent);

    internal static Result<InterpreterState> ParallelJoin(InterpreterState state, WorkflowDefinition definition, IReadOnlyDictionary<string, ControlFlowNode> nodeIndex, HistoryEvent historyEvent)
        => ControlFlowIndex.RecordParallelJoin(state, nodeIndex, (ParallelJoinEvent)historyEvent);

    internal static Result<InterpreterState> CompensationStarted(InterpreterState state, WorkflowDefinition definition, IReadOnlyDictionary<string, ControlFlowNode> nodeIndex, HistoryEvent historyEvent)
        => ControlFlowIndex.RecordCompensationStarted(state, definition, nodeIndex, (CompensationStartedEvent)historyEvent);

    internal static Result<InterpreterState> WorkflowCompleted(InterpreterState state, WorkflowDefinition definition, IReadOnlyDictionary<string, ControlFlowNode> nodeIndex, HistoryEvent historyEvent)
    {
        // A completed, failed or canceled event arriving after the instance is already terminal is
        // rejected instead of overwriting the final status.
        Result guard = RejectIfTerminal(state);
        if (guard.IsError(out IError? error))
        {
            return Result.Error<InterpreterState>(error);
        }

        WorkflowCompletedEvent typed = (WorkflowCompletedEvent)historyEvent;
        return Result.Success(state with
        {
            Status = WorkflowInstanceStatus.Completed,
            OutputJson = typed.OutputJson,
            Frames = [] // unwind residue cleared at the terminal transition
        });
    }

    internal static Result<InterpreterState> WorkflowFailed(InterpreterState state, WorkflowDefinition definition, IReadOnlyDictionary<string, ControlFlowNode> nodeIndex, HistoryEvent historyEvent)
    {
        Result guard = RejectIfTerminal(state);
        if (guard.IsError(out IError? error))
        {
            return Result.Error<InterpreterState>(error);
        }

        // Unlike completion and cancellation, this transition keeps the existing Frames.
        return Result.Success(state with { Status = WorkflowInstanceStatus.Failed });
    }

    internal static Result<InterpreterState> WorkflowCanceled(InterpreterState state, WorkflowDefinition definition, IReadOnlyDictionary<string, ControlFlowNode> nodeIndex, HistoryEvent historyEvent)
    {
        Result guard = RejectIfTerminal(state);
        if (guard.IsError(out IError? error))
        {
            return Result.Error<InterpreterState>(error);
        }

        return Result.Success(state with
        {
            Status = WorkflowInstanceStatus.Canceled,
            Frames = [] // unwind residue cleared at the terminal transition
        });
    }

    /// <summary>
    /// Replaces the whole state with a serialized copy carried in the event, keeping only the
    /// revision the registry already stamped.
    /// </summary>
    internal static Result<InterpreterState> Snapshot(InterpreterState state, WorkflowDefinition definition, IReadOnlyDictionary<string, ControlFlowNode> nodeIndex, HistoryEvent historyEvent)
    {
        WorkflowSnapshotEvent typed = (WorkflowSnapshotEvent)historyEvent;
        try
        {
            // A JSON literal null deserializes to null rather than throwing, hence the separate
            // check below.
            InterpreterState? snapshot = JsonSerializer.Deserialize<InterpreterState>(typed.StateJson);
            if (snapshot is null)
            {
                return Result.Error<InterpreterState>(new SimpleError("Snapshot JSON deserialized to null.", "MWF_UNKNOWN_EVENT", ErrorSeverity.Critical));
            }

            // The revision inside the snapshot JSON is overwritten with the current one, so the
            // replay revision stays that of this event.
            return Result.Success(snapshot with { Revision = state.Revision });
        }
        catch (JsonException ex)
        {
            return Result.Error<InterpreterState>(new SimpleError($"Snapshot JSON is corrupt: {ex.Message}", "MWF_UNKNOWN_EVENT", ErrorSeverity.Critical));
        }
    }

    /// <summary>
    /// Removes one invocation id from both the pending list and the single PendingInvocationId
    /// field, keeping the two consistent.
    /// </summary>
    private static InterpreterState ClearInvocation(InterpreterState state, string invocationId)
    {
        // Rebuilt by filtering with ordinal comparison, so every copy of the id is dropped and the
        // order of the rest is kept.
        List<string> pending = [];
        foreach (string id in state.PendingInvocationIds)
        {
            if (!string.Equals(id, invocationId, StringComparison.Ordinal))
            {
                pending.Add(id);
            }
        }

        // With ids left, the primary becomes the last one; for example, clearing b from [a, b, c]
        // leaves [a, c] with primary c. With none left, an existing primary survives only if it is
        // not the cleared id: primary x with an empty list stays x when y is cleared and becomes
        // null when x is cleared.
        string? primary = pending.Count > 0 ? pending[^1] : string.Equals(state.PendingInvocationId, invocationId, StringComparison.Ordinal) ? null : state.PendingInvocationId;
        if (pending.Count == 0 && primary is not null && string.Equals(primary, invocationId, StringComparison.Ordinal))
        {
            primary = null;
        }

        if (state.PendingInvocationIds.Count == 0 && string.Equals(state.PendingInvocationId, invocationId, StringComparison.Ordinal))
        {
            primary = null;
        }

        return state with { PendingInvocationId = primary, PendingInvocationIds = pending };
    }

    /// <summary>
    /// Terminal status is decided by WorkflowInterpreter.IsTerminal, and the three workflow-ending
    /// appliers share this guard.
    /// </summary>
    private static Result RejectIfTerminal(InterpreterState state)
    {
        if (WorkflowInterpreter.IsTerminal(state.Status))
        {
            return Result.Error(new SimpleError("Instance is already terminal.", "MWF_INTERPRETER_INVARIANT", ErrorSeverity.Critical));
        }

        return Result.Success();
    }
}
