using BriveRel.Sdk.CSharp;
namespace BriveRel.Tests;
public class Scratch
{
    static readonly DateTimeOffset At = DateTimeOffset.UnixEpoch;
    static List<HistoryEvent> H = new();
    static IReadOnlyList<WorkflowCommand> Step(WorkflowDefinition d, List<HistoryEvent> h)
    {
        var st = WorkflowInterpreter.Replay(d, h.ToArray());
        var c = WorkflowInterpreter.EvaluateNextCommands(d, st);
        foreach (var e in WorkflowInterpreter.TryMapCommandsToEvents(c, At).GetValue()) h.Add(e with { Revision = h.Count + 1 });
        return c;
    }
    [Fact]
    public void RootParallelAndComp()
    {
        var full = Workflow.Define("p", 1).Sequence(s => s.Parallel(p => p.Activity<Pack>().Activity<Label>())).Build();
        var def = Bpmn20WorkflowImporter.Import(Bpmn20WorkflowExporter.Export(full).GetValue()).GetValue();
        Assert.IsType<ParallelNode>(def.Root);
        var h = new List<HistoryEvent> { new WorkflowStartedEvent { Revision = 1, RecordedAt = At, InputJson = "{}" } };
        var c = Step(def, h);
        foreach (var s in c.OfType<ScheduleActivityCommand>()) h.Add(new ActivityCompletedEvent { Revision = h.Count + 1, RecordedAt = At, InvocationId = s.InvocationId, OutputJson = "{}" });
        Assert.IsType<JoinParallelCommand>(Assert.Single(Step(def, h)));
        Assert.IsType<CompleteWorkflowCommand>(Assert.Single(Step(def, h)));

        var comp = Workflow.Define("c", 1).Sequence(s => s.Activity<Reserve>().Compensation(b => b.Activity<Debit>().Activity<Credit>(), "Refund").Activity<Ship>()).Build();
        h = new List<HistoryEvent> { new WorkflowStartedEvent { Revision = 1, RecordedAt = At, InputJson = "{}" } };
        var names = new List<string>();
        for (int i = 0; i < 12; i++)
        {
            c = Step(comp, h);
            names.Add(string.Join(",", c.Select(x => x.GetType().Name + (x is ScheduleActivityCommand sa ? ":" + sa.ActivityName : ""))));
            foreach (var s in c.OfType<ScheduleActivityCommand>()) h.Add(new ActivityCompletedEvent { Revision = h.Count + 1, RecordedAt = At, InvocationId = s.InvocationId, OutputJson = "{}" });
        }
        Assert.Fail(string.Join(" | ", names));
    }
}
