namespace Jalronor.Sdk.Ui.Components.Trees;

/// <summary>One column above a <see cref="Tree"/>.</summary>
public sealed record TreeColumn
{
    /// <summary>Cell id.</summary>
    public required string Key { get; init; }

    /// <summary>Label in heading.</summary>
    public required string Label { get; init; }

    /// <summary>Width in character-cell columns.</summary>
    public int? Width { get; init; } = null;
}
