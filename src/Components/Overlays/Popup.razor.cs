using System.Globalization;
using Jalronor.Sdk.Ui.Primitives.Inputs;
using Microsoft.Extensions.Localization;

namespace Jalronor.Sdk.Ui.Components.Overlays;

/// <summary>
/// The kit's menu and listbox: a panel of <see cref="PopupCell"/>s that opens at a <see cref="PopupOrigin"/>,
/// is worked by the keyboard and reports the key of the line chosen.
/// </summary>
/// <remarks>
/// The panel is placed by its script, which answers where it went as a <see cref="PopupMeasure"/>; it is drawn
/// hidden until then. A line with <see cref="PopupLine.Children"/> opens a submenu, another popup beside it.
/// </remarks>
public sealed partial class Popup : ComponentBase, IAsyncDisposable
{
    internal const string TheModule = "./_content/Jalronor.Sdk.Ui/Components/Overlays/Popup.razor.js";

    private readonly ScriptModule _module = new() { Path = TheModule };
    private readonly string _generated = Ids.Of("popup");

    private ElementReference _panel;
    private ElementReference _lines;
    private ElementReference _search;
    private PopupMeasure? _measure;
    private PopupOrigin? _placed;
    private IReadOnlyList<PopupCell>? _laidOut;
    private bool _searches;
    private bool _focused;
    private int _active = -1;
    private int _opened = -1;
    private string? _told;

    /// <summary>The id of the list of lines; one is made up when none is given.</summary>
    [Parameter] public string? Id { get; set; }

    /// <summary>What the panel shows, in order.</summary>
    [Parameter, EditorRequired] public required IReadOnlyList<PopupCell> Cells { get; set; }

    /// <summary>The panel's accessible name.</summary>
    [Parameter] public string? Label { get; set; }

    /// <summary>A menu of commands, the default, or a list of options.</summary>
    [Parameter] public PopupRole Role { get; set; }

    /// <summary>The panel's width, as a CSS length.</summary>
    [Parameter] public string? Width { get; set; }

    /// <summary>Whether the panel has a grip that resizes it.</summary>
    [Parameter] public bool Resizable { get; set; }

    /// <summary>Where the panel opens.</summary>
    [Parameter, EditorRequired] public required PopupOrigin Origin { get; set; }

    /// <summary>What opened the panel, which gets the focus back when it closes.</summary>
    [Parameter] public ElementReference? Trigger { get; set; }

    /// <summary>The key of the line focused first.</summary>
    [Parameter] public string? OpensOn { get; set; }

    /// <summary>What gets the focus back when the panel closes and there is no <see cref="Trigger"/>.</summary>
    [Parameter] public ElementReference? FocusFallback { get; set; }

    /// <summary>Whether the panel stays open after a line is chosen.</summary>
    [Parameter] public bool StaysOpen { get; set; }

    /// <summary>The text of the panel's <see cref="PopupSearch"/>.</summary>
    [Parameter] public string? Search { get; set; }

    /// <summary>Raised as the search is typed.</summary>
    [Parameter] public EventCallback<string> SearchChanged { get; set; }

    /// <summary>Whether the search is under way.</summary>
    [Parameter] public bool Busy { get; set; }

    /// <summary>Whether the panel lists completions of a text field, which keeps the focus and drives it through <see cref="PressFromTheFieldAsync"/>.</summary>
    [Parameter] public bool Completes { get; set; }

    /// <summary>Raised with the <see cref="PopupLine.Key"/> or <see cref="PopupProject.Key"/> of the line chosen.</summary>
    [Parameter] public EventCallback<string> OnChoose { get; set; }

    /// <summary>Raised with the line and the action of a line's button.</summary>
    [Parameter] public EventCallback<PopupActionChoice> OnAction { get; set; }

    /// <summary>Raised when the panel is to close.</summary>
    [Parameter] public EventCallback OnClose { get; set; }

    /// <summary>Raised with the element id of the option highlighted.</summary>
    [Parameter] public EventCallback<string> ActiveOptionChanged { get; set; }

    /// <summary>Set on the popup a line opens beside itself: left goes back to that line, and the outer popup's backdrop serves.</summary>
    [Parameter] public bool Submenu { get; set; }

    [Inject] private IJSRuntime Script { get; set; } = null!;

    [Inject] private Keyboard Keys { get; set; } = null!;

    [Inject] private IStringLocalizer<Popup> Text { get; set; } = null!;

    private string TheId => Id ?? _generated;

    private string? ActiveId => _active < 0 ? null : LineId(_active);

    /// <summary>A panel of its own takes clicks outside it; a submenu's and a completion list's don't.</summary>
    private bool Backdrop => !Submenu && !Completes;

    private string PanelClasses => Submenu ? "popup popup-panel popup-submenu" : "popup popup-panel";

    private string Style => _measure is { } measure
        ? string.Create(CultureInfo.InvariantCulture, $"left:{measure.Left}px;top:{measure.Top}px;max-height:{measure.Room}px;{WidthStyle}")
        : "visibility:hidden;left:0;top:0;" + WidthStyle;

    private string? WidthStyle => Width is null ? null : $"width:{Width};";

    private string LineId(int at) => string.Create(CultureInfo.InvariantCulture, $"{TheId}-{at}");

    private string LineRole(bool ticked) =>
        Role == PopupRole.Listbox ? "option" : ticked ? "menuitemcheckbox" : "menuitem";

    private string? Ticked(bool ticked) => Role == PopupRole.Menu && ticked ? "true" : null;

    private string? Selected(bool ticked) => Role == PopupRole.Listbox ? ticked ? "true" : "false" : null;

    private string LineClasses(PopupLine line, int at) => Words.Join(
        "popup-line",
        at == _active ? "popup-line-highlighted" : null,
        line.Unavailable is null ? null : "popup-line-unavailable",
        line.Checked ? "popup-line-checked" : null);

    private string ProjectClasses(PopupProject project, int at) => Words.Join(
        "popup-line popup-project",
        at == _active ? "popup-line-highlighted" : null,
        project.Favorite ? "popup-project-favorite" : null,
        project.Checked ? "popup-line-checked" : null);

    /// <summary>Whether the cell at a place is a line that can be chosen: a line not unavailable, or a project.</summary>
    private bool Choosable(int at) => Cells[at] switch
    {
        PopupLine line => line.Unavailable is null,
        PopupProject => true,
        _ => false
    };

    private static string? KeyOf(PopupCell cell) => cell switch
    {
        PopupLine line => line.Key,
        PopupProject project => project.Key,
        _ => null
    };

    protected override void OnParametersSet()
    {
        // New cells keep the highlight on the line of the same key, if it is still there and can be
        // chosen; otherwise on the line the popup opens on, then on the first, except in a list of
        // completions, where nothing is highlighted until the keys move.
        if (ReferenceEquals(Cells, _laidOut)) return;
        var kept = _laidOut is not null && _active >= 0 && _active < _laidOut.Count ? KeyOf(_laidOut[_active]) : OpensOn;
        _laidOut = Cells;
        _searches = Cells.Any(cell => cell is PopupSearch);
        _opened = -1;
        _active = -1;
        for (var at = 0; at < Cells.Count && kept is not null; at++)
            if (KeyOf(Cells[at]) == kept && Choosable(at)) _active = at;
        if (_active < 0 && !Completes) _active = Step(-1, 1);
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        await TellTheActiveAsync();
        if (!await _module.ImportAsync(Script)) return;
        if (firstRender) await _module.CallAsync("keep", _panel);
        if (!Equals(_placed, Origin))
        {
            _placed = Origin;
            _measure = await _module.ReadAsync("place", ModuleJsonContext.Default.PopupMeasure, _panel, Origin.ElementId, Origin.X, Origin.Y, Submenu);
            StateHasChanged();
            return;
        }
        // The focus goes in once the panel is where it shows, so the page does not scroll to it.
        if (!_focused && _measure is not null && !Completes)
        {
            _focused = true;
            await (_searches ? _search : _lines).FocusAsync(preventScroll: true);
        }
    }

    /// <summary>Tells the owner of the list which option is highlighted, once for each change.</summary>
    private Task TellTheActiveAsync()
    {
        var active = ActiveId;
        if (active == _told || !ActiveOptionChanged.HasDelegate) return Task.CompletedTask;
        _told = active;
        return ActiveOptionChanged.InvokeAsync(active!);
    }

    /// <summary>The next choosable line from a place, stepping one way, round past either end.</summary>
    private int Step(int from, int by)
    {
        var next = OptionSteps.Step(Cells.Count, Choosable, from, by);
        return next != from || from < 0 ? next : OptionSteps.Step(Cells.Count, Choosable, -1, by);
    }

    private void Activate(int at)
    {
        if (at != _active && Choosable(at)) _active = at;
    }

    /// <summary>A key pressed in the text field that owns the list; answers whether the list handled it.</summary>
    public async Task<bool> PressFromTheFieldAsync(KeyboardEventArgs key)
    {
        ArgumentNullException.ThrowIfNull(key);
        switch (key.Key)
        {
            case "ArrowDown" or "ArrowUp":
                _active = Step(_active, key.Key == "ArrowDown" ? 1 : -1);
                break;
            case "Enter" when _active >= 0:
                await ChooseAsync(_active);
                return true;
            case "Escape":
                await CloseAsync();
                return true;
            default:
                return false;
        }
        StateHasChanged();
        return true;
    }

    private Task PressInLinesAsync(KeyboardEventArgs key) => PressAsync(key, false);

    private Task PressInSearchAsync(KeyboardEventArgs key) => PressAsync(key, true);

    private async Task PressAsync(KeyboardEventArgs key, bool inSearch)
    {
        switch (key.Key)
        {
            case "ArrowDown":
                _active = Step(_active, 1);
                break;
            case "ArrowUp":
                _active = Step(_active, -1);
                break;
            case "Home" when !inSearch:
                _active = Step(-1, 1);
                break;
            case "End" when !inSearch:
                _active = Step(-1, -1);
                break;
            case "Enter":
            case " " when !inSearch:
                if (_active >= 0) await ChooseAsync(_active);
                return;
            case "ArrowRight" when !inSearch && _active >= 0 && Cells[_active] is PopupLine { Children: not null }:
                _opened = _active;
                break;
            case "ArrowLeft" when Submenu && !inSearch:
            case "Escape":
                await CloseAsync();
                return;
            default:
                return;
        }
    }

    private Task TypedAsync(ChangeEventArgs typed) => SearchChanged.InvokeAsync(typed.Value as string ?? string.Empty);

    /// <summary>Chooses the line at a place: a line with a submenu opens it, any other reports its key and closes, unless the popup stays open.</summary>
    private async Task ChooseAsync(int at)
    {
        if (!Choosable(at)) return;
        _active = at;
        if (Cells[at] is PopupLine { Children: not null })
        {
            _opened = at;
            return;
        }
        await OnChoose.InvokeAsync(KeyOf(Cells[at]));
        if (!StaysOpen) await CloseAsync();
    }

    private async Task ChooseTheChildAsync(string key)
    {
        await OnChoose.InvokeAsync(key);
        if (StaysOpen) CloseTheSubmenu();
        else await CloseAsync();
    }

    private void CloseTheSubmenu() => _opened = -1;

    private Task ActAsync(string line, string action) =>
        OnAction.InvokeAsync(new PopupActionChoice { Line = line, Action = action });

    /// <summary>Hands the focus back to what opened the popup, else to the fallback, and asks the owner to close it.</summary>
    private async Task CloseAsync()
    {
        if (!Completes && (Trigger ?? FocusFallback) is { } back)
        {
            try { await back.FocusAsync(preventScroll: true); }
            catch (JSException) { }
        }
        await OnClose.InvokeAsync();
    }

    public ValueTask DisposeAsync() => _module.DisposeAsync("release", _panel);
}
