/*
 * Evaluates a choice node in two passes. Before a case is recorded, it emits a select command
 * naming the chosen case (empty for the default), or a fail command if selection errors. Once
 * state holds the recorded case, it resolves that branch and evaluates the branch node in the
 * choice's place.
 */
using System.Collections.Generic;

namespace BriveRel.Interpretation;

/// <summary>Selects a choice branch and delegates to the inner node evaluator.</summary>
internal sealed class ChoiceNodeEvaluator : INodeEvaluator
{
    public IReadOnlyList<WorkflowCommand> Evaluate(
        ControlFlowNode node,
        WorkflowDefinition definition,
        InterpreterState state,
        IReadOnlyDictionary<string, ControlFlowNode> nodeIndex)
    {
        var choice = (ChoiceNode)node;

        // Once a case is recorded, Select is not run again, so the branch stays fixed even if the
        // output JSON changes afterwards.
        if (state.SelectedChoiceCase is not null)
        {
            var branch = ChoiceCaseSelector.ResolveBranch(choice, state.SelectedChoiceCase);
            if (branch is null)
            {
                return Fail(choice.NodeRef, "Selected choice case is not in the definition.");
            }

            return NodeEvaluatorRegistry.Evaluate(branch, definition, state, nodeIndex);
        }

        var selection = ChoiceCaseSelector.Select(choice, state);
        if (selection.IsError(out var error))
        {
            return new[]
            {
                new FailWorkflowCommand
                {
                    NodeRef = choice.NodeRef,
                    ErrorCode = error!.Code,
                    ErrorMessage = error.Message
                }
            };
        }

        return new[]
        {
            new SelectChoiceCommand
            {
                NodeRef = choice.NodeRef,
                CaseName = selection.GetValue()
            }
        };
    }

    /// <summary>
    /// A recorded case that no longer exists in the definition is reported with the
    /// interpreter-invariant code.
    /// </summary>
    private static IReadOnlyList<WorkflowCommand> Fail(string nodeRef, string message)
    {
        return new[]
        {
            new FailWorkflowCommand
            {
                NodeRef = nodeRef,
                ErrorCode = BriveRelErrors.InterpreterInvariant,
                ErrorMessage = message
            }
        };
    }
}
