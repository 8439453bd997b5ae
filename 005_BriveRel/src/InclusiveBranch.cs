namespace BriveRel;

/// <summary>
/// A branch within an <see cref="InclusiveNode"/>: a
/// <see cref="ControlFlowNode"/> subtree paired with the variable-path
/// reference that gates it. Use <see langword="null"/> for the gating source
/// to indicate a statically unconditional branch.
/// </summary>
public sealed record InclusiveBranch(ControlFlowNode Branch, string? WhenPath);
