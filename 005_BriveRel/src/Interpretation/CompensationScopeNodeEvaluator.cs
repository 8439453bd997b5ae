/*
 * Evaluates a compensation scope in two phases. While the instance is not in the compensating
 * status, it emits a start-compensation command with a new saga scope id; once the instance is
 * compensating, it evaluates the scope's body node in the scope's place.
 */
using System.Collections.Generic;

namespace BriveRel.Interpretation;

/// <summary>Starts compensation and runs the body node handler.</summary>
internal sealed class CompensationScopeNodeEvaluator : INodeEvaluator
{
    public IReadOnlyList<WorkflowCommand> Evaluate(
        ControlFlowNode node,
        WorkflowDefinition definition,
        InterpreterState state,
        IReadOnlyDictionary<string, ControlFlowNode> nodeIndex)
    {
        var scope = (CompensationScopeNode)node;

        if (state.Status != WorkflowInstanceStatus.Compensating)
        {
            return new[]
            {
                new StartCompensationCommand
                {
                    NodeRef = scope.NodeRef,
                    SagaScopeId = CommandIdentity.NewId()
                }
            };
        }

        return NodeEvaluatorRegistry.Evaluate(scope.Body, definition, state, nodeIndex);
    }
}
