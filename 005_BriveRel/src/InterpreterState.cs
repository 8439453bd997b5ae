using System.Linq;

namespace BriveRel;

/// <summary>Frame stack for one instance.</summary>
public sealed record InterpreterState
{
    public WorkflowInstanceStatus Status { get; init; }

    public IReadOnlyList<InterpreterFrame> Frames { get; init; } = Array.Empty<InterpreterFrame>();

    /// <summary>
    /// Revision of the stored state; Empty starts it at 0.
    /// </summary>
    public long Revision { get; init; }

    public int DefinitionVersion { get; init; }

    public string? InputJson { get; init; }

    public string? PendingInvocationId { get; init; }

    /// <summary>Multiple outstanding leaf invocations (fork branches, parallel siblings, or one while loop).</summary>
    public IReadOnlyList<string> PendingInvocationIds { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Checks whether an invocation id is one the instance is still waiting on; throws on a null,
    /// empty or whitespace id.
    /// </summary>
    public bool IsPendingInvocation(string invocationId)
    {
        // When the list has any entries it alone decides and the single PendingInvocationId is
        // ignored; both use ordinal, case-sensitive matching.
        ArgumentException.ThrowIfNullOrWhiteSpace(invocationId);
        if (PendingInvocationIds.Count > 0)
            return PendingInvocationIds.Contains(invocationId, StringComparer.Ordinal);
        return PendingInvocationId is not null && string.Equals(PendingInvocationId, invocationId, StringComparison.Ordinal);
    }

    public IReadOnlyList<InvocationRecord> Invocations { get; init; } = Array.Empty<InvocationRecord>();

    /// <summary>When false, invocation records are not tracked (hub only, no journal).</summary>
    public bool TracksInvocations { get; init; }

    /// <summary>Innermost active distributed-compensation saga scope id.</summary>
    public string? ActiveSagaScopeId { get; init; }

    /// <summary>
    /// Linear scan returning the first record with an exact ordinal id match, or null; duplicate
    /// ids are not rejected, so a later duplicate is never found.
    /// </summary>
    public InvocationRecord? FindInvocation(string invocationId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(invocationId);
        foreach (var r in Invocations)
        {
            if (string.Equals(r.InvocationId, invocationId, StringComparison.Ordinal))
                return r;
        }

        return null;
    }

    public bool IsCompletedInvocation(string invocationId)
    {
        var r = FindInvocation(invocationId);
        // An id with no record yields false here and in IsFailedInvocation, so unknown ids are
        // neither completed nor failed.
        return r is { Outcome: InvocationOutcome.Completed };
    }

    public bool IsFailedInvocation(string invocationId)
    {
        var r = FindInvocation(invocationId);
        return r is { Outcome: InvocationOutcome.Failed };
    }

    public IReadOnlyList<string> CompletedForkInvocationIds { get; init; } = Array.Empty<string>();

    public int ParallelBranchCount { get; init; }

    public bool InCatch { get; init; }

    /// <summary>
    /// True after the last step of a loop body completed and the runtime must synthesize
    /// <see cref="LoopIterationEvent"/> without replaying the body payload.
    /// </summary>
    public bool LoopAwaitingIterationRecord { get; init; }

    /// <summary>
    /// True while any invocation, timer, task or signal wait is recorded; parallel branch and loop
    /// fields do not count on their own.
    /// </summary>
    public bool HasExternalWait =>
        PendingInvocationIds.Count > 0
        || PendingInvocationId is not null
        || PendingTimerId is not null
        || PendingTaskId is not null
        || PendingSignalName is not null;

    public string? PendingTimerId { get; init; }

    public bool IsPendingTimer(string timerId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(timerId);
        return PendingTimerId is not null && string.Equals(PendingTimerId, timerId, StringComparison.Ordinal);
    }

    public string? PendingTaskId { get; init; }

    /// <summary>TaskIds whose <see cref="HumanTaskCompletedEvent"/> already applied (idempotent resume).</summary>
    public IReadOnlyList<string> CompletedTaskIds { get; init; } = Array.Empty<string>();

    public bool IsPendingTask(string taskId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(taskId);
        return PendingTaskId is not null && string.Equals(PendingTaskId, taskId, StringComparison.Ordinal);
    }

    public bool IsCompletedTask(string taskId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(taskId);
        // Lets a repeated task-completed event be recognised even after PendingTaskId has been
        // cleared.
        return CompletedTaskIds.Contains(taskId, StringComparer.Ordinal);
    }

    public string? PendingSignalName { get; init; }

    public bool IsPendingSignal(string signalName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(signalName);
        return PendingSignalName is not null
            && string.Equals(PendingSignalName, signalName, StringComparison.Ordinal);
    }

    /// <summary>Journaled fork identity while branch invocations are outstanding.</summary>
    public string? ActiveForkId { get; init; }

    public IReadOnlyList<string> ActiveForkBranchRefs { get; init; } = Array.Empty<string>();

    public IReadOnlyList<int> CompletedParallelBranches { get; init; } = Array.Empty<int>();

    /// <summary>Selected choice case label after <see cref="ChoiceSelectedEvent"/>.</summary>
    public string? SelectedChoiceCase { get; init; }

    /// <summary>1-based iteration number after <see cref="LoopIterationEvent"/>.</summary>
    public int LoopIteration { get; init; }

    /// <summary>Serialized output of the latest completed step, and the workflow output once <see cref="WorkflowCompletedEvent"/> applies.</summary>
    public string? OutputJson { get; init; }

    /// <summary>
    /// Shared starting state: Pending, no frames, revision 0; records are immutable, so derive
    /// changes with "with" rather than mutating this instance.
    /// </summary>
    public static InterpreterState Empty { get; } = new()
    {
        Status = WorkflowInstanceStatus.Pending,
        Frames = Array.Empty<InterpreterFrame>(),
        Revision = 0L,
    };
}
