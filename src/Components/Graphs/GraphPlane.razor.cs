using System.Text.Json;
using System.Text.Json.Serialization;

namespace Jalronor.Sdk.Ui.Components.Graphs;

/// <summary>
/// Serialisable shape of the drawing the
/// GraphModuleUiPlugin paints — mirrors the mesh
/// GraphModuleDrawing contract on the wasm side.
/// </summary>
internal sealed class GraphModuleDrawing
{
    /// <summary>
    /// Each property is required, so every object initializer must set it; the default after "="
    /// only applies when a deserializer skips the required check. With the camel-case policy on the
    /// context, these serialize as "nodes", "edges" and "direction".
    /// </summary>
    public required IReadOnlyList<GraphDrawnNode> Nodes { get; init; } = [];
    public required IReadOnlyList<GraphDrawnEdge> Edges { get; init; } = [];
    public required string Direction { get; init; } = "TB";
}

/// <summary>
/// A drawn node — a state dot or a decision
/// diamond, with an optional transition-count badge.
/// </summary>
internal sealed class GraphDrawnNode
{
    public required string Id { get; init; } = string.Empty;
    public required string Label { get; init; } = string.Empty;
    /// <summary>
    /// Required but nullable: a node without a caption must set it to null explicitly.
    /// </summary>
    public required string? Caption { get; init; }
    public required string Tone { get; init; } = "neutral";
    /// <summary>
    /// Null means no badge is drawn, which is different from a badge showing zero.
    /// </summary>
    public required int? Badge { get; init; }
    public required bool Dimmed { get; init; }
}

/// <summary>
/// A drawn edge between two nodes, with an
/// optional condition or action caption and a dashed style for
/// external destinations.
/// </summary>
internal sealed class GraphDrawnEdge
{
    public required string Id { get; init; } = string.Empty;
    public required string From { get; init; } = string.Empty;
    public required string To { get; init; } = string.Empty;
    /// <summary>
    /// Required but nullable, so null stays distinct from the empty-string default.
    /// </summary>
    public required string? Label { get; init; } = string.Empty;
    public required bool Dashed { get; init; }
    public required string Tone { get; init; } = "neutral";
}

/// <summary>
/// Source-generated JSON context for the graph
/// plane's UI-to-worker drawing contract.
/// </summary>
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(GraphModuleDrawing))]
internal sealed partial class GraphJsonContext : JsonSerializerContext;
