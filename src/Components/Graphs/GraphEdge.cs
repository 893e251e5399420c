using Jalronor.Sdk.Ui.Primitives.Feedback;

namespace Jalronor.Sdk.Ui.Components.Graphs;

/// <summary>An arrow of a <see cref="GraphDrawing"/>, from one node to another, along which the
/// work moves.</summary>
public sealed record GraphEdge
{
    /// <summary>Names the edge among the others of its graph.</summary>
    public required string Id { get; init; }

    /// <summary>The node the work leaves from, by its <see cref="GraphNode.Id"/>.</summary>
    public required string From { get; init; }

    /// <summary>The node the work goes on to, by its <see cref="GraphNode.Id"/>.</summary>
    public required string To { get; init; }

    /// <summary>What runs along the arrow, if anything.</summary>
    public string? Label { get; init; }

    /// <summary>Whether the arrow is drawn <c>dashed</c> rather than <c>solid</c>;
    /// <c>false</c> by default.</summary>
    public bool Dashed { get; init; }

    /// <summary>Paints the arrow and its label; <see cref="StatusTone.None"/> draws them in
    /// the plain line colour.</summary>
    public StatusTone Tone { get; init; }
}
