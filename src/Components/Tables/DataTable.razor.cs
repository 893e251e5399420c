using System.Collections.Immutable;
using System.Globalization;
using System.Text;
using Jalronor.Sdk.Ui.Components.Overlays;
using Jalronor.Sdk.Ui.Primitives;
using Jalronor.Sdk.Ui.Primitives.Feedback;
using Jalronor.Sdk.Ui.Primitives.Icons;
using Jalronor.Sdk.Ui.Primitives.Tables;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.CompilerServices;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Web.Virtualization;
using Microsoft.JSInterop;
using Microsoft.Extensions.Localization;

namespace Jalronor.Sdk.Ui.Components.Tables;

/// <summary>A table of data, in place of a bare <code>&lt;table&gt;</code>.</summary>
/// <remarks>
/// <para>
/// <b>They keep step.</b> The header and the rows lay out their columns from the same
/// <see cref="Columns"/>, and a column resized through <see cref="TableColumns"/> widens them
/// together. The widths go in <see cref="Widths"/>, and <see cref="HiddenColumns"/> hides a
/// column out of the header and out of every row at once.
/// </para>
/// <para>
/// <b>Their rows can be anything.</b> A column says what it is about and how wide it is, and
/// <see cref="Row"/> (or the cell a <see cref="DataColumn{T}"/> carries) draws it. A table whose
/// columns are hidden, or drawn only in view, needs every column to carry its cell.
/// </para>
/// <para>
/// <b>Nothing in it selects</b>, until something is told about it. Say <see cref="SelectedChanged"/> for
/// a table that picks one row of many, and pass the one chosen back through <see cref="Selected"/>.
/// Say <see cref="SelectionChanged"/> instead for a table that picks several, and pass those back
/// through <see cref="Selection"/>. A table says one or the other and never both, and throws when
/// told both; say <see cref="OnOpen"/> too, and it opens what is picked on Enter. Saying nothing of
/// them makes a table that is to be read and not used.
/// </para>
/// <para>
/// <b>Only one of its rows is tabbable</b>, so that the table is one stop in the tab order and its
/// arrow keys move along it.
/// </para>
/// </remarks>
public sealed partial class DataTable<TItem> : ComponentBase, IAsyncDisposable
{
    /// <summary>The rows drawn beyond the view by <code>Virtualize</code>.</summary>
    internal const int Margin = 8;
    /// <summary>
    /// A row band drawn in view always reaches at least this many rows beyond each edge of the
    /// view, however short the view is.
    /// </summary>
    private const int LeastRowMargin = 3;
    private const string TheModule = "./_content/Jalronor.Sdk.Ui/Components/Tables/DataTable.razor.js";
    /// <summary>
    /// The row height, in pixels, assumed until the script has measured one, and whenever it
    /// reports a height of zero or less.
    /// </summary>
    private const float TheRowHeight = 24f;
    /// <summary>
    /// The width, in pixels, of the leading track that holds the selection boxes; for example, with
    /// boxes laid a grid of 100px and 80px columns starts at 32px.
    /// </summary>
    private const int BoxWidth = 32;

    [Inject] private IStringLocalizerFactory Localizers { get; set; } = null!;
    [Inject] private IJSRuntime Script { get; set; } = null!;
    [Inject] private Keyboard Keys { get; set; } = null!;
    [Inject] private TableKeyboard Board { get; set; } = null!;
    private IStringLocalizer _text = null!;

    private ElementReference _grid;
    private IJSObjectReference? _module;
    private DotNetObjectReference<DataTable<TItem>>? _self;
    private string? _stop;
    private string? _focus;
    private string? _waitedOn;
    private string? _chosen;
    private RowSelection? _chosenMany;
    private bool _disposed;
    private IReadOnlyList<DataColumn>? _styledColumns;
    private bool _lays;
    private bool _hides;
    private TableColumns? _layout;
    private IReadOnlyDictionary<string, int>? _widthsGiven;
    private IReadOnlySet<string>? _hiddenGiven;
    private bool _writesCells;
    private RenderFragment<TItem>? _cells;
    private ColumnChooser? _chooser;
    private EventCallback<TableSort> _sortTold;
    private Func<string, PopupOrigin, Task> _menu = null!;
    private Func<string, int, Task> _resize = null!;
    private string? _aligned;
    private bool _selectionSet;
    private TItem? _selectedGiven;
    private TableRows<TItem>? _selectedAmong;
    private string? _selectedKey;
    private bool _inView;
    private int _margin;
    private string? _widthsListed;
    private bool _viewed;
    private double _viewLeft;
    private double _viewTop;
    private double _viewWidth;
    private double _viewHeight;
    private bool _marginDue;
    private bool _marginAsked;
    private bool _chordsSet;
    private IReadOnlyList<KeyShortcut>? _shortcutsGiven;
    private (bool, bool, bool, bool, bool, bool) _chordsFor;
    private string? _chords;
    private bool _manySet;
    private RowSelection? _selectionGiven;
    private TableRows<TItem>? _selectionRows;
    private RowSelection? _carried;
    private bool _boxesLaid;
    private Func<string, Task> _boxed = null!;
    private Func<bool, Task> _allBoxed = null!;
    private TableRows<TItem>? _rowsDrawn;
    private Func<Task> _rowDrawn = null!;
    private bool _itemOnPage;
    private bool? _toldItems;

    [Parameter, EditorRequired] public required IReadOnlyList<DataColumn> Columns { get; set; }
    [Parameter] public TableRows<TItem>? Rows { get; set; }
    [Parameter] public RenderFragment<TItem>? Row { get; set; }
    [Parameter] public TableSort? Sort { get; set; }
    [Parameter] public EventCallback<TableSort> SortChanged { get; set; }
    [Parameter] public string? TableName { get; set; }
    [Parameter] public IReadOnlyDictionary<string, int>? Widths { get; set; }
    [Parameter] public EventCallback<ColumnWidth> OnResizeColumn { get; set; }
    [Parameter] public IReadOnlySet<string>? HiddenColumns { get; set; }
    [Parameter] public EventCallback<IReadOnlySet<string>> HiddenColumnsChanged { get; set; }
    [Parameter] public TableSort? FirstSort { get; set; }
    [Parameter, EditorRequired] public required string Label { get; set; }
    [Parameter] public string? Empty { get; set; }
    [Parameter] public string? EmptyIcon { get; set; }
    [Parameter] public RenderFragment? Toolbar { get; set; }
    [Parameter] public TItem? Selected { get; set; }
    [Parameter] public EventCallback<TItem> SelectedChanged { get; set; }
    [Parameter] public Func<TItem, bool>? Selectable { get; set; }
    [Parameter] public RowSelection? Selection { get; set; }
    [Parameter] public EventCallback<RowSelection> SelectionChanged { get; set; }
    [Parameter] public bool SelectionBoxes { get; set; }
    [Parameter] public EventCallback<TItem> OnOpen { get; set; }
    [Parameter] public bool Disabled { get; set; }
    [Parameter] public bool VirtualizedColumns { get; set; }
    [Parameter] public EventCallback<TableRowMenu<TItem>> OnRowMenu { get; set; }
    [Parameter] public IReadOnlyList<KeyShortcut>? RowShortcuts { get; set; }
    [Parameter] public EventCallback<TableRowShortcut<TItem>> OnRowShortcut { get; set; }
    [Parameter] public EventCallback OnEscape { get; set; }
    [Parameter] public EventCallback<int> OnRowsDrawn { get; set; }

    private string GridClasses =>
        "data-table-grid"
        + (Disabled ? " data-table-grid-disabled" : null)
        + (_inView ? " data-table-grid-columns-in-view" : null)
        + (_boxesLaid ? " data-table-grid-boxes" : null);

    private bool Menus => OnRowMenu.HasDelegate;

    private bool Selects => SelectsOne || SelectsMany;

    private bool SelectsOne => SelectedChanged.HasDelegate;

    private bool SelectsMany => SelectionChanged.HasDelegate;

    private bool Boxes => SelectionBoxes && SelectsMany;

    private int BoxColumns => _boxesLaid ? 1 : 0;

    /// <summary>The key of the lead row of a selection of several, or none.</summary>
    private string? LeadKey => _selection.Lead is { } lead && Rows is { } rows && lead < rows.Count ? rows.KeyAt(lead) : null;

    private bool Opens => OnOpen.HasDelegate;

    private RenderFragment TheHeader => builder =>
    {
        bool sorts = Sort != null && SortChanged.HasDelegate;

        builder.OpenComponent<DataTableHeader>(0);
        builder.AddComponentParameter(1, nameof(DataTableHeader.Columns), _drawn);
        builder.AddComponentParameter(2, nameof(DataTableHeader.Disabled), Disabled);
        builder.AddComponentParameter(3, nameof(DataTableHeader.Sort), sorts ? Sort : null);
        builder.AddComponentParameter(4, nameof(DataTableHeader.SortChanged), _sortTold);
        builder.AddComponentParameter(5, nameof(DataTableHeader.OnMenu), _hides ? _menu : null);
        builder.AddComponentParameter(6, nameof(DataTableHeader.Layout), _layout);
        builder.AddComponentParameter(7, nameof(DataTableHeader.Widths), _columnsStyle);
        builder.AddComponentParameter(8, nameof(DataTableHeader.OnResize), OnResizeColumn.HasDelegate ? _resize : null);
        builder.AddComponentParameter(9, nameof(DataTableHeader.FirstPlace), _inView ? _firstDrawn + 1 + BoxColumns : (int?)null);

        if (_boxesLaid)
        {
            int count = Rows?.Count ?? 0;
            // The header's box is checked when every row is picked, unchecked when none is, and
            // mixed (null) when only some are; with no rows it is never checked.
            bool? all = count > 0 && _selection.Count >= count ? true : _selection.Count > 0 ? (bool?)null : false;

            builder.AddComponentParameter(10, nameof(DataTableHeader.BoxLabel), _text["DataTable_SelectAll"].Value);
            builder.AddComponentParameter(11, nameof(DataTableHeader.AllSelected), all);
            builder.AddComponentParameter(12, nameof(DataTableHeader.BoxDisabled), Disabled || count == 0);
            builder.AddComponentParameter(13, nameof(DataTableHeader.OnBox), _allBoxed);
        }

        builder.CloseComponent();
    };

    private RenderFragment<TItem>? TheRow => _cells ?? Row;

    /// <summary>The keys the script answers on a row, for the browser to pass on.</summary>
    private string? KeysAnswered => Disabled ? null
        : SelectsMany ? Opens ? "ArrowDown ArrowUp Home End Space Enter" : "ArrowDown ArrowUp Home End Space"
        : KeysOfOne;

    /// <summary>
    /// A table that only opens takes Space as well as Enter to open, while one that selects one row
    /// keeps Space to itself and moves with Home and End.
    /// </summary>
    private string? KeysOfOne => (SelectsOne, Opens) switch
    {
        (true, true) => "ArrowDown ArrowUp Home End Enter",
        (true, false) => "ArrowDown ArrowUp Home End",
        (false, true) => "ArrowDown ArrowUp Enter Space",
        _ => null
    };

    /// <summary>The clicks the script answers on a row, for the browser to pass on.</summary>
    private string? ClicksAnswered
    {
        get
        {
            if (Disabled)
            {
                return null;
            }

            // Double-click is answered only when a table both selects and opens, since then a
            // single click picks and only a double click opens.
            string? clicks = Selects && Opens ? "click dblclick" : Selects || Opens ? "click" : null;
            // The menu click is added to whatever else is answered, so a table with only a menu
            // answers only "contextmenu".
            return !Menus ? clicks : clicks == null ? "contextmenu" : clicks + " contextmenu";
        }
    }

    /// <summary>Puts focus on the row of an item.</summary>
    public async Task FocusAsync(TItem item)
    {
        // Any focus still pending from a pick or a step is dropped, so settling after the next
        // render does not move focus away from this item.
        _focus = null;
        _waitedOn = null;
        if (Disabled || !(Selects || Opens) || _module == null || Rows is not { } rows)
        {
            return;
        }

        int at = rows.IndexOf(rows.KeyOf(item));
        if (at < 0)
        {
            return;
        }

        // A table that only opens has no selection to place the tab stop, so the stop is moved to
        // the item before focus goes to it.
        if (!Selects)
        {
            await InvokeAsync(() =>
            {
                _stop = rows.KeyAt(at);
                StateHasChanged();
            });
        }

        await _module.InvokeVoidAsync("focus", _grid, RowIdAt(rows, at), at);
    }

    /// <summary>Scrolls the row at a place into view.</summary>
    public async Task BringIntoViewAsync(int place)
    {
        if (_module == null || Rows is not { } rows || place < 0 || place >= rows.Count)
        {
            return;
        }

        await _module.InvokeVoidAsync("reveal", _grid, place);
    }

    [JSInvokable("Pressed")]
    public Task PressedAsync(string row, string key) => InvokeAsync(() =>
    {
        // A row id that is not of this table, or a row no longer among the rows, resolves to -1
        // and is ignored.
        int at = Disabled ? -1 : IndexOfRow(row);
        return at < 0 ? Task.CompletedTask : PressAsync(key, at);
    });

    [JSInvokable("Clicked")]
    public Task ClickedAsync(string row, bool shift = false, bool control = false, bool meta = false) => InvokeAsync(() =>
    {
        int at = Disabled ? -1 : IndexOfRow(row);
        if (at < 0)
        {
            return Task.CompletedTask;
        }

        _focus = null;
        _waitedOn = null;

        if (SelectsMany)
        {
            MouseEventArgs click = new() { ShiftKey = shift, CtrlKey = control, MetaKey = meta };
            // The board works out the next selection from the shift, control and meta keys; the
            // parent is told only if it differs from the current one.
            return TellAsync(Board.Clicked(_selection, at, click, Rows!.Count));
        }

        if (SelectsOne)
        {
            // Clicking the row that is already picked, or a row that may not be picked, tells the
            // parent nothing.
            return at != SelectedPlace && CanSelect(at) ? SelectedChanged.InvokeAsync(Rows![at]) : Task.CompletedTask;
        }

        if (!Opens)
        {
            return Task.CompletedTask;
        }

        // A table that only opens moves its tab stop to the clicked row before opening it, so
        // focus comes back to that row.
        _stop = Rows!.KeyAt(at);
        StateHasChanged();
        return OnOpen.InvokeAsync(Rows[at]);
    });

    [JSInvokable("DoubleClicked")]
    public Task DoubleClickedAsync(string row) => InvokeAsync(() =>
    {
        int at = !Disabled && Selects && Opens ? IndexOfRow(row) : -1;
        return at < 0 ? Task.CompletedTask : OnOpen.InvokeAsync(Rows![at]);
    });

    [JSInvokable("Chorded")]
    public Task ChordedAsync(string? row, string key, string code, bool control, bool shift, bool alt, bool meta) => InvokeAsync(() =>
    {
        if (Disabled)
        {
            return Task.CompletedTask;
        }

        KeyboardEventArgs pressed = new() { Key = key, Code = code, CtrlKey = control, ShiftKey = shift, AltKey = alt, MetaKey = meta };
        // Escape counts only when pressed with no modifier, so a chord such as Shift+Escape is
        // left to the shortcuts.
        bool escape = pressed.Key == nameof(Key.Escape) && !pressed.CtrlKey && !pressed.ShiftKey && !pressed.AltKey && !pressed.MetaKey;
        int at = row == null ? -1 : IndexOfRow(row);

        // Escape reaches the board even off a row, so it can clear a selection of several before
        // OnEscape is told.
        if (SelectsMany && (at >= 0 || escape) && Rows is { Count: > 0 } rows && Board.Pressed(_selection, pressed, rows.Count) is { } next)
        {
            return SelectAsync(next);
        }

        if (OnEscape.HasDelegate && escape)
        {
            return OnEscape.InvokeAsync();
        }

        if (at < 0)
        {
            return Task.CompletedTask;
        }

        if (Menus && Keys.OpensTheMenu(pressed))
        {
            return OnRowMenu.InvokeAsync(new TableRowMenu<TItem>
            {
                Item = Rows![at],
                Place = at,
                Origin = PopupOrigin.Beside(row!),
                Selection = SelectionAt(at)
            });
        }

        if (OnRowShortcut.HasDelegate && RowShortcuts != null)
        {
            foreach (KeyShortcut shortcut in RowShortcuts)
            {
                if (Keys.Presses(pressed, shortcut))
                {
                    return OnRowShortcut.InvokeAsync(new TableRowShortcut<TItem>
                    {
                        Shortcut = shortcut,
                        Item = Rows![at],
                        Place = at,
                        Selection = SelectionAt(at)
                    });
                }
            }
        }

        return Task.CompletedTask;
    });

    [JSInvokable("ContextMenu")]
    public Task ContextMenuAsync(string row, double x, double y) => InvokeAsync(async () =>
    {
        int at = Disabled || !Menus ? -1 : IndexOfRow(row);
        if (at < 0)
        {
            return;
        }

        TItem item = Rows![at];
        // The menu acts on the row alone when it lies outside the current selection of several,
        // and on the whole selection when it lies inside it.
        RowSelection selection = SelectsMany && !_selection.Contains(at) ? RowSelection.Of(at) : SelectionAt(at);

        // A row the menu is opened on becomes the selection first, so the menu is of it.
        if (SelectsMany && !_selection.Contains(at))
        {
            _focus = null;
            await SelectionChanged.InvokeAsync(selection);
        }
        else if (SelectsOne && at != SelectedPlace && CanSelect(at))
        {
            _focus = null;
            await SelectedChanged.InvokeAsync(item);
        }

        await OnRowMenu.InvokeAsync(new TableRowMenu<TItem>
        {
            Item = item,
            Place = at,
            Origin = PopupOrigin.At(x, y),
            Selection = selection
        });
    });

    /// <summary>The script tells where the view lies over the grid, and how tall a row is.</summary>
    [JSInvokable("View")]
    public Task ViewAsync(double left, double top, double width, double height, double row) => InvokeAsync(() =>
    {
        // The first measure always redraws, since until then rows and columns in view are drawn as
        // fillers only.
        bool first = !_viewed;
        _viewed = true;
        _viewLeft = left;
        // Negative top or height, as when the grid lies below the top of a scrolling area, is
        // clamped to zero.
        _viewTop = Math.Max(0d, top);
        _viewWidth = width;
        _viewHeight = Math.Max(0d, height);
        _rowHeight = row > 0d ? row : TheRowHeight;

        if (!_inView)
        {
            return;
        }

        bool reranged = Reranged(widthsChanged: false);
        // Only a change in the rows in view redraws; a scroll inside the drawn band does nothing.
        bool moved = Rows is { Count: > 0 } rows && RowsInView(rows.Count, margin: false) != (_firstRow, _lastRow);

        if (first | reranged | moved)
        {
            StateHasChanged();
        }
    });

    /// <summary>The script asks for the margin of rows around the view to be drawn.</summary>
    [JSInvokable("Margin")]
    public Task DrawMarginAsync() => InvokeAsync(() =>
    {
        // Cleared first so that a later render can ask the script for the margin again.
        _marginAsked = false;
        if (!_inView || !_viewed || Rows is not { Count: > 0 } rows)
        {
            return;
        }

        (int First, int Last) margined = RowsInView(rows.Count, margin: true);
        if (margined.First != _firstRow || margined.Last != _lastRow)
        {
            (_firstRow, _lastRow) = margined;
            StateHasChanged();
        }
    });

    public async ValueTask DisposeAsync()
    {
        _disposed = true;
        // The flag is set before the module is let go, so an import still in flight in SettleAsync
        // lets its own module go instead of keeping it.
        await ScriptModules.LetGoAsync(_module, "release", _grid);
        _self?.Dispose();
    }

    protected override void OnInitialized()
    {
        Type type = typeof(DataTable<>);
        _text = Localizers.Create(type.Namespace + ".DataTable", type.Assembly.GetName().Name!);
        // One callback made once, so the header is not handed a new one on every render.
        _sortTold = EventCallback.Factory.Create<TableSort>(this, sort => SortChanged.InvokeAsync(sort));
        // Method groups are kept in fields so each render passes the same delegate instance and
        // the children do not see a changed parameter.
        _menu = MenuAsync;
        _resize = ResizeAsync;
        _boxed = BoxAsync;
        _allBoxed = AllAsync;
        _rowDrawn = RowDrawnAsync;
    }

    protected override void OnParametersSet()
    {
        // A table selects either one row or several; both at once has no meaning for the keys,
        // clicks or the tab stop.
        if (SelectsOne && SelectsMany)
        {
            throw new ArgumentException("A table tells either SelectedChanged, selecting one row, or SelectionChanged, selecting several, and not both.", nameof(SelectionChanged));
        }

        // The selection of several is taken before layout, as whether the boxes are laid depends
        // on it.
        TakeTheSelection();

        bool lays = OnResizeColumn.HasDelegate || Widths != null;
        bool hides = HiddenColumnsChanged.HasDelegate || HiddenColumns != null;
        string name = TableName ?? Label;

        // Any change that alters which columns exist, how they are laid or how many leading tracks
        // there are lays the table out from scratch; otherwise only new widths and hidden columns
        // are taken.
        if (!ReferenceEquals(Columns, _styledColumns) || lays != _lays || hides != _hides
            || (lays && name != _layout!.Table)
            || VirtualizedColumns != _inView
            || (VirtualizedColumns && ColumnMargin != _margin)
            || Boxes != _boxesLaid)
        {
            LayOut(lays, hides, name);
        }
        else
        {
            TakeWhatIsGiven();
        }

        TakeTheChords();

        // Recomputed when the rows are replaced too, as the same item can sit at a different place
        // after a sort.
        if (!_selectionSet || !ReferenceEquals(Rows, _selectedAmong) || !EqualityComparer<TItem>.Default.Equals(Selected, _selectedGiven))
        {
            // A pick told to the parent is matched only when Selected itself changes, not when
            // only the rows do.
            bool changed = _selectionSet && !EqualityComparer<TItem>.Default.Equals(Selected, _selectedGiven);
            _selectionSet = true;
            _selectedAmong = Rows;
            _selectedGiven = Selected;
            _selectedKey = Selected != null && Rows != null ? Rows.KeyOf(Selected) : null;
            _selectedAt = _selectedKey != null ? Rows!.IndexOf(_selectedKey) : -1;

            if (changed && _chosen != null)
            {
                Arrive();
            }
        }
    }

    protected override Task OnParametersSetAsync()
    {
        // The parent is told of a selection carried over to new rows only after parameters are
        // set, not from within OnParametersSet.
        RowSelection? carried = _carried;
        if (carried == null)
        {
            return Task.CompletedTask;
        }

        _carried = null;
        return SelectionChanged.InvokeAsync(carried);
    }

    protected override Task OnAfterRenderAsync(bool firstRender)
    {
        if (_disposed)
        {
            return Task.CompletedTask;
        }

        Task told = TellTheRowsDrawnAsync();
        Task settled = SettleAsync(firstRender);
        // Awaits both only when telling of the rows has not already finished.
        return told.IsCompletedSuccessfully ? settled : Task.WhenAll(told, settled);
    }

    private Task RowDrawnAsync()
    {
        // A row has reported itself on the page, which is what lets TellTheRowsDrawnAsync tell the
        // parent of rows.
        _itemOnPage = true;
        return _disposed ? Task.CompletedTask : TellTheRowsDrawnAsync();
    }

    /// <summary>Tells <see cref="OnRowsDrawn"/> once rows are on the page, and again when there are none.</summary>
    private Task TellTheRowsDrawnAsync()
    {
        int? count = Rows?.Count;
        // With no rows, or before the view is measured while columns are drawn in view, nothing is
        // on the page yet.
        if (count is null or 0 || (_inView && !_viewed))
        {
            _itemOnPage = false;
        }

        if (count == null || !OnRowsDrawn.HasDelegate)
        {
            _toldItems = null;
            return Task.CompletedTask;
        }

        // Rows exist but none has drawn yet; a previous tell of rows is forgotten so it is given
        // again once they draw.
        if (count > 0 && !_itemOnPage)
        {
            if (_toldItems == true)
            {
                _toldItems = null;
            }

            return Task.CompletedTask;
        }

        bool any = count > 0;
        // Told once per change between rows and no rows, not on every render; e.g. 10 rows then 12
        // rows tells only once.
        if (_toldItems == any)
        {
            return Task.CompletedTask;
        }

        _toldItems = any;
        return OnRowsDrawn.InvokeAsync(count.Value);
    }

    private async Task SettleAsync(bool firstRender)
    {
        if (_disposed)
        {
            return;
        }

        if (firstRender)
        {
            IJSObjectReference module = await Script.InvokeAsync<IJSObjectReference>("import", TheModule);
            // The table was disposed while the module was being imported, so the module is let go
            // rather than kept.
            if (_disposed)
            {
                await ScriptModules.LetGoAsync(module, null);
                return;
            }

            _module = module;
            _self = DotNetObjectReference.Create(this);
            await _module.InvokeVoidAsync("keep", _grid, _self);
        }

        // The margin is asked for once per band; DrawMarginAsync clears the flag when the script
        // answers.
        if (_marginDue && !_marginAsked && _module != null)
        {
            _marginAsked = true;
            await _module.InvokeVoidAsync("margin", _grid);
        }

        if (!ReferenceEquals(Rows, _rowsDrawn))
        {
            bool replaced = _rowsDrawn != null && Rows != null;
            _rowsDrawn = Rows;
            // Only replaced rows, not the first ones, are settled, and only while rows are
            // focusable.
            if (replaced && !Disabled && (Selects || Opens) && _module != null)
            {
                await _module.InvokeVoidAsync("settle", _grid);
            }
        }

        string? focus = _focus;
        if (focus == null || _module == null)
        {
            return;
        }

        if (Disabled)
        {
            _focus = null;
            return;
        }

        if (Selects)
        {
            // A pick that has not come back yet is focused once it has.
            if (_chosen != null || _chosenMany != null)
            {
                return;
            }

            // The focus meant for a pick is dropped when the parent settled on a different row.
            if ((SelectsMany ? LeadKey : _selectedKey) != focus)
            {
                _focus = null;
                return;
            }
        }

        _focus = null;
        _waitedOn = null;
        int stop = StopAt();
        // Focus goes only if the row is still the tab stop and still has the key focus was meant
        // for.
        if (stop >= 0 && Rows!.KeyAt(stop) == focus)
        {
            await _module.InvokeVoidAsync("focus", _grid, RowIdAt(Rows, stop), stop);
        }
    }

    /// <param name="drawn">The columns to draw, each of which writes its cell.</param>
    /// <param name="places">Where each of them is among all the columns, which its cell is drawn at.</param>
    /// <param name="first">The column index of the first of them, cascaded to the cells while only the columns in view are drawn.</param>
    private static RenderFragment<TItem> CellsOf(IReadOnlyList<DataColumn> drawn, int[] places, int? first = null)
    {
        RenderFragment<TItem>[] cells = new RenderFragment<TItem>[drawn.Count];
        for (int index = 0; index < cells.Length; index++)
        {
            // Each column is already known to write its cell, as LayOut checks it before any cells
            // are built.
            cells[index] = ((DataColumn<TItem>)drawn[index]).Cell!;
        }

        return item => builder =>
        {
            for (int index = 0; index < cells.Length; index++)
            {
                // The sequence number is the column's place among all columns, so hiding or
                // scrolling columns does not shift the sequence of those still drawn.
                if (first is not { } column)
                {
                    builder.AddContent(places[index], cells[index](item));
                    continue;
                }

                builder.OpenComponent<CascadingValue<int>>(places[index]);
                builder.AddComponentParameter(1, nameof(CascadingValue<>.Name), TableCell.PlaceOfTheColumn);
                builder.AddComponentParameter(2, nameof(CascadingValue<>.Value), column + index);
                builder.AddComponentParameter(3, nameof(CascadingValue<>.ChildContent), cells[index](item));
                builder.CloseComponent();
            }
        };
    }

    private void LayOut(bool lays, bool hides, string name)
    {
        bool writesCells = true;
        foreach (DataColumn column in Columns)
        {
            // A resizable layout needs a starting width for every column, hidden or not.
            if (lays && column.DefaultWidth == null)
            {
                throw new ArgumentException($"The column '{column.KeyOrLabel}' of a table whose columns are resized has no {nameof(DataColumn.DefaultWidth)}.", nameof(Columns));
            }

            // Cells come from the columns only if every one of them writes its cell; one that does
            // not falls back to Row.
            writesCells &= column is DataColumn<TItem> { Cell: not null };
        }

        if (hides && !writesCells)
        {
            throw new ArgumentException($"A table whose columns are hidden needs every column to be a {nameof(DataColumn)}<{typeof(TItem).Name}> that writes its {nameof(DataColumn<TItem>.Cell)}.", nameof(Columns));
        }

        if (VirtualizedColumns && !writesCells)
        {
            throw new ArgumentException($"A table that draws only its columns in view needs every column to be a {nameof(DataColumn)}<{typeof(TItem).Name}> that writes its {nameof(DataColumn<TItem>.Cell)}.", nameof(Columns));
        }

        if (!writesCells && Row == null)
        {
            throw new ArgumentException("A table needs its Row, or every column to write its Cell.", nameof(Row));
        }

        _styledColumns = Columns;
        _lays = lays;
        _hides = hides;
        // The layout stores widths by KeyOrLabel, so two columns sharing one are laid as one.
        _layout = lays ? new TableColumns(name, Columns.Select(column => (column.KeyOrLabel, column.DefaultWidth!.Value)).ToArray()) : null;
        _layout?.Take(Widths);
        _widthsGiven = Widths;
        _hiddenGiven = HiddenColumns;
        _hidden = hides ? HideableOf(HiddenColumns ?? NoneHidden) : NoneHidden;

        if (hides)
        {
            _chooserColumns = [.. Columns.Select(column => new ChooserColumn { Key = column.KeyOrLabel, Label = column.Label, Hideable = column.Hideable })];
        }
        else
        {
            _chooserColumns = Array.Empty<ChooserColumn>();
        }

        _writesCells = writesCells;
        _inView = VirtualizedColumns;
        _margin = ColumnMargin;
        _boxesLaid = Boxes;
        Lay();
    }

    /// <summary>Takes new <see cref="Widths"/> and <see cref="HiddenColumns"/> into a layout that stands.</summary>
    private void TakeWhatIsGiven()
    {
        // New widths are taken only when a new dictionary arrives; changing the old one in place
        // is not seen.
        if (_layout is { } layout && !ReferenceEquals(Widths, _widthsGiven))
        {
            _widthsGiven = Widths;
            layout.Take(Widths);
            Widen();
        }

        if (!_hides || ReferenceEquals(HiddenColumns, _hiddenGiven))
        {
            return;
        }

        _hiddenGiven = HiddenColumns;
        IReadOnlySet<string> hidden = HideableOf(HiddenColumns ?? NoneHidden);
        // A new set with the same hidden columns keeps the current layout and draws nothing anew.
        bool same = hidden.SetEquals(_hidden);
        _hidden = hidden;
        if (!same)
        {
            Lay();
        }
    }

    /// <returns>The hidden columns, less those that may not be hidden.</returns>
    private IReadOnlySet<string> HideableOf(IReadOnlySet<string> hidden)
    {
        HashSet<string>? kept = null;
        foreach (DataColumn column in Columns)
        {
            if (!column.Hideable && hidden.Contains(column.KeyOrLabel))
            {
                // The given set is copied before a column is removed from it, so the parent's set
                // is left unchanged.
                kept ??= new HashSet<string>(hidden, StringComparer.Ordinal);
                kept.Remove(column.KeyOrLabel);
            }
        }

        return kept ?? hidden;
    }

    /// <summary>Works out the columns shown, and how they are drawn.</summary>
    private void Lay()
    {
        if (_hidden.Count == 0)
        {
            _shown = Columns;
            // With nothing hidden, each shown column sits at its own index: 0, 1, 2 and so on.
            _places = Enumerable.Range(0, Columns.Count).ToArray();
        }
        else
        {
            List<DataColumn> shown = new(Columns.Count);
            List<int> places = new(Columns.Count);
            for (int index = 0; index < Columns.Count; index++)
            {
                if (!_hidden.Contains(Columns[index].KeyOrLabel))
                {
                    shown.Add(Columns[index]);
                    places.Add(index);
                }
            }

            _shown = shown;
            _places = places.ToArray();
        }

        // A layout that does not hide columns is given no hidden set.
        _layout?.Hide(_hides ? _hidden : null);

        if (_inView)
        {
            foreach (DataColumn column in _shown)
            {
                if (column.DefaultWidth == null)
                {
                    throw new ArgumentException($"The column '{column.KeyOrLabel}' of a table that draws only its columns in view has no {nameof(DataColumn.DefaultWidth)}.", nameof(Columns));
                }
            }

            _aligned = AlignedInView(_shown);
            // Reset so that Widen always rebuilds the drawn band and its cells.
            _firstDrawn = _lastDrawn = -1;
            Widen();
            return;
        }

        _drawn = _shown;
        _widthsListed = null;
        _cells = _writesCells ? CellsOf(_shown, _places) : null;
        // Without a layout the style is worked out from each column's own width, where one missing
        // stretches as minmax(0, 1fr).
        _columnsStyle = _layout?.StyleAfter(BoxColumns * BoxWidth) ?? StyleOf(_shown, BoxColumns * BoxWidth);
        _aligned = AlignedOf(_shown);
    }

    /// <summary>Takes the widths of the columns into the grid's style.</summary>
    private void Widen()
    {
        if (!_inView)
        {
            _columnsStyle = _layout!.StyleAfter(BoxColumns * BoxWidth);
            return;
        }

        if (_layout is { } layout)
        {
            _widthsShown = layout.WidthsShown();
        }
        else
        {
            _widthsShown = new int[_shown.Count];
            for (int index = 0; index < _shown.Count; index++)
            {
                _widthsShown[index] = _shown[index].DefaultWidth!.Value;
            }
        }

        StringBuilder listed = new();
        foreach (int width in _widthsShown)
        {
            // Widths are listed for the script separated by spaces, e.g. "120 80 200".
            listed.Append(listed.Length == 0 ? null : " ").Append(width.ToString(CultureInfo.InvariantCulture));
        }

        _widthsListed = listed.ToString();
        Reranged(widthsChanged: true);
    }

    /// <param name="widthsChanged">Whether the widths have changed, so the style is to be written anew.</param>
    /// <returns>Whether the columns drawn have changed.</returns>
    private bool Reranged(bool widthsChanged)
    {
        int count = _widthsShown.Length;
        int first = 0;
        int last = -1;

        // Before the view is measured no column is drawn: first 0, last -1.
        if (_viewed && count > 0)
        {
            (int seenFirst, int seenLast) = InViewOf(_widthsShown, _viewLeft, _viewLeft + _viewWidth);
            int margin = Math.Max(0, _margin);
            first = Math.Max(0, seenFirst - margin);
            last = Math.Min(count - 1, seenLast + margin);
        }

        bool changed = first != _firstDrawn || last != _lastDrawn;
        if (changed)
        {
            _firstDrawn = first;
            _lastDrawn = last;
            DataColumn[] drawn = new DataColumn[Math.Max(0, last - first + 1)];
            for (int index = 0; index < drawn.Length; index++)
            {
                drawn[index] = _shown[first + index];
            }

            _drawn = drawn;
            // Places are sliced to the drawn band, so each cell keeps its sequence number among
            // all columns.
            _cells = CellsOf(drawn, _places[first..(first + drawn.Length)], first + 1 + BoxColumns);
        }

        if (changed || widthsChanged)
        {
            _columnsStyle = StyleInView();
        }

        return changed;
    }

    /// <returns>The first and last column that lie between two edges.</returns>
    private static (int First, int Last) InViewOf(int[] widths, double left, double right)
    {
        int first = 0;
        double edge = 0d;
        // Skips columns lying wholly left of the view; the last column is never skipped, so an
        // empty overlap still draws one column.
        while (first < widths.Length - 1 && edge + widths[first] <= left)
        {
            edge += widths[first];
            first++;
        }

        int last = first;
        // Widths 100, 100, 100 seen from 150 to 250 start at column 1, whose right edge is 200;
        // column 2 is added as 200 is still short of 250.
        edge += widths[first];
        while (last < widths.Length - 1 && edge < right)
        {
            edge += widths[last + 1];
            last++;
        }

        return (first, last);
    }

    /// <returns>The grid's style while only the columns in view are drawn, with a track before and after them that stands in for the rest.</returns>
    private string StyleInView()
    {
        int lead = BoxColumns * BoxWidth;
        int before = 0;
        int total = 0;

        for (int index = 0; index < _widthsShown.Length; index++)
        {
            total += _widthsShown[index];
            if (index < _firstDrawn)
            {
                before += _widthsShown[index];
            }
        }

        StringBuilder output = new("--table-columns:");
        if (lead > 0)
        {
            output.Append(CultureInfo.InvariantCulture, $" {lead}px");
        }

        // A single track stands in for every column before the band; e.g. with widths 100, 100,
        // 100 and the band at 1 to 1 it is 100px.
        output.Append(CultureInfo.InvariantCulture, $" {before}px");

        int after = total - before;
        for (int index = _firstDrawn; index >= 0 && index <= _lastDrawn; index++)
        {
            int width = _widthsShown[index];
            after -= width;
            if (index == _widthsShown.Length - 1)
            {
                // The last column stretches to fill room left in the grid, as it does when every
                // column is drawn.
                output.Append(CultureInfo.InvariantCulture, $" minmax({width}px, 1fr)");
            }
            else
            {
                output.Append(CultureInfo.InvariantCulture, $" {width}px");
            }
        }

        // The track after the band stands for the columns not drawn after it and can stretch; with
        // none after it is 0px.
        if (after > 0)
        {
            output.Append(CultureInfo.InvariantCulture, $" minmax({after}px, 1fr)");
        }
        else
        {
            output.Append(CultureInfo.InvariantCulture, $" {after}px");
        }

        // The full width keeps the scroll width as if every column were drawn.
        return output.Append(CultureInfo.InvariantCulture, $"; --table-width: {lead + total}px").ToString();
    }

    /// <param name="key">The <see cref="DataColumn.KeyOrLabel">KeyOrLabel</see> of the column the menu is opened on.</param>
    /// <param name="origin">Where to lay the menu out over.</param>
    /// <returns>When the menu has opened.</returns>
    private Task MenuAsync(string key, PopupOrigin origin) =>
        _chooser?.OpenAsync(origin, key) ?? Task.CompletedTask;

    /// <param name="key">The <see cref="DataColumn.KeyOrLabel">KeyOrLabel</see> of a column the user has dragged to a new width.</param>
    /// <param name="width">The width (px) it has been dragged to.</param>
    /// <returns>When the table has widened and has told of it.</returns>
    private Task ResizeAsync(string key, int width)
    {
        // The layout records the new width before the style is written, so header and rows draw it
        // together.
        ColumnWidth resized = _layout!.Resized(key, width);
        Widen();
        StateHasChanged();
        return OnResizeColumn.InvokeAsync(resized);
    }

    /// <param name="hidden">The names of the columns the chooser has hidden.</param>
    /// <returns>When the table has taken it, and told of it.</returns>
    private Task HideAsync(IReadOnlySet<string> hidden)
    {
        // The chooser's set is taken as it is, without removing columns that may not be hidden.
        _hidden = hidden;
        Lay();
        StateHasChanged();
        return HiddenColumnsChanged.InvokeAsync(hidden);
    }

    private static readonly IReadOnlySet<string> NoneHidden = new HashSet<string>(StringComparer.Ordinal);

    /// <param name="columns">The columns, in the order they are drawn.</param>
    /// <param name="lead">The width, in pixels, of the leading columns that are not <em>these</em>, or none.</param>
    /// <returns>The <c>grid-template-columns</c> of a header and of rows.</returns>
    /// <remarks>
    /// The header and the rows draw their columns in the same order, from the same list, so
    /// from the same tracks, and a resize moves both.
    /// </remarks>
    private static string StyleOf(IReadOnlyList<DataColumn> columns, int lead)
    {
        StringBuilder output = new("--table-columns:");
        if (lead > 0)
        {
            output.Append(System.Globalization.CultureInfo.InvariantCulture, $" {lead}px");
        }
        foreach (DataColumn column in columns)
        {
            // A column without a width stretches to share the room left.
            output.Append(' ').Append(column.Width ?? "minmax(0, 1fr)");
        }
        return output.ToString();
    }

    /// <param name="rows">The rows to draw.</param>
    /// <returns>A fragment per row, which is then <code>Virtualize</code>'s <code>ItemContent</code>.</returns>
    private RenderFragment<int> RowsOf(TableRows<TItem> rows)
    {
        // These are read once, for the whole of the body.
        int stop = StopAt();
        // The selected place is read once here, not for each row as Virtualize draws it.
        int selectedAt = SelectedPlace;
        bool tabs = !Disabled && (Selects || Opens);
        bool many = SelectsMany;
        bool boxes = _boxesLaid;
        // While columns are drawn in view, the box is placed in the first grid track, as the cells
        // are placed by index.
        string? boxIndex = _inView ? "1" : null;
        // The first column a row's own cells are drawn into, counted from the whole of the
        // grid's tracks, which are not all of them drawn.
        int? firstColumn = _inView ? _firstDrawn + 1 + BoxColumns : null;

        return place => builder =>
        {
            builder.OpenComponent<DataTableRow<TItem>>(0);
            // Keyed by place, so redrawn rows are matched by where they sit, not by item.
            builder.SetKey(place);

            builder.AddComponentParameter(1, nameof(DataTableRow<TItem>.Item), rows[place]);
            builder.AddComponentParameter(2, nameof(DataTableRow<TItem>.Id), RowIdAt(rows, place));
            builder.AddComponentParameter(3, nameof(DataTableRow<TItem>.Row), TheRow);
            builder.AddComponentParameter(4, nameof(DataTableRow<TItem>.Selected), many ? _selection.Contains(place) : SelectsOne && place == selectedAt);
            builder.AddComponentParameter(5, nameof(DataTableRow<TItem>.Selectable), Selects && CanSelect(rows[place]));
            builder.AddComponentParameter(6, nameof(DataTableRow<TItem>.TabIndex), tabs ? place == stop ? "0" : "-1" : null);
            builder.AddComponentParameter(7, nameof(DataTableRow<TItem>.Disabled), Disabled);
            builder.AddComponentParameter(11, nameof(DataTableRow<TItem>.FirstColumn), firstColumn);
            builder.AddComponentParameter(12, nameof(DataTableRow<TItem>.Place), place);
            builder.AddComponentParameter(13, nameof(DataTableRow<TItem>.OnDrawn), _rowDrawn);

            if (boxes)
            {
                // The box parameters take sequence numbers 8 to 10 ahead of the others, and are
                // added only while boxes are laid.
                builder.AddComponentParameter(08, nameof(DataTableRow<TItem>.BoxLabel), _text["DataTable_SelectRow", rows.KeyAt(place)].Value);
                builder.AddComponentParameter(09, nameof(DataTableRow<TItem>.BoxIndex), boxIndex);
                builder.AddComponentParameter(10, nameof(DataTableRow<TItem>.OnBox), _boxed);
            }

            builder.CloseComponent();
        };
    }

    /// <summary>The rows no <code>Virtualize</code> is to draw.</summary>
    private RenderFragment RowsFrom(TableRows<TItem> rows, int first, int last)
    {
        RenderFragment<int> row = RowsOf(rows);

        return output =>
        {
            for (int place = first; place <= last; place++)
            {
                row(place)(output);
            }
        };
    }

    private int IndexOfRow(string row)
    {
        TableRows<TItem>? rows = Rows;
        // A row id is this table's id, a dash, then the row's name; any other id is rejected
        // before the name is looked up.
        if (rows == null || row.Length <= _id.Length + 1 || !row.StartsWith(_id, StringComparison.Ordinal) || row[_id.Length] != '-')
        {
            return -1;
        }

        return rows.IndexOfName(row[(_id.Length + 1)..]);
    }

    private string RowIdAt(TableRows<TItem> rows, int at) => _id + "-" + rows.NameAt(at);

    /// <param name="columns">The columns, which are the ones that are drawn.</param>
    /// <returns>The rule that aligns numeric columns to the end, or none if there are none.</returns>
    private string? AlignedOf(IReadOnlyList<DataColumn> columns)
    {
        StringBuilder output = new();
        // The boxes are one of the leading columns, and the count of children starts at one.
        int fromTheStart = 1 + BoxColumns;

        for (int index = 0; index < columns.Count; index++)
        {
            if (columns[index].Numeric)
            {
                output.Append(System.Globalization.CultureInfo.InvariantCulture, $"#{_id} > .table-header > :nth-child({index + fromTheStart}), ")
                    .Append(System.Globalization.CultureInfo.InvariantCulture, $"#{_id} > .data-table-item > :nth-child({index + fromTheStart}) ")
                    .Append("{ text-align: end; } ");
            }
        }

        return output.Length == 0 ? null : output.ToString().TrimEnd();
    }

    /// <param name="columns">The columns that are shown.</param>
    /// <returns>The rules that align numeric columns, and that keep a border after the last column drawn.</returns>
    /// <remarks>
    /// Drawing only the columns in view matches a cell by its <code>aria-colindex</code> rather than
    /// by which child it is, because a column not being drawn must not shift one that is.
    /// </remarks>
    private string? AlignedInView(IReadOnlyList<DataColumn> columns)
    {
        StringBuilder output = new();
        int fromTheStart = 1 + BoxColumns;

        for (int index = 0; index < columns.Count; index++)
        {
            if (columns[index].Numeric)
            {
                output.Append(System.Globalization.CultureInfo.InvariantCulture, $"#{_id} > .table-header > [aria-colindex=\"{index + fromTheStart}\"], ")
                    .Append(System.Globalization.CultureInfo.InvariantCulture, $"#{_id} > .data-table-item > [aria-colindex=\"{index + fromTheStart}\"] ")
                    .Append("{ text-align: end; } ");
            }
        }

        // The header's last cell gets a border unless it is the last column of all.
        return output.Append(System.Globalization.CultureInfo.InvariantCulture, $"#{_id} > .table-header > :last-child:not([aria-colindex=\"{columns.Count + BoxColumns}\"]) ")
            .Append("{ border-right: var(--border-width) solid var(--line); }")
            .ToString();
    }

    private void TakeTheChords()
    {
        bool answersShortcuts = OnRowShortcut.HasDelegate && RowShortcuts != null;
        bool multiple = SelectsMany && _selection.Count > 1;
        (bool, bool, bool, bool, bool, bool) settings = (answersShortcuts, Menus, OnEscape.HasDelegate, Disabled, SelectsMany, multiple);

        if (!ReferenceEquals(RowShortcuts, _shortcutsGiven))
        {
            if (RowShortcuts != null)
            {
                foreach (KeyShortcut shortcut in RowShortcuts)
                {
                    // A plain key the rows answer themselves cannot be a shortcut; with Command,
                    // Shift or Alt held it can.
                    if (shortcut != null && !shortcut.Command && !shortcut.Shift && !shortcut.Alt && KeysOfTheRows.Contains(shortcut.Key))
                    {
                        throw new ArgumentException($"The shortcut '{shortcut.Key}' of the rows is a key the rows of a table answer themselves.", nameof(RowShortcuts));
                    }
                }
            }
        }

        // The chords are worked out again only when the shortcuts or one of the settings that
        // shape them change.
        if (_chordsSet && ReferenceEquals(RowShortcuts, _shortcutsGiven) && settings == _chordsFor)
        {
            return;
        }

        _chordsSet = true;
        _shortcutsGiven = RowShortcuts;
        _chordsFor = settings;

        if (Disabled)
        {
            _chords = null;
            return;
        }

        List<string> chords = new();
        if (answersShortcuts)
        {
            foreach (KeyShortcut shortcut in RowShortcuts!)
            {
                // The space key is written as "Space" in the chords handed to the browser.
                chords.Add(Keys.Aria(shortcut.Key == " " ? shortcut with { Key = "Space" } : shortcut));
            }
        }

        if (SelectsMany)
        {
            chords.AddRange(ExtendingChords);
            chords.Add(Keys.Aria(SelectsAll));
        }

        if (Menus)
        {
            chords.Add(nameof(Key.Shift) + '+' + nameof(Key.F10));
            chords.Add(nameof(Key.ContextMenu));
        }

        // Escape is announced when the parent hears it or while more than one row is picked, which
        // Escape can clear.
        if (OnEscape.HasDelegate || multiple)
        {
            chords.Add(nameof(Key.Escape));
        }

        _chords = chords.Count == 0 ? null : string.Join(' ', chords);
    }

    /// <returns>
    /// The row that is the body's one tab stop, or <c>-1</c> if there are no rows.
    /// </returns>
    private int StopAt()
    {
        TableRows<TItem>? rows = Rows;
        if (rows == null || rows.Count <= 0)
        {
            return -1;
        }

        // Several picked: the lead row. One picked: the selected place. Neither: the row last
        // opened or stepped to. Any that is missing falls back to the first row.
        int at = SelectsMany ? _selection.Lead is { } lead && lead < rows.Count
                ? lead : -1
            : !SelectsOne ? _stop != null ? rows.IndexOf(_stop) : -1
            : SelectedPlace;

        return at < 0 ? 0 : at;
    }

    /// <param name="key"><code>e.Code</code>.</param>
    /// <param name="at">The row the key was pressed on.</param>
    /// <returns>When the stop has moved, and asked for it.</returns>
    private Task PressAsync(string key, int at) => SelectsMany ? PressOnManyAsync(key, at) : key switch
    {
        nameof(Key.ArrowDown) when Selects || Opens => MoveAsync(at, Stepped(OriginOf(at), 1)),
        nameof(Key.ArrowUp) when Selects || Opens => MoveAsync(at, Stepped(OriginOf(at), -1)),

        nameof(Key.Home) when Selects => MoveAsync(at, Reachable(0, 1)),
        nameof(Key.End) when Selects => MoveAsync(at, Reachable(Rows!.Count - 1, -1)),

        nameof(Key.Enter) when Opens => OnOpen.InvokeAsync(Rows![at]),
        nameof(Key.Space) when Opens && !Selects => OnOpen.InvokeAsync(Rows![at]),

        _ => Task.CompletedTask
    };

    // A table that selects several hands its keys to the board, which works out the next selection.
    private Task PressOnManyAsync(string key, int at)
    {
        if (key == nameof(Key.Enter) && Opens)
        {
            return OnOpen.InvokeAsync(Rows![at]);
        }

        // Space is handed to the board as the character " ", and keys other than the navigation
        // keys and Space select nothing.
        RowSelection? next = key is nameof(Key.ArrowDown) or nameof(Key.ArrowUp) or nameof(Key.Home) or nameof(Key.End) or nameof(Key.Space)
            ? Board.Pressed(_selection, new KeyboardEventArgs { Key = key == nameof(Key.Space) ? " " : key }, Rows!.Count)
            : null;

        return next != null ? SelectAsync(next) : Task.CompletedTask;
    }

    private async Task SelectAsync(RowSelection next)
    {
        TableRows<TItem> rows = Rows!;
        int lead = next.Lead is { } at && at < rows.Count ? at : -1;

        // A selection the same as the current one tells the parent nothing, but focus still moves
        // to its lead.
        if (next.SameAs(_selection))
        {
            _focus = null;
            if (lead >= 0 && _module != null)
            {
                await _module.InvokeVoidAsync("focus", _grid, RowIdAt(rows, lead), lead);
            }

            return;
        }

        // The list of told selections starts over when no earlier one is still waiting.
        if (_chosenMany == null)
        {
            _toldMany.Clear();
        }

        _chosenMany = next;
        _toldMany.Add(next);
        // The selection is shown at once, ahead of the parent sending it back.
        _selection = next;
        _focus = lead >= 0 ? rows.KeyAt(lead) : null;
        StateHasChanged();
        await SelectionChanged.InvokeAsync(next);
    }

    private Task TellAsync(RowSelection next) => next.SameAs(_selection) ? Task.CompletedTask : SelectionChanged.InvokeAsync(next);

    /// <returns>The selection a row's menu or shortcut acts on.</returns>
    private RowSelection SelectionAt(int at) => SelectsMany ? _selection : RowSelection.Of(at);

    /// <remarks>
    /// A <see cref="Selection"/> that the parent sends back after the table has told it of several
    /// picks in a row is matched against those it was told, so an older one coming back does not undo
    /// a newer pick. Rows that change under a selection carry it along, and the parent is told of it.
    /// </remarks>
    private void TakeTheSelection()
    {
        // A carry from the last round of parameters is never told twice.
        _carried = null;

        if (!_manySet || !ReferenceEquals(Selection, _selectionGiven))
        {
            bool takenBefore = _manySet;
            _manySet = true;
            _selectionGiven = Selection;
            // The rows are kept as they were when no rows are given, so a selection can follow
            // them once they come back.
            _selectionRows = Rows ?? _selectionRows;

            RowSelection given = Selection ?? RowSelection.None;
            // The first selection, one the parent chose itself, or the newest told one coming back
            // is taken as it is.
            if (!takenBefore || _chosenMany is not { } newestTold || given.SameAs(newestTold))
            {
                _chosenMany = null;
                _toldMany.Clear();
                _selection = given;
                return;
            }

            // The parent has sent back one of the selections it was told of. Cut off at that one, so
            // none before it is matched again.
            int cameBack = _toldMany.FindIndex(each => each.SameAs(given));
            if (cameBack >= 0)
            {
                // For example, with picks A, B and C told and B coming back, A and B are dropped
                // and C is still awaited.
                _toldMany.RemoveRange(0, cameBack + 1);
            }
            else
            {
                _chosenMany = null;
                _toldMany.Clear();
                _focus = null;
                _selection = given;
            }

            return;
        }

        TableRows<TItem>? rows = Rows;
        if (rows == null || ReferenceEquals(rows, _selectionRows))
        {
            return;
        }

        TableRows<TItem>? last = _selectionRows;
        _selectionRows = rows;
        // Only a selection of several follows the rows; the first rows given have nothing to
        // follow from.
        if (last == null || !SelectsMany)
        {
            return;
        }

        // The selection follows the rows it is of when they move, so that sorting a table does not
        // unpick it.
        RowSelection following = _selection.Following(last, rows);
        if (!following.SameAs(_selection))
        {
            _selection = following;
            _carried = following;
        }
    }

    /// <summary>A box's check changed, on a row.</summary>
    /// <param name="row">An id this table has put on a row.</param>
    /// <returns>When the selection has been worked out, and the parent has been told.</returns>
    private Task BoxAsync(string row)
    {
        int at = Disabled || !_boxesLaid ? -1 : IndexOfRow(row);
        if (at < 0)
        {
            return Task.CompletedTask;
        }

        _focus = null;
        // The selection is first cut to the rows that exist, then the row's box is toggled.
        return TellAsync(_selection.Within(Rows!.Count).Toggled(at));
    }

    /// <summary>The header's box was checked, or was not.</summary>
    private Task AllAsync(bool all)
    {
        TableRows<TItem>? rows = Rows;
        if (Disabled || !_boxesLaid || rows == null || rows.Count <= 0)
        {
            return Task.CompletedTask;
        }

        _focus = null;
        return TellAsync(all ? _selection.All(rows.Count) : RowSelection.None);
    }

    /// <param name="at">Where the stop is.</param>
    /// <param name="step">The way to take a step in.</param>
    /// <returns>The first row on the way that can be selected, or <c>-1</c> if there is none.</returns>
    private int Stepped(int at, int step)
    {
        // With nothing selected yet, the first press lands on the stop itself rather than one step
        // past it.
        int next = Reachable(Selects && SelectedPlace < 0 ? at : at + step, step);

        // With nowhere to go, the stop stays where it is if that can be selected.
        return next < 0 ? CanSelect(at) ? at : -1 : next;
    }

    /// <param name="from">Where to start looking.</param>
    /// <param name="step">The way to turn.</param>
    /// <returns>The first row from there on, which can be selected, or <c>-1</c>.</returns>
    private int Reachable(int from, int step)
    {
        for (int rows = Rows!.Count, at = from; at >= 0 && at < rows; at += step)
        {
            if (CanSelect(at))
            {
                return at;
            }
        }

        return -1;
    }

    private bool CanSelect(int at) => CanSelect(Rows![at]);

    /// <remarks>
    /// What <see cref="Selectable"/> says of a row, and only while a table selects one row.
    /// </remarks>
    private bool CanSelect(TItem item) => SelectsOne ? Selectable?.Invoke(item) ?? true : true;

    /// <param name="at">The row the key was pressed on.</param>
    /// <returns>The row a step is from.</returns>
    /// <remarks>
    /// While a pick has not yet come back, a key pressed on the row it was made from steps from the
    /// pick, so a run of presses moves along rather than repeating the same step.
    /// </remarks>
    private int OriginOf(int at) => SelectsOne && _waitedOn is { } still && Rows!.KeyAt(at) == still ? SelectedPlace is var chosen && chosen >= 0 ? chosen : at : at;

    /// <remarks>
    /// The place of <see cref="_chosen"/> while the parent has not yet sent it back, else of <see cref="_selectedKey"/>.
    /// </remarks>
    private int SelectedPlace
    {
        get
        {
            if (_chosen is { } still && Rows is { } rows)
            {
                // A pick whose row has gone from the rows falls back to the place of the selected
                // key.
                int at = rows.IndexOf(still);
                if (at >= 0)
                {
                    return at;
                }
            }

            return _selectedAt;
        }
    }

    /// <summary>Takes a <see cref="Selected"/> the parent has sent back, against the picks it was told of.</summary>
    private void Arrive()
    {
        // The newest pick has come back, so no pick is awaited.
        if (_selectedKey == _chosen)
        {
            _chosen = null;
            _toldOne.Clear();
            return;
        }

        // One of the earlier picks has come back; the later ones are still on their way.
        int cameBack = _selectedKey != null ? _toldOne.IndexOf(_selectedKey) : -1;
        if (cameBack >= 0)
        {
            _toldOne.RemoveRange(0, cameBack + 1);
            return;
        }

        // The parent chose something else, so the picks still on their way are dropped.
        _chosen = null;
        _toldOne.Clear();
        _focus = null;
    }

    /// <param name="at">Where the step is from.</param>
    /// <param name="next">Where the step is to, already checked to be able to be picked, or <c>-1</c>.</param>
    /// <remarks>
    /// When there is nowhere to move, nothing is drawn again, which lets the key repeat for holding it down.
    /// </remarks>
    private async Task MoveAsync(int at, int next)
    {
        if (next < 0)
        {
            return;
        }

        TableRows<TItem> rows = Rows!;
        string key = rows.KeyAt(next);

        if (!Selects)
        {
            _focus = _stop = key;
            StateHasChanged();
            return;
        }

        // The step lands on the row already picked, so focus moves without telling the parent.
        if (next == SelectedPlace)
        {
            _focus = null;
            if (next != at && _module != null)
            {
                await _module.InvokeVoidAsync("focus", _grid, RowIdAt(rows, next), next);
            }

            return;
        }

        if (_chosen == null)
        {
            _toldOne.Clear();
        }

        _chosen = key;
        _toldOne.Add(key);
        _focus = key;
        // The row stepped from is kept so that a further press on it steps from the pick instead.
        _waitedOn = rows.KeyAt(at);
        StateHasChanged();
        await SelectedChanged.InvokeAsync(rows[next]);
    }

    /// <summary>How many rows beyond the view are drawn on each side of it.</summary>
    private int RowMargin => Math.Max(LeastRowMargin, (int)Math.Ceiling(Math.Ceiling(_viewHeight / _rowHeight) / 2d));

    /// <returns>The rows the view lies at, by where its edges are.</returns>
    private (int First, int Last) SeenOf(int count)
    {
        int first = Math.Clamp((int)Math.Floor(_viewTop / _rowHeight), 0, count - 1);
        // The last row is the one holding the view's bottom edge, never before the first; e.g. top
        // 48 and height 72 at 24px gives rows 2 to 4.
        int last = Math.Clamp((int)Math.Ceiling((_viewTop + _viewHeight) / _rowHeight) - 1, first, count - 1);
        return (first, last);
    }

    /// <param name="count">How many rows there are.</param>
    /// <param name="margin">To reckon with the margin around the view as well.</param>
    /// <returns>The rows to draw.</returns>
    /// <remarks>
    /// Without the margin, the rows in view are drawn together with those already drawn next to them,
    /// as far as the margin reaches, so a scroll does not drop rows it still keeps.
    /// </remarks>
    private (int First, int Last) RowsInView(int count, bool margin)
    {
        if (!Virtualized)
        {
            return (0, count - 1);
        }

        (int First, int Last) seen = SeenOf(count);
        int overscan = RowMargin;
        int first = Math.Max(0, seen.First - overscan);
        int last = Math.Min(count - 1, seen.Last + overscan);

        if (margin)
        {
            return (first, last);
        }

        int drawnLast = Math.Min(_lastRow, count - 1);

        // When the band drawn does not touch the view, only the rows in view are drawn.
        if (_firstRow < 0 || _firstRow > seen.Last + 1 || drawnLast < seen.First - 1)
        {
            return seen;
        }

        // The drawn band is kept where it overlaps the view, widened to cover the view and bounded
        // by the margin.
        return (Math.Max(first, Math.Min(_firstRow, seen.First)), Math.Min(last, Math.Max(drawnLast, seen.Last)));
    }

    /// <summary>Takes the rows to draw, and notes whether the margin around them is still to be drawn.</summary>
    private (int First, int Last) TakeRowsInView(int count)
    {
        (_firstRow, _lastRow) = RowsInView(count, margin: false);
        (int First, int Last) margined = RowsInView(count, margin: true);
        // Rows first drawn without their margin leave the margin due, for the script to ask for
        // after the render.
        _marginDue = _firstRow != margined.First || _lastRow != margined.Last;
        return (_firstRow, _lastRow);
    }

    /// <param name="rows">The rows to take up height for.</param>
    /// <returns>The style of a spacer standing in for them.</returns>
    private string RoomOf(int rows) =>
        FormattableString.Invariant($"height: {Math.Max(0, rows) * _rowHeight}px; flex-shrink: 0;");
}
