using Jalronor.Sdk.Ui.Components.Editor.Assists;
using Jalronor.Sdk.Ui.Components.Forms;
using Jalronor.Sdk.Ui.Primitives.Inputs;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;

namespace Jalronor.Sdk.Ui.Components.Editor;

// An editor with the standard code editing extensions: an inline Find and Replace,
// folding, hints, and suggestions. So every editor of code the app shows, or the user edits, has them all
// without being wired together separately.
public sealed class CodeEditorPane : ComponentBase, IDisposable
{
    public const int FewestLinesMapped = 40;

    CodeEditor? _editor;
    InlineSearch? _search;
    SearchQuery _query = new() { Text = string.Empty };
    string _replacement = string.Empty;
    bool _searching, _replacing, _focusTheSearch, _settle;
    SearchMatches? _found;
    bool _preserveCase;
    int? _replaced;
    bool _undoable;

    // The text given from outside, and whether this pane's text is from it. Fetched text is handed down
    // once, when it arrives, and every render after is one the user has typed; a value compared on its
    // own could not tell the two apart, so text the user has fixed would drop back to what was given.
    string? _given;
    EditorText? _content;
    bool _long;

    // What the user has typed, which this pane takes over for itself until the text given from outside
    // changes. Null before an edit.
    string? _typed;
    string? _text;
    SpacedAsk<Assisted>? _assisted;
    SpacedAsk<bool>? _measured;

    // Where a token's markup is read back to, and the text that asked, so a response for text that has
    // since changed is not read back against the wrong source and is not applied.
    ValueHintIndex? _values;
    string? _valuesText;

    IReadOnlyList<CodeProblem>? _problemsShown;
    IReadOnlyList<CodeHint>? _hintsShown;
    Func<CodeLocation, Task<CodeDocumentation?>>? _describeShown;
    IReadOnlyList<CodeProblem> _inspected = [];
    IReadOnlyList<CodeHint> _hinted = [];
    IReadOnlyList<CodeProblem>? _joinedProblems;
    IReadOnlyList<CodeHint>? _joinedHints;
    (bool Json, bool Values) _assists;
    bool _disposed;

    [Parameter] public string? Value { get; set; }
    [Parameter] public EditorText? Content { get; set; }
    [Parameter] public EventCallback<string> ValueChanged { get; set; }
    [Parameter] public CodeLanguage Language { get; set; }
    [Parameter, EditorRequired] public required string Label { get; set; }
    [Parameter] public bool ReadOnly { get; set; }
    [Parameter] public bool Invalid { get; set; }

    // Submitted on the shortcut the editor already has for it, so a dialog the text is in can be submitted
    // from within the editor.
    [Parameter] public EventCallback OnSubmit { get; set; }

    // Saved on the shortcut the editor already has for it, so a text edited into a document can be saved
    // as one.
    [Parameter] public EventCallback OnSave { get; set; }

    [Parameter] public CodeSelection? Selection { get; set; }

    [Parameter] public EventCallback OnCompare { get; set; }

    [Parameter] public EventCallback OnFormat { get; set; }

    // The bottom line entering the view, so a page of what is loaded is fetched before that line is ever
    // seen, and the view does not wait on the device.
    [Parameter] public EventCallback OnEndInView { get; set; }

    [Parameter] public IReadOnlyList<CodeProblem>? Problems { get; set; }
    [Parameter] public IReadOnlyList<CodeHint>? Hints { get; set; }

    [Parameter] public Func<CodeLocation, Task<CodeDocumentation?>>? Describe { get; set; }

    [Parameter] public TextMarks? Marks { get; set; }

    [Parameter] public Func<CodeLocation, Task<CodeCompletion>>? Complete { get; set; }

    [Parameter] public bool SearchAlwaysShown { get; set; }

    [Parameter] public bool Replaceable { get; set; }

    [Parameter] public IReadOnlyList<string> Folded { get; set; } = [];

    [Parameter] public bool Foldable { get; set; }

    // Whether a pane over a long text gives an overview of what is in it. Off is the default, so a pane
    // not asked for one is not given one.
    [Parameter] public bool Minimap { get; set; }

    [Parameter] public bool JsonAssists { get; set; }

    // Whether a token already written is read back to what it says, rather than shown for what it writes.
    [Parameter] public bool ValueHints { get; set; }

    [Parameter] public bool Searchable { get; set; } = true;

    [Inject] JsonInspections? Inspections { get; set; }
    [Inject] ValueHints? Values { get; set; }

    // The one clock every editor takes, so a test runs the waiting rather than any editor running it.
    [Inject] TimeProvider? Clock { get; set; }

    // Inspecting and reading every token back go on the pool rather than on a render thread.
    [Inject] ThreadPoolWork? Work { get; set; }

    bool Hinting => JsonAssists || ValueHints;

    IReadOnlyList<CodeProblem>? ProblemsShown => JsonAssists ? _problemsShown : Problems;
    IReadOnlyList<CodeHint>? HintsShown => Hinting ? _hintsShown : Hints;
    Func<CodeLocation, Task<CodeDocumentation?>>? DescribeShown => Hinting ? _describeShown : Describe;

    bool SearchShown => Searchable && (_searching || SearchAlwaysShown);
    bool CanReplace => Searchable && Replaceable && !ReadOnly;

    // How long a found match stays marked, there being no finer way to say a range was brought back than to
    // say it for a moment.
    public static readonly TimeSpan FlashDuration = CodeEditor.FlashDuration;

    // How long after the last keystroke the text is inspected, so one that is still being written is not.
    public static readonly TimeSpan AssistedAfter = TimeSpan.FromMilliseconds(300);

    public ValueTask FocusAsync() => _editor?.FocusAsync() ?? ValueTask.CompletedTask;
    public Task FlashLinesAsync(IReadOnlyList<int> lines)
    {
        ArgumentNullException.ThrowIfNull(lines);
        return _editor?.FlashLinesAsync(lines) ?? Task.CompletedTask;
    }

    // A pane the user is watching, being written into from outside, and following it to what is appended;
    // otherwise they could not watch what is being sent.
    public Task AppendAsync(string text, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(text);

        return _editor?.AppendAsync(text, cancellationToken) ?? Task.CompletedTask;
    }

    public async Task OpenSearchAsync()
    {
        if (!Searchable)
        {
            return;
        }

        var selected = _editor is null ? string.Empty : await _editor.SelectedPieceAsync();
        await OpenAsync(selected, replacing: false);
        StateHasChanged();
    }

    public void Dispose()
    {
        // Set first, so callbacks still in flight from the asks see the pane as gone.
        _disposed = true;
        _assisted?.Dispose();
        _measured?.Dispose();
    }

    protected override void OnInitialized()
    {
        _describeShown = DescribeAsync;
        _assisted = new(
            Clock ?? TimeProvider.System,
            AssistedAfter,
            (work) => InvokeAsync(work),
            TakeAssisted);

        _measured = new(Clock ?? TimeProvider.System, TimeSpan.Zero, (work) => InvokeAsync(work), TakeLength);
    }

    protected override void OnParametersSet()
    {
        // Exactly one of Value or Content must be set. Both or neither throws here, on every
        // parameter set.
        if ((Value is null) == (Content is null))
        {
            throw new InvalidOperationException(
                "The CodeEditorPane is given its text by either its Value or its Content, and not by both or neither.");
        }

        var given = Content?.Text ?? Value;
        // A new EditorText is made only when the given string is a different instance, so the
        // editor below sees the same Content object across renders that changed nothing else.
        if (!ReferenceEquals(given, _content?.Text))
        {
            _content = new() { Text = given! };
        }

        // Compared by reference first so an unchanged string costs nothing, then by content, so a
        // parent that re-renders with an equal but new string does not count as new text and does
        // not throw away what the user has typed.
        var received = !ReferenceEquals(given, _given) && !string.Equals(given, _given, StringComparison.Ordinal);

        if (received)
        {
            _given = given;
            Measure(given!);
        }

        // Text given from outside counts as sent only when it is new and differs from what the
        // user last typed. A parent echoing ValueChanged back therefore does not reset _text or
        // restart the assists, and a real change from outside replaces the user's edit.
        var sent = received && !ReferenceEquals(given, _typed) && !string.Equals(given, _typed, StringComparison.Ordinal);

        // _text is null only before the first parameters, so the given text always seeds it once.
        if (sent || _text is null)
        {
            _text = given;
            _typed = null;
        }

        // Compared with the last render's flags so that turning an assist on starts it at once,
        // rather than waiting for the next keystroke.
        var turned = JsonAssists != _assists.Json || ValueHints != _assists.Values;
        _assists = (JsonAssists, ValueHints);

        if (!Hinting)
        {
            _assisted!.Stop();
        }
        else if (turned || sent)
        {
            // Assists run at once, not after the pause, when they were just turned on or new text
            // arrived from outside, because no keystroke is coming that would ask for them.
            _assisted!.NowAsync(Assisting(_text!));
        }

        // What this pane means by what is wrong shown in it and what widens it, for the whole of this
        // render: the inspection the pane makes of its text, joined with any of its own.
        Join();

        // Replace mode is turned off whenever it becomes unavailable, for example when ReadOnly
        // turns on, so its controls are not left showing.
        if (!CanReplace)
        {
            _replacing = false;
        }
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Moving the pane's focus to the search is wired only in the direction the search is opened and
        // closed in, so it has to watch for the search being opened, which is the one moment the element
        // it is to be acted on in is guaranteed to be there. Once, because moving it back again is the
        // search being closed, which has its own watching for it.
        if (_focusTheSearch && _search is not null)
        {
            // Cleared before awaiting, so a render that happens during the focus call does not
            // focus again.
            _focusTheSearch = false;
            await _search.FocusAsync();
        }

        // Waits until the search has closed and the editor exists. If the search reopened in
        // between, settling is put off until it is closed again.
        if (_settle && !_searching && _editor is not null)
        {
            _settle = false;
            await _editor.SettleAsync();
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "code-editor-pane");

        if (SearchShown)
        {
            if (SearchAlwaysShown)
            {
                builder.OpenElement(3, "div");
                builder.AddAttribute(4, "class", "code-editor-pane-search");
                builder.AddAttribute(5, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, EscapedAsync));
                builder.AddContent(7, Search);
                builder.CloseElement();
            }
            else
            {
                builder.AddContent(8, Search);
            }
        }

        builder.OpenComponent<CodeEditor>(9);
        builder.AddComponentParameter(10, "Content", _content);
        builder.AddComponentParameter(11, "ValueChanged", EventCallback.Factory.Create<string>(this, TypedAsync));
        builder.AddComponentParameter(12, "Language", Language);
        builder.AddComponentParameter(13, "Label", Label);
        builder.AddComponentParameter(14, "ReadOnly", ReadOnly);
        builder.AddComponentParameter(15, "Invalid", Invalid);
        builder.AddComponentParameter(16, "OnSubmit", OnSubmit);
        builder.AddComponentParameter(17, "OnSave", OnSave);
        builder.AddComponentParameter(18, "Selection", Selection);
        builder.AddComponentParameter(19, "OnCompare", OnCompare);
        builder.AddComponentParameter(20, "OnFormat", OnFormat);
        builder.AddComponentParameter(21, "OnEndInView", OnEndInView);
        builder.AddComponentParameter(22, "OnFind", Searchable
            ? EventCallback.Factory.Create<string>(this, selected => OpenAsync(selected, replacing: false))
            : default);
        builder.AddComponentParameter(23, "OnReplace", Searchable && Replaceable
            ? EventCallback.Factory.Create<string>(this, selected => OpenAsync(selected, replacing: true))
            : default);
        builder.AddComponentParameter(24, "OnFound", EventCallback.Factory.Create<SearchMatches>(this, Found));
        builder.AddComponentParameter(25, "Folded", Folded);
        builder.AddComponentParameter(26, "Foldable", Foldable);
        builder.AddComponentParameter(27, "Problems", ProblemsShown);
        builder.AddComponentParameter(28, "Hints", HintsShown);
        builder.AddComponentParameter(29, "Describe", DescribeShown);
        builder.AddComponentParameter(30, "Complete", Complete);
        builder.AddComponentParameter(31, "Marks", Marks);
        // The overview is shown only when it was asked for and the text is over FewestLinesMapped
        // lines; until measuring answers, _long stays false.
        builder.AddComponentParameter(32, "Minimap", Minimap && _long);
        builder.AddComponentReferenceCapture(33, value => _editor = (CodeEditor)value);
        builder.CloseComponent();

        builder.CloseElement();
    }

    RenderFragment Search => builder =>
    {
        builder.OpenComponent<InlineSearch>(34);
        builder.AddComponentParameter(35, "Query", _query);
        builder.AddComponentParameter(36, "QueryChanged", EventCallback.Factory.Create<SearchQuery>(this, SearchAsync));
        builder.AddComponentParameter(37, "Total", _found?.Total);
        builder.AddComponentParameter(38, "Current", _found?.Current ?? 0);
        builder.AddComponentParameter(39, "Invalid", _found?.Invalid ?? false);
        builder.AddComponentParameter(40, "Multiline", true);
        builder.AddComponentParameter(41, "OnNext", EventCallback.Factory.Create(this, NextAsync));
        builder.AddComponentParameter(42, "OnPrevious", EventCallback.Factory.Create(this, PreviousAsync));
        builder.AddComponentParameter(43, "OnClose", SearchAlwaysShown
            ? default
            : EventCallback.Factory.Create(this, CloseAsync));
        builder.AddComponentParameter(44, "Replacing", _replacing);
        builder.AddComponentParameter(45, "ReplacingChanged", CanReplace
            ? EventCallback.Factory.Create<bool>(this, ShowReplacement)
            : default);
        builder.AddComponentParameter(46, "Replacement", _replacement);
        builder.AddComponentParameter(47, "ReplacementChanged", EventCallback.Factory.Create<string>(this, text => _replacement = text));
        builder.AddComponentParameter(48, "PreserveCase", _preserveCase);
        builder.AddComponentParameter(49, "PreserveCaseChanged", EventCallback.Factory.Create<bool>(this, on => _preserveCase = on));
        builder.AddComponentParameter(50, "OnReplace", EventCallback.Factory.Create(this, ReplaceAsync));
        builder.AddComponentParameter(51, "OnReplaceAll", EventCallback.Factory.Create(this, ReplaceAllAsync));
        builder.AddComponentParameter(52, "Replaced", _replaced);
        builder.AddComponentParameter(53, "OnExclude", CanReplace
            ? EventCallback.Factory.Create(this, ExcludeAsync)
            : default);
        builder.AddComponentParameter(54, "CurrentExcluded", _found?.CurrentExcluded ?? false);
        builder.AddComponentParameter(55, "Excluded", _found?.Excluded ?? 0);
        builder.AddComponentParameter(56, "OnUndo", CanReplace && _undoable
            ? EventCallback.Factory.Create(this, UndoAsync)
            : default);
        builder.AddComponentReferenceCapture(57, value => _search = (InlineSearch)value);
        builder.CloseComponent();
    };

    // Whether the text has more lines than an editor is given over to the whole of. Measuring walks the
    // whole text, so it stops at the line that decides it.
    static bool IsLong(string text)
    {
        // A text with no newline is one line, so the count starts at 1. With 40 lines mapped
        // fewest, the 41st line found returns true and the scan stops there.
        var lines = 1;
        for (var found = text.IndexOf('\n'); found >= 0; found = text.IndexOf('\n', found + 1))
        {
            if (++lines > FewestLinesMapped)
            {
                return true;
            }
        }

        return false;
    }

    // Measured off the thread that is rendering.
    void Measure(string text)
    {
        // Each new text replaces any pending measurement at once (zero delay), so only the latest
        // text decides _long.
        _measured!.NowAsync(cancellation => Work!.RunAsync("lines", _ => IsLong(text), cancellation));
    }

    Task TakeLength(bool isLong)
    {
        // Re-renders only when the answer flips, so measuring on every keystroke does not render
        // on every keystroke.
        if (_long != isLong && !_disposed)
        {
            _long = isLong;
            StateHasChanged();
        }

        return Task.CompletedTask;
    }

    // From the editor, which a keystroke reaches at once.
    Task TypedAsync(string text)
    {
        _text = text;
        _typed = text;
        Measure(text);

        if (Hinting)
        {
            _assisted!.Ask(Assisting(text));
        }

        return ValueChanged.InvokeAsync(text);
    }

    // What is wrong, and the token each read back to, for one asking that is still being written: quick
    // enough to be asked often, but none of it runs while the user is typing, because none of it is asked
    // at once.
    Func<CancellationToken, Task<Assisted>> Assisting(string text)
    {
        // Captured into locals here so the work on the pool reads the flags and services as they
        // were when asked, not as they are when it runs.
        var json = JsonAssists;
        var hinted = ValueHints;
        var inspections = Inspections!;
        var values = Values!;

        // The work receives the cancellation token, so an ask that a newer keystroke supersedes
        // can be dropped before it is applied.
        return cancellation => Work!.RunAsync(
            "assists",
            _ => new Assisted
            {
                Text = text,
                Inspected = json ? inspections.Of(text) : [],
                Values = hinted ? values.Index(text) : new ValueHintIndex([])
            },
            cancellation);
    }

    Task TakeAssisted(Assisted assisted)
    {
        // A result can land after the assists were turned off or the pane was disposed. In either
        // case it is dropped, so stale hints do not appear and StateHasChanged is not called on a
        // dead component.
        if (!Hinting || _disposed)
        {
            return Task.CompletedTask;
        }

        _inspected = assisted.Inspected;
        _values = assisted.Values;
        _valuesText = assisted.Text;
        _hinted = assisted.Values.Hints;
        // Cleared so the next Join rebuilds both lists from the new assist results, even when the
        // parent's own lists have not changed.
        _problemsShown = null;
        _hintsShown = null;
        Join();

        StateHasChanged();
        return Task.CompletedTask;
    }

    // What this pane means by what is wrong and what widens it, which are its own, so the whole of a pane
    // is one way of them. They are new lists only when a pane's own have changed or an assist has
    // arrived, so the underlines are not shifted by each keystroke.
    void Join()
    {
        // The joined list is rebuilt only when an assist has cleared it or the parent passed a
        // different list instance. An unchanged parent list keeps the same joined instance across
        // renders.
        if (_problemsShown is null || !ReferenceEquals(_joinedProblems, Problems))
        {
            _joinedProblems = Problems;
            _problemsShown = [.. Problems ?? [], .. _inspected];
        }

        if (_hintsShown is null || !ReferenceEquals(_joinedHints, Hints))
        {
            _joinedHints = Hints;
            _hintsShown = [.. Hints ?? [], .. _hinted];
        }
    }

    // What this pane means by things: what the given description says, taken first, and otherwise the
    // token's value read back, when it is for the text that asked.
    async Task<CodeDocumentation?> DescribeAsync(CodeLocation location)
    {
        // The parent's description wins; a value hint is the fallback only when it returns null or
        // none is given.
        var own = Describe is null ? null : await Describe(location);

        // Values read back are used only when the location belongs to the very text instance that
        // was indexed. A reference check is enough because _valuesText and location.Text are
        // compared as the same string object, so hints for older text are never applied at newer
        // positions.
        return own ?? (_values is not null && ReferenceEquals(_valuesText, location.Text)
            ? _values.At(location.Line, location.Column)
            : null);
    }

    async Task OpenAsync(string selected, bool replacing)
    {
        if (replacing && !CanReplace)
        {
            return;
        }

        // A piece already selected is what the search is most likely for, so the search starts with it in
        // it, where it can be edited from rather than retyped.
        if (!string.IsNullOrEmpty(selected))
        {
            // An empty selection leaves the previous query in place rather than clearing it.
            _query = _query with { Text = selected };
        }

        _searching = true;
        _replacing = replacing;
        // Opening clears any earlier replace-all count and its undo, since they refer to a search
        // that is over.
        _replaced = null;
        _undoable = false;
        _focusTheSearch = true;

        // A search that already had something in it is searched again the moment it is opened.
        if (!string.IsNullOrEmpty(_query.Text) && _editor is not null)
        {
            _found = await _editor.FindAsync(_query);
        }
    }

    async Task SearchAsync(SearchQuery query)
    {
        _query = query;
        _replaced = null;
        _undoable = false;

        if (_editor is not null)
        {
            _found = await _editor.FindAsync(query);
        }
    }

    async Task NextAsync()
    {
        _replaced = null;

        if (_editor is not null)
        {
            _found = await _editor.FindNextAsync();
        }
    }

    async Task PreviousAsync()
    {
        _replaced = null;

        if (_editor is not null)
        {
            _found = await _editor.FindPreviousAsync();
        }
    }

    /// <summary>
    /// Replace mode can only be turned on while replacing is allowed.
    /// </summary>
    void ShowReplacement(bool on) => _replacing = on && CanReplace;

    async Task ReplaceAsync()
    {
        _replaced = null;

        if (_editor is not null && CanReplace)
        {
            _found = await _editor.ReplaceAsync(_replacement, _preserveCase);
        }
    }

    async Task ReplaceAllAsync()
    {
        if (_editor is not null && CanReplace)
        {
            _replaced = await _editor.ReplaceAllAsync(_replacement, _preserveCase);
            // Undo is offered only when at least one match was replaced. Found later withdraws it
            // once the editor reports the replace-all as no longer undoable.
            _undoable = _replaced > 0;
        }
    }

    async Task ExcludeAsync()
    {
        _replaced = null;

        if (_editor is not null && CanReplace)
        {
            _found = await _editor.ExcludeAsync();
        }
    }

    async Task UndoAsync()
    {
        _replaced = null;
        _undoable = false;

        if (_editor is not null && CanReplace)
        {
            _found = await _editor.UndoAsync();
        }
    }

    void Found(SearchMatches found)
    {
        // Results that arrive while the search is hidden are ignored, so a closed search does not
        // keep stale counts.
        if (SearchShown)
        {
            _found = found;
            // Can only turn undo off, never on; only ReplaceAllAsync grants it.
            _undoable = _undoable && found.ReplaceAllUndoable;
        }
    }

    async Task EscapedAsync(KeyboardEventArgs key)
    {
        // IsComposing is excluded so that Escape used to cancel an input method composition does
        // not also move the focus.
        if (key?.Key == "Escape" && !key.IsComposing && _editor is not null)
        {
            await _editor.FocusAsync();
        }
    }

    async Task CloseAsync()
    {
        if (_editor is not null)
        {
            // The editor is told to stop finding before the state is cleared, so its match marks
            // go away with the search.
            await _editor.StopFindingAsync();
        }

        // Settling waits until OnAfterRenderAsync, once the search has been removed from the
        // render.
        _settle = true;
        _searching = false;
        _replacing = false;
        _found = null;
        _replaced = null;
        _undoable = false;
    }

    sealed record Assisted
    {
        public required string Text { get; init; }
        public required IReadOnlyList<CodeProblem> Inspected { get; init; }
        public required ValueHintIndex Values { get; init; }
    }
}
