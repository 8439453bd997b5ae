/*
 * Accumulates inclusive branches for a WorkflowBuilder. Each Activity call registers the type's
 * simple name with object input and output types, creates an ActivityNode with a fresh "act" ref,
 * and pairs it with an optional condition path; BuildNode wraps them with an "incl" ref.
 */
namespace BriveRel.Sdk.CSharp;

public sealed class InclusiveBuilder
{
    private readonly WorkflowBuilder _owner;
    private readonly List<InclusiveBranch> _branches = new();

    internal InclusiveBuilder(WorkflowBuilder owner)
    {
        _owner = owner;
    }

    public InclusiveBuilder Activity<TActivity>(string? whenPath = null)
        where TActivity : class
    {
        var name = typeof(TActivity).Name;
        _owner.RegisterActivity(name, typeof(object), typeof(object));
        ControlFlowNode activity = new ActivityNode(name) { NodeRef = _owner.NextNodeRef("act") };
        _branches.Add(new InclusiveBranch(activity, whenPath));
        return this;
    }

    internal ControlFlowNode BuildNode() => new InclusiveNode(_branches) { NodeRef = _owner.NextNodeRef("incl") };
}
