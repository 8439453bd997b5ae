/*
 * Emits a start-timer command with the node's duration and a newly generated timer id, so each
 * evaluation yields a different id.
 */
namespace BriveRel.Interpretation;

internal sealed class TimerWaitNodeEvaluator : INodeEvaluator
{
    public IReadOnlyList<WorkflowCommand> Evaluate(ControlFlowNode node, WorkflowDefinition definition, InterpreterState state, IReadOnlyDictionary<string, ControlFlowNode> nodeIndex)
    {
        var wait = (TimerWaitNode)node;
        return [new StartTimerCommand { NodeRef = wait.NodeRef, TimerId = CommandIdentity.NewId(), Duration = wait.Duration }];
    }
}
