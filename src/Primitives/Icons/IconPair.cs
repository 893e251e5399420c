using System.Text;
using System.Text.RegularExpressions;
using System.Runtime.CompilerServices;

namespace Jalronor.Sdk.Ui.Primitives.Icons;

internal static partial class IconPair
{
	private const string Fill = "fill";
	private const string Stroke = "stroke";
	/// <summary>
	/// Keyed by glyph instance, not record value; an entry lasts as long as its glyph, and null
	/// results are kept too, so failed merges are not retried.
	/// </summary>
	private static readonly ConditionalWeakTable<IconGlyph, Merged> Kept = new();

	public static string? Of(IconGlyph glyph)
	{
		return Kept.GetValue(glyph, static (IconGlyph pair) =>
		{
			return new Merged(pair.DarkMarkup is { } dark ? Together(pair.Markup, dark) : null);
		}).Markup;
	}

	/// <summary>
	/// Returns the light markup with differing colours replaced by currentColor and theme
	/// variables, or null when the documents differ in anything but colours.
	/// </summary>
	private static string? Together(string light, string dark)
	{
		// A glyph which already draws with 'currentColor' is left as it is
		if (light.Contains("currentColor", StringComparison.OrdinalIgnoreCase) ||
		    dark.Contains("currentColor", StringComparison.OrdinalIgnoreCase))
			return null;

		MatchCollection lightTags = ATag().Matches(light), darkTags = ATag().Matches(dark);

		// A document without a tag, or an icon set which draws its two variants in a different set of shapes, has no one
		// colour per shape to take the place of two
		if (lightTags.Count is 0 || lightTags.Count != darkTags.Count) return null;

		StringBuilder together = new(capacity: light.Length + 128);
		int lightAt = 0, darkAt = 0;

		for (int at = 0; at < lightTags.Count; at++)
		{
			Match lightTag = lightTags[at], darkTag = darkTags[at];

			// The text between the tags must be the same in both documents
			if (!TheSameText(light.AsSpan(lightAt, lightTag.Index - lightAt), dark.AsSpan(darkAt, darkTag.Index - darkAt)))
				return null;

			// Two paths drawing two separate outlines cannot be one drawing, recoloured, so this is not a pair at all
			together.Append(light, lightAt, lightTag.Index - lightAt);
			if (!Write(together, lightTag, darkTag)) return null;

			lightAt = lightTag.Index + lightTag.Length;
			darkAt = darkTag.Index + darkTag.Length;
		}

		// After the last shape there must again be no text which differs
		if (!TheSameText(light.AsSpan(lightAt), dark.AsSpan(darkAt))) return null;

		return together.Append(light, lightAt, light.Length - lightAt).ToString();
	}

	/// <summary>
	/// On false the builder holds partial output, which the caller discards by returning null.
	/// </summary>
	private static bool Write(StringBuilder together, Match lightTag, Match darkTag)
	{
		string lightTagText = lightTag.Value;
		string name = lightTag.Groups["name"].Value;

		// Anything besides an opening tag, including a comment, is kept as it is, provided both documents hold the same
		if (name.Length is 0 || lightTagText[1] == '/' || darkTag.Groups["name"].Length is 0 || darkTag.Value[1] == '/')
		{
			if (!TheSameText(lightTagText.AsSpan(), darkTag.Value.AsSpan())) return false;

			together.Append(lightTagText);

			return true;
		}
			
		// Length of the closing "/>" or ">"; new attributes go just before it.
		int suffix = lightTagText.EndsWith("/>", StringComparison.Ordinal) ? 2 : 1;
		MatchCollection attributes = AnAttribute().Matches(lightTag.Groups["attributes"].Value);
		Dictionary<string, string> other = new(StringComparer.Ordinal);

		// A repeated attribute name in the dark tag makes the pair unmergeable.
		foreach (Match attribute in AnAttribute().Matches(darkTag.Groups["attributes"].Value))
			if (!other.TryAdd(attribute.Groups["name"].Value, attribute.Groups["value"].Value.Trim()))
				return false;

		// With equal counts and every light name removed from the dictionary below, both tags
		// carry the same attribute names.
		if (!string.Equals(name, darkTag.Groups["name"].Value, StringComparison.Ordinal) ||
		    attributes.Count != other.Count ||
		    darkTag.Value.EndsWith("/>", StringComparison.Ordinal) != (suffix is 2))
			return false;

		List<(string Attribute, string Light, string Dark)> changes = [];
		bool styled = false;

		foreach (Match attribute in attributes)
		{
			string attributeName = attribute.Groups["name"].Value, lightValue = attribute.Groups["value"].Value.Trim();

			if (!other.Remove(attributeName, out string? darkValue)) return false;

			// Such a tag never reaches the rewrite, so the class and style appended below cannot
			// duplicate existing ones.
			styled |= attributeName is "class" or "style" or "color";

			// Two values which differ must both be colours of an attribute which takes a colour
			if (!string.Equals(lightValue, darkValue, IsAColour(attributeName)
				    ? StringComparison.OrdinalIgnoreCase
				    : StringComparison.Ordinal))
			{
				if (!IsAColour(attributeName) || !AColour().IsMatch(lightValue) || !AColour().IsMatch(darkValue))
					return false;

				changes.Add((attributeName, lightValue, darkValue));
			}
		}

		if (changes.Count is 0)
		{
			together.Append(lightTagText);

			return true;
		}

		// Either every change is the same pair of colours, or the shape differs in its fill and its stroke
		bool onePair = changes.TrueForAll(change => TheSame(change, changes[0]));
		(string Attribute, string Light, string Dark) sameAs = onePair
			? changes[0]
			: changes.Find(change => change.Attribute is Fill);

		(string Attribute, string Light, string Dark) strokeAs = !onePair
			? changes.Find(change => change.Attribute is Stroke)
			: default;

		// A shape styled by class, style or color is left alone, and changes of two kinds must be exactly a fill and a stroke
		if (styled || !onePair && (changes.Count != 2 || sameAs.Attribute is null || strokeAs.Attribute is null))
			return false;

		// Attribute value indexes are relative to the attributes group, so attributesAt shifts them into
		// the whole tag.
		int copied = 0, attributesAt = lightTag.Groups["attributes"].Index - lightTag.Index;

		foreach (Match attribute in attributes)
		{
			string attributeName = attribute.Groups["name"].Value;

			// In the fill-and-stroke case only fill becomes currentColor; the stroke keeps its
			// light value and gets its own variables.
			if (attributeName == strokeAs.Attribute || !changes.Exists(change => change.Attribute == attributeName))
				continue;

			Group value = attribute.Groups["value"];

			together.Append(lightTagText, copied, count: attributesAt + value.Index - copied)
				.Append("currentColor");

			copied = attributesAt + value.Index + value.Length;
		}
		
		together.Append(lightTagText, copied, lightTagText.Length - suffix - copied);
		
		// Keeps a space between the last attribute and the appended class.
		if (!char.IsWhiteSpace(lightTagText[lightTagText.Length - (suffix + 1)])) together.Append(value: ' ');

		together.Append(strokeAs.Attribute is null
			? "class=\"icon-themed\""
			: "class=\"icon-themed icon-themed-stroke\"");

		// These values passed AColour, which admits no quote or semicolon, so each stays within
		// the style attribute.
		together.Append(" style=\"--icon-light:").Append(sameAs.Light)
			.Append(";--icon-dark:").Append(sameAs.Dark);

		if (strokeAs.Attribute is not null)
			together.Append(";--icon-stroke-light:").Append(strokeAs.Light)
				.Append(";--icon-stroke-dark:").Append(strokeAs.Dark);

		together.Append(value: '"').Append(lightTagText, lightTagText.Length - suffix, suffix);
		
		return true;
	}

	private static bool TheSameText(ReadOnlySpan<char> light, ReadOnlySpan<char> dark) =>
		light.Trim().SequenceEqual(dark.Trim());

	private static bool TheSame((string Attribute, string Light, string Dark) one, (string Attribute, string Light, string Dark) other) =>
		string.Equals(one.Light, other.Light, StringComparison.OrdinalIgnoreCase) &&
		string.Equals(one.Dark, other.Dark, StringComparison.OrdinalIgnoreCase);

	private static bool IsAColour(string name) => name is Fill or Stroke or "stop-color" or "flood-color";

	[GeneratedRegex("<(?:/?(?<name>[A-Za-z][\\w:.-]*)(?<attributes>(?:[^>\"']|\"[^\"]*\"|'[^']*')*)|!--.*?--|[!?][^>]*)>", RegexOptions.Singleline)]
	private static partial Regex ATag();
	
	[GeneratedRegex("(?<name>[^\\s=/>\"']+)\\s*=\\s*(?:\"(?<value>[^\"]*)\"|'(?<value>[^']*)')")]
	private static partial Regex AnAttribute();
	
	[GeneratedRegex("^(?!(?:none|inherit|initial|unset|revert)$)(?:#[0-9a-f]{3,8}|[a-z]+|(?:rgb|rgba|hsl|hsla)\\([0-9a-z.,%/\\s+-]*\\))$", RegexOptions.IgnoreCase)]
	private static partial Regex AColour();

	private sealed class Merged
	{
		public Merged(string? markup) => this.Markup = markup;

		public string? Markup { get; }
	}
}
