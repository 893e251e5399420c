namespace Jalronor.Sdk.Ui.Components.Editor;

/// <summary>A problem found in an editor's text, underlined from where it starts to where it ends.</summary>
/// <remarks>Lines and columns count from one, the columns in UTF-16 units.</remarks>
public sealed record CodeProblem
{
    public required CodeProblemSeverity Severity { get; init; }

    public required string Message { get; init; }

    public required int Line { get; init; }

    public required int Column { get; init; }

    public required int EndLine { get; init; }

    public required int EndColumn { get; init; }
}
