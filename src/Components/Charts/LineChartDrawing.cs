using System.Globalization;
using System.Text.Json;

namespace Jalronor.Sdk.Ui.Components.Charts;

/// <summary>One line chart, projected onto a time range and serialized for the browser.</summary>
public sealed class LineChartDrawing {
    private static long _made;

    /// <summary>
    /// Numbers come from a process-wide counter and are unique across threads, which lets an
    /// extension name the drawing it continues.
    /// </summary>
    internal long Number { get; } = Interlocked.Increment(ref _made);
    internal string Json { get; private init; } = "";
    /// <summary>One entry per guide, in the given order. A guide whose value is not finite keeps its
    /// name and has a <see langword="null"/> value.</summary>
    internal IReadOnlyList<LineChartGuideEntry> Guides { get; private init; } = [];
    /// <summary>Point marks inside the range, ordered by time; empty when the range does not run
    /// forward.</summary>
    internal IReadOnlyList<LineChartInstant> Instants { get; private init; } = [];
    internal IReadOnlyList<string> Hidden { get; private init; } = [];
    private LineChartDrawing() { }
    /// <summary>The number of the drawing that <see cref="Extension"/> continues, or <see langword="null"/>
    /// when there is no extension.</summary>
    internal long? Follows { get; private init; }
    /// <summary>A small append-only continuation, or <see langword="null"/> to seed the whole drawing.</summary>
    internal string? Extension { get; private init; }
    internal LineChartModuleDrawing Module { get; private init; } = null!;
    internal IReadOnlyList<LineChartDrawnSeries> Series => Module.Series;
    /// <summary>A non-empty set of series, every one of them hidden.</summary>
    internal bool AllHidden => Module.Series.Count > 0 && Hidden.Count == Module.Series.Count;
    internal bool Empty => Module.Empty;
    internal int Height => Module.Height;

    /// <summary>Projects and serializes one range. When <paramref name="previous"/> is given, an
    /// append-only extension is serialized as well if formatting, culture, zone, height and every
    /// series's identity are unchanged and each series only dropped its oldest points and appended
    /// new ones.</summary>
    /// <remarks><paramref name="culture"/> and <paramref name="zone"/> default to the current culture and
    /// the local time zone.</remarks>
    public static LineChartDrawing Of(
        IReadOnlyList<ChartSeries> series, DateTimeOffset from, DateTimeOffset to,
        IReadOnlyList<ChartGuide>? guides = null, IReadOnlyList<ChartMark>? marks = null,
        ChartValueFormat format = ChartValueFormat.Number, int height = 180,
        CultureInfo? culture = null, TimeZoneInfo? zone = null, LineChartDrawing? previous = null) {
        ArgumentNullException.ThrowIfNull(series);
        guides ??= [];
        marks ??= [];
        culture ??= CultureInfo.CurrentCulture;
        zone ??= TimeZoneInfo.Local;
        var drawn = new LineChartDrawnSeries[series.Count];
        var hidden = new List<string>();
        for (var index = 0; index < series.Count; index++) {
            var each = series[index];
            // Points outside the range or with NaN or infinite values are left out; sorting by
            // time is what lets ExtendedOf compare arrays by position.
            var points = each.Points.Where(point => point.At >= from && point.At <= to && double.IsFinite(point.Value))
                .OrderBy(point => point.At).ToArray();
            // A hidden series still ships its points.
            drawn[index] = new() {
                Key = each.Key, Name = each.Name, Dashed = each.Dashed, Shown = !each.Hidden,
                At = Array.ConvertAll(points, point => SecondsOf(point.At)),
                Values = Array.ConvertAll(points, point => point.Value)
            };
            if (each.Hidden) hidden.Add(each.Key);
        }
        var numbers = culture.NumberFormat;
        // Formatting lives on the module; an extension only follows a module formatted the same way.
        var module = new LineChartModuleDrawing {
            From = SecondsOf(from), To = SecondsOf(to), Series = drawn,
            Guides = [.. guides.Where(guide => double.IsFinite(guide.Value))
                .Select(guide => new LineChartDrawnGuide { Name = guide.Name, Value = guide.Value })],
            Marks = MarksInside(marks, from, to),
            Format = format switch {
                ChartValueFormat.Percent => "percent",
                ChartValueFormat.Cores => "cores",
                ChartValueFormat.Bytes => "bytes",
                ChartValueFormat.PerSecond => "perSecond",
                _ => "number"
            },
            Decimal = numbers.NumberDecimalSeparator, Group = numbers.NumberGroupSeparator,
            Culture = culture.Name, TimeZone = IanaNameOf(zone), Height = height,
            Empty = !drawn.Any(each => each.Shown && each.Values.Count >= 2)
        };
        // A previous drawing only ever provides an extension; Json always holds the full drawing,
        // so the browser can seed from it whatever happened before.
        var extension = previous is null ? null : ExtensionOf(previous.Module, module);
        return new() {
            Json = JsonSerializer.Serialize(module, LineChartJsonContext.Default.LineChartModuleDrawing),
            Module = module, Follows = extension is null ? null : previous!.Number,
            Extension = extension is null ? null
                : JsonSerializer.Serialize(extension, LineChartJsonContext.Default.LineChartModuleExtension),
            // Every guide keeps its entry; a non-finite one carries no formatted value.
            Guides = [.. guides.Select(guide => new LineChartGuideEntry {
                Name = guide.Name, Value = double.IsFinite(guide.Value)
                    ? ChartValueWriter.Write(guide.Value, format, numbers) : null
            })],
            Instants = to <= from ? [] : [.. marks.Where(mark => mark.End is null && mark.At >= from && mark.At <= to)
                .OrderBy(mark => mark.At).Select(mark => new LineChartInstant {
                    Key = mark.Key, Label = mark.Label,
                    Share = TimeLanesLayout.ShareOf(mark.At, from, to), Tone = mark.Tone })],
            Hidden = hidden
        };
    }

    /// <summary>
    /// Millisecond precision in fractional seconds, so for example 1500 ms gives 1.5; instants that
    /// differ by less than a millisecond become equal.
    /// </summary>
    private static double SecondsOf(DateTimeOffset at) => at.ToUnixTimeMilliseconds() / 1000d;

    /// <summary>
    /// A Windows zone with no IANA equivalent gives null, so the browser falls back to its own
    /// default zone.
    /// </summary>
    private static string? IanaNameOf(TimeZoneInfo zone) =>
        zone.HasIanaId ? zone.Id
        : TimeZoneInfo.TryConvertWindowsIdToIanaId(zone.Id, out var iana) ? iana
        : null;

    /// <summary>Keeps point marks inside <paramref name="from"/> through <paramref name="to"/> and ranges
    /// that overlap it, clipping ranges to it; a range that ends before it starts is dropped.</summary>
    private static IReadOnlyList<LineChartDrawnMark> MarksInside(IReadOnlyList<ChartMark> marks, DateTimeOffset from, DateTimeOffset to) =>
        [.. marks.Where(mark => mark.End is null
                ? mark.At >= from && mark.At <= to
                : mark.At <= to && mark.End.Value >= from && mark.End.Value >= mark.At)
            .Select(mark => new LineChartDrawnMark {
                Key = mark.Key, Label = mark.Label, At = SecondsOf(mark.At < from ? from : mark.At),
                End = mark.End is { } end ? SecondsOf(end < to ? end : to) : null,
                Role = Primitives.Feedback.StatusTones.RoleOf(mark.Tone)
            })];

    /// <summary>The append-only continuation from <paramref name="before"/> to <paramref name="after"/>,
    /// or <see langword="null"/> when formatting, height or the series changed in a way one cannot
    /// represent.</summary>
    private static LineChartModuleExtension? ExtensionOf(LineChartModuleDrawing before, LineChartModuleDrawing after) {
        // The extension carries no formatting, culture, zone or height, so any change in these has
        // to send a full drawing.
        if (before.Format != after.Format || before.Decimal != after.Decimal || before.Group != after.Group
            || before.Culture != after.Culture || before.TimeZone != after.TimeZone || before.Height != after.Height
            || before.Series.Count != after.Series.Count) {
            return null;
        }
        var series = new LineChartExtendedSeries[after.Series.Count];
        for (var index = 0; index < series.Length; index++) {
            // One series that cannot be continued makes the whole drawing ship in full, so the
            // browser never mixes an extension with a reseed.
            if (ExtendedOf(before.Series[index], after.Series[index], after.From) is not { } each) return null;
            series[index] = each;
        }
        // Guides, marks and the empty flag are carried whole, so they may change between drawings.
        return new() {
            From = after.From, To = after.To, Series = series, Guides = after.Guides, Marks = after.Marks,
            Empty = after.Empty
        };
    }

    /// <summary>A series continues another when its identity is unchanged, every dropped point lies
    /// before <paramref name="from"/>, and the kept points match the new ones in instants and values.</summary>
    private static LineChartExtendedSeries? ExtendedOf(LineChartDrawnSeries before, LineChartDrawnSeries after, double from) {
        // Identity travels only in the full drawing, so a renamed, restyled or newly hidden series
        // cannot be sent as an extension.
        if (before.Key != after.Key || before.Name != after.Name || before.Dashed != after.Dashed
            || before.Shown != after.Shown) {
            return null;
        }
        // These casts hold because Of always builds At and Values with Array.ConvertAll; a series
        // built with any other list type would throw here.
        var beforeAt = (double[])before.At;
        var afterAt = (double[])after.At;
        // With no new points, every earlier point counts as dropped; otherwise the earlier points
        // before the first new instant are the dropped ones. For example, earlier instants 10, 20,
        // 30 and a first new instant of 20 give two remaining points and one dropped.
        var remaining = afterAt.Length == 0 ? beforeAt.Length : FirstAtOrAfter(beforeAt, afterAt[0]);
        var shared = beforeAt.Length - remaining;
        // The kept points must fit inside the new series, the last dropped point must lie before
        // the new range starts, and the kept instants must equal the head of the new ones;
        // otherwise the browser cannot rebuild the series.
        if (shared > afterAt.Length || (remaining > 0 && beforeAt[remaining - 1] >= from)
            || !beforeAt.AsSpan(remaining).SequenceEqual(afterAt.AsSpan(0, shared))) {
            return null;
        }
        var beforeValues = (double[])before.Values;
        var afterValues = (double[])after.Values;
        // Equal instants are not enough; a changed value at a kept instant forces a full drawing.
        if (!beforeValues.AsSpan(remaining).SequenceEqual(afterValues.AsSpan(0, shared))) return null;
        // The tail after the shared head is what the browser appends once it has dropped the first
        // Drop points.
        return new() {
            Drop = remaining,
            At = afterAt[shared..], Values = afterValues[shared..]
        };
    }

    /// <summary>
    /// Binary search over instants sorted in ascending order; it returns the first index whose
    /// instant is not less than the given one, or the length when every instant is earlier.
    /// </summary>
    private static int FirstAtOrAfter(double[] instants, double instant) {
        var lower = 0;
        var upper = instants.Length;
        while (lower < upper) {
            // This form keeps the midpoint from overflowing when lower and upper are large.
            var middle = lower + (upper - lower) / 2;
            if (instants[middle] < instant) lower = middle + 1;
            else upper = middle;
        }
        return lower;
    }
}

/// <summary>One guide ready for encoding; an absent value is a non-finite guide that keeps its name.</summary>
internal sealed record LineChartGuideEntry {
    public required string Name { get; init; }
    public required string? Value { get; init; }
}

/// <remarks>A range that starts before the chart's range or ends after it is clipped to it; a point mark
/// has a <see langword="null"/> <see cref="End"/>. <see cref="Role"/> is derived from the mark's tone.</remarks>
internal sealed record LineChartDrawnMark {
    public required string Key { get; init; }
    public required string Label { get; init; }
    public required double At { get; init; }
    public required double? End { get; init; }
    public required string Role { get; init; }
}

/// <remarks>One guide line with a finite value: its name and its raw value.</remarks>
internal sealed record LineChartDrawnGuide {
    public required string Name { get; init; }
    public required double Value { get; init; }
}

/// <remarks><see cref="At"/> holds unix seconds and <see cref="Values"/> the raw values, both ordered
/// by time. Both are arrays.</remarks>
internal sealed record LineChartDrawnSeries {
    public required string Key { get; init; }
    public required string Name { get; init; }
    public required bool Dashed { get; init; }
    /// <summary>False when the series is hidden; a hidden series still carries its points.</summary>
    public required bool Shown { get; init; }
    public required IReadOnlyList<double> At { get; init; }
    public required IReadOnlyList<double> Values { get; init; }
}
