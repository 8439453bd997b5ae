namespace BriveRel.Sdk.CSharp;

using System.Text.Json;

/// <summary>
/// C#-first fluent API for defining workflows
/// </summary>
public static class Workflow
{
    /// <summary>
    /// Start defining a workflow via fluent builder
    /// </summary>
    /// <param name="name">
    /// Workflow name
    /// </param>
    /// <param name="version">
    /// Version
    /// </param>
    /// <returns>
    /// Workflow builder
    /// </returns>
    public static WorkflowBuilder Define(string name, int version) => new(name, version);
}

/// <summary>
/// Fluent workflow builder
/// </summary>
public sealed class WorkflowBuilder
{
    readonly string _name;
    readonly int _version;
    /// <summary>
    /// Activity names are compared ordinally, so names that differ only in case are registered
    /// separately.
    /// </summary>
    readonly Dictionary<string, ActivityDefinition> _activities = new(StringComparer.Ordinal);
    ControlFlowNode? _root;
    int _nodeCounter;

    internal WorkflowBuilder(string name, int version)
    {
        // The name is checked here because it becomes the workflow id. The version is not
        // range-checked.
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        _name = name;
        _version = version;
    }

    /// <summary>
    /// Define root sequence block
    /// </summary>
    /// <param name="configure">
    /// Sequence builder configuration
    /// </param>
    /// <returns>
    /// Self
    /// </returns>
    public WorkflowBuilder Sequence(Action<SequenceBuilder> configure)
    {
        ArgumentNullException.ThrowIfNull(configure);
        SequenceBuilder builder = new(this);
        configure(builder);
        // Calling Sequence again replaces the root. Activities registered by the earlier call stay
        // in the registry, and the counter is not reset.
        _root = builder.BuildNode();
        return this;
    }

    /// <summary>
    /// Build workflow definition
    /// </summary>
    /// <returns>
    /// Definition snapshot
    /// </returns>
    public WorkflowDefinition Build()
    {
        // Build needs a root from Sequence(). An empty sequence still counts, because BuildNode
        // always returns a node.
        if (_root is null)
        {
            throw new InvalidOperationException("Workflow root must be configured via Sequence().");
        }

        // The metadata always uses the default tenant, has no tags, and gets a description built
        // from the name and version, e.g. "Workflow Order v2".
        WorkflowMetadata metadata = new(
            new WorkflowId(_name),
            _version,
            TenantId.Default,
            Array.Empty<string>(),
            $"Workflow {_name} v{_version}");

        // The activity dictionary is passed as is, not copied. Steps added through builders kept
        // after Build can still change what the definition sees.
        return new WorkflowDefinition(WorkflowDefinition.CurrentSchemaVersion, metadata, _activities, _root);
    }

    /// <summary>
    /// Node refs come from one counter per workflow, so every prefix shares the sequence and refs
    /// are unique across the whole tree, e.g. "act-1", "seq-2", "act-3". The counter is taken when
    /// a node is created, not at its position in the tree.
    /// </summary>
    internal string NextNodeRef(string prefix) => $"{prefix}-{Interlocked.Increment(ref _nodeCounter)}";

    internal void RegisterActivity(string activityName, Type inputType, Type outputType)
    {
        // The first registration of a name wins. A later call with more specific input or output
        // types is ignored, so the recorded types depend on the order the steps are declared.
        if (_activities.ContainsKey(activityName))
        {
            return;
        }

        ActivityRef reference = new(
            activityName,
            inputType.FullName ?? inputType.Name,
            outputType.FullName ?? outputType.Name,
            null,
            null);
        _activities[activityName] = new ActivityDefinition(reference);
    }
}

/// <summary>
/// Sequence builder
/// </summary>
public sealed class SequenceBuilder
{
    readonly WorkflowBuilder _owner;
    readonly List<ControlFlowNode> _children = new();

    internal SequenceBuilder(WorkflowBuilder owner) => _owner = owner;

    /// <summary>
    /// Register activity step by registered name
    /// </summary>
    /// <typeparam name="TActivity">
    /// Marker type whose CLR name is registered as the activity
    /// </typeparam>
    /// <param name="inputMapping">
    /// Optional input mapping expression evaluated at execution time
    /// </param>
    /// <returns>
    /// Self
    /// </returns>
    public SequenceBuilder Activity<TActivity>(string? inputMapping = null)
        where TActivity : class
    {
        // Only the short type name is used, so two activity types with the same name in different
        // namespaces map to one registered activity.
        string activityName = typeof(TActivity).Name;
        _owner.RegisterActivity(activityName, typeof(object), typeof(object));
        ActivityNode node = new(activityName)
        {
            NodeRef = _owner.NextNodeRef("act"),
            InputMapping = inputMapping,
        };
        _children.Add(node);
        return this;
    }

    /// <summary>
    /// Activity literal input via JSON
    /// </summary>
    /// <typeparam name="TActivity">
    /// Activity type
    /// </typeparam>
    /// <typeparam name="TInput">
    /// Input DTO type
    /// </typeparam>
    /// <param name="input">
    /// Input value serialized to JSON
    /// </param>
    /// <returns>
    /// Self
    /// </returns>
    public SequenceBuilder Activity<TActivity, TInput>(TInput input)
        where TActivity : class
    {
        ArgumentNullException.ThrowIfNull(input);
        string activityName = typeof(TActivity).Name;
        _owner.RegisterActivity(activityName, typeof(TInput), typeof(object));
        ActivityNode node = new(activityName)
        {
            NodeRef = _owner.NextNodeRef("act"),
            InputMapping = $"$literal:{JsonSerializer.Serialize(input)}",
        };
        _children.Add(node);
        return this;
    }

    /// <summary>
    /// Inclusive fork, conditional parallel branches
    /// </summary>
    /// <param name="configure">
    /// Configure inclusive branches
    /// </param>
    /// <returns>
    /// Self
    /// </returns>
    public SequenceBuilder Inclusive(Action<InclusiveBuilder> configure)
    {
        ArgumentNullException.ThrowIfNull(configure);
        InclusiveBuilder builder = new(_owner);
        configure(builder);
        _children.Add(builder.BuildNode());
        return this;
    }

    /// <summary>
    /// Static parallel fork (all children execute concurrently)
    /// </summary>
    /// <param name="configure">
    /// Parallel builder configuration
    /// </param>
    /// <returns>
    /// Self
    /// </returns>
    public SequenceBuilder Parallel(Action<ParallelBuilder> configure)
    {
        ArgumentNullException.ThrowIfNull(configure);
        ParallelBuilder builder = new(_owner);
        configure(builder);
        _children.Add(builder.BuildNode());
        return this;
    }

    /// <summary>
    /// Conditional choice structure
    /// </summary>
    /// <param name="configure">
    /// Choice builder configuration
    /// </param>
    /// <returns>
    /// Self
    /// </returns>
    public SequenceBuilder Choice(Action<ChoiceBuilder> configure)
    {
        ArgumentNullException.ThrowIfNull(configure);
        ChoiceBuilder builder = new(_owner);
        configure(builder);
        _children.Add(builder.BuildNode());
        return this;
    }

    /// <summary>
    /// Bounded loop over sequence body
    /// </summary>
    /// <param name="maxIterations">
    /// Safety cap
    /// </param>
    /// <param name="configure">
    /// Body sequence
    /// </param>
    /// <returns>
    /// Self
    /// </returns>
    public SequenceBuilder Loop(int maxIterations, Action<SequenceBuilder> configure)
    {
        ArgumentNullException.ThrowIfNull(configure);
        // A cap of zero or less is rejected so that every loop has a finite, positive bound.
        if (maxIterations <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(maxIterations));
        }

        SequenceBuilder body = new(_owner);
        configure(body);
        // The body sequence is built before the loop takes its ref, so the body's refs are lower
        // than the loop's. The cap is at least 1, enforced above.
        LoopNode loop = new(body.BuildNode(), maxIterations)
        {
            NodeRef = _owner.NextNodeRef("loop"),
        };
        _children.Add(loop);
        return this;
    }

    /// <summary>
    /// Bounded loop over sequence body, continued while the given path holds
    /// </summary>
    /// <param name="maxIterations">
    /// Safety cap
    /// </param>
    /// <param name="whilePath">
    /// Condition path checked for continuing the loop
    /// </param>
    /// <param name="configure">
    /// Body sequence
    /// </param>
    /// <returns>
    /// Self
    /// </returns>
    public SequenceBuilder Loop(int maxIterations, string whilePath, Action<SequenceBuilder> configure)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(whilePath);
        ArgumentNullException.ThrowIfNull(configure);
        if (maxIterations <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(maxIterations));
        }

        SequenceBuilder body = new(_owner);
        configure(body);
        // WhilePath is set only on this overload. The plain Loop leaves it unset, so that loop is
        // bounded by maxIterations alone.
        LoopNode loop = new(body.BuildNode(), maxIterations)
        {
            NodeRef = _owner.NextNodeRef("loop"),
            WhilePath = whilePath,
        };
        _children.Add(loop);
        return this;
    }

    /// <summary>
    /// Try/catch recovery
    /// </summary>
    /// <param name="tryConfigure">
    /// Try child
    /// </param>
    /// <param name="catchConfigure">
    /// Catch child
    /// </param>
    /// <returns>
    /// Self
    /// </returns>
    public SequenceBuilder TryCatch(Action<SequenceBuilder> tryConfigure, Action<SequenceBuilder> catchConfigure)
    {
        ArgumentNullException.ThrowIfNull(tryConfigure);
        ArgumentNullException.ThrowIfNull(catchConfigure);

        // The try body is configured and built before the catch body, so try refs are always lower
        // than catch refs, and both are lower than the try node's own ref.
        SequenceBuilder tryBody = new(_owner);
        tryConfigure(tryBody);
        SequenceBuilder catchBody = new(_owner);
        catchConfigure(catchBody);

        TryCatchNode node = new(tryBody.BuildNode(), catchBody.BuildNode())
        {
            NodeRef = _owner.NextNodeRef("try"),
        };
        _children.Add(node);
        return this;
    }

    /// <summary>
    /// Compensation scope with a compensation activity
    /// </summary>
    /// <param name="bodyConfigure">
    /// Body work that may succeed
    /// </param>
    /// <param name="compensationActivityName">
    /// Compensation activity
    /// </param>
    /// <returns>
    /// Self
    /// </returns>
    public SequenceBuilder Compensation(Action<SequenceBuilder> bodyConfigure, string compensationActivityName)
    {
        ArgumentNullException.ThrowIfNull(bodyConfigure);
        ArgumentException.ThrowIfNullOrWhiteSpace(compensationActivityName);
        // The compensation activity is registered before the body runs. If the body also uses this
        // name, its types are not recorded, because the first registration wins.
        _owner.RegisterActivity(compensationActivityName, typeof(object), typeof(object));

        SequenceBuilder body = new(_owner);
        bodyConfigure(body);
        CompensationScopeNode node = new(body.BuildNode(), compensationActivityName)
        {
            NodeRef = _owner.NextNodeRef("comp"),
        };
        _children.Add(node);
        return this;
    }

    /// <summary>
    /// Compensation scope with per-activity compensators
    /// </summary>
    /// <param name="bodyConfigure">
    /// Body work that may succeed
    /// </param>
    /// <param name="compensationActivityName">
    /// Default compensation activity
    /// </param>
    /// <param name="compensators">
    /// Map to compensator activity names
    /// </param>
    /// <returns>
    /// Self
    /// </returns>
    public SequenceBuilder Compensation(
        Action<SequenceBuilder> bodyConfigure,
        string compensationActivityName,
        IReadOnlyDictionary<string, string> compensators)
    {
        ArgumentNullException.ThrowIfNull(bodyConfigure);
        ArgumentException.ThrowIfNullOrWhiteSpace(compensationActivityName);
        ArgumentNullException.ThrowIfNull(compensators);
        _owner.RegisterActivity(compensationActivityName, typeof(object), typeof(object));
        // Blank compensator names are not registered but still stay in the copied map below, so
        // the map can hold entries with no activity definition.
        foreach (string name in compensators.Values)
        {
            if (!string.IsNullOrWhiteSpace(name))
            {
                _owner.RegisterActivity(name, typeof(object), typeof(object));
            }
        }

        SequenceBuilder body = new(_owner);
        bodyConfigure(body);
        CompensationScopeNode node = new(body.BuildNode(), compensationActivityName)
        {
            NodeRef = _owner.NextNodeRef("comp"),
            Compensators = new Dictionary<string, string>(compensators, StringComparer.Ordinal),
        };
        _children.Add(node);
        return this;
    }

    /// <summary>
    /// Human task gateway step
    /// </summary>
    /// <param name="taskName">
    /// Task name
    /// </param>
    /// <param name="assignee">
    /// Optional assignee
    /// </param>
    /// <param name="candidateGroups">
    /// Optional candidate groups
    /// </param>
    /// <param name="sla">
    /// Optional SLA timeout
    /// </param>
    /// <returns>
    /// Self
    /// </returns>
    public SequenceBuilder HumanTask(
        string taskName,
        string? assignee = null,
        IReadOnlyList<string>? candidateGroups = null,
        TimeSpan? sla = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(taskName);
        // A null candidate group list becomes an empty array, so the node never holds null groups.
        // Assignee and SLA are passed as given and may be null.
        HumanTaskNode node = new(taskName, assignee, candidateGroups ?? Array.Empty<string>(), sla)
        {
            NodeRef = _owner.NextNodeRef("task"),
        };
        _children.Add(node);
        return this;
    }

    /// <summary>
    /// Cron-triggered wait
    /// </summary>
    /// <param name="expression">
    /// Cron expression
    /// </param>
    /// <returns>
    /// Self
    /// </returns>
    public SequenceBuilder Cron(string expression)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(expression);
        CronWaitNode node = new(expression)
        {
            NodeRef = _owner.NextNodeRef("cron"),
        };
        _children.Add(node);
        return this;
    }

    /// <summary>
    /// Timer wait
    /// </summary>
    /// <param name="duration">
    /// Duration
    /// </param>
    /// <returns>
    /// Self
    /// </returns>
    public SequenceBuilder Timer(TimeSpan duration)
    {
        // The duration is not validated, so zero or negative values reach the node as given.
        TimerWaitNode node = new(duration)
        {
            NodeRef = _owner.NextNodeRef("timer"),
        };
        _children.Add(node);
        return this;
    }

    /// <summary>
    /// Signal wait step
    /// </summary>
    /// <param name="signalName">
    /// Signal name
    /// </param>
    /// <returns>
    /// Self
    /// </returns>
    public SequenceBuilder Signal(string signalName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(signalName);

        SignalWaitNode node = new(signalName)
        {
            NodeRef = _owner.NextNodeRef("signal"),
        };
        _children.Add(node);
        return this;
    }

    /// <summary>
    /// The sequence takes its ref only when it is built, after all its children have taken theirs,
    /// so a parent always has a higher number than its children. A root with one activity gives
    /// "act-1" then "seq-2".
    /// </summary>
    internal ControlFlowNode BuildNode() =>
        new SequenceNode(_children)
        {
            NodeRef = _owner.NextNodeRef("seq"),
        };
}

/// <summary>
/// Parallel builder ("all branches complete" join)
/// </summary>
public sealed class ParallelBuilder
{
    readonly WorkflowBuilder _owner;
    readonly List<ControlFlowNode> _branches = new();

    internal ParallelBuilder(WorkflowBuilder owner) => _owner = owner;

    /// <summary>
    /// Add activity branch
    /// </summary>
    /// <typeparam name="TActivity">
    /// Activity type
    /// </typeparam>
    /// <returns>
    /// Self
    /// </returns>
    public ParallelBuilder Activity<TActivity>()
        where TActivity : class
    {
        string activityName = typeof(TActivity).Name;
        _owner.RegisterActivity(activityName, typeof(object), typeof(object));
        ActivityNode node = new(activityName)
        {
            NodeRef = _owner.NextNodeRef("act"),
        };
        _branches.Add(node);
        return this;
    }

    /// <summary>
    /// Branches are only activities and all must complete before the join. An empty builder gives a
    /// parallel node with no branches.
    /// </summary>
    internal ControlFlowNode BuildNode() =>
        new ParallelNode(_branches)
        {
            NodeRef = _owner.NextNodeRef("par"),
        };
}
