/*
 * Declares marker types whose simple names the SDK uses as activity names, and builds test
 * workflow definitions from them. Full builds one definition that covers every node kind. Walk
 * lists every node of a control-flow tree depth first, so a test can pick out nodes of a given
 * kind wherever they are nested.
 */
using BriveRel.Sdk.CSharp;

namespace BriveRel.Tests;

// Marker types: the SDK registers an activity under the simple type name.
public sealed class Reserve { }
public sealed class Charge { }
/// <summary>
/// Typed input for the Charge activity; Full passes one with an amount of 42.
/// </summary>
public sealed record ChargeInput(int Amount);
public sealed class Pack { }
public sealed class Label { }
public sealed class Gift { }
public sealed class Notify { }
public sealed class Ship { }
public sealed class Pickup { }
public sealed class Poll { }
public sealed class Risky { }
public sealed class Fallback { }
public sealed class Alert { }
public sealed class Debit { }
public sealed class Credit { }

internal static class Defs
{
    /// <summary>One definition holding every node kind the SDK builds; nested bodies hold two steps each.</summary>
    public static WorkflowDefinition Full() => Workflow.Define("order", 2).Sequence(s => s
            .Activity<Reserve>("$.order")
            .Activity<Charge, ChargeInput>(new ChargeInput(42))
            .Parallel(p => p.Activity<Pack>().Activity<Label>())
            .Inclusive(i => i.Activity<Gift>("$.gift").Activity<Notify>())
            .Choice(c => c.Case<Ship>("ship", "$.ship").Case<Pickup>("pickup", "$.pickup"))
            .Loop(3, "$.more", b => b.Activity<Poll>().Timer(TimeSpan.FromSeconds(30)))
            .TryCatch(t => t.Activity<Risky>().Signal("go"), c => c.Activity<Fallback>().Activity<Alert>())
            .Compensation(b => b.Activity<Debit>().Activity<Credit>(), "Refund", new Dictionary<string, string> { ["Debit"] = "UndoDebit" })
            .HumanTask("approve", "alice", ["ops", "fin"], TimeSpan.FromHours(1))
            .Cron("0 9 * * 1")
            .Timer(TimeSpan.FromMinutes(5))
            .Signal("shipped"))
        .Build();

    /// <summary>
    /// Yields each node before its children, depth first. For example, a sequence holding activity
    /// A and a parallel of B and C yields the sequence, A, the parallel, B, C. A choice's default
    /// follows its cases only when it is set, a try comes before its catch, and any other node kind
    /// is a leaf.
    /// </summary>
    public static IEnumerable<ControlFlowNode> Walk(ControlFlowNode node)
    {
        yield return node;
        IEnumerable<ControlFlowNode> children = node switch
        {
            SequenceNode s => s.Children,
            ParallelNode p => p.Branches,
            InclusiveNode i => i.Branches.Select(b => b.Branch),
            ChoiceNode c => c.Cases.Select(x => x.Branch).Concat(c.Default is null ? [] : [c.Default]),
            LoopNode l => [l.Body],
            TryCatchNode t => [t.Try, t.Catch],
            CompensationScopeNode k => [k.Body],
            _ => [],
        };
        foreach (var child in children)
        {
            // Each descendant is passed up through one iterator per level of nesting.
            foreach (var n in Walk(child))
            {
                yield return n;
            }
        }
    }
}
