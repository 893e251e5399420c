namespace Jalronor.Sdk.Ui.Components.Feedback;

/// <summary>What a <see cref="Banner"/> tells of; its name in lower case names its icon.</summary>
public enum BannerKind
{
    Info,
    Error,
    Warning,
    Success
}
