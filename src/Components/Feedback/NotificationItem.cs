using Microsoft.AspNetCore.Components;

namespace Jalronor.Sdk.Ui.Components.Feedback;

/// <summary>
/// Represents the data needed to display a single notification toast.
/// </summary>
public sealed record NotificationItem
{
    #region Properties

    /// <summary>
    /// Stable identifier that allows the host to dismiss or track the notification.
    /// </summary>
    public required string Key { get; init; }
    /// <summary>
    /// Primary message content displayed on the toast.
    /// </summary>
    public string? Message { get; init; }
    /// <summary>
    /// Semantic mood that influences icon and styling.
    /// </summary>
    public required NotificationKind Kind { get; init; }
    /// <summary>
    /// Headline rendered alongside the message.
    /// </summary>
    public required string Title { get; init; }
    /// <summary>
    /// Optional supporting body content rendered beneath the headline.
    /// </summary>
    public string? Text { get; init; }
    /// <summary>
    /// Optional technical copy surfaced for error toasts.
    /// </summary>
    public string? Error { get; init; }
    /// <summary>
    /// Optional action slot rendered at the toast's right edge.
    /// </summary>
    public NotificationAction? Action { get; init; }
    /// <summary>
    /// Inline links rendered beside the body copy.
    /// </summary>
    public IReadOnlyList<NotificationLink> Links { get; init; } = [];
    /// <summary>
    /// Initial expansion state for the toast.
    /// </summary>
    public bool Expanded { get; init; }

    #endregion
}
