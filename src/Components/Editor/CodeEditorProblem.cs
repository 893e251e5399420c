namespace Jalronor.Sdk.Ui.Components.Editor;

/// <summary>A <see cref="CodeProblem"/> as the window draws it, its severity named as the glyphs are.</summary>
internal sealed record CodeEditorProblem
{
    public required int Line { get; init; }

    public required int Column { get; init; }

    public required int EndLine { get; init; }

    public required int EndColumn { get; init; }

    public required string Severity { get; init; }

    public required string Message { get; init; }

    public static CodeEditorProblem Of(CodeProblem problem) => new()
    {
        Line = problem.Line,
        Column = problem.Column,
        EndLine = problem.EndLine,
        EndColumn = problem.EndColumn,
        Severity = problem.Severity.ToString().ToLowerInvariant(),
        Message = problem.Message
    };
}
