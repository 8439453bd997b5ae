namespace BriveRel;

/// <summary>Journal record after a while-loop iteration completes its body and evaluates the condition.</summary>
public sealed record LoopIterationEvent : HistoryEvent
{
    public required int Iteration { get; init; }

    /// <summary>
    /// Iteration is 1-based; Continue carries the condition result for the next pass.
    /// </summary>
    public required bool Continue { get; init; }
}
