namespace Jalronor.Sdk.Ui.Primitives.Inputs;

/// <summary>The look of a <see cref="SearchField"/>.</summary>
public enum SearchFieldVariant
{
    /// <summary>The field of a page or pane.</summary>
    Standard,
    /// <summary>The field on a task bar.</summary>
    Toolbar
}
