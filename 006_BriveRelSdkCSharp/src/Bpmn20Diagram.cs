/*
 * Produces a BPMNDiagram element for a process with placeholder geometry so the definition carries
 * diagram data. Each recognised flow node anywhere inside the process, including inside
 * subprocesses, gets a shape on a six-column grid. Each sequence flow with an id gets an edge with
 * two fixed waypoints. Diagram ids are the model ids with "_di" appended, and the plane and
 * diagram ids are prefixes plus the process id.
 */
using System.Xml.Linq;

namespace BriveRel.Sdk.CSharp;

internal static class Bpmn20Diagram
{
    internal static XElement Build(XElement process)
    {
        var processId = Bpmn20.Attr(process, "id");
        var plane = new XElement(Bpmn20.Bpmndi + "BPMNPlane",
            new XAttribute("id", "BPMNPlane_" + processId),
            new XAttribute("bpmnElement", processId));

        var index = 0;
        // DescendantsAndSelf includes the process element itself, but it is not a flow node and so
        // gets no shape.
        foreach (var element in process.DescendantsAndSelf())
        {
            var id = Bpmn20.Attr(element, "id");
            // Elements without an id cannot be referenced by bpmnElement and are skipped.
            if (string.IsNullOrWhiteSpace(id) || element.Name == Bpmn20.ExtensionElements || element.Name == Bpmn20.SequenceFlow)
                continue;
            if (!IsFlowNode(element.Name))
                continue;

            // Shapes are placed six per row, 160 apart horizontally and 140 apart vertically,
            // counted only over shapes actually emitted. For example, index 7 is column 1, row 1,
            // giving x=240 and y=220.
            var (width, height) = Size(element.Name);
            plane.Add(new XElement(Bpmn20.Bpmndi + "BPMNShape",
                new XAttribute("id", id + "_di"),
                new XAttribute("bpmnElement", id),
                new XElement(Bpmn20.Dc + "Bounds",
                    new XAttribute("x", (80 + ((index % 6) * 160)).ToString(System.Globalization.CultureInfo.InvariantCulture)),
                    new XAttribute("y", (80 + ((index / 6) * 140)).ToString(System.Globalization.CultureInfo.InvariantCulture)),
                    new XAttribute("width", width.ToString(System.Globalization.CultureInfo.InvariantCulture)),
                    new XAttribute("height", height.ToString(System.Globalization.CultureInfo.InvariantCulture)))));
            index++;
        }

        // Edges ignore the shape positions: every edge runs from (0,0) to (100,0).
        foreach (var flow in process.Descendants(Bpmn20.SequenceFlow))
        {
            var id = Bpmn20.Attr(flow, "id");
            if (string.IsNullOrWhiteSpace(id))
                continue;
            plane.Add(new XElement(Bpmn20.Bpmndi + "BPMNEdge",
                new XAttribute("id", id + "_di"),
                new XAttribute("bpmnElement", id),
                new XElement(Bpmn20.Di + "waypoint",
                    new XAttribute("x", "0"),
                    new XAttribute("y", "0")),
                new XElement(Bpmn20.Di + "waypoint",
                    new XAttribute("x", "100"),
                    new XAttribute("y", "0"))));
        }

        return new XElement(Bpmn20.Bpmndi + "BPMNDiagram",
            new XAttribute("id", "BPMNDiagram_" + processId),
            plane);
    }

    /// <summary>
    /// Only these element names get shapes; script, manual, send, receive and business-rule tasks
    /// do not.
    /// </summary>
    private static bool IsFlowNode(XName name) =>
        name == Bpmn20.StartEvent || name == Bpmn20.EndEvent || name == Bpmn20.ServiceTask
        || name == Bpmn20.UserTask || name == Bpmn20.SubProcess || name == Bpmn20.ParallelGateway
        || name == Bpmn20.ExclusiveGateway || name == Bpmn20.IntermediateCatchEvent
        || name == Bpmn20.IntermediateThrowEvent || name == Bpmn20.BoundaryEvent;

    /// <summary>
    /// Events are 36 square, gateways 50 square, subprocesses 400 by 200, and everything else 100
    /// by 80.
    /// </summary>
    private static (int Width, int Height) Size(XName name)
    {
        if (name == Bpmn20.StartEvent || name == Bpmn20.EndEvent || name == Bpmn20.BoundaryEvent)
            return (36, 36);
        if (name == Bpmn20.ParallelGateway || name == Bpmn20.ExclusiveGateway)
            return (50, 50);
        if (name == Bpmn20.SubProcess)
            return (400, 200);
        return (100, 80);
    }
}
