/*
 * Groups a keyed, named list of points with flags for hiding the series or drawing it dashed.
 */
namespace Jalronor.Sdk.Ui.Components.Charts
{
public sealed record ChartSeries
{
public required string Key { get; init; }

public required string Name { get; init; }

public required IReadOnlyList<ChartPoint> Points { get; init; }

public bool Hidden { get; init; }

public bool Dashed { get; init; }
}
}
