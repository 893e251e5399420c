/*
 * Tests the editable key-value table by rendering it through one helper that records every
 * RowsChanged list and releases a semaphore for each one. Tests type into fields, press keys or
 * click buttons, then read the newest recorded list as the table's output. Fields picks editable
 * inputs by aria-label while skipping fixed rows, so its indices count only the table's own rows
 * plus its trailing blank row. Checks and suggestions arrive asynchronously, so their results are
 * awaited with WaitForAssertion, and bulk edits are awaited on the semaphore.
 */
using AngleSharp.Dom;
using Jalronor.Sdk.Ui.Components.Editor;
using Jalronor.Sdk.Ui.Components.Forms;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace Jalronor.Sdk.Ui.Tests.Forms;

public class KeyValueTableTests : KitTest
{
    /// <summary>
    /// Each reported list is appended; [^1] reads the latest.
    /// </summary>
    private readonly List<IReadOnlyList<KeyValueRow>> _told = [];
    /// <summary>
    /// Starts at zero and gains one per report, so a test can wait for a report that comes after a
    /// background step.
    /// </summary>
    private readonly SemaphoreSlim _tells = new(0);

    private static KeyValueRow Row(string name, string? value, bool enabled = true) => new() { Name = name, Value = value, Enabled = enabled };

    private IRenderedComponent<KeyValueTable> Table(IReadOnlyList<KeyValueRow> rows, Action<ComponentParameterCollectionBuilder<KeyValueTable>>? more = null) =>
        Render<KeyValueTable>(p =>
        {
            p.Add(t => t.Rows, rows)
                .Add(t => t.Label, "Headers")
                .Add(t => t.Interval, TimeSpan.Zero)
                .Add(t => t.RowsChanged, (IReadOnlyList<KeyValueRow> told) => { _told.Add(told); _tells.Release(); });
            more?.Invoke(p);
        });

    /// <summary>
    /// Cells marked key-value-fixed are skipped, so fixed rows never shift these indices.
    /// </summary>
    private static IReadOnlyList<IElement> Fields(IRenderedComponent<KeyValueTable> table, string label) =>
        table.FindAll($".key-value-cell:not(.key-value-fixed) input[aria-label={label}]");

    [Fact]
    public async Task PairsAreEditedInPlaceAddedOnTheBlankRowAndRemoved()
    {
        var table = Table([Row("Accept", "text/html")]);

        // One blank row is drawn after the given rows for adding a pair.
        Assert.Equal(["Accept", ""], Fields(table, "Name").Select(field => field.GetAttribute("value")));
        await Fields(table, "Value")[0].InputAsync(new ChangeEventArgs { Value = "*/*" });
        Assert.Equal([Row("Accept", "*/*")], _told[^1]);

        // Typing a name on the blank row makes it a real row whose value is "".
        await Fields(table, "Name")[1].InputAsync(new ChangeEventArgs { Value = "Host" });
        Assert.Equal([Row("Accept", "*/*"), Row("Host", "")], _told[^1]);

        // Remove buttons line up with rows, so index 0 removes Accept.
        await table.FindAll(".key-value-remove button")[0].ClickAsync(new MouseEventArgs());
        Assert.Equal([Row("Host", "")], _told[^1]);
    }

    [Fact]
    public async Task TheToolbarAddsAndRemovesTheSelectedRowAndKeepsEnterFromTheGrid()
    {
        var module = JSInterop.SetupModule("./_content/Jalronor.Sdk.Ui/Components/Forms/KeyValueTable.razor.js");
        var table = Table([Row("a", "1"), Row("b", "2")], p => p.Add(t => t.Editing, KeyValueEditing.Toolbar));

        // Toolbar editing registers the grid with its script through keep.
        module.VerifyInvoke("keep");
        // Only the last real row's value cell carries data-adds-on-enter; Enter there appends an
        // empty row.
        Assert.Equal("true", table.FindAll(".key-value-value")[1].GetAttribute("data-adds-on-enter"));
        await Fields(table, "Value")[1].KeyDownAsync(new KeyboardEventArgs { Key = "Enter" });
        Assert.Equal([Row("a", "1"), Row("b", "2"), Row("", "")], _told[^1]);

        // Focusing a name cell selects its row, and the toolbar's Remove acts on that selection,
        // leaving b and the added empty row.
        await table.FindAll(".key-value-name")[0].FocusInAsync(new FocusEventArgs());
        await table.Find("button[aria-label=Remove]").ClickAsync(new MouseEventArgs());
        Assert.Equal([Row("b", "2"), Row("", "")], _told[^1]);
    }

    [Fact]
    public async Task FixedRowsStandAboveTakeTypingUnlessReadOnlyAndOpenTheirLinks()
    {
        IReadOnlyList<KeyValueFixedRow>? fixedTold = null;
        KeyValueFixedRow? opened = null;
        IReadOnlyList<KeyValueFixedRow> given =
        [
            new() { Key = "host", Name = "Host", Value = "example.org", ReadOnly = true, Struck = true, Link = "Why?" },
            new() { Key = "agent", Name = "User-Agent", Value = "kit" }
        ];
        var table = Table([Row("Accept", "*/*")], p => p
            .Add(t => t.FixedRows, given)
            .Add(t => t.Describable, true)
            .Add(t => t.FixedRowsChanged, (IReadOnlyList<KeyValueFixedRow> rows) => fixedTold = rows)
            .Add(t => t.OnFixedLink, (KeyValueFixedRow row) => opened = row));

        // Fixed rows are drawn first as text, then the table's own rows as inputs; the selector
        // reads the input's value when a cell has no text, and the final "" is the blank row.
        Assert.Equal(["Host", "User-Agent", "Accept", ""], table.FindAll(".key-value-name").Select(cell => cell.TextContent.Trim() is { Length: > 0 } text ? text : cell.QuerySelector("input")!.GetAttribute("value")));
        Assert.Contains("key-value-struck", table.FindAll(".key-value-name")[0].ClassName);
        var values = table.FindAll(".key-value-fixed input");
        // A ReadOnly fixed row's value input is readonly.
        Assert.True(values[0].HasAttribute("readonly"));
        // At most one remove button shows outside fixed cells: Accept's.
        Assert.Empty(table.FindAll(".key-value-remove:not(.key-value-fixed) button").Skip(1));

        // Typing into a fixed row reports all fixed rows through FixedRowsChanged, the untouched
        // one equal to before, and never raises RowsChanged.
        await values[1].InputAsync(new ChangeEventArgs { Value = "curl" });
        Assert.Equal("curl", fixedTold![1].Value);
        Assert.Equal(given[0], fixedTold[0]);
        Assert.Empty(_told);

        // With Describable on, a fixed row's Link is drawn in the description column, and clicking
        // it hands back the very instance given.
        await table.Find(".key-value-description button, .key-value-description a").ClickAsync(new MouseEventArgs());
        Assert.Same(given[0], opened);
    }

    [Fact]
    public async Task ChecksMarkNamesAndHintsOnlyWhileTheRowKeepsItsName()
    {
        // Holds the check until the first drawing has been captured.
        var asked = new TaskCompletionSource();
        var table = Table([Row("Accept", "*/*"), Row("bad name", "1")], p => p.Add(t => t.Checks, async (rows, _) =>
        {
            await asked.Task;
            return [.. rows.Select(row => row.Name.Contains(' ') ? new KeyValueCheck { NameError = "No spaces", Hint = "Names are tokens" } : KeyValueCheck.None)];
        }));
        var drawn = table.Markup; // the first drawing names the fields' element references
        asked.SetResult();

        // The check answers arrive after render, so the assertion is retried until they are drawn.
        table.WaitForAssertion(() => Assert.Equal("true", Fields(table, "Name")[1].GetAttribute("aria-invalid")));
        Assert.Null(Fields(table, "Name")[0].GetAttribute("aria-invalid"));
        Assert.Contains("No spaces", table.Markup);
        Assert.Contains("Names are tokens", table.Find(".key-value-hint").TextContent);
        // The focused element's id must equal the reference on the bad name input of the first
        // drawing.
        await table.InvokeAsync(() => table.Instance.FocusFirstInvalidAsync().AsTask());
        var focused = ((ElementReference)JSInterop.VerifyFocusAsyncInvoke().Arguments[0]!).Id;
        Assert.Matches($"<input [^>]*value=\"bad name\"[^>]*elementReference=\"{focused}\"", drawn);

        // Renaming the row clears its error and hint, since marks only hold while the name they
        // were checked under stays.
        await Fields(table, "Name")[1].InputAsync(new ChangeEventArgs { Value = "good" });
        table.WaitForAssertion(() => Assert.Empty(table.FindAll(".key-value-hint")));
        Assert.Null(Fields(table, "Name")[1].GetAttribute("aria-invalid"));
    }

    /// <summary>
    /// Worked cases: one answer for three rows marks none, since rows without an answer stay
    /// unmarked; five answers mark rows 1 and 2, and the fourth and fifth answers have no row and
    /// are dropped.
    /// </summary>
    [Theory]
    [InlineData(1, 0)]
    [InlineData(5, 2)]
    public void AnswersMissingOrOverCountedAreDropped(int answers, int invalid)
    {
        var table = Table([Row("a", "1"), Row("b c", "2"), Row("d e", "3")], p => p.Add(t => t.Checks, (rows, _) =>
            Task.FromResult<IReadOnlyList<KeyValueCheck>>([.. Enumerable.Range(0, answers).Select(at => new KeyValueCheck { NameError = at == 0 ? null : "Bad" })])));

        table.WaitForAssertion(() => Assert.Equal(invalid, table.FindAll("[aria-invalid=true]").Count));
    }

    [Fact]
    public async Task SuggestionsListPrefixMatchesFirstAndNamesInUseLastAndAPickIsWritten()
    {
        // The callback ignores what was typed; the table filters and orders: for acc, the prefix
        // match Accept comes first, then X-Accept, then the in-use Accept-Encoding last, and Host
        // is dropped.
        var table = Table([Row("Accept-Encoding", "gzip"), Row("", "")], p => p.Add(t => t.Suggestions, (column, row, typed, _) =>
            Task.FromResult<IReadOnlyList<KeyValueSuggestion>>([new() { Text = "X-Accept" }, new() { Text = "Accept-Encoding" }, new() { Text = "Accept", Description = "Media types" }, new() { Text = "Host" }])));

        await Fields(table, "Name")[1].InputAsync(new ChangeEventArgs { Value = "acc" });

        table.WaitForAssertion(() => Assert.Equal(["Accept", "X-Accept", "Accept-Encoding"],
            table.FindAll("[role=listbox] [role=option] .popup-line-label").Select(line => line.TextContent)));
        // The field points at the listbox through aria-controls.
        Assert.Equal(table.Find("[role=listbox]").Id, Fields(table, "Name")[1].GetAttribute("aria-controls"));
        // ArrowDown highlights the first option, and aria-activedescendant follows it.
        await Fields(table, "Name")[1].KeyDownAsync(new KeyboardEventArgs { Key = "ArrowDown" });
        Assert.Equal(table.Find(".popup-line-highlighted").Id, Fields(table, "Name")[1].GetAttribute("aria-activedescendant"));
        // Enter writes the highlighted Accept into row 1's name and closes the list.
        await Fields(table, "Name")[1].KeyDownAsync(new KeyboardEventArgs { Key = "Enter" });

        Assert.Equal("Accept", _told[^1][1].Name);
        Assert.Empty(table.FindAll("[role=listbox]"));
    }

    [Fact]
    public async Task AFileRowIsBrowsedForAndASecretIsMaskedAndANullValueSet()
    {
        var table = Table([new() { Name = "cert", Value = "/etc/a.pem", Enabled = true, Kind = KeyValueRowKind.File }, new() { Name = "token", Value = "s3", Enabled = true, Secret = true }],
            p => p.Add(t => t.FileRows, (row, _) => Task.FromResult<string?>("/home/b.pem"))
                .Add(t => t.SecretLabel, "Secret")
                .Add(t => t.NullableValue, true));

        // A file row shows only the file name of its path.
        Assert.Equal("a.pem", Fields(table, "Value")[0].GetAttribute("value"));
        // A secret row's value is masked as a password input.
        Assert.Equal("password", Fields(table, "Value")[1].GetAttribute("type"));
        Assert.Contains("Kind", table.FindAll("[role=columnheader]").Select(header => header.TextContent));

        await table.Find("button[aria-label='Choose a file']").ClickAsync(new MouseEventArgs());
        // The browse callback's path replaces the file row's whole value.
        Assert.Equal("/home/b.pem", _told[^1][0].Value);

        await table.Find("button[aria-label='Set to null']").ClickAsync(new MouseEventArgs());
        // The reported list holds a null value for the token row.
        Assert.Null(_told[^1][1].Value);
    }

    [Fact]
    public async Task BulkTextLeavesSecretsOutAndIsReadBackIntoRows()
    {
        var table = Table([Row("a", "1"), Row("b", "2", enabled: false), new() { Name = "key", Value = "s", Enabled = true, Secret = true }],
            p => p.Add(t => t.BulkEditable, true));

        await table.Find("button[aria-label='Edit as text']").ClickAsync(new MouseEventArgs());

        var pane = table.WaitForComponent<CodeEditorPane>();
        // The text follows the Write rules: the disabled row is prefixed with // and the secret
        // row is left out.
        Assert.Equal("a: 1\n//b: 2", pane.Instance.Value);
        Assert.Contains("One secret row is left out", table.Markup);

        // A new value from the editor pane is read back into rows, and the semaphore waits up to
        // five seconds for the report.
        await table.InvokeAsync(() => pane.Instance.ValueChanged.InvokeAsync("a: 1\nc: 3"));
        Assert.True(await _tells.WaitAsync(TimeSpan.FromSeconds(5)));
        // b is gone because the text no longer holds it, and the secret row is kept at the end.
        Assert.Equal([Row("a", "1"), Row("c", "3"), new() { Name = "key", Value = "s", Enabled = true, Secret = true }], _told[^1]);

        await table.Find("button[aria-label='Edit as a table']").ClickAsync(new MouseEventArgs());
        // Switching back draws the grid's fields again.
        Assert.NotEmpty(Fields(table, "Name"));
    }
}
