/*
 * Decides the commands for a parallel node from the current fork state. It completes at once when
 * there are no branches, and forks and evaluates every branch when no fork is active. It joins
 * once all branch work has finished; otherwise it re-evaluates the branches to keep waiting.
 */
namespace BriveRel.Interpretation;

internal sealed class ParallelNodeEvaluator : INodeEvaluator
{
    public IReadOnlyList<WorkflowCommand> Evaluate(ControlFlowNode node, WorkflowDefinition definition, InterpreterState state, IReadOnlyDictionary<string, ControlFlowNode> nodeIndex)
    {
        var parallel = (ParallelNode)node;
        if (parallel.Branches.Count == 0)
        {
            return [new CompleteWorkflowCommand { NodeRef = parallel.NodeRef, OutputJson = state.OutputJson ?? "{}" }];
        }
        if (state.ActiveForkId is null)
        {
            var commands = new List<WorkflowCommand> { new ForkParallelCommand { NodeRef = parallel.NodeRef, ForkId = CommandIdentity.NewId(), BranchCount = parallel.Branches.Count } };
            // Each branch is evaluated against the same state, and its commands follow the fork
            // command in branch order.
            foreach (var branch in parallel.Branches)
            {
                commands.AddRange(NodeEvaluatorRegistry.Evaluate(branch, definition, state, nodeIndex));
            }
            return commands;
        }
        // Example: with three branches and three completed fork invocations, a join is emitted
        // only if neither the pending list nor the single pending invocation is set. Any pending
        // invocation keeps the node waiting.
        if (state.CompletedForkInvocationIds.Count >= state.ParallelBranchCount && state.PendingInvocationIds.Count == 0 && state.PendingInvocationId is null)
        {
            return [new JoinParallelCommand { NodeRef = parallel.NodeRef, ForkId = state.ActiveForkId }];
        }
        var waitCommands = new List<WorkflowCommand>();
        foreach (var branch in parallel.Branches)
        {
            waitCommands.AddRange(NodeEvaluatorRegistry.Evaluate(branch, definition, state, nodeIndex));
        }
        return waitCommands;
    }
}
