/*
 * Holds one timestamped numeric sample as an immutable value record.
 */
namespace Jalronor.Sdk.Ui.Components.Charts
{
public readonly record struct ChartPoint
{
public required DateTimeOffset At { get; init; }

public required double Value { get; init; }
}
}
