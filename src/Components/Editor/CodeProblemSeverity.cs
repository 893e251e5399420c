namespace Jalronor.Sdk.Ui.Components.Editor;

/// <summary>How grave a <see cref="CodeProblem"/> is.</summary>
public enum CodeProblemSeverity
{
    Error,
    Warning,
    Info
}
