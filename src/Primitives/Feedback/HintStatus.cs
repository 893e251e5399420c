namespace Jalronor.Sdk.Ui.Primitives.Feedback;

/// <summary>What a <see cref="Hint"/> tells of.</summary>
public enum HintStatus
{
    /// <summary>A plain note, with no glyph.</summary>
    Note,
    /// <summary>Something went well.</summary>
    Success,
    /// <summary>Something needs a look.</summary>
    Warning,
    /// <summary>Something failed.</summary>
    Error
}
