/*
 * Checks four small form and display components by rendering them under the shared test base and
 * asserting on their markup, their script-module calls and the exceptions they throw. Tests that
 * expect script calls register the component's module path before rendering, so the bUnit interop
 * records every call into it. Several tests render again with new parameters to walk one component
 * through its states in order, and the group test changes a captured variable between renders so
 * the same child fragment draws different members.
 */
using Jalronor.Sdk.Ui.Components.Brand;
using Jalronor.Sdk.Ui.Components.Forms;
using Jalronor.Sdk.Ui.Components.Summary;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace Jalronor.Sdk.Ui.Tests.Forms;

public class FormPartsTests : KitTest
{
    /// <summary>
    /// These paths must equal the import path each component uses, because the module interop is
    /// matched by that exact string.
    /// </summary>
    private const string Labelled = "./_content/Jalronor.Sdk.Ui/Components/Forms/LabelledInput.razor.js";
    private const string Group = "./_content/Jalronor.Sdk.Ui/Components/Forms/FieldGroup.js";

    [Fact]
    public async Task ALabelledInputHandsItsLabelToTheScriptAndTakesItBackWhenGone()
    {
        // The module is set up before the first render so the attach call made while rendering is
        // recorded.
        var module = JSInterop.SetupModule(Labelled);
        var pair = Render<LabelledInput>(p => p
            .Add(x => x.Label, "Host")
            .Add(x => x.For, "#host")
            .AddChildContent("<input id=\"host\" />"));

        // For is written unchanged, leading # included, as the label's for attribute.
        Assert.Equal("#host", pair.Find("label.labelled-input-label").GetAttribute("for"));
        Assert.Equal("Host", pair.Find("label").TextContent);
        module.VerifyInvoke("attach");
        // Disposing the instance is what sends detach, so this order proves the script is released
        // on disposal.
        await pair.Instance.DisposeAsync();
        module.VerifyInvoke("detach");
    }

    [Fact]
    public void ALabelledInputWithoutForLeavesTheScriptAlone()
    {
        // With no For given, the component must not import its script at all, which the absence of
        // any import call in the recorded invocations shows.
        Render<LabelledInput>(p => p.Add(x => x.Label, "Host").AddChildContent("<input />"));

        Assert.DoesNotContain(JSInterop.Invocations, call => call.Identifier == "import");
    }

    [Fact]
    public void AGroupFillsWhileAnyMemberDoesAndTellsItsScriptEachTurn()
    {
        var module = JSInterop.SetupModule(Group);
        // The fragment below reads this variable each time it runs, so flipping it and rendering
        // again changes the first member's Fill without building a new fragment.
        var fills = true;
        // The members are a top-level labelled input that may fill and a nested group holding one
        // labelled input that never sets Fill.
        RenderFragment members = builder =>
        {
            builder.OpenComponent<LabelledInput>(0);
            builder.AddComponentParameter(1, nameof(LabelledInput.Label), "Name");
            builder.AddComponentParameter(2, nameof(LabelledInput.Fill), fills);
            builder.CloseComponent();
            builder.OpenComponent<FieldGroup>(3);
            // The inner group renders inside the outer one and is marked nested instead of
            // standing as a second top-level group.
            builder.AddComponentParameter(4, nameof(FieldGroup.ChildContent), (RenderFragment)(inner =>
            {
                inner.OpenComponent<LabelledInput>(0);
                inner.AddComponentParameter(1, nameof(LabelledInput.Label), "Nested");
                inner.CloseComponent();
            }));
            builder.CloseComponent();
        };
        // LabelWidth becomes a CSS custom property in the root's style attribute.
        var group = Render<FieldGroup>(p => p.Add(x => x.LabelWidth, "120px").Add(x => x.ChildContent, members));

        var root = group.Find("div.field-group");
        Assert.Contains("field-group-fill", root.ClassName);
        Assert.Equal("--field-group-label-width: 120px", root.GetAttribute("style"));
        // A member of a group gains the grouped class, and Fill adds the fill class after it, in
        // exactly this order.
        Assert.Equal("labelled-input labelled-input-grouped labelled-input-fill", group.FindAll(".labelled-input")[0].ClassName);
        Assert.Contains("field-group-nested", group.FindAll("div.field-group")[1].ClassName);
        // The group sends fill to its script while any member fills.
        module.VerifyInvoke("fill");

        fills = false;
        // Only ChildContent is passed again; the same fragment now draws the first member with
        // fills false, so no member fills, the fill class is gone and release is sent.
        group.Render(p => p.Add(x => x.ChildContent, members));

        Assert.DoesNotContain("field-group-fill", group.Find("div.field-group").ClassName);
        module.VerifyInvoke("release");
    }

    [Fact]
    public void ANestedGroupTakesNoLabelWidthOfItsOwn()
    {
        RenderFragment nested = builder =>
        {
            builder.OpenComponent<FieldGroup>(0);
            builder.AddComponentParameter(1, nameof(FieldGroup.LabelWidth), "80px");
            builder.CloseComponent();
        };

        // The inner group sets its own LabelWidth while nested, and rendering the outer group then
        // throws InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => Render<FieldGroup>(p => p.Add(x => x.ChildContent, nested)));
    }

    [Fact]
    public async Task ASummaryTileShowsItsFigureAndAFailureBeatsTheLoaderWithARetry()
    {
        var retried = 0;
        // With a value and neither Loading nor Failure, data-state reads value.
        var tile = Render<SummaryTile>(p => p.Add(x => x.Title, "Builds").Add(x => x.Value, "12").Add(x => x.Detail, "today"));

        Assert.Equal("value", tile.Find("section").GetAttribute("data-state"));
        Assert.Equal("12", tile.Find(".summary-tile-value-text").TextContent);
        Assert.Equal("today", tile.Find(".summary-tile-detail").TextContent);

        // Only Loading is passed, so Value stays set, yet the loading state hides the value text.
        tile.Render(p => p.Add(x => x.Loading, true));
        Assert.Equal("loading", tile.Find("section").GetAttribute("data-state"));
        Assert.Empty(tile.FindAll(".summary-tile-value-text"));

        // Loading is still true from the last render, but a Failure wins over it: data-state is
        // failed and aria-busy is dropped.
        tile.Render(p => p.Add(x => x.Failure, "The server is down").Add(x => x.OnRetry, () => retried++));
        Assert.Equal("failed", tile.Find("section").GetAttribute("data-state"));
        Assert.Null(tile.Find("section").GetAttribute("aria-busy"));
        // Single over both button and link forms proves exactly one retry control is drawn.
        var retry = tile.FindAll(".summary-tile-failure button, .summary-tile-failure a").Single();
        Assert.Equal("Retry", retry.TextContent.Trim());
        await retry.ClickAsync(new MouseEventArgs());
        Assert.Equal(1, retried);
    }

    [Fact]
    public void TheMarkIsASquareImageDecorativeWithoutALabel()
    {
        // One Size sets both width and height, so the image is always square.
        var mark = Render<JalronorMark>(p => p.Add(x => x.Size, 16));

        var image = mark.Find("img.jalronor-mark");
        Assert.Equal("_content/Jalronor.Sdk.Ui/brand/jalronor.png", image.GetAttribute("src"));
        // Without a Label the image is decorative: an empty alt and aria-hidden set to true.
        Assert.Equal(["16", "16", "", "true"], new[] { "width", "height", "alt", "aria-hidden" }.Select(image.GetAttribute));

        // Giving a Label moves it into alt and removes aria-hidden.
        mark.Render(p => p.Add(x => x.Label, "Jalronor"));
        Assert.Equal("Jalronor", mark.Find("img").GetAttribute("alt"));
        Assert.Null(mark.Find("img").GetAttribute("aria-hidden"));
    }

    [Theory]
    [InlineData(0)]
    [InlineData(65)]
    public void TheMarkRefusesASideOutsideOneToSixtyFour(int size)
    {
        // Sides 0 and 65 sit just outside the accepted range of 1 to 64 at each end.
        Assert.Throws<ArgumentOutOfRangeException>(() => Render<JalronorMark>(p => p.Add(x => x.Size, size)));
    }
}
