namespace Jalronor.Sdk.Ui.Primitives.Tables;

/// <summary>What a table hands over when someone pulls on a column's edge.</summary>
/// <remarks>
/// The table is the interface's <em>name</em>; the column a service remembers its width
/// under is its <em>key</em>. The width is the one the column now has, in pixels.
/// </remarks>
public sealed record ColumnWidth
{
    public required string Table { get; init; }

    public required string Column { get; init; }

    /// <summary>
    /// Coming from TableColumns.Resized, this is already clamped between 60 and 1200.
    /// </summary>
    public required int Width { get; init; }
}
