using System.Linq;

namespace Jalronor.Sdk.Ui.Components.Forms;

/// <summary>The row form of a key/value tile as a paste-back text, one pair per line. A line is
/// split at its first colon, so `a: b: c` is the value `b: c`, and a comment marker at the start
/// of a line makes a disabled pair. Secret rows are left out of the text and kept as they
/// were.</summary>
public static class KeyValueBulkText
{
    private const string Off = "//"; // a disabled pair's marker

    /// <summary>Every row that is not a secret, as the text the tile writes back into its
    /// property.</summary>
    public static string Write(IEnumerable<KeyValueRow> rows)
        => string.Join('\n', from row in rows
                             where !row.Secret
                             select (row.Enabled ? string.Empty : Off) + row.Name
                                    + (string.IsNullOrEmpty(row.Value) ? string.Empty : ": " + row.Value));

    /// <summary>The rows the <paramref name="text"/> is the list of, with every secret row of
    /// <paramref name="before"/> untouched at the end; a row keeps the description its name had
    /// before.</summary>
    public static IReadOnlyList<KeyValueRow> Read(string text, IEnumerable<KeyValueRow> before)
    {
        // Only the first non-secret row with a given name lends its description, so duplicate
        // names in the text all get that first one.
        var descriptions = new Dictionary<string, string>(StringComparer.Ordinal);
        var secrets = new List<KeyValueRow>();

        foreach (var row in before)
        {
            if (row.Secret)
            {
                secrets.Add(row);
                continue;
            }
            descriptions.TryAdd(row.Name, row.Description);
        }

        var rows = new List<KeyValueRow>();

        // A carriage return before each newline is dropped by the trim, so text pasted with
        // Windows line ends reads the same.
        foreach (var line in text.Split('\n'))
        {
            var pair = line.Trim();

            if (pair.Length is 0)
                continue;

            // The marker is tested after the trim, so an indented `//a: b` is still a disabled
            // pair.
            var enabled = !pair.StartsWith(Off, StringComparison.Ordinal);

            if (!enabled)
                pair = pair[Off.Length..];

            var colon = pair.IndexOf(':', StringComparison.Ordinal);
            // A line with no colon is a name with an empty value, which Write gives back without
            // the colon.
            var name = (colon < 0 ? pair : pair[..colon]).Trim();
            var value = colon < 0 ? string.Empty : pair[(colon + 1)..].Trim();

            rows.Add(new KeyValueRow
            {
                Name = name,
                Value = value,
                Enabled = enabled,
                Description = descriptions.GetValueOrDefault(name, string.Empty)
            });
        }

        // Secret rows always come after the typed rows, whatever their place was before.
        rows.AddRange(secrets);

        return rows;
    }
}
