namespace Jalronor.Sdk.Ui.Primitives.Feedback;

/// <summary>The look of a <see cref="CodeSample"/>.</summary>
public enum CodeSampleVariant
{
    /// <summary>Drawn with an outline.</summary>
    Outline,
    /// <summary>Drawn on a filled ground.</summary>
    Fill
}
