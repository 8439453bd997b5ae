using System;

namespace BriveRel;

/// <summary>
/// Every command names the workflow node that issued it, and the required modifier makes an object
/// initializer without NodeRef fail to compile.
/// </summary>
public abstract record WorkflowCommand
{
    public required string NodeRef { get; init; }
}

/// <summary>
/// Initiates a rollback of the completed side-effectful steps of a saga scope.
/// </summary>
public sealed record StartCompensationCommand : WorkflowCommand
{
    public required string SagaScopeId { get; init; }
}

/// <summary>
/// Action that schedules a durable timer or cron sleep.
/// </summary>
public sealed record StartTimerCommand : WorkflowCommand
{
    public required string TimerId { get; init; }
    /// <summary>
    /// Duration is required even when CronExpression is set, so callers must always supply a value.
    /// </summary>
    public required TimeSpan Duration { get; init; }
    
    /// <summary>
    /// Optional cron expression to target a wall-clock time instead of a relative duration.
    /// </summary>
    public string? CronExpression { get; init; }
}

/// <summary>
/// Action that suspends the workflow execution and waits for an external named event.
/// </summary>
public sealed record WaitForSignalCommand : WorkflowCommand
{
    /// <summary>
    /// The name an external event must carry to resume this wait.
    /// </summary>
    public required string SignalName { get; init; }
}
