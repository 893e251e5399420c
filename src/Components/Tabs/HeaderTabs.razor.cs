using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using Jalronor.Sdk.Ui.Primitives.Feedback;

namespace Jalronor.Sdk.Ui.Components.Tabs;

/// <summary>
/// One entry of a <see cref="HeaderTabs"/> strip.
/// </summary>
public sealed record HeaderTabItem
{
    /// <summary>The key identifying this tab; it is used to select it.</summary>
    public required string Key { get; init; }

    /// <summary>The text the tab shows; it is also its accessible name.</summary>
    public required string Label { get; init; }

    /// <summary>
    /// An optional tooltip for the tab.
    /// </summary>
    public string Title { get; init; }

    /// <summary>
    /// The element id of the panel this tab controls, if any.
    /// </summary>
    public string Controls { get; init; }

    /// <summary>Whether this tab needs attention for something it holds.</summary>
    public bool Invalid { get; init; }

    /// <summary>
    /// How many items the tab's panel holds, when knowing that is worth it.
    /// </summary>
    public int? Count { get; init; }

    /// <summary>
    /// Extra attributes for the tab.
    /// </summary>
    public IReadOnlyDictionary<string, object> Attributes { get; init; }
}

/// <summary>
/// A strip of tabs heading a page, each opening a panel, with keyboard
/// navigation between them.
/// </summary>
public sealed class HeaderTabs : ComponentBase, IAsyncDisposable
{
    internal const string TheModule = "./_content/Jalronor.Sdk.Ui/Components/Tabs/HeaderTabs.js";

    /// <summary>
    /// Shared by every instance in the process and only ever incremented, so each strip's generated
    /// id is distinct. Interlocked keeps that true when strips are built on different threads.
    /// </summary>
    static int _rows;

    readonly string _generated;
    readonly ScriptModule _module;

    ElementReference _list;

    string _focused;
    string _chosen;
    string _toFocus;
    string _reachable;

    /// <summary>The strip's element id; one is generated when none is given.</summary>
    [Parameter]
    public string Id { get; set; }

    /// <summary>The tabs' accessible name.</summary>
    [Parameter, EditorRequired]
    public required string Label { get; set; }

    /// <summary>The tabs the strip offers, in the order they sit in.</summary>
    [Parameter, EditorRequired]
    public required IReadOnlyList<HeaderTabItem> Tabs { get; set; }

    /// <summary>The key of the tab whose panel is open, if any.</summary>
    [Parameter]
    public string Selected { get; set; }

    /// <summary>Called when <see cref="Selected"/> changes.</summary>
    [Parameter]
    public EventCallback<string> SelectedChanged { get; set; }

    /// <summary>
    /// Called with a tab's key when its close button is pressed; the button
    /// is shown only when this is set.
    /// </summary>
    [Parameter]
    public EventCallback<string> OnClose { get; set; }

    [Inject] IJSRuntime Script { get; set; }
    [Inject] IStringLocalizer<HeaderTabs> Text { get; set; }

    public HeaderTabs()
    {
        // Invariant, so the generated id never follows the page's culture.
        _generated = string.Create(CultureInfo.InvariantCulture, $"header-tabs-{Interlocked.Increment(ref _rows)}");

        _module = new ScriptModule { Path = TheModule };
    }

    string TheId => string.IsNullOrEmpty(Id) ? _generated : Id;

    /// <summary>
    /// Roving tabindex target, in priority order: the tab last focused (if it is still in Tabs),
    /// then the selected tab (if present), then the first tab. This returns null only when Tabs is
    /// empty.
    /// </summary>
    string ReachableOf()
    {
        string current = null;
        foreach (var tab in Tabs)
        {
            if (_focused is not null && tab.Key == _focused) return _focused;
            if (tab.Key == Selected) current = Selected;
        }

        return current ?? (Tabs.Count > 0 ? Tabs[0].Key : null);
    }

    protected override void OnParametersSet()
    {
        // A new selection from outside resets where the keyboard was.
        if (Selected != _chosen)
        {
            _chosen = Selected;
            _focused = null;
        }
    }

    /// <summary>Moves the keyboard focus onto a tab.</summary>
    public Task FocusAsync(string key)
    {
        // An explicit call replaces any focus move still pending from a key press.
        _toFocus = null;
        return FocusOnAsync(key);
    }

    async Task FocusOnAsync(string key)
    {
        if (IndexOf(key) < 0)
        {
            return;
        }

        // Re-render only on change, so the tabindex follows the newly focused tab.
        if (_focused != key)
        {
            _focused = key;
            StateHasChanged();
        }

        if (await _module.ImportAsync(Script))
        {
            await _module.CallAsync("focus", _list, IdOf(key));
        }
    }

    public ValueTask DisposeAsync() => _module.DisposeAsync("release", _list);

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // The element reference exists only after the first render, so the script is given it
        // here.
        if (firstRender && await _module.ImportAsync(Script))
        {
            await _module.CallAsync("keep", _list);
        }

        if (_toFocus is string key)
        {
            // Cleared before awaiting, so a render that happens during the await does not focus
            // the same tab again.
            _toFocus = null;
            await FocusOnAsync(key);
        }
    }

    int IndexOf(string key)
    {
        for (var index = 0; index < Tabs.Count; index++)
        {
            if (Tabs[index].Key == key) return index;
        }

        return -1;
    }

    string IdOf(string key) => TheId + "-" + ElementName.Of(key);

    string NameOf(string key) => IdOf(key) + "-name";

    void ForgetTheFocus() => _focused = null;

    Task SelectAsync(string key)
    {
        // Where the pointer takes the keyboard too, so a move from here
        // starts where the user is.
        _focused = key;
        // The callback is not raised again for a tab that is already selected.
        return key == Selected ? Task.CompletedTask : SelectedChanged.InvokeAsync(key);
    }

    // Arrows, Home and End move to a tab and open it; Enter opens the
    // focused one.
    async Task PressAsync(HeaderTabItem tab, KeyboardEventArgs pressed)
    {
        // Modified presses are left to the browser and other shortcuts.
        if (pressed.AltKey || pressed.CtrlKey || pressed.MetaKey) return;

        var index = IndexOf(tab.Key);
        // This is the number of tabs, not the last index.
        var count = Tabs.Count;

        // Arrows wrap around. With 4 tabs, ArrowLeft on index 0 gives (0 - 1 + 4) % 4 = 3, and
        // ArrowRight on index 3 gives 0.
        int? going = pressed.Key switch
        {
            "Enter" => index,
            "ArrowRight" => (index + 1) % count,
            "ArrowLeft" => (index - 1 + count) % count,
            "Home" => 0,
            "End" => count - 1,
            _ => null,
        };
        // A tab that has since left Tabs, or a key not listed above, does nothing.
        if (index < 0 || going is not int moveTo) return;

        var chosen = Tabs[moveTo].Key;
        // Focus can only move onto the new tab's element after the re-render that selection
        // causes, so the move waits for OnAfterRenderAsync. Enter leaves focus where it already
        // is.
        if (pressed.Key != "Enter") _toFocus = chosen;
        await SelectAsync(chosen);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Computed once per render so that every tab is compared against the same value and at
        // most one tab gets tabindex 0.
        _reachable = ReachableOf();
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "id", TheId);
        builder.AddAttribute(2, "class", "header-tabs");
        builder.AddAttribute(3, "role", "tablist");
        builder.AddAttribute(4, "aria-label", Label);
        // Moving between tabs clears the focused key here, and the new tab's onfocus sets it
        // again. Leaving the strip leaves it cleared, so tab order falls back to the selected tab.
        builder.AddAttribute(5, "onfocusout", EventCallback.Factory.Create<FocusEventArgs>(this, ForgetTheFocus));
        builder.AddElementReferenceCapture(7, reference => _list = reference);
        foreach (var tab in Tabs)
        {
            if (tab.Title is string title)
            {
                builder.OpenComponent<Tooltip>(8);
                builder.AddComponentParameter(9, "Text", title);
                builder.AddAttribute(10, "ChildContent", (RenderFragment<TooltipTarget>)(target => content =>
                {
                    content.AddContent(11, HeaderTab(tab, target.DescribedBy));
                }));
                builder.SetKey(tab.Key);
                builder.CloseComponent();
            }
            else
            {
                builder.AddContent(12, HeaderTab(tab, null));
            }
        }
        builder.CloseElement();
    }

    RenderFragment HeaderTab(HeaderTabItem tab, string describedBy) => builder =>
    {
        builder.OpenElement(13, "div");
        // Placed first so that the same-named attributes set below take precedence over entries in
        // Attributes.
        builder.AddMultipleAttributes(14, tab.Attributes);
        builder.AddAttribute(15, "id", IdOf(tab.Key));
        builder.AddAttribute(16, "class", tab.Key == Selected ? "header-tab header-tab-selected" : "header-tab");
        builder.AddAttribute(17, "role", "tab");
        builder.AddAttribute(18, "data-key", tab.Key);
        builder.AddAttribute(19, "tabindex", tab.Key == _reachable ? "0" : "-1");
        builder.AddAttribute(20, "aria-selected", tab.Key == Selected ? "true" : "false");
        builder.AddAttribute(21, "aria-controls", tab.Controls);
        // The tab's own name, not the whole strip.
        builder.AddAttribute(22, "aria-labelledby", NameOf(tab.Key));
        builder.AddAttribute(23, "aria-describedby", describedBy);
        builder.AddAttribute(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectAsync(tab.Key)));
        builder.AddAttribute(25, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, () => { _focused = tab.Key; }));
        builder.AddAttribute(26, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, pressed => PressAsync(tab, pressed)));

        // Keys each tab to its Key, so reordering or inserting tabs keeps elements matched to the
        // same tab.
        builder.SetKey(tab.Key);
        builder.OpenElement(28, "span");
        builder.AddAttribute(29, "id", NameOf(tab.Key));
        builder.AddAttribute(30, "class", "header-tab-name");
        builder.OpenElement(32, "span");
        builder.AddAttribute(33, "class", "header-tab-label");
        builder.AddContent(35, tab.Label);
        builder.CloseElement();
        if (tab.Count is int items)
        {
            // The hidden comma makes a screen reader pause between the label and the count.
            builder.AddMarkupContent(36, "<span class=\"visually-hidden\">,</span> ");
            builder.OpenElement(37, "span");
            builder.AddAttribute(38, "class", "header-tab-count");
            // Grouped in the current culture; for example, 12345 shows as "12,345" under en-US.
            builder.AddContent(40, items.ToString("N0", CultureInfo.CurrentCulture));
            builder.CloseElement();
        }
        if (tab.Invalid)
        {
            builder.OpenElement(41, "span");
            builder.AddAttribute(42, "class", "header-tab-error");
            builder.AddAttribute(43, "role", "img");
            builder.AddAttribute(44, "aria-label", Text["HeaderTabs_Invalid"]);
            builder.CloseElement();
        }

        builder.CloseElement();
        if (OnClose.HasDelegate)
        {
            builder.OpenComponent<TabClose>(46);
            builder.AddComponentParameter(47, "Label", (string)Text["HeaderTabs_Close"]);
            builder.AddComponentParameter(48, "OnClose", EventCallback.Factory.Create(this, () => OnClose.InvokeAsync(tab.Key)));
            builder.CloseComponent();
        }
        builder.CloseElement();
    };
}
