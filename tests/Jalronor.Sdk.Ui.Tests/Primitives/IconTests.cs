using Jalronor.Sdk.Ui.DependencyInjection;
using Jalronor.Sdk.Ui.Primitives.Icons;
using Microsoft.Extensions.DependencyInjection;

namespace Jalronor.Sdk.Ui.Tests.Primitives;

public class IconTests : KitTest
{
    [Fact]
    public void AnIconDrawsTheKitsGlyph()
    {
        var icon = Render<Icon>(p => p.Add(i => i.Name, "general/close").Add(i => i.Size, IconSize.Medium).Add(i => i.Label, "Close"));

        var box = icon.Find("span.icon");
        Assert.Equal("icon icon-medium icon-painted", box.ClassName);
        Assert.Equal("img", box.GetAttribute("role"));
        Assert.NotNull(box.QuerySelector("svg"));
        Assert.Equal("true", Render<Icon>(p => p.Add(i => i.Name, "status/info")).Find("span").GetAttribute("aria-hidden"));
    }

    [Fact]
    public void AnApplicationAddsItsOwnIconsAndAnUnknownNameDrawsNothing()
    {
        // The kit's own assembly stands in for an application's, under a prefix that leaves its names apart.
        Assert.Throws<ArgumentException>(() => Services.AddUi(ui => ui.AddIcons(typeof(Icon).Assembly, "Jalronor.Sdk.Ui.icons")));
        Services.AddUi(ui => ui.AddIcons(typeof(Icon).Assembly, "Jalronor.Sdk.Ui.icons/status/"));
        var icons = Services.GetRequiredService<IIconSet>();

        Assert.NotNull(icons.Glyph("warning"));
        Assert.NotNull(icons.Glyph("status/warning"));
        Assert.Null(icons.Glyph("nowhere/none"));
        Assert.Throws<ArgumentException>(() => icons.Glyph("status/warning.svg"));
        Assert.Empty(Render<Icon>(p => p.Add(i => i.Name, "nowhere/none")).Find("span").InnerHtml);
    }

    [Theory]
    // Colours alone differ: one drawing in currentColor, with the two colours for the theme to choose.
    [InlineData("""<path d="M1 1" fill="#6C707E"/>""", """<path d="M1 1" fill="#CED0D6"/>""", "icon-themed", "--icon-light:#6C707E;--icon-dark:#CED0D6")]
    // A fill and a stroke each differ: the stroke keeps its own pair of colours.
    [InlineData("""<path d="M1 1" fill="#000" stroke="#111"/>""", """<path d="M1 1" fill="#fff" stroke="#eee"/>""", "icon-themed icon-themed-stroke",
        "--icon-light:#000;--icon-dark:#fff;--icon-stroke-light:#111;--icon-stroke-dark:#eee")]
    // The shapes differ: no one drawing, so both are drawn for the theme to show one.
    [InlineData("""<path d="M1 1" fill="#000"/>""", """<path d="M2 2" fill="#fff"/>""", null, null)]
    public void ALightAndDarkPairIsOneDrawingWhereOnlyColoursDiffer(string light, string dark, string? themed, string? colours)
    {
        Services.AddSingleton<IIconSet>(new Pair(new IconGlyph { Markup = $"<svg>{light}</svg>", DarkMarkup = $"<svg>{dark}</svg>" }));

        var icon = Render<Icon>(p => p.Add(i => i.Name, "pair"));

        if (themed is null)
        {
            Assert.Equal("M1 1", icon.Find(".icon-light path").GetAttribute("d"));
            Assert.Equal("M2 2", icon.Find(".icon-dark path").GetAttribute("d"));
        }
        else
        {
            var path = Assert.Single(icon.FindAll("path"));
            Assert.Equal("currentColor", path.GetAttribute("fill"));
            Assert.Equal(themed, path.GetAttribute("class"));
            Assert.Equal(colours, path.GetAttribute("style"));
        }
        // Tinted, the light drawing is drawn alone, to be coloured by its place.
        var tinted = Render<Icon>(p => p.Add(i => i.Name, "pair").Add(i => i.Tinted, true));
        Assert.Equal("M1 1", Assert.Single(tinted.FindAll("path")).GetAttribute("d"));
        Assert.Null(tinted.Find("path").GetAttribute("class"));
    }

    private sealed class Pair(IconGlyph glyph) : IIconSet
    {
        public IconGlyph? Glyph(string name) => glyph;
    }
}
