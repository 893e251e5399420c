using Jalronor.Sdk.Ui.Primitives.Feedback;

namespace Jalronor.Sdk.Ui.Components.Graphs;

/// <summary>One node to draw.</summary>
public sealed record GraphNode
{
    /// <summary>The identity everything refers to it by.</summary>
    public required string Id { get; init; }

    /// <summary>The bold line.</summary>
    public required string Label { get; init; }

    /// <summary>What the label is, beneath it; optional.</summary>
    public string? Caption { get; init; }

    /// <summary>What the node reads as, through the tone everything else uses.</summary>
    public StatusTone Tone { get; init; }

    /// <summary>A number like a counter rather than a status; null to show none.</summary>
    public int? Badge { get; init; }

    /// <summary>Whether the node stands aside.</summary>
    public bool Dimmed { get; init; }
}
