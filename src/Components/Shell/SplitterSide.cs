namespace Jalronor.Sdk.Ui.Components.Shell;

/// <summary>Which pane a <see cref="Splitter"/> sizes, in the reading direction.</summary>
public enum SplitterSide
{
    /// <summary>The pane before the handle.</summary>
    Before,
    /// <summary>The pane after the handle.</summary>
    After
}
