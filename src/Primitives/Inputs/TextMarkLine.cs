namespace Jalronor.Sdk.Ui.Primitives.Inputs;

/// <summary>One thing said about the thing a mark names, shown on its own under the title.</summary>
public sealed record TextMarkLine
{
    /// <summary>Exactly what's shown - whatever the describer gives, it is not reworded here.</summary>
    public required string Text { get; init; }

    /// <summary>Whether it's shown monospaced - code, reasons and the such, where the letters themselves count.</summary>
    public bool Monospace { get; init; }
}
