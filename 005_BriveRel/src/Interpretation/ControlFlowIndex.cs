/*
 * Replays control-flow history events onto interpreter state. Each method returns a new state
 * record, or a critical invariant error when the event does not fit the cursor. Choice, fork and
 * compensation events first enter any pending bodies and then check the type of the node under the
 * cursor; loop and join events instead check loop membership or the active fork id. The recorded
 * choice case set here is what ChoiceNodeEvaluator uses to evaluate the chosen branch.
 */
using Robotico.Result.Errors;
using Robotico.Result;
using System;
using System.Collections.Generic;

namespace BriveRel.Interpretation;

/// <summary>Applies control-flow history events to interpreter state using structural node navigation.</summary>
internal static class ControlFlowIndex
{
    internal static Result<InterpreterState> RecordChoiceSelected(
        InterpreterState state,
        WorkflowDefinition definition,
        IReadOnlyDictionary<string, ControlFlowNode> nodeIndex,
        ChoiceSelectedEvent choice)
    {
        // The cursor is moved into pending bodies first, and the type check applies to the node
        // resolved afterwards.
        state = GraphNavigator.EnterBodies(state, nodeIndex);
        var node = GraphNavigator.ResolveCurrentNode(definition.Root, nodeIndex, state);
        if (node is not ChoiceNode)
        {
            return Result.Error<InterpreterState>(
                new SimpleError(
                    "Choice selected while the cursor is not a choice.",
                    BriveRelErrors.InterpreterInvariant,
                    ErrorSeverity.Critical));
        }

        return Result.Success(state with { SelectedChoiceCase = choice.CaseName });
    }

    internal static Result<InterpreterState> RecordLoopIteration(
        InterpreterState state,
        IReadOnlyDictionary<string, ControlFlowNode> nodeIndex,
        LoopIterationEvent loop)
    {
        if (!GraphNavigator.IsInsideLoop(state, nodeIndex))
        {
            return Result.Error<InterpreterState>(
                new SimpleError(
                    "Loop iteration recorded while not inside a loop.",
                    BriveRelErrors.InterpreterInvariant,
                    ErrorSeverity.Critical));
        }

        // The iteration number and the cleared awaiting flag are applied even when the loop stops,
        // so completion works from the updated state.
        var iterated = state with
        {
            SelectedChoiceCase = null, // each iteration decides its choices afresh
            LoopIteration = loop.Iteration,
            LoopAwaitingIterationRecord = false
        };

        // A false Continue completes the current composite from the iterated state; otherwise that
        // state is returned as is.
        if (!loop.Continue)
        {
            return Result.Success(GraphNavigator.CompleteCurrentComposite(iterated, nodeIndex));
        }

        return Result.Success(iterated);
    }

    internal static Result<InterpreterState> RecordParallelFork(
        InterpreterState state,
        WorkflowDefinition definition,
        IReadOnlyDictionary<string, ControlFlowNode> nodeIndex,
        ParallelForkEvent fork)
    {
        // Only one fork may be active at a time, so a second fork before its join is rejected.
        if (state.ActiveForkId is not null)
        {
            return Result.Error<InterpreterState>(
                new SimpleError(
                    "Parallel fork while a fork is already active.",
                    BriveRelErrors.InterpreterInvariant,
                    ErrorSeverity.Critical));
        }

        state = GraphNavigator.EnterBodies(state, nodeIndex);
        var node = GraphNavigator.ResolveCurrentNode(definition.Root, nodeIndex, state);
        // Inclusive nodes share the same fork bookkeeping as parallel nodes.
        if (node is not ParallelNode and not InclusiveNode)
        {
            return Result.Error<InterpreterState>(
                new SimpleError(
                    "Parallel fork while the cursor is not a parallel or inclusive node.",
                    BriveRelErrors.InterpreterInvariant,
                    ErrorSeverity.Critical));
        }

        // Completion lists restart empty, and the branch count and branch refs come from the
        // event.
        return Result.Success(state with
        {
            ActiveForkId = fork.ForkId,
            ParallelBranchCount = fork.BranchCount,
            ActiveForkBranchRefs = fork.BranchNodeRefs,
            CompletedForkInvocationIds = Array.Empty<string>(),
            CompletedParallelBranches = Array.Empty<int>()
        });
    }

    internal static Result<InterpreterState> RecordParallelJoin(
        InterpreterState state,
        IReadOnlyDictionary<string, ControlFlowNode> nodeIndex,
        ParallelJoinEvent join)
    {
        // Join ids compare ordinally and must equal the active fork id; a join with no active fork
        // is also rejected.
        if (state.ActiveForkId is null || !string.Equals(state.ActiveForkId, join.ForkId, StringComparison.Ordinal))
        {
            return Result.Error<InterpreterState>(
                new SimpleError(
                    "Parallel join does not match the active fork.",
                    BriveRelErrors.InterpreterInvariant,
                    ErrorSeverity.Critical));
        }

        // Every fork field is reset to empty or zero before the cursor moves on.
        var cleared = state with
        {
            ActiveForkId = null,
            ParallelBranchCount = 0,
            ActiveForkBranchRefs = Array.Empty<string>(),
            CompletedForkInvocationIds = Array.Empty<string>(),
            CompletedParallelBranches = Array.Empty<int>()
        };

        // Only a fork at the root owns the top frame; one inside a sequence advances that sequence.
        var top = state.Frames.Count == 0 ? null : nodeIndex.GetValueOrDefault(state.Frames[^1].NodeRef);
        // With an empty frame stack, top is null and the fork node is exited. If the top frame's
        // node ref is missing from the index, GetValueOrDefault also gives null and the same exit
        // path is taken.
        return Result.Success(top is null or ParallelNode or InclusiveNode
            ? GraphNavigator.ExitCurrentNode(cleared, nodeIndex)
            : GraphNavigator.AdvanceAfterChildStep(cleared, nodeIndex));
    }

    internal static Result<InterpreterState> RecordCompensationStarted(
        InterpreterState state,
        WorkflowDefinition definition,
        IReadOnlyDictionary<string, ControlFlowNode> nodeIndex,
        CompensationStartedEvent started)
    {
        state = GraphNavigator.EnterBodies(state, nodeIndex);
        var node = GraphNavigator.ResolveCurrentNode(definition.Root, nodeIndex, state);
        if (node is not CompensationScopeNode)
        {
            return Result.Error<InterpreterState>(
                new SimpleError(
                    "Compensation started while the cursor is not a compensation scope.",
                    BriveRelErrors.InterpreterInvariant,
                    ErrorSeverity.Critical));
        }

        // The saga scope id is set on the state returned by entering the compensation body, not on
        // the state before entry.
        return Result.Success(
            GraphNavigator.EnterCompensationBody(state, definition.Root, nodeIndex) with
            {
                ActiveSagaScopeId = started.SagaScopeId
            });
    }
}
