namespace Jalronor.Sdk.Ui.Components.Editor;

/// <summary>What an editor opens with selected: from one UTF-16 offset of its text to another.</summary>
public sealed record CodeSelection
{
    public required int From { get; init; }

    public required int To { get; init; }
}
