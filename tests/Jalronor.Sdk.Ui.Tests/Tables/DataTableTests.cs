/*
 * Tests DataTable<Fruit> end to end. It covers rows and headers, loading and empty states,
 * sorting, column widths and the column chooser. It also covers single and multiple selection,
 * opening rows, row menus, row shortcuts, virtualized columns and calls to the table's script.
 * Every test renders through Table, which supplies four fixed fruits and three sortable columns
 * 100 wide and lets the test add parameters. The table and grip modules are set up in the
 * constructor so their calls can be verified. Rows are driven through DOM events or by calling
 * handlers such as ClickedAsync, PressedAsync and ChordedAsync with an element id read by RowId.
 */
using System.ComponentModel;
using Jalronor.Sdk.Ui.Components.Overlays;
using Jalronor.Sdk.Ui.Components.Tables;
using Jalronor.Sdk.Ui.Primitives.Tables;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace Jalronor.Sdk.Ui.Tests.Tables;

public class DataTableTests : KitTest
{
    internal sealed record Fruit(string Name, int Price);

    private const string Module = "./_content/Jalronor.Sdk.Ui/Components/Tables/DataTable.razor.js";

    /// <summary>
    /// Rows are keyed by the fruit's name.
    /// </summary>
    private static readonly TableRows<Fruit> Fruits = TableRows<Fruit>.Of(
        [new("apple", 3), new("pear", 5), new("plum", 2), new("fig", 9)], fruit => fruit.Name);

    /// <summary>
    /// The label capitalises the key's first letter, so "price" gives "Price". Each column is
    /// sortable, 100 wide by default, and draws its text inside a TableCell.
    /// </summary>
    private static DataColumn<Fruit> Column(string key, Func<Fruit, string> text, bool numeric = false) => new()
    {
        Label = char.ToUpperInvariant(key[0]) + key[1..],
        Key = key,
        Sortable = true,
        Numeric = numeric,
        DefaultWidth = 100,
        Cell = fruit => builder =>
        {
            builder.OpenComponent<TableCell>(0);
            builder.AddComponentParameter(1, nameof(TableCell.ChildContent), (RenderFragment)(cell => cell.AddContent(0, text(fruit))));
            builder.CloseComponent();
        }
    };

    private static readonly IReadOnlyList<DataColumn> Columns =
        [Column("name", fruit => fruit.Name), Column("price", fruit => fruit.Price.ToString(), numeric: true), Column("note", _ => "-")];

    private readonly BunitJSModuleInterop _script;
    private readonly BunitJSModuleInterop _grips;

    /// <summary>
    /// xUnit makes a new instance per test, so both modules are set up before each test renders.
    /// </summary>
    public DataTableTests()
    {
        _script = JSInterop.SetupModule(Module);
        _grips = JSInterop.SetupModule(TablePartsTests.GripModule);
    }

    /// <summary>
    /// loading passes null rows in place of any given. more runs after the defaults, so a test can
    /// add parameters on top of them.
    /// </summary>
    private IRenderedComponent<DataTable<Fruit>> Table(Action<ComponentParameterCollectionBuilder<DataTable<Fruit>>>? more = null,
        IReadOnlyList<DataColumn>? columns = null, TableRows<Fruit>? rows = null, bool loading = false, bool virtualized = false) =>
        Render<DataTable<Fruit>>(parameters =>
        {
            parameters.Add(table => table.Label, "Fruit")
                .Add(table => table.Columns, columns ?? Columns)
                .Add(table => table.Rows, loading ? null : rows ?? Fruits)
                .Add(table => table.Virtualized, virtualized);
            more?.Invoke(parameters);
        });

    /// <summary>
    /// Reads the element id of the row at the given place among those rendered; the handler methods
    /// take this id.
    /// </summary>
    private static string RowId(IRenderedComponent<DataTable<Fruit>> table, int place) =>
        table.FindAll(".data-table-item")[place].Id!;

    [Fact]
    public void ShowsARowForEachItemUnderAHeaderAndHandsTheGridToTheScript()
    {
        var table = Table(parameters => parameters.Add(table => table.Toolbar, (RenderFragment)(b => b.AddContent(0, "tools"))));

        Assert.Equal(["apple", "pear", "plum", "fig"], table.FindAll(".data-table-item > .table-cell:first-child").Select(cell => cell.TextContent));
        Assert.Equal(["Name", "Price", "Note"], table.FindAll(".table-header > .table-cell").Select(cell => cell.TextContent));
        // For a table labelled Fruit, the toolbar is labelled "Fruit tools".
        Assert.Equal("Fruit tools", table.Find(".data-table-toolbar").GetAttribute("aria-label"));
        // Four rows plus the header row give aria-rowcount 5.
        Assert.Equal("5", table.Find("[role=grid]").GetAttribute("aria-rowcount"));
        _script.VerifyInvoke("keep");
    }

    [Fact]
    public void WhileRowsAreLoadingItHoldsTheirPlaceAndSaysSo()
    {
        // With Rows null, four placeholder rows hold their place and the grid is marked busy.
        var table = Table(parameters => parameters.Add(table => table.ReservedRows, 4), loading: true);

        Assert.Equal(4, table.FindAll(".data-table-reserved").Count);
        Assert.Equal("Loading…", table.Find(".data-table-loading").TextContent);
        Assert.Equal("true", table.Find("[role=grid]").GetAttribute("aria-busy"));
    }

    [Fact]
    public void WithNoRowsItShowsWhatIsEmpty()
    {
        var table = Table(parameters => parameters.Add(table => table.Empty, "No fruit"), rows: TableRows<Fruit>.Empty);

        Assert.Equal("No fruit", table.Find(".data-table-empty").TextContent.Trim());
        Assert.Empty(table.FindAll(".data-table-item"));
    }

    [Fact]
    public void AHeaderSortsByItsColumnAndShiftAddsTheColumnToTheSort()
    {
        TableSort? told = null;
        var table = Table(parameters => parameters
            .Add(table => table.Sort, TableSort.By("price"))
            .Add(table => table.SortChanged, sort => told = sort));

        // The table's Sort stays By("price") throughout, since the test never renders again. A
        // plain click on name replaces it with name alone.
        table.Find(".sortable-header-button[data-column=name]").Click();
        Assert.True(told!.SameAs(TableSort.By("name")));

        // Shift keeps price first and adds name after it.
        table.Find(".sortable-header-button[data-column=name]").Click(new MouseEventArgs { ShiftKey = true });
        Assert.Equal(["price", "name"], told.Columns.Select(column => column.Column));

        // Enter on price, the column already sorted ascending, turns it to descending alone.
        table.Find(".sortable-header-button[data-column=price]").KeyDown(new KeyboardEventArgs { Key = "Enter" });
        Assert.True(told.SameAs(TableSort.By("price", ListSortDirection.Descending)));
    }

    [Fact]
    public async Task AGripResizesItsColumnAndTheTableTellsTheWidth()
    {
        ColumnWidth? told = null;
        var table = Table(parameters => parameters.Add(table => table.OnResizeColumn, width => told = width));
        // Exactly two keep calls are expected on the grip module. The first carries the name
        // column's grip object, which the test calls directly.
        var grip = _grips.VerifyInvoke("keep", 2)[0].Arguments[1]!;

        // Dragging the name grip to 150 reports that width together with the table label and the
        // column key.
        await table.InvokeAsync(() => TablePartsTests.CallAsync(grip, "Dragged", 150));
        Assert.Equal(new ColumnWidth { Table = "Fruit", Column = "name", Width = 150 }, told);
        // Name takes 150, price keeps its default 100, and the last column fills the rest from a
        // 100 minimum.
        Assert.Contains("--table-columns: 150px 100px minmax(100px, 1fr)", table.Find("[role=grid]").GetAttribute("style"));

        // Alt with ArrowRight widens by 16 from the 150 the table now holds, giving 166.
        table.Find(".table-cell-resize").KeyDown(new KeyboardEventArgs { Key = "ArrowRight", AltKey = true });
        Assert.Equal(166, told!.Width);
        Assert.Equal("Resize column Name", table.Find(".table-cell-resize").GetAttribute("aria-label"));
    }

    [Fact]
    public void EveryColumnOfAResizedTableNeedsADefaultWidth()
    {
        // A copy of a column with DefaultWidth null makes the table throw when OnResizeColumn is
        // given.
        DataColumn[] columns = [Columns[0], Column("price", _ => "") with { DefaultWidth = null }];

        Assert.Throws<ArgumentException>(() => Table(parameters => parameters.Add(table => table.OnResizeColumn, _ => { }), columns));
    }

    [Fact]
    public async Task TheChooserHidesAColumnFromItsMenuAndTakesItOutOfTheSort()
    {
        IReadOnlySet<string>? hidden = null;
        TableSort? sort = null;
        var table = Table(parameters => parameters
            .Add(table => table.Sort, TableSort.By("price"))
            .Add(table => table.SortChanged, given => sort = given)
            .Add(table => table.HiddenColumnsChanged, given => hidden = given));

        // A context menu on the price header opens the chooser menu on its hide line.
        table.Find(".sortable-header-button[data-column=price]").ContextMenu(new MouseEventArgs { ClientX = 10, ClientY = 20 });
        var popup = table.FindComponent<Popup>();
        Assert.Equal("hide", popup.Instance.OpensOn);
        await table.InvokeAsync(() => popup.Instance.OnChoose.InvokeAsync("hide"));

        // Hiding price, the sorted column, also reports a sort with no columns, and a status line
        // says so.
        Assert.Equal(["price"], hidden!);
        Assert.Empty(sort!.Columns);
        Assert.Equal("No longer sorted by Price", table.Find(".data-table-chooser [role=status]").TextContent);
        Assert.Equal(["Name", "Note"], table.FindAll(".table-header > .table-cell").Select(cell => cell.TextContent));
        // The hint counts hidden columns, in the singular for one.
        Assert.Equal("1 column hidden", table.Find(".column-chooser-hint").TextContent);
    }

    [Fact]
    public async Task TheChooserShowsEveryColumnAgainAndNotesWhereOneWasHidden()
    {
        IReadOnlySet<string>? hidden = null;
        // Note is hidden and listed as hidden elsewhere, price is only hidden, and the hint counts
        // both.
        var table = Table(parameters => parameters
            .Add(table => table.HiddenColumns, new HashSet<string> { "note", "price" })
            .Add(table => table.ElsewhereColumns, [new ElsewhereColumn { Key = "note", Label = "Note", Where = "the settings" }])
            .Add(table => table.HiddenColumnsChanged, given => hidden = given));

        Assert.Equal("2 columns hidden", table.Find(".column-chooser-hint").TextContent);
        table.Find(".column-chooser-hint").Click();
        var popup = table.FindComponent<Popup>();
        Assert.Contains(popup.Instance.Cells, cell => cell is PopupNote { Text: "Note is hidden in the settings" });
        // show-all reports an empty set. All three headers then show, although the HiddenColumns
        // parameter was never changed.
        await table.InvokeAsync(() => popup.Instance.OnChoose.InvokeAsync("show-all"));

        Assert.Empty(hidden!);
        Assert.Equal(3, table.FindAll(".table-header > .table-cell").Count);
    }

    [Fact]
    public void AColumnsTableThatHidesNeedsEveryColumnToWriteItsCell()
    {
        // Unlike the columns from Column, this one has no Cell, so with Row and
        // HiddenColumnsChanged given the table throws.
        DataColumn[] columns = [new DataColumn { Label = "Name" }];

        Assert.Throws<ArgumentException>(() => Table(parameters => parameters
            .Add(table => table.Row, _ => _ => { })
            .Add(table => table.HiddenColumnsChanged, _ => { }), columns));
    }

    [Fact]
    public async Task AClickOrAnArrowPicksOneRowPassingThoseThatMayNotBePicked()
    {
        Fruit? told = null;
        // Plum cannot be selected.
        var table = Table(parameters => parameters
            .Add(table => table.SelectedChanged, fruit => told = fruit)
            .Add(table => table.Selectable, fruit => fruit.Name != "plum"));

        // The click on row 1 selects pear and reports it.
        await table.InvokeAsync(() => table.Instance.ClickedAsync(RowId(table, 1), false, false, false));
        Assert.Equal("pear", told!.Name);

        // Passing the reported row back as Selected marks it with aria-selected.
        table.Render(parameters => parameters.Add(table => table.Selected, told));
        Assert.Equal("true", table.FindAll(".data-table-item")[1].GetAttribute("aria-selected"));
        // ArrowDown from pear passes plum, which cannot be picked, and lands on fig, and the row
        // is then focused through the script.
        await table.InvokeAsync(() => table.Instance.PressedAsync(RowId(table, 1), "ArrowDown"));
        Assert.Equal("fig", told.Name);
        table.Render(parameters => parameters.Add(table => table.Selected, told));
        _script.VerifyInvoke("focus");
    }

    [Fact]
    public void ATableSelectsOneRowOrSeveralAndNotBoth()
    {
        // Single and multiple selection callbacks given together are rejected.
        Assert.Throws<ArgumentException>(() => Table(parameters => parameters
            .Add(table => table.SelectedChanged, _ => { })
            .Add(table => table.SelectionChanged, _ => { })));
    }

    [Fact]
    public async Task ClicksKeysAndBoxesPickSeveralRows()
    {
        RowSelection selection = RowSelection.None;
        IRenderedComponent<DataTable<Fruit>> table = null!;
        // table is declared first so the callback can render it again with each new selection,
        // keeping Selection current for the next step.
        table = Table(parameters => parameters
            .Add(table => table.Selection, selection)
            .Add(table => table.SelectionBoxes, true)
            .Add(table => table.SelectionChanged, given =>
            {
                selection = given;
                table.Render(parameters => parameters.Add(table => table.Selection, given));
            }));

        // Row 0 alone is selected; then the first flag extends from it to row 2, giving 0, 1, 2.
        await table.InvokeAsync(() => table.Instance.ClickedAsync(RowId(table, 0), false, false, false));
        await table.InvokeAsync(() => table.Instance.ClickedAsync(RowId(table, 2), true, false, false));
        Assert.Equal([0, 1, 2], selection.Indexes);
        // The second flag toggles row 1 out, leaving 0 and 2.
        await table.InvokeAsync(() => table.Instance.ClickedAsync(RowId(table, 1), false, true, false));
        Assert.Equal([0, 2], selection.Indexes);
        // Shift with ArrowDown from row 1 replaces the set with the range 1 to 2.
        await table.InvokeAsync(() => table.Instance.ChordedAsync(RowId(table, 1), "ArrowDown", "ArrowDown", false, true, false, false));
        Assert.Equal([1, 2], selection.Indexes);
        // Space on row 2 toggles it off, leaving 1.
        await table.InvokeAsync(() => table.Instance.PressedAsync(RowId(table, 2), "Space"));
        Assert.Equal([1], selection.Indexes);
        // Control with A selects all four.
        await table.InvokeAsync(() => table.Instance.ChordedAsync(RowId(table, 2), "a", "KeyA", true, false, false, false));
        Assert.Equal(4, selection.Count);
        Assert.Contains("Escape", table.Find("[role=grid]").GetAttribute("data-chords")!.Split(' '));
        // Escape, sent with no row, leaves one row selected.
        await table.InvokeAsync(() => table.Instance.ChordedAsync(null, "Escape", "Escape", false, false, false, false));
        Assert.Equal(1, selection.Count);

        // The fourth row's box adds fig, making two, and the header box then selects all four.
        table.FindAll(".data-table-item .checkbox-row")[3].Click();
        Assert.Equal(2, selection.Count);
        Assert.Equal("Select fig", table.FindAll(".data-table-item .checkbox-box")[3].GetAttribute("aria-label"));
        table.Find(".table-header .checkbox-row").Click();
        Assert.Equal(4, selection.Count);
    }

    [Fact]
    public async Task EnterOrADoubleClickOpensARow()
    {
        List<string> opened = [];
        var table = Table(parameters => parameters
            .Add(table => table.SelectedChanged, _ => { })
            .Add(table => table.OnOpen, fruit => opened.Add(fruit.Name)));

        // With both selection and opening set, the grid's data-clicks lists click and dblclick.
        Assert.Equal("click dblclick", table.Find("[role=grid]").GetAttribute("data-clicks"));
        // Enter opens apple and a double click opens fig.
        await table.InvokeAsync(() => table.Instance.PressedAsync(RowId(table, 0), "Enter"));
        await table.InvokeAsync(() => table.Instance.DoubleClickedAsync(RowId(table, 3)));
        Assert.Equal(["apple", "fig"], opened);
    }

    [Fact]
    public async Task ATableThatOnlyOpensOpensOnAClickOrSpace()
    {
        List<string> opened = [];
        var table = Table(parameters => parameters.Add(table => table.OnOpen, fruit => opened.Add(fruit.Name)));

        // Without selection, a click opens plum and Space opens pear.
        await table.InvokeAsync(() => table.Instance.ClickedAsync(RowId(table, 2), false, false, false));
        await table.InvokeAsync(() => table.Instance.PressedAsync(RowId(table, 1), "Space"));
        Assert.Equal(["plum", "pear"], opened);
        // Row 2, the clicked row, holds tabindex 0.
        Assert.Equal("0", table.FindAll(".data-table-item")[2].GetAttribute("tabindex"));
    }

    [Fact]
    public async Task ARightClickOrTheMenuKeysOpenTheRowMenu()
    {
        List<TableRowMenu<Fruit>> menus = [];
        Fruit? picked = null;
        var table = Table(parameters => parameters
            .Add(table => table.SelectedChanged, fruit => picked = fruit)
            .Add(table => table.OnRowMenu, menu => menus.Add(menu)));

        // OnRowMenu adds Shift+F10 and ContextMenu to the grid's data-chords list.
        Assert.Equal(["Shift+F10", "ContextMenu"], table.Find("[role=grid]").GetAttribute("data-chords")!.Split(' '));
        // A right-click on row 1 selects pear and anchors the menu at the pointer, 30 by 40.
        await table.InvokeAsync(() => table.Instance.ContextMenuAsync(RowId(table, 1), 30, 40));
        // Shift+F10 on row 2 opens the menu for plum at place 2, anchored beside its row. Pear
        // stays the last selection reported.
        await table.InvokeAsync(() => table.Instance.ChordedAsync(RowId(table, 2), "F10", "F10", false, true, false, false));

        Assert.Equal("pear", picked!.Name);
        Assert.Equal(PopupOrigin.At(30, 40), menus[0].Origin);
        Assert.Equal(("plum", 2, PopupOrigin.Beside(RowId(table, 2))), (menus[1].Item.Name, menus[1].Place, menus[1].Origin));
    }

    [Fact]
    public async Task ARowShortcutIsToldWithItsRow()
    {
        KeyShortcut delete = new() { Key = "Delete" };
        KeyShortcut copy = new() { Key = "C", Command = true, Shift = true };
        TableRowShortcut<Fruit>? told = null;
        var table = Table(parameters => parameters
            .Add(table => table.RowShortcuts, [delete, copy])
            .Add(table => table.OnRowShortcut, shortcut => told = shortcut));

        // Command is written as Control, and the shortcuts are joined by spaces.
        Assert.Equal("Delete Control+Shift+C", table.Find("[role=grid]").GetAttribute("data-chords"));
        // Control+Shift+C on row 3 reports the copy shortcut with fig and its place.
        await table.InvokeAsync(() => table.Instance.ChordedAsync(RowId(table, 3), "C", "KeyC", true, true, false, false));
        Assert.Equal((copy, "fig", 3), (told!.Shortcut, told.Item.Name, told.Place));
    }

    [Theory]
    [InlineData("ArrowDown", false)]
    [InlineData("Enter", false)]
    [InlineData(" ", false)]
    [InlineData("Enter", true)]
    public void ARowShortcutMayNotBeAKeyTheRowsAnswer(string key, bool shift)
    {
        // ArrowDown, Enter and space clash with keys the rows answer and are rejected, while Enter
        // with Shift is accepted.
        KeyShortcut shortcut = new() { Key = key, Shift = shift };
        void Render() => Table(parameters => parameters.Add(table => table.RowShortcuts, [shortcut]).Add(table => table.OnRowShortcut, _ => { }));

        if (shift) Render();
        else Assert.Throws<ArgumentException>(Render);
    }

    [Fact]
    public async Task AWideTableDrawsOnlyTheColumnsInViewAndNumbersTheirCells()
    {
        // Twenty columns, c0 to c19, each 100 wide, with c7 numeric.
        IReadOnlyList<DataColumn> columns = [.. Enumerable.Range(0, 20).Select(index => Column($"c{index}", fruit => $"{fruit.Name}{index}", numeric: index == 7))];
        var table = Table(parameters => parameters
            .Add(table => table.VirtualizedColumns, true)
            .Add(table => table.ColumnMargin, 1), columns, virtualized: true);

        // No rows are drawn before a view is reported.
        Assert.Empty(table.FindAll(".data-table-item"));
        // The expected cells fit 100-wide columns seen from 550 across 300. That covers columns 5
        // to 8 counted from 0, widened by the margin of 1 to 4 to 9, which are aria-colindex 5 to
        // 10.
        await table.InvokeAsync(() => table.Instance.ViewAsync(550, 0, 300, 200, 24));

        var row = table.FindAll(".data-table-item")[0];
        Assert.Equal(["5", "6", "7", "8", "9", "10"], table.FindAll(".table-header > .table-cell").Select(cell => cell.GetAttribute("aria-colindex")));
        Assert.Equal(["5", "6", "7", "8", "9", "10"], row.Children.Select(cell => cell.GetAttribute("aria-colindex")));
        Assert.Equal("apple4", row.Children[0].TextContent);
        // The numeric c7 is column 8, and the generated style targets that index.
        Assert.Contains("[aria-colindex=\"8\"]", table.Find("style").TextContent);
        Assert.Equal("5", row.GetAttribute("data-first-column"));
    }

    [Fact]
    public async Task FocusAndBringIntoViewAskTheScriptForTheRow()
    {
        var table = Table(parameters => parameters.Add(table => table.SelectedChanged, _ => { }));

        // Focus sends plum's row id and place 2 to the script.
        await table.InvokeAsync(() => table.Instance.FocusAsync(Fruits[2]));
        await table.InvokeAsync(() => table.Instance.BringIntoViewAsync(3));
        // Place 4 is past the last of four rows, so only place 3 reaches reveal, and VerifyInvoke
        // expects exactly one call.
        await table.InvokeAsync(() => table.Instance.BringIntoViewAsync(4));

        Assert.Equal([RowId(table, 2), 2], _script.VerifyInvoke("focus").Arguments.Skip(1));
        Assert.Equal(3, _script.VerifyInvoke("reveal").Arguments[1]);
    }
}
