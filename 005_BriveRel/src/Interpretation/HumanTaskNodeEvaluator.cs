/*
 * Turns a human task node into one CreateHumanTaskCommand carrying the node's ref and task name,
 * with a task id newly drawn on every evaluation.
 */
namespace BriveRel.Interpretation;

internal sealed class HumanTaskNodeEvaluator : INodeEvaluator
{
    public IReadOnlyList<WorkflowCommand> Evaluate(
        ControlFlowNode node,
        WorkflowDefinition definition,
        InterpreterState state,
        IReadOnlyDictionary<string, ControlFlowNode> nodeIndex)
    {
        var human = (HumanTaskNode)node;
        return new[]
        {
            new CreateHumanTaskCommand
            {
                NodeRef = human.NodeRef,
                TaskId = CommandIdentity.NewId(),
                TaskName = human.TaskName
            }
        };
    }
}
