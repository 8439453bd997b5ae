using Robotico.Result;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BriveRel.Interpretation;

namespace BriveRel;

/// <summary>
/// Replays history into state and picks next commands; holds no state between calls.
/// </summary>
public static class WorkflowInterpreter
{
    /// <summary>
    /// Rehydrates instance state by deterministically folding durable workflow history.
    /// </summary>
    /// <param name="definition">Immutable workflow definition used during replay.</param>
    /// <param name="history">Ordered history events of a single workflow instance.</param>
    /// <param name="nodeIndex">Optional pre-built node index for repeated replay.</param>
    /// <returns>Rehydrated interpreter state suitable for command evaluation.</returns>
    public static InterpreterState Replay(
        WorkflowDefinition definition,
        ReadOnlySpan<HistoryEvent> history,
        IReadOnlyDictionary<string, ControlFlowNode>? nodeIndex = null)
    {
        // Throwing wrapper over TryReplay; the exception message joins the error code and message.
        var result = TryReplay(definition, history, nodeIndex);
        if (result.IsError(out var error))
        {
            throw new InvalidOperationException(error.Code + ": " + error.Message);
        }

        return result.GetValue();
    }

    /// <summary>
    /// Rehydrates instance state and returns typed replay failures without exceptions.
    /// </summary>
    /// <param name="definition">Immutable workflow definition used during replay.</param>
    /// <param name="history">Ordered history events of a single workflow instance.</param>
    /// <param name="nodeIndex">Optional pre-built node index for repeated replay.</param>
    /// <returns>Successful state or a typed replay error.</returns>
    public static Result<InterpreterState> TryReplay(
        WorkflowDefinition definition,
        ReadOnlySpan<HistoryEvent> history,
        IReadOnlyDictionary<string, ControlFlowNode>? nodeIndex = null)
    {
        ArgumentNullException.ThrowIfNull(definition);
        // Replay is always a fold from InterpreterState.Empty, so results depend only on
        // definition and history order.
        return TryApplyEvents(InterpreterState.Empty, definition, history, nodeIndex);
    }

    /// <summary>
    /// Applies a batch of persisted events to an existing interpreter state.
    /// </summary>
    /// <param name="state">Existing folded state.</param>
    /// <param name="definition">Definition used to resolve nodes and guards.</param>
    /// <param name="events">Ordered events to apply.</param>
    /// <param name="nodeIndex">Optional pre-built node index.</param>
    /// <returns>Rehydrated state or a typed replay error.</returns>
    public static Result<InterpreterState> TryApplyEvents(
        InterpreterState state,
        WorkflowDefinition definition,
        ReadOnlySpan<HistoryEvent> events,
        IReadOnlyDictionary<string, ControlFlowNode>? nodeIndex = null)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(definition);

        // Passing a cached index avoids rebuilding it on every call; it must come from the same
        // definition.Root or lookups may resolve to wrong nodes.
        var index = nodeIndex ?? NodeIndexBuilder.Build(definition.Root);
        var current = state;

        // Events apply strictly in order; an empty span returns the input state unchanged.
        foreach (var historyEvent in events)
        {
            var applyResult = EventApplierRegistry.Apply(current, definition, index, historyEvent);
            if (applyResult.IsError(out var applyError))
            {
                // Stops at the first failing event and returns its error; later events are not
                // applied and no partial state is returned.
                return applyResult;
            }

            current = applyResult.GetValue();
        }

        return Result.Success(current);
    }

    /// <summary>
    /// Evaluates the next workflow command for the current state.
    /// </summary>
    /// <param name="definition">Existing WorkflowDefinition.</param>
    /// <param name="state">Current InterpreterState.</param>
    /// <param name="nodeIndex">Optional pre-built node index.</param>
    /// <returns>A workflow command to execute next.</returns>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static WorkflowCommand EvaluateNextCommand(
        WorkflowDefinition definition,
        InterpreterState state,
        IReadOnlyDictionary<string, ControlFlowNode>? nodeIndex = null)
    {
        var commands = EvaluateNextCommands(definition, state, nodeIndex);
        // An empty command list becomes a single NoOp tagged "empty", so callers always get a
        // command.
        return commands.Count > 0 ? commands[0] : new NoOpCommand { NodeRef = "empty" };
    }

    public static IReadOnlyList<WorkflowCommand> EvaluateNextCommands(
        WorkflowDefinition definition,
        InterpreterState state,
        IReadOnlyDictionary<string, ControlFlowNode>? nodeIndex = null)
    {
        ArgumentNullException.ThrowIfNull(definition);

        // Order matters: terminal, pending and waiting states yield a NoOp before any node
        // resolution, so the index is never built for them.
        if (IsTerminal(state.Status))
        {
            return [new NoOpCommand { NodeRef = "terminal" }];
        }

        if (state.Status == WorkflowInstanceStatus.Pending)
        {
            return [new NoOpCommand { NodeRef = "pending" }];
        }

        if (state.HasExternalWait)
        {
            return [new NoOpCommand { NodeRef = "waiting" }];
        }

        // Built only after the early exits above, so idle states skip this cost.
        var index = nodeIndex ?? NodeIndexBuilder.Build(definition.Root);

        // No remaining frames while running means the workflow has finished; output defaults to
        // "{}" when none was recorded.
        if (state.Frames.Count == 0 && state.Status == WorkflowInstanceStatus.Running && !state.HasExternalWait)
        {
            return [new CompleteWorkflowCommand { NodeRef = "done", OutputJson = state.OutputJson ?? "{}" }];
        }

        // A node that cannot be resolved is also treated as completion, with the same "{}"
        // default.
        var current = GraphNavigator.ResolveCurrentNode(definition.Root, index, state);
        if (current is null)
        {
            return [new CompleteWorkflowCommand { NodeRef = "done", OutputJson = state.OutputJson ?? "{}" }];
        }

        return NodeEvaluatorRegistry.Evaluate(current, definition, state, index);
    }

    public static Dictionary<string, ControlFlowNode> BuildNodeIndex(ControlFlowNode root)
        => NodeIndexBuilder.Build(root);

    public static Result<IReadOnlyList<HistoryEvent>> TryMapCommandToEvents(
        WorkflowCommand command,
        DateTimeOffset recordedAt) =>
        CommandEventMapperRegistry.Map(command, recordedAt);

    /// <summary>
    /// Maps a batch of commands with one shared recording timestamp.
    /// </summary>
    public static Result<IReadOnlyList<HistoryEvent>> TryMapCommandsToEvents(
        IReadOnlyList<WorkflowCommand> commands,
        DateTimeOffset recordedAt) =>
        CommandEventMapperRegistry.MapAll(commands, recordedAt);

    /// <summary>
    /// Determines whether a workflow status represents a terminal execution outcome.
    /// </summary>
    /// <param name="status">The workflow status to evaluate.</param>
    /// <returns>True when the status is Completed, Failed, Cancelled, or Compensated; otherwise false.</returns>
    public static bool IsTerminal(WorkflowInstanceStatus status) =>
        status is WorkflowInstanceStatus.Completed
            or WorkflowInstanceStatus.Failed
            or WorkflowInstanceStatus.Canceled
            or WorkflowInstanceStatus.Compensated;
}
