namespace Jalronor.Sdk.Ui.Primitives.Feedback;

/// <summary>The colour of the fill of a <see cref="ProgressBar"/>.</summary>
public enum ProgressStatus
{
    /// <summary>The plain fill.</summary>
    None,
    /// <summary>Progress that met trouble.</summary>
    Warning,
    /// <summary>Progress that failed.</summary>
    Error
}
