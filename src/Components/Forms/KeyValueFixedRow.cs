namespace Jalronor.Sdk.Ui.Components.Forms;

/// <summary>
/// A row whose key, name and value are given rather than typed, drawn with its own tooltip, link
/// and strike-through.
/// </summary>
public sealed record KeyValueFixedRow
{
    /// <summary>The pair's key.</summary>
    public required string Key { get; init; }

    /// <summary>The name the row shows.</summary>
    public required string Name { get; init; }

    /// <summary>The value's text.</summary>
    public required string Value { get; init; }

    /// <summary>The pair's description.</summary>
    public string Description { get; init; } = string.Empty;

    /// <summary>Whether the value cannot be changed.</summary>
    public bool ReadOnly { get; init; }

    /// <summary>Whether the row is shown struck through.</summary>
    public bool Struck { get; init; }

    /// <summary>The row's tooltip.</summary>
    public string? Title { get; init; }

    /// <summary>A link shown with the row, if any.</summary>
    public string? Link { get; init; }
}
