/*
 * Turns a workflow definition tree into a BPMN 2.0 XML string. Export hands the definition to a
 * writer that fills one process element: a start event, then the root node's emitted elements,
 * then an end event, all linked by sequence flows. Each node kind maps to a BPMN element, and each
 * element gets an extension block recording its kind and attributes. Composite nodes emit their
 * children into the shared process element first; EmitInto then moves those children into the
 * composite's subprocess. Write keeps adding to the process element, so a writer serves a single
 * Write call, as Export uses it.
 */
using System.Xml.Linq;

namespace BriveRel.Sdk.CSharp;

/// <summary>
/// Exports a <see cref="WorkflowDefinition"/> as an executable BPMN 2.0 process.
/// </summary>
public static class Bpmn20WorkflowExporter
{
    /// <summary>
    /// Produces a BPMN 2.0 XML document from a workflow definition.
    /// Every node carries a namespaced <c>extensionElements</c> block with
    /// its kind and attributes for the round-trip converter.
    /// </summary>
    public static Robotico.Result.Result<string> Export(WorkflowDefinition definition)
    {
        // A null definition throws instead of returning a failed result. Any Result this method
        // returns is a success, and exceptions raised while writing propagate unwrapped.
        ArgumentNullException.ThrowIfNull(definition);
        var writer = new BpmnExportWriter(definition);
        return Robotico.Result.Result.Success(writer.Write());
    }

    /// <summary>
    /// Entry is the id that incoming flows target and Exit is the id that outgoing flows leave
    /// from. Every emitter here returns the same id for both: the leaf's id or the subprocess id.
    /// </summary>
    private readonly record struct FlowSpan(string Entry, string Exit);

    private sealed class BpmnExportWriter
    {
        private readonly WorkflowDefinition _definition;
        private readonly XElement _process;
        /// <summary>
        /// One counter covers top-level and nested flows, so flow ids sf_1, sf_2, … are unique
        /// across the whole document.
        /// </summary>
        private int _flowCount;

        internal BpmnExportWriter(WorkflowDefinition definition)
        {
            _definition = definition;
            var metadata = definition.Metadata;
            // The process id is the encoded workflow id, while the extension block keeps the raw
            // values. Extensions drops pairs whose value is empty.
            _process = new XElement(
                Bpmn20.Process,
                new XAttribute("id", XmlId(metadata.WorkflowId.Value)),
                new XAttribute("name", metadata.Description),
                new XAttribute("isExecutable", "true"),
                Extensions(
                    "process",
                    ("workflowId", metadata.WorkflowId.Value),
                    ("version", metadata.Version.ToString(System.Globalization.CultureInfo.InvariantCulture)),
                    ("tenant", metadata.TenantId.Value),
                    ("schema", definition.SchemaVersion),
                    ("description", metadata.Description),
                    ("rootNodeRef", definition.Root.NodeRef)));
        }

        internal string Write()
        {
            _process.Add(new XElement(Bpmn20.StartEvent, new XAttribute("id", "mwf_start"), new XAttribute("name", "start")));

            var previous = "mwf_start";
            // A root sequence is flattened, so its children chain directly between start and end
            // with no subprocess around them. For root [A, B] with leaf children the flows are
            // mwf_start→A (sf_1), A→B (sf_2), then B→mwf_end (sf_3). If a child is composite, its
            // inner flows take counter values first.
            if (_definition.Root is SequenceNode sequence)
            {
                foreach (var child in sequence.Children)
                {
                    var span = Emit(child);
                    Flow(previous, span.Entry);
                    previous = span.Exit;
                }
            }
            else
            {
                // Any other root kind becomes a single element, possibly a subprocess, placed
                // between the start and end events.
                var span = Emit(_definition.Root);
                Flow("mwf_start", span.Entry);
                previous = span.Exit;
            }

            _process.Add(new XElement(Bpmn20.EndEvent, new XAttribute("id", "mwf_end"), new XAttribute("name", "end")));
            // previous holds the last exit, or still mwf_start when the root sequence has no
            // children; the empty case yields a direct start→end flow.
            Flow(previous, "mwf_end");

            // Bpmn20Diagram.Build reads the finished process, so it runs only after every element
            // and flow has been added.
            var document = new XDocument(
                new XDeclaration("1.0", "utf-8", "yes"),
                new XElement(
                    Bpmn20.Bpmn + "definitions",
                    new XAttribute(XNamespace.Xmlns + "bpmn", Bpmn20.Bpmn.NamespaceName),
                    new XAttribute(XNamespace.Xmlns + "bpmndi", Bpmn20.Bpmndi.NamespaceName),
                    new XAttribute(XNamespace.Xmlns + "dc", Bpmn20.Dc.NamespaceName),
                    new XAttribute(XNamespace.Xmlns + "di", Bpmn20.Di.NamespaceName),
                    new XAttribute(XNamespace.Xmlns + "mw", Bpmn20.Mw.NamespaceName),
                    new XAttribute("targetNamespace", Bpmn20.Mw.NamespaceName),
                    _process,
                    Bpmn20Diagram.Build(_process)));
            // XDocument.ToString leaves out the XML declaration, so it is prepended here.
            return document.Declaration + Environment.NewLine + document.ToString();
        }

        /// <summary>
        /// Activity and human-task attributes that are null become empty strings, which Extensions
        /// then omits. Candidate groups are joined with commas, and the SLA is written as an XML
        /// duration. An unrecognised node type falls back to a service task of kind "unknown" with
        /// no extra attributes, so export does not fail on it.
        /// </summary>
        private FlowSpan Emit(ControlFlowNode node) => node switch
        {
            SequenceNode sequence => EmitSequence(sequence),
            ParallelNode parallel => EmitParallel(parallel),
            InclusiveNode inclusive => EmitInclusive(inclusive),
            CronWaitNode cron => EmitCron(cron),
            ChoiceNode choice => EmitChoice(choice),
            LoopNode loop => EmitLoop(loop),
            TryCatchNode tryCatch => EmitTryCatch(tryCatch),
            CompensationScopeNode scope => EmitCompensation(scope),
            ActivityNode activity => Leaf(
                Bpmn20.ServiceTask,
                activity.NodeRef,
                activity.ActivityName,
                "activity",
                ("activityName", activity.ActivityName),
                ("inputMapping", activity.InputMapping ?? string.Empty)),
            HumanTaskNode task => Leaf(
                Bpmn20.UserTask,
                task.NodeRef,
                task.TaskName,
                "humanTask",
                ("taskName", task.TaskName),
                ("assignee", task.Assignee ?? string.Empty),
                ("candidateGroups", string.Join(',', task.CandidateGroups)),
                ("sla", task.Sla is { } sla ? System.Xml.XmlConvert.ToString(sla) : string.Empty)),
            TimerWaitNode timer => EmitTimer(timer),
            SignalWaitNode signal => EmitSignal(signal),
            _ => Leaf(Bpmn20.ServiceTask, node.NodeRef, "unknown", "unknown"),
        };

        private FlowSpan EmitSequence(SequenceNode sequence)
        {
            // An empty sequence still needs an id that flows can connect to, so it becomes a
            // single intermediate throw event instead of an empty subprocess.
            if (sequence.Children.Count is 0)
            {
                return Leaf(Bpmn20.IntermediateThrowEvent, sequence.NodeRef, "sequence", "sequence");
            }

            // The inner start and end ids are the raw NodeRef plus a suffix; only the subprocess
            // id itself goes through XmlId.
            var host = SubProcess(sequence.NodeRef, "sequence", "sequence");
            var start = sequence.NodeRef + "_s";
            var end = sequence.NodeRef + "_e";
            host.Add(new XElement(Bpmn20.StartEvent, new XAttribute("id", start)));
            var previous = start;
            foreach (var child in sequence.Children)
            {
                // Each child lands in _process first and EmitInto then moves it into host. The
                // flow from the previous exit is created afterwards, so it references the child's
                // real entry id.
                var span = EmitInto(host, child);
                FlowInto(host, previous, span.Entry);
                previous = span.Exit;
            }

            host.Add(new XElement(Bpmn20.EndEvent, new XAttribute("id", end)));
            FlowInto(host, previous, end);
            // host is appended only after its children have been moved into it. An enclosing
            // EmitInto moves every element appended after its mark, so it carries this subprocess
            // along with all of its contents.
            _process.Add(host);
            // Composite nodes return the subprocess id, XmlId(NodeRef), as entry and exit, so
            // flows and boundary attachments reference the emitted element.
            return new FlowSpan(XmlId(sequence.NodeRef), XmlId(sequence.NodeRef));
        }

        private FlowSpan EmitParallel(ParallelNode parallel)
        {
            var host = SubProcess(parallel.NodeRef, "parallel", "parallel");
            var fork = parallel.NodeRef + "_fork";
            var join = parallel.NodeRef + "_join";
            var start = parallel.NodeRef + "_s";
            var end = parallel.NodeRef + "_e";
            host.Add(new XElement(Bpmn20.StartEvent, new XAttribute("id", start)));
            host.Add(new XElement(Bpmn20.ParallelGateway, new XAttribute("id", fork), new XAttribute("name", "fork")));
            host.Add(new XElement(Bpmn20.ParallelGateway, new XAttribute("id", join), new XAttribute("name", "join")));
            host.Add(new XElement(Bpmn20.EndEvent, new XAttribute("id", end)));
            FlowInto(host, start, fork);
            foreach (var branch in parallel.Branches)
            {
                var span = EmitInto(host, branch);
                FlowInto(host, fork, span.Entry);
                FlowInto(host, span.Exit, join);
            }

            FlowInto(host, join, end);
            _process.Add(host);
            return new FlowSpan(XmlId(parallel.NodeRef), XmlId(parallel.NodeRef));
        }

        /// <summary>
        /// A leaf is appended straight to _process; when it belongs to a composite, the enclosing
        /// EmitInto relocates it.
        /// </summary>
        private FlowSpan Leaf(
            System.Xml.Linq.XName name,
            string nodeRef,
            string label,
            string kind,
            params (string Name, string Value)[] extra)
        {
            var id = XmlId(nodeRef);
            _process.Add(new XElement(
                name,
                new XAttribute("id", id),
                new XAttribute("name", label),
                Extensions(kind, extra)));
            return new FlowSpan(id, id);
        }

        private FlowSpan EmitInto(XElement parent, ControlFlowNode node)
        {
            // mark is the child count before emission, and the extension block and any existing
            // elements are counted. Emit only appends, so the elements after mark are exactly this
            // node's output: its leaf or subprocess and any top-level flows.
            var mark = _process.Elements().Count();
            var span = Emit(node);
            // ToList takes a snapshot first, because removing elements while enumerating
            // _process.Elements() would alter the sequence being read.
            foreach (var element in _process.Elements().Skip(mark).ToList())
            {
                element.Remove();
                parent.Add(element);
            }

            return span;
        }

        private XElement SubProcess(string nodeRef, string name, string kind, params (string Name, string Value)[] extra)
        {
            return new XElement(
                Bpmn20.SubProcess,
                new XAttribute("id", XmlId(nodeRef)),
                new XAttribute("name", name),
                Extensions(kind, extra));
        }

        private void Flow(string from, string to, string? name = null, bool isDefault = false)
        {
            _process.Add(CreateFlow(from, to, name, isDefault, null));
        }

        private void FlowInto(XElement parent, string from, string to, string? name = null, bool isDefault = false, string? whenPath = null)
        {
            parent.Add(CreateFlow(from, to, name, isDefault, whenPath));
        }

        /// <summary>
        /// Optional attributes are added only when given. A name or whenPath that is null or
        /// whitespace is omitted, and whenPath goes in the Mw namespace.
        /// </summary>
        private XElement CreateFlow(string from, string to, string? name, bool isDefault, string? whenPath)
        {
            _flowCount++;
            var element = new XElement(
                Bpmn20.SequenceFlow,
                new XAttribute("id", "sf_" + _flowCount.ToString(System.Globalization.CultureInfo.InvariantCulture)),
                new XAttribute("sourceRef", from),
                new XAttribute("targetRef", to));
            if (!string.IsNullOrWhiteSpace(name))
            {
                element.Add(new XAttribute("name", name));
            }

            if (isDefault)
            {
                element.Add(new XAttribute("isDefault", "true"));
            }

            if (!string.IsNullOrWhiteSpace(whenPath))
            {
                element.Add(new XAttribute(Bpmn20.Mw + "whenPath", whenPath));
            }

            return element;
        }

        /// <summary>
        /// Entries are written as key=value pairs joined by commas in the dictionary's enumeration
        /// order, so {a: x, b: y} gives "a=x,b=y". An empty map gives an empty string, which
        /// Extensions then omits.
        /// </summary>
        private static string FormatCompensators(IReadOnlyDictionary<string, string> map)
        {
            if (map.Count is 0)
            {
                return string.Empty;
            }

            var parts = new List<string>(map.Count);
            foreach (var kv in map)
            {
                parts.Add(kv.Key + "=" + kv.Value);
            }

            return string.Join(',', parts);
        }

        /// <summary>
        /// An inclusive node has the same shape as a parallel one, and both gateways are written as
        /// parallel gateways. The branch condition is carried only by the mw:whenPath attribute on
        /// each fork→branch flow.
        /// </summary>
        private FlowSpan EmitInclusive(InclusiveNode inclusive)
        {
            var host = SubProcess(inclusive.NodeRef, "inclusive", "inclusive");
            var fork = inclusive.NodeRef + "_fork";
            var join = inclusive.NodeRef + "_join";
            var start = inclusive.NodeRef + "_s";
            var end = inclusive.NodeRef + "_e";
            host.Add(new XElement(Bpmn20.StartEvent, new XAttribute("id", start)));
            host.Add(new XElement(Bpmn20.ParallelGateway, new XAttribute("id", fork), new XAttribute("name", "fork")));
            host.Add(new XElement(Bpmn20.ParallelGateway, new XAttribute("id", join), new XAttribute("name", "join")));
            host.Add(new XElement(Bpmn20.EndEvent, new XAttribute("id", end)));
            FlowInto(host, start, fork);
            foreach (var branch in inclusive.Branches)
            {
                var span = EmitInto(host, branch.Branch);
                FlowInto(host, fork, span.Entry, whenPath: branch.WhenPath);
                FlowInto(host, span.Exit, join);
            }

            FlowInto(host, join, end);
            _process.Add(host);
            return new FlowSpan(XmlId(inclusive.NodeRef), XmlId(inclusive.NodeRef));
        }

        /// <summary>
        /// A choice uses exclusive gateways. Each case flow from the split carries the case name as
        /// its name and the case's whenPath, and the cases are emitted in list order.
        /// </summary>
        private FlowSpan EmitChoice(ChoiceNode choice)
        {
            var host = SubProcess(choice.NodeRef, "choice", "choice");
            var split = choice.NodeRef + "_split";
            var join = choice.NodeRef + "_join";
            var start = choice.NodeRef + "_s";
            var end = choice.NodeRef + "_e";
            host.Add(new XElement(Bpmn20.StartEvent, new XAttribute("id", start)));
            host.Add(new XElement(Bpmn20.ExclusiveGateway, new XAttribute("id", split), new XAttribute("name", "choice")));
            host.Add(new XElement(Bpmn20.ExclusiveGateway, new XAttribute("id", join), new XAttribute("name", "join")));
            host.Add(new XElement(Bpmn20.EndEvent, new XAttribute("id", end)));
            FlowInto(host, start, split);
            foreach (var choiceCase in choice.Cases)
            {
                var span = EmitInto(host, choiceCase.Branch);
                FlowInto(host, split, span.Entry, choiceCase.CaseName, false, choiceCase.WhenPath);
                FlowInto(host, span.Exit, join);
            }

            // A default branch is optional. When present, it is emitted after all cases, and its
            // split flow is named "default" and flagged isDefault="true".
            if (choice.Default is not null)
            {
                var span = EmitInto(host, choice.Default);
                FlowInto(host, split, span.Entry, "default", true);
                FlowInto(host, span.Exit, join);
            }

            FlowInto(host, join, end);
            _process.Add(host);
            return new FlowSpan(XmlId(choice.NodeRef), XmlId(choice.NodeRef));
        }

        /// <summary>
        /// MaxIterations appears twice: in the extension block and as loopMaximum on the loop
        /// characteristics. The while condition is kept only in the extension block and is dropped
        /// when it is null.
        /// </summary>
        private FlowSpan EmitLoop(LoopNode loop)
        {
            var host = SubProcess(
                loop.NodeRef,
                "loop",
                "loop",
                ("maxIterations", loop.MaxIterations.ToString(System.Globalization.CultureInfo.InvariantCulture)),
                ("whilePath", loop.WhilePath ?? string.Empty));
            // The loop characteristics go in before any inner element, right after the extension
            // block, so they precede the start event, the body and the flows.
            host.Add(new XElement(
                Bpmn20.StandardLoopCharacteristics,
                new XAttribute("loopMaximum", loop.MaxIterations.ToString(System.Globalization.CultureInfo.InvariantCulture))));
            var start = loop.NodeRef + "_s";
            var end = loop.NodeRef + "_e";
            host.Add(new XElement(Bpmn20.StartEvent, new XAttribute("id", start)));
            var body = EmitInto(host, loop.Body);
            host.Add(new XElement(Bpmn20.EndEvent, new XAttribute("id", end)));
            FlowInto(host, start, body.Entry);
            FlowInto(host, body.Exit, end);
            _process.Add(host);
            return new FlowSpan(XmlId(loop.NodeRef), XmlId(loop.NodeRef));
        }

        /// <summary>
        /// The try and catch bodies are both moved into host. The boundary error event attaches to
        /// trySpan.Entry, which is the try node's own element id because composites return their
        /// subprocess id. The error path then leads to the catch body, and both exits meet at an
        /// exclusive join before the end event.
        /// </summary>
        private FlowSpan EmitTryCatch(TryCatchNode tryCatch)
        {
            var host = SubProcess(tryCatch.NodeRef, "tryCatch", "tryCatch");
            var start = tryCatch.NodeRef + "_s";
            var end = tryCatch.NodeRef + "_e";
            var join = tryCatch.NodeRef + "_join";
            host.Add(new XElement(Bpmn20.StartEvent, new XAttribute("id", start)));
            var trySpan = EmitInto(host, tryCatch.Try);
            var catchSpan = EmitInto(host, tryCatch.Catch);
            var error = tryCatch.NodeRef + "_err";
            host.Add(new XElement(
                Bpmn20.BoundaryEvent,
                new XAttribute("id", error),
                new XAttribute("attachedToRef", trySpan.Entry),
                new XElement(Bpmn20.ErrorEventDefinition)));
            host.Add(new XElement(Bpmn20.ExclusiveGateway, new XAttribute("id", join)));
            host.Add(new XElement(Bpmn20.EndEvent, new XAttribute("id", end)));
            FlowInto(host, start, trySpan.Entry);
            FlowInto(host, trySpan.Exit, join);
            FlowInto(host, error, catchSpan.Entry);
            FlowInto(host, catchSpan.Exit, join);
            FlowInto(host, join, end);
            _process.Add(host);
            return new FlowSpan(XmlId(tryCatch.NodeRef), XmlId(tryCatch.NodeRef));
        }

        /// <summary>
        /// The compensation task isForCompensation="true" is added inside the scope but gets no
        /// sequence flow. Only start→body→end is wired, and the compensators map is written as a
        /// "key=value" list.
        /// </summary>
        private FlowSpan EmitCompensation(CompensationScopeNode scope)
        {
            var host = SubProcess(
                scope.NodeRef,
                "compensation",
                "compensationScope",
                ("compensationActivity", scope.CompensationActivity),
                ("compensators", FormatCompensators(scope.Compensators)));
            var start = scope.NodeRef + "_s";
            var end = scope.NodeRef + "_e";
            var undo = scope.NodeRef + "_undo";
            host.Add(new XElement(Bpmn20.StartEvent, new XAttribute("id", start)));
            var body = EmitInto(host, scope.Body);
            host.Add(new XElement(
                Bpmn20.ServiceTask,
                new XAttribute("id", undo),
                new XAttribute("name", scope.CompensationActivity),
                new XAttribute("isForCompensation", "true"),
                Extensions("activity", ("activityName", scope.CompensationActivity))));
            host.Add(new XElement(Bpmn20.EndEvent, new XAttribute("id", end)));
            FlowInto(host, start, body.Entry);
            FlowInto(host, body.Exit, end);
            _process.Add(host);
            return new FlowSpan(XmlId(scope.NodeRef), XmlId(scope.NodeRef));
        }

        /// <summary>
        /// The duration is written as an XML duration, so 90 seconds becomes "PT1M30S". It goes
        /// both into the extension block and into the timer's timeDuration element.
        /// </summary>
        private FlowSpan EmitTimer(TimerWaitNode timer)
        {
            var id = XmlId(timer.NodeRef);
            var element = new XElement(
                Bpmn20.IntermediateCatchEvent,
                new XAttribute("id", id),
                new XAttribute("name", "timer"),
                Extensions("timerWait", ("duration", System.Xml.XmlConvert.ToString(timer.Duration))),
                new XElement(
                    Bpmn20.TimerEventDefinition,
                    new XElement(Bpmn20.TimeDuration, System.Xml.XmlConvert.ToString(timer.Duration))));
            _process.Add(element);
            return new FlowSpan(id, id);
        }

        /// <summary>
        /// A cron wait gets no event-definition child; its expression lives only in the extension
        /// block.
        /// </summary>
        private FlowSpan EmitCron(CronWaitNode cron)
        {
            var id = XmlId(cron.NodeRef);
            var element = new XElement(
                Bpmn20.IntermediateCatchEvent,
                new XAttribute("id", id),
                new XAttribute("name", "cron"),
                Extensions("cronWait", ("expression", cron.Expression)));
            _process.Add(element);
            return new FlowSpan(id, id);
        }

        /// <summary>
        /// signalRef is the signal name passed through XmlId, so it follows the same encoding and
        /// prefix rules as node ids.
        /// </summary>
        private FlowSpan EmitSignal(SignalWaitNode signal)
        {
            var id = XmlId(signal.NodeRef);
            var element = new XElement(
                Bpmn20.IntermediateCatchEvent,
                new XAttribute("id", id),
                new XAttribute("name", signal.SignalName),
                Extensions("signalWait", ("signalName", signal.SignalName)),
                new XElement(Bpmn20.SignalEventDefinition, new XAttribute("signalRef", XmlId(signal.SignalName))));
            _process.Add(element);
            return new FlowSpan(id, id);
        }
    }

    /// <summary>
    /// The kind attribute is always written. Pairs whose value is null or empty are skipped, so
    /// readers see those attributes as absent rather than empty.
    /// </summary>
    private static XElement Extensions(string kind, params (string Name, string Value)[] extra)
    {
        var node = new XElement(Bpmn20.Node, new XAttribute("kind", kind));
        foreach (var (name, value) in extra)
        {
            if (!string.IsNullOrEmpty(value))
            {
                node.Add(new XAttribute(name, value));
            }
        }

        return new XElement(Bpmn20.ExtensionElements, node);
    }

    /// <summary>
    /// EncodeLocalName escapes characters that are not valid in an XML name as _xHHHH_ sequences; a
    /// name such as "order-1" passes through unchanged.
    /// </summary>
    private static string XmlId(string nodeRef)
    {
        var encoded = System.Xml.XmlConvert.EncodeLocalName(nodeRef);
        // The result gets an "n_" prefix when it is empty or its first character is neither a
        // letter nor an underscore, so that it can serve as an element id.
        return encoded.Length is 0 || !(char.IsLetter(encoded[0]) || encoded[0] is '_')
            ? "n_" + encoded
            : encoded;
    }
}
