namespace Jalronor.Sdk.Ui.Components.Editor;

/// <summary>Words written at the end of a line of an editor, its line counted from one.</summary>
public sealed record CodeHint
{
    public required int Line { get; init; }

    public required string Text { get; init; }
}
