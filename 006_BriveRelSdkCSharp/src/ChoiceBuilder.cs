/*
 * Accumulates the cases of a choice for a WorkflowBuilder. Each Case registers the activity type's
 * simple name with object input and output types and wraps it in an ActivityNode with a fresh
 * "act" ref. BuildNode then emits a ChoiceNode without a default branch.
 */
namespace BriveRel.Sdk.CSharp;

public sealed class ChoiceBuilder
{
    private readonly WorkflowBuilder _owner;
    private readonly List<ChoiceCase> _cases = new();

    internal ChoiceBuilder(WorkflowBuilder owner)
    {
        _owner = owner;
    }

    public ChoiceBuilder Case<TActivity>(string caseName, string? whenPath = null)
        where TActivity : class
    {
        var name = typeof(TActivity).Name;
        _owner.RegisterActivity(name, typeof(object), typeof(object));
        ControlFlowNode activity = new ActivityNode(name) { NodeRef = _owner.NextNodeRef("act") };
        _cases.Add(new ChoiceCase(caseName, activity) { WhenPath = whenPath });
        return this;
    }

    internal ControlFlowNode BuildNode()
        => new ChoiceNode(_cases, null) { NodeRef = _owner.NextNodeRef("choice") };
}
