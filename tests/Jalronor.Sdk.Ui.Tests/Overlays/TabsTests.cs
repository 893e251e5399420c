/*
 * Tests the header tab strip and the editor tab strip by rendering each with fixed parameters,
 * driving keyboard, mouse and context-menu events, and checking both the markup and the order in
 * which callbacks fire. Each callback appends a key to a list, so the expected lists encode which
 * events reached the component and which were ignored. The JS modules are registered first, so the
 * tests can check what the components asked their scripts to do. The menu theory opens a tab's
 * context menu, reads the lines of the resulting Popup, and then fires its choose callback
 * directly.
 */
using Jalronor.Sdk.Ui.Components.Overlays;
using Jalronor.Sdk.Ui.Components.Tabs;
using Microsoft.AspNetCore.Components.Web;

namespace Jalronor.Sdk.Ui.Tests.Overlays;

public class TabsTests : KitTest
{
    [Fact]
    public void HeaderTabsSelectByClickAndKeysShowCountAndMarkAndClose()
    {
        // Registering the module records its invocations, which the test later inspects for "keep"
        // and "focus".
        var module = JSInterop.SetupModule("./_content/Jalronor.Sdk.Ui/Components/Tabs/HeaderTabs.js");
        var selected = new List<string>();
        var closed = new List<string>();
        // There are three tabs: "a" carries a count of 3, "b" is marked invalid and "c" is plain,
        // with "a" selected. The Selected parameter is never re-rendered, so every later key press
        // starts from "a".
        var tabs = Render<HeaderTabs>(parameters => parameters
            .Add(tabs => tabs.Id, "t")
            .Add(tabs => tabs.Label, "Sections")
            .Add(tabs => tabs.Tabs, [new() { Key = "a", Label = "A", Count = 3 }, new() { Key = "b", Label = "B", Invalid = true }, new() { Key = "c", Label = "C" }])
            .Add(tabs => tabs.Selected, "a")
            .Add(tabs => tabs.SelectedChanged, key => selected.Add(key))
            .Add(tabs => tabs.OnClose, key => closed.Add(key)));

        Assert.Equal("Sections", tabs.Find("[role=tablist]").GetAttribute("aria-label"));
        Assert.Equal("3", tabs.Find("#t-a .header-tab-count").TextContent);
        Assert.Equal("Has errors", tabs.Find("#t-b .header-tab-error").GetAttribute("aria-label"));
        // Only the selected tab sits in the tab order; the other tabs get -1.
        Assert.Equal(["0", "-1", "-1"], tabs.FindAll("[role=tab]").Select(tab => tab.GetAttribute("tabindex")));
        Assert.Contains(module.Invocations, invocation => invocation.Identifier == "keep");

        // ArrowLeft on the first tab wraps to the last one and reports "c". Ctrl+ArrowRight
        // reports nothing, which is why the expected selection list skips "b" until the click.
        tabs.Find("#t-a").KeyDown(new KeyboardEventArgs { Key = "ArrowLeft" });
        tabs.Find("#t-a").KeyDown(new KeyboardEventArgs { Key = "ArrowRight", CtrlKey = true });
        tabs.Find("#t-b").Click();
        tabs.Find("#t-c .tab-close").Click();

        Assert.Equal(["c", "b"], selected);
        Assert.Equal(["c"], closed);
        Assert.Equal("Close tab", tabs.Find("#t-c .tab-close").GetAttribute("aria-label"));
        // The second argument is the element id, built from the strip Id "t", a dash, and the key
        // of the tab the arrow reached.
        Assert.Contains(module.Invocations, invocation => invocation.Identifier == "focus" && Equals(invocation.Arguments[1], "t-c"));
    }

    /// <summary>
    /// Builds count tabs keyed k0, k1 and so on, with only k1 modified and k0 selected. Every
    /// callback prefixes its key with a tag, so a single list records the interleaved order of
    /// selects, saves and closes. TabLines gives each tab one application line keyed "copy".
    /// </summary>
    private IRenderedComponent<EditorTabs> Editor(List<string> told, int count = 3, bool canMove = true) => Render<EditorTabs>(parameters => parameters
        .Add(tabs => tabs.Label, "Editor")
        .Add(tabs => tabs.Tabs, [.. Enumerable.Range(0, count).Select(at => new EditorTabItem { Key = "k" + at, Label = "f" + at, Modified = at == 1 })])
        .Add(tabs => tabs.Selected, "k0")
        .Add(tabs => tabs.CanMove, canMove)
        .Add(tabs => tabs.CloseOnMiddleButton, true)
        .Add(tabs => tabs.SelectedChanged, key => told.Add("select:" + key))
        .Add(tabs => tabs.OnClose, key => told.Add("close:" + key))
        .Add(tabs => tabs.OnCloseOthers, key => told.Add("others:" + key))
        .Add(tabs => tabs.OnCloseToTheRight, key => told.Add("right:" + key))
        .Add(tabs => tabs.OnCloseAll, key => told.Add("all:" + key))
        .Add(tabs => tabs.OnSplitRight, key => told.Add("split:" + key))
        .Add(tabs => tabs.OnSplitDown, key => told.Add("down:" + key))
        .Add(tabs => tabs.OnMoveToOtherGroup, key => told.Add("move:" + key))
        .Add(tabs => tabs.OnUnsplit, key => told.Add("unsplit:" + key))
        .Add(tabs => tabs.OnSave, key => told.Add("save:" + key))
        .Add(tabs => tabs.TabLines, key => [new PopupLine { Key = "copy", Label = "Copy " + key }])
        .Add(tabs => tabs.OnTabLine, line => told.Add("line:" + line.Tab + "/" + line.Line)));

    [Fact]
    public void EditorTabsMoveSelectSaveAndCloseFromTheKeyboardTheButtonAndTheMiddleButton()
    {
        var module = JSInterop.SetupModule("./_content/Jalronor.Sdk.Ui/Components/Tabs/EditorTabs.js");
        var told = new List<string>();
        var editor = Editor(told);
        // A second editor with no Id given must get a different generated tablist id.
        var other = Editor([]);

        var id = editor.Find("[role=tablist]").Id;
        Assert.NotEqual(id, other.Find("[role=tablist]").Id);
        Assert.Equal("Modified", editor.Find($"#{id}-k1 .editor-tab-modified").GetAttribute("aria-label"));
        Assert.Contains(module.Invocations, invocation => invocation.Identifier == "keep" && invocation.Arguments[1] is ScriptKeyboard);

        // ArrowRight only moves focus: tabindex follows it to k1, but nothing is reported until
        // Enter selects k1.
        editor.Find($"#{id}-k0").KeyDown(new KeyboardEventArgs { Key = "ArrowRight" });
        Assert.Equal("0", editor.Find($"#{id}-k1").GetAttribute("tabindex"));
        editor.Find($"#{id}-k1").KeyDown(new KeyboardEventArgs { Key = "Enter" });
        editor.Find($"#{id}-k1").KeyDown(new KeyboardEventArgs { Key = "s", CtrlKey = true });
        // Ctrl+S reports the focused tab k1, but Ctrl+W is expected to report k0, the tab the
        // unchanged Selected parameter still names.
        editor.Find($"#{id}-k1").KeyDown(new KeyboardEventArgs { Key = "w", CtrlKey = true });
        // With CloseOnMiddleButton set, a middle-button release closes k2. A left-button release
        // does nothing, and the close button closes k2 again, so "close:k2" appears twice.
        editor.Find($"#{id}-k2").MouseUp(new MouseEventArgs { Button = 1 });
        editor.Find($"#{id}-k2").MouseUp(new MouseEventArgs { Button = 0 });
        editor.Find($"#{id}-k2 .tab-close").Click();

        Assert.Equal(["select:k1", "save:k1", "close:k0", "close:k2", "close:k2"], told);
    }

    [Theory]
    [InlineData(0, 3, true, "close others right all | split down move unsplit | app:copy")]
    [InlineData(1, 3, false, "close others right all | split down | app:copy")]
    [InlineData(2, 3, true, "close others all | split down move unsplit | app:copy")]
    [InlineData(0, 1, false, "close | split down | app:copy")]
    public async Task TheMenuOfATabOffersWhatFitsItsPlaceAndSaysWhichTabAChoiceIsFor(int at, int count, bool canMove, string lines)
    {
        var told = new List<string>();
        var editor = Editor(told, count, canMove);

        // For example, the first of three movable tabs offers every close line, then split, down,
        // move and unsplit. The last tab loses "right", an immovable tab loses move and unsplit,
        // and a lone tab keeps only "close".
        editor.FindAll("[role=tab]")[at].ContextMenu(new MouseEventArgs { ClientX = 10, ClientY = 20 });
        var popup = editor.FindComponent<Popup>().Instance;

        // Line keys are shortened so the expected text stays readable, and any cell that is not a
        // PopupLine is treated as a separator and written "|".
        Assert.Equal(lines, string.Join(" ", popup.Cells.Select(cell => cell switch
        {
            PopupLine line => line.Key switch
            {
                "close-others" => "others", "close-to-the-right" => "right", "close-all" => "all",
                "split-right" => "split", "split-down" => "down", var key => key
            },
            _ => "|"
        })));
        Assert.Equal("Close", popup.Cells.OfType<PopupLine>().First().Label);

        // The application line arrives as "app:copy" but reaches OnTabLine as line "copy" of tab
        // k{at}. Both choices name the tab whose menu was opened.
        await editor.InvokeAsync(() => popup.OnChoose.InvokeAsync("app:copy"));
        await editor.InvokeAsync(() => popup.OnChoose.InvokeAsync("split-down"));
        Assert.Equal([$"line:k{at}/copy", $"down:k{at}"], told);
    }
}
