/*
 * Carries out three lifecycle commands on a stored workflow instance: delivering a signal, firing
 * a timer, and cancelling. Each command follows the same sequence. It loads the instance's
 * definition, interpreter state and stream revision, then checks that state with a static
 * acceptance helper. It then builds one event stamped with the shared clock and appends it using
 * the loaded revision and state. Signal and timer commands then advance the instance from the
 * cursor the append returns. Cancel instead decrements the shared active-instance counter.
 */
using System.Threading;
using System.Threading.Tasks;
using Robotico.Result;
using Robotico.Result.Errors;

namespace BriveRel.Runtime.Handlers;

/// <summary>Outer-shell lifecycle commands named by business verbs; callers never deal with history or revisions.</summary>
internal sealed class WorkflowLifecycleCommands
{
    /// <summary>
    /// Shared collaborators; its Context supplies the clock, the observables and the
    /// active-instance counter that the commands read or change.
    /// </summary>
    private WorkflowCommandDependencies dependencies;

    /// <summary>Lifecycle commands rely on the shared loading and persistence collaborators.</summary>
    public WorkflowLifecycleCommands(WorkflowCommandDependencies deps)
    {
        dependencies = deps;
    }

    /// <summary>Delivers a signal under the pending-signal model; terminal instances and instances not waiting for it are refused.</summary>
    internal async Task<Result> SignalAsync(TenantId tenantId, WorkflowInstanceId instanceId, string signalName, string payloadJson, CancellationToken cancellationToken)
    {
        // A failed load is rewrapped as a non-generic Result error, so nothing is checked or
        // written for a missing or unloadable instance.
        Result<LoadedInstanceContext> loaded = await dependencies.LoadCommandContextAsync(tenantId, instanceId, cancellationToken).ConfigureAwait(false);
        if (loaded.IsError(out var loadError))
        {
            return Result.Error(loadError);
        }
        LoadedInstanceContext context = loaded.GetValue();
        // The acceptance check runs on the loaded state before any write, so a refused signal
        // leaves history untouched; the refusal Result is returned unchanged.
        Result acceptance = AcceptSignal(context.State, signalName);
        if (acceptance.IsError(out var acceptError))
        {
            return acceptance;
        }
        SignalReceivedEvent signalEvent = new SignalReceivedEvent
        {
            Revision = 0,
            RecordedAt = dependencies.Context.Clock.UtcNow,
            SignalName = signalName,
            PayloadJson = payloadJson,
        };
        // The stream revision and state passed here come from the same load that passed the check,
        // so the append is tied to what was validated.
        Result<AppliedInstanceCursor> appended = await dependencies.AppendAppliedAsync(tenantId, instanceId, context.StreamRevision, [signalEvent], "Signal", context.Definition, context.State, cancellationToken).ConfigureAwait(false);
        if (appended.IsError(out var appendedError))
        {
            return Result.Error(appendedError);
        }
        // The instance advances only after the append succeeds, starting from the returned cursor;
        // the tick's Result becomes the command's Result.
        return await dependencies.TickFromAsync(tenantId, instanceId, context.Definition, appended.GetValue(), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Business entry point that fires a timer; after checking the timer is pending, records the fired event and advances the instance.</summary>
    internal async Task<Result> FireTimerAsync(TenantId tenantId, WorkflowInstanceId instanceId, string timerId, CancellationToken cancellationToken)
    {
        Result<LoadedInstanceContext> loaded = await dependencies.LoadCommandContextAsync(tenantId, instanceId, cancellationToken).ConfigureAwait(false);
        if (loaded.IsError(out var loadError))
        {
            return Result.Error(loadError);
        }
        LoadedInstanceContext context = loaded.GetValue();
        Result acceptance = AcceptTimer(context.State, instanceId, timerId);
        if (acceptance.IsError(out var acceptError))
        {
            return acceptance;
        }
        TimerFiredEvent timerEvent = new TimerFiredEvent
        {
            Revision = 0,
            RecordedAt = dependencies.Context.Clock.UtcNow,
            TimerId = timerId
        };
        Result<AppliedInstanceCursor> appended = await dependencies.AppendAppliedAsync(tenantId, instanceId, context.StreamRevision, [timerEvent], "FireTimer", context.Definition, context.State, cancellationToken).ConfigureAwait(false);
        if (appended.IsError(out var appendedError))
        {
            return Result.Error(appendedError);
        }
        // The Fired notification is raised after the append succeeds but before the tick, so it is
        // still raised if the tick then fails.
        dependencies.Context.Observables.RaiseTimerLifecycle(new TimerLifecycle(tenantId, instanceId, "Fired", timerId, null));
        return await dependencies.TickFromAsync(tenantId, instanceId, context.Definition, appended.GetValue(), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Cancels the instance into its terminal state; an already-cancelled instance is skipped idempotently, other terminal states are refused.</summary>
    internal async Task<Result> CancelAsync(TenantId tenantId, WorkflowInstanceId instanceId, string? reason, CancellationToken cancellationToken)
    {
        Result<LoadedInstanceContext> loaded = await dependencies.LoadCommandContextAsync(tenantId, instanceId, cancellationToken).ConfigureAwait(false);
        if (loaded.IsError(out var loadError))
        {
            return Result.Error(loadError);
        }
        LoadedInstanceContext context = loaded.GetValue();
        Result acceptance = AcceptCancel(context.State);
        if (acceptance.IsError(out var acceptError))
        {
            return acceptance;
        }
        // AcceptCancel lets an already-Canceled instance through, so this second test makes a
        // repeat cancel succeed without appending another canceled event or decrementing the
        // counter twice.
        if (context.State.Status == WorkflowInstanceStatus.Canceled)
        {
            return Result.Success();
        }
        WorkflowCanceledEvent cancelEvent = new WorkflowCanceledEvent
        {
            Revision = 0,
            RecordedAt = dependencies.Context.Clock.UtcNow,
            Reason = reason,
        };
        Result<AppliedInstanceCursor> appended = await dependencies.AppendAppliedAsync(tenantId, instanceId, context.StreamRevision, [cancelEvent], "Cancel", context.Definition, context.State, cancellationToken).ConfigureAwait(false);
        if (appended.IsError(out var appendedError))
        {
            return Result.Error(appendedError);
        }
        // The decrement is atomic because the counter lives in the shared Context. It runs once
        // per real transition into Canceled, and only after the append succeeds.
        Interlocked.Decrement(ref dependencies.Context.ActiveInstances);
        return Result.Success();
    }

    /// <summary>Checks the instance status and pending signal wait before a signal is accepted.</summary>
    private static Result AcceptSignal(InterpreterState state, string signalName)
    {
        // The terminal test comes first, so a terminal instance gets MWF_TERMINAL_STATE even when
        // the signal name would match.
        if (WorkflowHistoryMapper.IsTerminalStatus(state.Status))
        {
            return Result.Error(new SimpleError("Instance is terminal.", "MWF_TERMINAL_STATE"));
        }
        if (state.IsPendingSignal(signalName))
        {
            return Result.Success();
        }
        // For example, an instance pending "approve" that receives "reject" gets "Signal 'reject'
        // does not match pending 'approve'." With no pending name, the generic text is used; both
        // cases share the invariant code.
        string reason = state.PendingSignalName == null
            ? "Instance is not waiting for a signal."
            : $"Signal '{signalName}' does not match pending '{state.PendingSignalName}'.";
        return Result.Error(new SimpleError(reason, "MWF_INTERPRETER_INVARIANT"));
    }

    /// <summary>Checks for a terminal status and for the timer in the pending timer list.</summary>
    private static Result AcceptTimer(InterpreterState state, WorkflowInstanceId instanceId, string timerId)
    {
        if (WorkflowHistoryMapper.IsTerminalStatus(state.Status))
        {
            return Result.Error(new SimpleError("Instance is terminal.", "MWF_TERMINAL_STATE"));
        }
        if (state.IsPendingTimer(timerId))
        {
            return Result.Success();
        }
        // The message names both the timer and the instance, since a timer id alone may not
        // identify which instance was asked.
        return Result.Error(new SimpleError($"Timer {timerId} is not pending on instance {instanceId}.", "MWF_INTERPRETER_INVARIANT"));
    }

    /// <summary>Accepts an already-cancelled instance idempotently; refuses other terminal states.</summary>
    private static Result AcceptCancel(InterpreterState state)
    {
        // Canceled is tested before the terminal test so that a repeat cancel is accepted whatever
        // IsTerminalStatus reports for Canceled.
        if (state.Status == WorkflowInstanceStatus.Canceled)
        {
            return Result.Success();
        }
        if (WorkflowHistoryMapper.IsTerminalStatus(state.Status))
        {
            return Result.Error(new SimpleError("Instance is terminal.", "MWF_TERMINAL_STATE"));
        }
        // Any non-terminal instance can be cancelled, whether or not it is waiting on a signal or
        // timer.
        return Result.Success();
    }
}
