namespace BriveRel;

/// <summary>Execute branches concurrently and join when all complete.</summary>
public sealed record ParallelNode(IReadOnlyList<ControlFlowNode> Branches) : ControlFlowNode;
