/*
 * Builds a lookup from NodeRef to node by walking the whole definition tree depth-first from the
 * root, each parent before its children, with keys compared ordinally.
 */
namespace BriveRel.Interpretation;

internal static class NodeIndexBuilder
{
    internal static Dictionary<string, ControlFlowNode> Build(ControlFlowNode root)
    {
        var index = new Dictionary<string, ControlFlowNode>(StringComparer.Ordinal);
        IndexNode(root, index);
        return index;
    }

    private static void IndexNode(ControlFlowNode node, Dictionary<string, ControlFlowNode> index)
    {
        // A node without a ref is left out, but its children are still visited; for a repeated
        // ref, the node visited last is kept.
        if (!string.IsNullOrEmpty(node.NodeRef))
            index[node.NodeRef] = node;

        // Children are visited in declaration order, with a choice's cases before its default and
        // a try body before its catch; every other kind is a leaf here.
        switch (node)
        {
            case SequenceNode sequence:
                foreach (var child in sequence.Children)
                    IndexNode(child, index);
                break;
            case ParallelNode parallel:
                foreach (var branch in parallel.Branches)
                    IndexNode(branch, index);
                break;
            case InclusiveNode inclusive:
                foreach (var branch in inclusive.Branches)
                    IndexNode(branch.Branch, index);
                break;
            case ChoiceNode choice:
                foreach (var c in choice.Cases)
                    IndexNode(c.Branch, index);
                if (choice.Default is not null)
                    IndexNode(choice.Default, index);
                break;
            case LoopNode loop:
                IndexNode(loop.Body, index);
                break;
            case CompensationScopeNode scope:
                IndexNode(scope.Body, index);
                break;
            case TryCatchNode tryCatch:
                IndexNode(tryCatch.Try, index);
                IndexNode(tryCatch.Catch, index);
                break;
        }
    }
}
