using Jalronor.Sdk.Ui.Components.Overlays;

namespace Jalronor.Sdk.Ui.Components.Tables;

/// <summary>
/// What the request to open a row's menu stands for: which row, where on screen, and which rows were
/// selected around it when it was asked for.
/// </summary>
/// <remarks>
/// <para>
/// The selection is handed over rather than read from the table afresh, because it is the one the
/// menu is opened to act on.
/// </para>
/// </remarks>
public sealed record TableRowMenu<TItem>
{
    /// <summary>
    /// The row the menu is opened over, whichever gesture asked for it.
    /// </summary>
    public required TItem Item { get; init; }

    /// <summary>
    /// The place the row is in order on screen now.
    /// </summary>
    public required int Place { get; init; }

    /// <summary>
    /// Where the menu opens.
    /// </summary>
    public required PopupOrigin Origin { get; init; }

    /// <summary>
    /// What the row was selected together with when the menu was asked for; empty where the table
    /// asks for none.
    /// </summary>
    public RowSelection Selection { get; init; } = RowSelection.None;
}
