namespace Jalronor.Sdk.Ui.Components.Terminals;

/// <summary>
/// Columns and rows, and nothing else: a terminal is a grid of cells, and `80x24` with whatever
/// pixels those happen to be is all a program asking what size it is is ever going to want.
/// </summary>
public sealed record TerminalSize
{
    /// <summary>
    /// These are whole cells as the page passes them to Resized, and nothing here checks their
    /// range.
    /// </summary>
    public required int Columns
    {
        get;
        init;
    }

    public required int Rows
    {
        get;
        init;
    }
}
