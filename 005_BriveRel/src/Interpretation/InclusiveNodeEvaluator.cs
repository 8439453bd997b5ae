/*
 * Evaluates an inclusive split in two phases, chosen by ActiveForkId. With no fork active, it
 * selects every branch whose condition holds and emits one ForkParallelCommand naming them,
 * followed by the commands of each selected branch evaluated against the same state. Once a fork
 * is active, it emits a JoinParallelCommand when enough branch completions are recorded and
 * nothing is pending; otherwise it evaluates the live branches again.
 */
namespace BriveRel.Interpretation;

internal sealed class InclusiveNodeEvaluator : INodeEvaluator
{
    public IReadOnlyList<WorkflowCommand> Evaluate(
        ControlFlowNode node,
        WorkflowDefinition definition,
        InterpreterState state,
        IReadOnlyDictionary<string, ControlFlowNode> nodeIndex)
    {
        var inclusive = (InclusiveNode)node;

        if (state.ActiveForkId is null)
        {
            var matched = Match(inclusive, state);
            // A split with no matching branch fails the workflow as an invalid definition instead
            // of forking nothing.
            if (matched.Count == 0)
            {
                return new[]
                {
                    new FailWorkflowCommand
                    {
                        NodeRef = inclusive.NodeRef,
                        ErrorCode = BriveRelErrors.InvalidDefinition,
                        ErrorMessage = "Inclusive split matched zero branches."
                    }
                };
            }

            var matchedRefs = new List<string>();
            foreach (var branch in matched)
                matchedRefs.Add(branch.NodeRef);

            // The fork command comes first, ahead of the branch commands, with a fresh ForkId;
            // BranchCount is the number matched, not the number declared.
            var commands = new List<WorkflowCommand>
            {
                new ForkParallelCommand
                {
                    NodeRef = inclusive.NodeRef,
                    ForkId = CommandIdentity.NewId(),
                    BranchCount = matched.Count,
                    BranchNodeRefs = matchedRefs
                }
            };
            foreach (var branch in matched)
                commands.AddRange(NodeEvaluatorRegistry.Evaluate(branch, definition, state, nodeIndex));
            return commands;
        }

        // Completions are counted, not matched by ref, and both the pending list and the single
        // pending id must be empty before joining.
        var allRecorded = state.CompletedForkInvocationIds.Count >= state.ParallelBranchCount;
        var noPending = state.PendingInvocationIds.Count == 0 && state.PendingInvocationId is null;
        if (allRecorded && noPending)
        {
            return new[]
            {
                new JoinParallelCommand
                {
                    NodeRef = inclusive.NodeRef,
                    ForkId = state.ActiveForkId
                }
            };
        }

        var active = new List<WorkflowCommand>();
        foreach (var branch in LiveBranches(inclusive, state))
            active.AddRange(NodeEvaluatorRegistry.Evaluate(branch, definition, state, nodeIndex));
        return active;
    }

    private static List<ControlFlowNode> Match(InclusiveNode inclusive, InterpreterState state)
    {
        var matched = new List<ControlFlowNode>();
        foreach (var branch in inclusive.Branches)
        {
            // A branch without a condition always matches. Example: conditions "$.a" true, blank
            // and "$.b" false select the first two, so BranchCount is 2.
            if (string.IsNullOrWhiteSpace(branch.WhenPath) || JsonSelector.IsTruthy(state, branch.WhenPath))
                matched.Add(branch.Branch);
        }

        return matched;
    }

    private static IEnumerable<ControlFlowNode> LiveBranches(InclusiveNode inclusive, InterpreterState state)
    {
        // With no refs recorded for the fork, every declared branch counts as live.
        if (state.ActiveForkBranchRefs.Count == 0)
        {
            foreach (var branch in inclusive.Branches)
                yield return branch.Branch;
            yield break;
        }

        foreach (var branch in inclusive.Branches)
        {
            // Otherwise only branches whose ref the fork recorded, compared ordinally, are
            // evaluated again, in declaration order.
            if (state.ActiveForkBranchRefs.Contains(branch.Branch.NodeRef, StringComparer.Ordinal))
                yield return branch.Branch;
        }
    }
}
