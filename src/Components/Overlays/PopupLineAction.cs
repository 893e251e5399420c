namespace Jalronor.Sdk.Ui.Components.Overlays;

/// <summary>A button at the end of a line of a <see cref="Popup"/>.</summary>
public sealed record PopupLineAction
{
    /// <summary>What <see cref="PopupActionChoice.Action"/> reports.</summary>
    public required string Key { get; init; }

    public required string Icon { get; init; }

    public required string Label { get; init; }
}

/// <summary>What <see cref="Popup.OnAction"/> reports: the key of the line and the key of its action.</summary>
public sealed record PopupActionChoice
{
    public required string Line { get; init; }

    public required string Action { get; init; }
}
