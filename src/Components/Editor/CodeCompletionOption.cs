namespace Jalronor.Sdk.Ui.Components.Editor;

/// <summary>
/// Options to display to the user and replace a set of input with.
/// </summary>
public sealed record CodeCompletionOption {
	/// <summary>
	/// Something to display to the user like an identifier.
	/// </summary>
	public required string Label { get; init; }

	/// <summary>
	/// Input for the user attempting to use this completion,
	/// replacing the <see cref="Label"/> by default.
	/// </summary>
	public required string Insert { get; init; }

	/// <summary>
	/// Extra context to show about the option, like its value.
	/// </summary>
	public string? Detail { get; init; }

	/// <summary>
	/// Whether the entry is an expression and accept expressions were specified.
	/// </summary>
	public bool IsValue { get; init; }
}
