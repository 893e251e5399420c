namespace Jalronor.Sdk.Ui.Primitives.Feedback;

/// <summary>The tone a status is painted in.</summary>
public enum StatusTone
{
    /// <summary>No level in particular; what a tone is unless it is given.</summary>
    Neutral,
    /// <summary>No tone at all: where a part allows it, drawn in its plain colour; not a tone of a state.</summary>
    None,
    Success,
    Info,
    Warning,
    Error
}
