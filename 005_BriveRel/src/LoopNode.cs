namespace BriveRel;

/// <summary>Repeatedly execute a body node until the while path evaluates false (fuel-bounded).</summary>
public sealed record LoopNode(ControlFlowNode Body, int MaxIterations) : ControlFlowNode
{
    /// <summary>
    /// Not marked required, so a loop built from the constructor alone leaves this null;
    /// MaxIterations still caps repetition.
    /// </summary>
    public string WhilePath { get; init; }
}
