/*
 * Drives the inline search bar through one helper that renders it with a starting query and wires
 * each event callback to append a tag to a shared list. Tests then type, press keys, click buttons
 * or call its public methods, and compare that list with the expected sequence, so both which
 * callbacks fire and the order they fire in are checked. Extra parameters reach the helper through
 * an optional builder action run after the defaults, and count and replace behaviour is set
 * through those extras.
 */
using Jalronor.Sdk.Ui.Components.Forms;
using Microsoft.AspNetCore.Components.Web;

namespace Jalronor.Sdk.Ui.Tests.Forms;

public class InlineSearchTests : KitTest
{
    /// <summary>
    /// Matches the import path of the bar's script so its calls are recorded.
    /// </summary>
    private const string Module = "./_content/Jalronor.Sdk.Ui/Components/Forms/InlineSearch.js";

    /// <summary>
    /// Filled in call order by the callbacks; xUnit creates a new test class instance per test, so
    /// each test starts with an empty list.
    /// </summary>
    private readonly List<string> _heard = [];

    /// <summary>
    /// The defaults are applied first and more runs after them on the same builder, so a test only
    /// adds what the defaults leave out.
    /// </summary>
    private IRenderedComponent<InlineSearch> Search(Action<ComponentParameterCollectionBuilder<InlineSearch>>? more = null) =>
        Render<InlineSearch>(parameters =>
        {
            parameters
                .Add(search => search.Query, new SearchQuery { Text = "alpha" })
                .Add(search => search.QueryChanged, query => _heard.Add("query " + query.Text))
                .Add(search => search.OnNext, () => _heard.Add("next"))
                .Add(search => search.OnPrevious, () => _heard.Add("previous"))
                .Add(search => search.OnClose, () => _heard.Add("close"));
            more?.Invoke(parameters);
        });

    [Fact]
    public async Task TheScriptKeepsTheKeysAndClosesThroughItsCallback()
    {
        var module = JSInterop.SetupModule(Module);
        var cut = Search();

        // Single proves keep is sent exactly once; its first argument is held to compare with the
        // one release gets.
        var kept = module.Invocations["keep"].Single();
        Assert.Equal("true", cut.Find(".inline-search").GetAttribute("data-closes"));
        // CloseAsync raises OnClose, which is the only tag heard; disposal then sends release with
        // the same first argument keep was given.
        await cut.Instance.CloseAsync();
        await cut.Instance.DisposeAsync();

        Assert.Equal(["close"], _heard);
        Assert.Equal(kept.Arguments[0], module.Invocations["release"].Single().Arguments[0]);
    }

    [Fact]
    public void TypingFindsAndEnterAndTheButtonsStepAndEscapeCloses()
    {
        var cut = Search();

        // Input fires QueryChanged once with the new text; the key presses that follow only step
        // or close.
        cut.Find("textarea, input").Input("beta");
        // Plain Enter steps to the next match, and Shift+Enter steps back.
        cut.Find("textarea, input").KeyDown(new KeyboardEventArgs { Key = "Enter" });
        cut.Find("textarea, input").KeyDown(new KeyboardEventArgs { Key = "Enter", ShiftKey = true });
        // The second step button goes to the next match and the first to the previous one, as the
        // expected order shows.
        cut.FindAll(".inline-search-steps button")[1].Click();
        cut.FindAll(".inline-search-steps button")[0].Click();
        // Escape is handled on the bar's root, not only inside the field.
        cut.Find(".inline-search").KeyDown(new KeyboardEventArgs { Key = "Escape" });

        Assert.Equal(["query beta", "next", "previous", "next", "previous", "close"], _heard);
    }

    /// <summary>
    /// Worked cases: a null Total shows nothing; Total 0 shows No results; with Current 0 the total
    /// is counted with a singular for one; Current 2 of 5 shows 2/5, plus an excluded count only
    /// when Excluded is above zero; any Replaced value takes over, so 4 replaced ignores Excluded
    /// 2.
    /// </summary>
    [Theory]
    [InlineData(null, 0, null, 0, "")]
    [InlineData(0, 0, null, 0, "No results")]
    [InlineData(1, 0, null, 0, "1 result")]
    [InlineData(5, 0, null, 0, "5 results")]
    [InlineData(5, 2, null, 0, "2/5")]
    [InlineData(5, 2, null, 1, "2/5, 1 excluded")]
    [InlineData(5, 2, null, 3, "2/5, 3 excluded")]
    [InlineData(0, 0, 1, 0, "1 replaced")]
    [InlineData(0, 0, 4, 2, "4 replaced")]
    public void TheCountTellsTheResultsOrWhatWasReplaced(int? total, int current, int? replaced, int excluded, string counted)
    {
        var cut = Search(parameters => parameters
            .Add(search => search.Total, total).Add(search => search.Current, current)
            .Add(search => search.Replaced, replaced).Add(search => search.Excluded, excluded));

        Assert.Equal(counted, cut.Find(".inline-search-count").TextContent);
        // The field is marked invalid only when Total is exactly 0 and nothing was replaced; a
        // null Total does not count as zero.
        Assert.Equal(total == 0 && replaced is null, cut.Find(".inline-search-field").ClassList.Contains("inline-search-field-invalid"));
    }

    [Fact]
    public void TheReplaceRowReplacesExcludesAndUndoes()
    {
        // Flipped on each OnExclude call, so the single exclude click records True.
        var excluded = false;
        var cut = Search(parameters => parameters
            .Add(search => search.Replacing, true)
            .Add(search => search.ReplacingChanged, on => _heard.Add("replacing " + on))
            .Add(search => search.OnReplace, () => _heard.Add("replace"))
            .Add(search => search.OnReplaceAll, () => _heard.Add("replace all"))
            .Add(search => search.OnExclude, () => _heard.Add("exclude " + (excluded = !excluded)))
            .Add(search => search.CurrentExcluded, true)
            .Add(search => search.Replaced, 2)
            .Add(search => search.OnUndo, () => _heard.Add("undo")));

        // With CurrentExcluded true the exclude button reads Include, and the four actions appear
        // in this order.
        var actions = cut.FindAll(".inline-search-replace-actions button");
        Assert.Equal(["Replace", "Replace All", "Include", "Undo"], actions.Select(button => button.TextContent.Trim()));
        // Clicking all four in order records replace, replace all, exclude True and undo.
        foreach (var action in actions) action.Click();
        // Enter in the replace field runs OnReplace again.
        cut.FindAll(".inline-search-replace textarea, .inline-search-replace input")[0].KeyDown(new KeyboardEventArgs { Key = "Enter" });
        // The expand button turns replacing off by raising ReplacingChanged with false.
        cut.Find(".inline-search-expand button").Click();

        Assert.Equal(["replace", "replace all", "exclude True", "undo", "replace", "replacing False"], _heard);
    }

    [Fact]
    public void TheFilterToggleIsOfferedOnlyWhenItsChangeIsListenedTo()
    {
        // With no FilteredChanged listener only the two step buttons are drawn.
        Assert.Equal(2, Search().FindAll(".inline-search-steps button").Count);

        var cut = Search(parameters => parameters.Add(search => search.Filtered, true).Add(search => search.FilteredChanged, on => _heard.Add("filtered " + on)));
        // aria-pressed mirrors Filtered, and a click reports the opposite value.
        var filter = cut.Find(".inline-search-steps button[aria-label=Filter]");
        Assert.Equal("true", filter.GetAttribute("aria-pressed"));
        filter.Click();

        Assert.Equal(["filtered False"], _heard);
    }
}
