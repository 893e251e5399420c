/*
 * Places each lane's items on a time range as fractions from 0 to 1 of that range. It also builds
 * the axis ticks, a "now" position and a map from item key to lane. Items that are open or have an
 * end become bars clipped to the range. All other items become marks, kept only if they fall
 * inside the range. Of computes all of this once, and each lane later merges its marks per width
 * through ItemsAt.
 */
namespace Jalronor.Sdk.Ui.Components.Charts;

using System.Globalization;
using Jalronor.Sdk.Ui.Primitives.Feedback;

public sealed class TimeLanesLayout
{
    internal const double TheNearest = 4d;

    /// <summary>
    /// The tick step is the smallest one that fits the range in at most this many whole steps.
    /// </summary>
    private const int TheMostIntervals = 8;

    /// <summary>
    /// Maps each drawn item's key to its lane place. Because keys are added with TryAdd, the first
    /// lane holding a key keeps it.
    /// </summary>
    private readonly Dictionary<string, int> _laneOf;

    private TimeLanesLayout(TimeLanesDrawnLane[] lanes, Dictionary<string, int> laneOf)
    {
        this.Lanes = lanes;
        this._laneOf = laneOf;
    }

    internal IReadOnlyList<TimeLanesTick> Ticks { get; private init; } = [];

    internal TimeLanesDrawnLane[] Lanes { get; }

    internal TimeZoneInfo Zone { get; private init; } = TimeZoneInfo.Utc;

    internal double? Now { get; private init; }

    public static TimeLanesLayout Of(
        IReadOnlyList<TimeLane> lanes,
        DateTimeOffset from,
        DateTimeOffset to,
        DateTimeOffset? now = null,
        TimeZoneInfo? zone = null,
        CultureInfo? culture = null)
    {
        ArgumentNullException.ThrowIfNull(lanes);
        zone ??= TimeZoneInfo.Local;
        culture ??= CultureInfo.CurrentCulture;

        // An empty or reversed range gives empty lanes, no ticks and no now, which also keeps
        // ShareOf from dividing by zero.
        var hasRange = to > from;
        var laneOf = new Dictionary<string, int>(StringComparer.Ordinal);
        var drawnLanes = new TimeLanesDrawnLane[lanes.Count];

        for (var place = 0; place < lanes.Count; place++)
        {
            var lane = lanes[place];
            var bars = new List<TimeLanesDrawnItem>();
            var singles = new List<TimeLaneItem>();

            if (hasRange)
            {
                foreach (var item in lane.Items)
                {
                    if (item.Open || item.End is not null)
                    {
                        if (BarOf(item, from, to) is { } bar)
                        {
                            bars.Add(bar);
                            laneOf.TryAdd(item.Key, place);
                        }
                    }
                    else if (item.Start >= from && item.Start <= to)
                    {
                        singles.Add(item);
                        laneOf.TryAdd(item.Key, place);
                    }
                }
            }

            drawnLanes[place] = new()
            {
                Place = place,
                Lane = lane,
                Bars = [.. bars.OrderBy(bar => bar.Start).ThenBy(bar => bar.At)],
                Marks = [.. singles.OrderBy(mark => mark.Start).Select(mark => (mark, ShareOf(mark.Start, from, to)))],
            };
        }

        return new TimeLanesLayout(drawnLanes, laneOf)
        {
            Ticks = hasRange ? TicksOf(from, to, zone, culture) : [],
            Zone = zone,
            Now = hasRange && now is { } at && at >= from && at <= to
                ? ShareOf(at, from, to)
                : null,
        };
    }

    internal int? LaneOf(string key) => this._laneOf.TryGetValue(key, out var place) ? place : null;

    private static readonly TimeSpan[] TheSteps =
    [
        TimeSpan.FromMinutes(1),
        TimeSpan.FromMinutes(2),
        TimeSpan.FromMinutes(5),
        TimeSpan.FromMinutes(10),
        TimeSpan.FromMinutes(15),
        TimeSpan.FromMinutes(30),
        TimeSpan.FromHours(1),
        TimeSpan.FromHours(2),
        TimeSpan.FromHours(3),
        TimeSpan.FromHours(6),
        TimeSpan.FromHours(12),
        TimeSpan.FromDays(1),
        TimeSpan.FromDays(2),
        TimeSpan.FromDays(7),
        TimeSpan.FromDays(14),
        TimeSpan.FromDays(30),
    ];

    /// <summary>
    /// The result is not clamped. For example, 10:30 on a range from 10:00 to 12:00 gives 0.25, and
    /// times outside the range fall below 0 or above 1.
    /// </summary>
    internal static double ShareOf(DateTimeOffset at, DateTimeOffset from, DateTimeOffset to)
        => (double)(at - from).Ticks / (to - from).Ticks;

    /// <summary>
    /// When the two severities are equal, the first tone is kept.
    /// </summary>
    internal static StatusTone WorseOf(StatusTone one, StatusTone other)
        => SeverityOf(other) > SeverityOf(one) ? other : one;

    private static IReadOnlyList<TimeLanesTick> TicksOf(DateTimeOffset from, DateTimeOffset to, TimeZoneInfo zone, CultureInfo culture)
    {
        var span = to - from;
        // Integer division counts whole steps. A 3-hour span gives 6 steps at 30 minutes, the
        // first that fits. Spans too long for any step fall back to 30 days, which can yield more
        // than eight ticks.
        var step = TheSteps.FirstOrDefault(
            each => span.Ticks / each.Ticks <= TheMostIntervals,
            TheSteps[^1]);
        var ticks = new List<TimeLanesTick>();
        var start = TimeZoneInfo.ConvertTime(from, zone);

        // Steps shorter than a day are aligned to local midnight in the zone. Starting from 10:07
        // with a 30-minute step, the first candidate is 10:00, which is skipped, and the first
        // tick is 10:30.
        if (step < TimeSpan.FromDays(1))
        {
            var day = new DateTimeOffset(start.Date, start.Offset);
            var into = start - day;
            for (var mark = day + TimeSpan.FromTicks(into.Ticks / step.Ticks * step.Ticks);
                mark <= to;
                mark += step)
            {
                if (mark >= from)
                {
                    var shown = TimeZoneInfo.ConvertTime(mark, zone);
                    ticks.Add(new()
                    {
                        Share = ShareOf(mark, from, to),
                        Label = shown.ToString("t", culture),
                    });
                }
            }
        }
        else
        {
            // Steps of a day or more walk local dates from the start date. Each date is given the
            // offset the zone reports for it, and its label uses the month-day pattern.
            var mark = start.Date;
            while (true)
            {
                var at = new DateTimeOffset(mark, zone.GetUtcOffset(mark));
                if (at > to)
                {
                    break;
                }

                if (at >= from)
                {
                    ticks.Add(new()
                    {
                        Share = ShareOf(at, from, to),
                        Label = at.ToString("M", culture),
                    });
                }

                mark = mark.AddDays(step.Days);
            }
        }

        return ticks;
    }

    /// <summary>
    /// Any tone not listed here ranks as the most severe.
    /// </summary>
    private static int SeverityOf(StatusTone tone) => tone switch
    {
        StatusTone.Success => 0,
        StatusTone.Neutral => 1,
        StatusTone.Info => 2,
        StatusTone.Warning => 3,
        _ => 4,
    };

    /// <summary>
    /// An open item runs to the end of the range. Items wholly outside the range are dropped, as is
    /// an open item starting exactly at the end. At and Until are clamped to 0 and 1. On a range
    /// from 0:00 to 10:00, an item from 22:00 the day before to 2:00 gets At 0, Until 0.2 and Cut
    /// true.
    /// </summary>
    private static TimeLanesDrawnItem? BarOf(TimeLaneItem item, DateTimeOffset from, DateTimeOffset to)
    {
        var end = item.Open ? to : (DateTimeOffset)item.End!;
        if (item.Start > to || end < from || (item.Open && item.Start == to))
        {
            return null;
        }

        var at = Math.Max(0d, ShareOf(item.Start, from, to));
        return new()
        {
            Key = item.Key,
            Keys = [item.Key],
            Label = item.Label,
            Start = item.Start,
            End = item.Open ? null : item.End,
            At = at,
            Until = Math.Min(1d, ShareOf(end, from, to)),
            Bar = true,
            Open = item.Open,
            Cut = item.Start < from,
            Tone = item.Tone,
            Count = 1,
        };
    }
}
