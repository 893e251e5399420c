namespace Jalronor.Sdk.Ui.Components.Overlays;

/// <summary>
/// The kit's menu and listbox: a panel of <see cref="PopupCell"/>s that opens at a <see cref="PopupOrigin"/>,
/// is worked by the keyboard and reports the key of the line chosen.
/// </summary>
public sealed partial class Popup : ComponentBase
{
    /// <summary>The panel's id; one is made up when none is given.</summary>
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

    /// <summary>A key pressed in the text field that owns the list; answers whether the list handled it.</summary>
    public Task<bool> PressFromTheFieldAsync(KeyboardEventArgs key) => Task.FromResult(false);
}
