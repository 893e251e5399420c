namespace Jalronor.Sdk.Ui.Components.Graphs;

/// <summary>
/// One edge whose ends both name kept nodes, as it is serialized for the drawing module.
/// </summary>
internal sealed record GraphDrawnEdge
{
    public required string Id { get; init; }

    public required string From { get; init; }

    public required string To { get; init; }

    public required string? Label { get; init; }

    public required bool Dashed { get; init; }

    /// <summary>One of the <c>--*</c> text variables, for the stroke and its label.</summary>
    public required string Tone { get; init; }
}
