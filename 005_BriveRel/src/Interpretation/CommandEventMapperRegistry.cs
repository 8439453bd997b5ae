/*
 * Converts interpreter commands into history events for a given recorded-at time. Each command
 * first passes through a cron stamping step, which replaces a timer that carries a cron expression
 * with a plain timer whose duration is computed from the recorded time. The stamped command is
 * then mapped by the mapper registered for its exact runtime type. No-op commands produce no
 * events, and any stamping or lookup failure aborts with an error.
 */
using Robotico.Result.Errors;
using Robotico.Result;
using System;
using System.Collections.Generic;

namespace BriveRel.Interpretation;

/// <summary>Maps workflow commands to history events through configured mapper implementations.</summary>
internal static class CommandEventMapperRegistry
{
    private static readonly IReadOnlyList<HistoryEvent> NoEvents = Array.Empty<HistoryEvent>();

    /// <summary>
    /// Lookup uses the exact runtime type, so a subclass of a listed command finds no mapper and
    /// yields the unknown-kind error; a new command type needs an entry here.
    /// </summary>
    private static readonly Dictionary<Type, ICommandEventMapper> Mappers =
        new()
        {
            [typeof(ScheduleActivityCommand)] = new CommandEventMappers.ScheduleActivityCommandMapper(),
            [typeof(StartTimerCommand)] = new CommandEventMappers.StartTimerCommandMapper(),
            [typeof(CreateHumanTaskCommand)] = new CommandEventMappers.CreateHumanTaskCommandMapper(),
            [typeof(SelectChoiceCommand)] = new CommandEventMappers.SelectChoiceCommandMapper(),
            [typeof(WaitForSignalCommand)] = new CommandEventMappers.WaitForSignalCommandMapper(),
            [typeof(ForkParallelCommand)] = new CommandEventMappers.ForkParallelCommandMapper(),
            [typeof(JoinParallelCommand)] = new CommandEventMappers.JoinParallelCommandMapper(),
            [typeof(RecordLoopIterationCommand)] = new CommandEventMappers.RecordLoopIterationCommandMapper(),
            [typeof(CompleteWorkflowCommand)] = new CommandEventMappers.CompleteWorkflowCommandMapper(),
            [typeof(FailWorkflowCommand)] = new CommandEventMappers.FailWorkflowCommandMapper(),
            [typeof(StartCompensationCommand)] = new CommandEventMappers.StartCompensationCommandMapper()
        };

    internal static Result<IReadOnlyList<HistoryEvent>> Map(
        WorkflowCommand command,
        DateTimeOffset recordedAt)
    {
        ArgumentNullException.ThrowIfNull(command);

        // The no-op check runs before stamping and lookup, so no-ops need no mapper entry.
        if (command is NoOpCommand)
        {
            return Result.Success<IReadOnlyList<HistoryEvent>>(NoEvents);
        }

        var stamped = StampCron(command, recordedAt);
        if (stamped.IsError(out var stampError))
        {
            return Result.Error<IReadOnlyList<HistoryEvent>>(stampError!);
        }

        var resolved = stamped.GetValue();
        if (!Mappers.TryGetValue(resolved.GetType(), out var mapper))
        {
            return Result.Error<IReadOnlyList<HistoryEvent>>(
                new SimpleError(
                    $"Unknown workflow command kind '{resolved.GetType().Name}'.",
                    BriveRelErrors.InterpreterInvariant,
                    ErrorSeverity.Critical));
        }

        // Each mapper yields one event per command.
        return Result.Success<IReadOnlyList<HistoryEvent>>(new[] { mapper.Map(resolved, recordedAt) });
    }

    internal static Result<IReadOnlyList<HistoryEvent>> MapAll(
        IReadOnlyList<WorkflowCommand> commands,
        DateTimeOffset recordedAt)
    {
        ArgumentNullException.ThrowIfNull(commands);

        // MapAll is all-or-nothing: the first failing command returns an error and discards the
        // events already built for earlier commands.
        var events = new List<HistoryEvent>(commands.Count);

        foreach (var command in commands)
        {
            if (command is NoOpCommand)
            {
                continue;
            }

            var stamped = StampCron(command, recordedAt);
            if (stamped.IsError(out var stampError))
            {
                return Result.Error<IReadOnlyList<HistoryEvent>>(stampError!);
            }

            var resolved = stamped.GetValue();
            if (!Mappers.TryGetValue(resolved.GetType(), out var mapper))
            {
                return Result.Error<IReadOnlyList<HistoryEvent>>(
                    new SimpleError(
                        $"Unknown workflow command kind '{resolved.GetType().Name}'.",
                        BriveRelErrors.InterpreterInvariant,
                        ErrorSeverity.Critical));
            }

            events.Add(mapper.Map(resolved, recordedAt));
        }

        return Result.Success<IReadOnlyList<HistoryEvent>>(events);
    }

    private static Result<WorkflowCommand> StampCron(WorkflowCommand command, DateTimeOffset recordedAt)
    {
        // Only a timer whose cron expression is non-null and not whitespace is rewritten; every
        // other command, including a timer with a blank expression, passes through unchanged.
        if (command is not StartTimerCommand { CronExpression: not null } timer
            || string.IsNullOrWhiteSpace(timer.CronExpression))
        {
            return Result.Success(command);
        }

        // Example: with expression "0 * * * *" and recordedAt 10:15:30, the delay is 44 minutes 30
        // seconds, landing on 11:00:00.
        var delay = CronSchedule.DelayUntilNext(timer.CronExpression, recordedAt);
        if (delay.IsError(out var error))
        {
            return Result.Error<WorkflowCommand>(error!);
        }

        // Clearing CronExpression makes the returned timer a plain one-shot timer for the mapper,
        // and the record copy leaves the incoming command untouched.
        return Result.Success<WorkflowCommand>(timer with
        {
            Duration = delay.GetValue(),
            CronExpression = null
        });
    }
}
