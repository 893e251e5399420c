namespace Jalronor.Sdk.Ui.Components.Editor;

/// <summary>
/// A text handed to an editor as an instance of its own, so that a new instance is a new text to show
/// even where the words are the same.
/// </summary>
public sealed record EditorText
{
    public required string Text { get; init; }
}
