/*
 * Holds the XML names of BPMN 2.0 elements plus small helpers for reading BPMN definitions. The
 * attribute readers return an empty string instead of null, so callers can test with
 * IsNullOrWhiteSpace. MwNode finds the extension node that KindOf reads, and InferKind derives a
 * kind from an element's own shape and children. Fail and FailOf build error results that share
 * one error code. RefuseUnsupported rejects a fixed set of constructs, and CollectActivities walks
 * a finished control-flow tree to register one activity definition per name.
 */
using System.Xml.Linq;
using Robotico.Result;
using Robotico.Result.Errors;

namespace BriveRel.Sdk.CSharp;

internal static class Bpmn20
{
    internal static readonly XNamespace Bpmn = "http://www.omg.org/spec/BPMN/20100524/MODEL";
    internal static readonly XNamespace Bpmndi = "http://www.omg.org/spec/BPMN/20100524/DI";
    internal static readonly XNamespace Dc = "http://www.omg.org/spec/DD/20100524/DC";
    internal static readonly XNamespace Di = "http://www.omg.org/spec/DD/20100524/DI";
    internal static readonly XNamespace Mw = "https://robotico.dev/briverel/bpmn";

    internal static readonly XName Process = Bpmn + "process";
    internal static readonly XName StartEvent = Bpmn + "startEvent";
    internal static readonly XName EndEvent = Bpmn + "endEvent";
    internal static readonly XName SequenceFlow = Bpmn + "sequenceFlow";
    internal static readonly XName ServiceTask = Bpmn + "serviceTask";
    internal static readonly XName ScriptTask = Bpmn + "scriptTask";
    internal static readonly XName ManualTask = Bpmn + "manualTask";
    internal static readonly XName SendTask = Bpmn + "sendTask";
    internal static readonly XName ReceiveTask = Bpmn + "receiveTask";
    internal static readonly XName BusinessRuleTask = Bpmn + "businessRuleTask";
    internal static readonly XName UserTask = Bpmn + "userTask";
    internal static readonly XName IntermediateThrowEvent = Bpmn + "intermediateThrowEvent";
    internal static readonly XName SubProcess = Bpmn + "subProcess";
    internal static readonly XName ParallelGateway = Bpmn + "parallelGateway";
    internal static readonly XName ExclusiveGateway = Bpmn + "exclusiveGateway";
    internal static readonly XName InclusiveGateway = Bpmn + "inclusiveGateway";
    internal static readonly XName EventBasedGateway = Bpmn + "eventBasedGateway";
    internal static readonly XName ComplexGateway = Bpmn + "complexGateway";
    internal static readonly XName IntermediateCatchEvent = Bpmn + "intermediateCatchEvent";
    internal static readonly XName BoundaryEvent = Bpmn + "boundaryEvent";
    internal static readonly XName TimerEventDefinition = Bpmn + "timerEventDefinition";
    internal static readonly XName SignalEventDefinition = Bpmn + "signalEventDefinition";
    internal static readonly XName ErrorEventDefinition = Bpmn + "errorEventDefinition";
    internal static readonly XName TimeDuration = Bpmn + "timeDuration";
    internal static readonly XName StandardLoopCharacteristics = Bpmn + "standardLoopCharacteristics";
    internal static readonly XName ExtensionElements = Bpmn + "extensionElements";
    internal static readonly XName Node = Mw + "node";
    internal static readonly XName Incoming = Bpmn + "incoming";
    internal static readonly XName Outgoing = Bpmn + "outgoing";
    internal static readonly XName AdHocSubProcess = Bpmn + "adHocSubProcess";
    internal static readonly XName Transaction = Bpmn + "transaction";
    internal static readonly XName CallActivity = Bpmn + "callActivity";

    /// <summary>
    /// A missing attribute yields an empty string rather than null, so an absent attribute and an
    /// empty one look the same to callers.
    /// </summary>
    internal static string Attr(XElement element, string name) =>
        (string?)element.Attribute(name) ?? string.Empty;

    /// <summary>
    /// Looks only at direct children: the first extensionElements child, then its first node
    /// element in the custom namespace; null if either is missing.
    /// </summary>
    internal static XElement? MwNode(XElement element) =>
        element.Element(ExtensionElements)?.Element(Node);

    /// <summary>
    /// Null when there is no extension node or it lacks a kind attribute; a present but empty kind
    /// comes back as an empty string.
    /// </summary>
    internal static string? KindOf(XElement element) =>
        (string?)MwNode(element)?.Attribute("kind");

    /// <summary>
    /// Null-tolerant counterpart of Attr, so the result of MwNode can be passed straight in.
    /// </summary>
    internal static string Ext(XElement? element, string name) =>
        element is null ? string.Empty : (string?)element.Attribute(name) ?? string.Empty;

    /// <summary>
    /// Prefers the extension attribute and falls back to the element's own name attribute when that
    /// value is missing or whitespace. For example, an extension value of "  " with name="Charge"
    /// on the element returns "Charge".
    /// </summary>
    internal static string NameOr(XElement? ext, string attribute, XElement element)
    {
        var value = Ext(ext, attribute);
        return string.IsNullOrWhiteSpace(value) ? Attr(element, "name") : value;
    }

    /// <summary>
    /// Both failure helpers use the code MWF_INVALID_DEFINITION with Error severity and pass null
    /// for the last two SimpleError arguments.
    /// </summary>
    internal static Result Fail(string message) =>
        Result.Error(new SimpleError(
            message,
            "MWF_INVALID_DEFINITION",
            ErrorSeverity.Error,
            null,
            null));

    internal static Result<T> FailOf<T>(string message) =>
        Result.Error<T>(new SimpleError(
            message,
            "MWF_INVALID_DEFINITION",
            ErrorSeverity.Error,
            null,
            null));

    /// <summary>
    /// Scans only direct children, so constructs nested inside a subProcess need their own call. It
    /// returns at the first match, so the message names only that one construct.
    /// </summary>
    internal static Result RefuseUnsupported(XElement container)
    {
        foreach (var element in container.Elements())
        {
            var name = element.Name;
            if (name == InclusiveGateway || name == EventBasedGateway || name == ComplexGateway
                || name == AdHocSubProcess || name == Transaction || name == CallActivity)
            {
                return Fail($"BPMN construct '{name.LocalName}' is not in the BriveRel 1.2 executed surface.");
            }
        }
        return Result.Success();
    }

    /// <summary>
    /// The order of the checks decides ties. A subProcess with loop characteristics is "loop" even
    /// if it holds gateways, and a subProcess with both parallel and exclusive gateway children is
    /// "parallel". Only direct children are inspected. A catch event with neither a timer nor a
    /// signal, and any unlisted element, gives "unknown".
    /// </summary>
    internal static string InferKind(XElement element)
    {
        var name = element.Name;
        if (name == ServiceTask || name == ScriptTask || name == ManualTask || name == SendTask
            || name == ReceiveTask || name == BusinessRuleTask)
            return "activity";
        if (name == UserTask)
            return "humanTask";
        if (name == SubProcess)
        {
            if (element.Element(StandardLoopCharacteristics) is not null)
                return "loop";
            if (element.Elements(ParallelGateway).Any())
                return "parallel";
            if (element.Elements(ExclusiveGateway).Any())
                return "choice";
            if (element.Elements(BoundaryEvent).Any())
                return "tryCatch";
            return "sequence";
        }
        if (name == IntermediateCatchEvent)
        {
            if (element.Element(TimerEventDefinition) is not null)
                return "timerWait";
            if (element.Element(SignalEventDefinition) is not null)
                return "signalWait";
        }
        return "unknown";
    }

    /// <summary>
    /// Recurses through every container node kind in the switch; other node types add nothing.
    /// TryAdd keeps the first entry per name, so an activity used several times is registered once,
    /// with System.Object's full name for both type names.
    /// </summary>
    internal static void CollectActivities(ControlFlowNode node, Dictionary<string, ActivityDefinition> activities)
    {
        switch (node)
        {
            case ActivityNode activity:
                activities.TryAdd(activity.ActivityName, new ActivityDefinition(
                    new ActivityRef(activity.ActivityName, typeof(object).FullName!, typeof(object).FullName!, null, null)));
                break;
            case SequenceNode sequence:
                foreach (var child in sequence.Children)
                    CollectActivities(child, activities);
                break;
            case ParallelNode parallel:
                foreach (var child in parallel.Branches)
                    CollectActivities(child, activities);
                break;
            case InclusiveNode inclusive:
                foreach (var branch in inclusive.Branches)
                    CollectActivities(branch.Branch, activities);
                break;
            case ChoiceNode choice:
                foreach (var branch in choice.Cases)
                    CollectActivities(branch.Branch, activities);
                if (choice.Default is not null)
                    CollectActivities(choice.Default, activities);
                break;
            case LoopNode loop:
                CollectActivities(loop.Body, activities);
                break;
            case TryCatchNode tryCatch:
                CollectActivities(tryCatch.Try, activities);
                CollectActivities(tryCatch.Catch, activities);
                break;
            case CompensationScopeNode compensation:
                CollectActivities(compensation.Body, activities);
                // The compensation activity is added after the body is walked; if the body already
                // used that name, the existing entry stays.
                activities.TryAdd(compensation.CompensationActivity, new ActivityDefinition(
                    new ActivityRef(compensation.CompensationActivity, typeof(object).FullName!, typeof(object).FullName!, null, null)));
                break;
        }
    }
}
