namespace Jalronor.Sdk.Ui.Components.Overlays;

/// <summary>What the script of a <see cref="Popup"/> answers once it has placed the panel: the panel's box, in the window's pixels.</summary>
internal sealed record PopupMeasure
{
    public required double Left { get; init; }
    public required double Top { get; init; }
    public required double Width { get; init; }
    public required double Height { get; init; }
}
