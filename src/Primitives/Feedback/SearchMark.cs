using System.Globalization;

namespace Jalronor.Sdk.Ui.Primitives.Feedback;

/// <summary>
/// The places where the text sought would fall, worked out once for a whole set of
/// words rather than one word at a time.
/// </summary>
/// <remarks>
/// Where the text sought falls within a word is not some plain string work, because a
/// culture decides which spellings fall alike: a lower and an upper letter, or a plain
/// letter and one dressed with an accent, are the same letter being searched for. That
/// comparison is the library's, and it is available only one word at a time, which on a
/// search that could match thousands of words would mean a comparison for each of them.
/// So the work happens once, over the words that are already known, and what comes back
/// is a table from each word to its places, ready to be cut along when the rows are
/// drawn.
/// </remarks>
public sealed record SearchMark
{
    /// <summary>
    /// The words as they were typed.
    /// </summary>
    public required string Text { get; init; }

    /// <summary>
    /// Each word in which the text sought falls, with the place where it does.
    /// </summary>
    public IReadOnlyDictionary<string, Range> Stretches { get; init; } = new Dictionary<string, Range>(StringComparer.Ordinal);

    /// <summary>
    /// Works out, for each of several words, where the text sought falls within it.
    /// </summary>
    /// <param name="text">The words as they were typed. A search for nothing cannot be
    /// on the screen, so an empty one marks nothing.</param>
    /// <param name="texts">The words of the rows being drawn.</param>
    /// <param name="cancellationToken">Lets a search that has been abandoned stop
    /// working through words nobody is waiting for.</param>
    public static SearchMark Of(string text, IEnumerable<string> texts, CancellationToken cancellationToken) =>
        In(text, texts, CultureInfo.CurrentCulture, cancellationToken);

    /// <summary>
    /// <see cref="Of(string,IEnumerable{string},CancellationToken)"/>, done in the
    /// background so that the rows already on the screen stay there, and stay reachable,
    /// while the precise places are worked out.
    /// </summary>
    /// <remarks>
    /// The culture the search is being answered in is taken here, before the work moves
    /// to the background.
    /// </remarks>
    public static Task<SearchMark> OfAsync(
        string text,
        IReadOnlyList<string> texts,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(texts);

        CultureInfo culture = CultureInfo.CurrentCulture;

        // The token is given to Task.Run too, so a search abandoned before the work starts ends as
        // cancelled without running.
        return Task.Run(() => In(text, texts, culture, cancellationToken), cancellationToken);
    }

    /// <summary>
    /// Where the text sought falls within <paramref name="text"/>, worked out on its own
    /// in the current culture rather than looked up among the words already known.
    /// </summary>
    public Range? Find(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        // The order is turned round here: the word given is searched in, and the text this mark
        // was made for is what is sought.
        return Find(
            CultureInfo.CurrentCulture,
            text,
            Text);
    }

    /// <summary>
    /// Where the text sought falls within the given word, or nothing where it does not.
    /// </summary>
    public Range? MarkOf(string? text)
    {
        // Looked up by exact characters, so a word that differs from one given only by case or
        // accent is not found. Find works such a word out on its own.
        return text is not null && Stretches.TryGetValue(text, out Range mark)
            ? mark
            : null;
    }

    /// <summary>
    /// Where <paramref name="sought"/> falls within <paramref name="text"/>, in the
    /// markup's own terms, or nothing where there is none.
    /// </summary>
    /// <remarks>
    /// <see cref="CompareInfo.IndexOf(ReadOnlySpan{char},ReadOnlySpan{char},CompareOptions,out int)"/>
    /// reports the length of the text it settled on, which need not be the length of what
    /// was typed, so the end is taken from the place found and that length.
    /// </remarks>
    internal static Range? Find(CultureInfo culture, string text, string sought)
    {
        // An empty text sought would otherwise match at the very start with no length.
        if (sought.Length == 0 || text.Length == 0)
        {
            return null;
        }

        int place = culture.CompareInfo.IndexOf(
            text,
            sought,
            CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace,
            out int found);

        // A text sought made only of characters the comparison ignores can be found with no
        // length. That would mark nothing, so it counts as no match.
        if (place < 0 || found == 0)
        {
            return null;
        }

        // For example, place 3 and a found length of 4 give 3..7, whatever the length of what was
        // typed.
        return new Range(place, place + found);
    }

    private static SearchMark In(
        string text,
        IEnumerable<string> texts,
        CultureInfo culture,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(texts);

        Dictionary<string, Range> stretches = new(StringComparer.Ordinal);

        int done = 0;

        foreach (string? word in texts)
        {
            // The token is looked at once every 256 words, since done & 0xFF is zero only at 256,
            // 512 and so on.
            if ((++done & 0xFF) == 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
            }

            if (word is null || stretches.ContainsKey(word))
            {
                // Told apart by their exact characters, so a culture that holds two
                // texts to be equal does not have the place of one handed to the other,
                // and a word repeated is looked at once.
                continue;
            }

            // A word with no match is left out, so MarkOf answers it as it answers a word never
            // given.
            if (Find(culture, word, text) is Range mark)
            {
                stretches[word] = mark;
            }
        }

        // Catches a cancellation in the last stretch of fewer than 256 words, so a search
        // abandoned late still throws rather than returning a table.
        cancellationToken.ThrowIfCancellationRequested();

        return new SearchMark
        {
            Text = text,
            Stretches = stretches
        };
    }
}
