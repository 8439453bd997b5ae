/*
 * Emits a single command to wait for the signal named on the node. It does not consult state, so a
 * repeated evaluation emits the same command again.
 */
namespace BriveRel.Interpretation;

internal sealed class SignalWaitNodeEvaluator : INodeEvaluator
{
    public IReadOnlyList<WorkflowCommand> Evaluate(ControlFlowNode node, WorkflowDefinition definition, InterpreterState state, IReadOnlyDictionary<string, ControlFlowNode> nodeIndex)
    {
        var wait = (SignalWaitNode)node;
        return [new WaitForSignalCommand { NodeRef = wait.NodeRef, SignalName = wait.SignalName }];
    }
}
