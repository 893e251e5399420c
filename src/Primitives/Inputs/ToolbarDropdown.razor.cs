using Jalronor.Sdk.Ui.Primitives.Icons;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Jalronor.Sdk.Ui.Primitives.Inputs;

/// <summary>
/// A word that opens a list of choices, for the toolbar.
/// </summary>
public sealed partial class ToolbarDropdown : ComponentBase, IAsyncDisposable
{
    // A page keeps as many strips as it likes, so every list names itself apart from the rest.
    private readonly string _ownId = $"toolbar-dropdown-{Guid.NewGuid():N}";
    private readonly ScriptModule _module = new() { Path = "./_content/Jalronor.Sdk.Ui/Primitives/Inputs/Dropdown.razor.js" };
    private ElementReference _button;
    private bool _open;
    private bool _giveFocusBack;
    private int _active = -1;
    private ChosenOption _chosen;

    /// <summary>What the dropdown is about — spoken out where the words don't show.</summary>
    [Parameter, EditorRequired]
    public required string Label { get; set; }

    /// <summary>Every choice there is: a value and what it reads as; one marked unavailable stays put.</summary>
    [Parameter, EditorRequired]
    public required IReadOnlyList<DropdownOption> Options { get; set; }

    /// <summary>Which choice the word shows, or none at all.</summary>
    [Parameter]
    public string? Value { get; set; }

    /// <summary>Which choice got picked.</summary>
    [Parameter]
    public EventCallback<string> ValueChanged { get; set; }

    /// <summary>A handle of its own, instead of one made up.</summary>
    [Parameter]
    public string? Id { get; set; }

    /// <summary>The word stays put and can't be opened.</summary>
    [Parameter]
    public bool Disabled { get; set; }

    /// <summary>Lets the list be taken in hand and made long or narrow.</summary>
    [Parameter]
    public bool Resizable { get; set; }

    [Inject]
    private IJSRuntime Script { get; set; } = null!;

    private string ListId => (Id ?? _ownId) + "-list";

    private DropdownOption? Chosen => _chosen.Option;

    /// <summary>
    /// Release goes through the same module that was imported, with the button it was kept on.
    /// </summary>
    public ValueTask DisposeAsync() => _module.DisposeAsync("release", _button);

    protected override void OnParametersSet()
    {
        // Turning it off while it's open is the same as shutting it.
        if (Disabled)
        {
            // This also means a list open when Disabled turns on never renders.
            _open = false;
        }

        // The chosen option is worked out again on every parameter set, so a new Options list or
        // Value shows at once.
        _chosen = _chosen.For(Options, Value);

        // The list can get shorter while it's open, so a highlight past its end starts over.
        if (_active >= Options.Count)
        {
            // Only a highlight past the end is reset; one still in range stays even if the options
            // under it changed.
            _active = OptionSteps.Opening(Options, Value);
        }
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // The script takes hold of the button once, after the first render.
        if (firstRender && await _module.ImportAsync(Script))
        {
            await _module.CallAsync("keep", _button);
        }

        // Back where it was opened from, because taking one away from the panel's own buttons wouldn't put
        // it back.
        if (_giveFocusBack)
        {
            _giveFocusBack = false;
            // The flag is cleared before awaiting the focus, so a render that comes in meanwhile
            // doesn't focus again.
            await _button.FocusAsync();
        }
    }

    private void Toggle()
    {
        if (_open)
        {
            Close(false);
            return;
        }

        Open();
    }

    private void Open()
    {
        if (Disabled)
        {
            return;
        }

        _active = OptionSteps.Opening(Options, Value);
        _open = true;
    }

    private void Close(bool giveFocusBack)
    {
        _open = false;
        _giveFocusBack = giveFocusBack;
    }

    // A highlight set out, not an option picked.
    private void Activate(int index) => _active = index;

    private Task PressAsync(KeyboardEventArgs key)
    {
        if (!_open)
        {
            // Off the list, the arrows open it where the mouse would.
            if (key.Key is "ArrowDown" or "ArrowUp")
            {
                // Open chooses the highlight the same way a click does, so the arrow's own
                // direction isn't stepped as well.
                Open();
            }

            return Task.CompletedTask;
        }

        switch (key.Key)
        {
            case "ArrowDown":
                _active = OptionSteps.Step(Options, _active, 1);

                break;

            case "ArrowUp":
                _active = OptionSteps.Step(Options, _active, -1);

                break;

            case "Enter" or " ":
                // Enter or space with nothing highlighted does nothing and leaves the list open.
                return _active < 0 ? Task.CompletedTask : ChooseAsync(Options[_active]);

            case "Escape":
                Close(true);

                break;

            case "Tab":
                // Off it without taking the focus back — tab's already there.
                Close(false);

                break;
        }

        return Task.CompletedTask;
    }

    private Task ChooseAsync(DropdownOption option)
    {
        // Shut before it's passed on, so the one choosing it can swap the words about in the meantime.
        Close(true);

        return ValueChanged.InvokeAsync(option.Value);
    }
}
