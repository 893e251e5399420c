/*
 * Holds one lane's bars and point marks and lays them out for a pixel width. Consecutive marks
 * closer than TimeLanesLayout.TheNearest pixels are merged into one item, and the merged marks are
 * then interleaved with the bars by start time. The result for the last width is cached, so
 * renders at the same width reuse it.
 */
namespace Jalronor.Sdk.Ui.Components.Charts;

internal sealed class TimeLanesDrawnLane
{
    /// <summary>
    /// Caches one width and its layout. Asking for a different width replaces the entry.
    /// </summary>
    private (double Width, IReadOnlyList<TimeLanesDrawnItem> Items)? _drawn;

    public required int Place { get; init; }

    public required TimeLane Lane { get; init; }

    public required IReadOnlyList<TimeLanesDrawnItem> Bars { get; init; }

    public required IReadOnlyList<(TimeLaneItem Item, double At)> Marks { get; init; }

    public IReadOnlyList<TimeLanesDrawnItem> ItemsAt(double width)
    {
        // The widths are compared exactly, so any change in width, however small, lays the lane
        // out again.
        if (this._drawn is { } drawn && drawn.Width == width)
        {
            return drawn.Items;
        }

        var items = this.LaidOut(width);

        this._drawn = (width, items);
        return items;
    }

    private TimeLanesDrawnItem[] LaidOut(double width)
    {
        var merged = new List<TimeLanesDrawnItem>();
        var first = 0;

        // A run from first up to end grows while each mark lies near the one before it. This means
        // a chain of close marks can span more than the threshold overall. For example, marks at
        // 0.10, 0.11 and 0.12 at width 200 are 2 px apart and become one item, but at width 500
        // they are 5 px apart and stay three. A width of 0 or less merges nothing.
        for (var end = 1; end <= this.Marks.Count; end++)
        {
            var isNear = end < this.Marks.Count
                && width > 0
                && (this.Marks[end].At - this.Marks[end - 1].At) * width < TimeLanesLayout.TheNearest;

            if (!isNear)
            {
                if (this.Marks.Count > 0)
                {
                    merged.Add(this.MarkOf(first, end));
                }

                first = end;
            }
        }

        var all = new TimeLanesDrawnItem[this.Bars.Count + merged.Count];
        var bar = 0;
        var mark = 0;

        for (var slot = 0; slot < all.Length; slot++)
        {
            // This merges two lists that are already sorted by start. On equal starts the item
            // with the smaller At wins, and a bar wins a full tie. Checking mark == merged.Count
            // first keeps merged from being indexed past its end.
            var takeBar = mark == merged.Count
                || (bar < this.Bars.Count
                    && (this.Bars[bar].Start < merged[mark].Start
                        || (this.Bars[bar].Start == merged[mark].Start && this.Bars[bar].At <= merged[mark].At)));

            all[slot] = takeBar ? this.Bars[bar++] : merged[mark++];
        }

        return all;
    }

    /// <summary>
    /// The key, label, start and position come from the last mark in the run. The tone is the worst
    /// tone across the run. Counts are summed with null or values below 1 taken as 1, so counts of
    /// null, 3 and 0 give 5.
    /// </summary>
    private TimeLanesDrawnItem MarkOf(int first, int end)
    {
        var (item, at) = this.Marks[end - 1];
        var keys = new string[end - first];
        var tone = this.Marks[first].Item.Tone;
        var count = 0;
        for (var index = first; index < end; index++)
        {
            var joined = this.Marks[index].Item;
            keys[index - first] = joined.Key;
            tone = TimeLanesLayout.WorseOf(tone, joined.Tone);
            count += Math.Max(1, joined.Count ?? 1);
        }

        return new TimeLanesDrawnItem
        {
            Key = item.Key,
            Keys = keys,
            Label = item.Label,
            Start = item.Start,
            End = null,
            At = at,
            Until = at,
            Bar = false,
            Open = false,
            Cut = false,
            Tone = tone,
            Count = count,
            Joined = end - first,
        };
    }
}
