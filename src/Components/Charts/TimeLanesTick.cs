/*
 * Holds one axis tick: its fraction along the range and its formatted label.
 */
namespace Jalronor.Sdk.Ui.Components.Charts;

internal sealed record TimeLanesTick
{
    public required double Share { get; init; }

    public required string Label { get; init; }
}
