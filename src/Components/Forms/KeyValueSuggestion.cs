namespace Jalronor.Sdk.Ui.Components.Forms;

/// <summary>One pair in the editor's key list.</summary>
public sealed record KeyValueSuggestion
{
    /// <summary>The text to pick.</summary>
    public required string Text { get; init; }

    /// <summary>The text to show beside it.</summary>
    public string? Description { get; init; }
}
