/*
 * Indexes one level of a BPMN container, storing nodes by id and their outgoing sequence flows by
 * source id. Read is the only way to fill the graph. The query methods then pick a gateway by its
 * outgoing degree or name, or follow a straight path from the start event. ChainFromStart hands
 * each element on that path to a caller-supplied importer and stops at the first importer error.
 */
using System.Xml.Linq;
using Robotico.Result;

namespace BriveRel.Sdk.CSharp;

internal sealed class Bpmn20Graph
{
    /// <summary>
    /// Keys are compared ordinally; a later element with a duplicate id replaces the earlier one.
    /// </summary>
    private readonly Dictionary<string, XElement> _nodes = new(StringComparer.Ordinal);
    /// <summary>
    /// Flows are kept in document order per source id and are recorded even when the source or
    /// target id is not in _nodes.
    /// </summary>
    private readonly Dictionary<string, List<Flow>> _outgoing = new(StringComparer.Ordinal);

    internal sealed record Flow(string Target, string Name, bool IsDefault, string WhenPath);

    internal static Bpmn20Graph Read(XElement container)
    {
        var graph = new Bpmn20Graph();
        foreach (var element in container.Elements())
        {
            var id = Bpmn20.Attr(element, "id");
            if (!string.IsNullOrWhiteSpace(id) && element.Name != Bpmn20.SequenceFlow)
                graph._nodes[id] = element;
        }

        // Only direct sequenceFlow children are read, and a flow missing either end is dropped.
        foreach (var flow in container.Elements(Bpmn20.SequenceFlow))
        {
            var source = Bpmn20.Attr(flow, "sourceRef");
            var target = Bpmn20.Attr(flow, "targetRef");
            if (string.IsNullOrWhiteSpace(source) || string.IsNullOrWhiteSpace(target))
                continue;
            if (!graph._outgoing.TryGetValue(source, out var outgoing))
            {
                outgoing = [];
                graph._outgoing[source] = outgoing;
            }

            // Only a case-insensitive "true" marks a default flow; any other value or a missing
            // attribute means false.
            var isDefault = string.Equals(Bpmn20.Attr(flow, "isDefault"), "true", StringComparison.OrdinalIgnoreCase);
            // The condition path comes from the BriveRel namespace and is empty when absent.
            var whenPath = (string?)flow.Attribute(Bpmn20.Mw + "whenPath") ?? string.Empty;
            outgoing.Add(new Flow(target, Bpmn20.Attr(flow, "name"), isDefault, whenPath));
        }

        return graph;
    }

    internal bool TryGetNode(string id, out XElement element) => _nodes.TryGetValue(id, out element!);

    /// <summary>
    /// Ids with no recorded flows get an empty list rather than null.
    /// </summary>
    internal IReadOnlyList<Flow> Outgoing(string id) =>
        _outgoing.TryGetValue(id, out var flows) ? flows : [];

    /// <summary>
    /// Picks the gateway of the given name with the most outgoing flows; ties keep the first one
    /// seen because the comparison is strict. It returns null unless the winner has at least two
    /// flows. For example, gateways with degrees 1 and 3 yield the degree-3 one.
    /// </summary>
    internal XElement? Fork(XName gateway)
    {
        XElement? best = null;
        var bestDegree = 0;
        foreach (var node in _nodes.Values)
        {
            if (node.Name != gateway)
                continue;
            var degree = Outgoing(Bpmn20.Attr(node, "id")).Count;
            if (degree > bestDegree)
            {
                bestDegree = degree;
                best = node;
            }
        }

        return bestDegree >= 2 ? best : null;
    }

    /// <summary>
    /// A gateway named fork, choice or split wins, and if several match, the last one enumerated is
    /// used. Otherwise the highest-degree gateway is returned, first on ties, provided it has at
    /// least one outgoing flow. The -1 start lets a zero-degree gateway become the fallback, which
    /// the final check then rejects.
    /// </summary>
    internal XElement? Split(XName gateway)
    {
        XElement? named = null;
        XElement? fallback = null;
        var fallbackDegree = -1;
        foreach (var node in _nodes.Values)
        {
            if (node.Name != gateway)
                continue;
            var name = Bpmn20.Attr(node, "name");
            if (name is "fork" or "choice" or "split")
                named = node;
            var degree = Outgoing(Bpmn20.Attr(node, "id")).Count;
            if (degree > fallbackDegree)
            {
                fallbackDegree = degree;
                fallback = node;
            }
        }

        return named ?? (fallbackDegree >= 1 ? fallback : null);
    }

    /// <summary>
    /// Follows the first flow out of the first start event found. Joins, boundary events and
    /// compensation-marked elements are passed over through their first outgoing flow. Each other
    /// element is imported and the path continues only while the element has exactly one outgoing
    /// flow. With no start event, the result is an empty success.
    /// </summary>
    internal Result<IReadOnlyList<ControlFlowNode>> ChainFromStart(Func<XElement, Result<ControlFlowNode>> importElement)
    {
        var start = _nodes.Values.FirstOrDefault(n => n.Name == Bpmn20.StartEvent);
        if (start is null)
            return Result.Success<IReadOnlyList<ControlFlowNode>>([]);

        var nodes = new List<ControlFlowNode>();
        var visited = new HashSet<string>(StringComparer.Ordinal);
        var current = Outgoing(Bpmn20.Attr(start, "id")).FirstOrDefault()?.Target;
        // A revisited id makes Add return false, so a cycle ends the walk instead of looping
        // forever.
        while (!string.IsNullOrWhiteSpace(current) && visited.Add(current))
        {
            if (!_nodes.TryGetValue(current, out var element) || element.Name == Bpmn20.EndEvent)
                break;
            if (IsJoin(element) || element.Name == Bpmn20.BoundaryEvent || string.Equals(Bpmn20.Attr(element, "isForCompensation"), "true", StringComparison.OrdinalIgnoreCase))
            {
                current = Outgoing(current).FirstOrDefault()?.Target;
                continue;
            }

            var imported = importElement(element);
            if (imported.IsError(out var error))
                return Result.Error<IReadOnlyList<ControlFlowNode>>(error);
            nodes.Add(imported.GetValue());

            var outgoing = Outgoing(current);
            // An element with zero or several outgoing flows is still imported, but the chain ends
            // right after it.
            if (outgoing.Count != 1)
                break;
            current = outgoing[0].Target;
        }

        return Result.Success<IReadOnlyList<ControlFlowNode>>(nodes);
    }

    /// <summary>
    /// A parallel or exclusive gateway with at most one outgoing flow counts as a join, so only
    /// gateways that split are imported.
    /// </summary>
    private bool IsJoin(XElement element)
    {
        if (element.Name != Bpmn20.ParallelGateway && element.Name != Bpmn20.ExclusiveGateway)
            return false;
        return Outgoing(Bpmn20.Attr(element, "id")).Count <= 1;
    }
}
