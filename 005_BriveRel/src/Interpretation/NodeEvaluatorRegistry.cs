/*
 * Dispatches a node to the evaluator for its kind, using one shared evaluator instance per node
 * type held in a table built once. Lookup uses the node's exact runtime type, so a type derived
 * from a listed kind is not found.
 */
namespace BriveRel.Interpretation;

internal static class NodeEvaluatorRegistry
{
    /// <summary>
    /// Twelve kinds are listed; the inclusive and loop evaluators call back into Evaluate for their
    /// branches and body.
    /// </summary>
    private static readonly Dictionary<Type, INodeEvaluator> Evaluators = new()
    {
        [typeof(ActivityNode)] = new ActivityNodeEvaluator(),
        [typeof(TimerWaitNode)] = new TimerWaitNodeEvaluator(),
        [typeof(CronWaitNode)] = new CronWaitNodeEvaluator(),
        [typeof(InclusiveNode)] = new InclusiveNodeEvaluator(),
        [typeof(SignalWaitNode)] = new SignalWaitNodeEvaluator(),
        [typeof(HumanTaskNode)] = new HumanTaskNodeEvaluator(),
        [typeof(SequenceNode)] = new SequenceNodeEvaluator(),
        [typeof(ChoiceNode)] = new ChoiceNodeEvaluator(),
        [typeof(ParallelNode)] = new ParallelNodeEvaluator(),
        [typeof(LoopNode)] = new LoopNodeEvaluator(),
        [typeof(CompensationScopeNode)] = new CompensationScopeNodeEvaluator(),
        [typeof(TryCatchNode)] = new TryCatchNodeEvaluator()
    };

    internal static IReadOnlyList<WorkflowCommand> Evaluate(
        ControlFlowNode node,
        WorkflowDefinition definition,
        InterpreterState state,
        IReadOnlyDictionary<string, ControlFlowNode> nodeIndex)
    {
        // An unlisted kind yields a FailWorkflowCommand naming the type, so a bad definition ends
        // as a workflow failure.
        if (!Evaluators.TryGetValue(node.GetType(), out var evaluator))
        {
            return new[]
            {
                new FailWorkflowCommand
                {
                    NodeRef = node.NodeRef,
                    ErrorCode = BriveRelErrors.InvalidDefinition,
                    ErrorMessage = $"Unknown control-flow node kind '{node.GetType().Name}'."
                }
            };
        }

        return evaluator.Evaluate(node, definition, state, nodeIndex);
    }
}
