namespace Jalronor.Sdk.Ui.Components.Editor;

using System.Buffers;
using System.Text;

/// <summary>
/// Works out the edits that turn one text into another, so an editor can
/// hand the embedded editor what it actually changed and leave the caret,
/// the selection and the undo history where they are.
/// </summary>
internal static class TextDiff
{
    /// <summary>The most edits the difference is searched for before it gives up.</summary>
    /// <remarks>
    /// <para>
    /// The search costs the number of edits squared, so the limit is what keeps a very different
    /// text from blocking the page.
    /// </para>
    /// </remarks>
    public const int MostEdits = 2000;

    /// <summary>The edits that turn <paramref name="before"/> into <paramref name="after"/>.</summary>
    /// <remarks>
    /// <para>
    /// The result never spans a change that did not make it: text that was already the same on both
    /// sides is left alone, so the embedded editor keeps its place, its selection, and what it has
    /// yet to tell its host.
    /// </para>
    /// </remarks>
    /// <exception cref="ArgumentNullException"><paramref name="before"/> or <paramref name="after"/> is null.</exception>
    public static IReadOnlyList<TextChange> Changes(string before, string after)
    {
        ArgumentNullException.ThrowIfNull(before);
        ArgumentNullException.ThrowIfNull(after);

        // Shared prefix and suffix are cut off first, so the quadratic search only sees the middle
        // that differs.
        int start = before.AsSpan().CommonPrefixLength(after.AsSpan());
        // The suffix may only use characters the prefix has not taken, so they never overlap: "aa"
        // to "aaa" gives prefix 2 and suffix 0, not 2.
        int shared = Math.Min(before.Length, after.Length) - start;

        int kept = 0;
        while (kept < shared && before[before.Length - kept - 1] == after[after.Length - kept - 1])
        {
            kept++;
        }

        ReadOnlySpan<char> left = before.AsSpan(start, before.Length - start - kept);
        ReadOnlySpan<char> right = after.AsSpan(start, after.Length - start - kept);

        // Identical texts give no changes at all.
        if (left.IsEmpty && right.IsEmpty)
        {
            return [];
        }

        // A pure insertion or removal is already one change; the finer search only runs when both
        // sides have text.
        if (!left.IsEmpty && !right.IsEmpty)
        {
            List<(bool Inserted, int At, int From)>? edits = Script(left, right);
            if (edits is not null)
            {
                return Grouped(edits, right, start);
            }
        }

        // Also reached when the search gives up, replacing the whole differing middle; e.g. "abc"
        // to "abxbc" gives From 2, To 2, Insert "xb".
        return
        [
            new TextChange
            {
                From = start,
                To = before.Length - kept,
                Insert = right.ToString(),
            },
        ];
    }

    /// <summary>The edits between two spans that share no end, or null if there are too many.</summary>
    /// <remarks>
    /// <para>
    /// The differences are found one run at a time: each step only costs as much as the runs it adds, so a difference that is two small
    /// edits is found at once.
    /// </para>
    /// </remarks>
    private static List<(bool Inserted, int At, int From)>? Script(ReadOnlySpan<char> left, ReadOnlySpan<char> right)
    {
        int n = left.Length;
        int m = right.Length;

        // n + m edits always suffice (remove all, insert all), so the search needs no more than
        // that.
        int limit = Math.Min(n + m, MostEdits);
        // Shifts diagonals −limit−1 to limit+1 onto indices 0 to 2·limit+2, which the frontier's
        // length covers.
        int offset = limit + 1;

        // Where each run along every diagonal got to, for as many runs as are counted.
        int[] frontier = new int[(2 * limit) + 3];
        List<int[]> trace = [];

        for (int count = 0; count <= limit; count++)
        {
            // Saved before this round changes it, so trace[count] holds where every diagonal got
            // with count − 1 edits; backtracking reads it to find each step's predecessor.
            trace.Add((int[])frontier.Clone());

            for (int diagonal = -count; diagonal <= count; diagonal += 2)
            {
                // At the lowest diagonal, or when the diagonal above reached further, step down
                // from it (an insertion); otherwise step right from the one below (a removal).
                int at = diagonal == -count || diagonal != count && frontier[offset + diagonal - 1] < frontier[offset + diagonal + 1]
                    ? frontier[offset + diagonal + 1]
                    : frontier[offset + diagonal - 1] + 1;
                int from = at - diagonal;

                // Matching characters are followed at no cost.
                while (at < n && from < m && left[at] == right[from])
                {
                    at++;
                    from++;
                }

                frontier[offset + diagonal] = at;

                // Both ends reached, so count is the fewest edits.
                if (at >= n && from >= m)
                {
                    return Backtracked(trace, offset, n, m);
                }
            }
        }

        // The difference is too large to be searched this way; the caller replaces it all.
        return null;
    }

    private static List<(bool Inserted, int At, int From)> Backtracked(
        List<int[]> trace,
        int offset,
        int n,
        int m)
    {
        List<(bool Inserted, int At, int From)> edits = [];
        int at = n;
        int from = m;

        // Walks from the end back to the start; count 0 has no step before it, only the leading
        // run of matches.
        for (int count = trace.Count - 1; count > 0; count--)
        {
            int[] frontier = trace[count];
            int diagonal = at - from;

            // Whether this run followed an insertion or a removal.
            bool inserted = diagonal == -count || (diagonal != count && frontier[offset + diagonal - 1] < frontier[offset + diagonal + 1]);
            int previous = inserted ? diagonal + 1 : diagonal - 1;

            // Where the run before it ended.
            int previousAt = frontier[offset + previous];
            int previousFrom = previousAt - previous;

            while (at > previousAt && from > previousFrom)
            {
                at--;
                from--;
            }

            // Recorded where the step began: At is the place in left, From the place in right, so
            // an insertion adds right[From] before left[At] and a removal drops left[At].
            edits.Add(inserted ? (true, previousAt, previousFrom) : (false, previousAt, previousFrom));

            at = previousAt;
            from = previousFrom;
        }

        // Collected back to front; Grouped needs them in text order.
        edits.Reverse();
        return edits;
    }

    /// <summary>The edits with the ones that touch taken as one, back in the coordinates of the whole text.</summary>
    private static List<TextChange> Grouped(
        List<(bool Inserted, int At, int From)> edits,
        ReadOnlySpan<char> right,
        int shift)
    {
        List<TextChange> changes = [];

        // The place an edit is taken from, and the place its own counting is about, so that an
        // insertion is not joined to the edit before it.
        int? from = null;
        int to = 0;
        StringBuilder inserted = new();

        void Close()
        {
            if (from is int left)
            {
                // Shifted by the prefix cut off in Changes, so positions refer to the whole text.
                changes.Add(new TextChange { From = left + shift, To = to + shift, Insert = inserted.ToString() });
                inserted.Clear();
            }
        }

        foreach ((bool isInsertion, int at, int rightFrom) in edits)
        {
            // An edit that does not start where the open change ends begins a new one.
            if (from is null || at != to)
            {
                Close();
                from = at;
                to = at;
            }

            if (isInsertion)
            {
                // Insertions leave the end alone, so several at one spot join one change.
                inserted.Append(right[rightFrom]);
            }
            else
            {
                // A removal extends the change by one; e.g. removals at 3 and 4, then an insertion
                // at 5, give From 3, To 5.
                to = at + 1;
            }
        }

        Close();

        return changes;
    }
}
