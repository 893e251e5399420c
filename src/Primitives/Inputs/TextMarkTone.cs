namespace Jalronor.Sdk.Ui.Primitives.Inputs;

/// <summary>How a <see cref="TextMark"/> is shown.</summary>
public enum TextMarkTone
{
    /// <summary>A part that stands for something known.</summary>
    Known,
    /// <summary>A part that stands for nothing known.</summary>
    Unknown
}
