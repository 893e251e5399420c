using System.Text.Json.Serialization;

#nullable disable

namespace Jalronor.Sdk.Ui.Components.Charts;

/// <summary>A later drawing's append-only continuation: the new range, each series's dropped count and
/// new tail in the earlier drawing's order, and the current guides, marks and empty flag. It carries
/// no series identities or formatting.</summary>
internal sealed record LineChartModuleExtension : IEquatable<LineChartModuleExtension> {
    /// <summary>
    /// From and To replace the earlier range outright; From is also the bound every dropped point
    /// lay before.
    /// </summary>
    public required double From { get; init; }
    public required double To { get; init; }
    /// <summary>Per series, in the earlier drawing's order, how many points to drop and which to
    /// append.</summary>
    public required IReadOnlyList<LineChartExtendedSeries> Series { get; init; }
    /// <summary>
    /// Guides and marks replace the earlier lists whole instead of being appended.
    /// </summary>
    public required IReadOnlyList<LineChartDrawnGuide> Guides { get; init; }
    public required IReadOnlyList<LineChartDrawnMark> Marks { get; init; }
    /// <summary>True when no shown series has at least two points.</summary>
    public required bool Empty { get; init; }
}
