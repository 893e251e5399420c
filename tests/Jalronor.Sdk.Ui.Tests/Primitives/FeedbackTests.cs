/*
 * Tests the feedback primitives. Tooltip is checked for its hover delay, for hiding on a press,
 * for showing on keyboard focus but not pointer focus, for nesting, and for floating placement
 * through its JS module. Hint, ProgressBar, ProjectIcon, Loader, SearchMark with MarkedText, and
 * CodeSample are checked through their markup. Time moves only when _clock is passed, so each
 * delay is crossed explicitly.
 */
using Jalronor.Sdk.Ui.Primitives.Feedback;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace Jalronor.Sdk.Ui.Tests.Primitives;

public class FeedbackTests : HandClockTest
{
    /// <summary>How long the pointer rests before a tooltip shows.</summary>
    private static readonly TimeSpan TheMoment = TimeSpan.FromMilliseconds(500);

    /// <summary>
    /// Renders a Tooltip around the given target fragment, using the default placement when none is
    /// passed.
    /// </summary>
    private IRenderedComponent<Tooltip> Around(string text, RenderFragment<TooltipTarget> target, TooltipPlacement placement = default)
        => Render<Tooltip>(p => p.Add(t => t.Text, text).Add(t => t.Placement, placement).Add(t => t.ChildContent, target));

    /// <summary>
    /// Builds a button whose aria-describedby comes from the TooltipTarget, which lets tests check
    /// that the target points at the tooltip's id.
    /// </summary>
    private static RenderFragment<TooltipTarget> AButton(string id) => target => builder =>
    {
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "id", id);
        builder.AddAttribute(2, "aria-describedby", target.DescribedBy);
        builder.CloseElement();
    };

    [Fact]
    public void ATooltipShowsAfterTheRestAndHidesOnAPress()
    {
        var tooltip = Around("Run", AButton("run"), TooltipPlacement.Right);
        var anchor = tooltip.Find(".tooltip-anchor");

        // Hovering alone shows nothing; the tooltip appears only after TheMoment passes on the
        // hand clock.
        anchor.MouseEnter();
        Assert.Empty(tooltip.FindAll(".tooltip"));
        _clock.Pass(TheMoment);
        tooltip.WaitForAssertion(() => Assert.Equal("Run", tooltip.Find(".tooltip-right .tooltip-text").TextContent));
        Assert.Equal(tooltip.Find(".tooltip").Id, tooltip.Find("#run").GetAttribute("aria-describedby"));

        anchor.PointerDown();
        Assert.Empty(tooltip.FindAll(".tooltip"));
        // The focus that comes with the press shows nothing; a later focus by the keyboard does, at once, until Escape.
        anchor.FocusIn();
        Assert.Empty(tooltip.FindAll(".tooltip"));
        // The Tab key press before the second focus is what marks it as keyboard focus, so the
        // tooltip shows at once with the by-focus class.
        anchor.KeyDown(new KeyboardEventArgs { Key = "Tab" });
        anchor.FocusIn();
        Assert.NotNull(tooltip.Find(".tooltip-by-focus"));
        anchor.KeyDown(new KeyboardEventArgs { Key = "Escape" });
        Assert.Empty(tooltip.FindAll(".tooltip"));
    }

    [Fact]
    public void AnInnerTooltipMakesTheOuterOneGiveWay()
    {
        // The outer tooltip's target is itself a Tooltip around an "inner" button; the outer
        // target argument goes unused.
        var outer = Around("Outer", target => builder =>
        {
            builder.OpenComponent<Tooltip>(0);
            builder.AddComponentParameter(1, nameof(Tooltip.Text), "Inner");
            builder.AddComponentParameter(2, nameof(Tooltip.ChildContent), AButton("inner"));
            builder.CloseComponent();
        });

        outer.Find(".tooltip-anchor").MouseEnter();
        _clock.Pass(TheMoment);
        outer.WaitForAssertion(() => Assert.NotEmpty(outer.FindAll(".tooltip")));
        // The nested selector picks the inner anchor. Once its delay passes, only one tooltip text
        // remains, and it is "Inner".
        outer.Find(".tooltip-anchor .tooltip-anchor").MouseEnter();
        _clock.Pass(TheMoment);

        outer.WaitForAssertion(() => Assert.Equal("Inner", Assert.Single(outer.FindAll(".tooltip-text")).TextContent));
    }

    [Fact]
    public void ATooltipHungFromAnAnchorIsPlacedOnTheTopLayer()
    {
        var script = JSInterop.SetupModule("./_content/Jalronor.Sdk.Ui/Primitives/Feedback/Tooltip.razor.js");
        // The "place" call is accepted whatever its arguments are, so the test can read them
        // afterwards.
        script.SetupVoid("place", _ => true).SetVoidResult();

        // With an Anchor id and no child content, the tooltip renders as a manual popover with the
        // floating class. It asks the script to place it next to "option-3", passing the placement
        // in kebab case.
        var tooltip = Render<Tooltip>(p => p.Add(t => t.Text, "Open").Add(t => t.Anchor, "option-3").Add(t => t.Placement, TooltipPlacement.BelowEnd));

        var box = tooltip.Find(".tooltip");
        Assert.Equal("manual", box.GetAttribute("popover"));
        Assert.Contains("tooltip-floating", box.ClassName);
        // The test waits until the "place" call has been recorded, then reads that invocation.
        tooltip.WaitForAssertion(() => script.VerifyInvoke("place"));
        var placed = script.VerifyInvoke("place");
        Assert.Equal("option-3", placed.Arguments[1]);
        Assert.Equal("below-end", placed.Arguments[2]);
    }

    [Fact]
    public void AHintIsANoteOrAStatusCutToItsLines()
    {
        // A two-line success hint exposes its line count as the --hint-lines custom property and
        // keeps the whole text in title, so cut-off text stays readable.
        var note = Render<Hint>(p => p.Add(h => h.Text, "Saved to disk").Add(h => h.Status, HintStatus.Success).Add(h => h.Lines, 2));
        Assert.Contains("hint-success", note.Find(".hint").ClassName);
        Assert.NotNull(note.Find("[data-icon='status/success']"));
        var text = note.Find(".hint-text");
        Assert.Contains("hint-text-lines", text.ClassName);
        Assert.Equal("--hint-lines: 2", text.GetAttribute("style"));
        Assert.Equal("Saved to disk", text.GetAttribute("title"));

        // Once a Tooltip text is given, title is dropped and the hint sits inside a tooltip
        // anchor. A Lines value of 0 is refused.
        var inTooltip = Render<Hint>(p => p.Add(h => h.Text, "Cut").Add(h => h.Lines, 1).Add(h => h.Tooltip, "The whole text"));
        Assert.Null(inTooltip.Find(".hint-text").GetAttribute("title"));
        Assert.NotNull(inTooltip.Find(".tooltip-anchor .hint"));
        Assert.Throws<ArgumentOutOfRangeException>(() => Render<Hint>(p => p.Add(h => h.Text, "None").Add(h => h.Lines, 0)));
    }

    [Fact]
    public void AProgressBarShowsHowFarItGotAndCanBeStopped()
    {
        var stopped = 0;
        // A value of 150 is clamped to 100, both in aria-valuenow and in the fill width.
        var bar = Render<ProgressBar>(p => p.Add(b => b.Label, "Indexing").Add(b => b.Value, 150).Add(b => b.OnStop, () => stopped++));
        var track = bar.Find("[role=progressbar]");
        Assert.Equal("100", track.GetAttribute("aria-valuenow"));
        Assert.Equal("width: 100%", bar.Find(".progress-bar-fill").GetAttribute("style"));

        var stop = bar.Find(".progress-bar-stop");
        Assert.Equal("Stop", stop.GetAttribute("aria-label"));
        stop.Click();
        Assert.Equal(1, stopped);

        // This partial re-render keeps Label and OnStop. A null Value switches the bar to
        // indeterminate with no aria-valuenow, and Stopping disables the stop button while the
        // live region announces it.
        bar.Render(p => p.Add(b => b.Value, null).Add(b => b.Stopping, true));
        Assert.Contains("progress-bar-indeterminate", bar.Find("[role=progressbar]").ClassName);
        Assert.Null(bar.Find("[role=progressbar]").GetAttribute("aria-valuenow"));
        Assert.True(bar.Find(".progress-bar-stop").HasAttribute("disabled"));
        Assert.Equal("Stopping…", bar.Find("[aria-live]").TextContent);
    }

    [Fact]
    public void AProjectIconShowsTwoLettersInItsColour()
    {
        var icon = Render<ProjectIcon>(p => p.Add(i => i.Initials, "A\u030ABC").Add(i => i.Color, ProjectColor.Ocean).Add(i => i.Size, ProjectIconSize.Large));

        Assert.Equal("A\u030AB", icon.Find(".project-icon").TextContent);
        Assert.Equal("project-icon project-icon-large project-icon-ocean", icon.Find("span").ClassName);
    }

    [Fact]
    public void ALoaderSaysItIsLoading()
    {
        var loader = Render<Loader>(p => p.Add(l => l.Large, true));

        Assert.Equal("status", loader.Find(".loader-large").GetAttribute("role"));
        Assert.Equal("Loading…", loader.Find(".visually-hidden").TextContent);
        Assert.NotNull(loader.Find(".loader-glyph [data-icon='loader@34x34']"));
    }

    [Fact]
    public void ASearchMarkFindsTheTextWhateverItsCaseAndAccents()
    {
        // Matching ignores case and accents. In "Le Café", "Café" starts at index 3 and spans four
        // chars, giving 3..7. The null for "cafe", which would match but was not among the texts
        // given to Of, shows that MarkOf answers only for those texts, while Find searches any
        // text. An empty query yields no stretches.
        var mark = SearchMark.Of("cafe", ["Le Café", "cafeteria", "tea", "CAFE"], CancellationToken.None);

        Assert.Equal(new Range(3, 7), mark.MarkOf("Le Café"));
        Assert.Equal(new Range(0, 4), mark.MarkOf("CAFE"));
        Assert.Null(mark.MarkOf("tea"));
        Assert.Null(mark.MarkOf("cafe"));
        Assert.Equal(new Range(1, 5), mark.Find("xCAFÉ"));
        Assert.Empty(SearchMark.Of("", ["cafe"], CancellationToken.None).Stretches);
    }

    [Fact]
    public void MarkedTextMarksWhereTheCascadedSearchFalls()
    {
        // "ru" in "Run all" gives 0..2, so MarkedText, reading the cascaded SearchMark, wraps "Ru"
        // in a mark.
        var mark = SearchMark.Of("ru", ["Run all"], CancellationToken.None);
        var text = Render<CascadingValue<SearchMark>>(p => p.Add(c => c.Value, mark)
            .AddChildContent<MarkedText>(t => t.Add(m => m.Text, "Run all")));

        text.MarkupMatches("<mark class=\"search-match\">Ru</mark>n all");
        Assert.Equal("Run", Render<MarkedText>(p => p.Add(m => m.Text, "Run all").Add(m => m.Stretch, 0..3)).Find("mark").TextContent);
        // A stretch of 2..9 runs past the end of "Run", which is three chars long, so nothing is
        // marked.
        Assert.Empty(Render<MarkedText>(p => p.Add(m => m.Text, "Run").Add(m => m.Stretch, 2..9)).FindAll("mark"));
    }

    [Fact]
    public void ACodeSampleIsAChip()
    {
        // The unmatched class "theirs" is expected not to reach the element; the class stays
        // exactly the kit's two names.
        var sample = Render<CodeSample>(p => p.Add(c => c.Variant, CodeSampleVariant.Fill).Add(c => c.ChildContent, "dotnet test").AddUnmatched("class", "theirs"));

        Assert.Equal("code-sample code-sample-fill", sample.Find("code").ClassName);
        Assert.Equal("dotnet test", sample.Find("code").TextContent);
    }
}
