namespace Jalronor.Sdk.Ui.Components.Tables;

/// <summary>
/// A <see cref="KeyShortcut"/> of a table pressed over a row.
/// </summary>
/// <remarks>
/// <para>
/// Like <c>TableRowMenu</c>, it carries the row's item, its place, and what is selected around it.
/// </para>
/// </remarks>
public sealed record TableRowShortcut<TItem>
{
    /// <summary>
    /// The chord that was pressed.
    /// </summary>
    public required KeyShortcut Shortcut { get; init; }

    /// <summary>
    /// The row the chord was pressed over.
    /// </summary>
    public required TItem Item { get; init; }

    /// <summary>
    /// The place the row is in order on screen now.
    /// </summary>
    public required int Place { get; init; }

    /// <summary>
    /// What is selected around the row, counting it, when the shortcut stands for one of a selection
    /// of rows; empty where the table asks for none.
    /// </summary>
    public RowSelection Selection { get; init; } = RowSelection.None;
}
