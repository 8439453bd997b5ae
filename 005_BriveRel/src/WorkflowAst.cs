using Robotico.Result;

namespace BriveRel;

// ── Activity ──────────────────────────────────────────────────────────────────

/// <summary>Reference to an activity by name and input/output type names.</summary>
public sealed record ActivityRef(
    string Name,
    string InputTypeName,
    string OutputTypeName,
    string? RetryPolicyRef,
    string? IdempotencyKeyTemplate);

/// <summary>Definition of a workflow-level activity.</summary>
public sealed record ActivityDefinition(ActivityRef Ref);

// ── Control-flow nodes ────────────────────────────────────────────────────────

/// <summary>Schedule a named activity with an optional input mapping.</summary>
public sealed record ActivityNode(string ActivityName) : ControlFlowNode
{
    /// <summary>
    /// Left null when the activity is scheduled without an input mapping; the record enforces no
    /// format for the string.
    /// </summary>
    public string? InputMapping { get; init; }
}

/// <summary>A case in a Choice node.</summary>
public sealed record ChoiceCase(string CaseName, ControlFlowNode Branch)
{
    /// <summary>
    /// Optional, so a case may carry no path; how a null path is matched is not decided by this
    /// record.
    /// </summary>
    public string? WhenPath { get; init; }
}

/// <summary>A branch node selecting among named cases.</summary>
public sealed record ChoiceNode(
    IReadOnlyList<ChoiceCase> Cases,
    ControlFlowNode Default) : ControlFlowNode;

// ── History events ────────────────────────────────────────────────────────────

/// <summary>An activity was scheduled in the workflow history.</summary>
public sealed record ActivityScheduledEvent : HistoryEvent
{
    public required string ActivityName { get; init; }
    /// <summary>
    /// The completed and failed events carry only this id, so it is what links an outcome back to
    /// its scheduled activity.
    /// </summary>
    public required string InvocationId { get; init; }
    public required string InputJson { get; init; }
}

/// <summary>An activity completed successfully.</summary>
public sealed record ActivityCompletedEvent : HistoryEvent
{
    /// <summary>
    /// Holds no activity name; the name has to be recovered from the scheduled event with the same
    /// InvocationId.
    /// </summary>
    public required string InvocationId { get; init; }
    public required string OutputJson { get; init; }
}

/// <summary>An activity failed with a structured error.</summary>
public sealed record ActivityFailedEvent : HistoryEvent
{
    public required string InvocationId { get; init; }
    public required string ErrorCode { get; init; }
    public required string ErrorMessage { get; init; }
}

/// <summary>A Choice node selected a named case.</summary>
public sealed record ChoiceSelectedEvent : HistoryEvent
{
    /// <summary>
    /// Records only the case name, so case names should be unique within a ChoiceNode for the
    /// selection to be unambiguous.
    /// </summary>
    public required string CaseName { get; init; }
}
