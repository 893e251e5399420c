namespace Jalronor.Sdk.Ui.Components.Editor;

/// <summary>
/// A set of completions at a position.
/// </summary>
public sealed record CodeCompletion {
	/// <summary>
	/// The line number at which the input will be replaced.
	/// </summary>
	public required int Line { get; init; }

	/// <summary>
	/// The zero-based index at which the input will be replaced.
	/// </summary>
	public required int Column { get; init; }

	/// <summary>
	/// Choices offered for the replacement that starts at Line and Column.
	/// </summary>
	public required IReadOnlyList<CodeCompletionOption> Options { get; init; }
}
