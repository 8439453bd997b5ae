/*
 * Renders a WorkflowDefinition's node tree as Mermaid flowchart text. A private context walks the
 * tree once, recursively, collecting node declarations and edges into two separate lists. Export
 * then writes the "flowchart TD" header, every node line and every edge line, in that order. Node
 * ids are derived from NodeRef values and de-duplicated, so a ref met twice is declared once. The
 * result is always a success; a null definition throws.
 */
using System.Text;
using Robotico.Result;

namespace BriveRel.Sdk.CSharp;

public static class MermaidWorkflowExporter
{
    public static Result<string> Export(WorkflowDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(definition);

        var emitter = new MermaidExportContext();
        // The walk fills NodeLines and Edges in visit order, and that order carries over to the
        // output.
        emitter.WalkNode(definition.Root);

        var sb = new StringBuilder();
        sb.AppendLine("flowchart TD");
        foreach (var line in emitter.NodeLines)
        {
            sb.AppendLine(line);
        }

        foreach (var edge in emitter.Edges)
        {
            sb.AppendLine(edge);
        }

        // TrimEnd removes the newline left by the last AppendLine.
        return Result.Success<string>(sb.ToString().TrimEnd());
    }

    private sealed class MermaidExportContext
    {
        /// <summary>
        /// De-duplication is by sanitized id, so refs such as "a-b" and "a.b" both become n_a_b and
        /// only the first one is declared.
        /// </summary>
        private readonly HashSet<string> _emittedNodes = new(StringComparer.Ordinal);
        internal List<string> NodeLines { get; } = new();
        internal List<string> Edges { get; } = new();

        internal void WalkNode(ControlFlowNode node)
        {
            // Only sequence, parallel and choice nodes add edges. For inclusive, compensation
            // scope, try/catch and loop nodes the children are declared but not linked to their
            // parent.
            switch (node)
            {
                case SequenceNode sequence:
                    WalkSequence(sequence);
                    break;
                case ParallelNode parallel:
                    WalkParallel(parallel);
                    break;
                case ChoiceNode choice:
                    WalkChoice(choice);
                    break;
                case ActivityNode activity:
                    AppendNode(activity.NodeRef, Label(activity.ActivityName), "activity");
                    break;
                case HumanTaskNode human:
                    AppendNode(human.NodeRef, Label(human.TaskName), "humanTask");
                    break;
                case SignalWaitNode signal:
                    AppendNode(signal.NodeRef, Label("wait:" + signal.SignalName), "signalWait");
                    break;
                case TimerWaitNode timer:
                    // The label uses TimeSpan's default text, so five minutes shows as
                    // "timer:00:05:00".
                    AppendNode(timer.NodeRef, Label("timer:" + timer.Duration), "timerWait");
                    break;
                case CronWaitNode cron:
                    AppendNode(cron.NodeRef, Label("cron:" + cron.Expression), "cronWait");
                    break;
                case InclusiveNode inclusive:
                    AppendNode(inclusive.NodeRef, Label("inclusive"), "inclusive");
                    foreach (var branch in inclusive.Branches)
                    {
                        WalkNode(branch.Branch);
                    }

                    break;
                case CompensationScopeNode compensation:
                    AppendNode(compensation.NodeRef, Label("compensation"), "compensationScope");
                    WalkNode(compensation.Body);
                    break;
                case TryCatchNode tryCatch:
                    AppendNode(tryCatch.NodeRef, Label("tryCatch"), "tryCatch");
                    WalkNode(tryCatch.Try);
                    WalkNode(tryCatch.Catch);
                    break;
                case LoopNode loop:
                    AppendNode(loop.NodeRef, Label("loop"), "loop");
                    WalkNode(loop.Body);
                    break;
                default:
                    AppendNode(node.NodeRef, Label("node"), "unknown");
                    break;
            }
        }

        private void WalkSequence(SequenceNode sequence)
        {
            AppendNode(sequence.NodeRef, Label("sequence"), "sequence");
            // For children A, B and C the edges are seq→A, A→B and B→C. Edges go to the children's
            // own refs, not into their inner nodes.
            if (sequence.Children.Count > 0)
            {
                var start = sequence.Children[0];
                Edges.Add(Edge(sequence.NodeRef, start.NodeRef));
                for (var i = 0; i < sequence.Children.Count - 1; i++)
                {
                    var current = sequence.Children[i];
                    var next = sequence.Children[i + 1];
                    WalkNode(current);
                    Edges.Add(Edge(current.NodeRef, next.NodeRef));
                }

                // The last child is walked separately because the loop above stops one short in
                // order to pair each child with its successor.
                WalkNode(sequence.Children[^1]);
            }
        }

        private void WalkParallel(ParallelNode parallel)
        {
            AppendNode(parallel.NodeRef, Label("parallel"), "parallel");
            foreach (var branch in parallel.Branches)
            {
                Edges.Add(Edge(parallel.NodeRef, branch.NodeRef));
                WalkNode(branch);
            }
        }

        private void WalkChoice(ChoiceNode choice)
        {
            AppendNode(choice.NodeRef, Label("choice"), "choice");
            foreach (var caseNode in choice.Cases)
            {
                Edges.Add(Edge(choice.NodeRef, caseNode.Branch.NodeRef, caseNode.CaseName));
                WalkNode(caseNode.Branch);
            }

            if (choice.Default is not null)
            {
                // The default branch is linked with an edge labelled "default", after all named
                // cases.
                Edges.Add(Edge(choice.NodeRef, choice.Default.NodeRef, "default"));
                WalkNode(choice.Default);
            }
        }

        private void AppendNode(string nodeRef, string label, string kind)
        {
            var id = SanitizeId(nodeRef);
            if (_emittedNodes.Contains(id))
            {
                return;
            }

            _emittedNodes.Add(id);
            var escapedLabel = EscapeLabel(label);
            // For example, nodeRef "act-1" with label Pay becomes n_act_1["Pay (activity)"].
            NodeLines.Add($"{id}[\"{escapedLabel} ({kind})\"]");
        }

        private string Edge(string fromRef, string toRef, string? label = null)
        {
            var from = SanitizeId(fromRef);
            var to = SanitizeId(toRef);
            // Both ends are sanitized the same way as node ids so edges match the declarations; a
            // labelled edge uses the -->|label| form.
            return label is null ? $"{from} --> {to}" : $"{from} -->|{EscapeLabel(label)}| {to}";
        }

        /// <summary>
        /// A double quote would end Mermaid's quoted label, so it is replaced with an apostrophe.
        /// </summary>
        private static string Label(string text) => text.Replace('"', '\'');

        /// <summary>
        /// The "n_" prefix is added and '-' and '.' become '_'. All other characters, including
        /// spaces, pass through unchanged.
        /// </summary>
        private static string SanitizeId(string nodeRef) => "n_" + nodeRef.Replace('-', '_').Replace('.', '_');

        private static string EscapeLabel(string label) => label.Replace('"', '\'');
    }
}
