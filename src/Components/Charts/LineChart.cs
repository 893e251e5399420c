/*
 * Renders a line chart whose drawing is done by a JavaScript module. The first render imports the
 * module and mounts it with the element references, the drawing's JSON and a .NET reference. Later
 * renders send only a changed drawing, as an extension when it follows the last one sent. The
 * module reports the plot area's position through Placed, which places the diamond marks built
 * from the drawing's instants. Legend entries and marks raise the toggle and select callbacks on
 * click or on key presses.
 */
using System.Globalization;
using System.Text.RegularExpressions;

using Jalronor.Sdk.Ui.Primitives.Actions;
using Jalronor.Sdk.Ui.Primitives.Feedback;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;

namespace Jalronor.Sdk.Ui.Components.Charts;

/// <summary>
///     Several values sampled over time drawn as coloured lines on a shared value axis,
///     with a legend that toggles each series and diamond marks for the instants of the drawing.
/// </summary>
public sealed partial class LineChart : ComponentBase, IAsyncDisposable
{
    internal const string TheModule = "./_content/Jalronor.Sdk.Ui/Components/Charts/LineChart.razor.js";

    /// <summary>
    /// Number of series colour classes that ColourOf cycles through.
    /// </summary>
    private const int Colours = 5;

    /// <summary>
    ///     Marks closer together than this many pixels are joined into one.
    /// </summary>
    private const double TheNearest = 4;

    /// <summary>
    /// Legend entry elements by series key, used only to return focus to the first series after
    /// showing all.
    /// </summary>
    private readonly Dictionary<string, ElementReference> _entries = [];

    private ElementReference _area;

    private ElementReference _surface;

    private ElementReference _legend;

    private ElementReference _marks;

    private DotNetObjectReference<LineChart>? _self;

    private IReadOnlyList<LineChartDiamond> _diamonds = [];

    /// <summary>
    /// The drawing reference and plot left and width that _diamonds was last built from; top is not
    /// part of it because it only moves marks vertically in PlaceOf and never changes grouping.
    /// </summary>
    private (LineChartDrawing Line, double Left, double Width) _joined;

    private double _plotLeft;

    private double _plotTop;

    private double _plotWidth;

    private IJSObjectReference? _module;

    /// <summary>
    /// Last drawing handed to the module; it stays null until mount, which keeps SendAsync idle
    /// before then.
    /// </summary>
    private LineChartDrawing? _sent;

    private IReadOnlyList<string> _guidePieces = [];

    private string? _guideEntry;

    /// <summary>
    /// Set by ShowAllAsync and cleared by the next OnAfterRenderAsync.
    /// </summary>
    private bool _refocus;

    private bool _disposed;

    [Parameter]
    [EditorRequired]
    public required LineChartDrawing Drawing { get; set; }

    [Parameter]
    public EventCallback<string> OnMarkSelect { get; set; }

    [Parameter]
    [EditorRequired]
    public required string Label { get; set; }

    [Parameter]
    public EventCallback<string> OnSeriesToggle { get; set; }

    [Parameter]
    public RenderFragment? Empty { get; set; }

    [Inject]
    private IJSRuntime Scripts { get; set; } = default!;

    [Inject]
    private IStringLocalizer<LineChart> Text { get; set; } = default!;

    private IReadOnlyList<LineChartDiamond> Diamonds
    {
        get
        {
            // Rebuilds only when a different drawing instance arrives or the module reports a new
            // horizontal plot geometry.
            if (!ReferenceEquals(_joined.Line, Drawing) || _joined.Left != _plotLeft || _joined.Width != _plotWidth)
            {
                _joined = (Drawing, _plotLeft, _plotWidth);
                _diamonds = DiamondsOf(Drawing.Instants);
            }

            return _diamonds;
        }
    }

    [JSInvokable("Placed")]
    public Task PlacedAsync(double left, double top, double width) =>
        InvokeAsync(() =>
        {
            // Ignoring an unchanged placement avoids a re-render each time the module repeats the
            // same numbers.
            if (left == _plotLeft && top == _plotTop && width == _plotWidth)
            {
                return;
            }

            _plotLeft = left;
            _plotTop = top;
            _plotWidth = width;
            StateHasChanged();
        });

    public async ValueTask DisposeAsync()
    {
        // Set before any await so that a first-render import still in flight sees it and releases
        // its module.
        _disposed = true;
        await ScriptModules.LetGoAsync(_module, "dispose", _surface);
        _module = null;
        _self?.Dispose();
        _self = null;
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        try
        {
            if (firstRender)
            {
                var module = await Scripts.InvokeAsync<IJSObjectReference>("import", TheModule);
                // The component can be disposed while the import is awaited, and then the fresh
                // module must not be kept.
                if (_disposed)
                {
                    await ScriptModules.LetGoAsync(module);
                    return;
                }

                _module = module;
                // Recorded as sent because mount already drew it, so SendAsync compares later
                // drawings against it.
                _sent = Drawing;
                _self = DotNetObjectReference.Create(this);
                await _module.InvokeVoidAsync("mount", _surface, _legend, Drawing.Json, _marks, _self, _area);
                return;
            }

            if (_refocus)
            {
                _refocus = false;
                // Focus moves only when some series is visible and the first series has a legend
                // entry.
                if (!Drawing.AllHidden && Drawing.Series.Count > 0 &&
                    _entries.TryGetValue(Drawing.Series[0].Key, out var first))
                {
                    await first.FocusAsync();
                }
            }

            await SendAsync();
        }
        catch (JSDisconnectedException)
        {
            // the connection is already gone
        }
    }

    /// <summary>
    /// Cycles with wrap-around, so place 7 gives 7 % 5 + 1 = 3 and the class line-chart-series-3.
    /// </summary>
    private static string ColourOf(int place) => $"line-chart-series-{(place % Colours) + 1}";

    private async Task SendAsync()
    {
        // Nothing is sent before mount or when the parameter is still the same instance.
        if (_module is null || _sent is not { } previous || ReferenceEquals(previous, Drawing))
        {
            return;
        }

        var drawing = Drawing;
        // Recorded before the JSON check, so a new instance with identical JSON is accepted
        // without redrawing.
        _sent = drawing;
        if (string.Equals(previous.Json, drawing.Json, StringComparison.Ordinal))
        {
            return;
        }

        // An extension is used only when the new drawing names the previous one's Number as the
        // one it follows; otherwise the whole JSON is redrawn.
        if (drawing.Follows == previous.Number && drawing.Extension is { } extension)
        {
            await _module.InvokeVoidAsync("extend", _surface, extension);
        }
        else
        {
            await _module.InvokeVoidAsync("draw", _surface, drawing.Json);
        }
    }

    private IReadOnlyList<string> GuideEntryPieces()
    {
        var template = Text["LineChart_GuideEntry"].Value;
        if (!string.Equals(template, _guideEntry, StringComparison.Ordinal))
        {
            _guideEntry = template;
            // The capturing group keeps the placeholders among the pieces, so "Show {0} of {1}"
            // splits into "Show ", "{0}", " of ", "{1}". Empty pieces, such as the one before a
            // leading placeholder, are dropped. The result is cached per template string.
            _guidePieces = GuideEntryHole()
                .Split(template)
                .Where(piece => piece.Length > 0)
                .ToArray();
        }

        return _guidePieces;
    }

    /// <summary>
    /// Invariant culture keeps a dot as the decimal separator, and 0.## writes 12.5 as 12.5 and 40
    /// as 40.
    /// </summary>
    private string PlaceOf(LineChartDiamond diamond) =>
        string.Create(
            CultureInfo.InvariantCulture,
            $"left: {diamond.Left:0.##}px; top: {_plotTop:0.##}px; --line-chart-mark: var({diamond.Role})");

    private string NameOf(LineChartDiamond diamond) =>
        diamond.Labels.Count == 1
            ? diamond.Labels[0]
            : Text["LineChart_Joined", diamond.Labels.Count, string.Join(", ", diamond.Labels)];

    private IReadOnlyList<LineChartDiamond> DiamondsOf(IReadOnlyList<LineChartInstant> instants)
    {
        // No marks until the module has reported a positive plot width.
        if (_plotWidth <= 0 || instants.Count == 0)
        {
            return [];
        }

        var diamonds = new List<LineChartDiamond>();
        var first = 0;
        // Runs one step past the end to close the last group. Each instant is compared with its
        // predecessor, not with the group's start, so a chain of close instants forms one mark.
        // With left 0, width 600 and shares 0.1, 0.105, 0.5 the positions are 60, 63 and 300,
        // which gives two marks.
        for (var index = 1; index <= instants.Count; index++)
        {
            if (index < instants.Count && LeftOf(instants[index]) - LeftOf(instants[index - 1]) < TheNearest)
            {
                continue;
            }

            diamonds.Add(DiamondOf(instants, first, index));
            first = index;
        }

        return diamonds;
    }

    private LineChartDiamond DiamondOf(IReadOnlyList<LineChartInstant> instants, int first, int end)
    {
        var labels = new string[end - first];
        // The mark takes the worst tone of its group but the key and position of its last instant.
        var tone = instants[first].Tone;
        for (var index = first; index < end; index++)
        {
            labels[index - first] = instants[index].Label;
            tone = TimeLanesLayout.WorseOf(tone, instants[index].Tone);
        }

        var last = instants[end - 1];
        return new LineChartDiamond
        {
            Key = last.Key,
            Labels = labels,
            Left = LeftOf(last),
            Role = StatusTones.RoleOf(tone)
        };
    }

    /// <summary>
    /// For example, left 40, width 600 and share 0.25 give 40 + 150 = 190 pixels.
    /// </summary>
    private double LeftOf(LineChartInstant instant) => _plotLeft + instant.Share * _plotWidth;

    [GeneratedRegex(@"(\{[01]\})")]
    private static partial Regex GuideEntryHole();

    private async Task ToggleAsync(string key)
    {
        await OnSeriesToggle.InvokeAsync(key);
    }

    private async Task ShowAllAsync()
    {
        // Each hidden key is toggled once, through the same callback a legend click uses.
        foreach (var key in Drawing.Hidden)
        {
            await OnSeriesToggle.InvokeAsync(key);
        }

        _refocus = true;
    }

    private Task PressShowAllAsync(KeyboardEventArgs? pressed)
    {
        // Only a plain Enter counts; Shift is allowed, but Alt, Ctrl or Meta cancel it.
        if (pressed is null || pressed.Key != "Enter" ||
            pressed.AltKey ||
            pressed.CtrlKey ||
            pressed.MetaKey)
        {
            return Task.CompletedTask;
        }

        return ShowAllAsync();
    }

    private Task SelectMarkAsync(string key) => OnMarkSelect.InvokeAsync(key);

    private Task PressMarkAsync(string key, KeyboardEventArgs? pressed)
    {
        if (pressed is null || pressed.Key != "Enter" ||
            pressed.AltKey ||
            pressed.CtrlKey ||
            pressed.MetaKey)
        {
            return Task.CompletedTask;
        }

        return SelectMarkAsync(key);
    }

    private Task PressAsync(string key, KeyboardEventArgs? pressed)
    {
        // Legend entries accept Space as well as Enter, with the same modifier rule.
        if (pressed is null || (pressed.Key != "Enter" && pressed.Key != " ") ||
            pressed.AltKey ||
            pressed.CtrlKey ||
            pressed.MetaKey)
        {
            return Task.CompletedTask;
        }

        return ToggleAsync(key);
    }
}

/// <summary>
/// One diamond mark: the key and position of the last joined instant, every joined label and a tone
/// role used as a CSS variable.
/// </summary>
internal sealed record LineChartDiamond
{
    public required string Key { get; init; }

    public required IReadOnlyList<string> Labels { get; init; }

    public required double Left { get; init; }

    public required string Role { get; init; }
}
