/*
 * Holds one positioned item in a lane. It is either a bar from At to Until or a mark, possibly
 * merged from several nearby marks, and both positions are fractions of the visible range.
 */
namespace Jalronor.Sdk.Ui.Components.Charts;

using Jalronor.Sdk.Ui.Primitives.Feedback;

internal sealed record TimeLanesDrawnItem
{
    public required string Key { get; init; }

    public required IReadOnlyList<string> Keys { get; init; }

    public required string Label { get; init; }

    public required DateTimeOffset Start { get; init; }

    public required DateTimeOffset? End { get; init; }

    public required double At { get; init; }

    public required double Until { get; init; }

    public required bool Bar { get; init; }

    public required bool Open { get; init; }

    public required bool Cut { get; init; }

    public required StatusTone Tone { get; init; }

    public required int Count { get; init; }

    /// <summary>
    /// This is the number of source marks folded into this item. Bars keep the default of 1, and
    /// MarkOf sets it to the length of the merged run.
    /// </summary>
    public int Joined { get; init; } = 1;
}
