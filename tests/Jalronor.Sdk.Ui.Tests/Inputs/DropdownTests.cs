/*
 * Checks Dropdown, ToolbarDropdown and Combobox: opening and closing, keyboard steps over
 * unavailable options, the shown label, error and hint wiring, and the combobox's searches. Active
 * reads the active option from aria-activedescendant, and Lines reads the rendered options' texts.
 * Script calls such as keep, place, unplace and hold are checked on the modules set up for their
 * paths. Combobox searches are spaced in time, so one test moves a HandClock by
 * OptionSearch.Interval to let a waiting search run.
 */
using Jalronor.Sdk.Ui.Primitives.Inputs;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;

namespace Jalronor.Sdk.Ui.Tests.Inputs;

public class DropdownTests : KitTest
{
    /// <summary>
    /// Path of the dropdown's script module. SetupModule must match it so that keep, place and
    /// unplace are recorded.
    /// </summary>
    const string Script = "./_content/Jalronor.Sdk.Ui/Primitives/Inputs/Dropdown.razor.js";

    // Every third option is unavailable: 0 and 3 are, 1, 2 and 4 are not.
    static readonly DropdownOption[] Sizes = Enumerable.Range(0, 5)
        .Select(at => new DropdownOption { Value = $"s{at}", Label = $"Size {at}", Disabled = at % 3 == 0 }).ToArray();

    /// <summary>
    /// Returns the text after the last '-' in aria-activedescendant, or null when the attribute is
    /// absent. The tests expect this to be the option's index in Sizes, for example "2" for s2.
    /// </summary>
    static string? Active(IRenderedComponent<Dropdown> dropdown) =>
        dropdown.Find("[role=combobox]").GetAttribute("aria-activedescendant")?.Split('-')[^1];

    [Fact]
    public void ADropdownOpensItsListPlacedAgainstItsBoxAndChoosesByKeyboard()
    {
        var module = JSInterop.SetupModule(Script);
        string? chosen = null;
        // Id "size" sets the prefix of the list's id and of the active option ids read below.
        var dropdown = Render<Dropdown>(p => p.Add(d => d.Label, "Size").Add(d => d.Options, Sizes).Add(d => d.Value, "s2").Add(d => d.Id, "size")
            .Add(d => d.ValueChanged, value => chosen = value));
        Assert.Equal("Size 2", dropdown.Find(".dropdown-text").TextContent);
        // The script is expected to receive keep as soon as the dropdown is rendered.
        module.VerifyInvoke("keep");

        // A click opens the list with the chosen s2 active and asks the script to place the list
        // against the box.
        dropdown.Find("[role=combobox]").Click();
        Assert.Equal("true", dropdown.Find("[role=combobox]").GetAttribute("aria-expanded"));
        // The listbox id is the Id parameter followed by "-list".
        Assert.Equal("size-list", dropdown.Find("[role=listbox]").Id);
        Assert.Equal("2", Active(dropdown));
        module.VerifyInvoke("place");

        // ArrowDown from index 2 skips the unavailable 3 and lands on 4. Enter then reports "s4",
        // closes the list and calls unplace.
        dropdown.Find("[role=combobox]").KeyDown(new KeyboardEventArgs { Key = "ArrowDown" });
        dropdown.Find("[role=combobox]").KeyDown(new KeyboardEventArgs { Key = "Enter" });

        Assert.Equal("s4", chosen);
        Assert.Empty(dropdown.FindAll("[role=listbox]"));
        module.VerifyInvoke("unplace");
    }

    [Theory]
    [InlineData("s1", "ArrowDown", "2")]
    [InlineData("s2", "ArrowDown", "4")]
    [InlineData("s4", "ArrowDown", "4")]
    [InlineData("s1", "ArrowUp", "1")]
    [InlineData("s4", "ArrowUp", "2")]
    public void KeysStepOverUnavailableOptionsAndStopAtTheEnds(string value, string key, string active)
    {
        var dropdown = Render<Dropdown>(p => p.Add(d => d.Label, "Size").Add(d => d.Options, Sizes).Add(d => d.Value, value));
        // Space opens the list first, so the next key moves within an open list.
        dropdown.Find("[role=combobox]").KeyDown(new KeyboardEventArgs { Key = " " });

        dropdown.Find("[role=combobox]").KeyDown(new KeyboardEventArgs { Key = key });

        Assert.Equal(active, Active(dropdown));
    }

    [Theory]
    [InlineData("s3", "1")]
    [InlineData(null, "1")]
    public void AListOpensOnTheFirstAvailableOptionWhenTheChosenOneIsNot(string? value, string active)
    {
        var dropdown = Render<Dropdown>(p => p.Add(d => d.Label, "Size").Add(d => d.Options, Sizes).Add(d => d.Value, value));

        dropdown.Find("[role=combobox]").KeyDown(new KeyboardEventArgs { Key = "ArrowUp" });

        Assert.Equal(active, Active(dropdown));
    }

    [Fact]
    public void TheChosenLabelFollowsTheValueAndTheOptions()
    {
        var dropdown = Render<Dropdown>(p => p.Add(d => d.Label, "Size").Add(d => d.Options, Sizes).Add(d => d.Value, "s1"));
        Assert.Equal("Size 1", dropdown.Find(".dropdown-text").TextContent);

        // A value matching no option shows empty text. Once the options include that value, its
        // label appears without the value changing.
        dropdown.Render(p => p.Add(d => d.Value, "gone"));
        Assert.Equal("", dropdown.Find(".dropdown-text").TextContent);

        dropdown.Render(p => p.Add(d => d.Options, [new DropdownOption { Value = "gone", Label = "Back" }]));
        Assert.Equal("Back", dropdown.Find(".dropdown-text").TextContent);
    }

    [Fact]
    public void ADropdownsErrorAndHintDescribeItsBox()
    {
        // Validation's script module receives hold with the side as its third argument.
        var module = JSInterop.SetupModule("./_content/Jalronor.Sdk.Ui/Primitives/Inputs/Validation.js");
        var dropdown = Render<Dropdown>(p => p.Add(d => d.Label, "Size").Add(d => d.Options, Sizes).Add(d => d.Id, "size")
            .Add(d => d.Error, "Pick a size").Add(d => d.Hint, "The shirt's").Add(d => d.Cell, true));

        // aria-describedby lists the error id before the hint id, each formed from Id plus a
        // suffix.
        Assert.Equal("size-error size-hint", dropdown.Find("[role=combobox]").GetAttribute("aria-describedby"));
        Assert.Equal("Pick a size", dropdown.Find("#size-error").TextContent);
        // Inside a cell, the error is held below the box.
        Assert.Equal("below", module.VerifyInvoke("hold").Arguments[2]);
    }

    [Fact]
    public void AResizableListCarriesItsGrip()
    {
        var dropdown = Render<Dropdown>(p => p.Add(d => d.Label, "Size").Add(d => d.Options, Sizes).Add(d => d.Resizable, true));
        dropdown.Find("[role=combobox]").Click();

        // The grip's aria-controls points at the listbox it resizes, and the grip only exists
        // while the list is open.
        Assert.Equal(dropdown.Find("[role=listbox]").Id, dropdown.Find(".option-list-grip .popup-grip").GetAttribute("aria-controls"));
    }

    [Fact]
    public void AToolbarDropdownChoosesWithEnterAndGivesTheFocusBack()
    {
        var module = JSInterop.SetupModule(Script);
        string? chosen = null;
        var dropdown = Render<ToolbarDropdown>(p => p.Add(d => d.Label, "View").Add(d => d.Options, Sizes).Add(d => d.Value, "s1")
            .Add(d => d.ValueChanged, value => chosen = value));
        Assert.Equal("View", dropdown.Find(".toolbar-dropdown-label").TextContent);
        Assert.Equal("Size 1", dropdown.Find(".toolbar-dropdown-text").TextContent);
        module.VerifyInvoke("keep");

        // The click opens the list. ArrowDown moves from s1 to the next available option, s2.
        // Enter reports s2, closes the list and hands focus back through a FocusAsync call.
        dropdown.Find("button").Click();
        dropdown.Find("button").KeyDown(new KeyboardEventArgs { Key = "ArrowDown" });
        dropdown.Find("button").KeyDown(new KeyboardEventArgs { Key = "Enter" });

        Assert.Equal("s2", chosen);
        Assert.Equal("false", dropdown.Find("button").GetAttribute("aria-expanded"));
        JSInterop.VerifyFocusAsyncInvoke();
    }

    /// <summary>
    /// "Crème brûlée" carries accents so that a search typed without them can be checked.
    /// </summary>
    static readonly DropdownOption[] Fruits = new[] { "Apple", "Apricot", "Banana", "Crème brûlée" }
        .Select(fruit => new DropdownOption { Value = fruit, Label = fruit }).ToArray();

    /// <summary>
    /// Texts of the rendered options, in their rendered order.
    /// </summary>
    static string[] Lines<T>(IRenderedComponent<T> rendered) where T : Microsoft.AspNetCore.Components.IComponent =>
        rendered.FindAll("[role=option]").Select(line => line.TextContent).ToArray();

    [Fact]
    public async Task AComboboxFiltersWhatIsTypedAndConfirmsTheChoice()
    {
        string? value = null, confirmed = null;
        var combobox = Render<Combobox>(p => p.Add(c => c.Label, "Fruit").Add(c => c.Options, Fruits)
            .Add(c => c.ValueChanged, text => value = text).Add(c => c.OnConfirm, text => confirmed = text));

        // Typing "creme" leaves only "Crème brûlée" listed, so the default match ignores both case
        // and accents. WaitForAssertion allows the search to finish after the input event.
        combobox.Find("input").Input("creme");
        combobox.WaitForAssertion(() => Assert.Equal(["Crème brûlée"], Lines(combobox)));
        // Awaited: the search's render may still hold the renderer when the keys are sent.
        await combobox.Find("input").KeyDownAsync(new KeyboardEventArgs { Key = "ArrowDown" });
        await combobox.Find("input").KeyDownAsync(new KeyboardEventArgs { Key = "Enter" });

        // Enter both reports the value and confirms it, then closes the list.
        Assert.Equal("Crème brûlée", value);
        Assert.Equal("Crème brûlée", confirmed);
        Assert.Empty(combobox.FindAll("[role=listbox]"));
    }

    [Fact]
    public void AComboboxSpacesItsSearchesAndAsksTheCallersOwnForTheLastText()
    {
        var asked = new List<string>();
        // The custom Search records each text it is asked about. It returns Banana, which is an
        // option, and "unknown", which is not.
        var combobox = Render<Combobox>(p => p.Add(c => c.Label, "Fruit").Add(c => c.Options, Fruits)
            .Add(c => c.Search, (text, _) =>
            {
                asked.Add(text);
                return Task.FromResult(new OptionSearchResult { Text = text, Matches = [new OptionMatch { Value = "Banana" }, new OptionMatch { Value = "unknown" }] });
            }));

        // Three quick inputs lead to a single search, for the last text "ban". The "unknown" match
        // has no option and is not listed, which leaves only Banana.
        combobox.Find("input").Input("b");
        combobox.Find("input").Input("ba");
        combobox.Find("input").Input("ban");

        combobox.WaitForAssertion(() => Assert.Equal(["Banana"], Lines(combobox)));
        Assert.Equal(["ban"], asked);
    }

    [Fact]
    public void AComboboxLeftBeforeItsSearchRunsOpensNoListBehindTheUser()
    {
        var clock = new HandClock();
        // Registered before Render so that the combobox is built with this clock, and its search
        // waits for Pass.
        Services.AddSingleton<TimeProvider>(clock);
        var confirmed = new List<string>();
        var combobox = Render<Combobox>(p => p.Add(c => c.Label, "Fruit").Add(c => c.Options, Fruits)
            .Add(c => c.Search, (text, _) => Task.FromResult(new OptionSearchResult { Text = text, Matches = [new OptionMatch { Value = "Banana" }] }))
            .Add(c => c.OnConfirm, text => confirmed.Add(text)));

        // Focus leaves before the spaced search has run. When the interval passes, the search's
        // result opens no list, and leaving confirms the typed "Ba".
        combobox.Find("input").Input("Ba");
        combobox.Find("input").FocusOut();
        clock.Pass(OptionSearch.Interval);

        Assert.Empty(combobox.FindAll("[role=listbox]"));
        Assert.Equal(["Ba"], confirmed);
    }

    [Fact]
    public void AComboboxArrowOpensEveryOptionAndEscapeClosesThem()
    {
        var combobox = Render<Combobox>(p => p.Add(c => c.Label, "Fruit").Add(c => c.Options, Fruits).Add(c => c.Value, "Banana"));

        // With nothing typed, ArrowDown opens all four options, with Banana, at index 2, active.
        combobox.Find("input").KeyDown(new KeyboardEventArgs { Key = "ArrowDown" });
        Assert.Equal(4, Lines(combobox).Length);
        Assert.EndsWith("-2", combobox.Find("input").GetAttribute("aria-activedescendant"));

        combobox.Find("input").KeyDown(new KeyboardEventArgs { Key = "Escape" });
        Assert.Empty(combobox.FindAll("[role=listbox]"));
    }
}
