namespace BriveRel;

/// <summary>
/// A single frame on the interpreter resume stack. The tuple order is a
/// fixed requirement of the definition graph.
/// </summary>
/// <param name="NodeRef">Identifier of the current node within its definition.</param>
/// <param name="ChildIndex">Index of the active child edge being executed.</param>
/// <param name="ForkId">
/// Identifier of the owning split node. An empty string marks a non-parallel
/// frame.
/// </param>
/// <param name="ParallelBranchIndex">
/// Zero-based index of the parallel branch. <c>-1</c> marks a non-parallel
/// frame.
/// </param>
public sealed record InterpreterFrame(string NodeRef, int ChildIndex, string ForkId, int ParallelBranchIndex);
