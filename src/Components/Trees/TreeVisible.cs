namespace Jalronor.Sdk.Ui.Components.Trees;

/// <summary>
/// Which rows are actually on screen when the tree scrolls, answered in the scroller's own
/// coordinates: the indexes are nodes and groups, not the headings between them, those stay with
/// the row that has their colour, because a heading that is the last thing visible is not a way
/// in, it is a label for a row that is gone.
/// </summary>
public sealed record TreeVisible
{
    /// <summary>The first visible row, `-1` when not one of them has a way in yet.</summary>
    public required int First
    {
        get;
        init;
    }

    /// <summary>The last visible row, `-1` when not one of them has a way in yet.</summary>
    public required int Last
    {
        get;
        init;
    }

    /// <summary>The rows the answer was read against.</summary>
    public required TreeRows Rows
    {
        get;
        init;
    }

    /// <summary>
    /// The visible window, the first way in between the first visible line, the last one between
    /// the last.
    /// </summary>
    /// <remarks>
    /// Both ends are taken as the scroller gave them: the first visible line can already be past
    /// the end of it and the last one before the start, a window wholly above or below the
    /// viewport, and then there is no way in at all, in either direction.
    /// </remarks>
    internal static TreeVisible Of(TreeRows rows, int firstLine, int lastLine)
    {
        var lines = rows.Lines;
        // Both ends are clamped into the lines, so with 10 lines a window from -3 to 12 is read as
        // 0 to 9. An empty list leaves last at -1, which gives no way in.
        var first = Math.Max(firstLine, 0);
        var last = Math.Min(lastLine, lines.Length - 1);

        while (first <= last && lines[first].Separator) first++;
        while (last >= first && lines[last].Separator) last--;

        // Both ends are -1 when clamping or trimming left nothing. Otherwise each end is the Row
        // of its line, not the line's index.
        return first <= last
            ? new TreeVisible { First = lines[first].Row, Last = lines[last].Row, Rows = rows }
            : new TreeVisible { First = -1, Last = -1, Rows = rows };
    }
}
