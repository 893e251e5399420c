namespace Jalronor.Sdk.Ui.Components.Feedback;

/// <summary>What a notification tells of.</summary>
public enum NotificationKind
{
    Info,
    /// <summary>Something went well; such a notification goes by itself unless expanded.</summary>
    Success,
    Warning,
    Error
}
