namespace Jalronor.Sdk.Ui.Components.Shell;

/// <summary>Which edge a <see cref="ToolWindow"/> docks to.</summary>
public enum ToolWindowPlacement
{
    Left,
    Right,
    Bottom
}
