using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Jalronor.Sdk.Ui.Components.Overlays;
using Jalronor.Sdk.Ui.Primitives.Feedback;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Jalronor.Sdk.Ui.Components.Tabs
{
  /// The tabs of one document group, closable and reachable from the keyboard.
  /// Every label and every page is passed in. The tabs are one tab stop: the arrow
  /// keys, Home and End move between them and Enter selects one. A tab's context
  /// menu offers closing, splitting and moving, followed by the application's own
  /// lines.
  public sealed class EditorTabs : Microsoft.AspNetCore.Components.ComponentBase, System.IAsyncDisposable
  {
    internal const string TheModule = "./_content/Jalronor.Sdk.Ui/Components/Tabs/EditorTabs.js";
    private const string CloseLine = "close";
    private const string CloseOthersLine = "close-others";
    private const string CloseToTheRightLine = "close-to-the-right";
    private const string CloseAllLine = "close-all";
    private const string SplitRightLine = "split-right";
    private const string SplitDownLine = "split-down";
    private const string MoveLine = "move";
    private const string UnsplitLine = "unsplit";
    private const string AppLinePrefix = "app:";

    private static int _rows;

    /// The identifier used when the component is given none.
    private readonly string _generated;

    private readonly ScriptModule _module;
    private Microsoft.AspNetCore.Components.ElementReference _list;

    /// The key of the tab that has the focus, if any.
    private string _focused;

    /// The selected key last seen, so a change from outside is noticed.
    private string _chosen;

    /// The key of a tab to focus after the next render.
    private string _toFocus;

    /// The key of the one tab stop, worked out for each render.
    private string _reachable;

    /// The open context menu, null when it is closed.
    private EditorTabs.Menu _menu;

    /// The element's identifier; a generated one is used when none is given.
    [Microsoft.AspNetCore.Components.Parameter]
    public string Id { get; set; }

    /// The accessible name of the tab list.
    [Microsoft.AspNetCore.Components.Parameter]
    [Microsoft.AspNetCore.Components.EditorRequired]
    public required string Label { get; set; }

    /// The tabs, in order.
    [Microsoft.AspNetCore.Components.Parameter]
    [Microsoft.AspNetCore.Components.EditorRequired]
    public required IReadOnlyList<EditorTabItem> Tabs { get; set; }

    /// The key of the selected tab.
    [Microsoft.AspNetCore.Components.Parameter]
    public string Selected { get; set; }

    /// <summary>
    /// Raised with the new key when a tab is selected by click or Enter.
    /// </summary>
    [Microsoft.AspNetCore.Components.Parameter]
    public Microsoft.AspNetCore.Components.EventCallback<string> SelectedChanged { get; set; }

    /// Whether the group is the active one; an inactive bar is styled as such.
    [Microsoft.AspNetCore.Components.Parameter]
    public bool Focused { get; set; }

    /// Whether the editor has another document group, for moving a document to it
    /// and for unsplitting.
    [Microsoft.AspNetCore.Components.Parameter]
    public bool CanMove { get; set; }

    /// Whether the middle button of a mouse closes a tab.
    [Microsoft.AspNetCore.Components.Parameter]
    public bool CloseOnMiddleButton { get; set; }

    /// Closes the tab with the given key.
    [Microsoft.AspNetCore.Components.Parameter]
    public Microsoft.AspNetCore.Components.EventCallback<string> OnClose { get; set; }

    /// Closes all tabs but the one with the given key.
    [Microsoft.AspNetCore.Components.Parameter]
    public Microsoft.AspNetCore.Components.EventCallback<string> OnCloseOthers { get; set; }

    /// Closes the tabs to the right of the one with the given key.
    [Microsoft.AspNetCore.Components.Parameter]
    public Microsoft.AspNetCore.Components.EventCallback<string> OnCloseToTheRight { get; set; }

    /// Closes all tabs.
    [Microsoft.AspNetCore.Components.Parameter]
    public Microsoft.AspNetCore.Components.EventCallback<string> OnCloseAll { get; set; }

    /// Opens the document in a new group to the right.
    [Microsoft.AspNetCore.Components.Parameter]
    public Microsoft.AspNetCore.Components.EventCallback<string> OnSplitRight { get; set; }

    /// Opens the document in a new group below.
    [Microsoft.AspNetCore.Components.Parameter]
    public Microsoft.AspNetCore.Components.EventCallback<string> OnSplitDown { get; set; }

    /// <summary>
    /// Moves the document of the tab with the given key to the other group; offered only when
    /// CanMove is set.
    /// </summary>
    [Microsoft.AspNetCore.Components.Parameter]
    public Microsoft.AspNetCore.Components.EventCallback<string> OnMoveToOtherGroup { get; set; }

    /// <summary>
    /// Offered only when CanMove is set, with the key of the tab the menu was opened on.
    /// </summary>
    [Microsoft.AspNetCore.Components.Parameter]
    public Microsoft.AspNetCore.Components.EventCallback<string> OnUnsplit { get; set; }

    /// Saves the document of the tab with the given key.
    [Microsoft.AspNetCore.Components.Parameter]
    public Microsoft.AspNetCore.Components.EventCallback<string> OnSave { get; set; }

    /// The application's own menu lines for a tab.
    [Microsoft.AspNetCore.Components.Parameter]
    public Func<string, IReadOnlyList<PopupCell>> TabLines { get; set; }

    /// Called when one of the application's own menu lines is chosen.
    [Microsoft.AspNetCore.Components.Parameter]
    public Microsoft.AspNetCore.Components.EventCallback<EditorTabLine> OnTabLine { get; set; }

    [Microsoft.AspNetCore.Components.Inject]
    private Microsoft.JSInterop.IJSRuntime Script { get; set; }

    [Microsoft.AspNetCore.Components.Inject]
    private Keyboard Keys { get; set; }

    [Microsoft.AspNetCore.Components.Inject]
    private Microsoft.Extensions.Localization.IStringLocalizer<EditorTabs> Text { get; set; }

    public EditorTabs()
    {
      // Invariant, so the generated id never follows the page's culture; each bar its own, so two
      // groups of a split editor never share a tab id.
      _generated = string.Create(System.Globalization.CultureInfo.InvariantCulture, $"editor-tabs-{System.Threading.Interlocked.Increment(ref _rows)}");
      _module = new ScriptModule { Path = TheModule };
    }

    private string TheId => string.IsNullOrEmpty(Id) ? _generated : Id;

    /// The key of the one tab stop: the focused tab, else the selected one, else the
    /// first.
    private string ReachableOf()
    {
        string selected = null;
        foreach (var tab in Tabs)
        {
            // The focused key wins only while a tab with it is still in the list, so a closed
            // tab's focus falls back to the selection. The loop keeps going after the selected tab
            // because a focused tab may come later.
            if (_focused != null && tab.Key == _focused)
                return _focused;
            if (tab.Key == Selected)
                selected = Selected;
        }
        // With no focused or selected tab the first tab is the tab stop; an empty list gives null,
        // so no tab is reachable.
        return selected ?? (Tabs.Count > 0 ? Tabs[0].Key : null);
    }

    protected override void OnParametersSet()
    {
      // Compared with the last value seen, so a render with the same selection keeps the focus the
      // bar tracked.
      if (Selected != _chosen)
      {
        // The selection changed from outside: the focus the bar kept no longer applies.
        _chosen = Selected;
        _focused = null;
      }
    }

    /// Moves the focus to the tab with the given key.
    public Task FocusAsync(string key)
    {
      // Clears any pending focus from a key press, so the next render does not pull the focus away
      // from this tab.
      _toFocus = null;
      return FocusOnAsync(key);
    }

    private async Task FocusOnAsync(string key)
    {
      // An unknown key is ignored, so nothing is focused and no render is asked for.
      if (IndexOf(key) < 0)
        return;
      if (_focused != key)
      {
        _focused = key;
        // Renders so the tab stop follows the focused tab.
        StateHasChanged();
      }
      // The module call is made only when the import succeeds.
      if (await _module.ImportAsync(Script))
        await _module.CallAsync("focus", _list, IdOf(key));
    }

    public ValueTask DisposeAsync() => _module.DisposeAsync("release", _list);

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
      // Passes the keyboard bindings to the script once, on the first render only.
      if (firstRender && await _module.ImportAsync(Script))
        await _module.CallAsync("keep", _list, Keys.ForScripts);

      // Copied and cleared before the await, so a render that runs while focusing cannot focus the
      // same tab a second time.
      var toFocus = _toFocus;
      if (toFocus != null)
      {
        _toFocus = null;
        await FocusOnAsync(toFocus);
      }
    }

    private string IdOf(string key) => TheId + "-" + ElementName.Of(key);
    private string NameOf(string key) => IdOf(key) + "-name";

    private void ForgetTheFocus() => _focused = null;

    /// Selects the tab and keeps the focus on it.
    private Task SelectAsync(string key)
    {
      // The focus follows the tab even when it is already selected. SelectedChanged is raised only
      // for a real change.
      _focused = key;
      return key == Selected ? Task.CompletedTask : SelectedChanged.InvokeAsync(key);
    }

    /// Handles a key on a tab: saving, closing, opening the menu, selecting or moving
    /// the focus to another tab.
    private async Task PressAsync(EditorTabItem tab, Microsoft.AspNetCore.Components.Web.KeyboardEventArgs pressed)
    {
      if (OnSave.HasDelegate)
        if (Keys.Saves(pressed))
        {
          // A held key saves once. The repeats are still consumed, so they do not fall through to
          // navigation.
          if (!pressed.Repeat)
            await OnSave.InvokeAsync(tab.Key);
          return;
        }

      // This is checked even when nobody handles closing, so the key never reaches the navigation
      // below.
      if (Keys.ClosesTheTab(pressed))
      {
        // This closes the selected tab, which can differ from the tab the key was pressed on.
        if (!pressed.Repeat && OnClose.HasDelegate && Selected != null)
          await OnClose.InvokeAsync(Selected);
        return;
      }

      if (Keys.OpensTheMenu(pressed))
      {
        OpenTheMenu(tab, Jalronor.Sdk.Ui.Components.Overlays.PopupOrigin.Beside(IdOf(tab.Key)));
        return;
      }

      // Modified keys are left to the browser and the application; only plain keys navigate.
      if (pressed.AltKey || pressed.CtrlKey || pressed.MetaKey)
        return;

      if (pressed.Key == "Enter")
      {
        await SelectAsync(tab.Key);
        return;
      }

      var at = IndexOf(tab.Key);
      var count = Tabs.Count;
      // The arrows wrap around. With 4 tabs, ArrowRight on index 3 gives 0, and ArrowLeft on index
      // 0 gives (0 - 1 + 4) % 4 = 3.
      int? next = pressed.Key switch
      {
        "ArrowRight" => (at + 1) % count,
        "ArrowLeft" => (at - 1 + count) % count,
        "Home" => 0,
        "End" => count - 1,
        _ => null
      };
      // A tab no longer in the list has index -1, and then no move is made.
      if (at >= 0 && next is { } chosen)
      {
        _focused = Tabs[chosen].Key;
        // The focus moves only after the next render, once the new tab has tabindex 0. Setting
        // _focused here makes that render pick it as the tab stop.
        _toFocus = _focused;
      }
    }

    /// The middle button of a mouse closes the tab, when that is asked for.
    private Task ReleaseAsync(EditorTabItem tab, Microsoft.AspNetCore.Components.Web.MouseEventArgs released)
    {
      // Button 1 is the middle mouse button.
      if (!CloseOnMiddleButton || released.Button != 1 || !OnClose.HasDelegate)
        return Task.CompletedTask;
      return OnClose.InvokeAsync(tab.Key);
    }

    private void OpenTheMenu(EditorTabItem tab, Jalronor.Sdk.Ui.Components.Overlays.PopupOrigin origin)
    {
      var cells = CellsOf(tab);
      // A tab with no lines to offer opens no menu, and any open menu is closed.
      _menu = cells.Count == 0 ? null : new Menu(tab.Key, tab.Label, origin, cells);
    }

    private void CloseTheMenu() => _menu = null;

    /// The bar's own lines first, then the application's, after a separator.
    private List<Jalronor.Sdk.Ui.Components.Overlays.PopupCell> CellsOf(EditorTabItem tab)
    {
      var own = OwnCellsOf(tab);
      // A null TabLines, or a null result from it, counts as no application lines.
      var application = TabLines?.Invoke(tab.Key) ?? [];
      if (application.Count == 0)
        return own;
      var lines = Prefixed(application);
      // The separator appears only when both groups have lines, so the menu never starts or ends
      // with one.
      return own.Count == 0 ? lines : [.. own, new Overlays.PopupSeparator(), .. lines];
    }

    /// Prefixed, so they cannot take an own line's key.
    private static List<Jalronor.Sdk.Ui.Components.Overlays.PopupCell> Prefixed(IReadOnlyList<Jalronor.Sdk.Ui.Components.Overlays.PopupCell> cells) =>
      cells.Select(cell => cell switch
      {
        Jalronor.Sdk.Ui.Components.Overlays.PopupLine line => line with
        {
          Key = AppLinePrefix + line.Key,
          Children = line.Children is { } children ? Prefixed(children) : null
        },
        Jalronor.Sdk.Ui.Components.Overlays.PopupProject project => project with { Key = AppLinePrefix + project.Key },
        _ => cell
      }).ToList();

    /// Whether the key is one of the application's lines, anywhere in the menu.
    private static bool Chooses(IReadOnlyList<Jalronor.Sdk.Ui.Components.Overlays.PopupCell> cells, string key) =>
      cells.Any(cell => cell switch
      {
        Jalronor.Sdk.Ui.Components.Overlays.PopupLine line => line.Children is { } children ? Chooses(children, key) : line.Key == key,
        Jalronor.Sdk.Ui.Components.Overlays.PopupProject project => project.Key == key,
        _ => false
      });

    private List<Jalronor.Sdk.Ui.Components.Overlays.PopupCell> OwnCellsOf(EditorTabItem tab)
    {
      var closing = new List<Jalronor.Sdk.Ui.Components.Overlays.PopupCell>();
      if (OnClose.HasDelegate)
        closing.Add(new Jalronor.Sdk.Ui.Components.Overlays.PopupLine
        {
          Key = CloseLine,
          Label = Text["EditorTabs_Close"],
          Shortcut = new KeyShortcut { Key = "W", Command = true }
        });
      // "Close others" needs at least one other tab. If the tab is in the list that means more
      // than one tab; if it is not, any tab at all counts.
      if (OnCloseOthers.HasDelegate && Tabs.Count > (IndexOf(tab.Key) < 0 ? 0 : 1))
        closing.Add(new Jalronor.Sdk.Ui.Components.Overlays.PopupLine { Key = CloseOthersLine, Label = Text["EditorTabs_CloseOthers"] });
      // Only offered when the tab is not the last one.
      if (OnCloseToTheRight.HasDelegate && HasTabsToTheRightOf(tab.Key))
        closing.Add(new Jalronor.Sdk.Ui.Components.Overlays.PopupLine { Key = CloseToTheRightLine, Label = Text["EditorTabs_CloseToTheRight"] });
      // With a single tab, "Close" already does the same thing.
      if (OnCloseAll.HasDelegate && Tabs.Count > 1)
        closing.Add(new Jalronor.Sdk.Ui.Components.Overlays.PopupLine { Key = CloseAllLine, Label = Text["EditorTabs_CloseAll"] });

      var moving = new List<Jalronor.Sdk.Ui.Components.Overlays.PopupCell>();
      if (OnSplitRight.HasDelegate)
        moving.Add(new Jalronor.Sdk.Ui.Components.Overlays.PopupLine { Key = SplitRightLine, Label = Text["EditorTabs_SplitRight"], Icon = "general/previewVertically" });
      if (OnSplitDown.HasDelegate)
        moving.Add(new Jalronor.Sdk.Ui.Components.Overlays.PopupLine { Key = SplitDownLine, Label = Text["EditorTabs_SplitDown"], Icon = "general/previewHorizontally" });
      // Moving and unsplitting need a second group, so both are shown only when CanMove is set.
      if (CanMove && OnMoveToOtherGroup.HasDelegate)
        moving.Add(new Jalronor.Sdk.Ui.Components.Overlays.PopupLine { Key = MoveLine, Label = Text["EditorTabs_MoveToOtherGroup"] });
      if (CanMove && OnUnsplit.HasDelegate)
        moving.Add(new Jalronor.Sdk.Ui.Components.Overlays.PopupLine { Key = UnsplitLine, Label = Text["EditorTabs_Unsplit"] });

      // A separator is placed between the closing lines and the moving lines only when both are
      // present.
      return closing.Count > 0 && moving.Count > 0
        ? [.. closing, new Jalronor.Sdk.Ui.Components.Overlays.PopupSeparator(), .. moving]
        : [.. closing, .. moving];
    }

    private bool HasTabsToTheRightOf(string key)
    {
      var at = IndexOf(key);
      return at >= 0 && at < Tabs.Count - 1;
    }

    private int IndexOf(string key)
    {
      for (var index = 0; index < Tabs.Count; index++)
        if (Tabs[index].Key == key)
          return index;
      return -1;
    }

    /// Hands a chosen line of the application's to it, or runs the bar's own line.
    private Task ChooseAsync(Menu menu, string line)
    {
      if (line.StartsWith(AppLinePrefix, StringComparison.Ordinal))
      {
        // Only a key that is present in this menu's cells is handed on; any other key with the
        // prefix is dropped.
        if (!Chooses(menu.Cells, line))
          return Task.CompletedTask;
        // The prefix is stripped again, so the application sees its own key. For example,
        // "app:rename" is passed on as "rename".
        return OnTabLine.InvokeAsync(new EditorTabLine { Tab = menu.Key, Line = line[AppLinePrefix.Length..] });
      }
      return ChooseOwnAsync(menu.Key, line);
    }

    /// <summary>
    /// Keys that are not own lines do nothing.
    /// </summary>
    private Task ChooseOwnAsync(string key, string line) => line switch
    {
      CloseLine => OnClose.InvokeAsync(key),
      CloseOthersLine => OnCloseOthers.InvokeAsync(key),
      CloseToTheRightLine => OnCloseToTheRight.InvokeAsync(key),
      CloseAllLine => OnCloseAll.InvokeAsync(key),
      SplitRightLine => OnSplitRight.InvokeAsync(key),
      SplitDownLine => OnSplitDown.InvokeAsync(key),
      MoveLine => OnMoveToOtherGroup.InvokeAsync(key),
      UnsplitLine => OnUnsplit.InvokeAsync(key),
      _ => Task.CompletedTask
    };

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
      // Worked out before any tab is built, so exactly one tab gets tabindex 0 in this render.
      _reachable = ReachableOf();
      builder.OpenElement(0, "div");
      builder.AddAttribute(1, "id", TheId);
      builder.AddAttribute(2, "class", Focused ? "editor-tabs" : "editor-tabs editor-tabs-inactive");
      builder.AddAttribute(3, "role", "tablist");
      builder.AddAttribute(4, "aria-label", Label);
      // A null value leaves the attribute out, so the script sees data-save and data-close only
      // when there is a handler.
      builder.AddAttribute(5, "data-save", OnSave.HasDelegate ? "true" : null);
      builder.AddAttribute(6, "data-close", OnClose.HasDelegate ? "true" : null);
      // Leaving the bar drops the tracked focus, so the tab stop falls back to the selected tab.
      builder.AddAttribute(7, "onfocusout", EventCallback.Factory.Create<FocusEventArgs>(this, ForgetTheFocus));
      builder.AddElementReferenceCapture(8, element => _list = element);
      foreach (var tab in Tabs)
      {
        if (tab.Title is { } title)
        {
          builder.OpenComponent<Tooltip>(9);
          builder.AddComponentParameter(10, "Text", title);
          builder.AddComponentParameter(11, "ChildContent", (RenderFragment<TooltipTarget>)(target => EditorTab(tab, target.DescribedBy)));
          // Keyed by tab, so a tab with a tooltip keeps its element and state when the tabs are
          // reordered.
          builder.SetKey(tab.Key);
          builder.CloseComponent();
        }
        else
          builder.AddContent(12, EditorTab(tab, null));
      }
      builder.CloseElement();

      if (_menu is { } menu)
      {
        builder.OpenComponent<Popup>(13);
        builder.AddComponentParameter(14, "Cells", menu.Cells);
        builder.AddComponentParameter(15, "Label", menu.Label);
        builder.AddComponentParameter(16, "Origin", menu.Origin);
        // The menu is captured here, so a choice always goes to the tab the menu was opened for.
        builder.AddComponentParameter(17, "OnChoose", EventCallback.Factory.Create<string>(this, key => ChooseAsync(menu, key)));
        builder.AddComponentParameter(18, "OnClose", EventCallback.Factory.Create(this, CloseTheMenu));
        builder.CloseComponent();
      }
    }

    private RenderFragment EditorTab(EditorTabItem tab, string describedBy) => builder =>
    {
      builder.OpenElement(20, "div");
      builder.AddAttribute(21, "id", IdOf(tab.Key));
      builder.AddAttribute(22, "class", tab.Key == Selected ? "editor-tab editor-tab-selected" : "editor-tab");
      builder.AddAttribute(23, "role", "tab");
      builder.AddAttribute(24, "data-key", tab.Key);
      // Roving tab stop: only the reachable tab is in the tab order, and the arrow keys move it.
      // For example, with tabs a, b, c and b focused, only b has tabindex 0.
      builder.AddAttribute(25, "tabindex", tab.Key == _reachable ? "0" : "-1");
      builder.AddAttribute(26, "aria-selected", tab.Key == Selected ? "true" : "false");
      builder.AddAttribute(27, "aria-controls", tab.Controls);
      // The name span holds the label and the modified mark, so both are announced.
      builder.AddAttribute(28, "aria-labelledby", NameOf(tab.Key));
      builder.AddAttribute(29, "aria-describedby", describedBy);
      builder.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectAsync(tab.Key)));
      builder.AddAttribute(31, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, () => { _focused = tab.Key; }));
      builder.AddAttribute(32, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, pressed => PressAsync(tab, pressed)));
      builder.AddAttribute(33, "onmouseup", EventCallback.Factory.Create<MouseEventArgs>(this, released => ReleaseAsync(tab, released)));
      builder.AddAttribute(34, "oncontextmenu", EventCallback.Factory.Create<MouseEventArgs>(this, pressed => OpenTheMenu(tab, PopupOrigin.At(pressed.ClientX, pressed.ClientY))));
      // Stops the browser's menu, and keeps an outer context menu from opening as well.
      builder.AddEventPreventDefaultAttribute(35, "oncontextmenu", true);
      builder.AddEventStopPropagationAttribute(36, "oncontextmenu", true);
      builder.SetKey(tab.Key);

      builder.OpenElement(37, "span");
      builder.AddAttribute(38, "id", NameOf(tab.Key));
      builder.AddAttribute(39, "class", "editor-tab-name");
      if (tab.Before is { } before)
      {
        builder.OpenElement(40, "span");
        builder.AddAttribute(41, "class", "editor-tab-before");
        builder.AddContent(42, before);
        builder.CloseElement();
      }
      // The visible label is hidden from assistive technology, and the spoken text is read in its
      // place while staying visually hidden.
      if (tab.SpokenLabel is { } spoken)
      {
        builder.OpenElement(43, "span");
        builder.AddAttribute(44, "class", "editor-tab-label");
        builder.AddAttribute(45, "aria-hidden", "true");
        builder.AddContent(46, tab.Label);
        builder.CloseElement();
        // Keeps the two parts apart as separate words in the accessible name built from the name
        // span.
        builder.AddMarkupContent(47, "\n");
        builder.OpenElement(48, "span");
        builder.AddAttribute(49, "class", "visually-hidden");
        builder.AddContent(50, spoken);
        builder.CloseElement();
      }
      else
      {
        builder.OpenElement(51, "span");
        builder.AddAttribute(52, "class", "editor-tab-label");
        builder.AddContent(53, tab.Label);
        builder.CloseElement();
      }
      if (tab.Modified)
      {
        builder.OpenElement(54, "span");
        builder.AddAttribute(55, "class", "editor-tab-modified");
        builder.AddAttribute(56, "role", "img");
        builder.AddAttribute(57, "aria-label", Text["EditorTabs_Modified"].Value);
        builder.CloseElement();
      }
      builder.CloseElement();

      // The close button is rendered only when a handler exists, matching the data-close flag.
      if (OnClose.HasDelegate)
      {
        builder.OpenComponent<TabClose>(58);
        builder.AddComponentParameter(59, "Label", Text["EditorTabs_Close"].Value);
        builder.AddComponentParameter(60, "OnClose", EventCallback.Factory.Create(this, () => OnClose.InvokeAsync(tab.Key)));
        builder.CloseComponent();
      }
      builder.CloseElement();
    };

    /// <summary>
    /// A snapshot of the cells as they were shown, so a choice is checked against what the user saw
    /// even if the tabs have changed since.
    /// </summary>
    private sealed record Menu(string Key, string Label, Overlays.PopupOrigin Origin, IReadOnlyList<Overlays.PopupCell> Cells);
  }
}
