namespace Jalronor.Sdk.Ui.Components.Overlays;

/// <summary>Where a <see cref="Popup"/> opens: beside an element, or at a point of the window.</summary>
public sealed record PopupOrigin
{
    private PopupOrigin() { }

    /// <summary>The id of the element the popup opens beside, or <see langword="null"/> when it opens at a point.</summary>
    public string? ElementId { get; private init; }

    /// <summary>The point it opens at, in the window's pixels.</summary>
    public double X { get; private init; }

    /// <inheritdoc cref="X"/>
    public double Y { get; private init; }

    /// <summary>Beside the element whose id is given.</summary>
    public static PopupOrigin Beside(string? elementId) => new() { ElementId = elementId };

    /// <summary>At a point of the window, such as the pointer's.</summary>
    public static PopupOrigin At(double clientX, double clientY) => new() { X = clientX, Y = clientY };
}
