/*
 * Checks SearchField: reporting typed text and clearing it with its mark, Escape handling, the
 * option toggles and the multiline form. Each test renders the field with handlers that record
 * what it reports, acts on the markup, then reads back the record and the ARIA attributes.
 */
using Jalronor.Sdk.Ui.Primitives.Inputs;
using Microsoft.AspNetCore.Components.Web;

namespace Jalronor.Sdk.Ui.Tests.Inputs;

public class SearchFieldTests : KitTest
{
    [Fact]
    public void TypedTextIsReportedAndClearedByItsMark()
    {
        string? value = null;
        var field = Render<SearchField>(p => p.Add(f => f.Label, "Search").Add(f => f.ValueChanged, text => value = text));

        // Each input reports its text at once.
        field.Find("input").Input("needle");
        Assert.Equal("needle", value);
        var clear = field.Find(".search-field-clear");
        Assert.Equal("Clear", clear.GetAttribute("aria-label"));

        // The clear mark reports empty text. With the text empty, the mark is no longer rendered.
        clear.Click();

        Assert.Equal("", value);
        Assert.Empty(field.FindAll(".search-field-clear"));
    }

    [Fact]
    public void EscapeClearsUnlessTheOwnerTakesTheKeys()
    {
        string? value = "x";
        var field = Render<SearchField>(p => p.Add(f => f.Label, "Search").Add(f => f.Value, "x").Add(f => f.ValueChanged, text => value = text));
        // Without an OnKeyDown handler, Escape reports empty text.
        field.Find("input").KeyDown(new KeyboardEventArgs { Key = "Escape" });
        Assert.Equal("", value);

        var keys = new List<string>();
        value = "x";
        var owned = Render<SearchField>(p => p.Add(f => f.Label, "Search").Add(f => f.Value, "x").Add(f => f.ValueChanged, text => value = text)
            .Add(f => f.OnKeyDown, key => keys.Add(key.Key)));
        // Once OnKeyDown is given, Escape goes to the owner and the value stays "x".
        owned.Find("input").KeyDown(new KeyboardEventArgs { Key = "Escape" });
        Assert.Equal("x", value);
        Assert.Equal(["Escape"], keys);
    }

    [Fact]
    public void OnlyTheTogglesListenedToShowAndTheyFlip()
    {
        var regex = false;
        var field = Render<SearchField>(p => p.Add(f => f.Label, "Find").Add(f => f.Variant, SearchFieldVariant.Toolbar)
            .Add(f => f.RegexChanged, on => regex = on));

        // Only RegexChanged has a listener, so only the regex toggle is rendered.
        var toggle = Assert.Single(field.FindAll("[data-option]"));
        Assert.Equal("regex", toggle.GetAttribute("data-option"));
        Assert.Equal("Regular expression", toggle.GetAttribute("aria-label"));
        Assert.Contains("search-field-toolbar", field.Find(".search-field").ClassName);

        // The click reports true, and the toggle then shows aria-pressed "true".
        toggle.Click();

        Assert.True(regex);
        Assert.Equal("true", field.Find("[data-option=regex]").GetAttribute("aria-pressed"));
    }

    [Fact]
    public void AMultilineFieldGrowsWithItsLinesAndHandsItsNewLineButtonToTheScript()
    {
        var module = JSInterop.SetupModule("./_content/Jalronor.Sdk.Ui/Primitives/Inputs/TextField.js");
        var field = Render<SearchField>(p => p.Add(f => f.Label, "Find").Add(f => f.Multiline, true).Add(f => f.Value, "1\n2\n3\n4\n5\n6"));

        // With six lines in the value, the textarea is expected to have five rows.
        Assert.Equal("5", field.Find("textarea").GetAttribute("rows"));
        Assert.Equal("New line", field.Find(".search-field-new-line").GetAttribute("aria-label"));
        // The multiline script call takes three arguments, the third being the ScriptKeyboard
        // object the field hands over.
        var wired = module.VerifyInvoke("multiline");
        Assert.Equal(3, wired.Arguments.Count);
        Assert.IsType<ScriptKeyboard>(wired.Arguments[2]);
    }
}
