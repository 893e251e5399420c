namespace Jalronor.Sdk.Ui.Components.Shell;

/// <summary>
/// A measured shell client area, in device-independent pixels.
/// </summary>
public sealed record AreaSize
{
    /// <summary>
    /// Only positive sizes are stored by AreaMeasuredAsync.
    /// </summary>
    public required int Width { get; init; }
    public required int Height { get; init; }
}
