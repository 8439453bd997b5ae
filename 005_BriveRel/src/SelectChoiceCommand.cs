namespace BriveRel;

/// <summary>Select a case for a choice node.</summary>
public sealed record SelectChoiceCommand : WorkflowCommand
{
    /// <summary>
    /// Name of the case chosen for the choice node.
    /// </summary>
    public required string CaseName { get; init; }
}
