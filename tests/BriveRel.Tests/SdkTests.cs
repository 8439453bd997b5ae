/*
 * Tests the C# workflow SDK: the fluent builder that produces a WorkflowDefinition tree, the BPMN
 * 2.0 exporter and importer, the Mermaid flowchart exporter, and the JSON serializer for
 * definitions and history events. Most tests build a definition, push it through an exporter or
 * serializer and back, then compare by serializing again rather than by object equality. Refused
 * input comes back as an error result with a code and message; only the builder throws.
 */
using BriveRel.Sdk.CSharp;

namespace BriveRel.Tests;

public class SdkTests
{
    /// <summary>
    /// Clears the activity registry before serializing, so two definitions compare on their root
    /// tree and metadata alone; registry entries are checked separately by key.
    /// </summary>
    private static string RootJson(WorkflowDefinition d) =>
        WorkflowJsonSerializer.SerializeDefinition(d with { Activities = new Dictionary<string, ActivityDefinition>() });

    [Fact]
    public void Builder_defines_every_node_kind_with_unique_refs_and_registered_activities()
    {
        var def = Defs.Full();

        // Every later lookup by node kind or activity name searches this flat list, so a node the
        // walk does not yield cannot satisfy the asserts below.
        var nodes = Defs.Walk(def.Root).ToList();
        Type[] kinds =
        [
            typeof(SequenceNode), typeof(ActivityNode), typeof(ParallelNode), typeof(InclusiveNode), typeof(ChoiceNode),
            typeof(LoopNode), typeof(TimerWaitNode), typeof(TryCatchNode), typeof(SignalWaitNode),
            typeof(CompensationScopeNode), typeof(HumanTaskNode), typeof(CronWaitNode),
        ];
        // Both sides are sorted by type name, so walk order does not matter. The definition must
        // contain all twelve kinds, each at least once, and no other kind.
        Assert.Equal(kinds.OrderBy(t => t.Name), nodes.Select(n => n.GetType()).Distinct().OrderBy(t => t.Name));
        // Refs must be unique across the whole tree: the distinct count equals the node count only
        // when no two nodes share a ref.
        Assert.Equal(nodes.Count, nodes.Select(n => n.NodeRef).Distinct().Count());
        Assert.Equal(new WorkflowId("order"), def.Metadata.WorkflowId);
        Assert.Equal(2, def.Metadata.Version);

        var charge = nodes.OfType<ActivityNode>().Single(a => a.ActivityName == "Charge");
        // An inline input is stored as the $literal: prefix followed by the value's JSON, here an
        // object with Amount 42.
        Assert.Equal("$literal:{\"Amount\":42}", charge.InputMapping);
        // The registry is keyed by activity name and records the input type by its full CLR type
        // name.
        Assert.Equal(typeof(ChargeInput).FullName, def.Activities["Charge"].Ref.InputTypeName);
        Assert.Contains("Refund", def.Activities.Keys);
        Assert.Contains("UndoDebit", def.Activities.Keys);
        var loop = nodes.OfType<LoopNode>().Single();
        // The loop keeps its cap of 3 and the JSON path it tests before each further iteration.
        Assert.Equal((3, "$.more"), (loop.MaxIterations, loop.WhilePath));
        Assert.Equal(TimeSpan.FromHours(1), nodes.OfType<HumanTaskNode>().Single().Sla);
    }

    [Fact]
    public void Builder_refuses_a_non_positive_loop_cap_and_a_missing_root()
    {
        // The cap is checked as soon as Loop is called with 0, so the exception is thrown inside
        // the Sequence callback, before Build is reached.
        Assert.Throws<ArgumentOutOfRangeException>(() =>
            Workflow.Define("w", 1).Sequence(s => s.Loop(0, b => b.Activity<Poll>())));
        // Define alone sets no root node, and Build refuses to produce a definition without one.
        Assert.Throws<InvalidOperationException>(() => Workflow.Define("w", 1).Build());
    }

    [Fact]
    public void Bpmn_export_then_import_gives_back_the_same_definition()
    {
        var def = Defs.Full();

        // Export returns a result, and GetValue unwraps it to the XML text.
        var xml = Bpmn20WorkflowExporter.Export(def).GetValue();
        var imported = Bpmn20WorkflowImporter.Import(xml);

        Assert.True(imported.IsSuccess());
        // The registry is cleared on both sides, so the root tree and metadata must match exactly;
        // the Refund assert covers the registry.
        Assert.Equal(RootJson(def), RootJson(imported.GetValue()));
        Assert.Contains("Refund", imported.GetValue().Activities.Keys);
    }

    [Fact]
    public void Bpmn_export_links_flows_to_a_composite_whose_ref_starts_with_a_digit()
    {
        var def = Workflow.Define("w", 1).Sequence(s => s.Parallel(p => p.Activity<Pack>().Activity<Label>()).Activity<Ship>()).Build();
        var root = (SequenceNode)def.Root;
        // Record with-expressions rename only the parallel composite, to "1p". XML IDs are
        // NCNames, which may not begin with a digit, so the flows must still reach the composite
        // under whatever id the exporter writes.
        def = def with { Root = root with { Children = [root.Children[0] with { NodeRef = "1p" }, root.Children[1]] } };

        var imported = Bpmn20WorkflowImporter.Import(Bpmn20WorkflowExporter.Export(def).GetValue());

        Assert.True(imported.IsSuccess());
        // The sequence's children come back in their original order, which shows the flows into
        // and out of the renamed composite were followed.
        Assert.Equal(new[] { typeof(ParallelNode), typeof(ActivityNode) }, ((SequenceNode)imported.GetValue().Root).Children.Select(c => c.GetType()));
    }

    [Theory]
    [InlineData("<bpmn:process id=\"p\" isExecutable=\"true\"><bpmn:inclusiveGateway id=\"g\"/></bpmn:process>", "inclusiveGateway")]
    [InlineData("<bpmn:process id=\"p\"><bpmn:extensionElements><mw:node kind=\"process\" version=\"v2\"/></bpmn:extensionElements></bpmn:process>", "version")]
    [InlineData("<bpmn:process id=\"p\"><bpmn:startEvent id=\"s\"/><bpmn:intermediateCatchEvent id=\"t\"><bpmn:timerEventDefinition/></bpmn:intermediateCatchEvent><bpmn:sequenceFlow id=\"f\" sourceRef=\"s\" targetRef=\"t\"/></bpmn:process>", "duration")]
    [InlineData("<bpmn:process id=\"p\"><bpmn:startEvent id=\"s\"/><bpmn:subProcess id=\"l\"><bpmn:standardLoopCharacteristics loopMaximum=\"0\"/></bpmn:subProcess><bpmn:sequenceFlow id=\"f\" sourceRef=\"s\" targetRef=\"l\"/></bpmn:process>", "maxIterations")]
    [InlineData("<bpmn:process id=\"p\"", "corrupt")]
    [InlineData("<bpmn:process id=\"p\"><bpmn:startEvent id=\"s\"/><bpmn:userTask id=\"u\"><bpmn:extensionElements><mw:node kind=\"humanTask\" sla=\"soon\"/></bpmn:extensionElements></bpmn:userTask><bpmn:sequenceFlow id=\"f\" sourceRef=\"s\" targetRef=\"u\"/></bpmn:process>", "SLA")]
    public void Bpmn_import_refuses_what_it_cannot_execute(string process, string hint)
    {
        // Wraps each fragment in a definitions root that declares the bpmn and mw prefixes it
        // uses. The corrupt case never closes its process tag, so that document is malformed XML.
        var xml = "<bpmn:definitions xmlns:bpmn=\"http://www.omg.org/spec/BPMN/20100524/MODEL\" xmlns:mw=\"https://robotico.dev/briverel/bpmn\">"
                  + process + "</bpmn:definitions>";

        var result = Bpmn20WorkflowImporter.Import(xml);

        Assert.True(result.IsError(out var error));
        Assert.Equal(BriveRelErrors.InvalidDefinition, error.Code);
        // The hint names what was refused: an inclusive gateway in an executable process, node
        // version v2, a timer with no duration, a loop maximum of 0, unparseable XML, and the SLA
        // "soon".
        Assert.Contains(hint, error.Message);
    }

    [Fact]
    public void Mermaid_export_draws_nodes_and_edges()
    {
        // Six leaves and three composites (sequence, choice, parallel) make nine nodes in all.
        var def = Workflow.Define("m", 1).Sequence(s => s
                .Activity<Reserve>()
                .Choice(c => c.Case<Ship>("ship", "$.ship").Case<Pickup>("pickup", "$.pickup"))
                .Parallel(p => p.Activity<Pack>().Activity<Label>())
                .Signal("go"))
            .Build();

        var text = MermaidWorkflowExporter.Export(def).GetValue();
        // Splitting on '\n' and trimming '\r' makes the line checks independent of the newline
        // style the exporter writes.
        var lines = text.Split('\n').Select(l => l.TrimEnd('\r')).ToList();

        Assert.Equal("flowchart TD", lines[0]);
        Assert.Contains("n_act_1[\"Reserve (activity)\"]", lines);
        // Node ids are numbered in post-order, children before their parent: Reserve 1, Ship 2,
        // Pickup 3, choice 4, Pack 5, Label 6, parallel 7, signal 8, and the root sequence last at
        // 9.
        Assert.Contains("n_seq_9[\"sequence (sequence)\"]", lines);
        Assert.Contains("n_signal_8[\"wait:go (signalWait)\"]", lines);
        // The sequence draws an edge only to its first child.
        Assert.Contains("n_seq_9 --> n_act_1", lines);
        // Later steps are chained sibling to sibling. A composite is the source of the edge to the
        // next step, so n_par_7 also links to n_signal_8.
        Assert.Contains("n_act_1 --> n_choice_4", lines);
        // Choice edges carry the case name as their label.
        Assert.Contains("n_choice_4 -->|pickup| n_act_3", lines);
        Assert.Contains("n_par_7 --> n_act_6", lines);
        Assert.Contains("n_par_7 --> n_signal_8", lines);
        // Exactly nine labelled node lines, one per node, so no node is drawn twice.
        Assert.Equal(9, lines.Count(l => l.Contains("[\"")));
    }

    [Fact]
    public void Json_round_trip_of_a_definition()
    {
        var def = Defs.Full();

        // The full definition is serialized, including the activity registry.
        var json = WorkflowJsonSerializer.SerializeDefinition(def);
        var back = WorkflowJsonSerializer.DeserializeDefinition(json);

        // Reserializing the copy must give identical text, which checks the whole tree without
        // needing value equality on node types.
        Assert.Equal(json, WorkflowJsonSerializer.SerializeDefinition(back));
        // Node kinds are written as camel-case kind discriminators.
        Assert.Contains("\"kind\":\"compensationScope\"", json);
        Assert.IsType<SequenceNode>(back.Root);
        Assert.Equal(def.Metadata.WorkflowId, back.Metadata.WorkflowId);
    }

    [Fact]
    public void Json_round_trip_of_events()
    {
        var at = new DateTimeOffset(2026, 1, 2, 3, 4, 5, TimeSpan.Zero);
        HistoryEvent[] events =
        [
            new WorkflowStartedEvent { Revision = 1, RecordedAt = at, InputJson = "{\"a\":1}", DefinitionVersion = 2 },
            new ActivityScheduledEvent { Revision = 2, RecordedAt = at, ActivityName = "Reserve", InvocationId = "i1", InputJson = "{}" },
            new ActivityFailedEvent { Revision = 3, RecordedAt = at, InvocationId = "i1", ErrorCode = "E", ErrorMessage = "boom" },
            new TimerStartedEvent { Revision = 4, RecordedAt = at, TimerId = "t1", Duration = TimeSpan.FromMinutes(5) },
            new ParallelForkEvent { Revision = 5, RecordedAt = at, ForkId = "f", BranchCount = 2, BranchNodeRefs = ["a", "b"] },
            new HumanTaskCompletedEvent { Revision = 6, RecordedAt = at, TaskId = "k", ResultJson = "{\"ok\":true}" },
            new WorkflowCanceledEvent { Revision = 7, RecordedAt = at, Reason = "stop" },
        ];

        foreach (var e in events)
        {
            var json = WorkflowJsonSerializer.SerializeEvent(e);
            var back = WorkflowJsonSerializer.DeserializeEvent(json);

            // Each event must come back as its own concrete type, reserialize to identical JSON,
            // and keep its revision and timestamp.
            Assert.IsType(e.GetType(), back);
            Assert.Equal(json, WorkflowJsonSerializer.SerializeEvent(back));
            Assert.Equal((e.Revision, e.RecordedAt), (back.Revision, back.RecordedAt));
        }

        // Record value equality is asserted only for the scheduled event, whose members are all
        // strings and numbers.
        Assert.Equal(events[1], WorkflowJsonSerializer.DeserializeEvent(WorkflowJsonSerializer.SerializeEvent(events[1])));
        // The kind discriminator is written as the first property of the event object.
        Assert.StartsWith("{\"kind\":\"timerStarted\"", WorkflowJsonSerializer.SerializeEvent(events[3]));
    }

    [Fact]
    public void Json_errors_come_back_as_typed_results()
    {
        // A truncated document gives InvalidDefinition from the Try method instead of an
        // exception.
        Assert.True(WorkflowJsonSerializer.TryDeserializeDefinition("{\"schemaVersion\":").IsError(out var defError));
        Assert.Equal(BriveRelErrors.InvalidDefinition, defError.Code);
        // JSON null yields no object and is refused as an error as well.
        Assert.True(WorkflowJsonSerializer.TryDeserializeDefinition("null").IsError(out _));

        // An unrecognised kind gives UnknownEvent, a different code from a malformed definition.
        Assert.True(WorkflowJsonSerializer.TryDeserializeEvent("{\"kind\":\"nope\",\"revision\":1}").IsError(out var evError));
        Assert.Equal(BriveRelErrors.UnknownEvent, evError.Code);
    }
}
