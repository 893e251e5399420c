namespace Jalronor.Sdk.Ui.Components.Overlays;

/// <summary>What the script of a <see cref="Popup"/> answers once it has worked out where the panel goes: its corner, and the room below it, in the window's pixels.</summary>
internal sealed record PopupMeasure
{
    public required double Left { get; init; }
    public required double Top { get; init; }
    public required double Room { get; init; }
}
