namespace Jalronor.Sdk.Ui.Components.Graphs;

/// <summary>
/// One node as it is serialized for the drawing module, its tone already turned into a text
/// variable.
/// </summary>
internal sealed record GraphDrawnNode
{
    public required string Id { get; init; }

    public required string Label { get; init; }

    public required string? Caption { get; init; }

    /// <summary>One of the <c>--*</c> text variables, for the node and its caption.</summary>
    public required string Tone { get; init; }

    public required int? Badge { get; init; }

    public required bool Dimmed { get; init; }
}
