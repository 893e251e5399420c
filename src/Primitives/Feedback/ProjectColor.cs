namespace Jalronor.Sdk.Ui.Primitives.Feedback;

/// <summary>The colour of a <see cref="ProjectIcon"/>.</summary>
public enum ProjectColor
{
    /// <summary>No colour of its own: the neutral one.</summary>
    None,
    Amber,
    Rust,
    Olive,
    Grass,
    Ocean,
    Sky,
    Cobalt,
    Violet,
    Plum
}
