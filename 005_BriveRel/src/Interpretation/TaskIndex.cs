/*
 * Checks human-task history events against the interpreter state and returns either the updated
 * state or an invariant error. Creating a task puts the instance into Waiting with one pending
 * task. Completing it moves the instance back to Running and hands the result on to graph
 * navigation, while RequirePending checks a task without changing state.
 */
using Robotico.Result;
using Robotico.Result.Errors;

namespace BriveRel.Interpretation;

internal static class TaskIndex
{
    // Active human-task record + completed-task lookup. The indexes guard
    // against duplicates before marking the workflow Waiting.
    internal static Result<InterpreterState> RecordCreated(InterpreterState state, string taskId)
    {
        if (state.PendingTaskId is not null)
        {
            return Result.Error<InterpreterState>(new SimpleError($"Human task '{taskId}' created while '{state.PendingTaskId}' is already pending.", BriveRelErrors.InterpreterInvariant));
        }
        if (state.IsCompletedTask(taskId))
        {
            return Result.Error<InterpreterState>(new SimpleError($"Human task '{taskId}' is already completed.", BriveRelErrors.InterpreterInvariant));
        }
        return Result.Success<InterpreterState>(state with { Status = WorkflowInstanceStatus.Waiting, PendingTaskId = taskId });
    }

    /// <summary>
    /// Only checks; the state is returned unchanged when the task is pending.
    /// </summary>
    internal static Result<InterpreterState> RequirePending(InterpreterState state, string taskId)
    {
        return state.IsPendingTask(taskId)
            ? Result.Success<InterpreterState>(state)
            : Result.Error<InterpreterState>(new SimpleError($"Human task '{taskId}' is not pending.", BriveRelErrors.InterpreterInvariant));
    }

    internal static Result<InterpreterState> RecordCompleted(InterpreterState state, HumanTaskCompletedEvent completed, IReadOnlyDictionary<string, ControlFlowNode> nodeIndex)
    {
        if (!state.IsPendingTask(completed.TaskId))
        {
            return Result.Error<InterpreterState>(new SimpleError($"Human task '{completed.TaskId}' is not pending.", BriveRelErrors.InterpreterInvariant));
        }
        var completedTasks = state.CompletedTaskIds.ToList();
        // The comparison is ordinal, and an id already in the list is not added again, so each
        // completed task appears once.
        if (!completedTasks.Contains(completed.TaskId, StringComparer.Ordinal))
        {
            completedTasks.Add(completed.TaskId);
        }
        // The task result becomes OutputJson and is also passed to the navigator as the step's
        // result.
        return Result.Success<InterpreterState>(GraphNavigator.AdvanceAfterChildStep(state with { Status = WorkflowInstanceStatus.Running, PendingTaskId = null, CompletedTaskIds = completedTasks, OutputJson = completed.ResultJson }, nodeIndex, completed.ResultJson));
    }
}
