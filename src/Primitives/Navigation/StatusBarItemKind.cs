namespace Jalronor.Sdk.Ui.Primitives.Navigation;

/// <summary>Which part of the status bar a <see cref="StatusBarItem"/> belongs to.</summary>
public enum StatusBarItemKind
{
    /// <summary>A step of the breadcrumb.</summary>
    Breadcrumb,
    /// <summary>A widget at the end of the bar.</summary>
    Widget
}
