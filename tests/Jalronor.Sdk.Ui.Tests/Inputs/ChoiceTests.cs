/*
 * Checks the kit's choice inputs: Checkbox, RadioButton and SegmentedControl. Each test renders
 * one component with a handler that records what it reports. It then fires clicks, key presses or
 * change events on the markup and compares the record and the ARIA attributes with what is
 * expected.
 */
using Jalronor.Sdk.Ui.Primitives.Inputs;
using Microsoft.AspNetCore.Components.Web;

namespace Jalronor.Sdk.Ui.Tests.Inputs;

public class ChoiceTests : KitTest
{
    [Theory]
    [InlineData(false, true, "mixed", true)]
    [InlineData(false, false, "false", true)]
    [InlineData(true, false, "true", false)]
    public void ACheckboxReportsItsNextValueOnAClickOrSpace(bool isChecked, bool mixed, string shown, bool next)
    {
        var module = JSInterop.SetupModule("./_content/Jalronor.Sdk.Ui/Primitives/Inputs/Checkbox.js");
        var told = new List<bool>();
        var box = Render<Checkbox>(p => p.Add(c => c.Label, "Wrap").Add(c => c.Checked, isChecked).Add(c => c.Indeterminate, mixed)
            .Add(c => c.CheckedChanged, value => told.Add(value)));

        Assert.Equal(shown, box.Find("[role=checkbox]").GetAttribute("aria-checked"));
        Assert.Equal("Wrap", box.Find(".checkbox-label").TextContent);
        // A click on the row and a Space on the box each report once. Enter reports nothing, so
        // told ends with two equal entries.
        box.Find(".checkbox-row").Click();
        box.Find("[role=checkbox]").KeyDown(new KeyboardEventArgs { Key = " " });
        box.Find("[role=checkbox]").KeyDown(new KeyboardEventArgs { Key = "Enter" });

        Assert.Equal([next, next], told);
        // The Checkbox script module is expected to receive keep.
        module.VerifyInvoke("keep");
    }

    [Fact]
    public void ADisabledCheckboxReportsNothing()
    {
        var told = false;
        // With LabelHidden, the label goes into aria-label and the visible label element is not
        // rendered.
        var box = Render<Checkbox>(p => p.Add(c => c.Label, "Wrap").Add(c => c.Disabled, true).Add(c => c.LabelHidden, true)
            .Add(c => c.CheckedChanged, _ => told = true));

        // Disabled, the row's click must not reach CheckedChanged.
        box.Find(".checkbox-row").Click();

        Assert.False(told);
        Assert.Equal("Wrap", box.Find("[role=checkbox]").GetAttribute("aria-label"));
        Assert.Empty(box.FindAll(".checkbox-label"));
    }

    [Fact]
    public void ARadioButtonIsSelectedByItsChange()
    {
        var selected = 0;
        var radio = Render<RadioButton>(p => p.Add(r => r.Label, "Tabs").Add(r => r.Name, "indent").Add(r => r.Value, "tabs")
            .Add(r => r.OnSelect, () => selected++));

        // Change(true) fires the input's change event, which counts one OnSelect.
        radio.Find("input[type=radio][name=indent]").Change(true);

        Assert.Equal(1, selected);
        // The option's Value is carried on the input as data-value.
        Assert.Equal("tabs", radio.Find("input").GetAttribute("data-value"));
        Assert.Equal("Tabs", radio.Find(".radio-button-label").TextContent);
    }

    /// <summary>
    /// The middle option is disabled, so keyboard steps must pass over "grid".
    /// </summary>
    static readonly SegmentedOption[] Views =
    [
        new() { Value = "list", Label = "List" },
        new() { Value = "grid", Label = "Grid", Disabled = true },
        new() { Value = "tree", Label = "Tree" },
    ];

    [Theory]
    [InlineData("list", "ArrowRight", "tree")]
    [InlineData("tree", "ArrowDown", "list")]
    [InlineData("list", "ArrowLeft", "tree")]
    [InlineData(null, "ArrowLeft", "list")]
    public void ASegmentedControlStepsOverUnavailableSegmentsAndWraps(string? value, string key, string next)
    {
        // Starts as "none" rather than null, so a handler that never fires cannot pass for a null
        // result.
        string? told = "none";
        var control = Render<SegmentedControl>(p => p.Add(s => s.Label, "View").Add(s => s.Options, Views).Add(s => s.Value, value)
            .Add(s => s.ValueChanged, chosen => told = chosen));

        control.Find("[role=radiogroup]").KeyDown(new KeyboardEventArgs { Key = key });

        Assert.Equal(next, told);
    }

    [Fact]
    public void ASegmentedControlIsChosenByAClickAndClearedOnlyWhenClearable()
    {
        var told = new List<string?>();
        var control = Render<SegmentedControl>(p => p.Add(s => s.Label, "View").Add(s => s.Options, Views).Add(s => s.Value, "list")
            .Add(s => s.ValueChanged, chosen => told.Add(chosen)));

        // The click on tree reports "tree". The click on list, the current Value, reports nothing
        // until Clearable is set. After that the same click reports null.
        control.Find("[data-value=tree]").Click();
        control.Find("[data-value=list]").Click();
        control.Render(p => p.Add(s => s.Clearable, true));
        control.Find("[data-value=list]").Click();

        Assert.Equal(["tree", null], told);
        // Value was never rebound by the handler, so list remains the checked segment, with
        // tabindex 0 and aria-checked true.
        Assert.Equal("0", control.Find("[data-value=list]").GetAttribute("tabindex"));
        Assert.Equal("true", control.Find("[data-value=list]").GetAttribute("aria-checked"));
    }
}
