/*
 * Turns an activity node into exactly one command: a fail command carrying the resolver's error
 * code and message when the input mapping cannot be resolved against state, otherwise a schedule
 * command carrying the resolved input JSON.
 */
using System.Collections.Generic;

namespace BriveRel.Interpretation;

/// <summary>Emits <c>ScheduleActivityCommand</c> or a fail command when input resolution errors.</summary>
internal sealed class ActivityNodeEvaluator : INodeEvaluator
{
    public IReadOnlyList<WorkflowCommand> Evaluate(
        ControlFlowNode node,
        WorkflowDefinition definition,
        InterpreterState state,
        IReadOnlyDictionary<string, ControlFlowNode> nodeIndex)
    {
        var activity = (ActivityNode)node;
        var resolved = ActivityInputResolver.Resolve(state, activity.InputMapping);
        if (resolved.IsError(out var error))
        {
            return new[]
            {
                new FailWorkflowCommand
                {
                    NodeRef = activity.NodeRef,
                    ErrorCode = error!.Code,
                    ErrorMessage = error.Message
                }
            };
        }

        return new[]
        {
            new ScheduleActivityCommand
            {
                NodeRef = activity.NodeRef,
                ActivityName = activity.ActivityName,
                InvocationId = CommandIdentity.NewId(),
                InputJson = resolved.GetValue()
            }
        };
    }
}
