/*
 * Renders a virtualized, keyboard-driven tree whose rows, expanded set, checked set and selection
 * all belong to the parent. Rows are never changed here: every toggle, check, move or selection
 * becomes a new set or key raised through a callback, and the parent is expected to pass new
 * parameters back. Redraws are gated by the _dirty flag, which OnParametersSet and a few handlers
 * raise and ShouldRender consumes. The cursor lives in an observed state handed to ObservedRegion,
 * so cursor-only moves can redraw without the whole tree. After the first render a script module
 * is imported and given the element in a fixed order (keep, drag, measure, watch); from then on
 * the script calls back into Aim, Drop, Rest and View, and visible-page reports are spaced by a
 * timer.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Web.Virtualization;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using Jalronor.Sdk.Ui.Components.Regions;
using Jalronor.Sdk.Ui.Primitives.Feedback;
using Jalronor.Sdk.Ui.Primitives.Icons;
using Jalronor.Sdk.Ui.Primitives.Inputs;
using Jalronor.Sdk.Ui.Components.Overlays;

namespace Jalronor.Sdk.Ui.Components.Trees;

/// <summary>
/// Must be disposed asynchronously so the script module can release the element before the .NET
/// reference it calls back through is disposed.
/// </summary>
public sealed class Tree : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Script module imported once, after the first render, when the element reference exists.
    /// </summary>
    internal const string TheModule = "./_content/Jalronor.Sdk.Ui/Components/Trees/Tree.js";

    /// <summary>
    /// Passed as Virtualize's OverscanCount: the number of extra lines drawn beyond each edge of
    /// the viewport.
    /// </summary>
    internal const int Margin = 8;

    /// <summary>
    /// Passed as ObservedRegion's Interval for the cursor state.
    /// </summary>
    public static readonly TimeSpan KeyInterval = TimeSpan.FromMilliseconds(50);

    /// <summary>
    /// Default spacing between two OnVisible reports.
    /// </summary>
    public static readonly TimeSpan DefaultVisibleInterval = TimeSpan.FromMilliseconds(100);

    /// <summary>
    /// Used both as Virtualize's ItemSize and as the row height given to the script's watch call,
    /// so both sides agree on where each line sits.
    /// </summary>
    const float TheRowHeight = 24;

    /// <summary>
    /// Markup for a separator line; role none keeps it out of the accessibility tree.
    /// </summary>
    static readonly RenderFragment TheSeparator = context =>
    {
        context.AddMarkupContent(0, "<div class=\"tree-separator\" role=\"none\"></div>");
    };

    /// <summary>
    /// Counts every tree created in the process; Interlocked keeps two trees built at once from
    /// getting the same number.
    /// </summary>
    static int _trees;

    /// <summary>
    /// Fallback id when Id is empty: the first tree gets "tree-1", the second "tree-2", and so on.
    /// </summary>
    readonly string _generated = "tree-" + Interlocked.Increment(ref _trees);

    /// <summary>
    /// Key of the cursor row. It starts null and is overwritten from Selected on every parameter
    /// set where they differ.
    /// </summary>
    readonly ObservedState<string> _cursor = new(null!);

    readonly ScriptModule _module = new() { Path = TheModule };

    /// <summary>
    /// Default until the first render captures the container, which is why every script call waits
    /// for OnAfterRenderAsync.
    /// </summary>
    ElementReference _tree;

    /// <summary>
    /// Created only once the import and keep call have succeeded, and handed to the script for drag
    /// and watch callbacks.
    /// </summary>
    DotNetObjectReference<Tree>? _self;

    /// <summary>
    /// Text shown in the polite live region after a keyboard move.
    /// </summary>
    string? _announced;

    /// <summary>
    /// Last active id sent to reveal; an equal request is skipped.
    /// </summary>
    string? _revealed;

    (string? Active, int Line)? _unrevealed;

    /// <summary>
    /// Raised when the tree must redraw, consumed by ShouldRender.
    /// </summary>
    bool _dirty;

    /// <remarks>
    /// Distinguishes a first set of parameters from a re-set of the same ones.
    /// </remarks>
    bool _set;

    /// <summary>
    /// Snapshot of the last parameters, compared on the next set to decide whether anything drawn
    /// has changed.
    /// </summary>
    TreeRows _drawnRows;

    string? _drawnLabel;

    string? _drawnId;

    bool _drawnMoves;

    bool _drawnFinds;

    bool _drawnWatches;

    /// <summary>
    /// Whether the script was last told to watch; compared with Watches so watch and unwatch are
    /// only sent on a change.
    /// </summary>
    bool _watched;

    /// <summary>
    /// A different Rows instance arrived; the next after-render step re-reports the visible page,
    /// since the same range may now hold other rows.
    /// </summary>
    bool _anotherRows;

    /// <remarks>
    /// Set when the component is released, before the asynchronous step that unwires it.
    /// </remarks>
    bool _gone;

    (int First, int Last)? _inView;

    /// <summary>
    /// Page last raised through OnVisible; an equal page is not raised again.
    /// </summary>
    TreeVisible? _told;

    DateTimeOffset? _toldAt;

    /// <summary>
    /// Pending timer for a spaced report; while it is set, further views only update _inView and
    /// wait for it.
    /// </summary>
    ITimer? _telling;

    /// <remarks>
    /// Set by a click that activated its row, so the matching double click does not activate
    /// it a second time.
    /// </remarks>
    string? _activatedByClick;

    /// <summary>
    /// Whether OnRowsDrawn had a handler at the last parameter set.
    /// </summary>
    bool _drawnTells;

    /// <summary>
    /// Set once some row view reports it has been drawn, cleared when the tree is empty.
    /// </summary>
    bool _rowOnPage;

    /// <summary>
    /// Null means nothing told; true means a non-empty count was last told, false an empty one.
    /// </summary>
    bool? _toldRows;

    [Parameter]
    public string? Id { get; set; }

    [Parameter]
    [EditorRequired]
    public required string Label { get; set; }

    /// <summary>
    /// Compared by reference: passing the same instance after changing it does not mark the tree
    /// dirty on its own.
    /// </summary>
    [Parameter]
    [EditorRequired]
    public required TreeRows Rows { get; set; }

    /// <summary>
    /// Receives a fresh copy of the expanded keys, compared ordinally.
    /// </summary>
    [Parameter]
    public EventCallback<IReadOnlySet<string>> ExpandedChanged { get; set; }

    /// <summary>
    /// Two-way with SelectedChanged; whatever the parent passes overwrites the cursor on each set.
    /// </summary>
    [Parameter]
    public string? Selected { get; set; }

    [Parameter]
    public EventCallback<string> SelectedChanged { get; set; }

    [Parameter]
    public EventCallback<string> OnActivate { get; set; }

    /// <summary>
    /// When set, a first click on an activating row also raises OnActivate.
    /// </summary>
    [Parameter]
    public bool ActivatesOnClick { get; set; }

    [Parameter]
    public EventCallback<TreeMenuRequest> OnMenu { get; set; }

    /// <summary>
    /// Having a handler both marks the container with data-find and lets the find key raise it.
    /// </summary>
    [Parameter]
    public EventCallback OnFind { get; set; }

    [Parameter]
    public EventCallback<string> OnRename { get; set; }

    [Parameter]
    public EventCallback<string> OnRemove { get; set; }

    /// <summary>
    /// Veto for a proposed move; returning false cancels keyboard moves, drag aims and drops alike.
    /// </summary>
    [Parameter]
    public Func<TreeMove, bool>? CanMove { get; set; }

    /// <summary>
    /// Having a handler is what turns moving on: drag, Alt+Arrow reordering and the live region all
    /// depend on it.
    /// </summary>
    [Parameter]
    public EventCallback<TreeMove> OnMove { get; set; }

    [Parameter]
    public EventCallback<IReadOnlySet<string>> CheckedChanged { get; set; }

    /// <summary>
    /// Having a handler turns on the script's scroll watching and the spaced page reports.
    /// </summary>
    [Parameter]
    public EventCallback<TreeVisible> OnVisible { get; set; }

    /// <summary>
    /// Must not be negative; zero makes every view report at once.
    /// </summary>
    [Parameter]
    public TimeSpan VisibleInterval { get; set; } = DefaultVisibleInterval;

    /// <summary>
    /// Raised with the row count when the tree first shows rows and again each time it goes between
    /// empty and non-empty.
    /// </summary>
    [Parameter]
    public EventCallback<int> OnRowsDrawn { get; set; }

    [Inject]
    IJSRuntime Script { get; set; } = default!;

    [Inject]
    Keyboard Keys { get; set; } = default!;

    [Inject]
    TimeProvider Clock { get; set; } = default!;

    [Inject]
    IStringLocalizer<Tree> Text { get; set; } = default!;

    bool Moves => OnMove.HasDelegate;

    bool Watches => OnVisible.HasDelegate;

    /// <summary>
    /// Checkboxes appear only when Rows carries a checked set.
    /// </summary>
    bool Checks => Rows.Checked is not null;

    bool HasColumns => Rows.Columns.Count > 0;

    /// <summary>
    /// Id when given and non-empty, otherwise the generated one; row element ids are built from it.
    /// </summary>
    string TheId => string.IsNullOrEmpty(Id) ? _generated : Id;

    TreeRow? Current
    {
        // Null when the cursor key is not found or names a placeholder, so key handling never acts
        // on a placeholder.
        get
        {
            var row = Rows.RowOf(_cursor.Value);
            return row?.Item is { Placeholder: false } ? row : null;
        }
    }

    /// <summary>
    /// Focuses the container, whose aria-activedescendant points at the cursor row.
    /// </summary>
    public Task FocusAsync() => _tree.FocusAsync().AsTask();

    /// <summary>
    /// Selects the first row and takes focus.
    /// </summary>
    public async Task SelectFirstAsync()
    {
        // An empty tree still takes focus, with no selection made.
        if (Rows.First is { } first)
        {
            await SelectAsync(first.Key);
        }

        await FocusAsync();
    }

    /// <summary>
    /// Called by the script while dragging to ask whether a drop at target and place would be
    /// accepted; it applies the same rules as Drop, including CanMove.
    /// </summary>
    [JSInvokable]
    public bool Aim(string key, string target, string place) => MoveOf(key, target, place) is not null;

    /// <summary>
    /// Called by the script on drop; an unacceptable drop raises nothing.
    /// </summary>
    [JSInvokable("Drop")]
    public Task DropAsync(string key, string target, string place)
    {
        if (MoveOf(key, target, place) is not { } move)
        {
            return Task.CompletedTask;
        }

        return OnMove.InvokeAsync(move);
    }

    /// <summary>
    /// Called by the script when a drag rests over a row: a closed branch opens so the drag can
    /// reach into it. Only while moving is enabled.
    /// </summary>
    [JSInvokable("Rest")]
    public Task RestAsync(string target)
    {
        if (Moves
            && Rows.Find(target) is { Item: { } branch } && IsBranch(branch)
            && !IsOpen(branch))
        {
            return ToggleAsync(branch);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Called by the script with the first and last visible line; ignored once disposed or when no
    /// one listens.
    /// </summary>
    [JSInvokable("View")]
    public Task ViewAsync(int first, int last)
    {
        if (_gone || !Watches)
        {
            return Task.CompletedTask;
        }

        _inView = (first, last);

        return TellSpacedAsync();
    }

    public async ValueTask DisposeAsync()
    {
        // Raised first so that script callbacks and timer reports arriving during the awaits below
        // do nothing.
        _gone = true;

        StopTelling();

        try
        {
            // The .NET reference is disposed in finally, so it goes even if the script release
            // fails.
            await _module.DisposeAsync("release", _tree);
        }
        finally
        {
            _self?.Dispose();
        }
    }

    /// <summary>
    /// Called with the element id of the active row and its line, for the script to bring that line
    /// into view.
    /// </summary>
    internal async Task RevealAsync(string? active, int line)
    {
        if (_module.Disposed)
        {
            return;
        }

        // Before import only the latest request is kept; earlier ones are dropped.
        if (!_module.Imported)
        {
            _unrevealed = (active, line);

            return;
        }

        if (active == _revealed)
        {
            return;
        }

        _revealed = active;

        // A null active id is remembered but sent nowhere, so a later non-null one is always sent.
        if (active is not null)
        {
            await _module.CallAsync("reveal", _tree, active, line);
        }
    }

    protected override void OnParametersSet()
    {
        ArgumentNullException.ThrowIfNull(Rows);

        ArgumentOutOfRangeException.ThrowIfLessThan(VisibleInterval, TimeSpan.Zero);

        // Worked out before the snapshot below is overwritten; the first set always counts as a
        // change.
        var changed = !_set
            || !ReferenceEquals(Rows, _drawnRows)
            || Label != _drawnLabel
            || TheId != _drawnId
            || Moves != _drawnMoves
            || OnFind.HasDelegate != _drawnFinds
            || Watches != _drawnWatches
            || OnRowsDrawn.HasDelegate != _drawnTells;

        // Only a re-set with another Rows instance counts, not the first set.
        if (_set && !ReferenceEquals(Rows, _drawnRows))
        {
            _anotherRows = true;
        }

        _set = true;
        _drawnRows = Rows;
        _drawnLabel = Label;
        _drawnId = TheId;
        _drawnMoves = Moves;
        _drawnFinds = OnFind.HasDelegate;
        _drawnWatches = Watches;
        _drawnTells = OnRowsDrawn.HasDelegate;

        // A null Selected clears the cursor, and a parent-driven change always redraws.
        if (Selected != _cursor.Value)
        {
            _cursor.Set(Selected);
            changed = true;
        }

        // Or-ed in so an earlier unconsumed change is not lost.
        _dirty |= changed;
    }

    protected override bool ShouldRender()
    {
        // Blazor skips this on the very first render, so the flag only gates later ones. Each
        // raise of the flag buys exactly one render.
        var render = _dirty;

        _dirty = false;

        return render;
    }

    protected override Task OnAfterRenderAsync(bool firstRender)
    {
        // Both are started before anything is awaited; when the rows report is already done its
        // task is left out, otherwise WhenAll surfaces a failure from either.
        var telling = TellTheRowsDrawnAsync();
        var settling = SettleAsync(firstRender);

        return telling.IsCompletedSuccessfully ? settling : Task.WhenAll([telling, settling]);
    }

    /// <summary>
    /// Marks that a row has reached the page, which the rows report waits for when there are rows.
    /// </summary>
    internal Task RowDrawnAsync()
    {
        _rowOnPage = true;

        return TellTheRowsDrawnAsync();
    }

    /// <summary>
    /// Worked case: with five rows and none drawn yet nothing is told; once a row is drawn, 5 is
    /// told and _toldRows becomes true. A later render with seven rows tells nothing, since the
    /// tree is still non-empty; going to zero rows tells 0. Removing the handler resets _toldRows,
    /// so adding one again tells afresh.
    /// </summary>
    Task TellTheRowsDrawnAsync()
    {
        var count = Rows.Count;

        if (count == 0)
        {
            _rowOnPage = false;
        }

        if (_gone || !OnRowsDrawn.HasDelegate)
        {
            _toldRows = null;

            return Task.CompletedTask;
        }

        if (count > 0 && !_rowOnPage
            || _toldRows == (count > 0))
        {
            return Task.CompletedTask;
        }

        _toldRows = count > 0;

        return OnRowsDrawn.InvokeAsync(count);
    }

    async Task SettleAsync(bool firstRender)
    {
        // Later renders only sync the watch state and re-report the page when Rows was replaced.
        if (!firstRender)
        {
            await WatchAsync();

            if (_anotherRows)
            {
                _anotherRows = false;

                await TellSpacedAsync();
            }

            return;
        }

        // The first render already drew the parameters that marked the tree dirty, so the flag is
        // cleared to avoid a second, identical render.
        _dirty = false;

        // A failed import leaves the tree working without drag, watching or reveal.
        if (!await _module.ImportAsync(Script))
        {
            return;
        }

        await _module.CallAsync("keep", _tree, Keys.ForScripts);

        // The component may have been disposed during the awaits above; creating the reference
        // after that would leave it undisposed.
        if (_module.Disposed)
        {
            return;
        }

        // The order matters: drag and watch need this reference, and WatchAsync does nothing while
        // it is null.
        _self = DotNetObjectReference.Create(this);

        await _module.CallAsync("drag", _tree, _self);
        await _module.CallAsync("measure", _tree);

        await WatchAsync();

        if (_unrevealed is { } unrevealed)
        {
            _unrevealed = null;
            await RevealAsync(unrevealed.Active, unrevealed.Line);
        }
    }

    /// <summary>
    /// Asked once; the script watches by itself afterwards.
    /// </summary>
    async Task WatchAsync()
    {
        // Needs the imported module and the reference, and acts only when Watches differs from
        // what the script was last told.
        if (!_module.Imported || _self is null || Watches == _watched)
        {
            return;
        }

        _watched = Watches;

        if (_watched)
        {
            await _module.CallAsync("watch", _tree, _self, TheRowHeight);
        }
        else
        {
            // Clearing the range and the last page means that watching again reports its first
            // page at once, even one equal to the page told before.
            StopTelling();

            _inView = null;
            _told = null;
            _toldAt = null;

            await _module.CallAsync("unwatch", _tree);
        }
    }

    /// <summary>
    /// Tells of the page at most once per <see cref="VisibleInterval"/>, so scrolling through a
    /// tree of any length costs a handful of renders rather than one per row crossed.
    /// </summary>
    Task TellSpacedAsync()
    {
        // Worked case with 100 ms: a page told at t=0 and a view at t=30 start a 70 ms timer;
        // views at t=50 and t=80 only move _inView, so the report at t=100 uses the latest range.
        if (_gone || !Watches || _inView is null || _telling is not null)
        {
            return Task.CompletedTask;
        }

        // With nothing told yet, the wait is zero and the first page goes out at once.
        var wait = _toldAt is { } at ? at + VisibleInterval - Clock.GetUtcNow() : TimeSpan.Zero;

        if (wait <= TimeSpan.Zero)
        {
            return TellAsync();
        }

        // The timer fires off the renderer's context, so InvokeAsync brings the report back onto
        // it; the returned task is discarded.
        _telling = Clock.CreateTimer(_ => _ = InvokeAsync(TellDueAsync), null, wait, Timeout.InfiniteTimeSpan);

        return Task.CompletedTask;
    }

    async Task TellDueAsync()
    {
        // Cleared first so that a view arriving while OnVisible runs can schedule the next report.
        StopTelling();

        try
        {
            await TellAsync();
        }
        catch (Exception exception)
        {
            // Nothing awaits the timer's task, so failures are handed to the renderer rather than
            // lost.
            await DispatchExceptionAsync(exception);
        }
    }

    Task TellAsync()
    {
        if (_gone || !Watches || _inView is not { } range)
        {
            return Task.CompletedTask;
        }

        // Built from the current Rows, so the same range can give a different page after the rows
        // change.
        var page = TreeVisible.Of(Rows, range.First, range.Last);

        // An equal page raises nothing and leaves _toldAt unchanged, so it does not delay the next
        // real change.
        if (page == _told)
        {
            return Task.CompletedTask;
        }

        _told = page;
        _toldAt = Clock.GetUtcNow();

        return OnVisible.InvokeAsync(page);
    }

    void StopTelling()
    {
        _telling?.Dispose();
        _telling = null;
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Captured so the fragment handed to ObservedRegion draws the Rows of this render; the
        // region supplies the current cursor as selected.
        var rows = Rows;

        builder.OpenComponent<ObservedRegion<string>>(0);
        builder.AddComponentParameter(1, nameof(ObservedRegion<string>.State), _cursor);
        builder.AddComponentParameter(2, nameof(ObservedRegion<string>.Interval), KeyInterval);
        builder.AddComponentParameter(3, nameof(ObservedRegion<string>.ChildContent), (RenderFragment<string?>)(selected => TreeOf(rows, selected)));
        builder.CloseComponent();

        // The live region exists only while moving is on, since only keyboard moves fill it.
        if (Moves)
        {
            builder.OpenElement(4, "span");
            builder.AddAttribute(5, "class", "visually-hidden");
            builder.AddAttribute(6, "role", "status");
            builder.AddAttribute(7, "aria-live", "polite");
            builder.AddContent(8, _announced);
            builder.CloseElement();
        }
    }

    RenderFragment TreeOf(TreeRows rows, string? selected) => builder =>
    {
        builder.OpenElement(0, "div");

        builder.AddAttribute(1, "id", TheId);
        builder.AddAttribute(2, "class", "tree");
        builder.AddAttribute(3, "role", "tree");
        builder.AddAttribute(4, "tabindex", "0");
        builder.AddAttribute(5, "aria-label", Label);
        // Focus stays on this container; screen readers follow the row named here, and it is left
        // out when the cursor names no drawable row.
        builder.AddAttribute(6, "aria-activedescendant", ActiveIdOf(selected));
        builder.AddAttribute(7, "data-find", OnFind.HasDelegate ? "true" : null);
        builder.AddAttribute(8, "data-move", Moves ? "true" : null);
        builder.AddAttribute(9, "data-check", Checks ? "true" : null);

        // Keys are handled once, on the container, for whichever row the cursor is on.
        builder.AddAttribute(10, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, PressAsync));
        // Rows stop their own context-menu event, so this tree-wide menu comes only from empty
        // space.
        builder.AddAttribute(11, "oncontextmenu", EventCallback.Factory.Create<MouseEventArgs>(this, AskTheMenuOfTheTreeAsync));
        builder.AddEventPreventDefaultAttribute(12, "oncontextmenu", true);
        builder.AddElementReferenceCapture(13, reference => _tree = reference);

        builder.OpenComponent<Virtualize<TreeLine>>(14);
        builder.AddComponentParameter(15, nameof(Virtualize<TreeLine>.Items), rows.Lines);
        builder.AddComponentParameter(16, nameof(Virtualize<TreeLine>.ItemSize), TheRowHeight);
        builder.AddComponentParameter(17, nameof(Virtualize<TreeLine>.OverscanCount), Margin);
        builder.AddComponentParameter(18, nameof(Virtualize<TreeLine>.ItemContent), LinesOf(rows, selected));
        builder.CloseComponent();

        builder.AddContent(19, RevealOf(selected));

        builder.CloseElement();
    };

    /// <summary>
    /// Separator lines draw no row; other lines index into rows. Keying by row key keeps each row
    /// view with its row when lines shift after expand or collapse.
    /// </summary>
    RenderFragment<TreeLine> LinesOf(TreeRows rows, string? selected) => line => builder =>
    {
        if (line.Separator)
        {
            builder.AddContent(0, TheSeparator);

            return;
        }

        var row = rows[line.Row];

        builder.OpenComponent<TreeRowView>(0);

        builder.SetKey(row.Key);
        builder.AddComponentParameter(1, nameof(TreeRowView.Owner), this);
        builder.AddComponentParameter(2, nameof(TreeRowView.Row), row);
        builder.AddComponentParameter(3, nameof(TreeRowView.Selected), row.Key == selected);
        builder.AddComponentParameter(4, nameof(TreeRowView.TreeId), TheId);
        builder.AddComponentParameter(5, nameof(TreeRowView.Checks), rows.Checked is not null);
        builder.AddComponentParameter(6, nameof(TreeRowView.Columns), rows.Columns);

        builder.CloseComponent();
    };

    /// <summary>
    /// Gives TreeReveal the active id and line; for no drawable row these are null and -1.
    /// </summary>
    RenderFragment RevealOf(string? selected) => builder =>
    {
        builder.OpenComponent<TreeReveal>(0);

        builder.AddComponentParameter(1, nameof(TreeReveal.Owner), this);
        builder.AddComponentParameter(2, nameof(TreeReveal.Active), ActiveIdOf(selected));
        builder.AddComponentParameter(3, nameof(TreeReveal.Line), LineOf(selected));

        builder.CloseComponent();
    };

    /// <summary>
    /// Placeholders never become the active descendant.
    /// </summary>
    string? ActiveIdOf(string? selected) => Rows.RowOf(selected) is { Item.Placeholder: false } row ? IdOf(row) : null;

    /// <summary>
    /// Rows and lines are indexed apart because separators take lines too: row index 3 may sit on a
    /// later line if a separator comes before it. Null or unknown keys give -1.
    /// </summary>
    int LineOf(string? selected) => selected is not null && Rows.IndexOf(selected) is >= 0 and var row ? Rows.LineOf[row] : -1;

    /// <summary>
    /// Row element ids are scoped by the tree id, so two trees on one page do not clash.
    /// </summary>
    string IdOf(TreeRow row) => TheId + "-" + row.ElementName;

    /// <summary>
    /// Placeholders and leaves are never open, whatever Rows.Expanded holds.
    /// </summary>
    bool IsOpen(TreeItem item) => IsBranch(item) && Rows.Expanded.Contains(item.Key);

    /// <summary>
    /// Marks the tree dirty, so the whole tree redraws.
    /// </summary>
    Task SelectAsync(string key)
    {
        if (key == _cursor.Value)
        {
            return Task.CompletedTask;
        }

        _cursor.Set(key);
        _dirty = true;

        return SelectedChanged.InvokeAsync(key);
    }

    /// <summary>
    /// Unlike SelectAsync it leaves _dirty alone, so arrow keys only change the observed cursor and
    /// leave any redraw to the region that receives it.
    /// </summary>
    Task MoveToAsync(string key)
    {
        if (key == _cursor.Value)
        {
            return Task.CompletedTask;
        }

        _cursor.Set(key);

        return SelectedChanged.InvokeAsync(key);
    }

    /// <remarks>
    /// Collapsing a branch that holds the cursor selects the branch itself.
    /// </remarks>
    async Task ToggleAsync(TreeItem item)
    {
        // A copy, so the parent's set is never changed here.
        var expanded = new HashSet<string>(Rows.Expanded, StringComparer.Ordinal);

        // Remove succeeds only when the branch was open, so that branch collapses; otherwise it is
        // added and opens.
        if (!expanded.Remove(item.Key))
        {
            expanded.Add(item.Key);
        }
        else if (_cursor.Value is { } cursor && Rows.Holds(item.Key, cursor))
        {
            // The new selection is raised before the expanded set, so the parent sees the cursor
            // leave the hidden rows first.
            await SelectAsync(item.Key);
        }

        await ExpandedChanged.InvokeAsync(expanded);
    }

    /// <summary>
    /// A row with a title is wrapped in a tooltip whose describedBy id is set on the row element.
    /// </summary>
    internal RenderFragment Drawing(TreeRow row, bool selected) => row.Item.Title is { } title
        ? (RenderFragment)(builder =>
        {
            builder.OpenComponent<Tooltip>(0);
            builder.AddComponentParameter(1, nameof(Tooltip.Text), title);
            builder.AddComponentParameter(2, nameof(Tooltip.ChildContent), (RenderFragment<TooltipTarget>)(context => inner => inner.AddContent(0, TreeNode(row, selected, context.DescribedBy))));
            builder.CloseComponent();
        })
        : TreeNode(row, selected, null);

    RenderFragment TreeNode(TreeRow row, bool selected, string? describedBy) => builder =>
    {
        builder.OpenElement(0, "div");

        builder.AddAttribute(1, "id", IdOf(row));
        builder.AddAttribute(2, "role", "treeitem");
        builder.AddAttribute(3, "data-key", row.Key);
        builder.AddAttribute(4, "class", ClassesOf(row, selected));
        builder.AddAttribute(5, "style", IndentOf(row));
        builder.AddAttribute(6, "aria-level", row.Level);
        // Only branches say expanded; aria-selected and aria-checked are left out for
        // placeholders.
        builder.AddAttribute(7, "aria-expanded", Said(row.Branch ? row.Open : null));
        builder.AddAttribute(8, "aria-selected", Said(row.Item.Placeholder ? null : selected));
        builder.AddAttribute(9, "aria-checked", CheckSaid(row));
        builder.AddAttribute(10, "aria-disabled", row.Item.Placeholder ? "true" : null);

        builder.AddAttribute(11, "aria-busy", row.Item.Loading ? "true" : null);
        builder.AddAttribute(12, "aria-describedby", describedBy);
        builder.AddAttribute(13, "aria-label", row.Name);

        builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, clicked => ClickAsync(row, clicked)));
        builder.AddAttribute(15, "ondblclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DoubleClickAsync(row)));

        // Stopped here so the container's tree-wide menu does not also open.
        builder.AddAttribute(16, "oncontextmenu", EventCallback.Factory.Create<MouseEventArgs>(this, pressed => RightPressAsync(row, pressed)));
        builder.AddEventPreventDefaultAttribute(17, "oncontextmenu", true);
        builder.AddEventStopPropagationAttribute(18, "oncontextmenu", true);

        if (HasColumns)
        {
            builder.OpenElement(19, "span");
            builder.AddAttribute(20, "class", "tree-node-main");
            builder.AddContent(21, TreeNodeMain(row));
            builder.CloseElement();

            foreach (var column in Rows.Columns)
            {
                // A missing cell map or key gives a null cell, drawn as an empty span that still
                // holds the column's width.
                builder.AddContent(22, TreeNodeCell(column, row.Item.Cells?.GetValueOrDefault(column.Key)!));
            }
        }
        else
        {
            // Keeps today's markup, so a tree without columns gains no wrapper of its own.
            builder.AddContent(23, TreeNodeMain(row));
        }

        // Share draws a small fill bar sized by Filled.
        if (row.Item.Share is { } share)
        {
            builder.OpenElement(24, "span");
            builder.AddAttribute(25, "class", "tree-node-share");
            builder.AddAttribute(26, "aria-hidden", "true");
            builder.OpenElement(27, "span");
            builder.AddAttribute(28, "class", "tree-node-share-track");
            builder.OpenElement(29, "span");
            builder.AddAttribute(30, "class", "tree-node-share-fill");
            builder.AddAttribute(31, "style", Filled(share));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    };

    RenderFragment TreeNodeMain(TreeRow row) => builder =>
    {
        builder.AddMarkupContent(0, "\n        ");
        builder.OpenElement(1, "span");
        builder.AddAttribute(2, "class", "tree-node-chevron");
        // Stops the click so toggling a branch does not also select or activate its row.
        builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ChevronAsync(row)));
        builder.AddEventStopPropagationAttribute(4, "onclick", true);

        if (row.Branch)
        {
            builder.OpenComponent<Icon>(5);
            builder.AddComponentParameter(6, nameof(Icon.Name), row.Open ? "general/chevronDown" : "general/chevronRight");
            builder.CloseComponent();
        }

        builder.CloseElement();
        builder.AddMarkupContent(7, "\n        ");
        builder.OpenElement(8, "span");
        builder.AddAttribute(9, "class", "tree-node-content");

        if (Checks && !row.Item.Placeholder)
        {
            builder.OpenElement(10, "span");
            builder.AddAttribute(11, "class", "tree-node-check");
            // The checkbox wrapper stops clicks and double clicks so checking neither selects nor
            // activates the row.
            builder.AddEventStopPropagationAttribute(12, "onclick", true);
            builder.AddEventStopPropagationAttribute(13, "ondblclick", true);

            builder.OpenComponent<Checkbox>(14);

            builder.AddComponentParameter(15, nameof(Checkbox.Label), row.Item.Label);
            builder.AddComponentParameter(16, nameof(Checkbox.LabelHidden), true);
            // Unfocusable keeps focus on the container, where space toggles the check instead.
            builder.AddComponentParameter(17, nameof(Checkbox.Unfocusable), true);
            builder.AddComponentParameter(18, nameof(Checkbox.Checked), row.Check ?? false);
            // A null check is drawn as indeterminate; CanCheck false disables the box.
            builder.AddComponentParameter(19, nameof(Checkbox.Indeterminate), row.Check is null);
            builder.AddComponentParameter(20, nameof(Checkbox.Disabled), !row.CanCheck);
            builder.AddComponentParameter(21, nameof(Checkbox.CheckedChanged), EventCallback.Factory.Create<bool>(this, on => CheckAsync(row, on)));

            builder.CloseComponent();
            builder.CloseElement();
        }

        // Loading takes the icon's place.
        if (row.Item.Loading)
        {
            builder.OpenElement(22, "span");
            builder.AddAttribute(23, "class", "tree-node-icon");
            builder.OpenComponent<Loader>(24);
            builder.CloseComponent();
            builder.CloseElement();
        }
        else if (row.Item.Icon is { } icon)
        {
            builder.OpenElement(25, "span");
            builder.AddAttribute(26, "class", "tree-node-icon");
            builder.OpenComponent<Icon>(27);
            builder.AddComponentParameter(28, nameof(Icon.Name), icon);
            builder.CloseComponent();
            builder.CloseElement();
        }

        if (row.Item.Before is { } before)
        {
            builder.OpenElement(29, "span");
            builder.AddAttribute(30, "class", "tree-node-before");
            builder.AddContent(31, before);
            builder.CloseElement();
        }

        // With highlight matches the label is drawn with those marks; otherwise as plain text.
        if (row.Item.Highlight is { } matches)
        {
            builder.OpenElement(32, "span");
            builder.AddAttribute(33, "class", "tree-node-label");
            builder.OpenComponent<MarkedText>(34);
            builder.AddComponentParameter(35, nameof(MarkedText.Text), row.Item.Label);
            builder.AddComponentParameter(36, nameof(MarkedText.Stretch), matches);
            builder.CloseComponent();
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(37, "span");
            builder.AddAttribute(38, "class", "tree-node-label");
            builder.AddContent(39, row.Item.Label);
            builder.CloseElement();
        }

        if (row.Item.Hint is { } hint)
        {
            builder.OpenElement(40, "span");
            builder.AddAttribute(41, "class", "tree-node-hint");
            builder.OpenComponent<Hint>(42);
            builder.AddMultipleAttributes(43, row.Item.HintAttributes);
            builder.AddComponentParameter(44, nameof(Hint.Text), hint);
            builder.AddComponentParameter(45, nameof(Hint.Lines), 1);
            builder.AddComponentParameter(46, nameof(Hint.Tooltip), row.Item.HintTooltip);
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.AddMarkupContent(47, "\n    ");
    };

    RenderFragment TreeNodeCell(TreeColumn column, TreeCell? cell) => builder =>
    {
        builder.OpenElement(0, "span");

        builder.AddAttribute(1, "class", CellClassesOf(column, cell));
        builder.AddAttribute(2, "style", WidthOf(column));
        builder.AddAttribute(3, "data-column", column.Key);
        builder.AddAttribute(4, "aria-label", column.Label);

        // Kept out of the keys and the clicks above: activating a link in a cell must not
        // also toggle the row it sits in.
        if (cell?.Content is { } content)
        {
            builder.OpenElement(5, "span");
            builder.AddAttribute(6, "class", "tree-node-cell-content");
            builder.AddEventStopPropagationAttribute(7, "onclick", true);
            builder.AddEventStopPropagationAttribute(8, "ondblclick", true);
            builder.AddEventStopPropagationAttribute(9, "onkeydown", true);
            builder.AddContent(10, content);
            builder.CloseElement();
        }
        else if (cell?.Text is { } text)
        {
            // Text cells get a floating tooltip with the same text.
            builder.OpenComponent<Tooltip>(11);
            builder.AddComponentParameter(12, nameof(Tooltip.Text), text);
            builder.AddComponentParameter(13, nameof(Tooltip.Floating), true);

            builder.AddComponentParameter(14, nameof(Tooltip.ChildContent), (RenderFragment<TooltipTarget>)(context => b =>
            {
                b.OpenElement(0, "span");
                b.AddAttribute(1, "class", "tree-node-cell-text");
                b.AddContent(2, text);
                b.CloseElement();
            }));

            builder.CloseComponent();
        }

        builder.CloseElement();
    };

    string ClassesOf(TreeRow row, bool selected)
    {
        // Placeholder wins over muted and selected, so a placeholder never looks selected.
        var classes = (row.Item.Placeholder, row.Item.Muted, selected) switch
        {
            (true, _, _) => "tree-node tree-node-placeholder",
            (false, true, true) => "tree-node tree-node-muted tree-node-selected",
            (false, true, false) => "tree-node tree-node-muted",
            (false, false, true) => "tree-node tree-node-selected",
            (false, false, false) => "tree-node"
        };

        return HasColumns ? classes + " tree-node-columns" : classes;
    }

    /// <summary>
    /// Columns without a width take the remaining space.
    /// </summary>
    static string CellClassesOf(TreeColumn column, TreeCell? cell) => (column.Width is null, cell?.Muted == true) switch
    {
        (true, true) => "tree-node-cell tree-node-cell-rest tree-node-cell-muted",
        (true, false) => "tree-node-cell tree-node-cell-rest",
        (false, true) => "tree-node-cell tree-node-cell-muted",
        (false, false) => "tree-node-cell"
    };

    /// <summary>
    /// Invariant culture keeps the number in CSS form whatever the user's locale.
    /// </summary>
    static string? WidthOf(TreeColumn column) => column.Width is { } width
        ? string.Create(CultureInfo.InvariantCulture, $"width: {width}px")
        : null;

    /// <summary>
    /// Worked values: level 1 gives first 0 and past 0, level 2 gives 1 and 0, level 4 gives 1 and
    /// 2.
    /// </summary>
    static string IndentOf(TreeRow row) => string.Create(
        CultureInfo.InvariantCulture,
        $"--tree-node-first: {(row.Level > 1 ? 1 : 0)}; --tree-node-past: {Math.Max(row.Level - 2, 0)}");

    /// <summary>
    /// Clamped to 0..1 before scaling: 0.25 gives 25%, 1.5 gives 100%, -0.2 gives 0%.
    /// </summary>
    static string Filled(double share) => string.Create(
        CultureInfo.InvariantCulture,
        $"width: {Math.Clamp(share, 0, 1) * 100:0.###}%");

    /// <summary>
    /// A null check on a checkable tree is said as mixed.
    /// </summary>
    string? CheckSaid(TreeRow row) => !Checks || row.Item.Placeholder
        ? null
        : row.Check switch
        {
            true => "true",
            false => "false",
            null => "mixed"
        };

    static string? Said(bool? value) => value is null ? null : value.Value ? "true" : "false";

    Task PressAsync(KeyboardEventArgs pressed)
    {
        // The order of the checks below matters: Alt combinations, find, menu and delete are
        // tested before Ctrl or Meta are ruled out, and plain navigation comes last.
        var row = Current;

        // Alt+Arrow reorders the cursor row among its siblings; any other Alt combination is
        // ignored below.
        if (pressed.AltKey && Moves && !pressed.CtrlKey && !pressed.MetaKey && pressed.Key is "ArrowUp" or "ArrowDown" && Current is { } current)
        {
            return StepAsync(current.Item, pressed.Key == "ArrowDown" ? 1 : -1);
        }

        if (pressed.AltKey)
        {
            return Task.CompletedTask;
        }

        if (OnFind.HasDelegate && Keys.Finds(pressed))
        {
            return OnFind.InvokeAsync();
        }

        if (Keys.OpensTheMenu(pressed))
        {
            return OnMenu.InvokeAsync(new()
            {
                Key = row?.Key,

                // The focused row, not where the pointer happens to be.
                Origin = row is null
                    ? PopupOrigin.Beside(TheId)
                    : PopupOrigin.Beside(IdOf(row))
            });
        }

        // Delete asks the parent to remove the row and removes nothing itself.
        if (row is not null && Keys.Deletes(pressed))
        {
            return OnRemove.InvokeAsync(row.Key);
        }

        if (pressed.CtrlKey || pressed.MetaKey)
        {
            return Task.CompletedTask;
        }

        switch (pressed.Key)
        {
            case "ArrowDown":
                if (Rows.Step(row?.Key, 1) is { } next)
                {
                    return MoveToAsync(next.Key);
                }

                break;
            case "ArrowUp":
                if (Rows.Step(row?.Key, -1) is { } previous)
                {
                    return MoveToAsync(previous.Key);
                }

                break;
            case "Home":
                if (Rows.First is { } first)
                {
                    return MoveToAsync(first.Key);
                }

                break;
            case "End":
                if (Rows.Last is { } last)
                {
                    return MoveToAsync(last.Key);
                }

                break;
            case "ArrowRight":
                // A closed branch opens first; a second press goes to its first child.
                if (row?.Item is { Children: not null })
                {
                    if (!row.Open)
                    {
                        return ToggleAsync(row.Item);
                    }

                    if (Rows.FirstChildOf(row.Key) is { } child)
                    {
                        return MoveToAsync(child.Key);
                    }
                }

                break;
            case "ArrowLeft":
                // An open row closes first; otherwise the cursor goes to its parent.
                if (row is { Open: true })
                {
                    return ToggleAsync(row.Item);
                }

                if (row?.ParentKey is { } parent)
                {
                    return MoveToAsync(parent);
                }

                break;
            case "Enter":
                if (row is not null)
                {
                    // Leaves and branches marked Activates raise OnActivate; other branches
                    // toggle.
                    return Activates(row.Item) ? OnActivate.InvokeAsync(row.Key) : ToggleAsync(row.Item);
                }

                break;
            case " ":
                if (row is not null && Checks)
                {
                    // A mixed row counts as unchecked, so space checks all of its leaves.
                    return CheckAsync(row, !row.Check.GetValueOrDefault());
                }

                break;
            case "*":
                if (row is not null)
                {
                    return OpenTheSiblingsAsync(row);
                }

                break;
            case "F2":
                if (row is not null && !pressed.ShiftKey)
                {
                    return OnRename.InvokeAsync(row.Key);
                }

                break;
        }

        return Task.CompletedTask;
    }

    Task OpenTheSiblingsAsync(TreeRow row)
    {
        // Only branches beside the row are added; nothing is raised when all were already open.
        var expanded = new HashSet<string>(Rows.Expanded, StringComparer.Ordinal);
        var changed = false;

        foreach (var key in Rows.BranchesBeside(row.Key))
        {
            changed |= expanded.Add(key);
        }

        return changed ? ExpandedChanged.InvokeAsync(expanded) : Task.CompletedTask;
    }

    Task CheckAsync(TreeRow row, bool on)
    {
        // Rows without a checked set or rows that cannot be checked change nothing.
        if (Rows.Checked is not { } current || !row.CanCheck)
        {
            return Task.CompletedTask;
        }

        var changed = new HashSet<string>(current, StringComparer.Ordinal);

        // Checks are kept on leaves: checking a branch whose leaves are a and b, with only a
        // checked, gives {a, b}, and unchecking it removes both.
        foreach (var key in Rows.LeavesOf(row.Key))
        {
            if (on)
            {
                changed.Add(key);
            }
            else
            {
                changed.Remove(key);
            }
        }

        return CheckedChanged.InvokeAsync(changed);
    }

    async Task StepAsync(TreeItem item, int by)
    {
        if (Rows.Find(item.Key) is not { } spot)
        {
            return;
        }

        // Reordering stays within the same parent; position counts among its held children.
        var held = Rows.HeldBy(spot.Parent?.Key);
        var position = Rows.PlaceOf(item.Key) + by;

        // Worked case: with three children and the item at place 2, ArrowDown gives 3, outside
        // 0..2, so nothing moves.
        if (position < 0 || position >= held)
        {
            return;
        }

        var move = new TreeMove
        {
            Key = item.Key,
            Parent = spot.Parent?.Key,
            Position = position
        };

        if (CanMove?.Invoke(move) == false)
        {
            return;
        }

        // The announced place counts from one, out of the parent's held count; marking dirty draws
        // it into the live region.
        _announced = Text["Tree_Moved", item.Label, position + 1, held];
        _dirty = true;

        await OnMove.InvokeAsync(move);
    }

    TreeMove? MoveOf(string key, string? target, string place)
    {
        // Placeholders cannot be dragged, and nothing is accepted while moving is off.
        if (!Moves || Rows.Find(key) is not { Item: { Placeholder: false } item } node)
        {
            return null;
        }

        // Place rules: end with no target appends at the top level; inside a placeholder goes to
        // the end of its parent; inside a branch goes to its end; after an open branch becomes its
        // first child; after or before any other non-placeholder row goes beside it in the same
        // parent.
        var spot = target is null ? null : Rows.Find(target);

        (TreeItem? Parent, int Position)? placed = (place, spot?.Item) switch
        {
            ("end", _) when spot is null && target is null => (null, Rows.HeldBy(null)),

            ("inside", { Placeholder: true }) when spot!.Parent is { } holder => (holder, Rows.HeldBy(holder.Key)),
            ("inside", { } branch) when IsBranch(branch) => (branch, Rows.HeldBy(branch.Key)),

            ("after", { } branch) when IsOpen(branch) => (branch, 0),

            ("after" or "before", { Placeholder: false } beside) =>
                (spot!.Parent, Rows.PlaceOf(beside.Key) + (place == "after" ? 1 : 0)),

            _ => null
        };

        if (placed is not { } found)
        {
            return null;
        }

        var (into, index) = found;

        // A row cannot be dropped into itself or into any of its own descendants.
        if (into is not null && (into.Key == item.Key || Rows.Holds(item.Key, into.Key)))
        {
            return null;
        }

        // Within the same parent the item's own slot goes away before insertion. Worked case:
        // children A, B, C, D, drag A after C: index 3, from 0, so 2, giving B, C, A, D.
        var from = node.Parent?.Key == into?.Key ? Rows.PlaceOf(item.Key) : -1;

        if (from >= 0 && index > from)
        {
            index--;
        }

        // Dragging B before C gives index 2, from 1, so 1, equal to from: a no-op move, rejected.
        if (from == index)
        {
            return null;
        }

        var move = new TreeMove
        {
            Key = item.Key,
            Parent = into?.Key,
            Position = index
        };

        return CanMove?.Invoke(move) == false ? null : move;
    }

    async Task ClickAsync(TreeRow row, MouseEventArgs clicked)
    {
        if (row.Item.Placeholder)
        {
            return;
        }

        // Detail is the click count; only the first click of a series may activate.
        var first = clicked.Detail <= 1;

        if (first)
        {
            // Cleared on each new series so an old marker cannot swallow a later double click.
            _activatedByClick = null;
        }

        await SelectAsync(row.Key);

        if (first && ActivatesOnClick && Activates(row.Item))
        {
            // Remembered so the double click that follows does not activate the row a second time.
            _activatedByClick = row.Key;

            await OnActivate.InvokeAsync(row.Key);
        }
    }

    Task ChevronAsync(TreeRow row) => row.Branch ? ToggleAsync(row.Item) : Task.CompletedTask;

    Task DoubleClickAsync(TreeRow row)
    {
        var clicked = _activatedByClick == row.Key;

        _activatedByClick = null;

        // Placeholders do nothing; non-activating branches toggle; anything else activates unless
        // the first click already did.
        return row.Item is { Placeholder: true }
            ? Task.CompletedTask
            : row.Item is { Children: not null, Activates: false }
                ? ToggleAsync(row.Item)
                : clicked ? Task.CompletedTask : OnActivate.InvokeAsync(row.Key);
    }

    /// <summary>
    /// Leaves, and a null item, always activate; a branch activates only when it says so.
    /// </summary>
    static bool Activates(TreeItem? item) => item?.Children is null || item.Activates;

    static bool IsBranch(TreeItem? item) => item is { Children: not null, Placeholder: false };

    async Task RightPressAsync(TreeRow row, MouseEventArgs pressed)
    {
        if (row.Item.Placeholder)
        {
            return;
        }

        // The row is selected before its menu opens, so the menu acts on the row under the
        // pointer.
        await SelectAsync(row.Key);

        await OnMenu.InvokeAsync(new() { Key = row.Key, Origin = PopupOrigin.At(pressed.ClientX, pressed.ClientY) });
    }

    /// <summary>
    /// A tree-wide menu with no key, placed at the pointer.
    /// </summary>
    Task AskTheMenuOfTheTreeAsync(MouseEventArgs pressed) =>
        OnMenu.InvokeAsync(new() { Origin = PopupOrigin.At(pressed.ClientX, pressed.ClientY) });
}
