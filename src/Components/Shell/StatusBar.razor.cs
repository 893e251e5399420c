using Jalronor.Sdk.Ui.Primitives.Icons;
using Jalronor.Sdk.Ui.Primitives.Navigation;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Jalronor.Sdk.Ui.Components.Shell;

/// <summary>A read-only line of advice, breadcrumb and widgets alike.</summary>
public sealed record StatusBarEntry
{
    /// <summary>Names the entry for the focus it is given, and for its place among the rest.</summary>
    public required string Key { get; init; }

    /// <summary>Says what the entry shows: a file's path, a record count, the identity behind it.</summary>
    public required string Text { get; init; }

    /// <summary>What the entry does on a press. Leave both this and <see cref="Popup"/> empty, and it is only read.</summary>
    public EventCallback OnClick
    {
        get;
        init
        {
            // Each accessor checks the other, so whichever of the two is set second in an
            // initializer throws. The rule holds whatever order the initializer lists them in.
            if (value.HasDelegate && Popup is not null) throw Both(Key);
            field = value;
        }
    }

    /// <summary>
    /// What the entry opens on a press: a menu from a footer's right, a picker from a gear, a language list off a flag.
    /// The popup is handed <see cref="StatusBar.Close"/>, the gesture that opened it; giving away another has to close it.
    /// </summary>
    public RenderFragment<EventCallback>? Popup
    {
        get;
        init
        {
            if (value is not null && OnClick.HasDelegate) throw Both(Key);
            field = value;
        }
    }

    private static InvalidOperationException Both(string key) =>
        new(
            $"An entry of the status bar either acts or opens a popup, and the entry '{key}' was given both {nameof(OnClick)} and {nameof(Popup)}."
        );
}

/// <summary>
/// The line at the bottom of the window: advice at its left, widgets at its right.
///
/// <para>
/// Widgets are whatever a page keeps in view without taking a control for it: a count of records, the occupied memory of the page,
/// the identity and the language.
/// </para>
///
/// <para>
/// Given a <see cref="StatusBarEntry.Popup"/>, an entry is an activator in its own right. Opening one closes whichever of
/// them was open, so the popups never stack on top of one another; and whatever a chosen entry gives away comes back to it
/// through <see cref="FocusAsync"/>, because the element it opened from is the only thing a popup may ever return focus to.
/// </para>
///
/// <para>
/// There is no <c>aria-live</c>. A status bar does speak, but its contents change on the <em>page's</em> say-so rather than this
/// component's: a lagging widget announced the moment the page showed a new file would contradict the one the page has just announced
/// for itself. The component has no business predicting which controls its host will ask about.
/// </para>
/// </summary>
public sealed class StatusBar : ComponentBase
{
    /// <summary>
    /// Made once in the constructor, so every popup is handed the same callback on every render
    /// rather than a new one each time.
    /// </summary>
    private readonly EventCallback _close;

    /// <summary>The key of the entry the popup stands under; nothing stands for anything, when there is no popup to speak of.</summary>
    private string? _open;

    /// <summary>Whose anchor the close is about to be given to, once the render that shows the popup is over.</summary>
    private string? _giveFocusBack;

    /// <summary>The breadcrumb as it was last given, to tell a new list from the same one.</summary>
    private IReadOnlyList<StatusBarEntry> _breadcrumb = [];

    /// <summary>The widgets as they were last given, to tell a new list from the same one.</summary>
    private IReadOnlyList<StatusBarEntry> _widgets = [];

    /// <summary>Every entry's item, by its key.</summary>
    private readonly Dictionary<string, StatusBarItem> _items = new(StringComparer.Ordinal);

    /// <summary>What the page keeps in view, at the line's right.</summary>
    [Parameter]
    public IReadOnlyList<StatusBarEntry> Widgets { get; set; } = [];

    public StatusBar() => _close = EventCallback.Factory.Create(this, Close);

    /// <summary>Says what the line is: the label of its breadcrumb.</summary>
    [Parameter]
    [EditorRequired]
    public required string Label { get; set; }

    /// <summary>Where the line stands among the rest of the page. Every time it is <em>new</em> that it is not simply left where it was.</summary>
    [Parameter]
    [EditorRequired]
    public required IReadOnlyList<StatusBarEntry> Breadcrumb { get; set; }

    /// <summary>Puts the focus on the entry the <paramref name="key"/> names, if it has one: the line's answer to the window's <c>FocusAsync</c>.</summary>
    public ValueTask FocusAsync(string key) =>
        _items.TryGetValue(key, out var item) ? item.FocusAsync() : ValueTask.CompletedTask;

    /// <summary>
    /// Runs on every parameter set. It keeps the item table and the open key in step with the
    /// entries now given.
    /// </summary>
    protected override void OnParametersSet()
    {
        // A page may hand the same lists back and forth, and then every entry is still as it was: nothing is worked out again.
        if (ReferenceEquals(Breadcrumb, _breadcrumb) && ReferenceEquals(Widgets, _widgets)) return;
        _breadcrumb = Breadcrumb;
        _widgets = Widgets;

        // The lines are two lists, and they are drawn as one: an item may be moved from one to the other, so the keys are reckoned together.
        var keys = new HashSet<string>(StringComparer.Ordinal);
        // Stays false unless the open key is still among the entries and still has a popup. An
        // open entry that has vanished, or lost its popup, is closed below.
        var popsUp = false;

        foreach (var line in new[] { Breadcrumb, Widgets })
        foreach (var entry in line)
        {
            keys.Add(entry.Key);
            popsUp |= entry.Key == _open && entry.Popup is not null;
        }

        // Copied to an array first, because removing from the dictionary while enumerating its
        // keys would throw. Items of vanished entries are dropped, so FocusAsync on their keys
        // does nothing.
        foreach (var key in _items.Keys.Where(key => !keys.Contains(key)).ToArray())
            _items.Remove(key);

        // A popup's entry may only stay open while there is a popup to open with it.
        if (!popsUp) _open = null;
    }

    /// <summary>
    /// Runs after the render in which Close took the popup away, so the item being focused is
    /// already drawn again without it.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (_giveFocusBack is not { } key) return;

        // Once only, and only once the element the popup came from is back on the page.
        _giveFocusBack = null;
        await FocusAsync(key);
    }

    /// <summary>An entry either acts, or opens a popup; the two may not be given together.</summary>
    private EventCallback ActionOf(StatusBarEntry entry) =>
        entry.Popup is null ? entry.OnClick : EventCallback.Factory.Create(this, () => Toggle(entry.Key));

    /// <summary>
    /// Pressing the open entry again closes it and asks for focus back. Pressing another entry only
    /// switches the open key, which leaves no focus to return.
    /// </summary>
    private void Toggle(string key)
    {
        if (_open == key) Close();
        else _open = key;
    }

    /// <summary>Puts the popup away, and gives the focus back to the entry that opened it.</summary>
    private void Close()
    {
        // With nothing open there is nothing to return focus to, so calling the same close twice
        // does nothing the second time.
        if (_open is null) return;

        _giveFocusBack = _open;
        _open = null;
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "footer");
        builder.AddAttribute(1, "class", "status-bar");

        builder.OpenElement(2, "nav");
        builder.AddAttribute(3, "class", "status-bar-path");
        builder.AddAttribute(4, "aria-label", Label);
        // A chevron goes between crumbs and none before the first: three crumbs draw two chevrons.
        for (var index = 0; index < Breadcrumb.Count; index++)
        {
            var entry = Breadcrumb[index];
            if (index > 0)
            {
                builder.OpenComponent<Icon>(5);
                builder.AddComponentParameter(6, "Name", "general/chevronRight");
                builder.CloseComponent();
            }

            builder.OpenElement(7, "span");
            builder.AddAttribute(8, "class", "status-bar-anchor");
            // Keyed by the entry's Key, so an entry moved within its list keeps its own span, item
            // and popup rather than taking another entry's.
            builder.SetKey(entry.Key);
            builder.AddContent(9, Entry(entry, StatusBarItemKind.Breadcrumb));
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "status-bar-widgets");
        foreach (var widget in Widgets)
        {
            builder.OpenElement(12, "span");
            builder.AddAttribute(13, "class", "status-bar-anchor");
            builder.SetKey(widget.Key);
            builder.AddContent(14, Entry(widget, StatusBarItemKind.Widget));
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>One entry's item, and its popup beneath it while it is the open one.</summary>
    private RenderFragment Entry(StatusBarEntry entry, StatusBarItemKind kind) => builder =>
    {
        builder.OpenComponent<StatusBarItem>(0);
        builder.AddComponentParameter(1, "Id", entry.Key);
        builder.AddComponentParameter(2, "Kind", kind);
        builder.AddComponentParameter(3, "Text", entry.Text);
        // Null for an entry without a popup, which is neither expanded nor collapsed. For a popup
        // entry it is true only while that entry is the open one.
        builder.AddComponentParameter(4, "Expanded", entry.Popup is null ? (bool?)null : _open == entry.Key);
        builder.AddComponentParameter(5, "OnClick", ActionOf(entry));
        // Captured again on every render, so the table maps each key to the item drawn for it now.
        builder.AddComponentReferenceCapture(6, item => _items[entry.Key] = (StatusBarItem)item);
        builder.CloseComponent();

        // Drawn inside the same anchor span, right after its item, and handed the one shared close
        // callback.
        if (_open == entry.Key && entry.Popup is { } popup)
            builder.AddContent(7, popup(_close));
    };
}
