/*
 * Immutable records describing labelled lanes of time-stamped items, each item carrying a start,
 * an optional end, a status tone and an optional count.
 */
using Jalronor.Sdk.Ui.Primitives.Feedback;

namespace Jalronor.Sdk.Ui.Components.Charts;

public sealed record TimeLane
{
    public required string Key { get; init; }
    public required string Label { get; init; }
    public string? Caption { get; init; }
    /// <summary>
    /// Defaults to an empty collection when the initializer leaves it out.
    /// </summary>
    public IReadOnlyList<TimeLaneItem> Items { get; init; } = [];
}

public sealed record TimeLaneItem
{
    public required string Key { get; init; }
    public required DateTimeOffset Start { get; init; }
    /// <summary>
    /// An item may have only a start, and Open is set on its own rather than derived from End.
    /// </summary>
    public DateTimeOffset? End { get; init; }
    public bool Open { get; init; }
    public StatusTone Tone { get; init; }
    public required string Label { get; init; }
    public int? Count { get; init; }
}
