using System.Collections.Generic;
using Jalronor.Sdk.Ui.Primitives.Feedback;
using Microsoft.AspNetCore.Components;

namespace Jalronor.Sdk.Ui.Components.Charts;

/// <summary>
/// Named series beyond the documented slots.
/// </summary>
internal sealed record LineChartExtendedSeries
{
    /// <summary>
    /// Zero-based series position.
    /// </summary>
    public required int Drop { get; init; }

    /// <summary>
    /// Sparkline point positions drawn with this series.
    /// </summary>
    public required IReadOnlyList<double> At { get; init; }

    /// <summary>
    /// Values, one per sparkline point.
    /// </summary>
    public required IReadOnlyList<double> Values { get; init; }
}

/// <summary>
/// Replay snapshot entry.
/// </summary>
internal sealed record LineChartInstant
{
    /// <summary>
    /// Snapshot id.
    /// </summary>
    public required string Key { get; init; }

    /// <summary>
    /// Visible label (short human stamp such as <c>15:03:47</c>).
    /// </summary>
    public required string Label { get; init; }

    /// <summary>
    /// Strip value of the snapshot.
    /// </summary>
    public required double Share { get; init; }

    /// <summary>
    /// Background tone.
    /// </summary>
    public required StatusTone Tone { get; init; }
}
