using Jalronor.Sdk.Ui.Components.Overlays;
using Jalronor.Sdk.Ui.Primitives.Actions;
using Jalronor.Sdk.Ui.Primitives.Feedback;
using Jalronor.Sdk.Ui.Primitives.Icons;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using System.Text.Json.Serialization;

namespace Jalronor.Sdk.Ui.Components.Feedback;

/// <summary>
/// Stacks notifications on the parent's side, up to three of them, with a band naming the ones
/// held back behind them.
///
/// An expandable message is clamped, the component measures whether it overflowed, and extra
/// links move into a popup of their own, so the stack keeps its height. Removing one keeps focus
/// where the person had it. The companion js is asked to measure after every render rather than
/// only the first, since contents change while the stack is shown.
/// </summary>
public sealed class NotificationStack : ComponentBase, IAsyncDisposable
{
    /// <summary>The module asked about the window, the clamp, and focus.</summary>
    internal const string TheModule = "./_content/Jalronor.Sdk.Ui/Components/Feedback/NotificationStack.js";

    /// <summary>How many are drawn at once, the rest wait behind the band.</summary>
    private const int TheMostShown = 3;

    /// <summary>
    /// The prefix makes element ids unique per instance, so two stacks on one page never share an
    /// aria id.
    /// </summary>
    private readonly string _id = $"notifications-{Guid.NewGuid():N}";

    /// <summary>What each notification was told, keyed by the notification.</summary>
    private readonly Dictionary<string, Drawn> _notifications = new(StringComparer.Ordinal);

    /// <summary>What is drawn, oldest first.</summary>
    private NotificationItem[] _shown = [];

    /// <summary>The keys drawn before the last render, so focus can follow a notification sideways.</summary>
    private string[] _keys = [];

    /// <summary>The stack's own element, which the module watches and restores focus in.</summary>
    private ElementReference _stack;

    /// <summary>The list last given, so the same one given again is not measured for nothing.</summary>
    private IReadOnlyList<NotificationItem>? _given;

    /// <summary>The keys as they were before the list changed, until the next render restores focus from them.</summary>
    private string[]? _keysBefore;

    /// <summary>How many notifications have been given ids, so each gets its own.</summary>
    private int _drawnSoFar;

    /// <summary>The whole list measured, which is what decides between the three and the band.</summary>
    [Parameter, EditorRequired]
    public required IReadOnlyList<NotificationItem> Items { get; set; }

    /// <summary>Someone opened or closed the expanded message.</summary>
    [Parameter]
    public EventCallback<NotificationExpansion> ExpandedChanged { get; set; }

    /// <summary>The close button, which is removed on the parent's side and nowhere else.</summary>
    [Parameter]
    public EventCallback<string> OnClose { get; set; }

    /// <summary>Whether a status bar is pinned above; claims its space as a margin.</summary>
    [Parameter]
    public bool AboveStatusBar { get; set; }

    /// <summary>Where focus goes when the one it was on and its successors are all gone.</summary>
    [Parameter]
    public string? FocusFallback { get; set; }

    [Inject]
    private IJSRuntime Scripts { get; set; } = null!;

    [Inject]
    private IStringLocalizer<NotificationStack> Localized { get; set; } = null!;

    private string Classes => AboveStatusBar
        ? "notification-stack notification-stack-above-status-bar"
        : "notification-stack";

    /// <summary>The ones drawn.</summary>
    private IReadOnlyList<NotificationItem> Shown => _shown;

    /// <summary>How many are held back behind the band.</summary>
    private int Held => Items.Count - _shown.Length;

    /// <summary>The band naming the ones held back.</summary>
    private string Band => Held == 1 ? Localized["NotificationStack_HeldOne"] : Localized["NotificationStack_Held", Held];

    /// <summary>The companion module, while the stack is on the page.</summary>
    private IJSObjectReference? _module;

    /// <summary>Whether they have been let go, so nothing is told to a module nobody asked for.</summary>
    private bool _disposed;

    /// <summary>
    /// Let the module go, so a long-lived circuit stops pinning one that has nothing asking of it.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _disposed = true;

        try
        {
            await ScriptModules.LetGoAsync(_module);
        }
        finally
        {
            _module = null;
        }
    }

    protected override void OnParametersSet()
    {
        // The same list drawn twice measured for nothing; the notification timers hand a new one
        // out only when something actually changed.
        if (ReferenceEquals(_given, Items))
        {
            return;
        }

        _given = Items;

        // The ones drawn are the last of them.
        int count = Items.Count;
        string[] keys = new string[count];
        NotificationItem[] shown = new NotificationItem[Math.Min(count, TheMostShown)];

        for (int at = 0; at < count; at++)
        {
            NotificationItem item = Items[at];
            keys[at] = item.Key;

            // Notifications ahead of the shown ones do not take a shown slot.
            var offset = at - (count - shown.Length);

            if (offset >= 0)
            {
                shown[offset] = item;
            }
        }

        // The keys as they were drawn before, kept until the next render has restored focus
        // from them.
        _keysBefore ??= _keys;
        _keys = keys;
        _shown = shown;

        // What each one was told before, so a draw measures the reading of the one drawn.
        HashSet<string> drawn = new(shown.Select(item => item.Key), StringComparer.Ordinal);
        List<string> went = [];

        // Entries whose key is no longer drawn are gathered first and removed afterwards, so the
        // dictionary only holds the shown items and reading it during the render always finds
        // them.
        foreach (string key in _notifications.Keys)
        {
            if (!drawn.Contains(key))
            {
                went.Add(key);
            }
        }

        foreach (string key in went)
        {
            _notifications.Remove(key);
        }

        foreach (NotificationItem item in shown)
        {
            if (!_notifications.TryGetValue(item.Key, out Drawn? notification))
            {
                // The counter only grows, so a key that leaves and comes back gets a fresh id
                // rather than one an old element may still hold.
                _notifications[item.Key] = notification = new() { Id = $"{_id}-{_drawnSoFar++}" };
            }
            else if (notification.Measured != Reading(item))
            {
                // Changed contents, so not the one last drawn.
                notification.Forget();
            }
        }
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // This is taken and cleared before any await, so a parameter set that arrives during the
        // awaits below starts a new "before" instead of being wiped.
        string[]? before = _keysBefore;
        _keysBefore = null;

        if (_module is null)
        {
            // The module is imported on the first render only; a later render that still has no
            // module has nothing to ask.
            if (!firstRender)
            {
                return;
            }

            IJSObjectReference module = await Scripts.InvokeAsync<IJSObjectReference>("import", TheModule);

            // Disposed before the import returned, so there is nobody left to tell of the window.
            if (_disposed)
            {
                await ScriptModules.LetGoAsync(module);
                return;
            }

            _module = module;
            await _module.InvokeVoidAsync("watch", _stack);

            // Disposed while the watch was awaited: the module went with the component.
            if (_disposed)
            {
                return;
            }
        }

        // Restore focus only when the list changed: on a render without a new list there is
        // nothing to restore, and restoring on every render would keep pulling back focus the
        // person had moved on.
        Dictionary<string, string?> successors = before is null
            ? []
            : Successors(before, _keys);

        if (successors.Count > 0)
        {
            // Focus restore runs before the measure, so it uses the elements as they are after the
            // removal, before any second render reshapes them.
            await _module.InvokeVoidAsync("restore", _stack, successors, FocusFallback);
        }

        // A notification that crossed the clamp needs its links and expander after all, which
        // is a second render, not a correction; measuring again then finds nothing new. A stack
        // disposed while the focus was restored has no module left to measure with.
        if (!_disposed && await MeasureAsync(_module))
        {
            StateHasChanged();
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", Classes);
        builder.AddAttribute(2, "aria-label", Localized["NotificationStack_Label"].Value);
        builder.AddElementReferenceCapture(3, element => _stack = element);

        foreach (NotificationItem item in Shown)
        {
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "notification-stack-item");
            // Keying by the notification key keeps each element, and any focus inside it, with its
            // notification when others are removed ahead of it.
            builder.SetKey(item.Key);
            builder.AddContent(6, Notification(item, _notifications[item.Key]));

            // The band hangs under the last one drawn.
            if (Held > 0 && ReferenceEquals(item, Shown[Shown.Count - 1]))
            {
                builder.OpenElement(7, "div");
                builder.AddAttribute(8, "class", "notification-stack-band");
                builder.AddContent(9, Band);
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>One notification, with its icon, its message, its actions and its buttons.</summary>
    private RenderFragment Notification(NotificationItem item, Drawn drawn) => builder =>
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "notification");
        // Errors are announced assertively as alerts; other kinds are announced politely as
        // status.
        builder.AddAttribute(2, "role", item.Kind == NotificationKind.Error ? "alert" : "status");
        builder.AddAttribute(3, "aria-labelledby", drawn.Id + "-title");
        builder.AddAttribute(4, "data-notification", item.Key);
        builder.AddAttribute(5, "data-message", item.Message);
        builder.AddElementReferenceCapture(6, element => drawn.Element = element);

        builder.OpenElement(7, "span");
        builder.AddAttribute(8, "class", "notification-type");
        builder.OpenComponent<Icon>(9);
        builder.AddComponentParameter(10, "Name", Glyph(item.Kind));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "notification-text");

        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "notification-message");

        builder.OpenElement(15, "span");
        builder.AddAttribute(16, "id", drawn.Id + "-title");
        builder.AddAttribute(17, "class", "notification-title");
        builder.AddContent(18, item.Title);
        builder.CloseElement();

        if (item.Text is not null)
        {
            builder.OpenElement(19, "span");
            builder.AddAttribute(20, "class", "notification-body");
            builder.AddContent(21, item.Text);
            builder.CloseElement();
        }

        if (item.Error is not null)
        {
            builder.OpenElement(22, "div");
            builder.AddAttribute(23, "class", "notification-failure");

            builder.OpenElement(24, "span");
            builder.AddAttribute(25, "id", drawn.Id + "-error");
            builder.AddAttribute(26, "class", item.Expanded ? "notification-error" : "notification-error notification-error-collapsed");
            builder.AddContent(27, item.Error);
            builder.CloseElement();

            // The expander appears only after a measure has found the clamped error overflowing,
            // so a short error never gets a button that does nothing.
            if (drawn.Overflows)
            {
                builder.OpenElement(28, "button");
                builder.AddAttribute(29, "type", "button");
                builder.AddAttribute(30, "class", "notification-expand");
                builder.AddAttribute(31, "aria-expanded", item.Expanded ? "true" : "false");
                builder.AddAttribute(32, "aria-controls", drawn.Id + "-error");
                builder.AddAttribute(33, "aria-label", item.Expanded ? Localized["NotificationStack_Collapse"].Value : Localized["NotificationStack_Expand"].Value);
                builder.AddAttribute(34, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                    () => ExpandedChanged.InvokeAsync(new NotificationExpansion { Key = item.Key, Expanded = !item.Expanded })));
                builder.OpenComponent<Icon>(35);
                builder.AddComponentParameter(36, "Name", item.Expanded ? "general/chevronUp" : "general/chevronDown");
                builder.CloseComponent();
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.CloseElement();

        if (item.Action is not null || item.Links.Count > 0)
        {
            builder.OpenElement(37, "div");
            builder.AddAttribute(38, "class", "notification-actions");

            if (item.Action is { } action)
            {
                builder.OpenComponent<Button>(39);
                builder.AddComponentParameter(40, "data-notification-action", "true");
                builder.AddComponentParameter(41, "Label", action.Label);
                builder.AddComponentParameter(42, "Disabled", action.Disabled);
                builder.AddComponentParameter(43, "OnClick", EventCallback.Factory.Create(this, action.OnClick));
                builder.CloseComponent();
            }

            if (item.Links.Count > 0)
            {
                builder.OpenElement(44, "div");
                builder.AddAttribute(45, "class", "notification-links");

                foreach (NotificationLink link in drawn.InLine(item))
                {
                    builder.OpenComponent<Link>(46);
                    builder.AddComponentParameter(47, "Label", link.Label);
                    builder.AddComponentParameter(48, "OnClick", EventCallback.Factory.Create(this, link.OnClick));
                    builder.CloseComponent();
                }

                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.CloseElement();

        builder.OpenElement(49, "div");
        builder.AddAttribute(50, "class", drawn.Menu ? "notification-more notification-more-open" : "notification-more");

        // InMore is empty until measured, so the more button appears only once the links have
        // actually been split.
        if (drawn.InMore(item).Count > 0)
        {
            builder.OpenComponent<ToolbarButton>(51);
            builder.AddComponentParameter(52, "id", drawn.Id + "-more");
            builder.AddComponentParameter(53, "Icon", "general/moreVertical");
            builder.AddComponentParameter(54, "Label", Localized["NotificationStack_More"].Value);
            builder.AddComponentParameter(55, "Expanded", drawn.Menu);
            builder.AddComponentParameter(56, "TooltipPlacement", TooltipPlacement.BelowEnd);
            builder.AddComponentParameter(57, "OnClick", EventCallback.Factory.Create(this, () => { drawn.Menu = !drawn.Menu; }));
            builder.CloseComponent();
        }

        builder.OpenComponent<ToolbarButton>(58);
        builder.AddComponentParameter(59, "data-close", "true");
        builder.AddComponentParameter(60, "Icon", "general/close");
        builder.AddComponentParameter(61, "Label", Localized["NotificationStack_Close"].Value);
        builder.AddComponentParameter(62, "TooltipPlacement", TooltipPlacement.BelowEnd);
        builder.AddComponentParameter(63, "OnClick", EventCallback.Factory.Create(this, () => OnClose.InvokeAsync(item.Key)));
        builder.CloseComponent();

        builder.CloseElement();

        // The count is checked again because a new measure can shrink the overflow to nothing
        // while the menu flag is still set.
        if (drawn.Menu && drawn.InMore(item).Count > 0)
        {
            builder.OpenComponent<Popup>(64);
            builder.AddComponentParameter(65, "Cells", drawn.MenuOfMore(item));
            builder.AddComponentParameter(66, "Label", Localized["NotificationStack_More"].Value);
            builder.AddComponentParameter(67, "Origin", PopupOrigin.Beside(drawn.Id + "-more"));
            builder.AddComponentParameter(68, "OnChoose", EventCallback.Factory.Create<string>(this, key => drawn.ChooseAsync(item, key)));
            builder.AddComponentParameter(69, "OnClose", EventCallback.Factory.Create(this, () => { drawn.Menu = false; }));
            builder.CloseComponent();
        }

        builder.CloseElement();
    };

    /// <summary>
    /// For each notification that went rather than staying, which of the others takes its place:
    /// the nearest one after it that stayed, or <c>null</c> when none after it stayed.
    /// </summary>
    private static Dictionary<string, string?> Successors(IReadOnlyList<string> before, IReadOnlyList<string> now)
    {
        HashSet<string> drawn = new(now, StringComparer.Ordinal);
        Dictionary<string, string?> successors = new(StringComparer.Ordinal);
        string? after = null;

        // The walk runs from the end so that "after" always holds the nearest stayer below. With
        // before [a, b, c, d] and now [b, d], c maps to d and a maps to b. A removed last item
        // maps to null, which sends focus to the fallback.
        for (int at = before.Count - 1; at >= 0; at--)
        {
            if (drawn.Contains(before[at]))
            {
                after = before[at];
            }
            else
            {
                // The nearest one after it that stayed, so towards the end of the stack, which is downwards.
                successors[before[at]] = after;
            }
        }

        return successors;
    }

    /// <summary>
    /// Which icons the kind is drawn with, the only four a notification has.
    /// </summary>
    private static string Glyph(NotificationKind kind) => kind switch
    {
        NotificationKind.Success => "status/success",
        NotificationKind.Error => "status/error",
        NotificationKind.Info => "status/info",
        NotificationKind.Warning => "status/warning",
        _ => throw new InvalidOperationException($"The kind {kind} is not one a notification is drawn in.")
    };

    /// <summary>
    /// The whole of what a notification says, which is what tells whether its contents changed.
    /// The unit separator keeps two neighbouring texts from reading the same as one joined text.
    /// </summary>
    private static string Reading(NotificationItem item)
    {
        const char UnitSeparator = '\u001f';

        // Null parts join as empty text. The separator keeps title "ab" with empty text apart from
        // title "a" with text "b".
        List<string?> texts = [item.Title, item.Text, item.Error, item.Action?.Label];
        texts.AddRange(item.Links.Select(link => link.Label));

        return string.Join(UnitSeparator, texts);
    }

    /// <summary>
    /// Measures the notifications whose contents changed since they were last measured: how many
    /// links fit in line and whether the message overflows its clamp. Returns whether that calls
    /// for another render.
    /// </summary>
    private async Task<bool> MeasureAsync(IJSObjectReference module)
    {
        bool changed = false;

        foreach (NotificationItem item in Shown)
        {
            // Items whose reading equals the last measured one are skipped, which is what stops
            // the second render from measuring again.
            if (!_notifications.TryGetValue(item.Key, out Drawn? notification) || notification.Measured == Reading(item))
            {
                continue;
            }

            // The reading at the moment the component asked, so that one answered for before the
            // contents changed can be seen for what it is.
            string reading = Reading(item);
            // Measured is set before the await. If the contents change meanwhile, OnParametersSet
            // calls Forget, which clears it, and the answer below is then discarded as stale.
            notification.Measured = reading;

            NotificationMeasure? measure = await ModuleReadings.ReadAsync<NotificationMeasure>(
                module, "measure", ModuleJsonContext.Default.NotificationMeasure, notification.Element);

            if (measure is null || _disposed || notification.Measured != reading)
            {
                continue;
            }

            // The clamp keeps the fit within 0 and the link count, so Take and Skip always split
            // the real links, whatever number the script reports.
            notification.Fit = Math.Clamp(measure.Fit, 0, item.Links.Count);
            // Overflow only matters when there is an error to expand.
            notification.Overflows = measure.Overflows && item.Error is not null;

            // New links or an expander: the item makes two renders out of one.
            changed |= item.Links.Count > 0 || notification.Overflows;
        }

        return changed;
    }

    /// <summary>What one notification was told, its own identifiers, its links and its menu.</summary>
    private sealed class Drawn
    {
        /// <summary>The element measured for the clamp and the links.</summary>
        public ElementReference Element { get; set; }

        /// <summary>The prefix for its element ids, which have to be unique on the page.</summary>
        public required string Id { get; init; }

        /// <summary>What was last measured, which is how the component knows it has to ask again.</summary>
        public string? Measured { get; set; }

        /// <summary>How many links fit above, the rest go in the menu.</summary>
        private int? _fit;

        /// <summary>
        /// How many links fit above, the rest go in the menu; <c>null</c> until measured.
        /// </summary>
        public int? Fit
        {
            get => _fit;
            set
            {
                _fit = value;
                // Any new fit clears the cached popup cells, so MenuOfMore rebuilds them from the
                // new split.
                _menu = null;
            }
        }

        /// <summary>Whether the message is actually clamped, which is what the expander shows on.</summary>
        public bool Overflows { get; set; }

        /// <summary>Whether the menu for the ones that did not fit is open.</summary>
        public bool Menu { get; set; }

        /// <summary>What from the last measure has to stand again.</summary>
        public void Forget()
        {
            Measured = null;
            // This goes through the setter, so the cached menu is dropped too.
            Fit = null;
            Overflows = false;
            Menu = false;
        }

        /// <summary>The links that fit above, all of them while nothing is measured yet.</summary>
        public IReadOnlyList<NotificationLink> InLine(NotificationItem item) => Fit is { } fitting ? [.. item.Links.Take(fitting)] : item.Links;

        /// <summary>The links that did not fit, which go behind the popup button.</summary>
        public IReadOnlyList<NotificationLink> InMore(NotificationItem item) => Fit is { } fitting ? [.. item.Links.Skip(fitting)] : [];

        /// <summary>The popup for the links that did not fit, rebuilt when the measure or the item changed.</summary>
        public IReadOnlyList<PopupCell> MenuOfMore(NotificationItem item)
        {
            // The cache is also tied to the item instance, because a new item with the same key
            // can carry different links.
            if (_menu is null || !ReferenceEquals(_menuOf, item))
            {
                _menuOf = item;
                _menu = [.. InMore(item).Select((link, at) => new PopupLine
                {
                    // Keys are positions within the overflowed links, in invariant digits so that
                    // ChooseAsync can parse them back.
                    Key = at.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    Label = link.Label
                })];
            }

            return _menu;
        }

        /// <summary>Runs the link chosen from the popup, if it is still one of this item's.</summary>
        public Task ChooseAsync(NotificationItem item, string key) =>
            int.TryParse(key, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out int at)
            && at < InMore(item).Count
                ? InMore(item)[at].OnClick.InvokeAsync()
                : Task.CompletedTask;

        private NotificationItem? _menuOf;
        private IReadOnlyList<PopupCell>? _menu;
    }
}
