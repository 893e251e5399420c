namespace Jalronor.Sdk.Ui.Primitives.Feedback;

/// <summary>How large a <see cref="ProjectIcon"/> is drawn.</summary>
public enum ProjectIconSize
{
    /// <summary>The size of a line of text.</summary>
    Small,
    /// <summary>The size of a header.</summary>
    Large
}
