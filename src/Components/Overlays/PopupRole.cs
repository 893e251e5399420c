namespace Jalronor.Sdk.Ui.Components.Overlays;

/// <summary>What a <see cref="Popup"/> is to assistive technology.</summary>
public enum PopupRole
{
    /// <summary>A menu of commands.</summary>
    Menu,
    /// <summary>A list of options to pick from.</summary>
    Listbox
}
