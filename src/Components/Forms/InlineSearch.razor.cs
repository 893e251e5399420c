using Jalronor.Sdk.Ui.Primitives.Actions;
using Jalronor.Sdk.Ui.Primitives.Feedback;
using Jalronor.Sdk.Ui.Primitives.Inputs;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;

namespace Jalronor.Sdk.Ui.Components.Forms;

/// <summary>Finds text: a typed query, the options, and the stepping laid out inline rather than offered by a dialog.</summary>
public sealed class InlineSearch : ComponentBase, IAsyncDisposable
{
    internal const string TheModule = "./_content/Jalronor.Sdk.Ui/Components/Forms/InlineSearch.js";
    private static readonly KeyShortcut[] PreviousKeys =
    [
        new() { Key = "Enter", Shift = true },
        new() { Key = "F3", Shift = true }
    ];
    private static readonly KeyShortcut[] NextKeys =
    [
        new() { Key = "Enter" },
        new() { Key = "F3" }
    ];
    private static readonly KeyShortcut CloseKey = new() { Key = "Escape" };
    private static readonly KeyShortcut UndoKey = new() { Key = "Z", Command = true };

    private ElementReference _root;
    private SearchField? _field;
    private Task? _keeping;
    private IJSObjectReference? _module;
    private DotNetObjectReference<InlineSearch>? _self;
    private bool _disposed;
    private string? _previousShortcut;
    private string? _nextShortcut;

    [Parameter, EditorRequired] public required SearchQuery Query { get; set; }
    [Parameter] public EventCallback<SearchQuery> QueryChanged { get; set; }
    [Parameter] public int? Total { get; set; }
    [Parameter] public int Current { get; set; }

    /// <summary>True when the search has nowhere to go, so the field says so.</summary>
    [Parameter] public bool Invalid { get; set; }

    /// <summary>Raised to go on, also by enter in the field. Supplying it is what offers the stepping.</summary>
    [Parameter] public EventCallback OnNext { get; set; }
    [Parameter] public EventCallback OnPrevious { get; set; }

    /// <summary>Whether hits away from the view the user is working with are found at all. Supplying
    /// <see cref="FilteredChanged"/> is what offers the toggle.</summary>
    [Parameter] public bool Filtered { get; set; }
    [Parameter] public EventCallback<bool> FilteredChanged { get; set; }

    /// <summary>Raised to close the search with escape, written into its button too. Supplying it is what
    /// offers the closing.</summary>
    [Parameter] public EventCallback OnClose { get; set; }

    /// <summary>Whether the replacement row is open. Supplying <see cref="ReplacingChanged"/> is what
    /// offers the expanding chevron.</summary>
    [Parameter] public bool Replacing { get; set; }
    [Parameter] public EventCallback<bool> ReplacingChanged { get; set; }

    /// <summary>What the replacement row writes in.</summary>
    [Parameter]
    public string Replacement { get; set; } = string.Empty;
    [Parameter] public EventCallback<string> ReplacementChanged { get; set; }

    [Parameter] public bool PreserveCase { get; set; }
    [Parameter] public EventCallback<bool> PreserveCaseChanged { get; set; }

    /// <summary>Raised to replace the current occurrence, by the Replace button or by enter in the
    /// replacement field.</summary>
    [Parameter] public EventCallback OnReplace { get; set; }

    /// <summary>Raised to write the replacement into every found occurrence.</summary>
    [Parameter] public EventCallback OnReplaceAll { get; set; }

    /// <summary>How many occurrences the last replacing pass wrote. Supplying it makes the count tell
    /// that instead of the results.</summary>
    [Parameter] public int? Replaced { get; set; }

    /// <summary>Raised to take the current occurrence out of the results, or to bring it back. Supplying
    /// it is what offers the button.</summary>
    [Parameter] public EventCallback OnExclude { get; set; }

    /// <summary>Whether the current occurrence is among the excluded, so the button offers to bring it
    /// back instead.</summary>
    [Parameter] public bool CurrentExcluded { get; set; }

    /// <summary>How many occurrences the exclusions take out of the results, counted on their own to head
    /// the results up next to the total.</summary>
    [Parameter] public int Excluded { get; set; }

    /// <summary>Raised to take back the last replacing pass, written with the undo shortcut. Supplying it
    /// is what offers the take-back once something was replaced.</summary>
    [Parameter] public EventCallback OnUndo { get; set; }

    /// <summary>Whether the fields take several lines, passed on to both of them.</summary>
    [Parameter] public bool Multiline { get; set; }

    [Inject] private IStringLocalizer<InlineSearch> Text { get; set; } = default!;
    [Inject] private Keyboard Keys { get; set; } = default!;
    [Inject] private IJSRuntime Script { get; set; } = default!;

    private bool Steps => OnNext.HasDelegate || OnPrevious.HasDelegate;
    private bool Closes => OnClose.HasDelegate;
    private bool Replaces => ReplacingChanged.HasDelegate;
    private bool IsReplacing => Replaces && Replacing;
    /// <summary>
    /// An empty result only marks the field invalid when there is a query and no replacing pass;
    /// after replacing every occurrence Total drops to 0, but that is success, not a miss.
    /// </summary>
    private bool IsInvalid => Invalid || Total == 0 && Replaced is null && !string.IsNullOrEmpty(Query.Text);

    /// <summary>True when the take-back is offered and a pass is to take back, so the link shows.</summary>
    private bool Undoes => OnUndo.HasDelegate && Replaced is > 0;

    /// <summary>What the count shows: the results or the replaced, with how many are excluded. Null while
    /// there is nothing to show.</summary>
    private string? Counted => (Found, Replaced, Excluded) switch
    {
        (null, _, _) => null,
        (var found, not null, _) => found,
        (var found, _, 1) => Text["InlineSearch_OneExcluded", found!].Value,
        (var found, _, > 1) => Text["InlineSearch_Excluded", found!, Excluded].Value,
        (var found, _, _) => found
    };

    /// <summary>
    /// Replaced is checked before Total, so after a replacing pass the count reads e.g. "3
    /// replaced" even while Total is null or zero; only with no pass does a null Total hide the
    /// count.
    /// </summary>
    private string? Found => (Total, Current, Replaced) switch
    {
        (_, _, 1) => Text["InlineSearch_OneReplaced"].Value,
        (_, _, int replaced) => Text["InlineSearch_Replaced", replaced].Value,
        (null, _, _) => null,
        _ when Invalid || string.IsNullOrEmpty(Query.Text) => null,
        (0, _, _) => Text["InlineSearch_NoResults"].Value,
        (1, 0, _) => Text["InlineSearch_OneResult"].Value,
        (int total, 0, _) => Text["InlineSearch_Results", total].Value,
        (int total, var current, _) => Text["InlineSearch_Position", current, total].Value
    };

    /// <summary>Puts the caret in the field — bringing the search to hand — with whatever is pre-filled
    /// selected so typing replaces it.</summary>
    public ValueTask FocusAsync() => _field is null
        ? ValueTask.CompletedTask
        : string.IsNullOrEmpty(Query.Text) ? _field.FocusAsync() : _field.SelectAsync();

    /// <summary>Called from the script to close the search.</summary>
    [JSInvokable("Close")]
    public Task CloseAsync() => InvokeAsync(() => OnClose.InvokeAsync());

    /// <summary>Stops listening and frees the script.</summary>
    public async ValueTask DisposeAsync()
    {
        // Set first so a KeepAsync still awaiting its import sees it and lets the module go
        // itself, and a failing render no longer rethrows.
        _disposed = true;

        try
        {
            await ScriptModules.LetGoAsync(_module, "release", _root);
        }
        finally
        {
            // Freed even if letting the module go throws, so the script can no longer call Close
            // on this component.
            _self?.Dispose();
        }
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // The task is cached so every render awaits the one attempt to load and attach the script,
        // rather than importing the module and calling keep again each time.
        var keeping = _keeping ?? (_keeping = KeepAsync());

        try
        {
            // Renders after the first await the already finished task, so they return at once.
            await keeping;
        }
        catch when (ReferenceEquals(_keeping, keeping))
        {
            // Forget the failed attempt so the next render tries again; once disposed, the failure no longer matters.
            _keeping = null;

            // A failure after dispose is swallowed, since the component is gone and the script
            // import or call may fail because of it.
            if (!_disposed)
            {
                throw;
            }
        }
    }

    private async Task KeepAsync()
    {
        // The module is kept across attempts, so a retry after keep failed reuses it instead of
        // importing again.
        _module ??= await Script.InvokeAsync<IJSObjectReference>("import", TheModule);

        // Dispose can run while the import is still pending; the freshly loaded module is then let
        // go here, because DisposeAsync already saw it as null.
        if (_disposed)
        {
            await ScriptModules.LetGoAsync(_module, null);
            return;
        }

        // The reference is created once and reused, so a retried keep hands the script the same
        // object that DisposeAsync later frees.
        _self ??= DotNetObjectReference.Create(this);
        await _module.InvokeVoidAsync("keep", _root, _self);
    }

    /// <summary>
    /// The written shortcuts are worked out once and cached, since the key lists are fixed; only a
    /// null result is worked out again.
    /// </summary>
    private string? PreviousShortcut => _previousShortcut ??= WriteTheKeys(PreviousKeys);
    private string? NextShortcut => _nextShortcut ??= WriteTheKeys(NextKeys);

    /// <summary>
    /// Each shortcut is written by the keyboard service and the list is joined into one text, e.g.
    /// the two next keys give the enter and F3 shortcuts as one hint.
    /// </summary>
    private string? WriteTheKeys(KeyShortcut[] keys)
    {
        var written = new string[keys.Length];

        for (var i = 0; i < keys.Length; i++)
        {
            written[i] = Keys.Write(keys[i]);
        }

        return Words.Join(written);
    }

    /// <summary>
    /// The query is a record, so each change raises a copy with just that part changed and leaves
    /// the parent's instance as it was.
    /// </summary>
    private Task TypeAsync(string text) => QueryChanged.InvokeAsync(Query with { Text = text });
    private Task MatchCaseAsync(bool on) => QueryChanged.InvokeAsync(Query with { MatchCase = on });
    private Task RegexAsync(bool on) => QueryChanged.InvokeAsync(Query with { Regex = on });

    private Task ToggleFilterAsync() => FilteredChanged.InvokeAsync(!Filtered);

    private Task ToggleReplacingAsync() => ReplacingChanged.InvokeAsync(!Replacing);

    /// <summary>Lets enter in the replacement field act like the button beside it.</summary>
    private Task ReplacementKeyAsync(KeyboardEventArgs key) => key.Key is "Enter"
        ? OnReplace.InvokeAsync()
        : Task.CompletedTask;

    /// <summary>Lets enter move along the results, as the stepping buttons do.</summary>
    private Task FieldKeyAsync(KeyboardEventArgs? key) => key?.Key is not "Enter"
        ? Task.CompletedTask
        : key.ShiftKey
            ? OnPrevious.InvokeAsync()
            : OnNext.InvokeAsync();

    /// <summary>Reacts to escape and to the stepping keys anywhere inside the search.</summary>
    private Task KeyAsync(KeyboardEventArgs key) => (key.Key, Keys.OccurrenceStep(key)) switch
    {
        ("Escape", _) => OnClose.InvokeAsync(),
        (_, -1) => OnPrevious.InvokeAsync(),
        (_, 1) => OnNext.InvokeAsync(),
        _ => Task.CompletedTask
    };

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        // The extra class is null when not replacing, which leaves a trailing space in the class
        // text.
        builder.AddAttribute(1, "class", "inline-search " + (IsReplacing ? "inline-search-replacing" : null));
        builder.AddAttribute(2, "role", "search");
        builder.AddAttribute(3, "aria-label", Text["InlineSearch_Label"].Value);
        // These flags tell the script whether stepping and closing are offered, since unset
        // callbacks make those keys do nothing here.
        builder.AddAttribute(4, "data-steps", Steps ? "true" : "false");
        builder.AddAttribute(5, "data-closes", Closes ? "true" : "false");
        builder.AddAttribute(6, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, KeyAsync));
        // The root is captured so the script can attach to it in keep and release it on dispose.
        builder.AddElementReferenceCapture(8, element => _root = element);
        if (Replaces)
        {
            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "inline-search-expand");
            builder.OpenComponent<ToolbarButton>(12);
            builder.AddComponentParameter(13, "Icon", Replacing ? "general/chevronDown" : "general/chevronRight");
            builder.AddComponentParameter(14, "Label", Text["InlineSearch_ToggleReplace"].Value);
            builder.AddComponentParameter(15, "Expanded", Replacing);
            builder.AddComponentParameter(16, "OnClick", EventCallback.Factory.Create(this, ToggleReplacingAsync));
            builder.CloseComponent();
            builder.CloseElement();
        }
        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "inline-search-field " + (IsInvalid ? "inline-search-field-invalid" : null));
        builder.OpenComponent<SearchField>(20);
        builder.AddComponentParameter(21, "Variant", SearchFieldVariant.Toolbar);
        builder.AddComponentParameter(22, "Label", Text["InlineSearch_Label"].Value);
        builder.AddComponentParameter(23, "Placeholder", Text["InlineSearch_Label"].Value);
        builder.AddComponentParameter(24, "Value", Query.Text);
        builder.AddComponentParameter(25, "ValueChanged", EventCallback.Factory.Create<string>(this, TypeAsync));
        builder.AddComponentParameter(26, "MatchCase", Query.MatchCase);
        builder.AddComponentParameter(27, "MatchCaseChanged", EventCallback.Factory.Create<bool>(this, MatchCaseAsync));
        builder.AddComponentParameter(28, "Regex", Query.Regex);
        builder.AddComponentParameter(29, "RegexChanged", EventCallback.Factory.Create<bool>(this, RegexAsync));
        builder.AddComponentParameter(30, "Invalid", IsInvalid);
        builder.AddComponentParameter(31, "Multiline", Multiline);
        builder.AddComponentParameter(32, "OnKeyDown", EventCallback.Factory.Create<KeyboardEventArgs>(this, FieldKeyAsync));
        // Captured so FocusAsync can reach the field; it stays null until the first render, and
        // FocusAsync then does nothing.
        builder.AddComponentReferenceCapture(33, component => _field = (SearchField)component);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(34, "\n    ");
        builder.OpenElement(35, "div");
        builder.AddAttribute(36, "class", "inline-search-controls");
        builder.OpenElement(38, "span");
        // The count stays in the page while hidden so the live region exists before its first text
        // arrives and that text is announced.
        builder.AddAttribute(39, "class", "inline-search-count " + (Counted is null ? "visually-hidden" : null));
        builder.AddAttribute(40, "aria-live", "polite");
        builder.AddContent(42, Counted);
        builder.CloseElement();
        // The undo link is shown beside the count too, so it stays reachable when the replacement
        // row is closed.
        if (Undoes)
        {
            builder.AddContent(43, UndoLink);
        }
        builder.OpenElement(44, "div");
        builder.AddAttribute(45, "class", "inline-search-steps");
        // The stepping buttons are shown only when a callback offers the stepping.
        if (Steps)
        {
            builder.OpenComponent<ToolbarButton>(47);
            builder.AddComponentParameter(48, "Icon", "general/up");
            builder.AddComponentParameter(49, "Label", Text["InlineSearch_Previous"].Value);
            builder.AddComponentParameter(50, "Shortcut", PreviousShortcut);
            builder.AddComponentParameter(51, "OnClick", EventCallback.Factory.Create(this, OnPrevious));
            builder.CloseComponent();
            builder.AddMarkupContent(52, "\n            ");
            builder.OpenComponent<ToolbarButton>(53);
            builder.AddComponentParameter(54, "Icon", "general/down");
            builder.AddComponentParameter(55, "Label", Text["InlineSearch_Next"].Value);
            builder.AddComponentParameter(56, "Shortcut", NextShortcut);
            builder.AddComponentParameter(57, "OnClick", EventCallback.Factory.Create(this, OnNext));
            builder.CloseComponent();
        }
        if (FilteredChanged.HasDelegate)
        {
            builder.OpenComponent<ToolbarButton>(58);
            builder.AddComponentParameter(59, "Icon", "general/filter");
            builder.AddComponentParameter(60, "Label", Text["InlineSearch_Filter"].Value);
            builder.AddComponentParameter(61, "Toggled", Filtered);
            builder.AddComponentParameter(62, "OnClick", EventCallback.Factory.Create(this, ToggleFilterAsync));
            builder.CloseComponent();
        }
        builder.CloseElement();
        builder.CloseElement();
        if (Closes)
        {
            builder.OpenElement(63, "div");
            builder.AddAttribute(64, "class", "inline-search-close");
            builder.OpenComponent<ToolbarButton>(66);
            builder.AddComponentParameter(67, "Icon", "general/close");
            builder.AddComponentParameter(68, "Label", Text["InlineSearch_Close"].Value);
            builder.AddComponentParameter(69, "Shortcut", Keys.Write(CloseKey));
            builder.AddComponentParameter(70, "OnClick", EventCallback.Factory.Create(this, OnClose));
            builder.CloseComponent();
            builder.CloseElement();
        }
        // The replacement row needs both the toggle callback and Replacing, so a parent that only
        // sets Replacing shows nothing.
        if (IsReplacing)
        {
            builder.OpenElement(71, "div");
            builder.AddAttribute(72, "class", "inline-search-replace");
            builder.OpenElement(74, "div");
            builder.AddAttribute(75, "class", "inline-search-field");
            builder.OpenComponent<SearchField>(77);
            builder.AddComponentParameter(78, "Variant", SearchFieldVariant.Toolbar);
            builder.AddComponentParameter(79, "Label", Text["InlineSearch_Replacement"].Value);
            builder.AddComponentParameter(80, "Placeholder", Text["InlineSearch_Replacement"].Value);
            builder.AddComponentParameter(81, "Value", Replacement);
            // The parent's callbacks are passed straight through, so this component keeps no copy
            // of the replacement or its case option.
            builder.AddComponentParameter(82, "ValueChanged", EventCallback.Factory.Create<string>(this, ReplacementChanged));
            builder.AddComponentParameter(83, "PreserveCase", PreserveCase);
            builder.AddComponentParameter(84, "PreserveCaseChanged", EventCallback.Factory.Create<bool>(this, PreserveCaseChanged));
            builder.AddComponentParameter(85, "Multiline", Multiline);
            builder.AddComponentParameter(86, "OnKeyDown", EventCallback.Factory.Create<KeyboardEventArgs>(this, ReplacementKeyAsync));
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(87, "\n            ");
            builder.OpenElement(88, "div");
            builder.AddAttribute(89, "class", "inline-search-replace-actions");
            builder.OpenComponent<Button>(91);
            builder.AddComponentParameter(92, "Label", Text["InlineSearch_Replace"].Value);
            builder.AddComponentParameter(93, "Slim", true);
            builder.AddComponentParameter(94, "OnClick", EventCallback.Factory.Create(this, OnReplace));
            builder.CloseComponent();
            builder.AddMarkupContent(95, "\n                ");
            builder.OpenComponent<Button>(96);
            builder.AddComponentParameter(97, "Label", Text["InlineSearch_ReplaceAll"].Value);
            builder.AddComponentParameter(98, "Slim", true);
            builder.AddComponentParameter(99, "OnClick", EventCallback.Factory.Create(this, OnReplaceAll));
            builder.CloseComponent();
            if (OnExclude.HasDelegate)
            {
                builder.OpenComponent<Button>(100);
                // The one button swaps its label by whether the current occurrence is excluded;
                // both ways it raises the same callback.
                builder.AddComponentParameter(101, "Label", Text[CurrentExcluded ? "InlineSearch_Include" : "InlineSearch_Exclude"].Value);
                builder.AddComponentParameter(102, "Slim", true);
                builder.AddComponentParameter(103, "OnClick", EventCallback.Factory.Create(this, OnExclude));
                builder.CloseComponent();
            }
            // The same link is shown again in the actions row; its fixed sequence numbers are
            // fine, as each use renders in its own fragment.
            if (Undoes)
            {
                builder.AddContent(104, UndoLink);
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>The link that takes the last replacing pass back, with a tooltip telling its shortcut.</summary>
    private RenderFragment UndoLink => builder =>
    {
        builder.OpenElement(105, "span");
        builder.AddAttribute(106, "class", "inline-search-undo");
        builder.OpenComponent<Tooltip>(108);
        builder.AddComponentParameter(109, "Text", Text["InlineSearch_UndoHint", Keys.Write(UndoKey)].Value);
        // The tooltip hands over its target so the link can point aria-describedby at the tooltip
        // text, and screen readers then read the shortcut.
        builder.AddAttribute(110, "ChildContent", (RenderFragment<TooltipTarget>)(target => content =>
        {
            content.OpenComponent<Link>(111);
            content.AddComponentParameter(112, "Label", Text["InlineSearch_Undo"].Value);
            content.AddComponentParameter(113, "OnClick", EventCallback.Factory.Create(this, OnUndo));
            content.AddComponentParameter(114, "aria-describedby", target.DescribedBy);
            content.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseElement();
    };
}
