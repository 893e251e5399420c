/*
 * Tests the header choice and the project switcher, both of which open a Popup described as a list
 * of PopupCell values. Said flattens each cell into a short string, so whole cell lists compare as
 * string arrays. Every callback of both components appends to _heard, and each test checks the
 * order of its entries. Choices, actions and searches are driven by invoking the popup's OnChoose,
 * OnAction and SearchChanged directly, after a click on the component's button.
 */
using Jalronor.Sdk.Ui.Components.Overlays;
using Jalronor.Sdk.Ui.Components.Shell;

namespace Jalronor.Sdk.Ui.Tests.Shell;

public class ChoiceTests : KitTest
{
    /// <summary>
    /// xUnit builds a new instance per test, so this list starts empty in each test.
    /// </summary>
    readonly List<string?> _heard = [];

    /// <summary>
    /// A line reads key, then "*" if checked, then ":" and its label, so a checked option:k1
    /// labelled Option b gives "option:k1*:Option b". A project gains "+" when it has Actions, and
    /// an untitled separator gives a bare "--".
    /// </summary>
    static string Said(PopupCell cell) => cell switch
    {
        PopupLine line => $"{line.Key}{(line.Checked ? "*" : "")}:{line.Label}",
        PopupProject project => $"{project.Key}{(project.Checked ? "*" : "")}{(project.Actions is null ? "" : "+")}",
        PopupSeparator separator => "--" + separator.Text,
        PopupSearch search => "search:" + search.Placeholder,
        PopupNote note => "note:" + note.Text,
        PopupHeader header => "header:" + header.Text,
        _ => "?",
    };

    /// <summary>
    /// Keys run k0, k1 and on, and labels take letters from 'a', so a count of 8 ends with k7
    /// "Option h".
    /// </summary>
    IRenderedComponent<HeaderChoice> ChoiceOf(int count, string? selected = null) => Render<HeaderChoice>(p => p
        .Add(c => c.Title, "Branch").Add(c => c.NoneLabel, "None").Add(c => c.Selected, selected)
        .Add(c => c.Options, Enumerable.Range(0, count).Select(i => new HeaderChoiceOption { Key = "k" + i, Label = "Option " + (char)('a' + i) }).ToList())
        .Add(c => c.ManageLabel, "Manage…").Add(c => c.OnManage, () => _heard.Add("manage"))
        .Add(c => c.SelectedChanged, key => _heard.Add(key)));

    [Fact]
    public async Task AHeaderChoicePicksOneOptionOrNoneOrManages()
    {
        var choice = ChoiceOf(2, "k1");
        Assert.Contains("Option b", choice.Find("button").TextContent);
        choice.Find("button").Click();
        var popup = choice.FindComponent<Popup>().Instance;

        // The list opens as a listbox anchored to the element id of the button that opened it.
        Assert.Equal((PopupRole.Listbox, choice.Find("button").Id), (popup.Role, popup.Origin.ElementId));
        // None comes first and the selected k1 carries its "*". Cell keys are prefixed by their
        // kind, and that same string is what OnChoose receives.
        Assert.Equal(["none:None", "option:k0:Option a", "option:k1*:Option b", "--", "manage:Manage…"], popup.Cells.Select(Said));
        await choice.InvokeAsync(() => popup.OnChoose.InvokeAsync("option:k0"));
        await choice.InvokeAsync(() => popup.OnChoose.InvokeAsync("none"));
        await choice.InvokeAsync(() => popup.OnChoose.InvokeAsync("manage"));
        // Choosing none is reported as a null key, and manage adds the "manage" entry from
        // OnManage.
        Assert.Equal(["k0", null, "manage"], _heard);
    }

    [Fact]
    public async Task AHeaderChoiceSearchesFromEightOptions()
    {
        // Seven options show no search cell and eight do, so search appears from eight options on.
        var few = ChoiceOf(7);
        few.Find("button").Click();
        Assert.DoesNotContain(few.FindComponent<Popup>().Instance.Cells, cell => cell is PopupSearch);

        var choice = ChoiceOf(8, "k7");
        choice.Find("button").Click();
        var popup = choice.FindComponent<Popup>();
        Assert.Equal("search:Search", Said(popup.Instance.Cells[0]));

        // "option h" matches the label "Option h" regardless of case, and the none line is not
        // shown while searching.
        await choice.InvokeAsync(() => popup.Instance.SearchChanged.InvokeAsync("option h"));
        // WaitForAssertion gives the component time to render the filtered cells.
        choice.WaitForAssertion(() => Assert.Equal(["search:Search", "option:k7*:Option h", "--", "manage:Manage…"], popup.Instance.Cells.Select(Said)), TimeSpan.FromSeconds(5));
        await choice.InvokeAsync(() => popup.Instance.SearchChanged.InvokeAsync("zzz"));
        // With no match a note replaces the options, while the separator and the manage line stay.
        choice.WaitForAssertion(() => Assert.Equal(["search:Search", "note:Nothing found", "--", "manage:Manage…"], popup.Instance.Cells.Select(Said)), TimeSpan.FromSeconds(5));
        await choice.InvokeAsync(() => popup.Instance.SearchChanged.InvokeAsync(" "));
        // A search of only whitespace brings the none line back.
        Assert.Contains("none:None", popup.Instance.Cells.Select(Said));
    }

    /// <summary>
    /// Web is current and open, core is the one favourite, and the four entries fall into two
    /// groups, which the ordering test relies on.
    /// </summary>
    static readonly ProjectSwitcherEntry[] Projects =
    [
        new() { Key = "web", Name = "Web", Initials = "W", Group = "Recent", Open = true },
        new() { Key = "api", Name = "Api", Initials = "A", Group = "Recent" },
        new() { Key = "docs", Name = "Docs", Initials = "D", Group = "Other" },
        new() { Key = "core", Name = "Core", Initials = "C", Group = "Other", Favorite = true },
    ];

    /// <summary>
    /// Opening names a project being opened; each callback records a tagged entry in _heard.
    /// </summary>
    IRenderedComponent<ProjectSwitcher> SwitcherOf(string? opening = null) => Render<ProjectSwitcher>(p => p
        .Add(s => s.Name, "Web").Add(s => s.Initials, "W").Add(s => s.Title, "Projects").Add(s => s.Projects, Projects)
        .Add(s => s.Current, "web").Add(s => s.CloseLabel, "Close project").Add(s => s.Opening, opening)
        .Add(s => s.OnOpening, () => _heard.Add("opening")).Add(s => s.OnChoose, key => _heard.Add("choose:" + key))
        .Add(s => s.OnCreate, text => _heard.Add("create:" + text)).Add(s => s.OnCloseCurrent, () => _heard.Add("close"))
        .Add(s => s.OnOpenInNewTab, key => _heard.Add("tab:" + key)));

    [Fact]
    public async Task AProjectSwitcherListsFavouritesFirstThenTheGroupsAndActs()
    {
        var switcher = SwitcherOf();
        switcher.Find("button").Click();
        var popup = switcher.FindComponent<Popup>().Instance;

        // Core, the favourite, comes before any group. Groups follow entry order, Recent then
        // Other. The current web is checked and has no "+", while every other project shows one.
        Assert.Equal(
            ["header:Projects", "search:Search projects", "project:core+", "--Recent", "project:web*", "project:api+", "--Other", "project:docs+",
             "--", "create:New project", "close:Close project"],
            popup.Cells.Select(Said));
        await switcher.InvokeAsync(() => popup.OnChoose.InvokeAsync("project:api"));
        await switcher.InvokeAsync(() => popup.OnChoose.InvokeAsync("create"));
        await switcher.InvokeAsync(() => popup.OnChoose.InvokeAsync("close"));
        await switcher.InvokeAsync(() => popup.OnAction.InvokeAsync(new PopupActionChoice { Line = "project:docs", Action = "open-in-new-tab" }));
        // "opening" comes first because the click that opens the popup fires OnOpening. Create
        // with no search text reports an empty name, and the open-in-new-tab action reports docs.
        Assert.Equal(["opening", "choose:api", "create:", "close", "tab:docs"], _heard);
    }

    [Fact]
    public async Task ASearchThatFindsNoProjectOffersToCreateIt()
    {
        var switcher = SwitcherOf();
        switcher.Find("button").Click();
        var popup = switcher.FindComponent<Popup>();
        // The trailing space in "blog " is dropped from both the offered line and the name that
        // create-sought reports.
        await switcher.InvokeAsync(() => popup.Instance.SearchChanged.InvokeAsync("blog "));

        switcher.WaitForAssertion(() => Assert.Equal(
            ["header:Projects", "search:Search projects", "create-sought:Create project “blog”", "note:No projects found", "--", "close:Close project"],
            popup.Instance.Cells.Select(Said)), TimeSpan.FromSeconds(5));
        await switcher.InvokeAsync(() => popup.Instance.OnChoose.InvokeAsync("create-sought"));
        Assert.Equal(["opening", "create:blog"], _heard);
    }

    [Fact]
    public void WhileAProjectOpensTheSwitcherSaysSoAndStaysClosed()
    {
        var switcher = SwitcherOf(opening: "Api");
        switcher.Find("button").Click();

        // While Opening is set, the button shows the opening project, and a click opens no popup
        // and fires no callback, not even OnOpening.
        Assert.Contains("Opening Api…", switcher.Find("button").TextContent);
        Assert.Empty(switcher.FindComponents<Popup>());
        Assert.Empty(_heard);
    }
}
