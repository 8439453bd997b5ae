/*
 * Decides on each visit to a loop node whether to stop it, record a finished iteration or run its
 * body. The checks are ordered: a false while condition on first entry, then a pending iteration
 * record after the body has run once, then the iteration cap. Only if none applies is the body
 * evaluated with the current state. A loop that is the definition's root completes the workflow
 * instead of recording a stop.
 */
namespace BriveRel.Interpretation;

internal sealed class LoopNodeEvaluator : INodeEvaluator
{
    public IReadOnlyList<WorkflowCommand> Evaluate(
        ControlFlowNode node,
        WorkflowDefinition definition,
        InterpreterState state,
        IReadOnlyDictionary<string, ControlFlowNode> nodeIndex)
    {
        var loop = (LoopNode)node;

        if (!state.LoopAwaitingIterationRecord &&
            state.LoopIteration == 0 &&
            !string.IsNullOrWhiteSpace(loop.WhilePath) &&
            !JsonSelector.IsTruthy(state, loop.WhilePath))
        {
            if (definition.Root.NodeRef == loop.NodeRef)
            {
                return new[]
                {
                    new CompleteWorkflowCommand
                    {
                        NodeRef = loop.NodeRef,
                        OutputJson = state.OutputJson ?? "{}"
                    }
                };
            }

            return new[]
            {
                new RecordLoopIterationCommand
                {
                    NodeRef = loop.NodeRef,
                    Iteration = 0,
                    Continue = false
                }
            };
        }

        if (state.LoopAwaitingIterationRecord)
        {
            // Example: MaxIterations 3 with LoopIteration 2 records iteration 3 with Continue
            // false; from LoopIteration 0 it records 1 and continues while the condition holds.
            var iteration = state.LoopIteration + 1;
            return new[]
            {
                new RecordLoopIterationCommand
                {
                    NodeRef = loop.NodeRef,
                    Iteration = iteration,
                    Continue = iteration < loop.MaxIterations &&
                               (string.IsNullOrWhiteSpace(loop.WhilePath) ||
                                JsonSelector.IsTruthy(state, loop.WhilePath))
                }
            };
        }

        // This also stops a loop whose MaxIterations is 0 or less before its body ever runs.
        if (state.LoopIteration >= loop.MaxIterations)
        {
            if (definition.Root.NodeRef == loop.NodeRef)
            {
                return new[]
                {
                    new CompleteWorkflowCommand
                    {
                        NodeRef = loop.NodeRef,
                        OutputJson = state.OutputJson ?? "{}"
                    }
                };
            }

            return new[]
            {
                new RecordLoopIterationCommand
                {
                    NodeRef = loop.NodeRef,
                    Iteration = state.LoopIteration,
                    Continue = false
                }
            };
        }

        return NodeEvaluatorRegistry.Evaluate(loop.Body, definition, state, nodeIndex);
    }
}
