using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Jalronor.Sdk.Ui.Primitives.Feedback;
using Jalronor.Sdk.Ui.Components.Overlays;
using Microsoft.Extensions.Localization;

namespace Jalronor.Sdk.Ui.Components.Tables;

/// <summary>
/// A hint that counts a table's hidden columns and opens a menu for showing and hiding them: a search box,
/// one checked line per hideable column, and a show-all entry when any are hidden. Opened from a column's
/// header, the menu also offers to hide that column.
///
/// <para>
/// Hiding a column the current sort uses takes it out of the sort and says so. When the sort differs from
/// <see cref="FirstSort"/>, an entry restores it.
/// </para>
/// </summary>
public sealed partial class ColumnChooser
{
    // The keys of the chooser's own menu entries.
    private const string TheHiding = "hide";
    private const string TheShowing = "show-all";
    private const string TheColumn = "column:";
    private const string TheRestoring = "restore-sort";

    /// <summary>
    /// Each instance gets its own id, so PopupOrigin.Beside anchors to this chooser's hint even
    /// when several tables share a page.
    /// </summary>
    private readonly string _hintId = $"column-chooser-{Guid.NewGuid():N}";
    private ElementReference _hint;

    private PopupOrigin? _origin;
    private string? _column;
    private bool _fromTheHint;
    private string _search = string.Empty;
    private string? _sortRemoved;

    // The layout is worked out again only when one of its inputs has changed since the last render.
    private LaidFor? _laidFor;
    private Layout? _layout;

    /// <summary>The table's columns in display order.</summary>
    [Parameter, EditorRequired]
    public required IReadOnlyList<ChooserColumn> Columns { get; set; }

    /// <summary>The keys of the hidden columns.</summary>
    [Parameter]
    public IReadOnlySet<string> Hidden { get; set; } = new HashSet<string>(StringComparer.Ordinal);

    /// <summary>Raised with the new set of hidden keys whenever a column is shown or hidden.</summary>
    [Parameter]
    public EventCallback<IReadOnlySet<string>> HiddenChanged { get; set; }

    /// <summary>The element focus returns to when the menu closes and its trigger is gone.</summary>
    [Parameter]
    public ElementReference? Owner { get; set; }

    /// <summary>The table's current sort, if any.</summary>
    [Parameter]
    public TableSort? Sort { get; set; }

    /// <summary>Raised with the new sort when hiding a column removes it from the sort, or when the first sort is restored.</summary>
    [Parameter]
    public EventCallback<TableSort> SortChanged { get; set; }

    /// <summary>The sort the table started with; offered for restoring when the current sort differs from it.</summary>
    [Parameter]
    public TableSort? FirstSort { get; set; }

    /// <summary>Columns hidden from somewhere other than this chooser; each one in <see cref="Hidden"/> gets a note naming where.</summary>
    [Parameter]
    public IReadOnlyList<ElsewhereColumn> Elsewhere { get; set; } = Array.Empty<ElsewhereColumn>();

    [Inject]
    private IStringLocalizer<ColumnChooser> Text { get; set; } = default!;

    /// <summary>Opens the chooser on <paramref name="origin"/>, with <paramref name="column"/> as the column it was opened for.</summary>
    public Task OpenAsync(PopupOrigin origin, string? column)
    {
        ArgumentNullException.ThrowIfNull(origin);
        // OpenAsync may be called from outside the renderer's context. InvokeAsync runs the state
        // change and the render on it.
        return InvokeAsync(() =>
        {
            _origin = origin;
            _column = column;
            _fromTheHint = false;
            _search = string.Empty;
            // Reopening drops the notice from an earlier choice.
            _sortRemoved = null;
            StateHasChanged();
        });
    }

    private int HiddenCount => Laid.HiddenCount;

    private string HintText => Laid.HintText;

    // Notes for the hidden columns that were hidden elsewhere, shown as the hint's detail.
    private IReadOnlyList<string> HiddenElsewhere => Laid.HiddenElsewhere;

    private string ElsewhereDetail => Laid.ElsewhereDetail;

    // The entry the menu opens on: the hide entry when opened for a column that can still be hidden.
    private string? OpensOn => Laid.OpensOn;

    private IReadOnlyList<PopupCell> Cells => Laid.Cells;

    private Layout Laid
    {
        get
        {
            // Laid is read several times per render. Building the key each time is cheap, and the
            // full layout is rebuilt only when the key differs.
            var now = new LaidFor(Columns, Hidden, Sort, FirstSort, Elsewhere, _column, _search, _sortRemoved, CultureInfo.CurrentUICulture);
            if (_layout is null || _laidFor != now)
            {
                _laidFor = now;
                _layout = Lay();
            }
            return _layout;
        }
    }

    private Layout Lay()
    {
        var hiddenCount = 0;
        ChooserColumn? opened = null;
        foreach (var column in Columns)
        {
            if (Hidden.Contains(column.Key)) { hiddenCount++; }
            // If keys repeat, the first column with the matching key is the one the menu was
            // opened for.
            if (opened is null && column.Key == _column) { opened = column; }
        }

        var elsewhere = new List<string>();
        foreach (var column in Elsewhere)
        {
            if (Hidden.Contains(column.Key))
            {
                elsewhere.Add(Text["ColumnChooser_HiddenElsewhere", column.Label, column.Where].Value);
            }
        }

        return new Layout
        {
            HiddenCount = hiddenCount,
            HintText = hiddenCount == 1 ? Text["ColumnChooser_HiddenOne"] : Text["ColumnChooser_Hidden", hiddenCount],
            HiddenElsewhere = elsewhere,
            ElsewhereDetail = string.Join('\n', elsewhere),
            OpensOn = opened is not null && opened.Hideable && !Hidden.Contains(opened.Key) ? TheHiding : null,
            Cells = CellsOf(opened, Columns.Count - hiddenCount, hiddenCount, elsewhere),
        };
    }

    /// <summary>The entry that restores the first sort, or none when there is no sort or it already is the first one.</summary>
    private PopupLine? Restoring()
    {
        if (Sort is null || FirstSort is null || Sort.SameAs(FirstSort))
        {
            return null;
        }
        // The label names the column only when the first sort has exactly one column. The entry is
        // unavailable when the first sort's leading column is hidden.
        var column = FirstSort.Columns.Count > 0 ? ColumnOf(FirstSort.Columns[0].Column) : null;
        return new PopupLine
        {
            Key = TheRestoring,
            Label = column is not null && FirstSort.Columns.Count == 1
                ? Text["ColumnChooser_RestoreSort", column.Label].Value
                : Text["ColumnChooser_RestoreFirstSort"].Value,
            Unavailable = column is not null && Hidden.Contains(column.Key)
                ? Text["ColumnChooser_RestoreSortHidden", column.Label].Value
                : null,
        };
    }

    private List<PopupCell> CellsOf(ChooserColumn? opened, int shownCount, int hiddenCount, List<string> elsewhere)
    {
        // When at most one column is shown, that column's line and the hide entry are marked
        // unavailable, so the table always keeps a visible column. For example, with 5 columns and
        // 4 hidden, shownCount is 1.
        var lastShown = shownCount <= 1 ? Text["ColumnChooser_LastShown"].Value : null;
        var cells = new List<PopupCell> { new PopupSearch { Placeholder = Text["ColumnChooser_Search"] } };
        // The hide entry is offered only for a hideable column that is currently shown.
        if (opened is not null && opened.Hideable && !Hidden.Contains(opened.Key))
        {
            cells.Add(new PopupLine { Key = TheHiding, Label = Text["ColumnChooser_Hide", opened.Label], Unavailable = lastShown });
            cells.Add(new PopupSeparator());
        }
        foreach (var column in Columns)
        {
            // An empty search matches every label, because Contains with an empty string is true.
            if (column.Hideable && column.Label.Contains(_search, StringComparison.CurrentCultureIgnoreCase))
            {
                var shown = !Hidden.Contains(column.Key);
                cells.Add(new PopupLine { Key = TheColumn + column.Key, Label = column.Label, Checked = shown, Unavailable = shown ? lastShown : null });
            }
        }
        // Notes for the columns hidden elsewhere.
        foreach (var line in elsewhere){ cells.Add(new PopupNote { Text = line }); }
        // The closing section: the sort notice, the restore entry and show-all.
        var tail = new List<PopupCell>();
        if (_sortRemoved is { } removed)
        {
            tail.Add(new PopupNote { Text = removed });
        }
        if (Restoring() is { } restoring)
        {
            tail.Add(restoring);
        }
        // Show-all appears only when at least one column is hidden.
        if (hiddenCount > 0) { tail.Add(new PopupLine { Key = TheShowing, Label = Text["ColumnChooser_ShowAll"] }); }
        // The separator is added only when the closing section has something in it, so the menu
        // never ends on a bare separator.
        if (tail.Count > 0)
        {
            cells.Add(new PopupSeparator());
            cells.AddRange(tail);
        }
        return cells;
    }

    /// <summary>The column with the given key, or none.</summary>
    private ChooserColumn? ColumnOf(string key)
    {
        foreach (var column in Columns)
        {
            if (column.Key == key) { return column; }
        }
        return null;
    }

    private void ToggleFromTheHint()
    {
        // A second click on the hint closes the menu instead of reopening it.
        if (_origin is not null) { Close(); return; }
        _origin = PopupOrigin.Beside(_hintId);
        _column = null;
        _fromTheHint = true;
        _search = string.Empty;
        _sortRemoved = null;
    }

    private void Find(string search) => _search = search;

    private void Close()
    {
        _origin = null;
        _column = null;
        _sortRemoved = null;
    }

    private async Task ChooseAsync(string key)
    {
        // The notice always describes only the latest choice.
        _sortRemoved = null;
        if (key == TheRestoring)
        {
            if (FirstSort is { } first)
            {
                // Sort is set locally so the restore entry disappears on the next render.
                Sort = first;
                await SortChanged.InvokeAsync(first);
            }
            return;
        }

        // This copy is a new instance, so the next LaidFor comparison sees a changed Hidden and
        // lays out again.
        var hidden = new HashSet<string>(Hidden, StringComparer.Ordinal);
        if (key == TheShowing)
        {
            // Only keys of the current Columns are cleared. Hidden keys that match no column stay
            // in the set.
            foreach (var column in Columns) { hidden.Remove(column.Key); }
        }
        else if (key == TheHiding && _column is { } opened)
        {
            hidden.Add(opened);
        }
        else if (key.StartsWith(TheColumn, StringComparison.Ordinal) && !hidden.Remove(key[TheColumn.Length..]))
        {
            hidden.Add(key[TheColumn.Length..]);
        }
        var newlyHidden = new List<string>();
        foreach (var column in hidden)
        {
            if (!Hidden.Contains(column)) { newlyHidden.Add(column); }
        }
        // Hidden is set here as well as raised, so the chooser renders the new state even before
        // the parent passes it back.
        Hidden = hidden;
        await HiddenChanged.InvokeAsync(hidden);

        // A newly hidden column that the sort uses is taken out of the sort, and the change is announced.
        string? unsorted = null;
        // Only the first newly hidden column the sort uses is removed per choice. Show-all never
        // adds keys, so it never touches the sort.
        foreach (var column in newlyHidden)
        {
            if (Sort?.PositionOf(column) is not null)
            {
                unsorted = column;
                break;
            }
        }
        if (Sort is { } current && unsorted is not null)
        {
            Sort = current.Without(unsorted);
            var label = ColumnOf(unsorted)?.Label ?? unsorted;
            // A sort key with no matching column is announced by its key.
            _sortRemoved = Text["ColumnChooser_SortRemoved", label].Value;
            await SortChanged.InvokeAsync(Sort);
        }
    }

    /// <summary>
    /// The inputs of a layout. Columns, hidden set, sorts and elsewhere list are compared by reference; the strings by value.
    /// </summary>
    private sealed record LaidFor(IReadOnlyList<ChooserColumn> Columns, IReadOnlySet<string> Hidden, TableSort? Sort, TableSort? FirstSort, IReadOnlyList<ElsewhereColumn> Elsewhere, string? Column, string Search, string? SortRemoved, CultureInfo Culture)
    {
        /// <summary>
        /// Collections and sorts are compared by reference, so a caller that changes Columns,
        /// Hidden, Elsewhere or a sort in place gets no new layout. It must pass a new instance.
        /// The culture is included so localized texts are rebuilt when the UI culture changes.
        /// </summary>
        public bool Equals(LaidFor? other) =>
            other is not null
            && ReferenceEquals(Columns, other.Columns)
            && ReferenceEquals(Hidden, other.Hidden)
            && ReferenceEquals(Sort, other.Sort)
            && ReferenceEquals(FirstSort, other.FirstSort)
            && ReferenceEquals(Elsewhere, other.Elsewhere)
            && Column == other.Column
            && Search == other.Search
            && SortRemoved == other.SortRemoved
            && Equals(Culture, other.Culture);

        /// <summary>
        /// Only the value-compared fields are hashed. Records that are equal always have equal
        /// strings, so this stays consistent with Equals.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(Column, Search, SortRemoved);
    }

    /// <summary>What a render shows of the chooser. See <see cref="LaidFor"/>.</summary>
    private sealed record Layout
    {
        public required int HiddenCount { get; init; }
        public required string HintText { get; init; }
        public required IReadOnlyList<string> HiddenElsewhere { get; init; }
        public required string ElsewhereDetail { get; init; }
        public required IReadOnlyList<PopupCell> Cells { get; init; }
        public required string? OpensOn { get; init; }
    }
}
