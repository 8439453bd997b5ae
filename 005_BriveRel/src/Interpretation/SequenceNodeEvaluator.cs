namespace BriveRel.Interpretation;

/// <summary>
/// Runs one child at a time, using the child index held in the innermost frame.
/// </summary>
internal sealed class SequenceNodeEvaluator : INodeEvaluator
{
    public IReadOnlyList<WorkflowCommand> Evaluate(ControlFlowNode node, WorkflowDefinition definition, InterpreterState state, IReadOnlyDictionary<string, ControlFlowNode> nodeIndex)
    {
        var sequence = (SequenceNode)node;
        if (sequence.Children.Count == 0)
        {
            return [new CompleteWorkflowCommand { NodeRef = sequence.NodeRef, OutputJson = state.OutputJson ?? "{}" }];
        }
        // With no frame of its own (no frames, or a loop / try / catch body under its parent's
        // frame), the sequence starts at the first child.
        var index = state.Frames.Count == 0 || state.Frames[^1].NodeRef != sequence.NodeRef ? 0 : state.Frames[^1].ChildIndex;
        // An index past the last child means every child has run, so the workflow completes.
        if (index >= sequence.Children.Count)
        {
            return [new CompleteWorkflowCommand { NodeRef = sequence.NodeRef, OutputJson = state.OutputJson ?? "{}" }];
        }
        return NodeEvaluatorRegistry.Evaluate(sequence.Children[index], definition, state, nodeIndex);
    }
}
