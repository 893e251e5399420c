namespace Jalronor.Sdk.Ui.Components.Media;

/// <summary>What a <see cref="DocumentFrame"/>'s document is allowed besides being shown.</summary>
[Flags]
public enum FramePermissions
{
    /// <summary>Nothing.</summary>
    None = 0,
    /// <summary>Running its scripts.</summary>
    AllowScripts = 1
}
