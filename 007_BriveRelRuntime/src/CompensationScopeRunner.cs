/*
 * Decides whether a failed activity invocation belongs to the workflow's compensation scope and,
 * if it does, builds a command that schedules that scope's undo activity. There are two parallel
 * paths: one reads the event history list, and the other reads an InterpreterState snapshot. Both
 * find the scope with FindCompensationScope and check membership by collecting every activity name
 * under the scope body. Both then map the forward activity name through UndoFor and emit a
 * ScheduleActivityCommand whose input is the latest available output, falling back to the workflow
 * input and then "{}". The class holds no fields, so calls share no state.
 */
using System.Linq;

namespace BriveRel.Runtime;

/// <summary>Drives compensation flow when an activity fails inside a compensation scope.</summary>
public sealed class CompensationScopeRunner
{
    /// <summary>Returns true when the failed invocation is in an active compensation scope.</summary>
    public bool ShouldCompensate(
        WorkflowDefinition definition,
        IReadOnlyList<HistoryEvent> history,
        ActivityFailedEvent failedEvent)
    {
        // Null arguments throw here, before any history scan.
        ArgumentNullException.ThrowIfNull(definition);
        ArgumentNullException.ThrowIfNull(history);
        ArgumentNullException.ThrowIfNull(failedEvent);

        // Membership is reduced to whether the scope lookup succeeds, so every rejection inside
        // TryFindScopeForFailure yields false.
        CompensationScopeNode? scope = TryFindScopeForFailure(definition, history, failedEvent);
        return scope is not null;
    }

    /// <summary>Builds the ScheduleActivityCommand for the undo activity of the failed invocation.</summary>
    public Robotico.Result.Result<ScheduleActivityCommand> BuildCompensationCommand(
        WorkflowDefinition definition,
        IReadOnlyList<HistoryEvent> history,
        ActivityFailedEvent failedEvent)
    {
        // Repeats the same lookup as ShouldCompensate, so callers need not call it first; a
        // failure outside the scope becomes an error result rather than an exception.
        CompensationScopeNode? scope = TryFindScopeForFailure(definition, history, failedEvent);
        if (scope is null)
        {
            return Robotico.Result.Result.Error<ScheduleActivityCommand>(
                new Robotico.Result.Errors.SimpleError(
                    "Activity failure is not inside a compensation scope.",
                    "MWF_INTERPRETER_INVARIANT",
                    Robotico.Result.Errors.ErrorSeverity.Error,
                    null,
                    null));
        }

        // Compensation uses the forward activity name — that is what UndoFor matches on.
        string forwardName = FindScheduledEvent(history, failedEvent.InvocationId)?.ActivityName
            ?? failedEvent.InvocationId;

        // A non-null scope implies a scheduled event was found, so forwardName is that event's
        // activity name; an unknown name surfaces as the error from UndoFor, returned unchanged.
        Robotico.Result.Result<string> undoResult = scope.UndoFor(forwardName);
        if (undoResult.IsError(out Robotico.Result.Errors.IError? undoError))
        {
            return Robotico.Result.Result.Error<ScheduleActivityCommand>(undoError!);
        }

        // Each call draws a new GUID in "N" form (32 hex digits, no hyphens), so two builds for
        // the same failure get different invocation ids; NodeRef is the scope's NodeRef plus
        // ":compensate".
        return Robotico.Result.Result.Success(new ScheduleActivityCommand
        {
            NodeRef = $"{scope.NodeRef}:compensate",
            ActivityName = undoResult.GetValue(),
            InvocationId = Guid.NewGuid().ToString("N"),
            InputJson = ResolveCompensationInput(history),
        });
    }

    /// <summary>Returns true when the invocation belongs to an active compensation scope.</summary>
    public bool ShouldCompensate(
        WorkflowDefinition definition,
        InterpreterState state,
        string invocationId)
    {
        ArgumentNullException.ThrowIfNull(definition);
        ArgumentNullException.ThrowIfNull(state);
        ArgumentException.ThrowIfNullOrWhiteSpace(invocationId);
        // A null or empty ActiveSagaScopeId short-circuits to false before the definition is
        // searched.
        if (string.IsNullOrEmpty(state.ActiveSagaScopeId)) return false;

        CompensationScopeNode? scope = FindCompensationScope(definition.Root);
        if (scope is null) return false;

        // The activity name comes from the state's invocation record rather than history; an
        // unknown invocation id yields false.
        InvocationRecord? invocation = state.FindInvocation(invocationId);
        return invocation is not null &&
               IsActivityInScope(scope, invocation.ActivityName);
    }

    /// <summary>Constructs the undo ScheduleActivityCommand from InterpreterState.</summary>
    public Robotico.Result.Result<ScheduleActivityCommand> BuildCompensationCommand(
        WorkflowDefinition definition,
        InterpreterState state,
        string invocationId)
    {
        // Reusing ShouldCompensate applies its argument checks, so null or blank inputs throw
        // rather than return an error result.
        if (!ShouldCompensate(definition, state, invocationId))
        {
            return Robotico.Result.Result.Error<ScheduleActivityCommand>(
                new Robotico.Result.Errors.SimpleError(
                    "Activity failure is not inside a compensation scope.",
                    "MWF_INTERPRETER_INVARIANT",
                    Robotico.Result.Errors.ErrorSeverity.Error,
                    null,
                    null));
        }

        // The null-forgiving operator relies on ShouldCompensate having just found this same scope
        // in the same definition.
        CompensationScopeNode scope = FindCompensationScope(definition.Root)!;
        string forwardName = state.FindInvocation(invocationId)?.ActivityName ?? invocationId;
        Robotico.Result.Result<string> undoResult = scope.UndoFor(forwardName);
        if (undoResult.IsError(out Robotico.Result.Errors.IError? undoError))
        {
            return Robotico.Result.Result.Error<ScheduleActivityCommand>(undoError!);
        }

        return Robotico.Result.Result.Success(new ScheduleActivityCommand
        {
            NodeRef = $"{scope.NodeRef}:compensate",
            ActivityName = undoResult.GetValue(),
            InvocationId = Guid.NewGuid().ToString("N"),
            InputJson = ResolveDataFlowInput(state),
        });
    }

    /// <summary>
    /// Prefers the state's OutputJson, then its InputJson, then "{}", treating empty strings like
    /// null.
    /// </summary>
    private static string ResolveDataFlowInput(InterpreterState state)
    {
        if (!string.IsNullOrEmpty(state.OutputJson)) return state.OutputJson;
        if (!string.IsNullOrEmpty(state.InputJson)) return state.InputJson;
        return "{}";
    }

    /// <summary>Returns the SagaScopeId of the latest CompensationStartedEvent, or null.</summary>
    public static string? FindLatestSagaScopeId(IReadOnlyList<HistoryEvent> history)
    {
        ArgumentNullException.ThrowIfNull(history);
        // Scans backward so the most recent CompensationStartedEvent wins; with scopes "a" then
        // "b" in history it returns "b".
        for (int i = history.Count - 1; i >= 0; i--)
        {
            if (history[i] is CompensationStartedEvent e) return e.SagaScopeId;
        }
        return null;
    }

    /// <summary>
    /// Example: history [WorkflowStarted{Input "A"}, ActivityCompleted{Output ""},
    /// HumanTaskCompleted{Result "B"}, ActivityFailed] returns "B"; if Result is also "" it returns
    /// "A"; with no non-empty value anywhere it returns "{}".
    /// </summary>
    private static string ResolveCompensationInput(IReadOnlyList<HistoryEvent> history)
    {
        for (int i = history.Count - 1; i >= 0; i--)
        {
            // Prefer the output of the most recent completed step over the original workflow input.
            if (history[i] is ActivityCompletedEvent completed &&
                !string.IsNullOrEmpty(completed.OutputJson))
            {
                return completed.OutputJson;
            }

            if (history[i] is HumanTaskCompletedEvent humanCompleted &&
                !string.IsNullOrEmpty(humanCompleted.ResultJson))
            {
                return humanCompleted.ResultJson;
            }
        }

        // The workflow-input fallback scans forward, taking the earliest WorkflowStartedEvent with
        // non-empty input.
        for (int i = 0; i < history.Count; i++)
        {
            if (history[i] is WorkflowStartedEvent started &&
                !string.IsNullOrEmpty(started.InputJson))
            {
                return started.InputJson;
            }
        }

        return "{}";
    }

    private static CompensationScopeNode? TryFindScopeForFailure(
        WorkflowDefinition definition,
        IReadOnlyList<HistoryEvent> history,
        ActivityFailedEvent failedEvent)
    {
        // Any CompensationStartedEvent anywhere in history enables compensation; its SagaScopeId
        // is not compared with the scope found below.
        bool hasCompensation = history.Any(e => e is CompensationStartedEvent);
        if (!hasCompensation) return null;

        CompensationScopeNode? scope = FindCompensationScope(definition.Root);
        if (scope is null) return null;

        // The failed event carries only an invocation id, so the forward activity name is
        // recovered from the matching scheduled event; a failure with no scheduled event is
        // treated as outside the scope.
        ActivityScheduledEvent? scheduled = FindScheduledEvent(history, failedEvent.InvocationId);
        if (scheduled is null) return null;

        if (!IsActivityInScope(scope, scheduled.ActivityName)) return null;

        return scope;
    }

    private static ActivityScheduledEvent? FindScheduledEvent(
        IReadOnlyList<HistoryEvent> history,
        string invocationId)
    {
        // Forward scan that returns the first ActivityScheduledEvent whose invocation id is
        // ordinally equal.
        foreach (HistoryEvent e in history)
        {
            if (e is ActivityScheduledEvent scheduled && scheduled.InvocationId == invocationId)
                return scheduled;
        }

        return null;
    }

    /// <summary>
    /// The name set is rebuilt on every call, so each membership check walks the whole scope body
    /// again.
    /// </summary>
    private static bool IsActivityInScope(CompensationScopeNode scope, string activityName)
    {
        HashSet<string> names = CollectActivityNames(scope.Body);
        return names.Contains(activityName, StringComparer.Ordinal);
    }

    private static HashSet<string> CollectActivityNames(ControlFlowNode node)
    {
        var names = new HashSet<string>(StringComparer.Ordinal);
        CollectActivityNamesCore(node, names);
        return names;
    }

    /// <summary>
    /// Node kinds not listed here contribute no names, and their children are not visited;
    /// activities in nested compensation scopes are merged into the outer set.
    /// </summary>
    private static void CollectActivityNamesCore(ControlFlowNode node, HashSet<string> names)
    {
        switch (node)
        {
            case ActivityNode activity:
                names.Add(activity.ActivityName);
                break;
            case SequenceNode seq:
                foreach (ControlFlowNode child in seq.Children) CollectActivityNamesCore(child, names);
                break;
            case ParallelNode par:
                foreach (ControlFlowNode branch in par.Branches) CollectActivityNamesCore(branch, names);
                break;
            case InclusiveNode inc:
                foreach (InclusiveBranch branch in inc.Branches) CollectActivityNamesCore(branch.Branch, names);
                break;
            case ChoiceNode choice:
                foreach (ChoiceCase c in choice.Cases) CollectActivityNamesCore(c.Branch, names);
                // A choice's optional default branch counts only when it is present.
                if (choice.Default is not null) CollectActivityNamesCore(choice.Default, names);
                break;
            case LoopNode loop:
                CollectActivityNamesCore(loop.Body, names);
                break;
            case TryCatchNode tryCatch:
                CollectActivityNamesCore(tryCatch.Try, names);
                CollectActivityNamesCore(tryCatch.Catch, names);
                break;
            case CompensationScopeNode scope:
                CollectActivityNamesCore(scope.Body, names);
                break;
        }
    }

    /// <summary>
    /// Depth-first search that descends only through SequenceNode children and returns the first
    /// scope in child order; a scope inside a parallel, choice, loop or other node is not found.
    /// </summary>
    private static CompensationScopeNode? FindCompensationScope(ControlFlowNode node)
    {
        if (node is CompensationScopeNode scope)
            return scope;

        // Select is lazy, so FirstOrDefault stops at the first child subtree that yields a scope.
        if (node is SequenceNode seq)
        {
            return seq.Children
                .Select(FindCompensationScope)
                .FirstOrDefault(s => s is not null);
        }

        return null;
    }
}
