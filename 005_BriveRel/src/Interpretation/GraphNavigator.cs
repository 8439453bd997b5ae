/*
 * Tracks where the interpreter stands in a tree of control-flow nodes through a stack of frames in
 * InterpreterState; the top frame names the composite node being run and the child or branch index
 * inside it. ResolveCurrentNode reads that stack to pick the next node to evaluate.
 * AdvanceAfterChildStep, ExitCurrentNode and CompleteCurrentComposite move the stack on after a
 * step, while EnterBodies, EnterCatch and EnterCompensationBody push or drop frames so loop, try /
 * catch and compensation bodies run as nested frames. Every method returns a new state through
 * with-expressions and copies the frame list before changing it.
 */
namespace BriveRel.Interpretation;

/// <summary>Resolves the current graph node from interpreter frames.</summary>
internal static class GraphNavigator
{
    /// <summary>
    /// Only the top frame decides the result; frames below it are not consulted.
    /// </summary>
    internal static ControlFlowNode? ResolveCurrentNode(
        ControlFlowNode root,
        IReadOnlyDictionary<string, ControlFlowNode> nodeIndex,
        InterpreterState state)
    {
        // With no frames the interpreter is at the start, so the root is current.
        if (state.Frames.Count == 0)
            return root;

        var frame = state.Frames[^1];
        // A ref missing from the index gives null instead of a guessed node.
        if (!nodeIndex.TryGetValue(frame.NodeRef, out var node))
            return null;

        // A parallel or inclusive node yields a branch only while no fork is active and its branch
        // index is in range; once a fork is active it yields itself, so its evaluator can join. A
        // choice yields its selected case or itself, a scope its body only while compensating, and
        // a try / catch its try or catch body by InCatch. Anything else, including a sequence
        // index past the end or a branch index of -1, yields the frame's own node.
        return node switch
        {
            SequenceNode sequence when frame.ChildIndex < sequence.Children.Count =>
                sequence.Children[frame.ChildIndex],
            ParallelNode parallel when state.ActiveForkId is null &&
                                       frame.ParallelBranchIndex >= 0 &&
                                       frame.ParallelBranchIndex < parallel.Branches.Count =>
                parallel.Branches[frame.ParallelBranchIndex],
            ParallelNode parallel when state.ActiveForkId is not null => parallel,
            InclusiveNode inclusive when state.ActiveForkId is null &&
                                         frame.ParallelBranchIndex >= 0 &&
                                         frame.ParallelBranchIndex < inclusive.Branches.Count =>
                inclusive.Branches[frame.ParallelBranchIndex].Branch,
            InclusiveNode inclusive when state.ActiveForkId is not null => inclusive,
            ChoiceNode choice =>
                ChoiceCaseSelector.ResolveBranch(choice, state.SelectedChoiceCase) ?? choice,
            LoopNode loop => loop,
            CompensationScopeNode scope when state.Status != WorkflowInstanceStatus.Compensating => scope,
            CompensationScopeNode scope => scope.Body,
            TryCatchNode tryCatch => state.InCatch ? tryCatch.Catch : tryCatch.Try,
            _ => node
        };
    }

    /// <summary>Moves past a completed child node without scheduling the next child.</summary>
    internal static InterpreterState AdvanceAfterChildStep(
        InterpreterState state,
        IReadOnlyDictionary<string, ControlFlowNode> nodeIndex,
        string? outputJson = null,
        bool leaveLoop = false)
    {
        // With no frames there is nothing to step past; only a new output is kept.
        if (state.Frames.Count == 0)
        {
            return outputJson is null ? state : state with { OutputJson = outputJson };
        }

        // Unless leaveLoop is set, a loop or try / catch at the top child first gets a frame for
        // its body, so the walk moves inside that body instead of past it. With leaveLoop the
        // stack is used as it is.
        var frames = leaveLoop ? state.Frames.ToList() : EnterBodies(state, nodeIndex).Frames.ToList();
        // Walks up the stack: each frame either moves to its next child or branch and returns, or
        // is popped so its parent advances in turn.
        while (frames.Count > 0)
        {
            var frame = frames[^1];
            // An unknown ref ends the walk, and the return at the end then clears every frame, not
            // only the popped ones.
            if (!nodeIndex.TryGetValue(frame.NodeRef, out var node))
                break;

            if (node is SequenceNode sequence)
            {
                // passed is the child just finished, or null when the index is already past the
                // end.
                var passed = frame.ChildIndex < sequence.Children.Count ? sequence.Children[frame.ChildIndex] : null;
                // A loop's body has run once: the loop evaluator decides whether it runs again.
                if (!leaveLoop && passed is LoopNode)
                    return state with { Frames = frames, OutputJson = outputJson ?? state.OutputJson, LoopAwaitingIterationRecord = true };
                // Only the first sequence reached may skip the loop check; frames further up treat
                // a passed loop as usual.
                leaveLoop = false;
                // A try / catch passed here is done, so a later one starts in its try body again.
                if (passed is TryCatchNode)
                    state = state with { InCatch = false };
                // Example: ChildIndex 1 in a three-child sequence moves to 2; at index 2 the frame
                // is popped and its parent advances instead.
                var nextChild = frame.ChildIndex + 1;
                if (nextChild < sequence.Children.Count)
                {
                    frames[^1] = frame with { ChildIndex = nextChild };
                    // The next child starts afresh: a choice passed earlier keeps no selection, a loop passed no count.
                    return state with
                    {
                        Frames = frames,
                        OutputJson = outputJson ?? state.OutputJson,
                        SelectedChoiceCase = null,
                        LoopIteration = passed is LoopNode ? 0 : state.LoopIteration
                    };
                }

                frames.RemoveAt(frames.Count - 1);
                continue;
            }

            // A frame naming a compensation scope with a sequence body steps through that body's
            // children with its own ChildIndex and is popped after the last one.
            if (node is CompensationScopeNode { Body: SequenceNode bodySeq })
            {
                var nextChild = frame.ChildIndex + 1;
                if (nextChild < bodySeq.Children.Count)
                {
                    frames[^1] = frame with { ChildIndex = nextChild };
                    return state with
                    {
                        Frames = frames,
                        OutputJson = outputJson ?? state.OutputJson
                    };
                }

                frames.RemoveAt(frames.Count - 1);
                continue;
            }

            // A loop frame is never popped here; the loop evaluator decides whether to run again
            // or stop.
            if (node is LoopNode)
            {
                return state with
                {
                    Frames = frames,
                    OutputJson = outputJson ?? state.OutputJson
                };
            }

            // While a fork is active the frame stays, so the parallel or inclusive evaluator can
            // join its branches.
            if ((node is ParallelNode or InclusiveNode) && state.ActiveForkId is not null)
            {
                return state with
                {
                    Frames = frames,
                    OutputJson = outputJson ?? state.OutputJson
                };
            }

            if (node is ParallelNode parallel && state.ActiveForkId is null)
            {
                // Without a fork, branches run one after another. A negative index counts as 0, so
                // both -1 and 0 move to branch 1; after the last branch the frame is popped.
                var nextIndex = (frame.ParallelBranchIndex < 0 ? 0 : frame.ParallelBranchIndex) + 1;
                if (nextIndex < parallel.Branches.Count)
                {
                    frames[^1] = frame with { ParallelBranchIndex = nextIndex, ChildIndex = 0 };
                    return state with
                    {
                        Frames = frames,
                        OutputJson = outputJson ?? state.OutputJson
                    };
                }

                frames.RemoveAt(frames.Count - 1);
                continue;
            }

            if (node is InclusiveNode inclusive && state.ActiveForkId is null)
            {
                // Steps through every declared branch, not only those whose condition matched.
                var nextIndex = (frame.ParallelBranchIndex < 0 ? 0 : frame.ParallelBranchIndex) + 1;
                if (nextIndex < inclusive.Branches.Count)
                {
                    frames[^1] = frame with { ParallelBranchIndex = nextIndex, ChildIndex = 0 };
                    return state with
                    {
                        Frames = frames,
                        OutputJson = outputJson ?? state.OutputJson
                    };
                }

                frames.RemoveAt(frames.Count - 1);
                continue;
            }

            // Any other node kind has no next child to step to, so its frame is popped.
            frames.RemoveAt(frames.Count - 1);
        }

        // Reached when the stack empties or an unknown ref broke the walk.
        return state with
        {
            OutputJson = outputJson ?? state.OutputJson,
            Frames = Array.Empty<InterpreterFrame>()
        };
    }

    /// <summary>
    /// Leaves the node named by the top frame early: that frame is popped and the parent advances
    /// past it with leaveLoop set, so a loop left this way is not asked for another iteration. When
    /// no parent remains, the stack simply empties and OutputJson and ActiveForkId stay as they
    /// were.
    /// </summary>
    internal static InterpreterState ExitCurrentNode(
        InterpreterState state,
        IReadOnlyDictionary<string, ControlFlowNode> nodeIndex)
    {
        if (state.Frames.Count == 0)
            return state;

        var frames = state.Frames.ToList();
        frames.RemoveAt(frames.Count - 1);
        if (frames.Count == 0)
        {
            return state with { Frames = Array.Empty<InterpreterFrame>() };
        }

        // The fork is cleared before advancing, so a parallel or inclusive parent steps to its
        // next branch instead of waiting to join.
        return AdvanceAfterChildStep(state with { Frames = frames, ActiveForkId = null }, nodeIndex, leaveLoop: true);
    }

    /// <summary>
    /// Gives the loop or try / catch body under the top frame a frame of its own at child 0, as a
    /// compensation body has, so its later steps run before the loop or try / catch is passed.
    /// </summary>
    internal static InterpreterState EnterBodies(InterpreterState state, IReadOnlyDictionary<string, ControlFlowNode> nodeIndex)
    {
        // Repeats while the top frame is a sequence positioned at a loop or try / catch with a
        // sequence body, so nested bodies at child 0 each get a frame; InCatch picks the try or
        // the catch side. A body that is not a sequence, or a ref missing from the index, stops
        // the descent.
        var frames = state.Frames.ToList();
        while (frames.Count > 0 && nodeIndex.GetValueOrDefault(frames[^1].NodeRef) is SequenceNode outer && frames[^1].ChildIndex < outer.Children.Count
               && outer.Children[frames[^1].ChildIndex] switch { LoopNode l => l.Body, TryCatchNode t => state.InCatch ? t.Catch : t.Try, _ => null } is SequenceNode body)
            frames.Add(new InterpreterFrame(body.NodeRef, 0, null, -1));
        return state with { Frames = frames };
    }

    /// <summary>
    /// Drops the frames above the innermost try / catch, so its catch starts afresh: a fork in the try
    /// is dropped with its pending branch invocations, and a loop left counts no iterations.
    /// </summary>
    internal static InterpreterState EnterCatch(InterpreterState state, IReadOnlyDictionary<string, ControlFlowNode> nodeIndex)
    {
        // Bodies are entered first, so a try / catch at child 0 of a loop or try body that has no
        // frame yet is still found.
        var frames = EnterBodies(state, nodeIndex).Frames.ToList();
        // Pops until the top frame is a sequence positioned at a try / catch; the bottom frame is
        // always kept.
        while (frames.Count > 1 && !(nodeIndex.GetValueOrDefault(frames[^1].NodeRef) is SequenceNode s && frames[^1].ChildIndex < s.Children.Count && s.Children[frames[^1].ChildIndex] is TryCatchNode))
            frames.RemoveAt(frames.Count - 1);
        // With InCatch set, ResolveCurrentNode now yields the catch body. The iteration count is
        // checked against the trimmed frames, not the original ones.
        return state with
        {
            Frames = frames,
            InCatch = true,
            Status = WorkflowInstanceStatus.Running,
            ActiveForkId = null,
            PendingInvocationId = null,
            PendingInvocationIds = Array.Empty<string>(),
            LoopIteration = IsInsideLoop(state with { Frames = frames }, nodeIndex) ? state.LoopIteration : 0
        };
    }

    /// <summary>
    /// Unlike IsInsideTry, bodies that have no frame yet are not entered here, and refs missing
    /// from the index are skipped.
    /// </summary>
    internal static bool IsInsideLoop(InterpreterState state, IReadOnlyDictionary<string, ControlFlowNode> nodeIndex)
    {
        foreach (var frame in state.Frames)
        {
            if (!nodeIndex.TryGetValue(frame.NodeRef, out var node))
                continue;
            if (node is LoopNode)
                return true;
            if (node is SequenceNode sequence &&
                frame.ChildIndex < sequence.Children.Count &&
                sequence.Children[frame.ChildIndex] is LoopNode)
            {
                return true;
            }
        }

        return false;
    }

    internal static InterpreterState EnterCompensationBody(
        InterpreterState state,
        ControlFlowNode root,
        IReadOnlyDictionary<string, ControlFlowNode> nodeIndex)
    {
        // Status is set before resolving, and a scope on the top frame would resolve to its body,
        // so a scope is found only when the top frame is a sequence positioned at it.
        var current = state with { Status = WorkflowInstanceStatus.Compensating };
        var currentNode = ResolveCurrentNode(root, nodeIndex, current);
        if (currentNode is not CompensationScopeNode scope)
            return current;

        var frames = current.Frames.ToList();
        // The body gets its own frame at child 0, with no branch index.
        frames.Add(new InterpreterFrame(scope.Body.NodeRef, 0, null, -1));
        return current with { Frames = frames };
    }

    /// <summary>Marks the current sequence (or similar composite) as finished.</summary>
    internal static InterpreterState CompleteCurrentComposite(
        InterpreterState state,
        IReadOnlyDictionary<string, ControlFlowNode> nodeIndex)
    {
        if (state.Frames.Count == 0)
            return state;

        var frame = state.Frames[^1];
        // A loop on top is left and its parent advanced.
        if (nodeIndex.TryGetValue(frame.NodeRef, out var node) && node is LoopNode)
            return ExitCurrentNode(state, nodeIndex);

        // Other frames advance as after a child step, but without entering bodies and without
        // stopping at a loop just passed.
        return AdvanceAfterChildStep(state, nodeIndex, leaveLoop: true);
    }

    internal static bool IsInsideTry(InterpreterState state, IReadOnlyDictionary<string, ControlFlowNode> nodeIndex)
    {
        // While InCatch is set this gives false, even when an outer try / catch frame exists.
        if (state.InCatch)
            return false;

        // A loop or try body that has not got its frame yet counts too.
        foreach (var frame in EnterBodies(state, nodeIndex).Frames)
        {
            if (!nodeIndex.TryGetValue(frame.NodeRef, out var node))
                continue;
            // True for a frame naming a try / catch or for a sequence positioned at one.
            if (node is TryCatchNode)
                return true;
            if (node is SequenceNode sequence &&
                frame.ChildIndex < sequence.Children.Count &&
                sequence.Children[frame.ChildIndex] is TryCatchNode)
            {
                return true;
            }
        }

        return false;
    }
}
