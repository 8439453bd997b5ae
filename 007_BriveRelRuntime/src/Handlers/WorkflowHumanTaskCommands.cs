/*
 * Applies claim, completion and escalation commands to the human tasks of one workflow instance.
 * Each command loads the instance's command context and uses AcceptTask to check that the task is
 * pending in the interpreter state. It then appends one event at the loaded stream revision,
 * raises a lifecycle notification and ticks the interpreter forward from the append's result.
 * Claiming goes through the task store before any event is written, while completion updates the
 * store's record only afterwards and only when a store is configured.
 */
using Robotico.Result;
using Robotico.Result.Errors;
using BriveRel.Persistence;
namespace BriveRel.Runtime.Handlers;

internal sealed class WorkflowHumanTaskCommands
{
    /// <summary>
    /// Shared collaborators used by every command: the task store, the context's clock and
    /// observables, and the helpers that load, append and tick.
    /// </summary>
    private WorkflowCommandDependencies _deps;

    public WorkflowHumanTaskCommands(WorkflowCommandDependencies deps) { _deps = deps; }

    internal async Task<Result> ClaimAsync(TenantId tenantId, WorkflowInstanceId instanceId, string taskId,
        string assignee, long expectedTaskVersion, CancellationToken cancellationToken)
    {
        // Claiming cannot proceed without a store, because the assignee and the expected-version
        // check are handled by the store's ClaimAsync, not by the event stream.
        if (_deps.TaskStore == null) return Result.Error(new SimpleError("Task store is not configured.", "MWF_INTERPRETER_INVARIANT", ErrorSeverity.Error, null, null));
        var contextResult = await _deps.LoadCommandContextAsync(tenantId, instanceId, cancellationToken).ConfigureAwait(false);
        if (contextResult.IsError(out IError error)) return Result.Error(error);
        var loaded = contextResult.GetValue();
        // A task that is not pending stops the command here, before the store or the stream is
        // touched.
        var accept = AcceptTask(loaded.State, taskId); if (accept.IsError(out var acceptError)) return accept;
        // The store claim runs before the event append, so a store rejection (for example a stale
        // expectedTaskVersion) returns its error and no HumanTaskClaimedEvent is written.
        var claim = await _deps.TaskStore.ClaimAsync(tenantId, instanceId, taskId, assignee, expectedTaskVersion, cancellationToken).ConfigureAwait(false);
        if (claim.IsError(out var claimError)) return claim;
        // The event's timestamp comes from the context clock rather than the system time.
        var evt = new HumanTaskClaimedEvent { Revision = 0, RecordedAt = _deps.Context.Clock.UtcNow, TaskId = taskId, Assignee = assignee };
        // The append is made against the StreamRevision captured at load time, together with the
        // loaded definition and state and a command name naming the operation.
        var append = await _deps.AppendAppliedAsync(tenantId, instanceId, loaded.StreamRevision, new[] { evt }, "ClaimHumanTask", loaded.Definition, loaded.State, cancellationToken).ConfigureAwait(false);
        if (append.IsError(out var appendError)) return Result.Error(appendError);
        _deps.Context.Observables.RaiseHumanTaskLifecycle(new HumanTaskLifecycle(instanceId, "Claimed", taskId));
        // Ticking starts from the append's result, so the interpreter continues from the state
        // after the new event.
        return await _deps.TickFromAsync(tenantId, instanceId, loaded.Definition, append.GetValue(), cancellationToken).ConfigureAwait(false);
    }

    internal async Task<Result> CompleteAsync(TenantId tenantId, WorkflowInstanceId instanceId, string taskId,
        string resultJson, CancellationToken cancellationToken)
    {
        var contextResult = await _deps.LoadCommandContextAsync(tenantId, instanceId, cancellationToken).ConfigureAwait(false);
        if (contextResult.IsError(out IError error)) return Result.Error(error);
        var loaded = contextResult.GetValue();
        // Unlike claiming, completion does not require a task store and validates only against
        // interpreter state.
        var accept = AcceptTask(loaded.State, taskId); if (accept.IsError(out var acceptError)) return accept;
        var evt = new HumanTaskCompletedEvent { Revision = 0, RecordedAt = _deps.Context.Clock.UtcNow, TaskId = taskId, ResultJson = resultJson };
        var append = await _deps.AppendAppliedAsync(tenantId, instanceId, loaded.StreamRevision, new[] { evt }, "CompleteHumanTask", loaded.Definition, loaded.State, cancellationToken).ConfigureAwait(false);
        if (append.IsError(out var appendError)) return Result.Error(appendError);
        _deps.Context.Observables.RaiseHumanTaskLifecycle(new HumanTaskLifecycle(instanceId, "Completed", taskId));
        // The store is updated only after the completion event has been appended, and only when a
        // store exists.
        if (_deps.TaskStore != null)
        {
            var task = await _deps.TaskStore.GetAsync(tenantId, instanceId, taskId, cancellationToken).ConfigureAwait(false);
            // The with expression copies the fetched record with just Status changed; when
            // GetAsync returns an error, the store is left untouched.
            if (task.IsSuccess(out var record, out var _)) await _deps.TaskStore.UpsertAsync(record with { Status = WorkflowTaskStatus.Completed }, cancellationToken).ConfigureAwait(false);
        }
        return await _deps.TickFromAsync(tenantId, instanceId, loaded.Definition, append.GetValue(), cancellationToken).ConfigureAwait(false);
    }

    internal async Task<Result> RecordEscalationAsync(TenantId tenantId, WorkflowInstanceId instanceId, string taskId,
        string reasonCode, CancellationToken cancellationToken)
    {
        var contextResult = await _deps.LoadCommandContextAsync(tenantId, instanceId, cancellationToken).ConfigureAwait(false);
        if (contextResult.IsError(out IError error)) return Result.Error(error);
        var loaded = contextResult.GetValue();
        // Escalation follows the same load, accept, append, notify and tick sequence as
        // completion, with no store involvement.
        var accept = AcceptTask(loaded.State, taskId); if (accept.IsError(out var acceptError)) return accept;
        var evt = new HumanTaskEscalatedEvent { Revision = 0, RecordedAt = _deps.Context.Clock.UtcNow, TaskId = taskId, ReasonCode = reasonCode };
        var append = await _deps.AppendAppliedAsync(tenantId, instanceId, loaded.StreamRevision, new[] { evt }, "EscalateHumanTask", loaded.Definition, loaded.State, cancellationToken).ConfigureAwait(false);
        if (append.IsError(out var appendError)) return Result.Error(appendError);
        _deps.Context.Observables.RaiseHumanTaskLifecycle(new HumanTaskLifecycle(instanceId, "Escalated", taskId));
        return await _deps.TickFromAsync(tenantId, instanceId, loaded.Definition, append.GetValue(), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// A pending task passes. Otherwise the error code distinguishes the cases: for an already
    /// completed task "t1" the message is "Human task t1 is already completed." with
    /// MWF_REVISION_CONFLICT, and any other non-pending task gets MWF_INTERPRETER_INVARIANT.
    /// </summary>
    private static Result AcceptTask(InterpreterState state, string taskId) => state.IsPendingTask(taskId) ? Result.Success() : Result.Error(new SimpleError(state.IsCompletedTask(taskId) ? $"Human task {taskId} is already completed." : $"Human task {taskId} is not pending.", state.IsCompletedTask(taskId) ? "MWF_REVISION_CONFLICT" : "MWF_INTERPRETER_INVARIANT", ErrorSeverity.Error, null, null));
}
