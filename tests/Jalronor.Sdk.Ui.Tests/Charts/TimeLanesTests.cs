/*
 * Renders TimeLanes with bUnit over a six-hour UTC window, with now five hours in and the en-GB
 * culture, and checks how the items of several lanes become bars and marks on one shared time
 * axis. The tests cover the lane labels and the now line, keyboard moves that raise
 * SelectedChanged and OnActivate, clipping and dropping of items against the window, tick labels
 * on round times for short and long windows, marks that join when they lie too close at a measured
 * width, and which copy of a selected key is picked when several lanes hold it.
 */
using System.Globalization;
using Jalronor.Sdk.Ui.Components.Charts;
using Jalronor.Sdk.Ui.Primitives.Feedback;

namespace Jalronor.Sdk.Ui.Tests.Charts;

public class TimeLanesTests : KitTest
{
    /// <summary>
    /// Items are placed in hours after this start, so a place is easy to check as a share of six
    /// hours: 1.5 hours is 25%.
    /// </summary>
    private static readonly DateTimeOffset From = new(2024, 5, 1, 8, 0, 0, TimeSpan.Zero);
    private static readonly DateTimeOffset To = From.AddHours(6);

    /// <summary>
    /// With until unset the item has no end; Count keeps its default here, and a test that needs it
    /// adds it with a with expression.
    /// </summary>
    private static TimeLaneItem Item(string key, double hours, double? until = null, StatusTone tone = StatusTone.Neutral, bool open = false) => new()
    {
        Key = key, Label = "Item " + key, Start = From.AddHours(hours), End = until is { } end ? From.AddHours(end) : null, Open = open, Tone = tone
    };

    /// <summary>
    /// Now is five hours into the six-hour window, which puts the now line at 5 / 6 = 83.333%.
    /// </summary>
    private static TimeLanesLayout Layout(params TimeLane[] lanes) =>
        TimeLanesLayout.Of(lanes, From, To, now: From.AddHours(5), zone: TimeZoneInfo.Utc, culture: CultureInfo.GetCultureInfo("en-GB"));

    /// <summary>
    /// The two callbacks may be null, for a test that does not listen to them.
    /// </summary>
    private IRenderedComponent<TimeLanes> Lanes(TimeLanesLayout layout, Action<string?>? selected = null, Action<string>? activated = null) =>
        Render<TimeLanes>(parameters => parameters
            .Add(lanes => lanes.Layout, layout)
            .Add(lanes => lanes.Label, "Timelines")
            .Add(lanes => lanes.SelectedChanged, key => selected?.Invoke(key))
            .Add(lanes => lanes.OnActivate, key => activated?.Invoke(key)));

    [Fact]
    public async Task ShowsLanesOnOneAxisAndMovesByKeyboard()
    {
        var chosen = new List<string?>();
        var opened = new List<string>();
        var lanes = Lanes(Layout(
            new TimeLane { Key = "up", Label = "Uptime", Items = [Item("run", 1, 3, StatusTone.Success), Item("fail", 4, open: true, tone: StatusTone.Error)] },
            new TimeLane { Key = "log", Label = "Log", Items = [Item("line", 2.9)] }), chosen.Add, opened.Add);

        Assert.Equal(["Uptime", "Log"], lanes.FindAll(".time-lanes-label").Select(label => label.TextContent));
        Assert.Equal("left: 83.333%", lanes.Find(".time-lanes-grid-now").GetAttribute("style"));
        // Run spans hours 1 to 3, so its label ends with its length, 2h.
        Assert.Matches(@"^Item run, .+ to .+, 2h$", lanes.Find("[data-time-item=run]").GetAttribute("aria-label"));

        // The first ArrowDown selects run in the top lane, the second moves down to line in the
        // lane below, and Enter activates line.
        var frame = lanes.Find(".time-lanes-frame");
        frame.KeyDown("ArrowDown");
        frame.KeyDown("ArrowDown");
        frame.KeyDown("Enter");
        Assert.Equal(["run", "line"], chosen);
        Assert.Equal(["line"], opened);
        // The frame names its selected item through aria-activedescendant, which holds that item's
        // element id.
        Assert.Equal(lanes.Find("[data-time-item=line]").Id, lanes.Find(".time-lanes-frame").GetAttribute("aria-activedescendant"));

        // Resting on an item puts its tip up after a moment.
        await lanes.InvokeAsync(() => lanes.Instance.PointedAsync(lanes.Find("[data-time-item=fail]").Id));
        // The tip comes up only after a delay, so the check is retried for up to five seconds.
        lanes.WaitForAssertion(() => Assert.Equal("Item fail", lanes.Find(".tooltip-text").TextContent), TimeSpan.FromSeconds(5));
    }

    [Fact]
    public void ClipsBarsAndDropsWhatLiesOutsideTheWindow()
    {
        // Across runs from -1 to 7 hours and is cut to the whole width and flagged; open has no
        // end and runs from 3 hours to the window's end, not to now, so 50% by 50%; before, early
        // and late lie wholly outside and are dropped; the options come out by start, not in the
        // order given.
        var lanes = Lanes(Layout(new TimeLane
        {
            Key = "one", Label = "One",
            Items = [Item("across", -1, 7), Item("open", 3, open: true), Item("before", -3, -2), Item("early", -1), Item("late", 6.5), Item("inside", 1.5)]
        }));

        Assert.Equal(["across", "inside", "open"], lanes.FindAll("[role=option]").Select(item => item.GetAttribute("data-time-item")));
        Assert.StartsWith("left: 0%; width: 100%;", lanes.Find("[data-time-item=across]").GetAttribute("style"));
        Assert.True(lanes.Find("[data-time-item=across]").HasAttribute("data-time-cut"));
        Assert.StartsWith("left: 50%; width: 50%;", lanes.Find("[data-time-item=open]").GetAttribute("style"));
        Assert.StartsWith("left: 25%;", lanes.Find("[data-time-item=inside]").GetAttribute("style"));
    }

    /// <summary>
    /// Six hours gives hourly ticks and one hour ten-minute ticks, both starting at the window's
    /// start; fourteen days give ticks two days apart, written as day and month.
    /// </summary>
    [Theory]
    [InlineData(6, "08:00|09:00|10:00|11:00|12:00|13:00|14:00")]
    [InlineData(1, "08:00|08:10|08:20|08:30|08:40|08:50|09:00")]
    [InlineData(336, "3 May|5 May|7 May|9 May|11 May|13 May")]
    public void TicksFallOnRoundTimesOfTheZone(int hours, string labels)
    {
        var lanes = Render<TimeLanes>(parameters => parameters
            .Add(lanes => lanes.Layout, TimeLanesLayout.Of([new TimeLane { Key = "one", Label = "One" }], From, From.AddHours(hours),
                zone: TimeZoneInfo.Utc, culture: CultureInfo.GetCultureInfo("en-GB")))
            .Add(lanes => lanes.Label, "Timelines"));

        Assert.Equal(labels, string.Join("|", lanes.FindAll(".time-lanes-tick-label").Select(tick => tick.TextContent)));
    }

    /// <summary>
    /// A and b lie 0.001 hour apart, 0.1 pixel at 600 pixels over six hours, so they join while c
    /// stays apart; the joined mark counts a's 1 and b's 3 as 4, is named after its last item, b,
    /// and takes the worse tone, Error over Warning and over Info, while Success with Neutral is
    /// drawn in the secondary text colour and Info with Neutral in the link colour.
    /// </summary>
    [Theory]
    [InlineData(StatusTone.Warning, StatusTone.Error, "--error-text")]
    [InlineData(StatusTone.Error, StatusTone.Info, "--error-text")]
    [InlineData(StatusTone.Success, StatusTone.Neutral, "--text-secondary")]
    [InlineData(StatusTone.Info, StatusTone.Neutral, "--link")]
    public async Task NearMarksJoinInTheWorstTone(StatusTone first, StatusTone second, string role)
    {
        var lanes = Lanes(Layout(new TimeLane
        {
            Key = "one", Label = "One", Items = [Item("a", 1, tone: first), Item("b", 1.001, tone: second) with { Count = 3 }, Item("c", 5)]
        }));
        // The measured width of 600 pixels is what the distance between marks is taken against.
        await lanes.InvokeAsync(() => lanes.Instance.MeasuredAsync(600));

        var joined = lanes.Find("[data-time-item=b]");
        Assert.Equal(2, lanes.FindAll("[role=option]").Count);
        Assert.Equal("4", joined.GetAttribute("data-time-count"));
        Assert.EndsWith($"color: var({role})", joined.GetAttribute("style"));
        Assert.StartsWith("4 items, the last Item b", joined.GetAttribute("aria-label"));
    }

    [Fact]
    public void TheSelectionIsFoundInTheFirstLaneThatDrawsIt()
    {
        // X is in lanes two and three, and lane two's copy becomes active; gone is in lanes one
        // and two, but lane one's copy lies before the window and is not drawn, so lane two's copy
        // is picked there too.
        var layout = Layout(
            new TimeLane { Key = "one", Label = "One", Items = [Item("gone", -3, -2)] },
            new TimeLane { Key = "two", Label = "Two", Items = [Item("gone", 1), Item("x", 2)] },
            new TimeLane { Key = "three", Label = "Three", Items = [Item("x", 3)] });
        var lanes = Render<TimeLanes>(parameters => parameters
            .Add(lanes => lanes.Layout, layout)
            .Add(lanes => lanes.Label, "Timelines")
            .Add(lanes => lanes.Selected, "x"));

        string? Active() => lanes.Find(".time-lanes-frame").GetAttribute("aria-activedescendant");
        Assert.Equal(lanes.FindAll("[data-time-lane=two] [data-time-item=x]").Single().Id, Active());
        lanes.Render(parameters => parameters.Add(lanes => lanes.Selected, "gone"));
        Assert.Equal(lanes.FindAll("[data-time-lane=two] [data-time-item=gone]").Single().Id, Active());
    }
}
