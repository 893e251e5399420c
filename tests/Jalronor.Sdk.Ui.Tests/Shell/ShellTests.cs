/*
 * Tests the shell parts: toolbar and stripe roving, a toolbar menu inside the main toolbar, and
 * tool windows. It also covers a stack of tool windows divided by splitters, splitter keys, drags
 * and limits, floating windows kept within a measured area, and status bar entries with popups.
 * Script work is checked through the calls recorded by JSInterop. Several tests call public
 * handlers such as DraggedAsync, AreaMeasuredAsync or PlacedAsync directly. Limits, 100 to 300
 * with default 150, is shared by the splitter tests.
 */
using Jalronor.Sdk.Ui.Components.Overlays;
using Jalronor.Sdk.Ui.Components.Shell;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace Jalronor.Sdk.Ui.Tests.Shell;

public class ShellTests : KitTest
{
    /// <summary>
    /// The splitter cases below clamp to these ends and reset to 150.
    /// </summary>
    static readonly SplitterLimits Limits = new() { Minimum = 100, Maximum = 300, Default = 150 };

    [Fact]
    public void AToolbarAndAStripeRoveTheirControlsAlongTheirAxis()
    {
        var toolbar = Render<Toolbar>(p => p.Add(t => t.Label, "Tools"));
        Render<VerticalStripe>(p => p.Add(s => s.Label, "Windows"));

        Assert.Equal("Tools", toolbar.Find("[role=toolbar]").GetAttribute("aria-label"));
        // The second argument of each rove call names the axis, and the calls come in render
        // order, toolbar first.
        Assert.Equal(["horizontal", "vertical"], JSInterop.Invocations["rove"].Select(call => (string?)call.Arguments[1]));
    }

    [Fact]
    public async Task AToolbarMenuOnTheHeaderOpensItsMenuBesideItAndReportsTheChoice()
    {
        var chosen = new List<string>();
        // Setting up the dropdown module lets the test verify its keep call once the menu has
        // opened.
        var dropdown = JSInterop.SetupModule("./_content/Jalronor.Sdk.Ui/Primitives/Inputs/Dropdown.razor.js");
        // The menu sits inside MainToolbar, which gives it the toolbar-menu-on-header class
        // checked below.
        var header = Render<MainToolbar>(p => p.Add(m => m.ChildContent, (RenderFragment)(b =>
        {
            b.OpenComponent<ToolbarMenu>(0);
            b.AddComponentParameter(1, nameof(ToolbarMenu.Label), "View");
            b.AddComponentParameter(2, nameof(ToolbarMenu.Id), "view");
            b.AddComponentParameter(3, nameof(ToolbarMenu.Cells), new PopupCell[] { new PopupLine { Key = "k", Label = "Key" } });
            b.AddComponentParameter(4, nameof(ToolbarMenu.OnChoose), EventCallback.Factory.Create<string>(this, chosen.Add));
            b.CloseComponent();
        })));

        Assert.Equal("toolbar-menu toolbar-menu-on-header", header.Find("#view").ClassName);
        // ArrowDown on the menu button opens the popup and marks the button aria-expanded.
        header.Find("#view").KeyDown(new KeyboardEventArgs { Key = "ArrowDown" });
        var popup = header.FindComponent<Popup>().Instance;
        // The menu popup stays open after a choice, so the test closes it through OnClose.
        Assert.Equal((PopupRole.Menu, "view", true), (popup.Role, popup.Origin.ElementId, popup.StaysOpen));
        Assert.Equal("true", header.Find("#view").GetAttribute("aria-expanded"));

        await header.InvokeAsync(() => popup.OnChoose.InvokeAsync("k"));
        await header.InvokeAsync(() => popup.OnClose.InvokeAsync());
        Assert.Equal(["k"], chosen);
        Assert.Empty(header.FindComponents<Popup>());
        dropdown.VerifyInvoke("keep");
    }

    [Fact]
    public void AToolWindowHasItsHeaderButtonsAndForwardsEscape()
    {
        var heard = new List<string>();
        var window = Render<ToolWindow>(p => p
            .Add(w => w.Id, "files").Add(w => w.Title, "Files").Add(w => w.Size, 240)
            .Add(w => w.Placement, ToolWindowPlacement.Bottom)
            .Add(w => w.OnOptions, () => heard.Add("options"))
            .Add(w => w.OnHide, () => heard.Add("hide"))
            .Add(w => w.OnEscape, () => heard.Add("escape")));

        // Size 240 becomes the --tool-window-size variable in pixels, and Bottom placement adds
        // tool-window-bottom.
        Assert.Equal("--tool-window-size: 240px", window.Find("section").GetAttribute("style"));
        Assert.Contains("tool-window-bottom", window.Find("section").ClassName);
        window.Find("#files-options button[aria-label=Options]").Click();
        window.Find("button[aria-label=Hide]").Click();
        // Escape is forwarded to OnEscape and Enter is not, so heard ends with a single "escape".
        window.Find(".tool-window-content").KeyDown(new KeyboardEventArgs { Key = "Escape" });
        window.Find(".tool-window-content").KeyDown(new KeyboardEventArgs { Key = "Enter" });
        Assert.Equal(["options", "hide", "escape"], heard);
        Assert.Equal("Files", window.Find(".tool-window-title").TextContent);
    }

    [Fact]
    public async Task AStackPutsASplitterBetweenItsItemsAndReportsThePairResized()
    {
        var resized = new List<ItemResized<string>>();
        // Shares 200, 180 and 100 size items a, b and c. The test never renders again, so each
        // drag below is computed from these shares.
        var stack = Render<ToolWindowStack<string>>(p => p
            .Add(s => s.Items, ["a", "b", "c"]).Add(s => s.Shares, [200, 180, 100])
            .Add(s => s.Limits, [Limits, Limits, Limits]).Add(s => s.IdOf, item => "pane-" + item)
            .Add(s => s.LabelOf, (one, other) => one + "|" + other).Add(s => s.Variable, "--tool-window-size")
            .Add(s => s.ChildContent, item => b => b.AddContent(0, item))
            .Add(s => s.OnResize, resized.Add));

        var splitters = stack.FindComponents<Splitter>();
        // Three items give two splitters, each controlling the pane of the item before it.
        Assert.Equal(["pane-a", "pane-b"], splitters.Select(s => s.Instance.Controls));
        Assert.Equal("b|c", stack.FindAll(".splitter")[1].GetAttribute("aria-label"));
        // Splitter 1 sits between b and c, which share 180 + 100 = 280. With b set to 300, c is
        // reported as 0 rather than 280 − 300 = −20.
        await stack.InvokeAsync(() => splitters[1].Instance.DraggedAsync(300));
        // Splitter 0 pairs a and b from the unchanged shares, 200 + 180 = 380, so a at 250 leaves
        // b with 130.
        await stack.InvokeAsync(() => splitters[0].Instance.DraggedAsync(250));

        Assert.Equal(
            [new() { Item = "b", Size = 300, Neighbour = "c", NeighbourSize = 0 }, new ItemResized<string> { Item = "a", Size = 250, Neighbour = "b", NeighbourSize = 130 }],
            resized);
    }

    /// <summary>
    /// Area sizes are stored negated so one list can tell them apart from pane sizes.
    /// </summary>
    IRenderedComponent<Splitter> SplitterOf(List<int> sizes, SplitterOrientation orientation = SplitterOrientation.Vertical, SplitterSide side = SplitterSide.Before, int size = 200)
        => Render<Splitter>(p => p
            .Add(s => s.Orientation, orientation).Add(s => s.Side, side).Add(s => s.Size, size).Add(s => s.Limits, Limits)
            .Add(s => s.Controls, "pane").Add(s => s.Variable, "--pane")
            .Add(s => s.OnResize, sizes.Add).Add(s => s.OnAreaResize, size => sizes.Add(-size)));

    /// <summary>
    /// In these cases a key step is 16, and After reverses the direction. ArrowDown on a vertical
    /// splitter reports nothing, and neither does ArrowLeft at the 100 minimum. ArrowRight from 295
    /// is clamped to 300, and Home and End go to the limits. Enter resets to the 150 default and
    /// reports it although the size was already 150.
    /// </summary>
    [Theory]
    [InlineData(SplitterOrientation.Vertical, SplitterSide.Before, "ArrowRight", 200, 216)]
    [InlineData(SplitterOrientation.Vertical, SplitterSide.After, "ArrowRight", 200, 184)]
    [InlineData(SplitterOrientation.Vertical, SplitterSide.Before, "ArrowDown", 200, null)]
    [InlineData(SplitterOrientation.Horizontal, SplitterSide.Before, "ArrowUp", 200, 184)]
    [InlineData(SplitterOrientation.Horizontal, SplitterSide.After, "ArrowUp", 200, 216)]
    [InlineData(SplitterOrientation.Vertical, SplitterSide.Before, "ArrowLeft", 100, null)]
    [InlineData(SplitterOrientation.Vertical, SplitterSide.Before, "ArrowRight", 295, 300)]
    [InlineData(SplitterOrientation.Vertical, SplitterSide.Before, "Home", 200, 100)]
    [InlineData(SplitterOrientation.Vertical, SplitterSide.Before, "End", 200, 300)]
    [InlineData(SplitterOrientation.Vertical, SplitterSide.Before, "Enter", 150, 150)]
    public void ASplitterResizesItsPaneFromTheKeys(SplitterOrientation orientation, SplitterSide side, string key, int size, int? reported)
    {
        var sizes = new List<int>();
        SplitterOf(sizes, orientation, side, size).Find(".splitter").KeyDown(new KeyboardEventArgs { Key = key });

        // A null expectation means the key must report no size at all.
        Assert.Equal(reported is { } one ? [one] : [], sizes);
    }

    [Fact]
    public async Task ASplitterResetsOnDoubleClickAndReportsDragsClampedAndTheMeasuredArea()
    {
        var sizes = new List<int>();
        var splitter = SplitterOf(sizes);
        // A double click resets to the default 150.
        splitter.Find(".splitter").DoubleClick();
        // A drag to 900 is reported clamped to the 300 maximum.
        await splitter.InvokeAsync(() => splitter.Instance.DraggedAsync(900));
        // An area measured as 0 reports nothing, while 212 comes out as −212 through OnAreaResize.
        await splitter.InvokeAsync(() => splitter.Instance.AreaMeasuredAsync(0));
        await splitter.InvokeAsync(() => splitter.Instance.AreaMeasuredAsync(212));

        Assert.Equal([150, 300, -212], sizes);
        Assert.Equal("Resize", splitter.Find(".splitter").GetAttribute("aria-label"));
        // The options passed to attach carry the CSS variable name the splitter sets.
        Assert.Contains("Variable = --pane", JSInterop.VerifyInvoke("attach").Arguments[2]!.ToString());
    }

    /// <summary>
    /// When the minimum exceeds the maximum, as 120 over 80, the minimum wins for small and large
    /// sizes alike.
    /// </summary>
    [Theory]
    [InlineData(120, 80, 50, 120)]
    [InlineData(120, 80, 500, 120)]
    [InlineData(100, 300, 50, 100)]
    [InlineData(100, 300, 500, 300)]
    [InlineData(100, 300, 222, 222)]
    public void SplitterLimitsHoldASizeWithinThem(int minimum, int maximum, int size, int held)
        => Assert.Equal(held, new SplitterLimits { Minimum = minimum, Maximum = maximum, Default = 0 }.Clamp(size));

    [Fact]
    public void AFloatingWindowWithoutBoundsIsDocked()
    {
        // Without Bounds the window renders docked, with no grips and no tabindex, though the
        // script is still attached.
        var window = Render<FloatingToolWindow>(p => p.Add(f => f.ChildContent, b => b.AddContent(0, "x")));

        Assert.Equal("floating-tool-window-docked", window.Find("div").ClassName);
        Assert.Empty(window.FindAll(".floating-tool-window-grip"));
        Assert.Null(window.Find("div").GetAttribute("tabindex"));
        JSInterop.VerifyInvoke("attach");
    }

    [Fact]
    public async Task AFloatingWindowIsPlacedByItsGripsAndKeysWithinItsArea()
    {
        var placed = new List<FloatingBounds>();
        // The Bounds parameter is never updated here, so each key move below starts again from X
        // 90, Y 10, 200 by 150.
        var bounds = new FloatingBounds { X = 90, Y = 10, Width = 200, Height = 150 };
        var window = Render<FloatingToolWindow>(p => p
            .Add(f => f.Bounds, bounds).Add(f => f.OnPlace, placed.Add)
            .Add(f => f.ChildContent, b => b.AddContent(0, "x")));

        // One grip for each of the eight data-edge values.
        Assert.Equal(8, window.FindAll(".floating-tool-window-grip[data-edge]").Count);
        Assert.Equal("left: 90px; top: 10px; width: 200px; height: 150px", window.Find(".floating-tool-window").GetAttribute("style"));
        Assert.StartsWith("Alt with the arrow keys", window.Find(".floating-tool-window").GetAttribute("aria-description"));

        // Before the area is measured, bounds pass as they are.
        await window.InvokeAsync(() => window.Instance.PlacedAsync(-5, 0, 100, 100));
        await window.InvokeAsync(() => window.Instance.AreaMeasuredAsync(300, 200));
        // In the measured 300 by 200 area this comes back as X 30, Y 0, 270 by 120. Y rises from
        // −5 to 0, and the right edge lands on 300.
        await window.InvokeAsync(() => window.Instance.PlacedAsync(500, -5, 950, 100));
        // Alt moves the window, and X stops at 100, where the 200-wide window reaches the 300
        // edge.
        window.Find(".floating-tool-window").KeyDown(new KeyboardEventArgs { Key = "ArrowRight", AltKey = true });
        // Alt with Shift resizes, adding 16 to the height, so 150 becomes 166.
        window.Find(".floating-tool-window").KeyDown(new KeyboardEventArgs { Key = "ArrowDown", AltKey = true, ShiftKey = true });
        // Moving up from Y 10 stops at the top, 0.
        window.Find(".floating-tool-window").KeyDown(new KeyboardEventArgs { Key = "ArrowUp", AltKey = true });
        // Without Alt the arrow does nothing, so five placements are reported in all.
        window.Find(".floating-tool-window").KeyDown(new KeyboardEventArgs { Key = "ArrowLeft" });

        Assert.Equal(
            [new() { X = -5, Y = 0, Width = 100, Height = 100 }, new() { X = 30, Y = 0, Width = 270, Height = 120 },
             new() { X = 100, Y = 10, Width = 200, Height = 150 }, new() { X = 90, Y = 10, Width = 200, Height = 166 },
             new FloatingBounds { X = 90, Y = 0, Width = 200, Height = 150 }],
            placed);
    }

    [Fact]
    public async Task AStatusBarEntryActsOrOpensItsPopupOneAtATimeAndFocusReturnsToIt()
    {
        var acted = 0;
        EventCallback close = default;
        // Popping keeps the shut callback the bar hands to the popup fragment, so the test can
        // close the popup the way its content would.
        StatusBarEntry Popping(string key) => new() { Key = key, Text = key, Popup = shut => b => { close = shut; b.AddMarkupContent(0, $"<div class=\"pop\">{key}</div>"); } };
        var bar = Render<StatusBar>(p => p
            .Add(s => s.Label, "Path")
            .Add(s => s.Breadcrumb, [new StatusBarEntry { Key = "p", Text = "project", OnClick = EventCallback.Factory.Create(this, () => acted++) }])
            .Add(s => s.Widgets, [Popping("lang"), Popping("enc")]));

        bar.Find("#p").Click();
        bar.Find("#lang").Click();
        Assert.Equal(["lang"], bar.FindAll(".pop").Select(pop => pop.TextContent));
        // Opening enc replaces lang, so one popup shows at a time and only enc is expanded.
        bar.Find("#enc").Click();
        Assert.Equal(["enc"], bar.FindAll(".pop").Select(pop => pop.TextContent));
        Assert.Equal(("false", "true"), (bar.Find("#lang").GetAttribute("aria-expanded"), bar.Find("#enc").GetAttribute("aria-expanded")));

        // Closing returns focus to the entry, seen as the focus call on the element wrapper.
        await bar.InvokeAsync(() => close.InvokeAsync());
        Assert.Empty(bar.FindAll(".pop"));
        Assert.Equal(1, acted);
        JSInterop.VerifyInvoke("Blazor._internal.domWrapper.focus");
        // An entry given both a popup and an OnClick throws as it is initialised.
        Assert.Throws<InvalidOperationException>(() => new StatusBarEntry { Key = "x", Text = "x", Popup = _ => _ => { }, OnClick = EventCallback.Factory.Create(this, () => { }) });
    }
}
