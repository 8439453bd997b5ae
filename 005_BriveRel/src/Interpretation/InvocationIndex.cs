/*
 * Keeps the interpreter's list of scheduled activity invocations and their outcomes in step with
 * the pending ids. RecordScheduled checks that the id is neither pending nor already recorded,
 * adds it to the pending set and stores a record with a Pending outcome. RecordOutcome later
 * rewrites only that record's outcome. Both go through Upsert, which replaces the record with the
 * same id or appends a new one.
 */
using Robotico.Result;
using Robotico.Result.Errors;

namespace BriveRel.Interpretation;

/// <summary>Copy-on-write management of the invocation index.</summary>
internal static class InvocationIndex
{
    internal static Result<InterpreterState> RecordScheduled(
        InterpreterState state,
        string invocationId,
        string activityName,
        string inputJson)
    {
        // A repeated id is an interpreter invariant error, not a no-op.
        if (state.IsPendingInvocation(invocationId))
        {
            return Result.Error<InterpreterState>(new SimpleError(
                $"Invocation '{invocationId}' is already pending.",
                BriveRelErrors.InterpreterInvariant));
        }

        // The check against stored records applies only when the state tracks invocations.
        if (state.TracksInvocations && state.FindInvocation(invocationId) is not null)
        {
            return Result.Error<InterpreterState>(new SimpleError(
                $"Invocation '{invocationId}' is already recorded.",
                BriveRelErrors.InterpreterInvariant));
        }

        var pending = state.PendingInvocationIds.ToList();
        pending.Add(invocationId);

        // The newest id also becomes PendingInvocationId, and scheduling sets the instance back to
        // Running.
        return Result.Success(UpsertScheduled(
            state with
            {
                Status = WorkflowInstanceStatus.Running,
                PendingInvocationId = invocationId,
                PendingInvocationIds = pending
            },
            invocationId,
            activityName,
            inputJson));
    }

    internal static InterpreterState RecordOutcome(
        InterpreterState state,
        string invocationId,
        InvocationOutcome outcome)
    {
        // An unknown id leaves the state as it was; neither path here touches the pending lists.
        var existing = state.FindInvocation(invocationId);
        if (existing is null)
            return state;

        return state with
        {
            Invocations = Upsert(state.Invocations, existing with { Outcome = outcome })
        };
    }

    private static InterpreterState UpsertScheduled(
        InterpreterState state,
        string invocationId,
        string activityName,
        string inputJson)
    {
        return state with
        {
            Invocations = Upsert(state.Invocations, new InvocationRecord
            {
                InvocationId = invocationId,
                ActivityName = activityName,
                InputJson = inputJson,
                Outcome = InvocationOutcome.Pending
            })
        };
    }

    private static IReadOnlyList<InvocationRecord> Upsert(
        IReadOnlyList<InvocationRecord> current,
        InvocationRecord next)
    {
        var updated = current.ToList();
        // Ids compare ordinally; the first match is replaced and the order of the list is kept.
        for (var index = 0; index < updated.Count; index++)
        {
            if (string.Equals(updated[index].InvocationId, next.InvocationId, StringComparison.Ordinal))
            {
                updated[index] = next;
                return updated;
            }
        }

        updated.Add(next);
        return updated;
    }
}
