/*
 * Contract for turning one control-flow node and current state into commands.
 */
namespace BriveRel.Interpretation;

internal interface INodeEvaluator
{
    IReadOnlyList<WorkflowCommand> Evaluate(ControlFlowNode node, WorkflowDefinition definition, InterpreterState state, IReadOnlyDictionary<string, ControlFlowNode> nodeIndex);
}
