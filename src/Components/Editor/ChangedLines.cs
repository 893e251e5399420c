namespace Jalronor.Sdk.Ui.Components.Editor;

/// <summary>
/// The lines a pasted replacement touched, from the two texts alone, so the editor can mark
/// them without asking the server which they are.
/// </summary>
public static class ChangedLines
{
    /// <summary>
    /// The lines of the presented file the replacement made change, off a worker so a file the
    /// size the limit allows does not stop the editor answering.
    /// </summary>
    /// <param name="before">The file as it was.</param>
    /// <param name="after">The file as the edit left it.</param>
    /// <param name="cancellation">Stops the work if the editor has been torn down.</param>
    /// <returns>The changed lines, one based, ascending and without duplicates.</returns>
    public static Task<IReadOnlyList<int>> BetweenAsync(string before, string after, CancellationToken cancellation)
    {
        // The arguments are checked before Task.Run, so a null argument throws at the call rather
        // than inside the returned task.
        ArgumentNullException.ThrowIfNull(before);
        ArgumentNullException.ThrowIfNull(after);

        return Task.Run(() => Between(before, after), cancellation);
    }

    /// <summary>The lines of the presented file the replacement made change.</summary>
    /// <param name="before">The file as it was.</param>
    /// <param name="after">The file as the edit left it.</param>
    /// <returns>The changed lines, one based, ascending and without duplicates.</returns>
    public static IReadOnlyList<int> Between(string before, string after)
    {
        ArgumentNullException.ThrowIfNull(before);
        ArgumentNullException.ThrowIfNull(after);

        List<int> starts = LineStarts(after);
        SortedSet<int> changed = [];

        // Where the pieces so far have moved the rest of the text.
        int shifted = 0;

        // Each piece's From and To are positions in the before text, and the pieces come in
        // ascending order. The running shift maps each one into the after text.
        foreach (TextChange piece in TextDiff.Changes(before, after))
        {
            ReadOnlySpan<char> removed = before.AsSpan(piece.From, piece.To - piece.From);
            ReadOnlySpan<char> added = piece.Insert.AsSpan();

            // If an earlier piece replaced 2 characters with 5, shifted is 3, and a piece at
            // before position 10 starts at 13 in the after text.
            int from = piece.From + shifted;
            int to = from + added.Length;

            // Measured afterwards, since the pieces before it are what move it.
            shifted += added.Length - removed.Length;

            (int first, int last) = Touched(after, from, to, removed, added);

            // A pure removal of whole lines comes back as (from, from - 1) and is skipped here.
            if (first > last)
            {
                // Nothing of this piece is in the file any more, so nothing to mark.
                continue;
            }

            // Both ends are turned into lines, and every line between them is marked. The sorted
            // set removes the repeats where pieces share a line.
            for (int line = LineAt(starts, first); line <= LineAt(starts, last); line++)
            {
                changed.Add(line);
            }
        }

        return [.. changed];
    }

    /// <summary>
    /// The span of the presented file <paramref name="from"/> and <paramref name="to"/> touch,
    /// narrowed when the edit wrote or cut whole lines with their newline.
    /// </summary>
    /// <param name="after">The presented file.</param>
    /// <param name="from">The change's first character, as the presented file is now.</param>
    /// <param name="to">The change's end, as the presented file is now.</param>
    /// <param name="deleted">What it removed.</param>
    /// <param name="inserted">What it wrote.</param>
    private static (int First, int Last) Touched(string after, int from, int to, ReadOnlySpan<char> deleted, ReadOnlySpan<char> inserted)
    {
        // Inserting "x\n" at the start of a line gives (from, from + 1). Only the new line is
        // marked, not the line pushed down after it.
        if ((from == 0 || after[from - 1] == '\n') && EndsALine(deleted) && EndsALine(inserted))
        {
            // Whole lines written or cut at a line's start end with their own newline; the line
            // after them is untouched, so the span stops before it, and a pure removal marks nothing.
            return (from, to - 1);
        }

        // Inserting "\nx" at the end of a line gives (from + 1, from + 1). The line it was typed
        // after is unchanged and is not marked.
        if ((to == after.Length || after[to] == '\n') && StartsALine(deleted) && StartsALine(inserted))
        {
            // Whole lines cut at a line's end take that line's newline with them and leave its
            // text as it was: a pure removal marks nothing, and what was written is marked after
            // the newline it starts with.
            return inserted.IsEmpty
                ? (to, to - 1)
                : (from + 1, Math.Max(from + 1, to - 1));
        }

        // When neither case applies, the to end is inclusive. A change that ends just before a
        // newline then stays on its own line, and one ending at a newline also marks the line the
        // newline closes.
        return (from, to);
    }

    /// <summary>Whether a change ended the line it was on.</summary>
    /// <param name="piece">What it removed or wrote.</param>
    /// <returns>True when it is empty or ends with the line feed that terminates the line.</returns>
    /// <remarks>Nothing is a line ended, so a change that added or removed nothing is left as its bounds see it.</remarks>
    private static bool EndsALine(ReadOnlySpan<char> piece) => piece.IsEmpty || piece[^1] == '\n';

    /// <summary>Whether a change began the line it was on.</summary>
    /// <param name="piece">What it removed or wrote.</param>
    /// <returns>True when it is empty or starts with the line feed whose line it is written at.</returns>
    /// <remarks>Nothing is a line begun, so a change that added or removed nothing is left as its bounds see it.</remarks>
    private static bool StartsALine(ReadOnlySpan<char> piece) => piece.IsEmpty || piece[0] == '\n';

    /// <summary>The position every line starts at, which is what a position is turned into a line with.</summary>
    /// <param name="text">The file to index.</param>
    /// <returns>One position per line, the first of them zero.</returns>
    private static List<int> LineStarts(string text)
    {
        List<int> starts = [0];

        // A file ending in a newline gets a final start equal to its length, so a position at the
        // very end lands on the empty last line.
        for (int at = text.IndexOf('\n'); at >= 0; at = text.IndexOf('\n', at + 1))
        {
            starts.Add(at + 1);
        }

        return starts;
    }

    /// <summary>The line a position is on, one based, so the order of the lines matches the order of the positions.</summary>
    /// <param name="starts">Where each line starts, in order.</param>
    /// <param name="position">A position between, or at the first or last character of, the file.</param>
    /// <returns>The one based number of the line the position is on.</returns>
    private static int LineAt(List<int> starts, int position)
    {
        int at = starts.BinarySearch(position);

        // An exact hit at index i is line i + 1. Otherwise the complement is the count of starts
        // below the position, which is its line. With starts [0, 4, 9], position 6 is line 2 and
        // position 4 is also line 2.
        return at < 0 ? ~at : at + 1;
    }
}
