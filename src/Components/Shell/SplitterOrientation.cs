namespace Jalronor.Sdk.Ui.Components.Shell;

/// <summary>Which way a <see cref="Splitter"/> divides its area.</summary>
public enum SplitterOrientation
{
    /// <summary>An upright handle between panes side by side, moved with the left and right arrows.</summary>
    Vertical,
    /// <summary>A level handle between panes above and below, moved with the up and down arrows.</summary>
    Horizontal
}
