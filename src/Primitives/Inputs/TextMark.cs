namespace Jalronor.Sdk.Ui.Primitives.Inputs;

/// <summary>A noteworthy part of something that's being typed in, with how it should be shown.</summary>
public sealed record TextMark
{
    /// <summary>Where it starts - zero is where the text does.</summary>
    public required int Start { get; init; }

    /// <summary>How many characters it is - at least one.</summary>
    public required int Length { get; init; }

    /// <summary>How it's to be shown.</summary>
    public required TextMarkTone Tone { get; init; }

    /// <summary>Where it stops, which is <see cref="Start"/> + <see cref="Length"/>.</summary>
    public int End => Start + Length;
}
