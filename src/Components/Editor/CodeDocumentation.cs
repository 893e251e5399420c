namespace Jalronor.Sdk.Ui.Components.Editor;

/// <summary>
/// Explanation of some error in a <see cref="CodeEditor"/>'s text.
/// </summary>
public sealed record CodeDocumentation {
	/// <summary>
	/// Computer-generated explanation of why the error occurred.
	/// </summary>
	public required string Header { get; init; }

	/// <summary>
	/// Additional, computer-generated hint about the cause or
	/// resolution of the issue.
	/// </summary>
	public string? Hint { get; init; }

	/// <summary>
	/// User-facing text like the project description.
	/// </summary>
	public string? Text { get; init; }

	/// <summary>
	/// How to render <see cref="Text"/>.
	/// </summary>
	public CodeDocumentationStyle Style { get; init; }
}
