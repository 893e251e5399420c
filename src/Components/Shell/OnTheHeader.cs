namespace Jalronor.Sdk.Ui.Components.Shell;

/// <summary>
/// Whether a subtree sits inside a <see cref="MainToolbar"/>.
/// </summary>
/// <remarks>
/// Cascaded by the toolbar; descendants read it to know where they stand.
/// </remarks>
internal sealed class OnTheHeader
{
    /// <summary>Inside the toolbar.</summary>
    public static readonly OnTheHeader Bar = new() { On = true };

    /// <summary>Outside the toolbar.</summary>
    public static readonly OnTheHeader Window = new() { On = false };

    /// <summary>
    /// The private constructor limits the instances to the two shared values, so consumers may
    /// compare them by reference.
    /// </summary>
    private OnTheHeader()
    { }

    /// <summary>Whether the property answers "yes" in this subtree.</summary>
    public required bool On { get; init; }
}
