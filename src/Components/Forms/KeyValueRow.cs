namespace Jalronor.Sdk.Ui.Components.Forms;

/// <summary>
/// One editable pair of a key/value tile.
/// </summary>
public sealed record KeyValueRow
{
    /// <summary>The longest a description may be.</summary>
    public const int DescriptionLength = 500;

    /// <summary>The pair's name.</summary>
    public required string Name { get; init; }

    /// <summary>The pair's value; <see langword="null"/> where a table takes null values.</summary>
    public required string? Value { get; init; }

    /// <summary>Whether the pair is on.</summary>
    public required bool Enabled { get; init; }

    /// <summary>Whether the pair is a secret - a tile excludes it from the typed text.</summary>
    public bool Secret { get; init; }

    /// <summary>
    /// A free note on the pair, up to DescriptionLength characters.
    /// </summary>
    public string Description { get; init; } = string.Empty;

    public KeyValueRowKind Kind { get; init; }
}
