using Jalronor.Sdk.Ui.Components.Overlays;

namespace Jalronor.Sdk.Ui.Components.Trees;

/// <summary>The item whose menu is open: its <see cref="TreeItem.Key"/> and the <see cref="PopupOrigin"/> to open the flyout at.</summary>
public sealed record TreeMenuRequest
{
    /// <summary>The item's <see cref="TreeItem.Key"/>, or <see langword="null"/> for the menu of the tree itself.</summary>
    public string? Key { get; init; }

    /// <summary>Where to open the flyout.</summary>
    public required PopupOrigin Origin { get; init; }
}
