using System.Globalization;
using System.Text;

namespace Jalronor.Sdk.Ui.Components;

/// <summary>
/// Turns arbitrary keys into names fit for an element.
/// </summary>
public static class ElementName
{
	/// <summary>The name of an element for a key.</summary>
	/// <param name="key">Any word.</param>
	/// <returns>The ASCII letters, digits and hyphens of <paramref name="key"/>, every other character written as an underscore and its code in four hexadecimal digits.</returns>
	public static string Of(string key)
	{
		StringBuilder name = new(key.Length);
		// Works per UTF-16 code unit, so a character outside the BMP becomes two escapes, e.g. a
		// surrogate pair gives "_D83D_DE00".
		foreach (char letter in key)
			if (char.IsAsciiLetterOrDigit(letter) || letter == '-')
				name.Append(letter);
			else
				name.Append('_').Append(((int)letter).ToString("X4", CultureInfo.InvariantCulture));

		// An empty key gives an empty name.
		return name.ToString();
	}
}
