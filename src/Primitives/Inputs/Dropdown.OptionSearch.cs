using Jalronor.Sdk.Ui.Primitives.Feedback;
using System.Globalization;

namespace Jalronor.Sdk.Ui.Primitives.Inputs;

/// <summary>
/// An option a search kept, with the run of its label that matched.
/// </summary>
public sealed record OptionMatch
{
    /// <summary>The kept option's value.</summary>
    public required string Value { get; init; }

    /// <summary>The matched run of the option's <i>label</i>, or
    /// <see langword="null"/> when the option was kept on other grounds.</summary>
    public Range? Mark { get; init; }

    /// <summary>The group the option belongs to, or <see langword="null"/>
    /// for leading options and options outside any group.</summary>
    public string? Group { get; init; }
}

/// <summary>A search over a dropdown's options: pure and synchronous, with
/// <see cref="FindAsync"/> to run it off the calling thread.</summary>
public static class OptionSearch
{
    /// <summary>How long a search waits for typing to pause.</summary>
    public static readonly TimeSpan Interval = TimeSpan.FromMilliseconds(150);

    /// <summary>Finds the options that match the text: leading options first,
    /// then those outside any group, then grouped ones, group by group in
    /// order of first appearance. Empty text keeps every option unmarked. The
    /// token is checked every 256 options and once at the end.</summary>
    public static OptionSearchResult Find(
        string text, IEnumerable<SearchedOption> options, CultureInfo culture, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(culture);

        var leading = new List<OptionMatch>();
        var free = new List<OptionMatch>();
        var groups = new Dictionary<string, List<OptionMatch>>(StringComparer.Ordinal);
        var order = new List<string>();

        var seen = 0;
        foreach (var option in options)
        {
            // The mask is zero when seen is a multiple of 256, so the token is checked at the
            // 256th, 512th and later options.
            if (((++seen) & 0xFF) == 0) // every 256th option
            {
                cancellationToken.ThrowIfCancellationRequested();
            }

            if (Kept(option, text, culture) is not { } kept)
            {
                continue;
            }

            if (option.Leading)
            {
                leading.Add(new OptionMatch { Value = option.Value, Mark = kept.Mark });
            }
            else if (option.Group is null)
            {
                free.Add(new OptionMatch { Value = option.Value, Mark = kept.Mark });
            }
            else
            {
                // Groups are keyed with ordinal comparison, so names differing only in case stay
                // separate. They are ordered by the first kept option in each group, not by the
                // first option overall.
                if (!groups.TryGetValue(option.Group, out var children))
                {
                    children = groups[option.Group] = [];
                    order.Add(option.Group);
                }
                children.Add(new OptionMatch { Value = option.Value, Mark = kept.Mark, Group = option.Group });
            }
        }

        // Also catches a cancellation that lands after the last periodic check, including for
        // lists shorter than 256.
        cancellationToken.ThrowIfCancellationRequested();

        return new OptionSearchResult
        {
            Text = text,
            Matches = [.. leading, .. free, .. order.SelectMany(group => groups[group])],
        };
    }

    /// <summary>Runs <see cref="Find"/> on the thread pool with the caller's
    /// current culture.</summary>
    public static Task<OptionSearchResult> FindAsync(
        string text, IReadOnlyList<SearchedOption> options, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(options);

        // Read on the calling thread because pool threads may not carry the caller's culture. The
        // token also cancels the task before it starts.
        var culture = CultureInfo.CurrentCulture;
        return Task.Run(() => Find(text, options, culture, cancellationToken), cancellationToken);
    }

    /// <summary>Whether an option is kept: by its label, with the matched
    /// run, or else by its secondary text, unmarked. Empty text keeps every
    /// option.</summary>
    private static (Range? Mark, bool)? Kept(SearchedOption option, string text, CultureInfo culture)
    {
        if (text.Length == 0)
        {
            return (null, true); // The constant answer: all kept, none marked.
        }

        // Label first: only a match there is marked.
        if (SearchMark.Find(culture, option.Label, text) is { } mark)
        {
            return (mark, true);
        }

        // A match in the secondary text keeps the option but leaves Mark null, since the range
        // would not point into the label.
        return option.Also is not null && SearchMark.Find(culture, option.Also, text) is not null
            ? (null, true)
            : null;
    }
}

/// <summary>A search's text and the options it kept, in display order.</summary>
public sealed record OptionSearchResult
{
    public required string Text { get; init; }

    public required IReadOnlyList<OptionMatch> Matches { get; init; }
}
