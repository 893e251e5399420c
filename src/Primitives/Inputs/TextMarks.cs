namespace Jalronor.Sdk.Ui.Primitives.Inputs;

/// <summary>
/// A way of finding and describing the noteworthy parts of some text - the variable reference in a pipe
/// expression, say - wired up as a set of functions, because who knows what it is being found by.
/// We don't, that is the whole point.
/// </summary>
public sealed record TextMarks
{
    /// <summary>How long the field waits once it stops being typed in, before it asks, by default.</summary>
    public static readonly TimeSpan DefaultInterval = TimeSpan.FromMilliseconds(300);

    /// <summary>
    /// You get the text, ye'll give back where the noteworthy parts are. They do as they please to find
    /// them.
    /// </summary>
    public required Func<string, CancellationToken, Task<IReadOnlyList<TextMark>>> Find { get; init; }

    /// <summary>
    /// You get the mark and the text, ye'll give back what hovering over it should show. Might be the same
    /// text, or some of it regrouped, or nothing at all - no promises.
    /// </summary>
    public required Func<TextMark, string, CancellationToken, Task<TextMarkDescription>> Describe { get; init; }

    /// <summary>How long to wait once the typing stops, before asking. Give it zero and it asks right away.</summary>
    public TimeSpan Interval { get; init; } = DefaultInterval;

    /// <summary>
    /// Asks, and gives back the marks the way <see cref="TextMark"/> wants them - in order, not outside
    /// what the text is, and none of them empty - because it happens to ask the same daft way every time:
    /// so it's written once, not in every set of marks anyone writes. The marks it hands back afterwards
    /// don't say where they were taken from, quite right - so you get the text too, to go with them when
    /// there's something to be told about them.
    /// </summary>
    public async Task<IReadOnlyList<TextMark>> InAsync(string text, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Whatever Find hands back goes through Kept, so callers only ever see marks inside the
        // text.
        return Kept(text, await Find(text, cancellationToken).ConfigureAwait(false));
    }

    /// <summary>
    /// Takes them in start order and leaves out any that are empty or fall outside the text - whatever
    /// someone hands back, whether trusted or not - and trims any that stick out past the end.
    /// </summary>
    private static IReadOnlyList<TextMark> Kept(string text, IReadOnlyList<TextMark> found)
    {
        List<TextMark> kept = [];
        var floor = 0;

        // OrderBy is stable, so marks with the same start keep the order Find gave them.
        foreach (var mark in found.OrderBy(mark => mark.Start))
        {
            // Anything starting before the last kept end overlaps it and is dropped, so the kept
            // marks never overlap; with equal starts the first in the found order wins.
            if (mark.Start < floor || mark.Start >= text.Length || mark.Length <= 0)
            {
                continue;
            }

            // A mark running past the end keeps its start and is cut to what's left; text of 10
            // with a mark at 8 of length 5 keeps length 2.
            var trimmed = mark.End > text.Length ? mark with { Length = text.Length - mark.Start } : mark;
            kept.Add(trimmed);
            // The next mark may start exactly here, since End is one past the last character.
            floor = trimmed.End;
        }

        return kept;
    }
}
