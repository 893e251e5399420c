namespace Jalronor.Sdk.Ui.Primitives.Inputs;

/// <summary>
/// One choice in a <see cref="SegmentedControl"/>: the value it stands for, how it reads, and
/// whether it can be taken at all right now.
///
/// The icon and the label are two things, not a fallback chain: an option may carry both, and
/// <see cref="SegmentedControl.IconsOnly"/> then decides which of them is on the screen.
/// </summary>
public sealed record SegmentedOption
{
    /// <summary>What the control is set to when this option is the one chosen. Not shown.</summary>
    public required string Value { get; init; }

    /// <summary>The word for it. Always the accessible name too, icon or no icon.</summary>
    public required string Label { get; init; }

    /// <summary>The name of the icon, if any.</summary>
    public string? Icon { get; init; }

    /// <summary>Whether this option cannot be chosen.</summary>
    public bool Disabled { get; init; }
}
