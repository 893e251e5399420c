namespace Jalronor.Sdk.Ui.Components.Shell;

/// <summary>The look of a <see cref="Toolbar"/>.</summary>
public enum ToolbarVariant
{
    /// <summary>A strip of a page or pane.</summary>
    Plain,
    /// <summary>A strip on a header's line.</summary>
    Header
}
