using Jalronor.Sdk.Ui.Components.Shell;
using Jalronor.Sdk.Ui.Primitives.Feedback;
using Jalronor.Sdk.Ui.Primitives.Icons;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;


namespace Jalronor.Sdk.Ui.Primitives.Inputs;


/// <summary>
/// A field for typing the text the application searches for.
/// </summary>
/// <remarks>
/// <para>
/// A magnifying glass leads the box, the placeholder says what it is for, and once text is in it a mark
/// throws the text away. Escape does the same, unless <see cref="OnKeyDown"/> is listened to and takes the
/// key first. <i>Match Case</i>, <i>Regular Expression</i> and <i>Preserve Case</i> appear as toggles only
/// when their change is listened to.
/// </para>
/// <para>
/// <see cref="Multiline"/> holds the text across several lines, the box growing up to
/// <see cref="MostLines"/> rows. The script of <c>TextField.js</c> breaks the line on
/// Cmd+Shift+Enter.
/// </para>
/// </remarks>
public sealed partial class SearchField : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// This is the highest value the textarea's rows attribute takes; text with more lines than
    /// this scrolls.
    /// </summary>
    private const int MostLines = 5;

    private static readonly KeyShortcut LineBreakKey = new KeyShortcut { Key = "Enter", Command = true, Shift = true };

    private readonly ScriptModule _module = new ScriptModule { Path = "./_content/Jalronor.Sdk.Ui/Primitives/Inputs/TextField.js" };

    private ElementReference _input;
    private ElementReference _newLine;
    private bool _breaking;
    private string? _rowsOf;
    private int _rows = 1;


    /// <summary>The text searched for.</summary>
    [Parameter]
    public string? Value { get; set; }


    /// <summary>Raised with every change of <see cref="Value"/>.</summary>
    [Parameter]
    public EventCallback<string?> ValueChanged { get; set; }


    /// <summary>A word or two of what this field searches for, its accessible name.</summary>
    [Parameter, EditorRequired]
    public required string Label { get; set; }


    /// <summary>A word or two of what this field searches for, while <see cref="Value"/> is empty.</summary>
    [Parameter]
    public string? Placeholder { get; set; }


    /// <summary>
    /// Whether the field holds the string across several lines rather than one, breaking a line on
    /// Cmd+Shift+Enter.
    /// </summary>
    [Parameter]
    public bool Multiline { get; set; }


    /// <summary>The look of the field; <see cref="SearchFieldVariant.Toolbar"/> on a task bar.</summary>
    [Parameter]
    public SearchFieldVariant Variant { get; set; }


    /// <summary>Whether the search is of text of the same case.</summary>
    [Parameter]
    public bool MatchCase { get; set; }


    /// <summary>Raised with every change of <see cref="MatchCase"/>.</summary>
    [Parameter]
    public EventCallback<bool> MatchCaseChanged { get; set; }


    /// <summary>Whether the search is of a regular expression rather than the text itself.</summary>
    [Parameter]
    public bool Regex { get; set; }


    /// <summary>Raised with every change of <see cref="Regex"/>.</summary>
    [Parameter]
    public EventCallback<bool> RegexChanged { get; set; }


    /// <summary>Whether the search preserves case.</summary>
    [Parameter]
    public bool PreserveCase { get; set; }


    /// <summary>Raised with every change of <see cref="PreserveCase"/>.</summary>
    [Parameter]
    public EventCallback<bool> PreserveCaseChanged { get; set; }


    /// <summary>
    /// Whether the text is invalid; the box is then marked with <c>aria-invalid</c> and the field with a
    /// class of its own.
    /// </summary>
    [Parameter]
    public bool Invalid { get; set; }


    /// <summary>
    /// Forwarded to the box's <c>aria-controls</c>: a suggestion list below is not the field's, so it lives
    /// outside it and the box is tied to it by reference instead.
    /// </summary>
    [Parameter]
    public string? ListId { get; set; }


    /// <summary>Forwarded to its <c>aria-activedescendant</c>: the suggestion the user is being shown.</summary>
    [Parameter]
    public string? ActiveOptionId { get; set; }


    /// <summary>Forwarded to its <c>aria-describedby</c>, for a word or two under it.</summary>
    [Parameter]
    public string? DescribedBy { get; set; }


    /// <summary>Raised with a key pressed in the box, ahead of Escape clearing it.</summary>
    [Parameter]
    public EventCallback<KeyboardEventArgs> OnKeyDown { get; set; }


    /// <summary>Further attributes, applied to the box.</summary>
    [Parameter(CaptureUnmatchedValues = true)]
    public IReadOnlyDictionary<string, object>? AdditionalAttributes { get; set; }


    [Inject]
    private IStringLocalizer<SearchField> Text { get; set; } = default!;

    [Inject]
    private IJSRuntime Script { get; set; } = default!;

    [Inject]
    private Keyboard Keys { get; set; } = default!;


    /// <summary>The pieces of the field's state, in CSS class form.</summary>
    internal string States
    {
        get
        {
            // The toolbar variant puts its own class first; the multiline and invalid classes are
            // added in the same order as for the default look.
            if (Variant == SearchFieldVariant.Toolbar)
            {
                return Multiline ? (Invalid ? "search-field-toolbar search-field-multiline search-field-invalid" : "search-field-toolbar search-field-multiline")
                                 : (Invalid ? "search-field-toolbar search-field-invalid" : "search-field-toolbar");
            }

            // The default look with no flags gives an empty string, so only the base class stays
            // on the outer span.
            return Multiline ? (Invalid ? "search-field-multiline search-field-invalid" : "search-field-multiline")
                             : (Invalid ? "search-field-invalid" : "");
        }
    }


    /// <summary>The page header around it, when the page has one.</summary>
    /// <remarks>
    /// On the page header the field takes the header's classes and its clear mark is tinted.
    /// </remarks>
    [CascadingParameter]
    private OnTheHeader? Header { get; set; }


    /// <summary>
    /// Null here makes Razor add nothing to the class list when the field isn't on the header.
    /// </summary>
    private string? OnTheHeaderClasses => OnTheHeader ? "search-field-on-header header-glyph" : null;


    /// <summary>
    /// A missing cascade and On being false are treated the same.
    /// </summary>
    private bool OnTheHeader => Header?.On is true;


    /// <summary>
    /// The actions strip is rendered only when it would hold something: the clear mark, the
    /// new-line button, or at least one toggle whose change is listened to.
    /// </summary>
    private bool HasActions
        => !string.IsNullOrEmpty(Value) || Multiline
        || MatchCaseChanged.HasDelegate || RegexChanged.HasDelegate || PreserveCaseChanged.HasDelegate;


    /// <summary>How many lines the box holds – one per line of <see cref="Value"/>, up to <see cref="MostLines"/>.</summary>
    private int Rows
    {
        get
        {
            var value = Value ?? string.Empty;

            // Rows is read on every render. Recounting only when Value is a different string
            // instance means an unchanged value costs one reference check. Null and empty both map
            // to string.Empty, so they share one cached count.
            if (!ReferenceEquals(value, _rowsOf))
            {
                _rowsOf = value;
                _rows = LinesUpTo(value, MostLines);
            }

            return _rows;
        }
    }


    /// <summary>How many lines <paramref name="text"/> holds, at most <paramref name="most"/> of them.</summary>
    /// <remarks>
    /// Counted only as far as <paramref name="most"/>, so a long text is not walked to its end.
    /// </remarks>
    private static int LinesUpTo(string text, int most)
    {
        var count = 1;
        var at = 0;

        // The count starts at one, because text with no '\n' is still one line. The loop stops at
        // most, so "a\nb\nc\nd\ne\nf" with most 5 gives 5, not 6.
        while (count < most && (at = text.IndexOf('\n', at)) >= 0)
        {
            count++;
            // This steps past the newline just found; otherwise IndexOf would find the same '\n'
            // again and the loop would never end.
            at++;
        }

        return count;
    }


    /// <summary>Moves the keyboard focus to the box.</summary>
    public ValueTask FocusAsync() => _input.FocusAsync();


    /// <summary>Moves the keyboard focus to the box and selects what is in it, so the next character replaces it.</summary>
    public async ValueTask SelectAsync()
    {
        // The select call is made only when the script module imports; if it doesn't, nothing
        // happens, not even a focus move.
        if (await _module.ImportAsync(Script))
        {
            await _module.CallAsync("select", _input);
        }
    }


    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Only a multiline box needs the line-break script. Clearing _breaking when Multiline is
        // off means that turning it back on later, which renders a new textarea, hooks the script
        // up again.
        if (!Multiline) { _breaking = false; return; }
        // The script is wired once per stretch of multiline rendering. Without this guard every
        // render would call "multiline" again on the same elements.
        if (_breaking) { return; }

        // This is set before the await, so a render that finishes while the import is still
        // pending returns above and doesn't start a second call.
        _breaking = true;

        if (await _module.ImportAsync(Script))
        {
            await _module.CallAsync("multiline", _input, _newLine, Keys.ForScripts);
        }
    }


    /// <summary>
    /// Disposing releases the script module imported for select and multiline.
    /// </summary>
    public ValueTask DisposeAsync() => _module.DisposeAsync();


    private Task TypeAsync(string? text)
    {
        // A null from the binding is stored as empty, so ValueChanged never reports null from
        // typing.
        Value = text ?? string.Empty;
        return ValueChanged.InvokeAsync(Value);
    }


    /// <summary>
    /// The order of these arms matters. The line-break shortcut is left to the script, and if
    /// OnKeyDown has a delegate it gets every key, Escape included, so Escape clears the box only
    /// when nobody listens.
    /// </summary>
    private Task KeyAsync(KeyboardEventArgs key) => key switch
    {
        _ when Multiline && Keys.BreaksTheLine(key) => Task.CompletedTask,
        _ when OnKeyDown.HasDelegate => OnKeyDown.InvokeAsync(key),
        { Key: "Escape" } when !string.IsNullOrEmpty(Value) => EmptyAsync(),
        _ => Task.CompletedTask
    };


    /// <summary>Flips <see cref="MatchCase"/> and tells the owner.</summary>
    private Task ToggleMatchCaseAsync() { MatchCase = !MatchCase; return MatchCaseChanged.InvokeAsync(MatchCase); }


    private Task ToggleRegexAsync() { Regex = !Regex; return RegexChanged.InvokeAsync(Regex); }


    private Task TogglePreserveCaseAsync() { PreserveCase = !PreserveCase; return PreserveCaseChanged.InvokeAsync(PreserveCase); }


    /// <summary>Puts the keyboard focus in the box when its magnifying glass is clicked, as clicking the text would.</summary>
    private Task FocusFromTheGlyphAsync() => _input.FocusAsync().AsTask();


    /// <summary>
    /// Focus goes back to the box after the clear button is used, because the button has tabindex
    /// -1 and otherwise keyboard focus would be stranded.
    /// </summary>
    private async Task ClearAsync()
    {
        await EmptyAsync();
        await _input.FocusAsync();
    }


    /// <summary>
    /// Escape uses this without moving focus, since focus is already in the box.
    /// </summary>
    private Task EmptyAsync()
    {
        Value = string.Empty;
        return ValueChanged.InvokeAsync(Value);
    }
}
