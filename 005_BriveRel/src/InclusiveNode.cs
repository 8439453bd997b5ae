namespace BriveRel;

/// <summary>
/// Inclusive gateway node that executes the subset of its branches for which the
/// named variable-path predicate holds and merges the surviving branches back
/// into a single downstream continuation. Sits alongside
/// <see cref="ChoiceNode"/> and <see cref="ParallelNode"/> on the existing
/// shared-state parallel family.
/// </summary>
/// <param name="Branches">Branch subtrees paired with their gating predicates.</param>
public sealed record InclusiveNode(IReadOnlyList<InclusiveBranch> Branches) : ControlFlowNode;
