using System;
using System.Collections.Generic;

namespace BriveRel.Interpretation;

/// <summary>Schedules the next cron firing as a timer (one-minute granularity) for a <see cref="CronWaitNode"/>.</summary>
internal sealed class CronWaitNodeEvaluator : INodeEvaluator
{
    public IReadOnlyList<WorkflowCommand> Evaluate(
        ControlFlowNode node,
        WorkflowDefinition definition,
        InterpreterState state,
        IReadOnlyDictionary<string, ControlFlowNode> nodeIndex)
    {
        var cron = (CronWaitNode)node;

        // Only the field count is validated here; unmatchable values surface later, when the timer
        // is stamped.
        if (!CronSchedule.IsWellFormed(cron.Expression))
        {
            return new[]
            {
                new FailWorkflowCommand
                {
                    NodeRef = cron.NodeRef,
                    ErrorCode = BriveRelErrors.InvalidDefinition,
                    ErrorMessage = "Cron expression must be 5 Unix fields (minute hour day-of-month month day-of-week)."
                }
            };
        }

        // The interpreter has no clock; it records a placeholder delay and a marker. The host resolves
        // the next firing on drain (CommandEventMapperRegistry.StampCron) using the host-provided now.
        return new[]
        {
            new StartTimerCommand
            {
                NodeRef = cron.NodeRef,
                TimerId = CommandIdentity.NewId(),
                Duration = TimeSpan.FromSeconds(1),
                CronExpression = cron.Expression
            }
        };
    }
}
