using System.Text.Json;
using Jalronor.Sdk.Ui.Primitives.Feedback;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Jalronor.Sdk.Ui.Components.Graphs;

/// <summary>
/// The nodes and edges of a flow graph, checked and ready for a <see cref="GraphView"/> to draw.
/// </summary>
/// <remarks>
/// Nodes repeated by id, edges repeated by id and edges whose ends are not nodes of the graph
/// are left out and logged.
/// </remarks>
public sealed partial class GraphDrawing
{
    internal const string TheLine = "--line";

    private readonly Dictionary<string, int> _places;

    private GraphDrawing(
        IReadOnlyList<GraphDrawnNode> nodes,
        Dictionary<string, int> places,
        string json)
    {
        Nodes = nodes;
        _places = places;
        Json = json;
    }

    internal IReadOnlyList<GraphDrawnNode> Nodes { get; }

    internal string Json { get; }

    /// <summary>Works out the graph <paramref name="nodes"/> and <paramref name="edges"/> go
    /// together in, as <paramref name="direction"/> lays the nodes out.
    /// </summary>
    public static GraphDrawing Of(
        IReadOnlyList<GraphNode> nodes,
        IReadOnlyList<GraphEdge>? edges = null,
        GraphDirection direction = GraphDirection.LeftToRight,
        ILogger? log = null)
    {
        ArgumentNullException.ThrowIfNull(nodes);
        edges ??= [];
        log ??= NullLogger.Instance;

        var drawn = new List<GraphDrawnNode>(nodes.Count);
        var places = new Dictionary<string, int>(nodes.Count, StringComparer.Ordinal);

        foreach (var node in nodes)
        {
            // The first node of an id keeps its place; a later one is skipped, so places run 0, 1,
            // 2 over the nodes that are kept only.
            if (!places.TryAdd(node.Id, drawn.Count))
            {
                TheNodeIsRepeated(log, node.Id);
                continue;
            }

            drawn.Add(new()
            {
                Id = node.Id,
                Label = node.Label,
                Caption = node.Caption,
                Tone = StatusTones.RoleOf(node.Tone),
                Badge = node.Badge,
                Dimmed = node.Dimmed,
            });
        }

        var connections = new List<GraphDrawnEdge>(edges.Count);
        var seen = new HashSet<string>(StringComparer.Ordinal);

        foreach (var edge in edges)
        {
            // The ends are checked before the id, so an edge left out for its ends does not take
            // the id from a later valid edge of the same id.
            if (!places.ContainsKey(edge.From) || !places.ContainsKey(edge.To))
            {
                TheEdgeJoinsNoNode(log, edge.Id, edge.From, edge.To);
                continue;
            }

            if (!seen.Add(edge.Id))
            {
                TheEdgeIsRepeated(log, edge.Id);
                continue;
            }

            connections.Add(new()
            {
                Id = edge.Id,
                From = edge.From,
                To = edge.To,
                Label = edge.Label,
                Dashed = edge.Dashed,
                Tone = edge.Tone is StatusTone.None ? TheLine : StatusTones.RoleOf(edge.Tone),
            });
        }

        var module = new GraphModuleDrawing
        {
            Nodes = drawn,
            Edges = connections,
            Direction = direction is GraphDirection.TopToBottom ? "TB" : "LR",
        };

        // The JSON is written once here, so the drawing cannot change after it is made.
        return new(drawn, places, JsonSerializer.Serialize(module, GraphJsonContext.Default.GraphModuleDrawing));
    }

    /// <summary>The position <paramref name="id"/> was set at, or nothing of it when no node
    /// carries it.</summary>
    internal int? PlaceOf(string? id)
    {
        // A null id or one no kept node carries gives null rather than a place.
        return id is not null && _places.TryGetValue(id, out var place) ? place : null;
    }

    [LoggerMessage(Level = LogLevel.Warning, Message = "The edge {Edge} from {From} to {To} is left out of the graph, since one of its ends is not a node of it.")]
    private static partial void TheEdgeJoinsNoNode(ILogger log, string edge, string from, string to);

    [LoggerMessage(Level = LogLevel.Warning, Message = "The node {Node} is left out of the graph, since a node of that id was already given.")]
    private static partial void TheNodeIsRepeated(ILogger log, string node);

    [LoggerMessage(Level = LogLevel.Warning, Message = "The edge {Edge} is left out of the graph, since an edge of that id was already given.")]
    private static partial void TheEdgeIsRepeated(ILogger log, string edge);
}
