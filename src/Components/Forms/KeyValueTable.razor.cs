using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Runtime.CompilerServices;
using Jalronor.Sdk.Ui.Components.Editor;
using Jalronor.Sdk.Ui.Components.Feedback;
using Jalronor.Sdk.Ui.Components.Overlays;
using Jalronor.Sdk.Ui.Components.Tables;
using Jalronor.Sdk.Ui.Primitives.Actions;
using Jalronor.Sdk.Ui.Primitives.Feedback;
using Jalronor.Sdk.Ui.Primitives.Inputs;
using Jalronor.Sdk.Ui.Primitives.Navigation;
using Jalronor.Sdk.Ui.Primitives.Tables;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;

namespace Jalronor.Sdk.Ui.Components.Forms;

/// <summary>
/// Edits a <see cref="KeyValueRow"/> list as a table of name-value pairs. Each row can also be
/// switched on and off when <see cref="Toggles"/> is set, marked secret when
/// <see cref="SecretLabel"/> is set, described when <see cref="Describable"/> is set, or made to
/// name a file when <see cref="FileRows"/> is set. Fixed rows sit above the others. With
/// <see cref="BulkEditable"/>, the rows can be edited as text instead. The owner holds the rows and
/// is told of every change through <see cref="RowsChanged"/>.
/// </summary>
/// <remarks>
/// Names may repeat: a list is a sequence, not a dictionary. Validation belongs to the owner of the
/// rows, through <see cref="Checks"/>.
/// </remarks>
public sealed partial class KeyValueTable : ComponentBase, IAsyncDisposable
{
    internal const string TheModule = "./_content/Jalronor.Sdk.Ui/Components/Forms/KeyValueTable.razor.js";

    /// <summary>
    /// How long to wait after the name and value fields go quiet, rather than acting on every key.
    /// </summary>
    public static readonly TimeSpan DefaultInterval = TimeSpan.FromMilliseconds(300);

    /// <summary>
    /// The most completions listed at once.
    /// </summary>
    public const int MostSuggestions = 8;
    /// <summary>
    /// The id prefixes the field and list ids, so several tables on one page do not clash.
    /// </summary>
    private readonly string _ownId = Ids.Of(nameof(KeyValueTable));
    private readonly Dictionary<int, TextField> _names = [];
    private readonly Dictionary<int, TextField> _values = [];
    private readonly CancellationTokenSource _gone = new();
    private Suggesting? _suggesting;
    private IReadOnlyList<PopupCell>? _suggestionLines;
    private string? _highlighted;
    private Popup? _popup;
    private int _openings;
    private int _accepted;
    private int? _focusValue;
    private bool _bulk;
    private string _text = string.Empty;
    private IReadOnlyList<KeyValueRow>? _before;
    private int _secretsLeftOut;
    private IReadOnlyList<KeyValueRow>? _readFromText;
    private bool _inText;
    private bool _focusText;
    private bool _focusBulkButton;
    private CodeEditorPane? _pane;
    private ToolbarButton? _bulkButton;
    private DataTable<KeyValueLine>? _table;
    private Func<int, Task>? _lineDrawn;
    private Action<int>? _lineGone;
    private (int At, KeyValueColumn Column)? _focusWhenDrawn;
    private int? _typedAt;
    private ToolbarButton? _add;
    private int? _selected;
    private int? _focusName;
    private bool _focusAdd;
    private List<KeyValueRow>? _draft;
    private IReadOnlyList<KeyValueRow>? _told;
    private IReadOnlyList<KeyValueRow>? _toldOver;
    private int _telling;
    private ITimer? _tellLater;
    private DateTimeOffset? _lastTold;
    private List<KeyValueFixedRow>? _fixedDraft;
    private IReadOnlyList<KeyValueFixedRow>? _fixedTold;
    private IReadOnlyList<KeyValueFixedRow>? _fixedToldOver;
    private int _fixedTelling;
    private KeyValueLine[] _lines = [];
    private TableRows<KeyValueLine> _lineRows = TableRows<KeyValueLine>.Empty;
    private IReadOnlyList<KeyValueRow>? _laidOver;
    private IReadOnlyList<KeyValueFixedRow>? _fixedLaidOver;
    private int _fixedCount;
    private Layout? _layout;
    private IReadOnlyList<DataColumn>? _columns;
    private bool _columnsWithFiles;
    private IReadOnlyList<DropdownOption>? _kinds;
    private int _files;
    private IReadOnlyList<KeyValueRow>? _checkedRows;
    private IReadOnlyList<KeyValueRow>? _askedChecks;
    private KeyValueCheck?[] _checks = [];
    private SpacedAsk<CheckedLines>? _checksAsked;
    private SpacedAsk<SuggestionsFound>? _suggestionsAsked;
    private SpacedAsk<IReadOnlyList<KeyValueRow>>? _textRead;
    private SpacedAsk<TextWritten>? _textWritten;
    private ElementReference _root;
    private Task? _keeping;
    private IJSObjectReference? _module;
    private bool _disposed;

    /// <summary>
    /// The rows, in display order.
    /// </summary>
    [Parameter, EditorRequired] public required IReadOnlyList<KeyValueRow> Rows { get; set; }

    /// <summary>
    /// Called with every row at once after each change.
    /// </summary>
    [Parameter] public EventCallback<IReadOnlyList<KeyValueRow>> RowsChanged { get; set; }

    /// <summary>
    /// Rows shown before <see cref="Rows"/>. They are never removed or selected, and they are never
    /// focused by <see cref="FocusFirstInvalidAsync"/>. Their values can be edited unless they are
    /// read-only.
    /// </summary>
    [Parameter] public IReadOnlyList<KeyValueFixedRow>? FixedRows { get; set; }

    /// <summary>
    /// Called with every fixed row at once after a fixed row's value changes.
    /// </summary>
    [Parameter] public EventCallback<IReadOnlyList<KeyValueFixedRow>> FixedRowsChanged { get; set; }

    /// <summary>
    /// Called when a fixed row's hyperlink is opened.
    /// </summary>
    /// <remarks>
    /// A row with a <see cref="KeyValueFixedRow.Link"/> shows that hyperlink in place of its
    /// description.
    /// </remarks>
    [Parameter] public EventCallback<KeyValueFixedRow> OnFixedLink { get; set; }

    /// <summary>
    /// The accessible label of the table, e.g., "Request headers".
    /// </summary>
    [Parameter, EditorRequired] public required string Label { get; set; }

    /// <summary>
    /// Checks the rows once changes to them settle.
    /// </summary>
    /// <remarks>
    /// Called on a worker thread with the full list. An answer applies to the row at its position
    /// only while that row keeps the same name.
    /// </remarks>
    [Parameter] public Func<IReadOnlyList<KeyValueRow>, CancellationToken, Task<IReadOnlyList<KeyValueCheck>>>? Checks { get; set; }

    /// <summary>
    /// <see langword="true"/> when each row has a checkbox that switches it on and off.
    /// </summary>
    [Parameter] public bool Toggles { get; set; }

    /// <summary>
    /// The header of the column whose checkbox marks a row's value as secret, shown masked;
    /// <see langword="null"/> shows no such column.
    /// </summary>
    [Parameter] public string? SecretLabel { get; set; }

    /// <summary>
    /// <see langword="true"/> when values are shown in a monospace font.
    /// </summary>
    [Parameter] public bool ValueMonospace { get; set; }

    /// <summary>
    /// <see langword="true"/> when a row's <see cref="KeyValueRow.Value"/> can be set to
    /// <see langword="null"/> with a button in the value field.
    /// </summary>
    [Parameter] public bool NullableValue { get; set; }

    /// <summary>
    /// The text shown for a <see langword="null"/> value; <see langword="null"/> uses the default text.
    /// </summary>
    [Parameter] public string? NullLabel { get; set; }

    /// <summary>
    /// Shown where there are no rows.
    /// </summary>
    [Parameter] public string? Empty { get; set; }

    /// <summary>
    /// How rows are added and removed.
    /// </summary>
    /// <remarks>
    /// In <see cref="KeyValueEditing.Toolbar"/> mode, add and remove buttons sit in a toolbar and
    /// remove acts on the selected row.
    /// </remarks>
    [Parameter] public KeyValueEditing Editing { get; set; }

    /// <summary>
    /// <see langword="true"/> when each row has a description.
    /// </summary>
    /// <remarks>
    /// A description is cut to 500 characters.
    /// </remarks>
    [Parameter] public bool Describable { get; set; }

    /// <summary>
    /// <see langword="true"/> when the rows can also be edited as text, one
    /// <see cref="KeyValueRow.Name"/>=<see cref="KeyValueRow.Value"/> line each.
    /// </summary>
    [Parameter] public bool BulkEditable { get; set; }

    /// <summary>
    /// Completes what is typed in a name or value field.
    /// </summary>
    /// <remarks>
    /// Called on a worker thread once the keys have been quiet for <see cref="Interval"/>. It receives
    /// the column, the row as it stands and the text typed.
    /// </remarks>
    [Parameter] public Func<KeyValueColumn, KeyValueRow, string, CancellationToken, Task<IReadOnlyList<KeyValueSuggestion>>>? Suggestions { get; set; }

    /// <summary>
    /// Asks for the file a row's value should name. It receives the row and returns the chosen path,
    /// or <see langword="null"/> when nothing was chosen. When this is <see langword="null"/>, every
    /// value stays text.
    /// </summary>
    [Parameter] public Func<KeyValueRow, CancellationToken, Task<string?>>? FileRows { get; set; }

    /// <summary>
    /// Marks spans of the text in the fields.
    /// </summary>
    [Parameter] public TextMarks? Marks { get; set; }

    /// <summary>
    /// Why no file can be chosen, shown on the browse button; <see langword="null"/> when one can.
    /// </summary>
    [Parameter] public string? FileUnavailable { get; set; }

    /// <summary>
    /// How long to wait after the keys stop before telling the rows, checking them, asking for
    /// completions or reading the text.
    /// </summary>
    [Parameter] public TimeSpan Interval { get; set; } = DefaultInterval;

    [Inject] private IStringLocalizer<KeyValueTable> Text { get; set; } = null!;

    [Inject] private IJSRuntime Script { get; set; } = null!;

    [Inject] private TimeProvider Clock { get; set; } = null!;

    private IReadOnlyList<DataColumn> Columns
    {
        get
        {
            // The bulk button's Unavailable text depends on HasFiles, and it lives in the last
            // column header. The columns are rebuilt when the file state flips since they were
            // last laid out. In the toolbar the button is not in the header, so nothing needs to
            // happen there.
            if (!InToolbar && BulkEditable && HasFiles != _columnsWithFiles)
            {
                _columns = LayOutTheColumns();
            }

            return _columns!;
        }
    }

    private TableRows<KeyValueLine> LineRows => _lineRows;

    /// <summary>
    /// What is on screen: the draft being edited, else what was last told, else <see cref="Rows"/>.
    /// </summary>
    private IReadOnlyList<KeyValueRow> Shown => _draft ?? _told ?? Rows;

    private IReadOnlyList<KeyValueFixedRow> ShownFixed => _fixedDraft ?? _fixedTold ?? FixedRows ?? [];

    private bool InToolbar => Editing == KeyValueEditing.Toolbar;

    /// <summary>
    /// The selected line in the toolbar, or <see langword="null"/> when no line is selected.
    /// </summary>
    private KeyValueLine? SelectedLine
    {
        get
        {
            // Both bounds are checked, since _selected can briefly point past the rows or the
            // lines between a change and the next layout.
            return InToolbar && _selected is int at && at < Shown.Count && _fixedCount + at < _lines.Length
                ? _lines[_fixedCount + at]
                : null;
        }
    }

    private EventCallback<KeyValueLine> Selection => InToolbar
        ? EventCallback.Factory.Create<KeyValueLine>(
            this, (KeyValueLine? line) => _selected = line?.At)
        : default;

    /// <summary>
    /// Only ordinary rows can be selected, never fixed ones.
    /// </summary>
    private static bool IsSelectable(KeyValueLine line) => line.Fixed is null;

    /// <summary>
    /// Tells whatever was typed, so that a submit which reads <see cref="Rows"/> sees it.
    /// </summary>
    public async Task CommitAsync()
    {
        await TellWhatWasTypedAsync();

        if (_textRead is not null)
        {
            await _textRead.FlushAsync();
        }
    }

    /// <summary>
    /// Tells whatever was typed, then focuses the name of the first row whose name
    /// <see cref="Checks"/> rejected.
    /// </summary>
    public async ValueTask FocusFirstInvalidAsync()
    {
        if (Checks is null)
        {
            return;
        }

        await CommitAsync();

        if (_checksAsked is not null)
        {
            await _checksAsked.FlushAsync();
        }

        foreach (var line in _lines)
        {
            if (line.Check?.NameError is not null)
            {
                await FocusAsync(line.At, KeyValueColumn.Name);
                return;
            }
        }
    }

    protected override void OnInitialized()
    {
        // One set of functions for every row's watch, made once; what differs by row travels as the
        // argument.

        _lineDrawn = LineDrawnAsync;
        _lineGone = ForgetFieldsGone;
        _checksAsked = new(
            Clock, Interval, InvokeAsync, TakeTheChecks);
        _suggestionsAsked = new(
            Clock, Interval, InvokeAsync, TakeTheSuggestions);
        _textRead = new(Clock, Interval, InvokeAsync, TellWhatTheTextHoldsAsync);
        _textWritten = new(Clock, Interval, InvokeAsync, TakeTheTextWritten);
    }

    protected override void OnParametersSet()
    {
        // The text is written again when the rows change under it from elsewhere.

        if (_bulk && !_inText
            && !ReferenceEquals(Rows, _readFromText) && !ReferenceEquals(Rows, _before))
        {
            WriteTheTextAgainIfNeeded(Rows);
        }

        // What was told is kept until the owner's rows move on or the telling is over.

        if (_draft is null && _told is not null)
        {
            // A new Rows reference is the owner's echo, so what was told is no longer needed. Zero
            // pending tells with the old reference means the owner kept its own rows, and Rows is
            // shown again.
            if (!ReferenceEquals(Rows, _toldOver) || _telling == 0)
            {
                Forget();
            }
        }

        if (_fixedDraft is null && _fixedTold is not null)
        {
            if (!ReferenceEquals(FixedRows, _fixedToldOver) || _fixedTelling == 0)
            {
                ForgetFixed();
            }
        }

        // The selected index can outlive the rows it named.

        if (_selected is int selected && selected >= Shown.Count)
        {
            _selected = null;
        }

        if (_focusName is int focusName && focusName >= Shown.Count)
        {
            _focusName = null;
        }

        // The upper bound counts the trailing new line outside the toolbar, which can also take
        // focus.
        if (_focusWhenDrawn is { At: int focusAt } && focusAt >= (InToolbar ? Shown.Count : Shown.Count + 1))
        {
            _focusWhenDrawn = null;
        }

        var layout = new Layout(
            Toggles,
            SecretLabel,
            ValueMonospace,
            NullableValue,
            NullLabel,
            Editing,
            Describable,
            BulkEditable,
            FileRows is not null,
            Suggestions is not null,
            Marks,
            FileUnavailable);
        var changed = layout != _layout;

        if (changed)
        {
            _layout = layout;
            _columns = LayOutTheColumns();
        }

        if (changed
            || !ReferenceEquals(Shown, _laidOver)
            || !ReferenceEquals(ShownFixed, _fixedLaidOver))
        {
            LayOut(changed);
        }

        if (_draft is null)
        {
            CheckTheRows(Shown);
        }
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (InToolbar)
        {
            await KeepEnterAsync();
        }

        if (_focusText)
        {
            _focusText = false;

            if (_pane is not null)
            {
                await _pane.FocusAsync();
            }
        }

        if (_focusBulkButton)
        {
            _focusBulkButton = false;

            // Back to where the focus was when the text was opened, now that the editor is gone.

            if (_bulkButton is not null)
            {
                await _bulkButton.FocusAsync();
            }
        }

        if (_focusValue is int opened)
        {
            _focusValue = null;
            await FocusAsync(opened, KeyValueColumn.Value);
        }

        // The rest of the focus waits until the owner has echoed the rows back.

        if (_told is not null || _draft is not null)
        {
            return;
        }

        if (_focusAdd)
        {
            _focusAdd = false;

            if (Rows.Count == 0 && _add is not null)
            {
                await _add.FocusAsync();
            }
        }

        if (_focusName is int named)
        {
            _focusName = null;

            if (named < Rows.Count)
            {
                await FocusAsync(named, KeyValueColumn.Name);
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        // What was typed is told before the table goes.

        try
        {
            // ObjectDisposedException is swallowed so a renderer or owner already torn down does
            // not stop the rest of the cleanup.
            await CommitAsync();
        }
        catch (ObjectDisposedException)
        {
        }

        // _disposed is set before cancelling, so timer callbacks and worker answers that arrive
        // late see it and drop their work.
        _disposed = true;
        _tellLater?.Dispose();
        _tellLater = null;
        _checksAsked?.Dispose();
        _suggestionsAsked?.Dispose();
        _textRead?.Dispose();
        _textWritten?.Dispose();
        await _gone.CancelAsync();
        _gone.Dispose();
        await ScriptModules.LetGoAsync(_module, "release", _root);
    }

    /// <summary>
    /// The columns the layout calls for now. Also remembers whether any row held a file, because the
    /// bulk button in the header depends on that.
    /// </summary>
    private List<DataColumn> LayOutTheColumns()
    {
        _columnsWithFiles = HasFiles;

        List<DataColumn> columns = [];

        if (Toggles)
        {
            columns.Add(new()
            {
                Label = string.Empty,
                Width = "var(--space-key-value-control)"
            });
        }

        columns.Add(new() { Label = Text["KeyValueTable_Name"], Width = Describable ? "30%" : "40%" });

        if (FileRows is not null)
        {
            columns.Add(new() { Label = Text["KeyValueTable_Kind"], Width = "15%" });
        }

        columns.Add(new() { Label = Text["KeyValueTable_Value"] });

        if (Describable)
        {
            columns.Add(new() { Label = Text["KeyValueTable_Description"], Width = "30%" });
        }

        if (SecretLabel is string)
        {
            columns.Add(new()
            {
                Label = SecretLabel,
                Width = "var(--space-key-value-secret)"
            });
        }

        // Outside the toolbar, the last column holds each row's remove button, and its header holds
        // the bulk button.

        if (!InToolbar)
        {
            columns.Add(new()
            {
                Label = string.Empty,
                Width = "var(--space-key-value-control)",
                Header = BulkEditable ? BulkHeader : null
            });
        }

        return columns;
    }

    /// <summary>
    /// Builds the lines again from what is shown, keeping lines that have not changed unless
    /// <paramref name="anew"/> is set.
    /// </summary>
    private void LayOut(bool anew)
    {
        // The fixed rows, then the ordinary ones.

        IReadOnlyList<KeyValueRow> shown = Shown;
        IReadOnlyList<KeyValueFixedRow> shownFixed = ShownFixed;
        int fixedCount = shownFixed.Count;
        // Outside the toolbar, one extra trailing line with a null Row stands for the new row.
        // Typing into it appends a row through Change.
        int total = fixedCount + (InToolbar ? shown.Count : shown.Count + 1);
        KeyValueLine[] lines = new KeyValueLine[total];
        // Lines can be replaced in place only when the line count, the fixed count and every fixed
        // key match. Ordinary keys are their index, so the same count always gives the same keys.
        var replaceable = lines.Length == _lines.Length && _lineRows.Count == _lines.Length && fixedCount == _fixedCount;

        for (var i = 0; i < fixedCount; i++)
        {
            var fixedLine = FixedLine(i, shownFixed[i]);
            // Fixed keys carry the row's own Key. A different fixed row at the same place changes
            // the key and forces the rows to be built anew.
            replaceable = replaceable && string.Equals(fixedLine.Key, _lines[i].Key, StringComparison.Ordinal);

            // Kept while nothing in it differs.

            lines[i] = !anew && i < _lines.Length && _lines[i] == fixedLine ? _lines[i] : fixedLine;
        }

        var files = 0;

        for (var i = 0; i < total - fixedCount; i++)
        {
            var row = i < shown.Count ? shown[i] : null;

            if (row?.Kind == KeyValueRowKind.File)
            {
                files++;
            }

            var line = Line(i, row, shown.Count);
            var at = fixedCount + i;
            lines[at] = !anew && at < _lines.Length && _lines[at] == line ? _lines[at] : line;
        }

        _files = files;
        _laidOver = shown;
        _fixedLaidOver = shownFixed;
        _fixedCount = fixedCount;

        // The same keys in the same places are replaced in place; anything else builds the rows anew.

        _lineRows = replaceable
            ? _lineRows.Replaced(lines)
            : TableRows<KeyValueLine>.Of(lines, static line => line.Key);

        _lines = lines;
    }

    /// <summary>
    /// Builds one ordinary row's line again. If the rows have moved since the last layout, every line
    /// is built again.
    /// </summary>
    private void LayOut(int at)
    {
        IReadOnlyList<KeyValueRow> shown = Shown;

        // Any mismatch with the last full layout, such as a different count, reference or
        // out-of-range place, falls back to a full layout. Only then is _lines sure to line up
        // with Shown for the single-line path below.
        if ((InToolbar ? shown.Count : shown.Count + 1) != _lines.Length - _fixedCount
            || !ReferenceEquals(shown, _laidOver) || !ReferenceEquals(ShownFixed, _fixedLaidOver)
            || at >= (InToolbar ? shown.Count : shown.Count + 1))
        {
            LayOut(false);
            return;
        }

        var place = _fixedCount + at;
        var line = Line(at, at < shown.Count ? shown[at] : null, shown.Count);

        if (_lines[place] == line)
        {
            return;
        }

        // The count of file rows follows the change.

        var overRow = _lines[place].Row;

        if (overRow?.Kind == KeyValueRowKind.File)
        {
            _files--;
        }

        if (line.Row?.Kind == KeyValueRowKind.File)
        {
            _files++;
        }

        Replace(place, line);
    }

    /// <summary>
    /// Builds one fixed row's line again, by its place among the fixed rows.
    /// </summary>
    private void LayOutFixed(int at)
    {
        IReadOnlyList<KeyValueFixedRow> shownFixed = ShownFixed;

        if (!ReferenceEquals(shownFixed, _fixedLaidOver) || shownFixed.Count != _fixedCount)
        {
            LayOut(false);
            return;
        }

        var line = FixedLine(at, shownFixed[at]);

        if (_lines[at] != line)
        {
            Replace(at, line);
        }
    }

    private void Replace(int place, KeyValueLine line)
    {
        // Each call works on its own copy of the lines rather than changing the current array, which
        // may already be drawn this render.

        var lines = (KeyValueLine[])_lines.Clone();
        lines[place] = line;
        _lines = lines;
        _lineRows = _lineRows.Replaced(lines);
    }

    /// <summary>
    /// A fixed row's line, at its place among the rows the table shows.
    /// </summary>
    private static KeyValueLine FixedLine(int at, KeyValueFixedRow row) => new(at, null)
    {
        Key = "fixed-" + row.Key,
        Fixed = row
    };

    /// <summary>
    /// An ordinary row's line, with its check and the open list, if the list is on this row.
    /// </summary>
    private KeyValueLine Line(int at, KeyValueRow? row, int count)
    {
        var suggesting = _suggesting;

        return new(at, row)
        {
            Key = at.ToString(CultureInfo.InvariantCulture),
            Check = CheckOf(at, row),
            Last = at == count - 1,
            Listed = suggesting?.At == at ? suggesting.Column : null,
            ListId = suggesting?.At == at ? SuggestionsId(suggesting) : null,
            ActiveId = suggesting?.At == at ? _highlighted : null
        };
    }

    /// <summary>
    /// The check held for the row at <paramref name="at"/>, as long as that place still holds a row
    /// with the same name.
    /// </summary>
    private KeyValueCheck? CheckOf(int at, KeyValueRow? row)
    {
        return row is not null
            && _checkedRows is { } checkedRows
            && at < checkedRows.Count
            && at < _checks.Length
            && string.Equals(checkedRows[at].Name, row.Name, StringComparison.Ordinal)
            ? _checks[at]
            : null;
    }

    /// <summary>
    /// Asks <see cref="Checks"/> about <paramref name="rows"/> on a worker thread, once for each list.
    /// </summary>
    private void CheckTheRows(IReadOnlyList<KeyValueRow> rows)
    {
        if (Checks is not { } checks || _checksAsked is null || ReferenceEquals(rows, _askedChecks))
        {
            return;
        }

        _askedChecks = rows;

        // The lines as they are now, so the answers can be applied to them.

        var lines = _lines;

        // Rows and lines are captured before the worker starts, so the answer is tied to the list
        // it checked. CheckOf and CheckedLines.Of still compare names at each place before
        // applying an answer.
        _checksAsked.NowAsync(cancellation => Task.Run(async () =>
        {
            var answered = await checks(rows, cancellation);
            return CheckedLines.Of(rows, answered, lines);
        }, cancellation));
    }

    private Task TakeTheChecks(CheckedLines checkedLines)
    {
        _checkedRows = checkedLines.Rows;
        _checks = checkedLines.Checks;

        // The answers were computed against a snapshot of _lines. They can be swapped in only
        // while that snapshot is still current; otherwise the precomputed lines would overwrite
        // later edits.
        if (ReferenceEquals(_lines, checkedLines.Over))
        {
            if (!checkedLines.Changed)
            {
                return Task.CompletedTask;
            }

            _lines = checkedLines.Lines;
            _lineRows = _lineRows.Replaced(checkedLines.Lines);
        }
        else
        {
            // What was laid out has changed since the check; laying out again picks up the checks.

            LayOut(false);
        }

        StateHasChanged();
        return Task.CompletedTask;
    }

    /// <summary>
    /// A watch that reports when a row's line is drawn and when it is gone.
    /// </summary>
    private RenderFragment? WatchOf(int at) => builder =>
    {
        builder.OpenComponent<KeyValueLineWatch>(0);

        // The callbacks are this table's own fields, made once.

        builder.AddComponentParameter(1, nameof(KeyValueLineWatch.At), at);
        builder.AddComponentParameter(2, nameof(KeyValueLineWatch.Drawn), _lineDrawn);
        builder.AddComponentParameter(3, nameof(KeyValueLineWatch.Gone), _lineGone);
        builder.CloseComponent();
    };

    /// <summary>
    /// Focuses a row's field at once if it is drawn. Otherwise, brings the row into view and focuses
    /// the field once it is drawn.
    /// </summary>
    private async Task FocusAsync(int at, KeyValueColumn column)
    {
        _focusWhenDrawn = null;

        if ((column == KeyValueColumn.Name ? _names : _values).TryGetValue(at, out var field))
        {
            await field.FocusAsync();
            return;
        }

        // In text mode there is no table to scroll. An index past the laid-out lines cannot be
        // brought into view.
        if (_bulk || _table is null || _fixedCount + at >= _lines.Length)
        {
            return;
        }

        // The request is kept until LineDrawnAsync sees that row drawn, because a virtualized row
        // has no field until then.
        _focusWhenDrawn = (at, column);
        await _table.BringIntoViewAsync(_fixedCount + at);
    }

    private async Task LineDrawnAsync(int at)
    {
        if (_focusWhenDrawn is { At: var focusAt, Column: var column } && focusAt == at)
        {
            _focusWhenDrawn = null;

            if ((column == KeyValueColumn.Name ? _names : _values).TryGetValue(at, out var field))
            {
                await field.FocusAsync();
            }
        }
    }

    private void ForgetFieldsGone(int at)
    {
        _names.Remove(at);
        _values.Remove(at);

        // Fields are unregistered first so later focus requests do not reach a field that is gone.
        bool typing = _draft is not null && _typedAt == at, suggesting = _suggesting?.At == at;

        // When a row being typed in or completed leaves, what was typed is told and the list closes.

        if (_disposed || !(typing || suggesting))
        {
            return;
        }

        // Not awaited, because the watch's Gone callback is synchronous. LeaveTheLineAsync yields
        // and then checks again whether the row came back before acting.
        LeaveTheLineAsync(at);
    }

    /// <summary>
    /// Once the render settles, if the row is still gone: closes its list and tells what was typed
    /// in it.
    /// </summary>
    private async Task LeaveTheLineAsync(int at)
    {
        // The yield lets the current render finish. A line that was only re-keyed and drawn again
        // re-registers its name field, and the ContainsKey check then leaves it alone.
        await Task.Yield();

        await InvokeAsync(() =>
        {
            if (_disposed || _names.ContainsKey(at))
            {
                return Task.CompletedTask;
            }

            if (_suggesting is { At: int suggesting } && suggesting == at)
            {
                StopSuggesting();
                StateHasChanged();
            }

            return _typedAt == at ? TellWhatWasTypedAsync() : Task.CompletedTask;
        });
    }

    /// <summary>
    /// Loads the script module once and hands it the table's root. If the load fails, the next render
    /// tries again.
    /// </summary>
    private async Task KeepEnterAsync()
    {
        // The same pending task is shared by every render. Only the render that still holds the
        // failed task clears it, and the error is swallowed once the table is disposed.
        var keeping = _keeping ??= KeepAsync();

        try
        {
            await keeping;
        }
        catch when (ReferenceEquals(_keeping, keeping))
        {
            // Still the kept one having failed: unkept, so the next render tries again.

            _keeping = null;

            if (!_disposed)
            {
                throw;
            }
        }
    }

    private async Task KeepAsync()
    {
        _module ??= await Script.InvokeAsync<IJSObjectReference>("import", TheModule);

        // Disposal can finish while the import is awaited. The module is then released here,
        // because DisposeAsync may already have run with _module still null.
        if (_disposed)
        {
            await ScriptModules.LetGoAsync(_module);
            return;
        }

        await _module.InvokeVoidAsync("keep", _root);
    }

    /// <summary>
    /// The attributes of <paramref name="line"/>'s value cell: those from <see cref="SelectsOnFocus"/>,
    /// plus, on the last row, a mark that Enter adds a row.
    /// </summary>
    private Dictionary<string, object>? OfTheValue(KeyValueLine line)
    {
        var attributes = SelectsOnFocus(line.At);

        if (attributes is not null && line.Last)
        {
            attributes["data-adds-on-enter"] = "true";
        }

        return attributes;
    }

    /// <summary>
    /// In the toolbar, the attributes that select a row when one of its cells takes focus.
    /// </summary>
    private Dictionary<string, object>? SelectsOnFocus(int at) => InToolbar
        ? new()
        {
            ["onfocusin"] = EventCallback.Factory.Create<FocusEventArgs>(
                this, () => _selected = at)
        }
        : null;

    /// <summary>
    /// Passes a key to the completion list in a name field, then tells what was typed on Enter.
    /// </summary>
    private async Task NameKeyAsync(int at, KeyboardEventArgs key)
    {
        if (await SuggestionKeyAsync(at, KeyValueColumn.Name, key))
        {
            return;
        }

        if (key.Key == "Enter")
        {
            await TellWhatWasTypedAsync();
        }
    }

    /// <summary>
    /// Passes a key to the completion list in a value field. Enter tells what was typed, and in the
    /// toolbar, Enter on the last row also adds a row.
    /// </summary>
    private async Task ValueKeyAsync(int at, KeyboardEventArgs key)
    {
        if (await SuggestionKeyAsync(at, KeyValueColumn.Value, key))
        {
            return;
        }

        if (key.Key == "Enter")
        {
            await TellWhatWasTypedAsync();
        }

        // Only a plain Enter, not one with a modifier or one that confirms a composition.

        if (InToolbar && at == Shown.Count - 1 && IsEnterAlone(key))
        {
            await AddAsync();
        }
    }

    private static bool IsEnterAlone(KeyboardEventArgs key) => key is not null
        && key.Key == "Enter"
        && !key.ShiftKey
        && !key.AltKey
        && !key.CtrlKey
        && !key.MetaKey
        && !key.IsComposing;

    /// <summary>
    /// Adds a blank row at the end, and moves the selection and the focus onto its name.
    /// </summary>
    private Task AddAsync()
    {
        var draft = Draft();
        // The new row's index is the count before it is added. For example, with three rows, both
        // the selection and the focus go to index 3.
        _selected = _focusName = draft.Count;
        // The row is added to the draft and laid out before telling, so the new line exists to
        // take focus.
        draft.Add(new KeyValueRow { Name = string.Empty, Value = string.Empty, Enabled = true });
        LayOut(false);
        return TellWhatWasTypedAsync();
    }

    /// <summary>
    /// Removes the row being edited, moving the selection and the focus to a neighbor or, in a
    /// table left empty, to Add.
    /// </summary>
    private Task RemoveSelectedAsync()
    {
        var selected = SelectedLine;

        if (selected is null)
        {
            return Task.CompletedTask;
        }

        var draft = Draft();
        draft.RemoveAt(selected.At);

        if (draft.Count == 0)
        {
            _selected = _focusName = null;
            // With no rows left, focus goes to Add. OnAfterRenderAsync acts on it only once the
            // owner has echoed and Rows is empty.
            _focusAdd = true;
        }
        else
        {
            // Removing the last of four rows (index 3) moves the selection to index 2; removing
            // index 1 keeps index 1, which is now the next row.
            _focusName = _selected = Math.Min(selected.At, draft.Count - 1);
        }

        LayOut(false);
        return TellWhatWasTypedAsync();
    }

    /// <summary>
    /// Tells rows out, holding them as shown until the owner echoes them back.
    /// </summary>
    private async Task TellAsync(IReadOnlyList<KeyValueRow> rows)
    {
        _told = rows;
        _toldOver = Rows;
        _laidOver = rows;
        _telling++;
        CheckTheRows(rows);
        var tell = RowsChanged.InvokeAsync(rows);

        // A callback that finished synchronously has no await to cover, so the count is taken back
        // before awaiting. Any echo from the owner has already arrived through OnParametersSet
        // while _telling was still raised, and that pass kept _told because _telling was not yet
        // zero.
        if (tell.IsCompleted)
        {
            // Already finished: the echo, if any, has come or will come through the parameters.

            _telling--;
            await tell;
            return;
        }

        try
        {
            await tell;
        }
        finally
        {
            _telling--;

            // Forgotten once the telling is over and nothing came back in its place.

            if (_telling == 0 && _draft is null && _told is not null && ReferenceEquals(Rows, _toldOver))
            {
                Forget();
                LayOut(false);
                StateHasChanged();
            }
        }
    }

    /// <summary>
    /// Tells what was typed at most once per <see cref="Interval"/>. If the last tell was recent, it
    /// waits until the interval has passed.
    /// </summary>
    private Task TellTypedLater()
    {
        if (_tellLater is not null)
        {
            return Task.CompletedTask;
        }

        // With Interval at 300 ms and the last tell at 10:00:00.100, typing at 10:00:00.250 waits
        // 150 ms; typing at 10:00:00.500 or later tells at once, because the wait is zero or
        // negative.
        var wait = _lastTold is { } lastTold ? lastTold + Interval - Clock.GetUtcNow() : TimeSpan.Zero;

        if (wait <= TimeSpan.Zero)
        {
            return TellWhatWasTypedAsync();
        }

        ITimer? timer = null;
        // The timer fires off the renderer's thread, so the tell is marshalled through
        // InvokeAsync. The reference check drops a stale timer: TellWhatWasTypedAsync disposes and
        // clears _tellLater, so a callback already queued from an older timer finds a different
        // _tellLater and does nothing.
        timer = Clock.CreateTimer(
            state => _ = InvokeAsync(() => ReferenceEquals(timer, _tellLater) ? TellWhatWasTypedAsync() : Task.CompletedTask),
            null,
            wait,
            Timeout.InfiniteTimeSpan);
        _tellLater = timer;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Tells the drafts of the rows and of the fixed rows. Each is held as shown until the owner
    /// echoes it back.
    /// </summary>
    private Task TellWhatWasTypedAsync()
    {
        _tellLater?.Dispose();
        _tellLater = null;

        var draft = _draft;
        var fixedDraft = _fixedDraft;

        // Telling twice with no draft is a no-op, so every focusout and Enter path can call this
        // freely. After disposal nothing is told.
        if (draft is null && fixedDraft is null || _disposed)
        {
            return Task.CompletedTask;
        }

        // The drafts are cleared before the callbacks run, so typing during a slow owner starts a
        // fresh draft from _told.
        _draft = null;
        _fixedDraft = null;
        _lastTold = Clock.GetUtcNow();

        var tellRows = draft is null ? Task.CompletedTask : TellAsync(draft);
        var tellFixed = fixedDraft is null ? Task.CompletedTask : TellFixedAsync(fixedDraft);

        return Task.WhenAll(tellRows, tellFixed);
    }

    /// <summary>
    /// <see cref="TellAsync"/> for the fixed rows.
    /// </summary>
    private async Task TellFixedAsync(IReadOnlyList<KeyValueFixedRow> rows)
    {
        _fixedTold = rows;
        _fixedToldOver = FixedRows;
        _fixedLaidOver = rows;
        _fixedTelling++;
        var tell = FixedRowsChanged.InvokeAsync(rows);

        if (tell.IsCompleted)
        {
            _fixedTelling--;
            await tell;
            return;
        }

        try
        {
            await tell;
        }
        finally
        {
            _fixedTelling--;

            if (_fixedTelling == 0 && _fixedDraft is null && _fixedTold is not null
                && ReferenceEquals(FixedRows, _fixedToldOver))
            {
                ForgetFixed();
                LayOut(false);
                StateHasChanged();
            }
        }
    }

    /// <summary>
    /// Types into a fixed row's value, unless that row is read-only.
    /// </summary>
    private Task TypeFixedAsync(int at, string typed)
    {
        // Read-only fixed rows and places past the fixed rows ignore typing, even if the field
        // raises a change.
        if (at >= ShownFixed.Count || ShownFixed[at].ReadOnly)
        {
            return Task.CompletedTask;
        }

        var draft = FixedDraft();
        draft[at] = draft[at] with { Value = typed };
        LayOutFixed(at);

        return TellTypedLater();
    }

    /// <summary>
    /// The fixed rows being edited. If no draft exists yet, one is started from the rows shown.
    /// </summary>
    private List<KeyValueFixedRow> FixedDraft()
    {
        if (_fixedDraft is { } existing)
        {
            return existing;
        }

        if (_fixedTelling == 0 && _fixedTold is not null && !ReferenceEquals(FixedRows, _fixedToldOver))
        {
            ForgetFixed();
        }

        var shown = ShownFixed;
        _fixedDraft = new List<KeyValueFixedRow>(shown);

        if (ReferenceEquals(shown, _fixedLaidOver))
        {
            _fixedLaidOver = _fixedDraft;
        }

        return _fixedDraft;
    }

    private void ForgetFixed()
    {
        _fixedTold = null;
        _fixedToldOver = null;
    }

    /// <summary>
    /// The rows being changed. If no draft exists yet, one is started from the rows shown;
    /// <see cref="Rows"/> itself is never changed.
    /// </summary>
    private List<KeyValueRow> Draft()
    {
        if (_draft is { } existing)
        {
            return existing;
        }

        // A stale _told is dropped only when no tell is pending and the owner has moved on.
        // Without this, a new draft would start from rows the owner has already replaced.
        if (_telling == 0 && _told is not null && !ReferenceEquals(Rows, _toldOver))
        {
            Forget();
        }

        var shown = Shown;
        _draft = new List<KeyValueRow>(shown);

        // The lines already laid out over the shown rows stand for the draft too.

        if (ReferenceEquals(shown, _laidOver))
        {
            _laidOver = _draft;
        }

        return _draft;
    }

    /// <summary>
    /// What a change starts from: a draft begun, else the rows shown, dropping a stale <see cref="_told"/>
    /// as <see cref="Draft"/> does but without beginning one.
    /// </summary>
    private IReadOnlyList<KeyValueRow> Current()
    {
        if (_draft is null && _telling == 0 && _told is not null && !ReferenceEquals(Rows, _toldOver))
        {
            Forget();
        }

        return Shown;
    }

    private void Forget()
    {
        _told = null;
        _toldOver = null;
    }

    /// <summary>
    /// Whether <paramref name="row"/>'s value can be set to <see langword="null"/> from the field's
    /// button.
    /// </summary>
    private bool Nullable(KeyValueRow? row) => NullableValue && row is { Value: not null };

    /// <summary>
    /// The value field's prompt: the column's name on the new row, and <see cref="NullText"/> on a
    /// <see langword="null"/> value.
    /// </summary>
    private string? ValuePlaceholder(KeyValueRow? row, bool isNull) => row is null
        ? Text["KeyValueTable_Value"]
        : isNull ? NullText : null;

    /// <summary>
    /// <see cref="NullLabel"/>'s, or the default word for it where none was given.
    /// </summary>
    private string NullText => NullLabel ?? Text["KeyValueTable_Null"];

    /// <summary>
    /// <paramref name="typed"/>, cut to 500 characters.
    /// </summary>
    private static string Described(string typed) => typed.Length > KeyValueRow.DescriptionLength ? typed[..KeyValueRow.DescriptionLength] : typed;

    /// <summary>
    /// Switches to editing the rows as text.
    /// </summary>
    private async Task EditInBulkAsync()
    {
        _focusWhenDrawn = null;
        StopSuggesting();
        await TellWhatWasTypedAsync();

        // The text is written on a worker thread from the rows as they were told.

        var before = Shown;
        // The text is taken from Shown after the tell, so it reflects the latest draft. _before
        // keeps that list for reading the text back, presumably so secrets left out of the text
        // can be matched.
        var written = await Task.Run(() => TextWritten.Of(before));

        // The switch is dropped if the table was disposed while the text was being written.
        if (_disposed)
        {
            return;
        }

        _before = before;
        _text = written.Text;
        _secretsLeftOut = written.SecretsLeftOut;
        _readFromText = null;
        _bulk = true;
        _focusText = true;
    }

    /// <summary>
    /// The note saying how many secret rows the text leaves out.
    /// </summary>
    private string SecretsLeftOutText => _secretsLeftOut == 1
        ? Text["KeyValueTable_SecretLeftOut"]
        : Text["KeyValueTable_SecretsLeftOut", _secretsLeftOut];

    /// <summary>
    /// Switches back to the table once the text has been read.
    /// </summary>
    private async Task EditAsTableAsync()
    {
        if (_textRead is not null)
        {
            await _textRead.FlushAsync();
        }

        _bulk = false;
        _inText = false;
        // Focus returns to the bulk button after the render, once the text editor is gone.
        _focusBulkButton = true;
    }

    private void Typed(string text)
    {
        _text = text;

        // Read on a worker thread once the keys have gone quiet.

        var before = _before;
        // Each keystroke replaces the pending read. Only the text as it stands when the keys go
        // quiet is read, and against the _before of that moment.
        _textRead?.Ask(cancellation =>
            Task.Run(() => KeyValueBulkText.Read(text, before!), cancellation));
    }

    /// <summary>
    /// Tells the rows the text held.
    /// </summary>
    private Task TellWhatTheTextHoldsAsync(IReadOnlyList<KeyValueRow> rows)
    {
        // _readFromText marks this list as the table's own, so OnParametersSet does not write the
        // text again when the owner echoes it.
        _readFromText = rows;
        return RowsChanged.InvokeAsync(rows);
    }

    private Task LeaveTheTextAsync()
    {
        _inText = false;

        // Leaving the text reads it at once.

        return _textRead?.FlushAsync() ?? Task.CompletedTask;
    }

    /// <summary>
    /// Writes the text again, on a worker thread, when the rows no longer match what it reads as.
    /// </summary>
    private void WriteTheTextAgainIfNeeded(IReadOnlyList<KeyValueRow> rows)
    {
        var text = _text;
        var before = _before;

        _textWritten?.NowAsync(cancellation => Task.Run(
            () => TextWritten.Again(rows, text, before!), cancellation));
    }

    private Task TakeTheTextWritten(TextWritten? written)
    {
        if (written is null || !_bulk || _inText)
        {
            return Task.CompletedTask;
        }

        _before = written.Rows;
        _text = written.Text;
        _secretsLeftOut = written.SecretsLeftOut;
        StateHasChanged();
        return Task.CompletedTask;
    }

    /// <summary>
    /// The kinds of row, in that order.
    /// </summary>
    private IReadOnlyList<DropdownOption> Kinds =>
        _kinds ??=
        [
            new()
            {
                Value = KeyValueRowKind.Text.ToString(),
                Label = Text["KeyValueTable_KindText"]
            },
            new()
            {
                Value = KeyValueRowKind.File.ToString(),
                Label = Text["KeyValueTable_KindFile"]
            }
        ];

    private string KindOf(string name) => name.Length == 0
        ? Text["KeyValueTable_KindUnnamed"]
        : Text["KeyValueTable_KindOf", name];

    /// <summary>
    /// Whether a row names a file rather than holding text, which depends on whether the owner
    /// offers files at all.
    /// </summary>
    private bool IsFile(KeyValueRow? row) => FileRows is not null && row?.Kind == KeyValueRowKind.File;

    /// <summary>
    /// Whether files are offered and any row names one.
    /// </summary>
    private bool HasFiles => FileRows is not null && _files > 0;

    /// <summary>
    /// The file name at the end of <paramref name="path"/>.
    /// </summary>
    private static string FileName(string? path) => !string.IsNullOrEmpty(path)
        ? path[(path.LastIndexOfAny(['/', '\\']) + 1)..]
        : string.Empty;

    /// <summary>
    /// Changes a row to the kind chosen and empties its value.
    /// </summary>
    private Task ChooseKindAsync(int at, string value)
    {
        // An unknown kind string is ignored rather than thrown on.
        if (!Enum.TryParse<KeyValueRowKind>(value, out var kind))
        {
            return Task.CompletedTask;
        }

        // Choosing the kind a row already has is no change.

        var shown = Current();

        if (at < shown.Count && shown[at].Kind == kind)
        {
            return Task.CompletedTask;
        }

        // The value is cleared on a kind change because a path and free text do not carry over
        // between kinds.
        return ChangeAsync(at, row => row with { Kind = kind, Value = string.Empty });
    }

    /// <summary>
    /// Asks the owner for the file the row's value should name, and sets it if the row is still
    /// shown.
    /// </summary>
    private async Task BrowseAsync(int at)
    {
        if (FileRows is null || at >= Current().Count)
        {
            return;
        }

        var row = Current()[at];
        var path = await FileRows(row, _gone.Token);

        // The owner's dialog may take any time. The row is found again by Where, since rows can
        // move or vanish meanwhile, and a cancelled choice or a disposed table changes nothing.
        if (path is null || _disposed || Where(row, at) is not { } place)
        {
            return;
        }

        await ChangeAsync(place, current => current with { Kind = KeyValueRowKind.File, Value = path });
    }

    /// <summary>
    /// Where <paramref name="row"/> is shown now. Looks first at <paramref name="at"/>, then for the
    /// same row, then for an equal one; <see langword="null"/> when the row is gone.
    /// </summary>
    private int? Where(KeyValueRow row, int at)
    {
        var shown = Current();

        // The fast path compares by value at the old place. Then the same instance is searched
        // for, and only then an equal row elsewhere, which with duplicate rows picks the first
        // one.
        if (at < shown.Count && shown[at] == row)
        {
            return at;
        }

        for (var i = 0; i < shown.Count; i++)
        {
            if (ReferenceEquals(shown[i], row))
            {
                return i;
            }
        }

        for (var i = 0; i < shown.Count; i++)
        {
            if (shown[i] == row)
            {
                return i;
            }
        }

        return null;
    }

    private string IncludeLabel(string name) => name.Length == 0
        ? Text["KeyValueTable_IncludeUnnamed"]
        : Text["KeyValueTable_Include", name];

    private string SecretOf(string name) => name.Length == 0
        ? Text["KeyValueTable_SecretUnnamed"]
        : Text["KeyValueTable_Secret", name];

    /// <summary>
    /// Types into a row's name or value and asks for completions.
    /// </summary>
    private Task TypeAsync(int at, KeyValueColumn column, string typed)
    {
        var changed = TypeIn(at, current => Written(current, column, typed));
        Suggest(at, column, typed);
        return changed;
    }

    /// <summary>
    /// Types into a row's description, cut to 500 characters.
    /// </summary>
    private Task DescribeAsync(int at, string typed) =>
        TypeIn(at, current => current with { Description = Described(typed) });

    /// <summary>
    /// <paramref name="row"/> with <paramref name="text"/> in <paramref name="column"/>.
    /// </summary>
    private static KeyValueRow Written(KeyValueRow row, KeyValueColumn column, string text) =>
        column == KeyValueColumn.Name ? row with { Name = text } : row with { Value = text };

    /// <summary>
    /// Asks the owner for completions of what was typed once the keys stop; if nothing was typed, the
    /// list closes.
    /// </summary>
    private void Suggest(int at, KeyValueColumn column, string typed)
    {
        if (Suggestions is not { } suggestions || _suggestionsAsked is null)
        {
            return;
        }

        // Empty text closes the list rather than asking for every name.
        if (typed.Length == 0)
        {
            StopSuggesting();
            return;
        }

        _suggestionsAsked.Ask(
            cancellation =>
            {
                // The rows are copied on the renderer's thread, because the draft list can change
                // while the worker runs.
                var rows = new List<KeyValueRow>(Shown);

                return Task.Run(async () =>
                {
                    // A blank row stands for the new row.

                    var row = at < rows.Count ? rows[at] : new KeyValueRow { Name = string.Empty, Value = string.Empty, Enabled = true };
                    var found = await suggestions(column, row, typed, cancellation);
                    return SuggestionsFound.Of(at, column, typed, found, rows);
                }, cancellation);
            });
    }

    private Task TakeTheSuggestions(SuggestionsFound found)
    {
        var wasSuggesting = _suggesting;

        if (found.Lines.Count == 0)
        {
            // Nothing left to complete is no list.

            StopSuggesting();
            StateHasChanged();
            return Task.CompletedTask;
        }

        // The opening number changes only when the list moves to another field. The popup's @key
        // keeps its instance, and its highlight, while answers for the same field refresh it.
        if (_suggesting is not { } continuing || continuing.At != found.At || continuing.Column != found.Column)
        {
            // A list for another field opens anew.

            _highlighted = null;
            _suggesting = new(found.At, found.Column, ++_openings);
        }

        _suggestionLines = found.Lines;
        LayOutTheListed(wasSuggesting);
        StateHasChanged();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Passes a key to the open list. Returns <see langword="true"/> if the list handled it and
    /// <see langword="false"/> if the field should handle it.
    /// </summary>
    private async Task<bool> SuggestionKeyAsync(int at, KeyValueColumn column, KeyboardEventArgs key)
    {
        if (_popup is null || !IsSuggesting(at, column))
        {
            // Enter, Tab or Escape stops an ask that is still waiting.

            if (key.Key is "Enter" or "Tab" or "Escape")
            {
                _suggestionsAsked?.Stop();
            }

            return false;
        }

        var accepted = _accepted;

        // _accepted is sampled before the key goes to the list. If AcceptAsync raised it during
        // the key, the Enter picked an item and did not just close the list.
        if (!await _popup.PressFromTheFieldAsync(key))
        {
            return false;
        }

        // A pick made with Enter in a name field moves on to the row's value.

        if (key.Key == "Enter" && column == KeyValueColumn.Name && _accepted != accepted)
        {
            _focusValue = at;
        }

        return true;
    }

    /// <summary>
    /// Writes a pick into the field it was offered for.
    /// </summary>
    private Task AcceptAsync(string text)
    {
        if (_suggesting is not { } suggesting)
        {
            return Task.CompletedTask;
        }

        _accepted++;
        StopSuggesting();
        return ChangeAsync(suggesting.At, current => Written(current, suggesting.Column, text));
    }

    private void StopSuggesting()
    {
        _suggestionsAsked?.Stop();

        if (_suggesting is not { } suggesting)
        {
            return;
        }

        _suggesting = null;
        _highlighted = null;
        LayOutTheListed(suggesting);
    }

    /// <summary>
    /// Closes the list when a field is left and tells what was typed.
    /// </summary>
    private Task LeaveTheCellAsync(int at, KeyValueColumn column)
    {
        if (IsSuggesting(at, column))
        {
            StopSuggesting();
        }
        else
        {
            // Letting go of the field stops an ask still waiting.

            _suggestionsAsked?.Stop();
        }

        return TellWhatWasTypedAsync();
    }

    private void Highlighted(string id)
    {
        _highlighted = id;

        if (_suggesting is { } suggesting)
        {
            LayOut(suggesting.At);
        }
    }

    private void LayOutTheListed(Suggesting? before)
    {
        // The row the list left and the one it is on are each laid out again.

        if (before is not null)
        {
            LayOut(before.At);
        }

        // When the list stayed on the same row, before and now are the same place. That row is
        // then laid out twice, which is harmless because the second pass finds nothing changed.
        if (_suggesting is { } suggesting && suggesting.At != before?.At)
        {
            LayOut(suggesting.At);
        }
        else if (_suggesting is { } stillListed)
        {
            LayOut(stillListed.At);
        }
    }

    private bool IsSuggesting(int at, KeyValueColumn column) => _suggesting is { } suggesting
        && suggesting.At == at
        && suggesting.Column == column;

    /// <summary>
    /// A field's id, used to place the list beside it; <see langword="null"/> when nothing completes.
    /// </summary>
    private string? FieldId(int at, KeyValueColumn column) => Suggestions is not null
        ? string.Create(CultureInfo.InvariantCulture, $"{_ownId}-{(column == KeyValueColumn.Name ? "name" : "value")}-{at}")
        : null;

    private string SuggestionsId(Suggesting suggesting) =>
        string.Create(CultureInfo.InvariantCulture, $"{_ownId}-suggestions-{suggesting.Opening}");

    /// <summary>
    /// Changes a row and tells the rows at once.
    /// </summary>
    private Task ChangeAsync(int at, Func<KeyValueRow, KeyValueRow> change)
    {
        Change(at, change);
        return TellWhatWasTypedAsync();
    }

    /// <summary>
    /// Changes a row as it is typed into, telling the rows when the interval allows.
    /// </summary>
    private Task TypeIn(int at, Func<KeyValueRow, KeyValueRow> change)
    {
        _typedAt = at;
        Change(at, change);
        return TellTypedLater();
    }

    /// <summary>
    /// Changes the row at <paramref name="at"/>, or adds a new row after the last one, and lays it out.
    /// </summary>
    private void Change(int at, Func<KeyValueRow, KeyValueRow> change)
    {
        var draft = Draft();

        if (at < draft.Count)
        {
            draft[at] = change(draft[at]);
            LayOut(at);
        }
        else
        {
            draft.Add(change(new KeyValueRow { Name = string.Empty, Value = string.Empty, Enabled = true }));
            LayOut(false);
        }
    }

    private Task RemoveAsync(int at)
    {
        Draft().RemoveAt(at);
        LayOut(false);
        return TellWhatWasTypedAsync();
    }

    internal sealed record KeyValueLine(int At, KeyValueRow? Row)
    {
        /// <summary>
        /// The line's key.
        /// </summary>
        public required string Key { get; init; }

        /// <summary>
        /// Set on a fixed row, where <see cref="Row"/> is <see langword="null"/>.
        /// </summary>
        public KeyValueFixedRow? Fixed { get; init; }

        public KeyValueCheck? Check { get; init; }

        /// <summary>
        /// Whether this is the last line.
        /// </summary>
        public bool Last { get; init; }

        /// <summary>
        /// The column whose field the open list stands beside, when the list is on this line.
        /// </summary>
        public KeyValueColumn? Listed { get; init; }

        /// <summary>
        /// This line is listed on <paramref name="column"/>'s field.
        /// </summary>
        public bool Lists(KeyValueColumn column) => Listed == column;

        /// <summary>
        /// The id of the open list, when the list is on this line.
        /// </summary>
        public string? ListId { get; init; }

        /// <summary>
        /// The highlighted option of the open list, when the list is on this line.
        /// </summary>
        public string? ActiveId { get; init; }
    }

    /// <summary>
    /// The open suggestion list: the row and column it is open on, and an opening number, which
    /// tells a new opening apart from the same one drawn again.
    /// </summary>
    private sealed record Suggesting(int At, KeyValueColumn Column, int Opening);

    /// <summary>
    /// The answer to one ask: the lines found for what was typed in the given row and column.
    /// </summary>
    private sealed record SuggestionsFound(
        int At, KeyValueColumn Column, IReadOnlyList<PopupCell> Lines)
    {
        /// <summary>
        /// The owner's answer as popup lines. Matches that begin with what was typed come before those
        /// that only contain it, and names already used by other rows come last.
        /// </summary>
        public static SuggestionsFound Of(
            int at, KeyValueColumn column, string typed,
            IReadOnlyList<KeyValueSuggestion> source, IReadOnlyList<KeyValueRow> rows)
        {
            // Values repeat legitimately; only names are taken.

            var taken = column == KeyValueColumn.Name ? TakenNames(rows, at) : [];

            var matching =
                from each in source
                where each.Text.StartsWith(typed, StringComparison.OrdinalIgnoreCase)
                select each;

            var containing =
                from each in source
                where !each.Text.StartsWith(typed, StringComparison.OrdinalIgnoreCase)
                      && each.Text.Contains(typed, StringComparison.OrdinalIgnoreCase)
                select each;

            var ordered =
                from each in matching.Concat(containing)
                orderby taken.Contains(each.Text) // Any not taken first, in order otherwise.
                select each;

            var listed = ordered.Take(MostSuggestions);
            IReadOnlyList<PopupCell> lines = [..listed.Select(
                each => new PopupLine
                {
                    Key = each.Text,
                    Label = each.Text,
                    Hint = each.Description,
                    Match = MatchIn(each.Text, typed)
                })];

            return new(at, column, lines);
        }

        /// <summary>
        /// Where <paramref name="typed"/> first appears in <paramref name="text"/>.
        /// </summary>
        private static Range MatchIn(string text, string typed)
        {
            // Every source item here contains the typed text, so the index is never -1.
            var at = text.IndexOf(typed, StringComparison.OrdinalIgnoreCase);
            return new Range(at, at + typed.Length);
        }

        /// <summary>
        /// The names of the other rows that are switched on.
        /// </summary>
        private static HashSet<string> TakenNames(IReadOnlyList<KeyValueRow> rows, int at) =>
            new(
                from row in rows.Where((row, index) => index != at && row.Enabled)
                select row.Name,
                StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// What the columns and cells depend on; a change lays the table out anew.
    /// </summary>
    private sealed record Layout(
        bool Toggles,
        string? SecretLabel,
        bool ValueMonospace,
        bool NullableValue,
        string? NullLabel,
        KeyValueEditing Editing,
        bool Describable,
        bool BulkEditable,
        bool Files,
        bool Suggests,
        TextMarks? Marks,
        string? FileUnavailable);

    /// <summary>
    /// The text written from some rows, with the rows it was written from and the number of secret
    /// rows among them.
    /// </summary>
    private sealed record TextWritten(IReadOnlyList<KeyValueRow> Rows, string Text, int SecretsLeftOut)
    {
        /// <summary>
        /// A fresh writing of <paramref name="rows"/>.
        /// </summary>
        public static TextWritten Of(IReadOnlyList<KeyValueRow> rows) => new(
            rows, KeyValueBulkText.Write(rows), rows.Count(row => row.Secret));

        /// <summary>
        /// A new writing of <paramref name="rows"/> if the text no longer reads as them; otherwise
        /// <see langword="null"/>.
        /// </summary>
        public static TextWritten? Again(
            IReadOnlyList<KeyValueRow> rows, string text, IReadOnlyList<KeyValueRow> before) =>
            rows.SequenceEqual(KeyValueBulkText.Read(text, before))
                ? null
                : Of(rows);
    }

    /// <summary>
    /// A check's answers, with the lines they were asked over and those lines with the answers
    /// applied.
    /// </summary>
    private sealed record CheckedLines(
        IReadOnlyList<KeyValueRow> Rows, KeyValueCheck?[] Checks, KeyValueLine[] Over, KeyValueLine[] Lines, bool Changed)
    {
        public static CheckedLines Of(
            IReadOnlyList<KeyValueRow> rows, IReadOnlyList<KeyValueCheck?> answered, KeyValueLine[] over)
        {
            // The answer array is sized to the rows asked about. Extra answers are dropped, and
            // missing ones stay null, so indexing by row place never goes out of range.
            var checks = new KeyValueCheck?[rows.Count];

            for (var i = 0; i < checks.Length && i < answered.Count; i++)
            {
                checks[i] = answered[i];
            }

            var lines = (KeyValueLine[])over.Clone();
            var changed = false;

            for (var i = 0; i < lines.Length; i++)
            {
                var at = lines[i].At;
                // An answer applies only while the row at that place keeps the same name
                // (ordinal). If row 2 was renamed from "Accept" to "Host" after the ask, row 2
                // gets no check. Fixed lines and the trailing new line have no Row, so their check
                // is always null.
                KeyValueCheck? check = lines[i].Row is { } overRow && at < rows.Count
                    && string.Equals(rows[at].Name, overRow.Name, StringComparison.Ordinal)
                    ? checks[at]
                    : null;

                if (lines[i].Check != check)
                {
                    lines[i] = lines[i] with { Check = check };
                    changed = true;
                }
            }

            return new(rows, checks, over, lines, changed);
        }
    }
}
