/*
 * Renders one Banner with every part filled and clicks its close button, then re-renders it as a
 * plain notice to see which parts drop out.
 */
using Jalronor.Sdk.Ui.Components.Feedback;
using Jalronor.Sdk.Ui.Primitives.Actions;
using Jalronor.Sdk.Ui.Primitives.Icons;

namespace Jalronor.Sdk.Ui.Tests.Overlays;

public class BannerTests : KitTest
{
    [Fact]
    public void ABannerIsTonedByItsKindAndShowsItsDetailActionsAndClose()
    {
        var closed = 0;
        var banner = Render<Banner>(parameters => parameters
            .Add(banner => banner.Kind, BannerKind.Error)
            .Add(banner => banner.Text, "Failed")
            .Add(banner => banner.Detail, "Try again later.")
            .Add(banner => banner.Inline, true)
            .Add(banner => banner.Actions, "<button id=retry>Retry</button>")
            .Add(banner => banner.OnClose, () => closed++));

        var root = banner.Find(".banner");
        // The class list joins the base class, a class for the Error kind and a class for Inline.
        Assert.Equal("banner banner-error banner-inline", root.ClassName);
        Assert.Equal("alert", root.GetAttribute("role"));
        Assert.Equal("status/error", banner.FindComponent<Icon>().Instance.Name);
        Assert.Equal("Try again later.", banner.Find(".banner-detail").TextContent);
        Assert.NotNull(banner.Find(".banner-actions #retry"));
        Assert.Equal("Close", banner.FindComponent<ToolbarButton>().Instance.Label);

        // The close control is a ToolbarButton labelled Close, and each click calls OnClose once.
        banner.Find(".banner-close button").Click();
        Assert.Equal(1, closed);

        // A default EventCallback has no delegate, so the close part is not drawn. Info switches
        // the role to status, and a null Detail removes the detail line.
        banner.Render(parameters => parameters.Add(banner => banner.Kind, BannerKind.Info).Add(banner => banner.Detail, null).Add(banner => banner.OnClose, default(Microsoft.AspNetCore.Components.EventCallback)));
        Assert.Equal("status", banner.Find(".banner").GetAttribute("role"));
        Assert.Empty(banner.FindAll(".banner-detail"));
        Assert.Empty(banner.FindAll(".banner-close"));
    }
}
