/*
 * Holds an icon's markup and an optional dark variant; a glyph is painted when it has no dark
 * variant.
 */
namespace Jalronor.Sdk.Ui.Primitives.Icons;

public sealed record IconGlyph
{
	public required string Markup { get; init; }

	public string? DarkMarkup { get; init; }

	public bool Painted => this.DarkMarkup is null;
}
