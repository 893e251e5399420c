namespace Jalronor.Sdk.Ui.Components.Overlays;

/// <summary>
/// The size of a <see cref="Dialog"/> panel, in device-independent pixels.
/// </summary>
public sealed record DialogSize
{
    /// <summary>
    /// The width, in pixels.
    /// </summary>
    public required int Width { get; init; }

    /// <summary>
    /// The height, in pixels.
    /// </summary>
    public required int Height { get; init; }
}

internal static class DialogSizing
{
    /// <summary>
    /// Caps each side at this share of the window, so the panel always leaves some window visible.
    /// </summary>
    public const int MaximumPercent = 90;

    public static DialogSize Fitted(DialogSize size, int minimumWidth, int minimumHeight, (int Width, int Height)? window)
    {
        if (window is not { Width: > 0, Height: > 0 } known)
        {
            // The window's dimensions are unknown: honour just the minimum,
            // so that no “bad” maximum is stored.
            return new() { Width = Math.Max(size.Width, minimumWidth), Height = Math.Max(size.Height, minimumHeight) };
        }

        return new()
        {
            Width = Within(size.Width, minimumWidth, Greatest(known.Width)),
            Height = Within(size.Height, minimumHeight, Greatest(known.Height))
        };
    }

    /// <summary>
    /// Integer arithmetic truncates: a 1366-pixel window gives 1366 * 90 / 100 = 1229.
    /// </summary>
    private static int Greatest(int length) =>
        length * MaximumPercent / 100;

    /// <summary>
    /// The maximum wins over the minimum: Within(300, 500, 400) is 400, so a small window can
    /// shrink the panel below its minimum.
    /// </summary>
    private static int Within(int length, int least, int greatest) =>
        Math.Min(Math.Max(length, least), greatest);
}
