using Microsoft.AspNetCore.Components;

namespace Jalronor.Sdk.Ui.Components.Feedback;

/// <summary>
/// Represents an inline clickable anchor rendered within notification content.
/// </summary>
public sealed record NotificationLink
{
    #region Properties

    /// <summary>
    /// Text displayed for the link.
    /// </summary>
    public required string Label { get; init; }
    /// <summary>
    /// Callback invoked when the user activates the link.
    /// </summary>
    public EventCallback OnClick { get; init; }
    #endregion
}
