namespace Jalronor.Sdk.Ui.Components.Graphs;

/// <summary>The raw graph a module declares.</summary>
internal sealed record GraphModuleDrawing
{
    /// <summary>The nodes, in declaration order.</summary>
    public required IReadOnlyList<GraphDrawnNode> Nodes { get; init; }

    /// <summary>The edges, which reference the nodes above.</summary>
    public required IReadOnlyList<GraphDrawnEdge> Edges { get; init; }

    /// <summary>The flow direction, verbatim.</summary>
    public required string Direction { get; init; }
}
