namespace Jalronor.Sdk.Ui.Primitives.Icons;

/// <summary>How large an <see cref="Icon"/> is drawn.</summary>
public enum IconSize
{
    /// <summary>The size of a line of text.</summary>
    Small,
    Medium,
    Large,
    /// <summary>As large as the box it stands in.</summary>
    Fill
}
