namespace Jalronor.Sdk.Ui.Components.Editor;

using System.Diagnostics.CodeAnalysis;
using System.Text.Json;

/// <summary>The way an embedded editor's told changes are read back and put away.</summary>
/// <remarks>
/// <para>
/// The changes themselves are primitives in both directions: the positions travel like the
/// locations of code problems and marks, which the library passes to its callbacks as numbers. That is how the embedded editor passes changes, and what a
/// round trip through a server writes the document back as.
/// </para>
/// </remarks>
internal static class ToldChanges
{
    /// <summary>The way a text reads once the differences between its kinds of line ending are taken away.</summary>
    /// <remarks>
    /// <para>
    /// The embedded editor counts lines one way and the document another, so a difference between the text written and the kind the editor holds back to would
    /// not be an edit: every later position would be off by however many extra endings came before it. Comparing the text with what is already there takes that
    /// false result away, and a document with no carriage return in it is held as it is.
    /// </para>
    /// </remarks>
    public static string HeldAs(string text) =>
        text.Contains('\r', StringComparison.Ordinal)
            ? text.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n')
            : text;

    /// <summary>How much the text comes to after a set of changes.</summary>
    /// <remarks>
    /// <para>
    /// A change that reaches past the end of the text makes the numbers meaningless, so -1 is returned.
    /// </para>
    /// </remarks>
    public static long LengthAfter(long length, IReadOnlyList<TextChange> changes)
    {
        long after = length;
        foreach (TextChange change in changes)
        {
            // Every change is measured against the text before any change, so its end is compared
            // with the original length.
            if (change.To > length)
            {
                return -1;
            }

            // Summed in long so large insertions cannot overflow; e.g. length 10 with From 2, To
            // 5, Insert "xy" gives 10 + 2 − 3 = 9.
            after += change.Insert.Length - (change.To - change.From);
        }

        return after;
    }

    /// <summary>The changes a document round trip wrote back, or null if they are not written as changes.</summary>
    /// <remarks>
    /// <para>
    /// An earlier round trip that never wrote the changes still wrote the text as it accepted it,
    /// and that text is the one the save asked for, so not finding any is a nothing to take in
    /// rather than a document it must be.
    /// </para>
    /// </remarks>
    public static TextChange[]? Read(JsonElement told)
    {
        // Anything but an array, null or a string included, means the changes were not written
        // this way.
        if (told.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        TextChange[] changes = new TextChange[told.GetArrayLength()];
        int count = 0;

        // A change that moves backwards, or reaches past its own end, is not one that was written.
        int tail = 0;
        foreach (JsonElement entry in told.EnumerateArray())
        {
            // Each entry must be [from, to, insert] and start at or after the previous end,
            // keeping changes ascending and apart as Apply needs; one bad entry rejects the whole
            // set.
            if (entry.ValueKind != JsonValueKind.Array || entry.GetArrayLength() != 3
                || !entry[0].TryGetInt32(out int from) || !entry[1].TryGetInt32(out int to)
                || entry[2].ValueKind != JsonValueKind.String
                || from < tail || to < from)
            {
                return null;
            }

            changes[count++] = new TextChange { From = from, To = to, Insert = entry[2].GetString() };
            tail = to;
        }

        // An empty array gives an empty set, for which Apply returns the text unchanged.
        return changes;
    }

    /// <summary>The result of the changes taken down to their places.</summary>
    /// <remarks>
    /// <para>
    /// The sum is checked in the same numbers as the text's lengths, since a document comes off a server and says how much it says in them too.
    /// </para>
    /// </remarks>
    public static string? Apply(string text, IReadOnlyList<TextChange> changes)
    {
        if (changes.Count == 0)
        {
            // The same instance comes back when nothing changes.
            return text;
        }

        long resulting = LengthAfter(text.Length, changes);
        // Rejects a change past the end and a result too long for a string.
        if (resulting is < 0 || resulting > int.MaxValue)
        {
            return null;
        }

        // The static lambda takes its state through the tuple; e.g. "hello" with From 1, To 3,
        // Insert "EY" becomes "h" + "EY" + "lo" = "hEYlo".
        return string.Create((int)resulting, (text, changes), static (span, made) =>
        {
            (string text, IReadOnlyList<TextChange> changes) = made;

            // What is taken out reads back as given; what is put there need not be what was there.
            int at = 0;
            int wrote = 0;
            foreach (TextChange change in changes)
            {
                // Copies the untouched text between the previous change and this one; changes must
                // be ascending and apart, as Read ensures.
                text.AsSpan(at, change.From - at).CopyTo(span[wrote..]);
                wrote += change.From - at;

                change.Insert.AsSpan().CopyTo(span[wrote..]);
                wrote += change.Insert.Length;

                at = change.To;
            }

            // The rest after the last change fills exactly the length LengthAfter gave.
            text.AsSpan(at).CopyTo(span[wrote..]);
        });
    }
}
