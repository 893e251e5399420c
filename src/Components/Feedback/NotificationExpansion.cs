namespace Jalronor.Sdk.Ui.Components.Feedback;

/// <summary>
/// Represents the intrinsic height state for a single notification toast.
/// </summary>
public sealed record NotificationExpansion
{
    #region Properties

    /// <summary>
    /// Stable identifier assigned to the notification entry.
    /// </summary>
    public required string Key { get; init; }
    /// <summary>
    /// Whether the entry should expand to fill the available height.
    /// </summary>
    public required bool Expanded { get; init; }

    #endregion
}
