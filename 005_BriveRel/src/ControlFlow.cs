using System.Text.Json.Serialization;

namespace BriveRel;

/// <summary>
/// Base type for graph-based workflow control flow.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "kind")]
[JsonDerivedType(typeof(SequenceNode), "sequence")]
[JsonDerivedType(typeof(ParallelNode), "parallel")]
[JsonDerivedType(typeof(ChoiceNode), "choice")]
[JsonDerivedType(typeof(LoopNode), "loop")]
[JsonDerivedType(typeof(CompensationScopeNode), "compensationScope")]
[JsonDerivedType(typeof(TryCatchNode), "tryCatch")]
[JsonDerivedType(typeof(ActivityNode), "activity")]
[JsonDerivedType(typeof(SignalWaitNode), "signalWait")]
[JsonDerivedType(typeof(TimerWaitNode), "timerWait")]
[JsonDerivedType(typeof(CronWaitNode), "cronWait")]
[JsonDerivedType(typeof(InclusiveNode), "inclusive")]
[JsonDerivedType(typeof(HumanTaskNode), "humanTask")]
public abstract record ControlFlowNode
{
    /// <summary>
    /// Gets the stable node reference.
    /// </summary>
    public required string NodeRef { get; init; }
}

/// <summary>
/// Compensation scope.
/// </summary>
public sealed record CompensationScopeNode(
    ControlFlowNode Body,
    string CompensationActivity) : ControlFlowNode
{
    /// <summary>
    /// Compensating activity per failed workflow activity name.
    /// </summary>
    public IReadOnlyDictionary<string, string> Compensators { get; init; } =
        new Dictionary<string, string>(StringComparer.Ordinal);

    /// <summary>
    /// Resolves the undo activity for <paramref name="failedActivityName"/>.
    /// </summary>
    public Robotico.Result.Result<string> UndoFor(string failedActivityName)
    {
        // Null, empty or whitespace names throw instead of returning an error Result, so callers
        // must validate before asking; a blank name never reaches the map or the default.
        ArgumentException.ThrowIfNullOrWhiteSpace(failedActivityName);

        // A name present in the map overrides the scope default even when its value is blank; such
        // an entry yields an error rather than falling back, so removing a key and blanking it
        // behave differently.
        if (Compensators.TryGetValue(failedActivityName, out string? undo))
        {
            // Whitespace-only values count as empty here, so an entry of "  " also produces the
            // MWF_INVALID_DEFINITION error.
            return string.IsNullOrWhiteSpace(undo)
                ? Robotico.Result.Result.Error<string>(
                    new Robotico.Result.Errors.SimpleError(
                        $"Compensation map for '{failedActivityName}' is empty.",
                        "MWF_INVALID_DEFINITION"))
                : Robotico.Result.Result.Success(undo);
        }

        // Names absent from the map, including any map left empty, resolve to the scope-wide
        // CompensationActivity; that value is returned without any blank check.
        return Robotico.Result.Result.Success(CompensationActivity);
    }
}

/// <summary>
/// Compensation scope opened.
/// </summary>
public sealed record CompensationStartedEvent : HistoryEvent
{
    /// <summary>
    /// Gets the saga scope node id.
    /// </summary>
    public required string SagaScopeId { get; init; }
}

/// <summary>
/// Workflow completed command.
/// </summary>
public sealed record CompleteWorkflowCommand : WorkflowCommand
{
    /// <summary>
    /// Gets JSON output payload.
    /// </summary>
    public required string OutputJson { get; init; }
}

/// <summary>
/// Workflow failed command.
/// </summary>
public sealed record FailWorkflowCommand : WorkflowCommand
{
    /// <summary>
    /// Gets a stable error code.
    /// </summary>
    public required string ErrorCode { get; init; }

    /// <summary>
    /// Gets a human-readable failure description.
    /// </summary>
    public required string ErrorMessage { get; init; }
}
