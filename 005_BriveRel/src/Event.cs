/*
 * Immutable history records for a timer's lifecycle and for the end of a workflow, each with
 * required init-only properties that must be set when the record is created.
 */
using System;

namespace BriveRel;

public sealed record TimerStartedEvent : HistoryEvent
{
    /// <summary>
    /// A timer's started, fired and canceled records are linked by sharing this TimerId.
    /// </summary>
    public required string TimerId { get; init; }
    public required TimeSpan Duration { get; init; }
}

public sealed record TimerFiredEvent : HistoryEvent
{
    public required string TimerId { get; init; }
}

public sealed record TimerCanceledEvent : HistoryEvent
{
    public required string TimerId { get; init; }
}

public sealed record WorkflowCompletedEvent : HistoryEvent
{
    public required string OutputJson { get; init; }
}

public sealed record WorkflowCanceledEvent : HistoryEvent
{
    public required string Reason { get; init; }
}
