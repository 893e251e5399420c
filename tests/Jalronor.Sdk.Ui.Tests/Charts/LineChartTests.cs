/*
 * Renders LineChart with bUnit over a fixed one-hour UTC window and the en-US culture, and checks
 * what the chart hands its script module and draws around it. The tests cover which series, points
 * and marks reach the mount payload and how they are filtered, sorted and clipped; how near marks
 * join once the script reports where the plot lies; when a later drawing is sent as an extension
 * and when it is sent whole; and how guide values are written in each value format. Every drawing
 * is built through LineChartDrawing.Of, so each test varies only its series, marks, window, format
 * or previous drawing.
 */
using System.Globalization;
using System.Text.Json;
using Jalronor.Sdk.Ui.Components.Charts;
using Jalronor.Sdk.Ui.Primitives.Feedback;

namespace Jalronor.Sdk.Ui.Tests.Charts;

public class LineChartTests : KitTest
{
    /// <summary>
    /// Path of the script module the chart imports; setting it up with bUnit records each call the
    /// chart makes to it, so a test can read the arguments.
    /// </summary>
    private const string Module = "./_content/Jalronor.Sdk.Ui/Components/Charts/LineChart.razor.js";
    /// <summary>
    /// Points and marks are placed in minutes after this start, so minute 60 is the window's end.
    /// </summary>
    private static readonly DateTimeOffset From = new(2024, 5, 1, 12, 0, 0, TimeSpan.Zero);
    private static readonly DateTimeOffset To = From.AddHours(1);
    /// <summary>
    /// A fixed culture makes numbers and labels come out the same on every machine.
    /// </summary>
    private static readonly CultureInfo English = CultureInfo.GetCultureInfo("en-US");

    /// <summary>
    /// The points keep the order they are given in, so a test can pass them unsorted, outside the
    /// window or as NaN and see what the chart does with them.
    /// </summary>
    private static ChartSeries Series(string key, bool hidden = false, params (int Minute, double Value)[] points) => new()
    {
        Key = key, Name = "Series " + key, Hidden = hidden,
        Points = [.. points.Select(point => new ChartPoint { At = From.AddMinutes(point.Minute), Value = point.Value })]
    };

    /// <summary>
    /// Every drawing uses en-US and UTC; previous is the drawing a later one may continue.
    /// </summary>
    private static LineChartDrawing Drawing(IReadOnlyList<ChartSeries> series, IReadOnlyList<ChartMark>? marks = null, LineChartDrawing? previous = null) =>
        LineChartDrawing.Of(series, From, To, marks: marks, culture: English, zone: TimeZoneInfo.Utc, previous: previous);

    /// <summary>
    /// The module gets the drawing as a JSON string, so the argument is cast to string and parsed;
    /// it throws if the argument is not a string.
    /// </summary>
    private static JsonElement Json(object? argument) => JsonDocument.Parse((string)argument!).RootElement;

    [Fact]
    public async Task DrawsTheSeriesTogglesThemAndJoinsNearMarks()
    {
        var module = JSInterop.SetupModule(Module);
        var toggled = new List<string>();
        var chosen = new List<string>();
        var chart = Render<LineChart>(parameters => parameters
            .Add(chart => chart.Drawing, Drawing(
                [Series("a", false, (1, 1), (2, 2)), Series("b", false, (1, 3), (2, 4))],
                [
                    new ChartMark { Key = "deploy", At = From.AddMinutes(30), Label = "Deploy", Tone = StatusTone.Warning },
                    new ChartMark { Key = "restart", At = From.AddMinutes(30.01), Label = "Restart", Tone = StatusTone.Error },
                    new ChartMark { Key = "later", At = From.AddMinutes(50), Label = "Later" }
                ]))
            .Add(chart => chart.Label, "Load")
            .Add(chart => chart.OnSeriesToggle, key => toggled.Add(key))
            .Add(chart => chart.OnMarkSelect, key => chosen.Add(key)));

        // The drawing is the third mount argument, and its series keep the order they were given
        // in.
        var mount = module.VerifyInvoke("mount");
        Assert.Equal(["a", "b"], Json(mount.Arguments[2]).GetProperty("series").EnumerateArray().Select(each => each.GetProperty("key").GetString()));
        Assert.Equal("Load", chart.Find(".line-chart").GetAttribute("aria-label"));

        // No diamonds until the script has placed the plot.
        Assert.Empty(chart.FindAll(".line-chart-mark"));
        // Deploy and restart lie 0.01 minute apart, 0.1 pixel at a 600-pixel plot over 60 minutes,
        // so they join into one diamond labelled with both, while later stays on its own.
        await chart.InvokeAsync(() => chart.Instance.PlacedAsync(40, 8, 600));
        var marks = chart.FindAll(".line-chart-mark");
        Assert.Equal(["2 marks: Deploy, Restart", "Later"], marks.Select(mark => mark.GetAttribute("aria-label")));
        // The expected 340.1px equals 40 + 600 × 30.01 / 60, the place of restart, the later of
        // the two joined marks, with the plot taken to start 40 pixels in and to be 600 wide.
        Assert.Contains("left: 340.1px", chart.Find(".line-chart-mark-place").GetAttribute("style"));
        // The joined diamond takes the Error tone of restart over the Warning tone of deploy.
        Assert.Contains("var(--error-text)", chart.Find(".line-chart-mark-place").GetAttribute("style"));

        // A legend click only reports the series key, and a click on the joined diamond reports
        // its last mark, restart.
        chart.Find("[data-chart-series=b]").Click();
        chart.FindAll(".line-chart-mark")[0].Click();
        Assert.Equal(["b"], toggled);
        Assert.Equal(["restart"], chosen);
    }

    [Fact]
    public void ShowAllAsksOnceForEveryHiddenSeries()
    {
        var toggled = new List<string>();
        var chart = Render<LineChart>(parameters => parameters
            .Add(chart => chart.Drawing, Drawing([Series("a", true), Series("b", true)]))
            .Add(chart => chart.Label, "Load")
            .Add(chart => chart.OnSeriesToggle, key => toggled.Add(key)));

        // With every series hidden the chart shows a notice, and its show-all button raises
        // OnSeriesToggle once for each hidden series, in their order.
        Assert.Contains("Every series is hidden.", chart.Find(".line-chart-all-hidden").TextContent);
        chart.Find("[data-chart-show-all]").Click();
        Assert.Equal(["a", "b"], toggled);
    }

    [Fact]
    public void FiltersSortsAndClipsToTheRange()
    {
        var module = JSInterop.SetupModule(Module);
        // Of the six points of a, the one before the window (minute -5), the one after it (minute
        // 61) and the NaN are dropped, and the rest are sorted, which leaves minutes 10, 30 and
        // 60; a point at the window's very end is kept.
        Render<LineChart>(parameters => parameters
            .Add(chart => chart.Drawing, Drawing(
                [Series("a", false, (30, 3), (-5, 9), (10, 1), (20, double.NaN), (61, 9), (60, 6)), Series("b", false, (5, 1))],
                [
                    new ChartMark { Key = "across", At = From.AddMinutes(-10), End = From.AddMinutes(10), Label = "Across" },
                    new ChartMark { Key = "before", At = From.AddMinutes(-10), End = From.AddMinutes(-5), Label = "Before" },
                    new ChartMark { Key = "outside", At = To.AddMinutes(1), Label = "Outside" }
                ]))
            .Add(chart => chart.Label, "Load"));

        var drawing = Json(module.VerifyInvoke("mount").Arguments[2]);
        // Times go to the script as Unix seconds, so minute 10 is start + 600 and minute 60 is
        // start + 3600.
        var start = From.ToUnixTimeSeconds();
        var series = drawing.GetProperty("series")[0];
        Assert.Equal([start + 600, start + 1800, start + 3600], series.GetProperty("at").EnumerateArray().Select(at => at.GetDouble()));
        Assert.Equal([1d, 3, 6], series.GetProperty("values").EnumerateArray().Select(value => value.GetDouble()));
        Assert.Equal(start, drawing.GetProperty("from").GetDouble());
        // Across begins before the window and is clipped to its start; before ends ahead of the
        // window and outside begins after it, so both are dropped.
        var mark = Assert.Single(drawing.GetProperty("marks").EnumerateArray());
        Assert.Equal(("across", start, start + 600), (mark.GetProperty("key").GetString(), mark.GetProperty("at").GetDouble(), mark.GetProperty("end").GetDouble()));
        // A mark given no tone is drawn in the secondary text colour.
        Assert.Equal("--text-secondary", mark.GetProperty("role").GetString());
        Assert.False(drawing.GetProperty("empty").GetBoolean());
    }

    [Fact]
    public void ALaterDrawingSendsOnlyItsNewPoints()
    {
        var module = JSInterop.SetupModule(Module);
        var first = Drawing([Series("a", false, (0, 1), (1, 2), (2, 3))]);
        var chart = Render<LineChart>(parameters => parameters.Add(chart => chart.Drawing, first).Add(chart => chart.Label, "Load"));

        // The next window starts a minute later and the series gains a point at minute 61; its
        // point at minute 0 now falls before the window.
        var from = From.AddMinutes(1);
        var next = LineChartDrawing.Of([Series("a", false, (0, 1), (1, 2), (2, 3), (61, 4))], from, To.AddMinutes(1),
            culture: English, zone: TimeZoneInfo.Utc, previous: first);
        chart.Render(parameters => parameters.Add(chart => chart.Drawing, next));

        // Only the change goes out, as the second argument of extend: drop counts the points to
        // take off the front, here the one at minute 0, and at and values hold only the new point,
        // with from moved to the new start.
        var extension = Json(module.VerifyInvoke("extend").Arguments[1]);
        var series = Assert.Single(extension.GetProperty("series").EnumerateArray());
        Assert.Equal(1, series.GetProperty("drop").GetInt32());
        Assert.Equal([From.AddMinutes(61).ToUnixTimeSeconds()], series.GetProperty("at").EnumerateArray().Select(at => at.GetDouble()));
        Assert.Equal([4d], series.GetProperty("values").EnumerateArray().Select(value => value.GetDouble()));
        Assert.Equal(from.ToUnixTimeSeconds(), extension.GetProperty("from").GetDouble());
        // A drawing that continues the last is not sent whole as well.
        Assert.Empty(module.Invocations["draw"]);
    }

    /// <summary>
    /// Each names one change that keeps a drawing from continuing the last: another value at a
    /// minute both share, a hidden series, another value format, or no previous drawing.
    /// </summary>
    public static TheoryData<string> Unextendable => ["value", "hidden", "format", "no previous"];

    [Theory]
    [MemberData(nameof(Unextendable))]
    public void ADrawingThatCannotContinueTheLastIsSentWhole(string change)
    {
        var module = JSInterop.SetupModule(Module);
        var first = Drawing([Series("a", false, (0, 1), (1, 2))]);
        var chart = Render<LineChart>(parameters => parameters.Add(chart => chart.Drawing, first).Add(chart => chart.Label, "Load"));

        var next = LineChartDrawing.Of([Series("a", change == "hidden", (0, 1), (1, change == "value" ? 5 : 2), (2, 3))], From, To,
            format: change == "format" ? ChartValueFormat.Percent : ChartValueFormat.Number,
            culture: English, zone: TimeZoneInfo.Utc, previous: change == "no previous" ? null : first);
        chart.Render(parameters => parameters.Add(chart => chart.Drawing, next));

        module.VerifyInvoke("draw");
        Assert.Empty(module.Invocations["extend"]);
    }

    /// <summary>
    /// Number keeps at most two decimals with the culture's separators and writes a value that
    /// rounds to zero as 0 with no sign; Cores are written with m below 1000 and in whole units
    /// above, so 250 is 250m and 1500 is 1.5; Bytes step by 1024, so 1000 stays in bytes, -1536 is
    /// -1.5 KiB and 2^61 is 2^61 / 2^50 = 2048 PiB.
    /// </summary>
    [Theory]
    [InlineData(ChartValueFormat.Number, 1234.567, "en-US", "1,234.57")]
    [InlineData(ChartValueFormat.Number, 1234.5, "de-DE", "1.234,5")]
    [InlineData(ChartValueFormat.Number, -0.001, "en-US", "0")]
    [InlineData(ChartValueFormat.Number, 0.125, "en-US", "0.13")]
    [InlineData(ChartValueFormat.PerSecond, 2.005, "en-US", "2/s")]
    [InlineData(ChartValueFormat.Percent, 0.1234, "en-US", "12.3%")]
    [InlineData(ChartValueFormat.Cores, 0, "en-US", "0")]
    [InlineData(ChartValueFormat.Cores, 250, "en-US", "250m")]
    [InlineData(ChartValueFormat.Cores, 1500, "en-US", "1.5")]
    [InlineData(ChartValueFormat.Bytes, 1000, "en-US", "1,000 B")]
    [InlineData(ChartValueFormat.Bytes, -1536, "en-US", "-1.5 KiB")]
    [InlineData(ChartValueFormat.Bytes, 2305843009213693952d, "en-US", "2,048 PiB")]
    public void GuidesAreWrittenInTheChartsFormat(ChartValueFormat format, double value, string culture, string written)
    {
        // A chart with no series still draws its guides, and the guide shows its value both alone
        // and after its name.
        var chart = Render<LineChart>(parameters => parameters
            .Add(chart => chart.Drawing, LineChartDrawing.Of([], From, To, guides: [new ChartGuide { Name = "Limit", Value = value }],
                format: format, culture: CultureInfo.GetCultureInfo(culture), zone: TimeZoneInfo.Utc))
            .Add(chart => chart.Label, "Load"));

        Assert.Equal(written, chart.Find(".line-chart-guide-value").TextContent);
        Assert.Equal("Limit: " + written, chart.Find(".line-chart-guide").TextContent.Trim());
    }
}
