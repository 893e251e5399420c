/*
 * Tests the action primitives: Button, Link, Help, ToolbarButton and ToolbarSeparator. Each test
 * counts presses in a local variable and checks the rendered attributes and classes. The
 * hand-driven _clock from HandClockTest advances the busy-spinner timers, so the delay before the
 * spinner shows and its minimum display time are checked without real waiting.
 */
using Jalronor.Sdk.Ui.Primitives.Actions;
using Jalronor.Sdk.Ui.Primitives.Feedback;

namespace Jalronor.Sdk.Ui.Tests.Primitives;

public class ActionsTests : HandClockTest
{
    [Fact]
    public void AButtonRunsItsCommand()
    {
        var pressed = 0;
        // The Primary variant is expected to appear as the button-primary class next to the
        // visible label.
        var button = Render<Button>(p => p.Add(b => b.Label, "Save").Add(b => b.Variant, ButtonVariant.Primary).Add(b => b.OnClick, () => pressed++));

        button.Find("button").Click();

        Assert.Equal(1, pressed);
        Assert.Equal("Save", button.Find(".button-label").TextContent);
        Assert.Contains("button-primary", button.Find("button").ClassName);
    }

    [Fact]
    public void ABusyButtonShowsItsSpinnerAfterTheWaitAndTakesNoPress()
    {
        var pressed = 0;
        // The button is busy from its first render, yet no loader shows until Button.TheWait has
        // passed.
        var button = Render<Button>(p => p.Add(b => b.Label, "Run").Add(b => b.Busy, true).Add(b => b.OnClick, () => pressed++));
        Assert.Empty(button.FindAll(".loader"));

        _clock.Pass(Button.TheWait);
        // The timer fires on the hand clock and the re-render follows, so the assertion is retried
        // until the spinner appears.
        button.WaitForAssertion(() => Assert.NotEmpty(button.FindAll(".button-wait .loader")));
        // A click while busy must leave the counter at 0.
        button.Find("button").Click();

        Assert.Equal(0, pressed);
        Assert.Equal("true", button.Find("button").GetAttribute("aria-busy"));

        // Once shown, the spinner stays at least TheLeast.
        button.Render(p => p.Add(b => b.Busy, false));
        // Right after Busy is cleared, the loader is still there; only passing Button.TheLeast
        // removes it.
        Assert.NotEmpty(button.FindAll(".loader"));
        _clock.Pass(Button.TheLeast);
        button.WaitForAssertion(() => Assert.Empty(button.FindAll(".loader")));
    }

    [Fact]
    public void AnIconOnlyButtonIsNamedByItsTooltipWithItsShortcut()
    {
        // With IconOnly set, the label becomes the accessible name instead of visible text. A
        // Command shortcut is written "Control+S" for aria-keyshortcuts and "Ctrl+S" in the
        // tooltip.
        var button = Render<Button>(p => p.Add(b => b.Label, "Save").Add(b => b.Icon, "general/add").Add(b => b.IconOnly, true)
            .Add(b => b.Shortcut, new KeyShortcut { Key = "S", Command = true }));
        var face = button.Find("button");
        Assert.Equal("Save", face.GetAttribute("aria-label"));
        Assert.Equal("Control+S", face.GetAttribute("aria-keyshortcuts"));
        Assert.Empty(button.FindAll(".button-label"));

        // Focus shows the tooltip at once, with no clock advance, and the button's
        // aria-describedby points at its id.
        face.FocusIn();

        Assert.Equal("Ctrl+S", button.Find(".tooltip .tooltip-shortcut").TextContent);
        Assert.Equal(button.Find(".tooltip").Id, button.Find("button").GetAttribute("aria-describedby"));
        // Rendering a button that sets Folds with only a label is expected to throw.
        Assert.Throws<InvalidOperationException>(() => Render<Button>(p => p.Add(b => b.Label, "Fold").Add(b => b.Folds, true)));
    }

    [Fact]
    public void AButtonSubmitsOrLinks()
    {
        Assert.Equal("submit", Render<Button>(p => p.Add(b => b.Label, "Go").Add(b => b.Submits, true)).Find("button").GetAttribute("type"));

        // Setting Href renders an anchor rather than a button. With IconAt set to End, the icon
        // follows the label, as the adjacent-sibling selector requires.
        var link = Render<Button>(p => p.Add(b => b.Label, "Docs").Add(b => b.Href, "/docs").Add(b => b.Icon, "general/help").Add(b => b.IconAt, IconPosition.End));
        Assert.Equal("/docs", link.Find("a").GetAttribute("href"));
        Assert.Contains("button-icon-end", link.Find("a").ClassName);
        Assert.Equal("general/help", link.Find(".button-label + .button-icon [data-icon]").GetAttribute("data-icon"));
    }

    [Fact]
    public void ALinkOpensAPageOrRunsItsCommand()
    {
        // An external link opens in a new browsing context and shows the externalLink glyph.
        var external = Render<Link>(p => p.Add(l => l.Label, "Site").Add(l => l.Href, "https://example.org").Add(l => l.External, true));
        Assert.Equal("_blank", external.Find("a").GetAttribute("target"));
        Assert.NotNull(external.Find(".link-glyph [data-icon='general/externalLink']"));

        var pressed = 0;
        // Without Href, a Link renders a button. Dropdown adds aria-haspopup, and Expanded false
        // is written out rather than omitted.
        var command = Render<Link>(p => p.Add(l => l.Label, "More").Add(l => l.Dropdown, true).Add(l => l.Expanded, false).Add(l => l.OnClick, () => pressed++));
        command.Find("button").Click();
        Assert.Equal(1, pressed);
        Assert.Equal("true", command.Find("button").GetAttribute("aria-haspopup"));
        Assert.Equal("false", command.Find("button").GetAttribute("aria-expanded"));

        // The counter is shared with the previous link, so staying at 1 proves the disabled link
        // ran nothing.
        var disabled = Render<Link>(p => p.Add(l => l.Label, "Off").Add(l => l.Disabled, true).Add(l => l.OnClick, () => pressed++));
        disabled.Find("button").Click();
        Assert.Equal(1, pressed);
    }

    [Fact]
    public void HelpIsAQuestionMarkNamedByItsLabel()
    {
        var pressed = 0;
        var help = Render<Help>(p => p.Add(h => h.Label, "About the keys").Add(h => h.OnClick, () => pressed++));

        help.Find("button").Click();

        Assert.Equal(1, pressed);
        Assert.Equal("About the keys", help.Find("button").GetAttribute("aria-label"));
        Assert.NotNull(help.Find("[data-icon='general/help']"));
    }

    [Fact]
    public void AToolbarButtonIsNamedByItsTooltipAndSaysWhyItIsUnavailable()
    {
        var pressed = 0;
        // Toggled becomes aria-pressed and Dropdown adds the dropdown glyph; the label serves only
        // as the accessible name.
        var button = Render<ToolbarButton>(p => p.Add(b => b.Icon, "general/filter").Add(b => b.Label, "Filter").Add(b => b.Dropdown, true)
            .Add(b => b.Toggled, true).Add(b => b.OnClick, () => pressed++));
        var face = button.Find("button");
        face.Click();
        Assert.Equal(1, pressed);
        Assert.Equal("Filter", face.GetAttribute("aria-label"));
        Assert.Equal("true", face.GetAttribute("aria-pressed"));
        Assert.NotNull(button.Find(".toolbar-button-dropdown [data-icon='dropdown']"));

        // An Unavailable reason disables the button and is exposed as aria-description. The shared
        // counter staying at 1 shows the click was ignored.
        var spent = Render<ToolbarButton>(p => p.Add(b => b.Label, "Remove").Add(b => b.ShowsLabel, true).Add(b => b.Unavailable, "Nothing is selected")
            .Add(b => b.OnClick, () => pressed++));
        spent.Find("button").Click();
        Assert.Equal(1, pressed);
        Assert.True(spent.Find("button").HasAttribute("disabled"));
        Assert.Equal("Nothing is selected", spent.Find("button").GetAttribute("aria-description"));
        // A toolbar button with neither an icon nor a shown label is refused with an
        // ArgumentException.
        Assert.Throws<ArgumentException>(() => Render<ToolbarButton>(p => p.Add(b => b.Label, "Bare")));
    }

    [Fact]
    public void AToolbarSeparatorIsAnUprightRule()
        => Assert.Equal("vertical", Render<ToolbarSeparator>().Find("[role=separator]").GetAttribute("aria-orientation"));
}
