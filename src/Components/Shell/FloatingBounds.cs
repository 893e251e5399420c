namespace Jalronor.Sdk.Ui.Components.Shell;

/// <summary>
/// A floating window's position and size, in device-independent pixels.
/// </summary>
public sealed record FloatingBounds
{
    /// <summary>
    /// Offsets from the area's top-left corner; clamping keeps them non-negative.
    /// </summary>
    public required int X { get; init; }
    public required int Y { get; init; }
    public required int Width { get; init; }
    public required int Height { get; init; }
}
