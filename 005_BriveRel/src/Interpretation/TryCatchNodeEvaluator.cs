/*
 * Delegates to the catch branch when the state is marked InCatch and to the try branch otherwise;
 * the node itself emits no command.
 */
namespace BriveRel.Interpretation;

internal sealed class TryCatchNodeEvaluator : INodeEvaluator
{
    public IReadOnlyList<WorkflowCommand> Evaluate(ControlFlowNode node, WorkflowDefinition definition, InterpreterState state, IReadOnlyDictionary<string, ControlFlowNode> nodeIndex)
    {
        var tryCatch = (TryCatchNode)node;
        return NodeEvaluatorRegistry.Evaluate(state.InCatch ? tryCatch.Catch : tryCatch.Try, definition, state, nodeIndex);
    }
}
