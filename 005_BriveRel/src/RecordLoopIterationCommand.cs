namespace BriveRel;

/// <summary>Durable loop iteration marker (history write).</summary>
public sealed record RecordLoopIterationCommand : WorkflowCommand
{
    /// <summary>
    /// Iteration number being recorded; Continue tells whether the body runs again after it.
    /// </summary>
    public required int Iteration { get; init; }
    public required bool Continue { get; init; }
}
