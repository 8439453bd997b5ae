/*
 * Applies outside reports about activity invocations to a workflow instance: an activity
 * completed, an activity failed, or a failed activity should be retried. Each entry point loads
 * the instance's command context and checks the invocation before it writes anything. The check
 * uses per-invocation records in the interpreter state when the state tracks invocations, and
 * otherwise reads the full event history. It then appends the new events against the loaded stream
 * revision, definition and state, and hands the appended cursor to the tick. A failure can add
 * compensation events from the compensation runner to the same append, and the shared
 * active-instance counter is decremented when an append leaves the instance terminal.
 */
using Robotico.Result.Errors;

namespace BriveRel.Runtime.Handlers;

/// <summary>
/// Every public method returns a Result rather than throwing, and stops at the first error from
/// load, validation, append, dispatch or tick.
/// </summary>
internal sealed class WorkflowActivityCommands
{
    public WorkflowActivityCommands(WorkflowCommandDependencies deps)
    {
        _deps = deps;
    }
    /// <summary>
    /// Supplies the loader, the appender, the dispatcher, the tick, the compensation runner and the
    /// shared context (clock, observables, active-instance counter) used by every path below.
    /// </summary>
    private WorkflowCommandDependencies _deps;
    /// <summary>
    /// Records an ActivityCompletedEvent for an invocation that is still pending, raises a
    /// "Completed" lifecycle notice, and then ticks from the appended cursor so the interpreter can
    /// schedule what follows.
    /// </summary>
    internal async Task<Robotico.Result.Result> CompleteAsync(TenantId tenantId, WorkflowInstanceId instanceId, string invocationId, string outputJson, CancellationToken cancellationToken)
    {
        var loadResult = await _deps.LoadCommandContextAsync(tenantId, instanceId, cancellationToken).ConfigureAwait(false);
        Robotico.Result.Errors.IError loadError;
        if (loadResult.IsError(out loadError))
        {
            return Robotico.Result.Result.Error(loadError);
        }
        var loaded = loadResult.GetValue();
        // Validation runs before the event is built, so a repeated or unknown invocation id ends
        // with an error and nothing is appended.
        var acceptResult = await AcceptPendingInvocationAsync(tenantId, instanceId, invocationId, loaded, InvocationOutcome.Completed, cancellationToken).ConfigureAwait(false);
        if (acceptResult.IsError(out _))
        {
            return acceptResult;
        }
        // Revision is set to 0 here, and the append is given loaded.StreamRevision, so the write
        // is tied to the snapshot that was just validated.
        var activityCompleted = new ActivityCompletedEvent
        {
            Revision = 0L,
            RecordedAt = _deps.Context.Clock.UtcNow,
            InvocationId = invocationId,
            OutputJson = outputJson,
        };
        // Unlike FailAsync, this path appends a single event and does not call DispatchAllAsync.
        var appendResult = await _deps.AppendAppliedAsync(tenantId, instanceId, loaded.StreamRevision, [activityCompleted], "CompleteActivity", loaded.Definition, loaded.State, cancellationToken).ConfigureAwait(false);
        Robotico.Result.Errors.IError appendError;
        if (appendResult.IsError(out appendError))
        {
            return Robotico.Result.Result.Error(appendError);
        }
        // The notice is raised only after a successful append, and its second argument is left
        // empty for completions.
        _deps.Context.Observables.RaiseActivityLifecycle(new ActivityLifecycle(instanceId, "Completed", string.Empty, invocationId));
        // An undo's completion leaves the instance Compensated without a tick event, so the
        // active-instance count drops here.
        if (WorkflowInterpreter.IsTerminal(appendResult.GetValue().State.Status))
        {
            // Interlocked keeps the decrement atomic, because the counter lives on the shared
            // context rather than on this instance.
            Interlocked.Decrement(ref _deps.Context.ActiveInstances);
        }
        // The tick still runs after the terminal decrement here, whereas FailAsync returns as soon
        // as the instance is terminal.
        return await _deps.TickFromAsync(tenantId, instanceId, loaded.Definition, appendResult.GetValue(), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Records the failure and any compensation schedule as one batch, appends it, dispatches that
    /// same batch, and then either stops on a terminal status or ticks.
    /// </summary>
    internal async Task<Robotico.Result.Result> FailAsync(TenantId tenantId, WorkflowInstanceId instanceId, string invocationId, string errorCode, string errorMessage, CancellationToken cancellationToken)
    {
        var loadResult = await _deps.LoadCommandContextAsync(tenantId, instanceId, cancellationToken).ConfigureAwait(false);
        Robotico.Result.Errors.IError loadError;
        if (loadResult.IsError(out loadError))
        {
            return Robotico.Result.Result.Error(loadError);
        }
        var loaded = loadResult.GetValue();
        var acceptResult = await AcceptPendingInvocationAsync(tenantId, instanceId, invocationId, loaded, InvocationOutcome.Failed, cancellationToken).ConfigureAwait(false);
        if (acceptResult.IsError(out _))
        {
            return acceptResult;
        }
        var activityFailed = new ActivityFailedEvent
        {
            Revision = 0L,
            RecordedAt = _deps.Context.Clock.UtcNow,
            InvocationId = invocationId,
            ErrorCode = errorCode,
            ErrorMessage = errorMessage,
        };
        // The batch always begins with the failure event, and compensation events, if any, follow
        // it, so one append covers both.
        var batchResult = await BuildFailBatchAsync(tenantId, instanceId, loaded, activityFailed, cancellationToken).ConfigureAwait(false);
        Robotico.Result.Errors.IError batchError;
        if (batchResult.IsError(out batchError))
        {
            return Robotico.Result.Result.Error(batchError);
        }
        var eventsToAppend = batchResult.GetValue();
        var appendResult = await _deps.AppendAppliedAsync(tenantId, instanceId, loaded.StreamRevision, eventsToAppend, "FailActivity", loaded.Definition, loaded.State, cancellationToken).ConfigureAwait(false);
        Robotico.Result.Errors.IError appendError;
        if (appendResult.IsError(out appendError))
        {
            return Robotico.Result.Result.Error(appendError);
        }
        // Dispatch receives the locally built list, not the append result, and it runs only after
        // the append has succeeded.
        var dispatchResult = await _deps.DispatchAllAsync(tenantId, instanceId, eventsToAppend, cancellationToken).ConfigureAwait(false);
        if (dispatchResult.IsError(out _))
        {
            return dispatchResult;
        }
        var cursor = appendResult.GetValue();
        if (WorkflowInterpreter.IsTerminal(cursor.State.Status))
        {
            // This decrement belongs only to the terminal branch; the retry path leaves the counter
            // to the tick.
            Interlocked.Decrement(ref _deps.Context.ActiveInstances);
            return Robotico.Result.Result.Success();
        }
        return await _deps.TickFromAsync(tenantId, instanceId, loaded.Definition, cursor, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns success only when the invocation is pending. A report whose outcome matches one
    /// already recorded for that id yields MWF_REVISION_CONFLICT, and every other case yields
    /// MWF_INTERPRETER_INVARIANT. For example, a second completion for id "a1" is a revision
    /// conflict, while a failure report for an "a1" that already completed is an invariant error,
    /// because only the matching outcome is looked for.
    /// </summary>
    private async Task<Robotico.Result.Result> AcceptPendingInvocationAsync(TenantId tenantId, WorkflowInstanceId instanceId, string invocationId, LoadedInstanceContext loaded, InvocationOutcome settledOutcome, CancellationToken cancellationToken)
    {
        var state = loaded.State;
        if (state.IsPendingInvocation(invocationId))
        {
            return Robotico.Result.Result.Success();
        }
        if (state.TracksInvocations)
        {
            return RejectSettledOrUnknown(state, instanceId, invocationId, settledOutcome);
        }
        // The full history is fetched only in this fallback, when the state cannot answer from its
        // own invocation records.
        var historyResult = await _deps.Context.ResolveFullEventHistoryAsync(tenantId, instanceId, loaded, cancellationToken).ConfigureAwait(false);
        Robotico.Result.Errors.IError historyError;
        if (historyResult.IsError(out historyError))
        {
            return Robotico.Result.Result.Error(historyError);
        }
        foreach (var historyEvent in historyResult.GetValue())
        {
            if (IsSettledEvent(historyEvent, invocationId, settledOutcome))
            {
                return Robotico.Result.Result.Error(new SimpleError(AlreadySettledMessage(invocationId, settledOutcome), "MWF_REVISION_CONFLICT"));
            }
        }
        return Robotico.Result.Result.Error(new SimpleError($"Invocation {invocationId} is not pending on instance {instanceId}.", "MWF_INTERPRETER_INVARIANT"));
    }

    /// <summary>
    /// Checks only the outcome being reported (completed for a completion, failed for a failure),
    /// so a settled invocation with the other outcome falls through to the invariant error.
    /// </summary>
    private static Robotico.Result.Result RejectSettledOrUnknown(InterpreterState state, WorkflowInstanceId instanceId, string invocationId, InvocationOutcome settledOutcome)
    {
        var alreadySettled = settledOutcome == InvocationOutcome.Completed ? state.IsCompletedInvocation(invocationId) : state.IsFailedInvocation(invocationId);
        if (alreadySettled)
        {
            return Robotico.Result.Result.Error(new SimpleError(AlreadySettledMessage(invocationId, settledOutcome), "MWF_REVISION_CONFLICT"));
        }
        return Robotico.Result.Result.Error(new SimpleError($"Invocation {invocationId} is not pending on instance {instanceId}.", "MWF_INTERPRETER_INVARIANT"));
    }

    /// <summary>
    /// Matches ids ordinally and case-sensitively. An event of the other outcome type, or any
    /// unrelated event, never counts as settled.
    /// </summary>
    private static bool IsSettledEvent(HistoryEvent historyEvent, string invocationId, InvocationOutcome settledOutcome)
    {
        if (settledOutcome == InvocationOutcome.Completed && historyEvent is ActivityCompletedEvent completed)
        {
            return string.Equals(completed.InvocationId, invocationId, StringComparison.Ordinal);
        }
        if (settledOutcome == InvocationOutcome.Failed && historyEvent is ActivityFailedEvent failed)
        {
            return string.Equals(failed.InvocationId, invocationId, StringComparison.Ordinal);
        }
        return false;
    }

    /// <summary>
    /// Produces the message shared by the state-based and history-based conflict checks, so both
    /// paths report the same text.
    /// </summary>
    private static string AlreadySettledMessage(string invocationId, InvocationOutcome settledOutcome)
    {
        return settledOutcome == InvocationOutcome.Completed ? $"Activity invocation {invocationId} is already completed." : $"Activity invocation {invocationId} is already failed.";
    }

    /// <summary>
    /// Produces the failure event alone when no compensation applies, or the failure event followed
    /// by the events converted from the compensation command.
    /// </summary>
    private async Task<Robotico.Result.Result<IReadOnlyList<HistoryEvent>>> BuildFailBatchAsync(TenantId tenantId, WorkflowInstanceId instanceId, LoadedInstanceContext loaded, ActivityFailedEvent failed, CancellationToken cancellationToken)
    {
        var batch = new List<HistoryEvent>(1) { failed };
        var cmdResult = await ResolveCompensationAsync(tenantId, instanceId, loaded, failed, cancellationToken).ConfigureAwait(false);
        Robotico.Result.Errors.IError compensationError;
        if (cmdResult.IsError(out compensationError))
        {
            return Robotico.Result.Result.Error<IReadOnlyList<HistoryEvent>>(compensationError);
        }
        var cmd = cmdResult.GetValue();
        // A null command from ResolveCompensationAsync means "no compensation" rather than an
        // error.
        if (cmd == null)
        {
            return Robotico.Result.Result.Success<IReadOnlyList<HistoryEvent>>(batch);
        }
        // The clock is read again here, so compensation events can carry a slightly later
        // RecordedAt than the failure event.
        var toEvents = WorkflowHistoryMapper.CommandToEvents(cmd, _deps.Context.Clock.UtcNow);
        Robotico.Result.Errors.IError eventsError;
        if (toEvents.IsError(out eventsError))
        {
            return Robotico.Result.Result.Error<IReadOnlyList<HistoryEvent>>(eventsError);
        }
        batch.AddRange(toEvents.GetValue());
        return Robotico.Result.Result.Success<IReadOnlyList<HistoryEvent>>(batch);
    }

    /// <summary>
    /// Asks the compensation runner whether this failure should trigger compensation and, if so,
    /// builds the command. It returns Success(null) when the runner declines, and it uses the state
    /// or the history according to TracksInvocations.
    /// </summary>
    private async Task<Robotico.Result.Result<ScheduleActivityCommand>> ResolveCompensationAsync(TenantId tenantId, WorkflowInstanceId instanceId, LoadedInstanceContext loaded, ActivityFailedEvent failed, CancellationToken cancellationToken)
    {
        if (loaded.State.TracksInvocations)
        {
            // On the tracked path the runner is given the invocation id, because the loaded state
            // has not yet seen this failure.
            if (!_deps.CompensationRunner.ShouldCompensate(loaded.Definition, loaded.State, failed.InvocationId))
            {
                return Robotico.Result.Result.Success<ScheduleActivityCommand>(null);
            }
            var compInv = _deps.CompensationRunner.BuildCompensationCommand(loaded.Definition, loaded.State, failed.InvocationId);
            Robotico.Result.Errors.IError stateBuildError;
            if (compInv.IsError(out stateBuildError))
            {
                return Robotico.Result.Result.Error<ScheduleActivityCommand>(stateBuildError);
            }
            return Robotico.Result.Result.Success(compInv.GetValue());
        }
        var historyResult = await _deps.Context.ResolveFullEventHistoryAsync(tenantId, instanceId, loaded, cancellationToken).ConfigureAwait(false);
        Robotico.Result.Errors.IError historyError;
        if (historyResult.IsError(out historyError))
        {
            return Robotico.Result.Result.Error<ScheduleActivityCommand>(historyError);
        }
        var history = historyResult.GetValue();
        // The failure event is not stored yet, so it is added to the end of a new list built from
        // the history, letting the runner judge as if it had already happened. The loaded history
        // itself is left unchanged, and the list is built again for the command.
        if (!_deps.CompensationRunner.ShouldCompensate(loaded.Definition, [.. history, failed], failed))
        {
            return Robotico.Result.Result.Success<ScheduleActivityCommand>(null);
        }
        var comp = _deps.CompensationRunner.BuildCompensationCommand(loaded.Definition, [.. history, failed], failed);
        Robotico.Result.Errors.IError historyBuildError;
        if (comp.IsError(out historyBuildError))
        {
            return Robotico.Result.Result.Error<ScheduleActivityCommand>(historyBuildError);
        }
        return Robotico.Result.Result.Success(comp.GetValue());
    }

    /// <summary>
    /// Lets a Failed instance run the failed activity again: it schedules the same activity name
    /// and input under a new invocation id, appends and dispatches that event, ticks, and returns
    /// the new id to the caller.
    /// </summary>
    internal async Task<Robotico.Result.Result<string>> RetryAsync(TenantId tenantId, WorkflowInstanceId instanceId, string invocationId, CancellationToken cancellationToken)
    {
        var loadResult = await _deps.LoadCommandContextAsync(tenantId, instanceId, cancellationToken).ConfigureAwait(false);
        Robotico.Result.Errors.IError loadError;
        if (loadResult.IsError(out loadError))
        {
            return Robotico.Result.Result.Error<string>(loadError);
        }
        var loaded = loadResult.GetValue();
        var acceptResult = await AcceptRetryAsync(tenantId, instanceId, invocationId, loaded, cancellationToken).ConfigureAwait(false);
        Robotico.Result.Errors.IError acceptError;
        if (acceptResult.IsError(out acceptError))
        {
            return Robotico.Result.Result.Error<string>(acceptError);
        }
        // Only ActivityName and InputJson are taken from the accepted schedule. Its own
        // InvocationId is replaced by the fresh one below.
        var rearm = acceptResult.GetValue();
        // The "N" format gives 32 hexadecimal digits with no hyphens.
        var newInvocationId = Guid.NewGuid().ToString("N");
        var activityScheduled = new ActivityScheduledEvent
        {
            Revision = 0L,
            RecordedAt = _deps.Context.Clock.UtcNow,
            ActivityName = rearm.ActivityName,
            InvocationId = newInvocationId,
            InputJson = rearm.InputJson,
        };
        var appendResult = await _deps.AppendAppliedAsync(tenantId, instanceId, loaded.StreamRevision, [activityScheduled], "RetryActivity", loaded.Definition, loaded.State, cancellationToken).ConfigureAwait(false);
        Robotico.Result.Errors.IError appendError;
        if (appendResult.IsError(out appendError))
        {
            return Robotico.Result.Result.Error<string>(appendError);
        }
        var dispatchResult = await _deps.DispatchAllAsync(tenantId, instanceId, [activityScheduled], cancellationToken).ConfigureAwait(false);
        Robotico.Result.Errors.IError dispatchError;
        if (dispatchResult.IsError(out dispatchError))
        {
            return Robotico.Result.Result.Error<string>(dispatchError);
        }
        var tickResult = await _deps.TickFromAsync(tenantId, instanceId, loaded.Definition, appendResult.GetValue(), cancellationToken).ConfigureAwait(false);
        // A tick error replaces the id, so a caller sees the new id only when the whole sequence
        // succeeded.
        return tickResult.IsError(out var tickError) ? Robotico.Result.Result.Error<string>(tickError) : Robotico.Result.Result.Success(newInvocationId);
    }

    /// <summary>
    /// Accepts a retry only on an instance whose status is Failed and only for an invocation
    /// recorded as failed. It returns the schedule whose name and input the retry reuses.
    /// </summary>
    private async Task<Robotico.Result.Result<ActivityScheduledEvent>> AcceptRetryAsync(TenantId tenantId, WorkflowInstanceId instanceId, string invocationId, LoadedInstanceContext loaded, CancellationToken cancellationToken)
    {
        var state = loaded.State;
        // Completed and Compensated are checked first so that they report MWF_TERMINAL_STATE,
        // while any other non-Failed status, such as a running instance, reports the invariant
        // error.
        if (state.Status is WorkflowInstanceStatus.Completed or WorkflowInstanceStatus.Compensated)
        {
            return Robotico.Result.Result.Error<ActivityScheduledEvent>(new SimpleError("Instance is terminal.", "MWF_TERMINAL_STATE"));
        }
        if (state.Status != WorkflowInstanceStatus.Failed)
        {
            return Robotico.Result.Result.Error<ActivityScheduledEvent>(new SimpleError($"Instance {instanceId} is not failed; retry requires a terminal failure.", "MWF_INTERPRETER_INVARIANT"));
        }
        if (state.TracksInvocations)
        {
            var failedRecord = state.FindInvocation(invocationId);
            // A record that exists but completed or is still pending is rejected the same way as
            // an unknown id.
            if (failedRecord == null || failedRecord.Outcome != InvocationOutcome.Failed)
            {
                return Robotico.Result.Result.Error<ActivityScheduledEvent>(new SimpleError($"No failed activity with invocation {invocationId}.", "MWF_INTERPRETER_INVARIANT"));
            }
            return Robotico.Result.Result.Success(ToRetrySchedule(failedRecord));
        }
        // Without tracked invocations the history is scanned for both a schedule and a failure
        // carrying this id.
        var historyResult = await _deps.Context.ResolveFullEventHistoryAsync(tenantId, instanceId, loaded, cancellationToken).ConfigureAwait(false);
        Robotico.Result.Errors.IError historyError;
        if (historyResult.IsError(out historyError))
        {
            return Robotico.Result.Result.Error<ActivityScheduledEvent>(historyError);
        }
        var history = historyResult.GetValue();
        ActivityScheduledEvent scheduled = null;
        var failed = false;
        // The order of the two events is not checked. If several schedules share the id, the last
        // one in the history is kept.
        foreach (var historyEvent in history)
        {
            if (historyEvent is ActivityScheduledEvent sch && string.Equals(sch.InvocationId, invocationId, StringComparison.Ordinal))
            {
                scheduled = sch;
            }
            if (historyEvent is ActivityFailedEvent f && string.Equals(f.InvocationId, invocationId, StringComparison.Ordinal))
            {
                failed = true;
            }
        }
        if (!failed || scheduled == null)
        {
            return Robotico.Result.Result.Error<ActivityScheduledEvent>(new SimpleError($"No failed activity with invocation {invocationId}.", "MWF_INTERPRETER_INVARIANT"));
        }
        return Robotico.Result.Result.Success(scheduled);
    }

    /// <summary>
    /// Builds the schedule from the tracked record with the current clock, keeping the record's own
    /// invocation id. RetryAsync uses only its name and input.
    /// </summary>
    private ActivityScheduledEvent ToRetrySchedule(InvocationRecord record)
    {
        return new ActivityScheduledEvent
        {
            Revision = 0L,
            RecordedAt = _deps.Context.Clock.UtcNow,
            ActivityName = record.ActivityName,
            InvocationId = record.InvocationId,
            InputJson = record.InputJson,
        };
    }
}
