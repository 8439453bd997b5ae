/*
 * Applies timer and signal history events to the interpreter state, each returning the new state
 * or an invariant error. Starting a timer or a signal wait moves the instance to Waiting and
 * records the one pending item of that kind. Firing, canceling or receiving must match that
 * pending item; it then clears the item and asks GraphNavigator to advance past the waiting step.
 */
using Robotico.Result;
using Robotico.Result.Errors;

namespace BriveRel.Interpretation;

internal static class WaitIndex
{
    internal static Result<InterpreterState> RecordTimerStarted(InterpreterState state, TimerStartedEvent timer)
    {
        // At most one timer can be pending, so a second start is an invariant error rather than a
        // replacement.
        if (state.PendingTimerId is not null)
        {
            return Result.Error<InterpreterState>(new SimpleError($"Timer '{timer.TimerId}' started while '{state.PendingTimerId}' is already pending.", BriveRelErrors.InterpreterInvariant));
        }
        return Result.Success<InterpreterState>(state with { Status = WorkflowInstanceStatus.Waiting, PendingTimerId = timer.TimerId });
    }

    internal static Result<InterpreterState> RecordSignalWaitStarted(InterpreterState state, SignalWaitStartedEvent wait)
    {
        if (state.PendingSignalName is not null)
        {
            return Result.Error<InterpreterState>(new SimpleError($"Signal '{wait.SignalName}' wait started while '{state.PendingSignalName}' is already pending.", BriveRelErrors.InterpreterInvariant));
        }
        return Result.Success<InterpreterState>(state with { Status = WorkflowInstanceStatus.Waiting, PendingSignalName = wait.SignalName });
    }

    internal static Result<InterpreterState> RecordTimerFired(InterpreterState state, TimerFiredEvent fired, IReadOnlyDictionary<string, ControlFlowNode> nodeIndex)
    {
        if (!state.IsPendingTimer(fired.TimerId))
        {
            return Result.Error<InterpreterState>(new SimpleError($"Timer '{fired.TimerId}' is not pending.", BriveRelErrors.InterpreterInvariant));
        }
        // No result value is passed to the navigator for a fired timer.
        return Result.Success<InterpreterState>(GraphNavigator.AdvanceAfterChildStep(state with { Status = WorkflowInstanceStatus.Running, PendingTimerId = null }, nodeIndex));
    }

    internal static Result<InterpreterState> RecordTimerCanceled(InterpreterState state, TimerCanceledEvent canceled, IReadOnlyDictionary<string, ControlFlowNode> nodeIndex)
    {
        if (!state.IsPendingTimer(canceled.TimerId))
        {
            return Result.Error<InterpreterState>(new SimpleError($"Timer '{canceled.TimerId}' is not pending.", BriveRelErrors.InterpreterInvariant));
        }
        // Unlike the fired path, Status is not set here and keeps its current value; the timer is
        // still cleared and the step advanced.
        return Result.Success<InterpreterState>(GraphNavigator.AdvanceAfterChildStep(state with { PendingTimerId = null }, nodeIndex));
    }

    internal static Result<InterpreterState> RecordSignalReceived(InterpreterState state, SignalReceivedEvent received, IReadOnlyDictionary<string, ControlFlowNode> nodeIndex)
    {
        if (!state.IsPendingSignal(received.SignalName))
        {
            // The message distinguishes having no signal wait at all from waiting for a
            // differently named signal.
            var message = state.PendingSignalName is null
                ? "Instance is not waiting for a signal."
                : $"Signal '{received.SignalName}' does not match pending '{state.PendingSignalName}'.";
            return Result.Error<InterpreterState>(new SimpleError(message, BriveRelErrors.InterpreterInvariant));
        }
        // The signal payload becomes OutputJson and is also passed to the navigator as the step's
        // result.
        return Result.Success<InterpreterState>(GraphNavigator.AdvanceAfterChildStep(state with { Status = WorkflowInstanceStatus.Running, PendingSignalName = null, OutputJson = received.PayloadJson }, nodeIndex, received.PayloadJson));
    }
}
