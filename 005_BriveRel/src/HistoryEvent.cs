using System.Text.Json.Serialization;

namespace BriveRel;

/// <summary>
/// Base type for persisted workflow history events.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "kind")]
[JsonDerivedType(typeof(WorkflowStartedEvent), "workflowStarted")]
[JsonDerivedType(typeof(ActivityScheduledEvent), "activityScheduled")]
[JsonDerivedType(typeof(ActivityCompletedEvent), "activityCompleted")]
[JsonDerivedType(typeof(ActivityFailedEvent), "activityFailed")]
[JsonDerivedType(typeof(TimerStartedEvent), "timerStarted")]
[JsonDerivedType(typeof(TimerFiredEvent), "timerFired")]
[JsonDerivedType(typeof(TimerCanceledEvent), "timerCanceled")]
[JsonDerivedType(typeof(SignalWaitStartedEvent), "signalWaitStarted")]
[JsonDerivedType(typeof(SignalReceivedEvent), "signalReceived")]
[JsonDerivedType(typeof(ChoiceSelectedEvent), "choiceSelected")]
[JsonDerivedType(typeof(LoopIterationEvent), "loopIteration")]
[JsonDerivedType(typeof(ParallelForkEvent), "parallelFork")]
[JsonDerivedType(typeof(ParallelJoinEvent), "parallelJoin")]
[JsonDerivedType(typeof(HumanTaskCreatedEvent), "humanTaskCreated")]
[JsonDerivedType(typeof(HumanTaskClaimedEvent), "humanTaskClaimed")]
[JsonDerivedType(typeof(HumanTaskCompletedEvent), "humanTaskCompleted")]
[JsonDerivedType(typeof(HumanTaskEscalatedEvent), "humanTaskEscalated")]
[JsonDerivedType(typeof(WorkflowVersionMigratedEvent), "workflowVersionMigrated")]
[JsonDerivedType(typeof(CompensationStartedEvent), "compensationStarted")]
[JsonDerivedType(typeof(WorkflowCompletedEvent), "workflowCompleted")]
[JsonDerivedType(typeof(WorkflowFailedEvent), "workflowFailed")]
[JsonDerivedType(typeof(WorkflowCanceledEvent), "workflowCanceled")]
[JsonDerivedType(typeof(WorkflowSnapshotEvent), "workflowSnapshot")]
public abstract record HistoryEvent
{
    /// <summary>
    /// Gets the monotonic event revision within the workflow stream.
    /// </summary>
    public required long Revision { get; init; }

    /// <summary>
    /// Gets when the event was appended.
    /// </summary>
    public required DateTimeOffset RecordedAt { get; init; }
}
