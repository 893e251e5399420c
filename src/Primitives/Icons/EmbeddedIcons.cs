/*
 * Pairs an assembly with a name prefix; OfTheKit points at this library's own assembly with a
 * fixed prefix.
 */
using System.Reflection;

namespace Jalronor.Sdk.Ui.Primitives.Icons;

internal sealed record EmbeddedIcons
{
	public static readonly EmbeddedIcons OfTheKit = new()
	{
		Assembly = typeof(EmbeddedIcons).Assembly,
		Prefix = "Jalronor.Sdk.Ui.icons/"
	};

	public required Assembly Assembly { get; init; }

	public required string Prefix { get; init; }
}
