/*
 * Drives Popup through a shared menu with an unavailable line, a separator and a submenu. Each
 * OnChoose key and each OnClose is recorded in _told, so tests can check both what was reported
 * and in which order.
 */
using Jalronor.Sdk.Ui.Components.Overlays;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace Jalronor.Sdk.Ui.Tests.Overlays;

public class PopupTests : KitTest
{
    private readonly List<string> _told = [];

    private static readonly IReadOnlyList<PopupCell> Menu =
    [
        new PopupLine { Key = "cut", Label = "Cut" },
        new PopupLine { Key = "copy", Label = "Copy", Unavailable = "Nothing is selected" },
        new PopupSeparator(),
        new PopupLine { Key = "more", Label = "More", Children = [new PopupLine { Key = "alpha", Label = "Alpha" }, new PopupLine { Key = "beta", Label = "Beta" }] },
        new PopupLine { Key = "paste", Label = "Paste" }
    ];

    /// <summary>
    /// Open fills the parameters every test needs, and more adds a test's own parameters after
    /// them.
    /// </summary>
    private IRenderedComponent<Popup> Open(IReadOnlyList<PopupCell> cells, Action<ComponentParameterCollectionBuilder<Popup>>? more = null) =>
        Render<Popup>(parameters =>
        {
            parameters
                .Add(popup => popup.Cells, cells)
                .Add(popup => popup.Label, "Edit")
                .Add(popup => popup.Origin, PopupOrigin.Beside("opener"))
                .Add(popup => popup.OnChoose, (string key) => _told.Add(key))
                .Add(popup => popup.OnClose, () => _told.Add("closed"));
            more?.Invoke(parameters);
        });

    private static Task PressAsync(IRenderedComponent<Popup> popup, string key) =>
        popup.Find(".popup-lines").KeyDownAsync(new KeyboardEventArgs { Key = key });

    [Fact]
    public async Task AMenuDrawsItsLinesAndReportsTheKeyChosenThenCloses()
    {
        var popup = Open(Menu);

        Assert.Equal("menu", popup.Find(".popup-lines").GetAttribute("role"));
        // Only the four lines are menu items: the separator is not, and More's children stay
        // undrawn until its submenu opens.
        Assert.Equal(["Cut", "Copy", "More", "Paste"], popup.FindAll("[role=menuitem]").Select(line => line.TextContent.Trim()));
        await popup.FindAll("[role=menuitem]")[3].ClickAsync(new MouseEventArgs());

        // A click reports the key first and then closes.
        Assert.Equal(["paste", "closed"], _told);
    }

    [Fact]
    public async Task AListboxWithASearchTellsTheTypingAndTheOptionHighlighted()
    {
        var searched = "";
        var active = "";
        var popup = Open([new PopupSearch { Placeholder = "Find" }, new PopupLine { Key = "a", Label = "Apple" }, new PopupLine { Key = "b", Label = "Banana" }],
            parameters => parameters
                .Add(popup => popup.Role, PopupRole.Listbox)
                .Add(popup => popup.SearchChanged, (string typed) => searched = typed)
                .Add(popup => popup.ActiveOptionChanged, (string id) => active = id));

        // The popup reports the typing but leaves filtering to the host, so both options remain.
        // ArrowDown moves the highlight from the first option to the second, whose id goes to
        // ActiveOptionChanged and to aria-activedescendant.
        await popup.Find("input.popup-search").InputAsync(new ChangeEventArgs { Value = "an" });
        await popup.Find("input.popup-search").KeyDownAsync(new KeyboardEventArgs { Key = "ArrowDown" });

        Assert.Equal("an", searched);
        Assert.Equal(2, popup.FindAll("[role=option]").Count);
        Assert.Equal(popup.FindAll("[role=option]")[1].Id, active);
        Assert.Equal(active, popup.Find("input.popup-search").GetAttribute("aria-activedescendant"));
    }

    [Fact]
    public async Task UnavailableLinesAreSkippedAndCannotBeChosen()
    {
        var popup = Open(Menu);

        // From Cut, ArrowDown skips the unavailable Copy and the separator to reach More. From
        // Paste, ArrowDown wraps round to Cut.
        await PressAsync(popup, "ArrowDown");
        Assert.Equal("More", popup.Find(".popup-line-highlighted").TextContent.Trim());
        await PressAsync(popup, "End");
        await PressAsync(popup, "ArrowDown");
        Assert.Equal("Cut", popup.Find(".popup-line-highlighted").TextContent.Trim());
        // Clicking the unavailable Copy neither chooses nor closes.
        await popup.FindAll("[role=menuitem]")[1].ClickAsync(new MouseEventArgs());

        Assert.Empty(_told);
    }

    [Fact]
    public async Task APopupThatStaysOpenReportsTheChoiceWithoutClosing()
    {
        var popup = Open(Menu, parameters => parameters.Add(popup => popup.StaysOpen, true));

        // Enter chooses the first line, which is highlighted from the start, and StaysOpen keeps
        // OnClose from firing.
        await PressAsync(popup, "Enter");

        Assert.Equal(["cut"], _told);
    }

    [Fact]
    public async Task EscapeClosesAndHandsTheFocusBack()
    {
        var trigger = new ElementReference("trigger", new WebElementReferenceContext(JSInterop.JSRuntime));
        var popup = Open(Menu, parameters => parameters.Add(popup => popup.Trigger, trigger));

        await PressAsync(popup, "Escape");

        Assert.Equal(["closed"], _told);
        // Escape closes the popup and hands focus back to Trigger through a FocusAsync call.
        Assert.Equal(trigger, JSInterop.VerifyFocusAsyncInvoke().Arguments[0]);
    }

    [Fact]
    public async Task ASubmenuOpensToTheRightAndReportsTheKeyOfItsChild()
    {
        var popup = Open(Menu);

        await PressAsync(popup, "ArrowDown");
        // ArrowRight on More opens a nested Popup marked Submenu. Within it, ArrowDown moves from
        // Alpha to Beta, and the child's key reaches the outer OnChoose before the close.
        await PressAsync(popup, "ArrowRight");
        var submenu = popup.FindComponents<Popup>().Single(found => found.Instance.Submenu);
        await submenu.Find(".popup-lines").KeyDownAsync(new KeyboardEventArgs { Key = "ArrowDown" });
        await submenu.Find(".popup-lines").KeyDownAsync(new KeyboardEventArgs { Key = "Enter" });

        Assert.Equal(["beta", "closed"], _told);
    }
}
