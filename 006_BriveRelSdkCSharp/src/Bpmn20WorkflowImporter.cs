/*
 * Turns a BPMN 2.0 XML string into a WorkflowDefinition whose root is a tree of ControlFlowNode
 * objects. Import parses the text, picks a process, checks it with Bpmn20.RefuseUnsupported, and
 * hands it to ImportContainer. ImportContainer reads the sequence-flow graph and maps each element
 * through ImportElement. ImportElement dispatches on the element's kind to one of the per-kind
 * importers, and gateway, loop, try/catch and compensation importers call back into ImportElement
 * or ImportContainer, so nesting is handled by recursion. Failures travel upward as error Results;
 * the only exceptions caught are XmlException and FormatException from duration parsing.
 */
using System.Globalization;
using System.Xml;
using System.Xml.Linq;
using Robotico.Result;
using Robotico.Result.Errors;

namespace BriveRel.Sdk.CSharp;

/// <summary>
/// Static BPMN 2.0 workflow importer. Reads the process extension attributes and derives the
/// typed plan shape (kinds, durations, SLA, compensators).
/// </summary>
public static class Bpmn20WorkflowImporter
{
    /// <summary>Imports a non-empty BPMN 2.0 XML document into a typed workflow definition.</summary>
    public static Result<WorkflowDefinition> Import(string bpmnXml)
    {
        // Null, empty or whitespace input throws instead of returning a failed Result, so callers
        // must pass real text.
        ArgumentException.ThrowIfNullOrWhiteSpace(bpmnXml);

        XDocument xml;
        try
        {
            // Only XmlException is turned into a failed Result; the parser's message is appended
            // to the error text.
            xml = XDocument.Parse(bpmnXml, LoadOptions.None);
        }
        catch (XmlException ex)
        {
            return Bpmn20.FailOf<WorkflowDefinition>($"BPMN XML is corrupt: {ex.Message}");
        }

        var root = xml.Root;
        if (root is null)
        {
            return Bpmn20.FailOf<WorkflowDefinition>("BPMN document has no root.");
        }

        // Searches all descendants, not just direct children. It prefers the first process whose
        // isExecutable is "true" in any letter case, and otherwise takes the first process of any
        // kind.
        var process = root.Descendants(Bpmn20.Process)
                         .FirstOrDefault(p => string.Equals(Bpmn20.Attr(p, "isExecutable"), "true", StringComparison.OrdinalIgnoreCase))
                     ?? root.Descendants(Bpmn20.Process).FirstOrDefault();
        if (process is null)
        {
            return Bpmn20.FailOf<WorkflowDefinition>("BPMN document has no process.");
        }

        // The whole process is checked before any node is built, so an unsupported construct fails
        // early rather than midway through the tree.
        var guard = Bpmn20.RefuseUnsupported(process);
        if (guard.IsError(out var guardError))
        {
            return Result.Error<WorkflowDefinition>(guardError!);
        }

        var rootNode = ImportContainer(process);
        if (rootNode.IsError(out var rootError))
        {
            return Result.Error<WorkflowDefinition>(rootError!);
        }

        var rootProcess = rootNode.GetValue();
        var meta = Bpmn20.MwNode(process);
        // The workflow id comes from the workflowId extension value and falls back to the
        // process's id attribute.
        var id = Bpmn20.Ext(meta, "workflowId");
        if (string.IsNullOrWhiteSpace(id))
        {
            id = Bpmn20.Attr(process, "id");
        }

        // A missing version means 1. Text such as "3" parses to 3, while "3.0" or "v3" fails. The
        // parse uses the invariant culture so the result does not depend on machine settings.
        var version = 1;
        var versionText = Bpmn20.Ext(meta, "version");
        if (!string.IsNullOrWhiteSpace(versionText)
            && !int.TryParse(versionText, NumberStyles.Integer, CultureInfo.InvariantCulture, out version))
        {
            return Bpmn20.FailOf<WorkflowDefinition>("BPMN process version is not an integer.");
        }

        var tenant = Bpmn20.Ext(meta, "tenant");
        var description = Bpmn20.Ext(meta, "description");
        // The description fallback order is the description extension value, then the process name
        // attribute, then the id itself (see the metadata below).
        if (string.IsNullOrWhiteSpace(description))
        {
            description = Bpmn20.Attr(process, "name");
        }

        var schema = Bpmn20.Ext(meta, "schema");
        if (string.IsNullOrWhiteSpace(schema))
        {
            schema = WorkflowDefinition.CurrentSchemaVersion;
        }

        // Ordinal keys keep activity names case-sensitive. CollectActivities fills this dictionary
        // from the finished node tree, so the tree must be built first.
        var activities = new Dictionary<string, ActivityDefinition>(StringComparer.Ordinal);
        Bpmn20.CollectActivities(rootProcess, activities);

        // Tags are always empty here, and a blank tenant maps to TenantId.Default.
        var metadata = new WorkflowMetadata(
            new WorkflowId(id),
            version,
            string.IsNullOrWhiteSpace(tenant) ? TenantId.Default : new TenantId(tenant),
            Array.Empty<string>(),
            string.IsNullOrWhiteSpace(description) ? id : description);

        return Result.Success<WorkflowDefinition>(
            new WorkflowDefinition(schema, metadata, activities, rootProcess));
    }

    /// <summary>Reconstructs a container's scope from its sequence flows (a single node here is not wrapped).</summary>
    private static Result<ControlFlowNode> ImportContainer(XElement container)
    {
        // The graph is read before the guard runs. For the top-level process the same guard
        // already ran in Import, so it runs a second time on that element.
        var graph = Bpmn20Graph.Read(container);
        var containerGuard = Bpmn20.RefuseUnsupported(container);
        if (containerGuard.IsError(out var containerError))
        {
            return Result.Error<ControlFlowNode>(containerError!);
        }

        // ImportElement is passed as the mapper for every element the graph walks from its start.
        // Any mapping error aborts the whole container.
        var chain = graph.ChainFromStart(ImportElement);
        if (chain.IsError(out var chainError))
        {
            return Result.Error<ControlFlowNode>(chainError!);
        }

        var scope = chain.GetValue();
        // A one-element scope is returned as is, so a single-step body adds no extra SequenceNode
        // layer.
        if (scope.Count == 1)
        {
            return Result.Success<ControlFlowNode>(scope[0]);
        }

        // The NodeRef for a wrapping sequence is chosen in order: the rootNodeRef extension value,
        // then the container id. For example, a container whose id is "mwf_start" falls through to
        // "seq".
        var id = Bpmn20.Ext(Bpmn20.MwNode(container), "rootNodeRef");
        if (string.IsNullOrWhiteSpace(id))
        {
            id = Bpmn20.Attr(container, "id");
        }

        if (string.IsNullOrWhiteSpace(id) || id == "mwf_start" || id == "mwf_end")
        {
            id = "seq";
        }

        return Result.Success<ControlFlowNode>(new SequenceNode(scope) { NodeRef = id });
    }

    /// <summary>Maps one executable element back to its typed plan node.</summary>
    private static Result<ControlFlowNode> ImportElement(XElement element)
    {
        // An explicit kind from KindOf wins over the inferred one. Only "unknown" is rejected; any
        // other unlisted kind is treated as a container and imported as a sequence via the default
        // arm.
        var kind = Bpmn20.KindOf(element) ?? Bpmn20.InferKind(element);
        var id = Bpmn20.Attr(element, "id");
        var ext = Bpmn20.MwNode(element);

        return kind switch
        {
            "activity" => Result.Success<ControlFlowNode>(
                new ActivityNode(Bpmn20.NameOr(ext, "activityName", element)) { NodeRef = id, InputMapping = EmptyToNull(Bpmn20.Ext(ext, "inputMapping")) }),
            "humanTask" => ImportHumanTaskResult(element, ext, id),
            "timerWait" => ImportTimer(element, ext, id),
            "cronWait" => ImportCron(element, ext, id),
            "signalWait" => Result.Success<ControlFlowNode>(
                new SignalWaitNode(Bpmn20.NameOr(ext, "signalName", element)) { NodeRef = id }),
            "sequence" => ImportContainer(element),
            "parallel" => ImportParallel(element, id),
            "inclusive" => ImportInclusive(element, id),
            "choice" => ImportChoice(element, id),
            "loop" => ImportLoop(element, ext, id),
            "tryCatch" => ImportTryCatch(element, id),
            "compensationScope" or "compensation" => ImportCompensation(element, ext, id),
            "unknown" => Bpmn20.FailOf<ControlFlowNode>($"Unsupported BPMN element '{element.Name.LocalName}'."),
            _ => ImportContainer(element)
        };
    }

    private static HumanTaskNode ImportHumanTask(XElement element, XElement ext, string id)
    {
        var slaText = Bpmn20.Ext(ext, "sla");
        // The SLA is an xs:duration such as "PT30M"; an invalid value throws a FormatException
        // here, which the caller turns into a failed result.
        TimeSpan? sla = string.IsNullOrWhiteSpace(slaText) ? null : XmlConvert.ToTimeSpan(slaText);

        var groupsText = Bpmn20.Ext(ext, "candidateGroups");
        // For example, "ops, finance,,audit" yields ops, finance and audit; empty items are
        // dropped and whitespace around items is trimmed.
        IReadOnlyList<string> groups = string.IsNullOrWhiteSpace(groupsText)
            ? Array.Empty<string>()
            : groupsText.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        var assignee = Bpmn20.Ext(ext, "assignee");
        // A whitespace-only assignee is stored as null, so the node distinguishes "no assignee"
        // from a value.
        if (string.IsNullOrWhiteSpace(assignee))
        {
            assignee = null;
        }

        return new HumanTaskNode(Bpmn20.NameOr(ext, "taskName", element), assignee, groups, sla) { NodeRef = id };
    }

    private static Result<ControlFlowNode> ImportHumanTaskResult(XElement element, XElement ext, string id)
    {
        // Only FormatException from the SLA conversion is turned into a failed Result; any other
        // exception propagates.
        try
        {
            return Result.Success<ControlFlowNode>(ImportHumanTask(element, ext, id));
        }
        catch (FormatException)
        {
            return Bpmn20.FailOf<ControlFlowNode>("Human task SLA is not ISO 8601.");
        }
    }

    /// <summary>
    /// Optional paths and mappings are kept as null rather than blank strings.
    /// </summary>
    private static string? EmptyToNull(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value;

    private static Result<ControlFlowNode> ImportTimer(XElement element, XElement ext, string id)
    {
        // The extension value takes precedence. Otherwise the text of the first timeDuration
        // descendant is used; for example, "PT5M" becomes five minutes, while "5 minutes" throws
        // FormatException and yields the ISO 8601 error.
        var durationText = Bpmn20.Ext(ext, "duration");
        if (string.IsNullOrWhiteSpace(durationText))
        {
            durationText = element.Descendants(Bpmn20.TimeDuration).FirstOrDefault()?.Value ?? string.Empty;
        }

        if (string.IsNullOrWhiteSpace(durationText))
        {
            return Bpmn20.FailOf<ControlFlowNode>("Timer catch event is missing a duration.");
        }

        try
        {
            return Result.Success<ControlFlowNode>(new TimerWaitNode(XmlConvert.ToTimeSpan(durationText)) { NodeRef = id });
        }
        catch (FormatException)
        {
            return Bpmn20.FailOf<ControlFlowNode>("Timer duration is not ISO 8601.");
        }
    }

    private static Result<ControlFlowNode> ImportParallel(XElement element, string id)
    {
        var graph = Bpmn20Graph.Read(element);
        // Only the fork gateway's outgoing flows define branches. Each target is imported as a
        // single element, so a multi-step branch must sit inside its own container element.
        var fork = graph.Split(Bpmn20.ParallelGateway);
        if (fork is null)
        {
            return Bpmn20.FailOf<ControlFlowNode>("Parallel subprocess is missing a fork gateway.");
        }

        var branches = new List<ControlFlowNode>();
        // Branches keep the order that graph.Outgoing returns. A fork with no outgoing flows
        // yields a ParallelNode with an empty branch list.
        foreach (var branchFlow in graph.Outgoing(Bpmn20.Attr(fork, "id")))
        {
            if (!graph.TryGetNode(branchFlow.Target, out var branchRef))
            {
                return Bpmn20.FailOf<ControlFlowNode>($"Parallel branch target '{branchFlow.Target}' is missing.");
            }

            var branch = ImportElement(branchRef);
            if (branch.IsError(out var branchError))
            {
                return Result.Error<ControlFlowNode>(branchError!);
            }

            branches.Add(branch.GetValue());
        }

        return Result.Success<ControlFlowNode>(new ParallelNode(branches) { NodeRef = id });
    }

    private static Result<ControlFlowNode> ImportChoice(XElement element, string id)
    {
        var graph = Bpmn20Graph.Read(element);
        var fork = graph.Split(Bpmn20.ExclusiveGateway);
        if (fork is null)
        {
            return Bpmn20.FailOf<ControlFlowNode>("Choice subprocess is missing an exclusive gateway.");
        }

        var cases = new List<ChoiceCase>();
        ControlFlowNode? defaultBranch = null;
        foreach (var branchFlow in graph.Outgoing(Bpmn20.Attr(fork, "id")))
        {
            if (!graph.TryGetNode(branchFlow.Target, out var branchRef))
            {
                return Bpmn20.FailOf<ControlFlowNode>($"Choice branch target '{branchFlow.Target}' is missing.");
            }

            var branch = ImportElement(branchRef);
            if (branch.IsError(out var branchError))
            {
                return Result.Error<ControlFlowNode>(branchError!);
            }

            var branchValue = branch.GetValue();
            // A flow counts as the default when it is flagged IsDefault or is named exactly
            // "default" (case-sensitive). If several flows match, the last one processed becomes
            // the default.
            if (branchFlow.IsDefault || string.Equals(branchFlow.Name, "default", StringComparison.Ordinal))
            {
                defaultBranch = branchValue;
                continue;
            }

            // An unnamed flow uses its branch's NodeRef as the case name.
            var caseName = string.IsNullOrWhiteSpace(branchFlow.Name) ? branchValue.NodeRef : branchFlow.Name!;
            cases.Add(new ChoiceCase(caseName, branchValue) { WhenPath = EmptyToNull(branchFlow.WhenPath) });
        }

        return Result.Success<ControlFlowNode>(
            new ChoiceNode(cases, defaultBranch) { NodeRef = id });
    }

    private static Result<ControlFlowNode> ImportLoop(XElement element, XElement ext, string id)
    {
        var maxText = Bpmn20.Ext(ext, "maxIterations");
        if (string.IsNullOrWhiteSpace(maxText))
        {
            // The iteration limit comes from the maxIterations extension value, then the
            // loopMaximum attribute on a direct standardLoopCharacteristics child, and otherwise
            // defaults to "1".
            maxText = (string?)element.Element(Bpmn20.StandardLoopCharacteristics)?.Attribute("loopMaximum") ?? "1";
        }

        // For example, "0", "-3" and "abc" all fail, while "5" gives a limit of 5.
        if (!int.TryParse(maxText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var max) || max <= 0)
        {
            return Bpmn20.FailOf<ControlFlowNode>("Loop maxIterations must be a positive integer.");
        }

        // The loop body is the element's own inner flow chain, imported the same way as a sequence
        // container.
        var body = ImportContainer(element);
        if (body.IsError(out var bodyError))
        {
            return Result.Error<ControlFlowNode>(bodyError!);
        }

        return Result.Success<ControlFlowNode>(
            new LoopNode(body.GetValue(), max) { NodeRef = id, WhilePath = EmptyToNull(Bpmn20.Ext(ext, "whilePath")) });
    }

    private static Result<ControlFlowNode> ImportTryCatch(XElement element, string id)
    {
        var graph = Bpmn20Graph.Read(element);
        // Only direct children are searched, and the first boundary event is used. Its
        // attachedToRef names the try activity.
        var boundary = element.Elements(Bpmn20.BoundaryEvent).FirstOrDefault();
        if (boundary is null)
        {
            return Bpmn20.FailOf<ControlFlowNode>("Try/catch subprocess is missing a boundary error event.");
        }

        var attached = Bpmn20.Attr(boundary, "attachedToRef");
        if (!graph.TryGetNode(attached, out var tryRef))
        {
            return Bpmn20.FailOf<ControlFlowNode>($"Try/catch attached activity '{attached}' is missing.");
        }

        var tryNode = ImportElement(tryRef);
        if (tryNode.IsError(out var tryError))
        {
            return Result.Error<ControlFlowNode>(tryError!);
        }

        // The handler is the target of the boundary event's first outgoing flow; any further flows
        // are not read.
        var boundaryFlow = graph.Outgoing(Bpmn20.Attr(boundary, "id")).FirstOrDefault();
        if (boundaryFlow is null)
        {
            return Bpmn20.FailOf<ControlFlowNode>("Try/catch boundary event has no outgoing flow.");
        }

        if (!graph.TryGetNode(boundaryFlow.Target, out var catchRef))
        {
            return Bpmn20.FailOf<ControlFlowNode>($"Try/catch handler '{boundaryFlow.Target}' is missing.");
        }

        var catchNode = ImportElement(catchRef);
        if (catchNode.IsError(out var catchError))
        {
            return Result.Error<ControlFlowNode>(catchError!);
        }

        return Result.Success<ControlFlowNode>(new TryCatchNode(tryNode.GetValue(), catchNode.GetValue()) { NodeRef = id });
    }

    private static Result<ControlFlowNode> ImportCompensation(XElement element, XElement ext, string id)
    {
        var compensation = Bpmn20.Ext(ext, "compensationActivity");
        // If there is no extension value, the name of the first direct-child serviceTask with
        // isForCompensation "true" is used. A matching task with a blank name still fails below.
        if (string.IsNullOrWhiteSpace(compensation))
        {
            var comp = element.Elements(Bpmn20.ServiceTask)
                .FirstOrDefault(t => string.Equals(Bpmn20.Attr(t, "isForCompensation"), "true", StringComparison.OrdinalIgnoreCase));
            compensation = comp is null ? string.Empty : Bpmn20.Attr(comp, "name");
        }

        if (string.IsNullOrWhiteSpace(compensation))
        {
            return Bpmn20.FailOf<ControlFlowNode>("Compensation scope is missing a compensation activity.");
        }

        // The body is the element's whole flow chain, imported the same way as a sequence
        // container.
        var body = ImportContainer(element);
        if (body.IsError(out var bodyError))
        {
            return Result.Error<ControlFlowNode>(bodyError!);
        }

        return Result.Success<ControlFlowNode>(
            new CompensationScopeNode(body.GetValue(), compensation) { NodeRef = id, Compensators = ParseCompensators(Bpmn20.Ext(ext, "compensators")) });
    }

    private static Result<ControlFlowNode> ImportCron(XElement element, XElement ext, string id)
    {
        var expression = Bpmn20.Ext(ext, "expression");
        if (string.IsNullOrWhiteSpace(expression))
        {
            // The element name is the fallback expression. The literal "cron" (exact case) is
            // rejected as a placeholder, and any other text is accepted without syntax checking.
            expression = Bpmn20.Attr(element, "name");
        }

        if (string.IsNullOrWhiteSpace(expression) || string.Equals(expression, "cron", StringComparison.Ordinal))
        {
            return Bpmn20.FailOf<ControlFlowNode>("Cron wait is missing an expression.");
        }

        return Result.Success<ControlFlowNode>(new CronWaitNode(expression) { NodeRef = id });
    }

    private static Result<ControlFlowNode> ImportInclusive(XElement element, string id)
    {
        var graph = Bpmn20Graph.Read(element);
        // The fork is located by the parallel gateway element name, just as in ImportParallel. The
        // condition on each branch comes from its flow's WhenPath, and a blank condition becomes
        // null.
        var fork = graph.Split(Bpmn20.ParallelGateway);
        if (fork is null)
        {
            return Bpmn20.FailOf<ControlFlowNode>("Inclusive subprocess is missing a fork gateway.");
        }

        var branches = new List<InclusiveBranch>();
        foreach (var branchFlow in graph.Outgoing(Bpmn20.Attr(fork, "id")))
        {
            if (!graph.TryGetNode(branchFlow.Target, out var branchRef))
            {
                return Bpmn20.FailOf<ControlFlowNode>($"Inclusive branch target '{branchFlow.Target}' is missing.");
            }

            var branch = ImportElement(branchRef);
            if (branch.IsError(out var branchError))
            {
                return Result.Error<ControlFlowNode>(branchError!);
            }

            // Each branch is a single imported element paired with its condition, in the order of
            // the fork's outgoing flows.
            branches.Add(new InclusiveBranch(branch.GetValue(), EmptyToNull(branchFlow.WhenPath)));
        }

        return Result.Success<ControlFlowNode>(new InclusiveNode(branches) { NodeRef = id });
    }

    private static IReadOnlyDictionary<string, string> ParseCompensators(string? text)
    {
        // Blank input yields a new empty dictionary rather than null, so callers can read the
        // result directly.
        if (string.IsNullOrWhiteSpace(text))
        {
            return new Dictionary<string, string>(StringComparer.Ordinal);
        }

        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var item in text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var split = item.IndexOf('=');
            // Items without '=', starting with '=' or ending with '=' are skipped; for example,
            // "=x" and "y=" are ignored.
            if (split <= 0 || split == item.Length - 1)
            {
                continue;
            }

            // The split is at the first '=', so "k=v=w" maps k to "v=w". A repeated key keeps the
            // last value.
            result[item[..split]] = item[(split + 1)..];
        }

        return result;
    }
}
