/*
 * Draws a dropdown's option list and steps its cursor. OptionList draws a dismissing backdrop and
 * a listbox, and hands Virtualize a Places list of indices; each visible index becomes an
 * OptionLine, which reports hover and click back through delegates that OptionList filters before
 * raising OnActivate or OnChoose. After the first render, script places the list against its
 * anchor, and disposal unplaces it. Both components skip redundant renders: OptionLine compares
 * against what it last drew, and OptionList compares a tuple of its parameters. OptionSteps works
 * out keyboard moves that pass over disabled options.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Web.Virtualization;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using Jalronor.Sdk.Ui.Components.Overlays;
using System.Collections;
using System.Globalization;

namespace Jalronor.Sdk.Ui.Primitives.Inputs;

/// <summary>
/// One line of the list, which redraws only when what it shows has changed. Its events go back to
/// OptionList through the delegates and do not redraw the line itself.
/// </summary>
internal sealed class OptionLine : ComponentBase, IHandleEvent
{
    private const string Scope = "b-popup";

    /// <summary>
    /// The values this line last drew with, set at the start of BuildRenderTree and compared in
    /// ShouldRender.
    /// </summary>
    private DropdownOption? _drawnOption;
    private bool _drawnActive;
    private bool _drawnSelected;
    private string? _drawnId;

    [Parameter, EditorRequired]
    public required string Id { get; set; }

    [Parameter] public int Index { get; set; }

    [Parameter, EditorRequired]
    public required DropdownOption Option { get; set; }

    [Parameter] public bool Active { get; set; }

    [Parameter] public bool Selected { get; set; }

    [Parameter, EditorRequired]
    public required Func<int, Task> Activate { get; set; }

    [Parameter, EditorRequired]
    public required Func<DropdownOption, Task> Choose { get; set; }

    /// <summary>
    /// Invokes the callback without the StateHasChanged that ComponentBase would add, so hovering
    /// or clicking never redraws the line on its own account; only new parameters from the parent
    /// do.
    /// </summary>
    Task IHandleEvent.HandleEventAsync(EventCallbackWorkItem item, object? arg) => item.InvokeAsync(arg);

    /// <summary>
    /// Index is not compared, because Id is derived from the index and so changes with it. Option
    /// is compared by reference, so a new but equal DropdownOption still redraws. ComponentBase
    /// ignores this check on the first render.
    /// </summary>
    protected override bool ShouldRender() =>
        !ReferenceEquals(_drawnOption, Option) || _drawnActive != Active ||
        _drawnSelected != Selected || _drawnId != Id;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        _drawnOption = Option;
        _drawnActive = Active;
        _drawnSelected = Selected;
        _drawnId = Id;

        builder.OpenElement(0, "li");
        builder.AddAttribute(1, "id", Id);
        builder.AddAttribute(2, "class", Classes);
        builder.AddAttribute(3, "role", "option");
        builder.AddAttribute(4, "data-value", Option.Value);
        builder.AddAttribute(5, "aria-selected", Selected ? "true" : "false");
        // A null value leaves the attribute out, so available options carry no aria-disabled at
        // all.
        builder.AddAttribute(6, "aria-disabled", Option.Disabled ? "true" : null);

        // Hovering moves the cursor; a mousedown would only take focus from
        // the search box.
        builder.AddAttribute(7, "onmousemove", EventCallback.Factory.Create<MouseEventArgs>(this, () => Activate(Index)));
        // Only the mousedown default is suppressed, so the click that follows still reaches
        // onclick and chooses the option.
        builder.AddEventPreventDefaultAttribute(8, "onmousedown", true);
        builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Choose(Option)));
        builder.AddAttribute(10, Scope);

        builder.OpenElement(11, "span");
        builder.AddAttribute(12, "class", "popup-line-face");
        builder.AddAttribute(13, Scope);

        builder.OpenElement(14, "span");
        builder.AddAttribute(15, "class", "popup-line-label");
        builder.AddAttribute(16, Scope);
        builder.AddContent(17, Option.Label);
        builder.CloseElement();

        if (Option.Hint is { } hint)
        {
            builder.OpenElement(18, "span");
            builder.AddAttribute(19, "class", "popup-line-hint");
            builder.AddAttribute(20, Scope);
            builder.AddContent(21, hint);
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// For example, an active, disabled option gets "popup-line popup-line-highlighted
    /// popup-line-unavailable", and an inactive, available one gets just "popup-line".
    /// </summary>
    private string Classes => Active
        ? Option.Disabled ? "popup-line popup-line-highlighted popup-line-unavailable" : "popup-line popup-line-highlighted"
        : Option.Disabled ? "popup-line popup-line-unavailable" : "popup-line";
}

/// <summary>
/// A dropdown's option list: a listbox that script places against its
/// anchor, whose lines Virtualize draws only within the viewport. A mousedown
/// on the backdrop dismisses it.
/// </summary>
public sealed class OptionList : ComponentBase, IAsyncDisposable
{
    internal const string TheModule = "./_content/Jalronor.Sdk.Ui/Primitives/Inputs/Dropdown.razor.js";

    internal const int Margin = 8;

    private const float TheLineHeight = 24; // Its minimum-height, which Virtualize wants as an extent.

    private const string Scope = "b-popup";

    // Created once, so the items line stays one parameter view across renders.
    private readonly Func<int, Task> _activate;
    private readonly Func<DropdownOption, Task> _choose;
    /// <summary>
    /// Turns an index from Places into the OptionLine for the option at that index.
    /// </summary>
    private readonly RenderFragment<int> _line;

    private readonly ScriptModule _module = new() { Path = TheModule };

    private ElementReference _list;
    /// <summary>
    /// A boxed tuple of the parameters of the last SetParametersAsync. It is null before the first
    /// call, so the first comparison is never equal.
    /// </summary>
    private object? _drawn;
    /// <summary>
    /// True when the latest parameters equalled the previous ones. ShouldRender reads it once and
    /// then clears it.
    /// </summary>
    private bool _same;
    /// <summary>
    /// Starts empty and is sized to Options in OnParametersSet, before the first render reads it.
    /// </summary>
    private Places _places = new(0);

    public OptionList()
    {
        _activate = ActivateAsync;
        _choose = ChooseAsync;
        _line = at => builder => DrawLine(builder, at);

        // Reads Options, Active and Value when Virtualize draws the line, not when the fragment
        // was created, so every draw uses the current parameters.
        void DrawLine(RenderTreeBuilder builder, int at)
        {
            // at never reaches past the end, because Places always has Options.Count entries when
            // a render happens.
            var option = Options[at];
            builder.OpenComponent<OptionLine>(0);

            // Keyed by value: a search moves options across indices, and each
            // line must follow its own option.
            builder.SetKey(option.Value);

            // For a list "fruits", the line at index 3 gets "fruits-3". When a search moves an
            // option, the key keeps its component but the Id changes, and that change makes the
            // line redraw.
            builder.AddComponentParameter(1, nameof(OptionLine.Id), OptionId(Id, at));
            builder.AddComponentParameter(2, nameof(OptionLine.Index), at);
            builder.AddComponentParameter(3, nameof(OptionLine.Option), option);
            builder.AddComponentParameter(4, nameof(OptionLine.Active), at == Active);
            builder.AddComponentParameter(5, nameof(OptionLine.Selected), option.Value == Value);
            builder.AddComponentParameter(6, nameof(OptionLine.Activate), _activate);
            builder.AddComponentParameter(7, nameof(OptionLine.Choose), _choose);
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// The id of the option at an index, which a dropdown adopts as its
    /// active descendant.
    /// </summary>
    internal static string OptionId(string listId, int index) =>
        string.Create(CultureInfo.InvariantCulture, $"{listId}-{index}");

    [Parameter, EditorRequired]
    public required string Id { get; set; }

    [Parameter, EditorRequired]
    public required string Label { get; set; }

    [Parameter, EditorRequired]
    public required IReadOnlyList<DropdownOption> Options { get; set; }

    [Parameter]
    public string? Value { get; set; }

    /// <summary>
    /// The index of the active option; -1 when there is none.
    /// </summary>
    [Parameter]
    public int Active { get; set; } = -1;

    [Parameter]
    public ElementReference Anchor { get; set; }

    [Parameter]
    public bool Resizable { get; set; }

    [Parameter]
    public EventCallback<DropdownOption> OnChoose { get; set; }

    [Parameter]
    public EventCallback<int> OnActivate { get; set; }

    [Parameter]
    public EventCallback OnDismiss { get; set; }

    [Inject]
    private IJSRuntime Script { get; set; } = null!;

    [Inject]
    private IStringLocalizer<Popup> Text { get; set; } = null!;

    public ValueTask DisposeAsync() =>
        _module.DisposeAsync("unplace", _list);

    /// <summary>
    /// Placing happens once, and only if the module imported. By then _list holds the ul, because
    /// element references are captured during the render.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender && await _module.ImportAsync(Script))
        {
            await _module.CallAsync("place", Anchor, _list);
        }
    }

    /// <summary>
    /// Assigns the properties here and passes an empty view to the base, so the base lifecycle runs
    /// without assigning them again. The callbacks are left out of the tuple, because they are only
    /// read when an event fires.
    /// </summary>
    public override Task SetParametersAsync(ParameterView parameters)
    {
        var before = _drawn;
        parameters.SetParameterProperties(this);

        // Remember what the list is drawn from, so a parent re-render with
        // equal parameters leaves it alone.
        _drawn = (Id, Label, Options, Value, Active, Anchor, Resizable);
        // Options compares by its own Equals, which for an ordinary list means the same instance.
        // A new list with the same contents therefore still redraws.
        _same = Equals(before, _drawn);

        return base.SetParametersAsync(ParameterView.Empty);
    }

    protected override void OnParametersSet()
    {
        // Places holds nothing but a count, so it is replaced only when the count changes. For
        // example, filtering 40 options down to 12 creates new Places(12); otherwise Virtualize
        // keeps the same Items instance.
        if (_places.Count != Options.Count)
        {
            _places = new Places(Options.Count);
        }
    }

    /// <inheritdoc />
    protected override bool ShouldRender()
    {
        // Clearing the flag lets a later StateHasChanged, such as the one that follows a backdrop
        // event, render normally.
        var drew = !_same;
        _same = false;
        return drew;
    }

    /// <summary>
    /// Hovering a disabled line, or the line that is already active, raises nothing.
    /// </summary>
    private Task ActivateAsync(int index) =>
        !Options[index].Disabled && index != Active ? OnActivate.InvokeAsync(index) : Task.CompletedTask;

    private Task ChooseAsync(DropdownOption option) =>
        !option.Disabled ? OnChoose.InvokeAsync(option) : Task.CompletedTask;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The backdrop is a sibling of the list, not its parent. Its mousedown raises OnDismiss,
        // and preventing the default keeps focus where it was.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "option-list-backdrop");
        builder.AddAttribute(2, "onmousedown", EventCallback.Factory.Create<MouseEventArgs>(this, OnDismiss));
        builder.AddEventPreventDefaultAttribute(3, "onmousedown", true);
        builder.AddAttribute(4, Scope);
        builder.CloseElement();

        builder.OpenElement(6, "ul");
        builder.AddAttribute(7, "id", Id);
        builder.AddAttribute(8, "class", "popup option-list");
        builder.AddAttribute(9, "role", "listbox");
        builder.AddAttribute(10, "aria-label", Label);
        builder.AddAttribute(11, Scope);
        builder.AddElementReferenceCapture(12, list => _list = list);

        // Virtualize draws about as many 24-pixel lines as the viewport fits, plus 8 more on each
        // side. Its spacers are li elements so that they stay valid children of the ul.
        builder.OpenComponent<Virtualize<int>>(13);
        builder.AddComponentParameter(14, nameof(Virtualize<int>.Items), _places);
        builder.AddComponentParameter(15, nameof(Virtualize<int>.ItemSize), TheLineHeight);
        builder.AddComponentParameter(16, nameof(Virtualize<int>.OverscanCount), 8);
        builder.AddComponentParameter(17, nameof(Virtualize<int>.SpacerElement), "li");
        builder.AddComponentParameter(18, nameof(Virtualize<int>.ItemContent), _line);
        builder.CloseComponent();

        // The grip is the last child of the ul, after every line. Its mousedown default is
        // prevented so that pressing it keeps focus.
        if (Resizable)
        {
            builder.OpenElement(19, "li");
            builder.AddAttribute(20, "class", "option-list-grip");
            builder.AddAttribute(21, "role", "presentation");
            builder.AddEventPreventDefaultAttribute(22, "onmousedown", true);
            builder.AddAttribute(23, Scope);

            builder.OpenElement(24, "span");
            builder.AddAttribute(25, "class", "popup-grip");
            builder.AddAttribute(26, "role", "separator");
            builder.AddAttribute(27, "aria-controls", Id);
            // The cast takes the localized string's value.
            builder.AddAttribute(28, "aria-label", (string)Text["Popup_Resize"]);
            builder.AddAttribute(29, Scope);
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.CloseElement();
    }
}

/// <summary>
/// Keyboard steps through a dropdown's options, passing over unavailable ones.
/// </summary>
internal static class OptionSteps
{
    /// <summary>
    /// Where the cursor opens: the chosen option when it is available,
    /// otherwise the first available one.
    /// </summary>
    public static int Opening(IReadOnlyList<DropdownOption> options, string? value)
    {
        // The first available option whose value equals the chosen one wins.
        for (var index = 0; index < options.Count; index++)
        {
            if (options[index].Value == value && !options[index].Disabled)
            {
                return index;
            }
        }

        // With no such option, steps forward from -1: the first available index, or -1 when every
        // option is disabled or there are none.
        return Step(options, -1, 1);
    }

    public static int Step(IReadOnlyList<DropdownOption> options, int from, int by) =>
        Step(options.Count, index => !options[index].Disabled, from, by);

    /// <summary>
    /// The next choosable index from <paramref name="from"/> in steps of
    /// <paramref name="by"/>, or <paramref name="from"/> when there is none.
    /// Stepping back from -1 starts past the end.
    /// </summary>
    public static int Step(int count, Func<int, bool> choosable, int from, int by)
    {
        // Stepping back from -1 starts at count, so with count 5 the scan begins at 4. Going
        // forward from 2 with 3 and 4 disabled finds nothing, and 2 comes back.
        for (var index = (from < 0 && by < 0 ? count : from) + by; index >= 0 && index < count; index += by)
        {
            if (choosable(index))
            {
                return index;
            }
        }

        // An unchanged index tells the caller that no move was possible, and the cursor stays put.
        return from;
    }
}

/// <summary>
/// The cheapest countable over a dropdown's lines: one place a line, without
/// anybody materializing the numbers before handing them over.
/// </summary>
internal sealed class Places(int count) : IList<int>, IReadOnlyList<int>
{
    public int Count { get; } = count;

    public bool IsReadOnly => true;

    public int this[int index]
    {
        // The unsigned cast turns a negative index into a huge one, so a single comparison rejects
        // both ends; -1 becomes 4294967295 and throws.
        get => (uint)index < (uint)Count ? index : throw new ArgumentOutOfRangeException(nameof(index));
        set => throw new NotSupportedException();
    }

    public IEnumerator<int> GetEnumerator()
    {
        for (var place = 0; place < Count; place++)
        {
            yield return place;
        }
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    /// <summary>
    /// A value is found at the index equal to itself, so IndexOf(7) is 7 whenever Count is greater
    /// than 7.
    /// </summary>
    public int IndexOf(int item) => Contains(item) ? item : -1;

    public bool Contains(int item) => (uint)item < (uint)Count;

    /// <summary>
    /// Writes 0 through Count-1 from arrayIndex onward, relying on ordinary array bounds when the
    /// array is too short.
    /// </summary>
    public void CopyTo(int[] array, int arrayIndex)
    {
        ArgumentNullException.ThrowIfNull(array);
        for (var place = 0; place < Count; place++)
        {
            array[arrayIndex + place] = place;
        }
    }

    /// <summary>
    /// The list is read-only, so every change throws.
    /// </summary>
    public void Insert(int index, int item) => throw new NotSupportedException();

    public void RemoveAt(int index) => throw new NotSupportedException();

    public void Add(int item) => throw new NotSupportedException();

    public void Clear() => throw new NotSupportedException();

    public bool Remove(int item) => throw new NotSupportedException();
}
