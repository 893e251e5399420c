/*
 * Exercises the table's value models with no rendering: sorts that cycle and order columns, row
 * selections with an anchor and a lead, keyed rows that a selection follows across a reorder, a
 * keyboard that turns clicks and keys into selections, column widths turned into a style, and page
 * bounds. Tests keep using a value after calling on it, so they rely on these calls returning new
 * values.
 */
using System.ComponentModel;
using Jalronor.Sdk.Ui.Components.Tables;
using Jalronor.Sdk.Ui.Primitives.Tables;
using Microsoft.AspNetCore.Components.Web;

namespace Jalronor.Sdk.Ui.Tests.Tables;

/// <summary>The models an application drives a table with.</summary>
public class TableModelTests
{
    /// <summary>
    /// IsMac is false, so Ctrl is the modifier these tests press.
    /// </summary>
    private static readonly TableKeyboard Board = new(new Keyboard { IsMac = false });

    [Fact]
    public void ASortCyclesAColumnAscendingDescendingAndOff()
    {
        // From no sort, Next on one column steps it ascending, then descending, then off.
        TableSort sort = TableSort.None.Next("a", append: false);
        Assert.Equal(ListSortDirection.Ascending, sort.DirectionOf("a"));
        sort = sort.Next("a", append: false);
        Assert.Equal(ListSortDirection.Descending, sort.DirectionOf("a"));
        Assert.Empty(sort.Next("a", append: false).Columns);

        // A column sorted on its own replaces the others; appended, it joins last and cycles in place.
        TableSort two = TableSort.By("a").Next("b", append: true);
        Assert.Equal((1, 2), (two.PositionOf("a"), two.PositionOf("b")));
        // Unappended, b replaces a and steps on from ascending to descending; appended, b steps to
        // descending and then off, which leaves only a.
        Assert.True(two.Next("b", append: false).SameAs(TableSort.By("b", ListSortDirection.Descending)));
        Assert.Equal(["a"], two.Next("b", true).Next("b", true).Columns.Select(column => column.Column));
        Assert.Equal(["b"], two.Without("a").Columns.Select(column => column.Column));
        Assert.Same(two, two.Without("c"));
    }

    [Fact]
    public void ASelectionTogglesExtendsFromItsAnchorAndTakesAll()
    {
        RowSelection selection = RowSelection.Of(2).Toggled(3).Toggled(5);
        Assert.Equal([2, 3, 5], selection.Indexes);
        Assert.Equal([2, 5], selection.Toggled(3).Indexes);

        // The anchor is the row last toggled, 5, so extending to 1 selects 1 through 5 with the
        // lead on 1; with no anchor, only the target row is taken.
        RowSelection range = selection.ExtendedTo(1);
        Assert.Equal([1, 2, 3, 4, 5], range.Indexes);
        Assert.Equal((5, 1), (range.Anchor, range.Lead));
        Assert.Equal([4], RowSelection.None.ExtendedTo(4).Indexes);

        // Select-all keeps an anchor and lead that lie inside the 8 rows; with 3 rows an anchor at
        // 9 lies outside, so both reset to 0.
        RowSelection all = range.All(8);
        Assert.Equal((8, 5, 1), (all.Count, all.Anchor, all.Lead));
        Assert.Equal((0, 0), (RowSelection.Of(9).All(3).Anchor, RowSelection.Of(9).All(3).Lead));
        Assert.Equal([1], all.Collapsed().Indexes);
        Assert.Equal([1, 2], RowSelection.Of(1).ExtendedTo(6).Within(3).Indexes);
    }

    [Fact]
    public void ASelectionFollowsItsRowsAndDropsThoseGone()
    {
        TableRows<string> before = TableRows<string>.Of(["a", "b", "c", "d"], row => row);
        TableRows<string> after = TableRows<string>.Of(["d", "c", "a"], row => row);

        // Keys a, b and d sat at 0, 1 and 3; afterwards a is at 2, d at 0 and b is gone, so the
        // indexes become 0 and 2, and the anchor and lead that were on d move to 0.
        RowSelection followed = RowSelection.Of(0).Toggled(1).Toggled(3).Following(before, after);

        Assert.Equal([0, 2], followed.Indexes);
        Assert.Equal((0, 0), (followed.Anchor, followed.Lead));
    }

    [Theory]
    [InlineData(false, false, new[] { 4 })]
    [InlineData(false, true, new[] { 1, 2, 4 })]
    [InlineData(true, false, new[] { 2, 3, 4 })]
    public void AClickPicksTogglesOrExtendsTheRow(bool shift, bool control, int[] picked)
    {
        // Rows 1 and 2 are selected with the anchor on 2, so Shift on row 4 spans 2 to 4; the last
        // argument is the row count.
        RowSelection selection = RowSelection.Of(1).Toggled(2);

        Assert.Equal(picked, Board.Clicked(selection, 4, new MouseEventArgs { ShiftKey = shift, CtrlKey = control }, 6).Indexes);
    }

    [Theory]
    [InlineData("ArrowDown", false, false, new[] { 3 })]
    [InlineData("ArrowUp", true, false, new[] { 1, 2 })]
    [InlineData("End", true, false, new[] { 2, 3, 4, 5 })]
    [InlineData("Home", false, false, new[] { 0 })]
    [InlineData(" ", false, false, new[] { 1 })]
    [InlineData("a", false, true, new[] { 0, 1, 2, 3, 4, 5 })]
    [InlineData("Escape", false, false, new[] { 2 })]
    [InlineData("x", false, false, null)]
    [InlineData("ArrowDown", false, true, null)]
    public void AKeyMovesOrChangesTheSelection(string key, bool shift, bool control, int[]? picked)
    {
        // The anchor and lead are on 2: Space toggles it off, Escape keeps only it, and Shift with
        // End spans from 2 to 5, the last of 6 rows. A null result means the key was not acted on.
        RowSelection selection = RowSelection.Of(1).Toggled(2);

        Assert.Equal(picked, Board.Pressed(selection, new KeyboardEventArgs { Key = key, ShiftKey = shift, CtrlKey = control }, 6)?.Indexes.ToArray());
    }

    [Fact]
    public void TheKeyboardReadsTheSelectionAgainstTheRowsThereAre()
    {
        Assert.Null(Board.Pressed(RowSelection.Of(1), new KeyboardEventArgs { Key = "ArrowDown" }, 0));
        Assert.Equal([2], Board.Pressed(RowSelection.Of(7), new KeyboardEventArgs { Key = "ArrowUp" }, 3)!.Indexes);
        Assert.Throws<ArgumentOutOfRangeException>(() => Board.Clicked(RowSelection.None, 3, new MouseEventArgs(), 3));
    }

    [Fact]
    public void RowsRefuseTwoItemsWithOneKey()
    {
        Assert.Throws<ArgumentException>(() => TableRows<string>.Of(["a", "b", "a"], row => row));
        TableRows<string> rows = TableRows<string>.Of(["a", "b"], row => row.ToUpperInvariant());
        Assert.Equal((1, "B", -1), (rows.IndexOf("B"), rows.KeyAt(1), rows.IndexOf("b")));
    }

    [Fact]
    public void ColumnsWriteTheirWidthsLeavingTheLastToFillTheRest()
    {
        TableColumns columns = new("files", ("name", 200), ("size", 80), ("date", 120));
        columns.Take(new Dictionary<string, int> { ["size"] = 90, ["date"] = 500 });

        // The last column fills the rest, so its taken width of 500 is ignored and its given 120
        // becomes its minimum; the table width adds 200, 90 and 120.
        Assert.Equal("--table-columns: 200px 90px minmax(120px, 1fr); --table-width: 410px", columns.Style);
        Assert.Equal((90, (int?)null), (columns.WidthOf("size"), columns.WidthOf("date")));
        // Resizing clamps to the range 60 through 1200, applies the width to the column and
        // returns it tagged with the table name.
        Assert.Equal(new ColumnWidth { Table = "files", Column = "name", Width = 1200 }, columns.Resized("name", 5000));
        Assert.Equal(60, columns.Resized("name", 10).Width);

        columns.Hide(new HashSet<string> { "date" });
        // With date hidden, size becomes last and falls back to its given 80 as a minimum,
        // dropping the taken 90; 60 plus 80 makes 140.
        Assert.Equal("--table-columns: 60px minmax(80px, 1fr); --table-width: 140px", columns.Style);
        Assert.Null(columns.WidthOf("date"));
    }

    [Theory]
    [InlineData(0, 10)]
    [InlineData(1, 0)]
    public void APageHasANumberAndASizeOfOneOrMore(int number, int size)
    {
        Assert.Throws<ArgumentOutOfRangeException>(() => new TablePage { Number = number, Size = size });
    }
}
