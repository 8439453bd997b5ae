namespace BriveRel;

/// <summary>Ordered execution of child nodes.</summary>
public sealed record SequenceNode(IReadOnlyList<ControlFlowNode> Children) : ControlFlowNode;
