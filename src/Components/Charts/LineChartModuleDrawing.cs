using System.Text.Json.Serialization;

#nullable disable

namespace Jalronor.Sdk.Ui.Components.Charts;

/// <summary>A full drawing as the browser receives it: the range in unix seconds, the series, guides
/// and marks, and how values and times are formatted. Serialized with
/// <see cref="LineChartJsonContext"/>.</summary>
internal sealed record LineChartModuleDrawing : IEquatable<LineChartModuleDrawing> {
    public required double From { get; init; }
    public required double To { get; init; }
    /// <summary>
    /// Series keep the caller's order; an extension relies on that order staying the same between
    /// drawings.
    /// </summary>
    public required IReadOnlyList<LineChartDrawnSeries> Series { get; init; }
    public required IReadOnlyList<LineChartDrawnGuide> Guides { get; init; }
    public required IReadOnlyList<LineChartDrawnMark> Marks { get; init; }
    /// <summary>The value format, such as <c>"percent"</c> or <c>"number"</c>.</summary>
    public required string Format { get; init; }
    /// <summary>
    /// Decimal and Group are the culture's separators, sent as strings so the browser formats
    /// values the same way the server does.
    /// </summary>
    public required string Decimal { get; init; }
    public required string Group { get; init; }
    /// <summary>Names the culture that gave <see cref="Decimal"/> and <see cref="Group"/>.</summary>
    public required string Culture { get; init; }
    /// <summary>An IANA display zone, or <see langword="null"/> when the zone has no IANA name.</summary>
    public required string TimeZone { get; init; }
    /// <summary>The drawing's height in pixels.</summary>
    public required int Height { get; init; }
    /// <summary>True when no shown series has at least two points.</summary>
    public required bool Empty { get; init; }
}
