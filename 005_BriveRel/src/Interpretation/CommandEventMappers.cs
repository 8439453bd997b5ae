/*
 * Turns each workflow command emitted by the evaluators into the history event that records it,
 * with one mapper class per command kind behind the shared ICommandEventMapper interface. Every
 * mapper casts the command to its concrete type, copies that command's payload fields onto a new
 * event and stamps the supplied recordedAt time. The mappers leave Revision at 0 and do not copy
 * the command's NodeRef onto any event.
 */
namespace BriveRel.Interpretation;

internal interface ICommandEventMapper
{
    /// <summary>
    /// recordedAt becomes the event's RecordedAt unchanged; no mapper reads a clock of its own.
    /// </summary>
    HistoryEvent Map(WorkflowCommand command, DateTimeOffset recordedAt);
}

internal static class CommandEventMappers
{
    internal sealed class ScheduleActivityCommandMapper : ICommandEventMapper
    {
        public HistoryEvent Map(WorkflowCommand command, DateTimeOffset recordedAt)
        {
            // The cast throws InvalidCastException if a mapper receives a command of another kind,
            // so each mapper must only be given the command type it names.
            var commandTyped = (ScheduleActivityCommand)command;
            return new ActivityScheduledEvent { Revision = 0, RecordedAt = recordedAt, ActivityName = commandTyped.ActivityName, InvocationId = commandTyped.InvocationId, InputJson = commandTyped.InputJson };
        }
    }

    internal sealed class StartTimerCommandMapper : ICommandEventMapper
    {
        public HistoryEvent Map(WorkflowCommand command, DateTimeOffset recordedAt)
        {
            var commandTyped = (StartTimerCommand)command;
            // TimerId is the id generated by the timer evaluator. A later fired or canceled event
            // must carry this same id, because WaitIndex matches it against the pending timer.
            return new TimerStartedEvent { Revision = 0, RecordedAt = recordedAt, TimerId = commandTyped.TimerId, Duration = commandTyped.Duration };
        }
    }

    internal sealed class CreateHumanTaskCommandMapper : ICommandEventMapper
    {
        public HistoryEvent Map(WorkflowCommand command, DateTimeOffset recordedAt)
        {
            var commandTyped = (CreateHumanTaskCommand)command;
            return new HumanTaskCreatedEvent { Revision = 0, RecordedAt = recordedAt, TaskId = commandTyped.TaskId, TaskName = commandTyped.TaskName };
        }
    }

    internal sealed class SelectChoiceCommandMapper : ICommandEventMapper
    {
        public HistoryEvent Map(WorkflowCommand command, DateTimeOffset recordedAt)
        {
            var commandTyped = (SelectChoiceCommand)command;
            // Only the chosen case name reaches the event.
            return new ChoiceSelectedEvent { Revision = 0, RecordedAt = recordedAt, CaseName = commandTyped.CaseName };
        }
    }

    internal sealed class WaitForSignalCommandMapper : ICommandEventMapper
    {
        public HistoryEvent Map(WorkflowCommand command, DateTimeOffset recordedAt)
        {
            var commandTyped = (WaitForSignalCommand)command;
            return new SignalWaitStartedEvent { Revision = 0, RecordedAt = recordedAt, SignalName = commandTyped.SignalName };
        }
    }

    internal sealed class ForkParallelCommandMapper : ICommandEventMapper
    {
        public HistoryEvent Map(WorkflowCommand command, DateTimeOffset recordedAt)
        {
            var commandTyped = (ForkParallelCommand)command;
            // BranchCount and BranchNodeRefs are copied from the command as given. ForkId links
            // this event to the later ParallelJoinEvent, which carries the same id.
            return new ParallelForkEvent { Revision = 0, RecordedAt = recordedAt, ForkId = commandTyped.ForkId, BranchCount = commandTyped.BranchCount, BranchNodeRefs = commandTyped.BranchNodeRefs };
        }
    }

    internal sealed class JoinParallelCommandMapper : ICommandEventMapper
    {
        public HistoryEvent Map(WorkflowCommand command, DateTimeOffset recordedAt)
        {
            var commandTyped = (JoinParallelCommand)command;
            return new ParallelJoinEvent { Revision = 0, RecordedAt = recordedAt, ForkId = commandTyped.ForkId };
        }
    }

    internal sealed class RecordLoopIterationCommandMapper : ICommandEventMapper
    {
        public HistoryEvent Map(WorkflowCommand command, DateTimeOffset recordedAt)
        {
            var commandTyped = (RecordLoopIterationCommand)command;
            // The iteration counter and the Continue flag are stored together on one event.
            return new LoopIterationEvent { Revision = 0, RecordedAt = recordedAt, Iteration = commandTyped.Iteration, Continue = commandTyped.Continue };
        }
    }

    internal sealed class CompleteWorkflowCommandMapper : ICommandEventMapper
    {
        public HistoryEvent Map(WorkflowCommand command, DateTimeOffset recordedAt)
        {
            var commandTyped = (CompleteWorkflowCommand)command;
            return new WorkflowCompletedEvent { Revision = 0, RecordedAt = recordedAt, OutputJson = commandTyped.OutputJson };
        }
    }

    internal sealed class FailWorkflowCommandMapper : ICommandEventMapper
    {
        public HistoryEvent Map(WorkflowCommand command, DateTimeOffset recordedAt)
        {
            var commandTyped = (FailWorkflowCommand)command;
            // Both the error code and the message are copied verbatim from the command.
            return new WorkflowFailedEvent { Revision = 0, RecordedAt = recordedAt, ErrorCode = commandTyped.ErrorCode, ErrorMessage = commandTyped.ErrorMessage };
        }
    }

    internal sealed class StartCompensationCommandMapper : ICommandEventMapper
    {
        public HistoryEvent Map(WorkflowCommand command, DateTimeOffset recordedAt)
        {
            var commandTyped = (StartCompensationCommand)command;
            // Only the saga scope identifier is recorded.
            return new CompensationStartedEvent { Revision = 0, RecordedAt = recordedAt, SagaScopeId = commandTyped.SagaScopeId };
        }
    }
}
