using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using Jalronor.Sdk.Ui.Primitives.Actions;
using Jalronor.Sdk.Ui.Primitives.Feedback;
using Jalronor.Sdk.Ui.Primitives.Icons;

namespace Jalronor.Sdk.Ui.Primitives.Inputs;

/// <summary>
/// An input for one line of text, or for several with <see cref="Rows"/> - an input at a
/// <see cref="TextFieldType">type</see>, helper <see cref="Hint">text</see> under it,
/// the <see cref="Error">message</see> that says its value is wrong, an
/// <see cref="Placeholder"/> that shows inside an input still empty, an optional
/// <see cref="ReadOnly">shown but not changeable</see> state, a button that shows a password,
/// an embedded button, and <see cref="Marks">marked spans</see> described while the pointer
/// rests on them. Built on the
/// <see href="https://www.w3.org/WAI/ARIA/apg/patterns/combobox/">combobox pattern</see>
/// when it <see cref="CompletedFromList">is completed from a list</see>.
/// </summary>
/// <param name="Value">Wired with <c>@bind-Value</c>.</param>
/// <param name="ValueChanged">Raised as the text for the next render changes.</param>
/// <param name="Label">The input's accessible name.</param>
/// <param name="Id">An id for the input, for a <c>for</c> on an outer <c>&lt;label&gt;</c>.</param>
/// <param name="Placeholder">Text that shows inside an input still empty.</param>
/// <param name="Hint">Text under the input naming what belongs in it.</param>
/// <param name="Error">The message that says the value is wrong; leave this null while valid.</param>
/// <param name="Disabled">Whether the input rejects typing.</param>
/// <param name="ReadOnly">Whether the input shows its value and rejects typing while staying focusable and copyable - nothing with <see cref="Disabled"/> set.</param>
/// <param name="Type">What kind of value belongs in it, so a mobile keyboard and a password manager fit it; <see cref="TextFieldType.Text"/> by default.</param>
/// <param name="Revealable">Whether a password field has a button that shows its text; on by default, and off only on a password field.</param>
/// <param name="Rows">Lines a text area shows at once; null, the default, for a single-line field.</param>
/// <param name="Spellcheck">Whether the input underlines misspellings - off where the text is a secret, a code or a number.</param>
/// <param name="Monospace">Whether the text shows in a typeface of even width; off by default.</param>
/// <param name="Cell">Whether the input sits in a table cell, which places its validation message below; off by default.</param>
/// <param name="ValidationPlacement">Where the validation message opens - <see cref="ValidationPlacement.Below"/> for a <see cref="Cell"/> when unset.</param>
/// <param name="Autocomplete">The autocomplete token handed to the input, or null to
/// leave it to the browser - a single-line <see cref="CompletedFromList">list's box</see>
/// falls back to <c>off</c>.</param>
/// <param name="CompletedFromList">Whether the field is completed by suggestions from a
/// list paired to it by <see cref="ListId"/>, with the named
/// <see cref="ActiveOptionId">current option</see> for keyboards.</param>
/// <param name="ListId">The id of the list holding the suggestions.</param>
/// <param name="ActiveOptionId">The id of the suggestion the keyboard currently points at, or null.</param>
/// <param name="Autofocus">Whether the input takes focus when it first renders.</param>
/// <param name="SelectsOnFocus">Whether focusing the input selects its text.</param>
/// <param name="SelectsWhenDrawn">Whether the input takes the caret with its whole text
/// selected the first time it is drawn; <see cref="Autofocus"/> is then left aside.</param>
/// <param name="InlineIcon">Mounts a tooltipped, clickable icon button over the input's right side, clear of its text.</param>
/// <param name="InlineText">Mounts a tooltipped, clickable text button over the input's right side, holding only these few characters standing for it.</param>
/// <param name="InlineLabel">Names the button and holds its tooltip's text. Required with
/// either <see cref="InlineIcon"/> or <see cref="InlineText"/>, which one ONLY.</param>
/// <param name="InlineUnavailable">Why the embedded button is unavailable; set, it disables the button and shows in its tooltip.</param>
/// <param name="OnInline">Raised by activating such a button.</param>
/// <param name="OnKeyDown">Raised on every key pressed in the input.</param>
/// <param name="Marks">The spans of <see cref="Value"/> to paint in the input, each offered
/// its description while the pointer rests over it. Single-line fields only, and a field
/// of Type Password paints none.</param>
public sealed class TextField : ComponentBase, IAsyncDisposable
{
    internal const string TheModule = "./_content/Jalronor.Sdk.Ui/Primitives/Inputs/TextField.js";
    internal static readonly TimeSpan TheRest = TimeSpan.FromMilliseconds(400);
    internal static readonly TimeSpan TheGrace = TimeSpan.FromMilliseconds(300);
    const string Scope = "b-1adit92vh8";
    private readonly string _ownId = $"text-field-{Guid.NewGuid():N}";

    ElementReference _layer, _hintBox;
    DotNetObjectReference<TextField>? _self;
    SpacedAsk<FieldMarks>? _marksAsked;
    TextMarks? _askedBy;
    string? _askedText;
    FieldMarks? _marked;
    FieldMarks? _carried;
    bool _marking;
    string? _followedLayer;
    bool _watched, _drawnOnce;
    CancellationTokenSource? _resting, _leaving;
    TextMarkDescription? _hint;
    bool _hintLaid, _onHint;
    bool _selectingOnFocus, _lettingOnlyDigitsIn, _revealed;
    int _pointed = -1, _hinted = -1;
    readonly Dictionary<int, ElementReference> _pieces = [];
    readonly ScriptModule _module = new() { Path = TheModule };
    readonly ScriptModule _tooltipModule = new() { Path = "./_content/Jalronor.Sdk.Ui/Primitives/Feedback/Tooltip.razor.js" };

    [Parameter] public string? Value { get; set; }
    [Parameter] public EventCallback<string> ValueChanged { get; set; }
    [Parameter, EditorRequired] public required string Label { get; set; }
    [Parameter] public string? Id { get; set; }
    [Parameter] public string? Placeholder { get; set; }
    [Parameter] public string? Hint { get; set; }
    [Parameter] public string? Error { get; set; }
    [Parameter] public bool Disabled { get; set; }
    [Parameter] public bool ReadOnly { get; set; }
    [Parameter] public TextFieldType Type { get; set; }
    [Parameter] public bool Spellcheck { get; set; } = true;
    [Parameter] public bool Revealable { get; set; } = true;
    [Parameter] public int? Rows { get; set; }
    [Parameter] public bool Monospace { get; set; }
    [Parameter] public bool Cell { get; set; }
    [Parameter] public ValidationPlacement? ValidationPlacement { get; set; }
    [Parameter] public string? Autocomplete { get; set; }
    [Parameter] public bool CompletedFromList { get; set; }
    [Parameter] public string? ListId { get; set; }
    [Parameter] public string? ActiveOptionId { get; set; }
    [Parameter] public bool Autofocus { get; set; }
    [Parameter] public bool SelectsOnFocus { get; set; }
    [Parameter] public bool SelectsWhenDrawn { get; set; }
    [Parameter] public string? InlineIcon { get; set; }
    [Parameter] public string? InlineText { get; set; }
    [Parameter] public string? InlineLabel { get; set; }
    [Parameter] public string? InlineUnavailable { get; set; }
    [Parameter] public EventCallback OnInline { get; set; }
    [Parameter] public EventCallback<KeyboardEventArgs> OnKeyDown { get; set; }
    [Parameter] public TextMarks? Marks { get; set; }
    [Parameter(CaptureUnmatchedValues = true)] public IReadOnlyDictionary<string, object>? AdditionalAttributes { get; set; }
    [Inject] TimeProvider Clock { set; get; } = null!;
    [Inject] IStringLocalizer<TextField> Text { set; get; } = null!;
    [Inject] IJSRuntime Script { set; get; } = null!;

    string InputId => Id ?? _ownId;
    string? Role => CompletedFromList ? "combobox" : null;
    string? AutocompleteKind => CompletedFromList ? "list" : null;
    /// <summary>
    /// Expanded reads "true" whenever a list id is given, and "false" without one.
    /// </summary>
    string? Expanded => CompletedFromList ? (ListId is null ? "false" : "true") : null;
    /// <summary>
    /// <see cref="Autocomplete"/> as the browser reads it, falling back to
    /// <c>"off"</c> on a <see cref="CompletedFromList">list's box</see> and to
    /// none anywhere else, which leaves it to the browser.
    /// </summary>
    string? AutocompleteToken =>
        Autocomplete is { } set ? set : CompletedFromList ? "off" : null;
    string ErrorId => InputId + "-error";
    string HintId => InputId + "-hint";
    ElementReference _input, _box, _tooltip;
    ValidationTooltip? _validation;
    ValidationTooltip Validation => _validation ??= new(Script);
    ValidationPlacement? ValidationSide =>
        ValidationPlacement ?? (Cell ? Primitives.Inputs.ValidationPlacement.Below : null);
    bool IsReadOnly => ReadOnly && !Disabled;
    /// <summary>
    /// A read-only field never shows as invalid, even with Error set.
    /// </summary>
    bool IsInvalid => !IsReadOnly && !string.IsNullOrEmpty(Error);
    string? SpellcheckAttribute => Spellcheck ? null : "false";

    string InputType => Type switch
    {
        TextFieldType.Email => "email",
        TextFieldType.Password when !_revealed || !Revealable => "password",
        _ => "text"
    };

    /// <summary>
    /// The messages naming what belongs in the input, in reading order - its error first,
    /// where shown, then its hint.
    /// </summary>
    string? DescribedBy =>
        Words.Join(IsInvalid ? ErrorId : null, Hint is null ? null : HintId) is { Length: > 0 } described
            ? described : null;

    string States => Words.Join(
        IsInvalid ? "text-field-invalid" : null,
        Disabled ? "text-field-disabled" : null,
        IsReadOnly ? "text-field-read-only" : null,
        Monospace ? "text-field-monospace" : null,
        Cell ? "text-field-cell" : null,
        Rows is not null ? "text-field-rows" : null);

    /// <summary>
    /// Whether the marked reading shows - with <see cref="Marks"/> set, on a single-line
    /// field, and never for a password.
    /// </summary>
    bool IsMarked => Marks is not null && Rows is null && Type != TextFieldType.Password;
    string LineClass => IsMarked ? "text-field-line text-field-marked" : "text-field-line";
    /// <summary>
    /// The reading drawn for <see cref="Value"/>: the one laid for it, or else the last
    /// laid one carried onto the text typed since, until an ask lays it again.
    /// </summary>
    FieldMarks Drawn
    {
        get
        {
            var text = Value ?? string.Empty;
            // The laid reading is used only while its text equals the current value exactly;
            // ordinal comparison keeps case and culture from ever matching a different string.
            if (_marked is { } marked && string.Equals(marked.Text, text, StringComparison.Ordinal)) return marked;
            // The carried reading is rebuilt only when the text moved on, so repeated renders of
            // the same text reuse one object instead of carrying the marks again on each call.
            if (_carried is not { } carried || !string.Equals(carried.Text, text, StringComparison.Ordinal))
                _carried = _marked is { } earlier ? earlier.CarriedTo(text) : FieldMarks.Plain(text);
            return _carried;
        }
    }

    IReadOnlyList<MarkedPiece> Pieces => Drawn.Pieces;

    /// <summary>
    /// Raised from a <c>mouseover</c> listener with the index of the span under
    /// the pointer (<c>-1</c>: none).
    /// </summary>
    [JSInvokable]
    public Task Point(int index)
    {
        // The mouseover listener fires over and over on the same span; repeating an index must
        // neither restart the rest nor reopen the hint.
        if (index == _pointed) return Task.CompletedTask;
        _pointed = index;
        // Any move off the current span cancels a rest still waiting, so a description is never
        // asked for a span the pointer has already left.
        Stop(ref _resting);
        if (index < 0)
        {
            // the pointer left the text: the hint fades after the grace, unless the
            // pointer reaches the hint itself or another span first
            if (_hint is not null) LeaveAsync(Start(ref _leaving));
            return Task.CompletedTask;
        }
        // Reaching a span inside the grace keeps the leave from hiding a hint that is about to be
        // replaced or kept.
        Stop(ref _leaving);
        // still over the span whose hint shows: leave it untouched
        if (_hint is not null && _hinted == index) return Task.CompletedTask;
        // A hint for another span is dropped at once, so two descriptions never show together
        // while the new one rests.
        if (_hint is not null) { HideHint(); StateHasChanged(); }
        // read the reading before resting, so the span and its text travel together
        var drawn = Drawn;
        // The index comes from the page and may be stale after the text changed; an index past the
        // drawn marks is ignored instead of thrown on.
        if (Marks is { } marks && index < drawn.Marks.Count)
            RestAsync(index, marks, drawn.Marks[index], drawn.Text, Start(ref _resting));
        return Task.CompletedTask;
    }

    async Task RestAsync(int index, TextMarks marks, TextMark mark, string text, CancellationToken resting)
    {
        TextMarkDescription? description;
        try
        {
            // The description is only asked after the pointer rested for TheRest (400 ms);
            // crossing a span quickly costs nothing.
            await Task.Delay(TheRest, Clock, resting);
            // Describe runs on the thread pool so a slow description never blocks the renderer;
            // the same token cancels it when the pointer moves.
            description = await Task.Run(() => marks.Describe(mark, text, resting), resting);
        }
        catch (OperationCanceledException) { return; }
        // the awaits above may resume on a threadpool thread, so InvokeAsync is
        // the way to reach this component safely
        await InvokeAsync(() =>
        {
            // Checked again on the renderer: the pointer may have moved between the describe
            // finishing and this callback, and a null description shows nothing.
            if (description is null || resting.IsCancellationRequested || _pointed != index) return;
            _hint = description;
            _hinted = index;
            // Cleared so FollowMarksAsync places the new hint box once, below its span.
            _hintLaid = false;
            StateHasChanged();
        });
    }

    /// <summary>
    /// Fades the hint after a grace long enough for a pointer crossing the gap between
    /// the span and the hint - but holds it while the pointer sits on the hint.
    /// </summary>
    async Task LeaveAsync(CancellationToken leaving)
    {
        try { await Task.Delay(TheGrace, Clock, leaving); }
        catch (OperationCanceledException) { return; }
        await InvokeAsync(() =>
        {
            // The pointer resting on the hint itself holds it past the grace.
            if (_onHint || leaving.IsCancellationRequested) return;
            HideHint();
            StateHasChanged();
        });
    }

    /// <summary>The pointer is on the hint's own paper: it holds and its grace ends.</summary>
    void EnterHint()
    {
        _onHint = true;
        // The grace ends as the pointer reaches the hint, so the pending leave cannot hide it
        // underneath the pointer.
        Stop(ref _leaving);
    }

    /// <summary>The pointer left the hint's paper: the hint hides.</summary>
    void LeaveHint()
    {
        _onHint = false;
        HideHint();
    }

    void HideHint()
    {
        _hint = null;
        _hinted = -1;
        // Cleared here too, so a hint hidden by another path never keeps holding through a stale
        // flag.
        _onHint = false;
    }

    /// <summary>Cancels pending waiting, and keeps none open.</summary>
    static void Stop(ref CancellationTokenSource? waiting)
    {
        waiting?.Cancel();
        // Every source is disposed as it is cancelled and the field is nulled, so at most one wait
        // of each kind is ever open.
        waiting?.Dispose();
        waiting = null;
    }

    static CancellationToken Start(ref CancellationTokenSource? waiting)
    {
        // Starting always cancels the previous wait first: only the latest rest or leave can act.
        Stop(ref waiting);
        return (waiting = new()).Token;
    }

    static string ToneClass(TextMarkTone tone) =>
        tone == TextMarkTone.Unknown ? "text-mark text-mark-unknown" : "text-mark text-mark-known";

    async Task FollowMarksAsync()
    {
        if (IsMarked)
        {
            // the wiring lasts while the reading exists, so a swapped layer (a new
            // element instance) gets the wiring again
            if (!_marking || _followedLayer != _layer.Id)
            {
                _marking = true;
                _followedLayer = _layer.Id;
                // An import that fails leaves marking off in the script but _marking set; the
                // wiring is retried only when the layer id changes.
                if (!await _module.ImportAsync(Script)) return;
                _self ??= DotNetObjectReference.Create(this);
                await _module.CallAsync("marks", _input, _layer, _self);
            }
        }
        else if (_marking)
        {
            _marking = false;
            _followedLayer = null;
            // The listeners are taken off the input once marks stop, so the page no longer calls
            // Point.
            if (await _module.ImportAsync(Script)) await _module.CallAsync("unmark", _input);
        }

        // the hint's box: laid just below the span it hangs from, once per hint, so the
        // pointer crossing onto the hint keeps the box where it was laid.
        if (_module.Disposed || _hint is null || _hintLaid)
            return;
        // A hinted span with no captured element, for instance after the text changed, leaves the
        // box unplaced rather than placed against a wrong span.
        if (!_pieces.TryGetValue(_hinted, out var piece))
            return;
        _hintLaid = true;
        if (await _tooltipModule.ImportAsync(Script)) await _tooltipModule.CallAsync("place", _hintBox, piece, "below");
    }

    public ValueTask FocusAsync() => _input.FocusAsync();

    public async ValueTask SelectAsync()
    {
        if (await _module.ImportAsync(Script)) await _module.CallAsync("select", _input);
    }

    public async ValueTask DisposeAsync()
    {
        Stop(ref _resting);
        Stop(ref _leaving);
        // a pending ask ends with the component
        _marksAsked?.Dispose();
        _self?.Dispose();
        _self = null;
        // an input watched for its first draw but never drawn leaves its registration
        // behind unless it is forgotten here
        var watchLeaving = _watched && !_drawnOnce
            ? _module.DisposeAsync("forgetWhenDrawn") : _module.DisposeAsync();
        var tooltipLeaving = _tooltipModule.DisposeAsync();
        var validationLeaving = _validation?.DisposeAsync() ?? ValueTask.CompletedTask;
        await watchLeaving;
        await tooltipLeaving;
        await validationLeaving;
    }

    public override async Task SetParametersAsync(ParameterView parameters)
    {
        parameters.SetParameterProperties(this);
        // The watch is registered only once per component and only while rendering is interactive,
        // since it needs the script bridge; _watched also tells DisposeAsync that a registration
        // may need forgetting.
        if (SelectsWhenDrawn && RendererInfo.IsInteractive && !_watched)
        {
            _watched = true;
            await WatchedAsync();
        }
        // SetParameterProperties runs first so SelectsWhenDrawn and the other parameters hold
        // their new values before the watch is started; the base call then gets an empty view, so
        // the parameters are not assigned a second time and the usual lifecycle (OnParametersSet,
        // render) still follows.
        await base.SetParametersAsync(ParameterView.Empty);
    }

    async Task WatchedAsync()
    {
        try
        {
            await WatchAsync();
        }
        // the script bridge may be absent or going away: the watch then simply stays off
        catch (Exception exception) when (exception is JSException or JSDisconnectedException or OperationCanceledException) { }
    }

    protected override void OnParametersSet()
    {
        // Rows of zero or less are refused; null alone means a single-line field.
        if (Rows is < 1)
            throw new InvalidOperationException($"The field '{Label}' was given Rows {Rows}, and a field of several lines has one line at least.");
        if (Rows is not null && Type != TextFieldType.Text)
            throw new InvalidOperationException($"The field '{Label}' was given Rows and Type {Type}: a field of several lines takes only Type Text.");
        if (Rows is not null && Marks is not null)
            throw new InvalidOperationException($"The field '{Label}' was given Rows and Marks: a field of several lines marks nothing.");
        if (Rows is not null && InlineIcon is not null)
            throw new InvalidOperationException($"The field '{Label}' was given Rows and InlineIcon: a field of several lines embeds no button.");
        if (Rows is not null && InlineText is not null)
            throw new InvalidOperationException($"The field '{Label}' was given Rows and InlineText: a field of several lines embeds no button.");
        if (InlineIcon is not null && InlineText is not null)
            throw new InvalidOperationException($"The field '{Label}' was given InlineIcon and InlineText: its embedded button is a glyph or a text.");
        if (InlineIcon is not null && string.IsNullOrEmpty(InlineLabel))
            throw new InvalidOperationException($"The field '{Label}' was given the InlineIcon '{InlineIcon}' without an InlineLabel to name its button.");
        if (InlineText is not null && string.IsNullOrEmpty(InlineLabel))
            throw new InvalidOperationException($"The field '{Label}' was given the InlineText '{InlineText}' without an InlineLabel to name it.");
        // Revealable false is only meaningful on a password, so setting it elsewhere is treated as
        // a mistake.
        if (!Revealable && Type != TextFieldType.Password)
            throw new InvalidOperationException($"The field '{Label}' was given Revealable false and Type {Type}: "
                + "only a password has a button that shows it.");
        // Called on every parameter set; AskForTheMarks itself returns early when neither the
        // marks nor the text changed.
        AskForTheMarks(typed: false);
    }

    /// <summary>
    /// Asks the marks for the reading of <see cref="Value"/> when the marks or the text
    /// changed - spaced by the marks' own interval while typing, at once otherwise.
    /// </summary>
    void AskForTheMarks(bool typed)
    {
        if (!IsMarked || Marks is not { } marks)
        {
            _askedBy = null;
            _askedText = null;
            // Without marks shown, the remembered ask is forgotten so turning them back on asks
            // again even for the same text.
            _marksAsked?.Stop();
            return;
        }

        var text = Value ?? string.Empty;
        // Same marks object and same text means the reading asked for is already on its way or
        // laid.
        if (ReferenceEquals(marks, _askedBy) && string.Equals(text, _askedText, StringComparison.Ordinal)) return;
        if (_marksAsked is null || !ReferenceEquals(marks, _askedBy))
        {
            _marksAsked?.Dispose();
            // A new spacer is made only for a different marks object, since its interval belongs
            // to those marks.
            _marksAsked = new(Clock, marks.Interval, InvokeAsync, TakeTheMarks);
        }
        _askedBy = marks;
        _askedText = text;

        // Typing goes through the spacer at the marks' interval so each keystroke does not start a
        // find; a parameter change asks at once.
        if (typed) _marksAsked.Ask(cancellation => FieldMarks.FindAsync(marks, text, cancellation));
        else _ = _marksAsked.NowAsync(cancellation => FieldMarks.FindAsync(marks, text, cancellation));
    }

    /// <summary>
    /// Keeps what an ask laid, as long as it still matches <see cref="Value"/>; otherwise
    /// the carried reading stays drawn until the next ask.
    /// </summary>
    Task TakeTheMarks(FieldMarks found)
    {
        // A reading found for text typed over since is dropped; the carried reading stays until
        // the ask for the current text lands.
        if (!string.Equals(found.Text, Value ?? string.Empty, StringComparison.Ordinal)) return Task.CompletedTask;
        _marked = found;
        StateHasChanged();
        return Task.CompletedTask;
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Set on every render so DisposeAsync can tell that the watched input was drawn at least
        // once.
        _drawnOnce = true;
        // The script is called only when the setting changed since the last render, not on every
        // render.
        if (SelectsOnFocus != _selectingOnFocus)
        {
            _selectingOnFocus = SelectsOnFocus;
            // With no script module the remaining script steps are skipped for this render; they
            // are retried later since the remembered flag already changed only for the first step.
            if (!await _module.ImportAsync(Script)) return;
            await _module.CallAsync("selectOnFocus", _input, SelectsOnFocus);
        }
        var digitsOnly = Type == TextFieldType.Number;
        if (digitsOnly != _lettingOnlyDigitsIn)
        {
            _lettingOnlyDigitsIn = digitsOnly;
            if (!await _module.ImportAsync(Script)) return;
            await _module.CallAsync("digitsOnly", _input, digitsOnly);
        }
        // After disposal no script is reached from a late render.
        if (_module.Disposed) return;
        // Validation is followed while invalid, and once created also after the error clears, so
        // its tooltip is taken down.
        if (IsInvalid || _validation is not null) await Validation.FollowAsync(IsInvalid, _box, _tooltip, ValidationSide);
        await FollowMarksAsync();
        // Autofocus is left aside when SelectsWhenDrawn, which places the caret itself.
        if (firstRender && Autofocus && !SelectsWhenDrawn) await _input.FocusAsync();
    }

    async Task WatchAsync()
    {
        if (await _module.ImportAsync(Script)) await _module.CallAsync("selectWhenDrawn");
    }

    Task TypeAsync(string? text)
    {
        // A read-only field takes no typed text, even if an input event reaches it.
        if (IsReadOnly) return Task.CompletedTask;
        var typed = text ?? string.Empty;
        if (Type != TextFieldType.Number)
        {
            Value = typed;
            AskForTheMarks(typed: true);
            return ValueChanged.InvokeAsync(Value);
        }
        // Only ASCII digits stay: "1 2-3" becomes "123", and full-width or other script digits are
        // dropped too.
        var digits = AsciiDigits(typed);
        // A number field whose typed text keeps the same digits, e.g. "12a" over "12", raises no
        // change.
        if (digits == Value) return Task.CompletedTask;
        Value = digits;
        AskForTheMarks(typed: true);
        return ValueChanged.InvokeAsync(Value);
    }

    /// <summary>
    /// The value of a text entered in a <see cref="TextFieldType.Number">number field</see>: its
    /// ASCII digits, nothing else - every other character is dropped.
    /// </summary>
    static string AsciiDigits(string typed)
    {
        var builder = new System.Text.StringBuilder(typed.Length);
        foreach (var digit in typed)
            if (char.IsAsciiDigit(digit)) builder.Append(digit);
        return builder.ToString();
    }

    Task KeyAsync(KeyboardEventArgs key) => OnKeyDown.InvokeAsync(key);

    void Reveal() => _revealed = !_revealed;

    string InlineClass =>
        InlineText is not null ? "text-field-button text-field-inline text-field-inline-text" : "text-field-button text-field-inline";

    /// <summary>
    /// The button is also disabled in markup; this keeps a click that still arrives from raising
    /// OnInline.
    /// </summary>
    Task PressInlineAsync() =>
        Disabled || InlineUnavailable is not null ? Task.CompletedTask : OnInline.InvokeAsync();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "text-field " + States);
        builder.AddAttribute(2, Scope);

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "text-field-box");
        builder.AddAttribute(5, Scope);
        builder.AddElementReferenceCapture(6, box => _box = box);

        if (Rows is { } rows)
        {
            builder.OpenElement(7, "textarea");
            builder.AddMultipleAttributes(8, AdditionalAttributes);
            builder.AddAttribute(9, "id", InputId);
            builder.AddAttribute(10, "class", "text-field-input text-field-area");
            builder.AddAttribute(11, "rows", rows);
            builder.AddAttribute(12, "placeholder", Placeholder);
            // The text area takes Autocomplete as given; the list fallback to "off" applies to the
            // single-line input only.
            builder.AddAttribute(13, "autocomplete", Autocomplete);
            builder.AddAttribute(14, "spellcheck", SpellcheckAttribute);
            builder.AddAttribute(15, "disabled", Disabled);
            builder.AddAttribute(16, "readonly", IsReadOnly);
            builder.AddAttribute(17, "aria-readonly", IsReadOnly ? "true" : null);
            builder.AddAttribute(18, "aria-label", Label);
            builder.AddAttribute(19, "aria-invalid", IsInvalid ? "true" : null);
            builder.AddAttribute(20, "aria-describedby", DescribedBy);
            builder.AddAttribute(21, "data-selects-when-drawn", SelectsWhenDrawn);
            builder.AddAttribute(22, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, KeyAsync));
            builder.AddAttribute(23, "value", BindConverter.FormatValue(Value));
            builder.AddAttribute(24, "oninput", EventCallback.Factory.CreateBinder(this, TypeAsync, Value));
            // Lets the renderer take the value the browser already holds as current, so typing is
            // not overwritten by a stale render.
            builder.SetUpdatesAttributeName("value");
            builder.AddAttribute(25, Scope);
            builder.AddElementReferenceCapture(26, input => _input = input);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(27, "span");
            builder.AddAttribute(28, "class", LineClass);
            builder.AddAttribute(29, Scope);
            if (IsMarked)
            {
                builder.OpenElement(30, "span");
                builder.AddAttribute(31, "class", "text-field-marks");
                builder.AddAttribute(32, "aria-hidden", "true");
                builder.AddAttribute(33, Scope);
                builder.AddElementReferenceCapture(34, layer => _layer = layer);
                foreach (var piece in Pieces)
                {
                    if (piece.Index is { } index)
                    {
                        builder.OpenElement(35, "span");
                        builder.AddAttribute(36, "class", ToneClass(piece.Tone));
                        builder.AddAttribute(37, "data-mark", index);
                        builder.AddAttribute(38, Scope);
                        // Each marked span is captured by its mark index, which is how
                        // FollowMarksAsync finds the span a hint hangs from.
                        builder.AddElementReferenceCapture(39, span => _pieces[index] = span);
                        builder.AddContent(40, piece.Text);
                        builder.CloseElement();
                    }
                    else
                    {
                        builder.AddContent(41, piece.Text);
                    }
                }
                builder.CloseElement();
            }

            builder.OpenElement(42, "input");
            builder.AddMultipleAttributes(43, AdditionalAttributes);
            builder.AddAttribute(44, "id", InputId);
            builder.AddAttribute(45, "class", "text-field-input");
            builder.AddAttribute(46, "type", InputType);
            builder.AddAttribute(47, "inputmode", Type == TextFieldType.Number ? "numeric" : null);
            builder.AddAttribute(48, "placeholder", Placeholder);
            builder.AddAttribute(49, "role", Role);
            builder.AddAttribute(50, "autocomplete", AutocompleteToken);
            builder.AddAttribute(51, "spellcheck", SpellcheckAttribute);
            builder.AddAttribute(52, "disabled", Disabled);
            builder.AddAttribute(53, "readonly", IsReadOnly);
            builder.AddAttribute(54, "aria-readonly", IsReadOnly ? "true" : null);
            builder.AddAttribute(55, "aria-autocomplete", AutocompleteKind);
            builder.AddAttribute(56, "aria-expanded", Expanded);
            builder.AddAttribute(57, "aria-controls", CompletedFromList ? ListId : null);
            builder.AddAttribute(58, "aria-activedescendant", CompletedFromList ? ActiveOptionId : null);
            builder.AddAttribute(59, "aria-label", Label);
            builder.AddAttribute(60, "aria-invalid", IsInvalid ? "true" : null);
            builder.AddAttribute(61, "aria-describedby", DescribedBy);
            builder.AddAttribute(62, "data-selects-when-drawn", SelectsWhenDrawn);
            builder.AddAttribute(63, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, KeyAsync));
            builder.AddAttribute(64, "value", BindConverter.FormatValue(Value));
            builder.AddAttribute(65, "oninput", EventCallback.Factory.CreateBinder(this, TypeAsync, Value));
            builder.SetUpdatesAttributeName("value");
            builder.AddAttribute(66, Scope);
            builder.AddElementReferenceCapture(67, input => _input = input);
            builder.CloseElement();
            builder.CloseElement();
        }

        if (Type == TextFieldType.Password && Revealable)
        {
            builder.OpenElement(68, "button");
            builder.AddAttribute(69, "type", "button");
            builder.AddAttribute(70, "class", "text-field-button text-field-reveal");
            builder.AddAttribute(71, "aria-label", (_revealed ? Text["TextField_HidePassword"] : Text["TextField_ShowPassword"]).Value);
            builder.AddAttribute(72, "aria-pressed", _revealed ? "true" : "false");
            builder.AddAttribute(73, "disabled", Disabled);
            builder.AddAttribute(74, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Reveal));
            builder.AddAttribute(75, Scope);
            builder.OpenComponent<Icon>(76);
            builder.AddComponentParameter(77, "Name", _revealed ? "general/hide" : "general/show");
            builder.CloseComponent();
            builder.CloseElement();
        }

        if (InlineIcon is not null || InlineText is not null)
        {
            RenderFragment<TooltipTarget> inlineButton = target => inner =>
            {
                inner.OpenElement(83, "button");
                inner.AddAttribute(84, "type", "button");
                inner.AddAttribute(85, "class", InlineClass);
                inner.AddAttribute(86, "aria-label", InlineLabel);
                inner.AddAttribute(87, "aria-description", InlineUnavailable);
                inner.AddAttribute(88, "aria-describedby", target.DescribedBy);
                inner.AddAttribute(89, "disabled", Disabled || InlineUnavailable is not null);
                inner.AddAttribute(90, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PressInlineAsync));
                inner.AddAttribute(91, Scope);
                if (InlineText is not null)
                {
                    inner.AddContent(92, InlineText);
                }
                else
                {
                    inner.OpenComponent<Icon>(93);
                    inner.AddComponentParameter(94, "Name", InlineIcon);
                    inner.CloseComponent();
                }
                inner.CloseElement();
            };

            builder.OpenComponent<Tooltip>(78);
            builder.AddComponentParameter(79, "Text", InlineLabel);
            builder.AddComponentParameter(80, "Detail", InlineUnavailable);
            builder.AddComponentParameter(81, "Placement", TooltipPlacement.BelowEnd);
            builder.AddAttribute(82, "ChildContent", inlineButton);
            builder.CloseComponent();
        }

        if (_hint is { } hint)
        {
            builder.OpenElement(95, "div");
            builder.AddAttribute(96, "class", "text-field-mark-hint");
            builder.AddAttribute(97, "role", "tooltip");
            // A manual popover is shown and placed by the tooltip script, not by the browser's
            // light dismiss.
            builder.AddAttribute(98, "popover", "manual");
            builder.AddAttribute(99, "onmouseenter", EventCallback.Factory.Create<MouseEventArgs>(this, EnterHint));
            builder.AddAttribute(100, "onmouseleave", EventCallback.Factory.Create<MouseEventArgs>(this, LeaveHint));
            builder.AddAttribute(101, Scope);
            builder.AddElementReferenceCapture(102, box => _hintBox = box);

            builder.OpenElement(103, "span");
            builder.AddAttribute(104, "class", "text-field-mark-hint-title");
            builder.AddAttribute(105, Scope);
            builder.AddContent(106, hint.Title);
            builder.CloseElement();

            foreach (var line in hint.Lines)
            {
                builder.OpenElement(107, "span");
                builder.AddAttribute(108, "class", line.Monospace ? "text-field-mark-hint-line text-field-mark-hint-mono" : "text-field-mark-hint-line");
                builder.AddAttribute(109, Scope);
                builder.AddContent(110, line.Text);
                builder.CloseElement();
            }

            if (hint.Action is { } action)
            {
                builder.OpenElement(111, "span");
                builder.AddAttribute(112, "class", "text-field-mark-hint-action");
                builder.AddAttribute(113, Scope);
                builder.OpenComponent<Link>(114);
                builder.AddComponentParameter(115, "Label", action.Label);
                builder.AddComponentParameter(116, "OnClick", EventCallback.Factory.Create(this, action.OnClick));
                builder.CloseComponent();
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        if (IsInvalid)
        {
            builder.OpenElement(117, "span");
            builder.AddAttribute(118, "id", ErrorId);
            builder.AddAttribute(119, "class", "text-field-validation");
            builder.AddAttribute(120, "role", "tooltip");
            builder.AddAttribute(121, Scope);
            builder.AddElementReferenceCapture(122, tooltip => _tooltip = tooltip);
            builder.AddContent(123, Error);
            builder.CloseElement();
        }
        builder.CloseElement();

        if (Hint is not null)
        {
            builder.OpenComponent<Feedback.Hint>(124);
            builder.AddComponentParameter(125, "Text", Hint);
            builder.AddComponentParameter(126, "id", HintId);
            builder.CloseComponent();
        }
        builder.CloseElement();
    }
}
