namespace Jalronor.Sdk.Ui.Primitives.Inputs;

/// <summary>What describing a <see cref="TextMark"/> gives back - something to be said about the thing it names.</summary>
public sealed record TextMarkDescription
{
    /// <summary>What the hover box is about, and the biggest thing in it - usually the thing itself.</summary>
    public required string Title { get; init; }

    /// <summary>What it says about it, smaller than the title, in the order given. None is fine.</summary>
    public IReadOnlyList<TextMarkLine> Lines { get; init; } = [];

    /// <summary>Something one can do about it, under the lines, if there is.</summary>
    public TextMarkAction? Action { get; init; }
}
