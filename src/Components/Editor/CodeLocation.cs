namespace Jalronor.Sdk.Ui.Components.Editor;

/// <summary>A place in an editor's text, its line and column counted from one, with the text it is a place of.</summary>
public sealed record CodeLocation
{
    public required string Text { get; init; }

    public required int Line { get; init; }

    public required int Column { get; init; }
}
