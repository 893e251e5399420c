using System.Globalization;
using System.Runtime.CompilerServices;
using Jalronor.Sdk.Ui.Primitives.Feedback;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Web.Virtualization;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;

namespace Jalronor.Sdk.Ui.Components.Charts;

/// <summary>
/// <para>Several timelines — or one, or none — fixed on a single axis of time, so what happened
/// at the same moment can be read together.</para>
/// <para>
/// An uptime timeline, a log and a chart of throughput all answer to the same question: <i>when</i>. Drawn
/// one beneath the next, on one axis, that question is simply asked at once of all of them, which is usually
/// what the question means — not what happened at 14:03:50, but what <i>else</i> was happening then. The data
/// for the component reaches the page already prepared in <see cref="TimeLanesLayout"/>; this component
/// only has to draw it, size it and keep the whole of that correspondence together.
/// </para>
/// <para>Marks rather than bars are what is wanted where a timestamp means nothing by itself: a log line
/// has an instant and not an extent, and bars two milliseconds wide, each with its label crushed to fit,
/// would do most of their work at one place in the list.</para>
/// </summary>
public sealed partial class TimeLanes : ComponentBase, IAsyncDisposable
{
    internal const string TheModule = "./_content/Jalronor.Sdk.Ui/Components/Charts/TimeLanes.js";
    private const float TheRowHeight = 24f;
    private const double TheLastLabel = 0.92;
    private const double TheEndOfTheAxis = 0.99;
    private const string TheClassesOfABar = "time-lanes-option time-lanes-item time-lanes-item-bar";
    private const string TheClassesOfAMark = "time-lanes-option time-lanes-item time-lanes-item-mark";

    private static readonly string[] TheUnits = ["TimeLanes_Days", "TimeLanes_Hours", "TimeLanes_Minutes", "TimeLanes_Seconds"];

    /// <summary>Everything to draw, and every word of it.</summary>
    [Parameter, EditorRequired]
    public required TimeLanesLayout Layout { get; set; }

    /// <summary>The <see cref="TimeLanesChoice.Key"/> of the item that is chosen, if there is one. Two-way.</summary>
    [Parameter]
    public string? Selected { get; set; }

    /// <inheritdoc cref="Selected"/>
    [Parameter]
    public EventCallback<string?> SelectedChanged { get; set; }

    /// <summary>Raised by <kbd>Enter</kbd> or a double-click, with that same key.</summary>
    [Parameter]
    public EventCallback<string> OnActivate { get; set; }

    /// <summary>
    /// <para>What these timelines are, told first to their visitor.</para>
    /// <para>
    /// Nothing here is told every one of its lanes belongs to one subject: one place's uptime and a log
    /// fixed at those same moments are <i>two</i> timelines, and saying so aloud is what lets the page use
    /// the word in its own text, where a signed-in future could match it into someone else's language.
    /// Leaving the label out is leaving out a sentence the page should be able to write about itself.
    /// </para>
    /// </summary>
    [Parameter, EditorRequired]
    public required string Label { get; set; }

    /// <summary>Shown instead of a comparison of nothing, where <see cref="TimeLanesLayout.Lanes"/> is empty.</summary>
    [Parameter]
    public RenderFragment? Empty { get; set; }

    [Inject]
    private IJSRuntime Scripts { get; set; } = null!;

    [Inject]
    private IStringLocalizer<TimeLanes> Text { get; set; } = null!;

    [Inject]
    private TimeProvider Clock { get; set; } = null!;

    /// <summary>
    /// The random prefix keeps option ids unique when several of these charts share a page.
    /// </summary>
    private readonly string _prefix = $"time-lanes-{Guid.NewGuid():N}";
    private ElementReference _frame;
    private ElementReference _room;
    private Tooltip? _tooltip;
    private CancellationTokenSource? _resting;
    private (int Place, int Index, TimeLanesDrawnItem Item)? _tipped;
    private IJSObjectReference? _module;
    private DotNetObjectReference<TimeLanes>? _self;
    private double _width;
    private string? _selected;
    private string? _given;
    private bool _observing;
    private (string Id, int Place)? _reveal;
    private bool _disposed;

    private string KeysId => _prefix + "-keys";

    /// <summary>The item the focus stands on, for <c>aria-activedescendant</c>.</summary>
    private string? ActiveOption =>
        Locate(_selected) is var place and not null ? OptionId(place.Value.Place, place.Value.Index) : null;

    /// <summary>Sent by the script once the timelines hold a real width, which lets them be drawn.</summary>
    [JSInvokable("Measured")]
    public Task MeasuredAsync(double width) =>
        InvokeAsync(() =>
        {
            // Zero or negative widths come from hidden or detached frames and are ignored. An
            // unchanged width would only cost a render.
            if (width <= 0 || width == _width) return;
            _width = width;
            StateHasChanged();
        });

    /// <summary>Sent by the script with the id of the option the pointer came to rest on, if it did.</summary>
    [JSInvokable("Pointed")]
    public Task PointedAsync(string? id) => InvokeAsync(() => RestAsync(id));

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        // This is set first, so an import or a rest still pending sees the component as gone.
        _disposed = true;
        Unpoint();
        await ScriptModules.LetGoAsync(_module, "release", _frame);
        _module = null;
        _self?.Dispose();
        _self = null;
    }

    /// <inheritdoc />
    protected override void OnParametersSet()
    {
        // The selection moves by the component's own hand between two places that both speak for it,
        // so the later answer wins without a loop.
        if (!string.Equals(Selected, _given, StringComparison.Ordinal))
        {
            // _given remembers the last value the parent passed. A parent render that repeats it
            // can't undo a choice made inside since then. Only a new value from the parent
            // replaces _selected.
            _given = Selected;
            _selected = Selected;
        }
    }

    /// <inheritdoc />
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // The script is the one thing the page cannot work without, and the user stands inside this
        // component when it lets go of it; there is no catching up with a gesture already finished.
        try
        {
            if (firstRender)
            {
                var module = await Scripts.InvokeAsync<IJSObjectReference>("import", TheModule);
                // Disposal can finish while the import is still pending. Then the module is let go
                // at once instead of being kept.
                if (_disposed) { await ScriptModules.LetGoAsync(module); return; }
                _module = module;
                _self = DotNetObjectReference.Create(this);
            }
            if (_module is null) return;

            // The script watches the frame only while lanes exist, because with no lanes the frame
            // isn't rendered. When the lanes go away, the watch is released, and it starts again
            // if they come back.
            if (Layout.Lanes.Length > 0 && !_observing)
            {
                _observing = true;
                var width = await _module.InvokeAsync<double>("observe", _frame, _room, _self);
                // The first width comes back from observe itself. Later changes arrive through
                // MeasuredAsync.
                if (width > 0 && width != _width) { _width = width; StateHasChanged(); }
            }
            else if (Layout.Lanes.Length == 0 && _observing)
            {
                _observing = false;
                await _module.InvokeVoidAsync("release", _frame);
            }

            if (_reveal is { } reveal)
            {
                // The reveal is cleared before the call, so a failing or repeated render never
                // reveals it twice.
                _reveal = null;
                await _module.InvokeVoidAsync("reveal", _frame, reveal.Id, reveal.Place);
            }
        }
        catch (JSDisconnectedException)
        {
        }
    }

    /// <summary>
    /// Invariant culture keeps the decimal point a '.', which CSS and SVG need whatever the user's
    /// language. For example, 0.25 gives "25%" and 0.123456 gives "12.346%".
    /// </summary>
    private static string PercentOf(double share) =>
        (share * 100d).ToString("0.###", CultureInfo.InvariantCulture) + "%";

    private static string StyleOf(TimeLanesDrawnItem item) =>
        item.Bar
            ? $"left: {PercentOf(item.At)}; width: {PercentOf(item.Until - item.At)}; color: var({StatusTones.RoleOf(item.Tone)})"
            : $"left: {PercentOf(item.At)}; color: var({StatusTones.RoleOf(item.Tone)})";

    private string OptionId(int place, int index) =>
        _prefix + "-" + place.ToString(CultureInfo.InvariantCulture) + "-" + index.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// How items are grouped depends on the measured width. Every lookup goes through here so that
    /// indices agree with what was drawn at that width.
    /// </summary>
    private IReadOnlyList<TimeLanesDrawnItem> ItemsOf(TimeLanesDrawnLane lane) => lane.ItemsAt(_width);

    private string LabelOf(TimeLanesDrawnItem item) =>
        item.Joined > 1
            ? Text["TimeLanes_Joined", item.Count, item.Label]
            : item.Count > 1 ? Text["TimeLanes_Counted", item.Label, item.Count] : item.Label;

    /// <summary>What a tip and an announcement can say, where the drawn row only ever could not.</summary>
    private string DetailOf(TimeLanesDrawnItem item)
    {
        // A mark has an instant and no extent, so it has no end or duration to tell.
        if (!item.Bar) return InstantOf(item.Start);
        return item.End is { } end
            ? Text["TimeLanes_Interval", InstantOf(item.Start), InstantOf(end), DurationOf(end - item.Start)]
            : Text["TimeLanes_Since", InstantOf(item.Start)];
    }

    private string InstantOf(DateTimeOffset at) =>
        TimeZoneInfo.ConvertTime(at, Layout.Zone).ToString("G", CultureInfo.CurrentCulture);

    private string DurationOf(TimeSpan lasted)
    {
        // The fields go from largest to smallest and must stay in the same order as TheUnits. Only
        // the largest non-zero unit is shown, plus the next one if it is non-zero. For example, 1
        // day 3 hours 20 minutes reads as days and hours, while 2 days 0 hours 5 minutes reads as
        // days alone.
        Span<int> parts = stackalloc int[] { lasted.Days, lasted.Hours, lasted.Minutes, lasted.Seconds };
        var start = 0;
        while (start < parts.Length && parts[start] <= 0) start++;
        // A zero or negative span leaves every part at zero or below, and it reads as zero
        // seconds.
        if (start == parts.Length) return Text["TimeLanes_Seconds", 0];
        var first = Text[TheUnits[start], parts[start]].Value;
        return start + 1 < parts.Length && parts[start + 1] > 0
            ? first + " " + Text[TheUnits[start + 1], parts[start + 1]].Value
            : first;
    }

    /// <summary>Where the item that stands on a key is drawn, so the focus can be moved to follow it.</summary>
    private (int Place, int Index)? Locate(string? key)
    {
        if (key is not null && Layout.LaneOf(key) is { } place)
        {
            var items = ItemsOf(Layout.Lanes[place]);
            for (var index = 0; index < items.Count; index++)
                if (StandsFor(items[index], key)) return (place, index);
        }
        return null;
    }

    private static bool StandsFor(TimeLanesDrawnItem item, string key)
    {
        foreach (var standing in item.Keys)
            if (string.Equals(standing, key, StringComparison.Ordinal)) return true;
        return false;
    }

    private bool IsSelected(TimeLanesDrawnItem item) =>
        _selected is not null && StandsFor(item, _selected);

    /// <summary>The item actually put up, which is never one the pointer has walked away from.</summary>
    private (int Place, int Index, TimeLanesDrawnItem Item)? Tipped()
    {
        // A tip stays up only while the very same item object is still drawn at the place and
        // index it was taken from. If the width changes and the lane's items are grouped again,
        // the stored position no longer points at that object, and no tip is shown.
        return _tipped is { } chosen && ReferenceEquals(DrawnAt(chosen.Place, chosen.Index), chosen.Item) ? chosen : default((int, int, TimeLanesDrawnItem)?);
    }

    private TimeLanesDrawnItem? DrawnAt(int place, int index)
    {
        if (place < 0 || place >= Layout.Lanes.Length) return null;
        var items = ItemsOf(Layout.Lanes[place]);
        return index >= 0 && index < items.Count ? items[index] : null;
    }

    /// <summary>The place and item an option's id names — whatever the script put into the page — if they are real.</summary>
    private (int Place, int Index, TimeLanesDrawnItem Item)? OptionOf(string? id)
    {
        // Ids have the form "<prefix>-<place>-<index>", the format OptionId builds. For example,
        // "<prefix>-2-5" gives lane 2, item 5. Anything without this instance's prefix and a
        // following dash is refused before any parsing.
        if (id is null || id.Length <= _prefix.Length + 1 || !id.StartsWith(_prefix, StringComparison.Ordinal) || id[_prefix.Length] != '-')
            return null;

        var tail = id.AsSpan(_prefix.Length + 1);
        var separator = tail.IndexOf('-');
        // NumberStyles.None rejects signs, spaces and separators, so "-1" or " 3" never parse. The
        // parsed pair must still name an item drawn now, because the script may report an id from
        // a render that has since changed.
        if (separator > 0
            && int.TryParse(tail[..separator], NumberStyles.None, CultureInfo.InvariantCulture, out var place)
            && int.TryParse(tail[(separator + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out var index)
            && DrawnAt(place, index) is { } item)
        {
            return (place, index, item);
        }
        return null;
    }

    /// <summary>Walks the pointer off, it having since come to rest on <paramref name="id"/>.</summary>
    private async Task RestAsync(string? id)
    {
        // The script can report a pointer after disposal has begun; nothing may be drawn then.
        if (_disposed) return;
        if (Unpoint()) StateHasChanged();
        if (OptionOf(id) is not { } pointed) return;

        // Each rest gets its own token source and becomes the current one in _resting. The tip is
        // only put up if the wait runs its full length without being cancelled.
        var resting = new CancellationTokenSource();
        _resting = resting;
        try { await Task.Delay(Tooltip.TheMoment, Clock, resting.Token); }
        catch (OperationCanceledException) { return; }

        // The tip goes up only after the pointer has stayed on one option for Tooltip.TheMoment,
        // measured on the injected TimeProvider.
        _tipped = pointed;
        StateHasChanged();
    }

    /// <summary>Drops the rest under way and the tip that is up, if any.</summary>
    /// <returns><see langword="true"/> if a tip was up, so the lanes are to be drawn again.</returns>
    private bool Unpoint()
    {
        _resting?.Cancel();
        _resting?.Dispose();
        _resting = null;
        var tipped = _tipped is not null;
        _tipped = null;
        return tipped;
    }

    private Task ClickAsync(string key)
    {
        Unpoint();
        return ChooseAsync(key);
    }

    private async Task ChooseAsync(string key)
    {
        // Choosing the key already chosen raises no SelectedChanged, so echoes from the parent
        // don't loop.
        if (string.Equals(key, _selected, StringComparison.Ordinal)) return;
        _selected = key;
        await SelectedChanged.InvokeAsync(key);
    }

    private async Task PressAsync(KeyboardEventArgs pressed)
    {
        if (pressed.Key == "Escape")
        {
            Unpoint();
            return;
        }
        // Keys held with Alt, Ctrl or Meta are left alone, so browser and system shortcuts still
        // work.
        if (pressed.AltKey || pressed.CtrlKey || pressed.MetaKey) return;

        if (pressed.Key == "Enter")
        {
            // Enter activates the key of the drawn item that holds the selection. When items are
            // joined, that item's own Key can differ from the selected key it stands for.
            if (Locate(_selected) is var place && place is not null)
                await OnActivate.InvokeAsync(ItemsOf(Layout.Lanes[place.Value.Place])[place.Value.Index].Key);
            return;
        }

        if (Moved(pressed.Key) is not { } moved) return;
        // The reveal is only recorded here and carried out after the next render, once the newly
        // chosen option exists in the page.
        _reveal = (OptionId(moved.Place, moved.Index), moved.Place);
        await ChooseAsync(ItemsOf(Layout.Lanes[moved.Place])[moved.Index].Key);
    }

    /// <summary>Where the cursor goes on a key that moves it, having stood on <c>_selected</c>, if it does.</summary>
    private (int Place, int Index)? Moved(string key)
    {
        if (key is not ("ArrowLeft" or "ArrowRight" or "ArrowUp" or "ArrowDown")) return null;
        var lanes = Layout.Lanes;
        if (Locate(_selected) is not { } at)
        {
            // With nothing selected, or the selection no longer drawn, any arrow key starts at the
            // first item of the first lane that has one.
            for (var place = 0; place < lanes.Length; place++)
                if (ItemsOf(lanes[place]).Count > 0) return (place, 0);
            return null;
        }
        var items = ItemsOf(lanes[at.Place]);

        switch (key)
        {
            // Left and right stop at the ends of a lane and don't wrap.
            case "ArrowLeft": return at.Index > 0 ? (at.Place, at.Index - 1) : null;
            case "ArrowRight": return at.Index < items.Count - 1 ? (at.Place, at.Index + 1) : null;
        }

        // Up and down jump to the nearest lane that has items, skipping empty ones. They land on
        // the item whose At share is closest to the current one. On a tie, the earlier item wins,
        // because the comparison is strict.
        var step = key == "ArrowUp" ? -1 : 1;
        var anchor = items[at.Index].At;
        for (var place = at.Place + step; place >= 0 && place < lanes.Length; place += step)
        {
            var theirs = ItemsOf(lanes[place]);
            if (theirs.Count == 0) continue;
            var nearest = 0;
            for (var index = 1; index < theirs.Count; index++)
                if (Math.Abs(theirs[index].At - anchor) < Math.Abs(theirs[nearest].At - anchor)) nearest = index;
            return (place, nearest);
        }
        return null;
    }

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "time-lanes");

        if (Layout.Lanes.Length == 0)
        {
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "time-lanes-empty");
            builder.AddContent(4, Empty);
            builder.CloseElement();
        }
        else
        {
            var tipped = Tipped();
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "time-lanes-frame");
            builder.AddAttribute(7, "tabindex", "0");
            builder.AddAttribute(8, "role", "listbox");
            builder.AddAttribute(9, "aria-label", Label);
            builder.AddAttribute(10, "aria-describedby", KeysId);
            builder.AddAttribute(11, "aria-activedescendant", ActiveOption);
            builder.AddAttribute(12, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, PressAsync));
            // The script measures and watches this frame, so the reference must be the frame
            // element itself.
            builder.AddElementReferenceCapture(13, value => _frame = value);

            // The axis, drawn once so that every timeline measures itself against it rather than doing the
            // arithmetic for itself and getting it subtly differently. Empty where nothing stands for a
            // subject, so that it still reserves the heading column it will never fill.
            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "time-lanes-axis");
            builder.AddAttribute(16, "aria-hidden", "true");
            builder.AddMarkupContent(17, "<span class=\"time-lanes-heading\"></span>\n                ");

            builder.OpenElement(18, "span");
            builder.AddAttribute(19, "class", "time-lanes-track");
            builder.OpenElement(20, "span");
            builder.AddAttribute(21, "class", "time-lanes-room");
            builder.AddElementReferenceCapture(22, value => _room = value);
            builder.OpenElement(23, "svg");
            builder.AddAttribute(24, "class", "time-lanes-scale");

            foreach (var tick in Layout.Ticks)
            {
                builder.OpenElement(25, "line");
                builder.AddAttribute(26, "class", "time-lanes-tick");
                builder.AddAttribute(27, "x1", PercentOf(tick.Share));
                builder.AddAttribute(28, "x2", PercentOf(tick.Share));
                builder.AddAttribute(29, "y1", "0");
                builder.AddAttribute(30, "y2", "100%");
                builder.CloseElement();
            }
            if (Layout.Now is { } drawn)
            {
                builder.OpenElement(31, "line");
                builder.AddAttribute(32, "class", "time-lanes-now");
                builder.AddAttribute(33, "x1", PercentOf(drawn));
                builder.AddAttribute(34, "x2", PercentOf(drawn));
                builder.AddAttribute(35, "y1", "0");
                builder.AddAttribute(36, "y2", "100%");
                builder.CloseElement();
            }
            builder.CloseElement();

            foreach (var tick in Layout.Ticks)
            {
                // A tick at or past 0.99 of the axis gets the "last" class so its label can sit
                // against the end. Ticks between 0.92 and 0.99 get no label, so labels near the
                // end don't crowd it. Their lines are still drawn above and in the grid.
                if (tick.Share >= TheEndOfTheAxis)
                {
                    builder.OpenElement(37, "span");
                    builder.AddAttribute(38, "class", "time-lanes-tick-label time-lanes-tick-label-last");
                    builder.AddAttribute(39, "style", "left: " + PercentOf(tick.Share));
                    builder.AddContent(40, tick.Label);
                    builder.CloseElement();
                }
                else if (tick.Share <= TheLastLabel)
                {
                    builder.OpenElement(41, "span");
                    builder.AddAttribute(42, "class", "time-lanes-tick-label");
                    builder.AddAttribute(43, "style", "left: " + PercentOf(tick.Share));
                    builder.AddContent(44, tick.Label);
                    builder.CloseElement();
                }
            }
            builder.CloseElement();
            builder.CloseElement();

            // One tooltip, one kind of rendering and one region for all of its chart, so the timelines line
            // everything up themselves; every one of them draws its own axis and so would be line it up with
            // nothing in particular.
            builder.CloseElement();
            builder.AddMarkupContent(45, "\n\n            ");

            builder.OpenElement(46, "div");
            builder.AddAttribute(47, "class", "time-lanes-rows");
            builder.OpenElement(48, "span");
            builder.AddAttribute(49, "class", "time-lanes-grid");
            builder.AddAttribute(50, "aria-hidden", "true");
            builder.AddAttribute(51, "data-time-grid");
            foreach (var tick in Layout.Ticks)
            {
                builder.OpenElement(52, "span");
                builder.AddAttribute(53, "class", "time-lanes-grid-line");
                builder.AddAttribute(54, "data-time-grid-line");
                builder.AddAttribute(55, "style", "left: " + PercentOf(tick.Share));
                builder.CloseElement();
            }
            if (Layout.Now is { } now)
            {
                builder.OpenElement(56, "span");
                builder.AddAttribute(57, "class", "time-lanes-grid-line time-lanes-grid-now");
                builder.AddAttribute(58, "data-time-grid-line");
                builder.AddAttribute(59, "data-time-now");
                builder.AddAttribute(60, "style", "left: " + PercentOf(now));
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.AddMarkupContent(61, "\n\n                ");
            builder.OpenComponent<Virtualize<TimeLanesDrawnLane>>(62);
            builder.AddComponentParameter(63, "Items", Layout.Lanes);
            builder.AddComponentParameter(64, "ItemSize", TheRowHeight);
            builder.AddComponentParameter(66, "ChildContent", (RenderFragment<TimeLanesDrawnLane>)((TimeLanesDrawnLane lane) => laneBuilder =>
            {
            laneBuilder.OpenElement(0, "div");
            laneBuilder.AddAttribute(1, "class", "time-lanes-lane");
            laneBuilder.AddAttribute(2, "role", "group");
            laneBuilder.AddAttribute(3, "aria-label", lane.Lane.Label);
            laneBuilder.AddAttribute(4, "data-time-lane", lane.Lane.Key);
            // Keying by lane and item keys lets the virtualized rows keep their elements as the
            // data shifts.
            laneBuilder.SetKey(lane.Lane.Key);
            laneBuilder.OpenElement(5, "span");
            laneBuilder.AddAttribute(6, "class", "time-lanes-heading");
            laneBuilder.OpenElement(7, "span");
            laneBuilder.AddAttribute(8, "class", "time-lanes-label");
            laneBuilder.AddContent(9, lane.Lane.Label);
            laneBuilder.CloseElement();
            if (!string.IsNullOrEmpty(lane.Lane.Caption))
            {
            laneBuilder.OpenElement(10, "span");
            laneBuilder.AddAttribute(11, "class", "time-lanes-caption");
            laneBuilder.AddContent(12, lane.Lane.Caption);
            laneBuilder.CloseElement();
            }
            laneBuilder.CloseElement();
            laneBuilder.AddMarkupContent(13, "\n                        ");

            laneBuilder.OpenElement(14, "span");
            laneBuilder.AddAttribute(15, "class", "time-lanes-track");
            laneBuilder.OpenElement(16, "span");
            laneBuilder.AddAttribute(17, "class", "time-lanes-room");

            var items = ItemsOf(lane);
            for (var index = 0; index < items.Count; index++)
            {
            var item = items[index];
            laneBuilder.OpenElement(18, "span");
            // This id is the one OptionOf parses and aria-activedescendant points at.
            laneBuilder.AddAttribute(19, "id", OptionId(lane.Place, index));
            laneBuilder.AddAttribute(20, "class", item.Bar ? TheClassesOfABar : TheClassesOfAMark);
            laneBuilder.AddAttribute(21, "role", "option");
            laneBuilder.AddAttribute(22, "data-time-item", item.Key);
            laneBuilder.AddAttribute(23, "data-time-bar", item.Bar);
            laneBuilder.AddAttribute(24, "data-time-open", item.Open);
            laneBuilder.AddAttribute(25, "data-time-cut", item.Cut);
            // The attribute is left out when the count is one.
            laneBuilder.AddAttribute(26, "data-time-count", item.Count > 1 ? item.Count.ToString(CultureInfo.CurrentCulture) : null);
            laneBuilder.AddAttribute(27, "aria-selected", IsSelected(item) ? "true" : "false");
            laneBuilder.AddAttribute(28, "aria-label", Text["TimeLanes_Option", LabelOf(item), DetailOf(item)]);
            laneBuilder.AddAttribute(29, "aria-describedby", ReferenceEquals(item, tipped?.Item) ? _tooltip?.Id : null);
            laneBuilder.AddAttribute(30, "style", StyleOf(item));
            laneBuilder.AddAttribute(31, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ClickAsync(item.Key)));
            laneBuilder.AddAttribute(32, "ondblclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnActivate.InvokeAsync(item.Key)));
            laneBuilder.SetKey(item.Key);
            laneBuilder.CloseElement();
            }

            laneBuilder.CloseElement();
            laneBuilder.CloseElement();
            laneBuilder.CloseElement();
            }));
            builder.CloseComponent();

            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(67, "span");
            builder.AddAttribute(68, "id", KeysId);
            builder.AddAttribute(69, "class", "visually-hidden");
            builder.AddContent(70, Text["TimeLanes_Keys"]);
            builder.CloseElement();

            builder.OpenComponent<Tooltip>(71);
            // With nothing tipped, the tooltip gets empty text and no anchor.
            builder.AddComponentParameter(72, "Text", tipped is { } who ? LabelOf(who.Item) : string.Empty);
            builder.AddComponentParameter(73, "Detail", tipped is { } detailed ? DetailOf(detailed.Item) : null);
            builder.AddComponentParameter(74, "Anchor", tipped is { } at ? OptionId(at.Place, at.Index) : null);
            builder.AddComponentReferenceCapture(75, value => _tooltip = (Tooltip?)value);
            builder.CloseComponent();
        }

        builder.CloseElement();
    }
}
