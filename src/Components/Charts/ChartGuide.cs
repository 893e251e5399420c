/*
 * Immutable record pairing a required name with a required double value.
 */
namespace Jalronor.Sdk.Ui.Components.Charts;

public sealed record ChartGuide
{
    public required string Name  { get; init; }
    public required double Value { get; init; }
}
