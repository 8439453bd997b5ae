namespace BriveRel;

/// <summary>Empty command.</summary>
public sealed record NoOpCommand : WorkflowCommand;
