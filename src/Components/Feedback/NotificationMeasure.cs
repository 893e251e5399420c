namespace Jalronor.Sdk.Ui.Components.Feedback;

/// <summary>
/// Describes how many notifications fit the current viewport and whether more content exists
/// beyond the visible stack.
/// </summary>
internal sealed record NotificationMeasure
{
    #region Properties

    /// <summary>
    /// Maximum notifications the viewport can render concurrently.
    /// </summary>
    public required int Fit { get; init; }
    /// <summary>
    /// Whether queued notifications are available beyond <see cref="Fit" />.
    /// </summary>
    public required bool Overflows { get; init; }

    #endregion
}
