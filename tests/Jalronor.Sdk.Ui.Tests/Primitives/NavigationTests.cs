/*
 * Tests the navigation primitives: header button, header dropdown, project dropdown, status bar
 * item and stripe button. Each test counts presses through a local variable and checks the
 * accessible names, expanded and pressed state, and classes. The project dropdown borrows
 * Button.TheWait and the hand clock to check its busy loader.
 */
using Jalronor.Sdk.Ui.Primitives.Actions;
using Jalronor.Sdk.Ui.Primitives.Feedback;
using Jalronor.Sdk.Ui.Primitives.Navigation;
using Microsoft.AspNetCore.Components.Web;

namespace Jalronor.Sdk.Ui.Tests.Primitives;

public class NavigationTests : HandClockTest
{
    [Fact]
    public void AHeaderButtonIsAGlyphNamedByItsTooltip()
    {
        var pressed = 0;
        // The icon sits inside a tooltip anchor, and the label is used only as aria-label;
        // Expanded false is written out as "false".
        var button = Render<HeaderButton>(p => p.Add(b => b.Icon, "general/search").Add(b => b.Label, "Search").Add(b => b.Expanded, false).Add(b => b.OnClick, () => pressed++));
        var face = button.Find("button.header-button");

        face.Click();

        Assert.Equal(1, pressed);
        Assert.Equal("Search", face.GetAttribute("aria-label"));
        Assert.Equal("false", face.GetAttribute("aria-expanded"));
        Assert.NotNull(button.Find(".tooltip-anchor [data-icon='general/search']"));
    }

    [Fact]
    public void AHeaderDropdownOpensWhatItNames()
    {
        var pressed = 0;
        // Light adds the header-dropdown-light class, and the chevron glyph marks the button as
        // opening something.
        var dropdown = Render<HeaderDropdown>(p => p.Add(d => d.Label, "Main").Add(d => d.Icon, "nodes/property").Add(d => d.Light, true).Add(d => d.Expanded, true).Add(d => d.OnClick, () => pressed++));

        dropdown.Find("button").Click();

        Assert.Equal(1, pressed);
        Assert.Equal("header-dropdown header-dropdown-light", dropdown.Find("button").ClassName);
        Assert.Equal("true", dropdown.Find("button").GetAttribute("aria-expanded"));
        Assert.Equal("Main", dropdown.Find(".header-dropdown-text").TextContent);
        Assert.NotNull(dropdown.Find(".header-dropdown-arrow [data-icon='general/chevronDown']"));
    }

    [Fact]
    public void ABusyProjectDropdownTakesNoPressAndShowsALoaderAfterTheWait()
    {
        var pressed = 0;
        var dropdown = Render<ProjectDropdown>(p => p.Add(d => d.Label, "Shop").Add(d => d.Initials, "SH").Add(d => d.Color, ProjectColor.Plum).Add(d => d.OnClick, () => pressed++));
        dropdown.Find("button").Click();
        Assert.Equal(1, pressed);
        Assert.Equal("SH", dropdown.Find(".project-icon-plum").TextContent);

        // Once Busy is set, a click leaves the counter at 1, and the project icon stays until
        // Button.TheWait passes. Only then does a loader appear in the icon slot.
        dropdown.Render(p => p.Add(d => d.Busy, true));
        dropdown.Find("button").Click();
        Assert.Equal(1, pressed);
        Assert.NotEmpty(dropdown.FindAll(".project-icon"));
        _clock.Pass(Button.TheWait);
        dropdown.WaitForAssertion(() => Assert.NotNull(dropdown.Find(".project-dropdown-icon .loader")));

        // After Busy is cleared, the project icon is present again in the same render.
        dropdown.Render(p => p.Add(d => d.Busy, false));
        Assert.NotEmpty(dropdown.FindAll(".project-icon"));
    }

    [Fact]
    public void AStatusBarItemIsAButtonOnlyWhenItDoesSomething()
    {
        // Without OnClick the item renders as a span carrying its key as data-key; with no Kind
        // set, it gets the breadcrumb class.
        var crumb = Render<StatusBarItem>(p => p.Add(i => i.Text, "src").Add(i => i.Key, "crumb"));
        Assert.Equal("status-bar-item status-bar-breadcrumb", crumb.Find("span[data-key=crumb]").ClassName);
        Assert.Empty(crumb.FindAll("button"));

        var pressed = 0;
        // A widget with OnClick becomes a button, and Expanded adds both a class and
        // aria-haspopup.
        var widget = Render<StatusBarItem>(p => p.Add(i => i.Text, "UTF-8").Add(i => i.Kind, StatusBarItemKind.Widget).Add(i => i.Expanded, true).Add(i => i.OnClick, () => pressed++));
        widget.Find("button").Click();
        Assert.Equal(1, pressed);
        Assert.Equal("status-bar-item status-bar-widget status-bar-item-expanded", widget.Find("button").ClassName);
        Assert.Equal("true", widget.Find("button").GetAttribute("aria-haspopup"));
    }

    [Fact]
    public void AStripeButtonSaysItsBadgeAndOpensItsMenuOnARightClick()
    {
        var pressed = 0;
        MouseEventArgs? menu = null;
        // A right click goes to OnMenu with its mouse arguments and is not counted as a press, so
        // the counter ends at 1 and the menu records button 2.
        var stripe = Render<StripeButton>(p => p.Add(s => s.Icon, "nodes/enum").Add(s => s.Label, "Problems").Add(s => s.Selected, true)
            .Add(s => s.Badge, true).Add(s => s.BadgeLabel, "new errors").Add(s => s.OnClick, () => pressed++).Add(s => s.OnMenu, args => menu = args));
        var button = stripe.Find("button");

        button.Click();
        button.ContextMenu(new MouseEventArgs { Button = 2 });

        Assert.Equal(1, pressed);
        Assert.Equal(2, menu?.Button);
        Assert.Equal("Problems, new errors", button.GetAttribute("aria-label"));
        Assert.Equal("true", button.GetAttribute("aria-pressed"));
        Assert.NotNull(stripe.Find(".stripe-button-badge"));
        // Without Badge set, BadgeLabel is left out of the accessible name.
        Assert.Equal("Problems", Render<StripeButton>(p => p.Add(s => s.Icon, "nodes/enum").Add(s => s.Label, "Problems").Add(s => s.BadgeLabel, "new errors"))
            .Find("button").GetAttribute("aria-label"));
    }
}
