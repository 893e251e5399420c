/*
 * Shows a tool window that is docked, or placed absolutely when Bounds is set, and keeps proposed
 * placements inside the last measured client area. A script module attached after the first render
 * calls back through Placed and AreaMeasured, and Alt key presses move or resize the window by
 * Step. Each new placement is clamped by Inside and raised through OnPlace. Bounds is never
 * assigned here, so a placement shows only when the parent passes it back.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;

namespace Jalronor.Sdk.Ui.Components.Shell;

public sealed partial class FloatingToolWindow : IAsyncDisposable
{
    public const int Step = 16;
    public const int MinimumWidth = 180;
    public const int MinimumHeight = 120;
    public const int MaximumPercent = 90;

    private const string TheModule = "./_content/Jalronor.Sdk.Ui/Components/Shell/FloatingToolWindow.razor.js";
    private const string TheShortcuts =
        "Alt+ArrowLeft Alt+ArrowRight Alt+ArrowUp Alt+ArrowDown " +
        "Alt+Shift+ArrowLeft Alt+Shift+ArrowRight Alt+Shift+ArrowUp Alt+Shift+ArrowDown";

    private static readonly IReadOnlyList<string> Edges = ["n", "e", "s", "w", "ne", "se", "sw", "nw"];

    /// <summary>
    /// One shared instance is sent to the script at attach, so the script and Inside use the same
    /// limits.
    /// </summary>
    private static readonly FloatingToolWindowOptions Options = new()
    {
        MinimumWidth = MinimumWidth,
        MinimumHeight = MinimumHeight,
        MaximumPercent = MaximumPercent,
    };

    private readonly ScriptModule _module = new() { Path = TheModule };

    private ElementReference _element;
    private DotNetObjectReference<FloatingToolWindow>? _self;
    /// <summary>
    /// Holds the last positive size from AreaMeasured. Until the first one arrives, Inside passes
    /// bounds through unchanged.
    /// </summary>
    private AreaSize? _area;

    [Parameter]
    public FloatingBounds? Bounds { get; set; }

    [Parameter]
    public bool Hidden { get; set; }

    [Parameter]
    public EventCallback<FloatingBounds> OnPlace { get; set; }

    [Parameter]
    public EventCallback<AreaSize> OnAreaResize { get; set; }

    [Parameter, EditorRequired]
    public required RenderFragment ChildContent { get; set; }

    [Inject]
    private IStringLocalizer<FloatingToolWindow> Text { get; set; } = null!;

    [Inject]
    private IJSRuntime Scripts { get; set; } = null!;

    private string? Class => Bounds is null ? "floating-tool-window-docked" : "floating-tool-window";
    /// <summary>
    /// A null value while docked makes Blazor omit the attribute. Floating windows get -1, so
    /// script can focus them but the tab order skips them.
    /// </summary>
    private string? TabIndex => Bounds is null ? null : "-1";
    private string? Description => Bounds is null ? null : Text["FloatingToolWindow_Keys"].Value;
    private string? Shortcuts => Bounds is null ? null : TheShortcuts;

    private string? BoundsStyle
    {
        get
        {
            // Bounds is read once, so the null check and all four numbers come from the same
            // record.
            var bounds = Bounds;
            return bounds is null ? null
                : string.Create(CultureInfo.InvariantCulture,
                    $"left: {bounds.X}px; top: {bounds.Y}px; width: {bounds.Width}px; height: {bounds.Height}px");
        }
    }

    [JSInvokable("Placed")]
    public Task PlacedAsync(int x, int y, int width, int height)
    {
        return OnPlace.InvokeAsync(Inside(new FloatingBounds
        {
            X = x,
            Y = y,
            Width = width,
            Height = height,
        }));
    }

    [JSInvokable("AreaMeasured")]
    public Task AreaMeasuredAsync(int width, int height)
    {
        // A zero or negative measurement never replaces the last usable area and never reaches
        // OnAreaResize.
        if (width <= 0 || height <= 0)
            return Task.CompletedTask;
        _area = new() { Width = width, Height = height };
        return OnAreaResize.InvokeAsync(_area);
    }

    public async ValueTask DisposeAsync()
    {
        try
        {
            // The finally block releases the .NET reference even if detaching throws. _self stays
            // null when the import failed or no render ran.
            await _module.DisposeAsync("detach", _element);
        }
        finally
        {
            _self?.Dispose();
        }
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Attaching happens once, after the first render has given _element a value, and only when
        // the import reports success.
        if (!firstRender || !await _module.ImportAsync(Scripts))
            return;
        _self = DotNetObjectReference.Create(this);
        await _module.CallAsync("attach", _element, _self, Options);
    }

    private FloatingBounds Inside(FloatingBounds bounds)
    {
        var area = _area;
        if (area is null)
            return bounds;
        // The upper limit is 90% of the area but never below the minimum, so Clamp always gets a
        // valid range. Example: an area of 1000 by 100 and a request of 2000 by 200 give width 900
        // and height 120. X is then clamped to 0..100, and Y to 0, since max(100 − 120, 0) is 0.
        var width = Math.Clamp(
            bounds.Width, MinimumWidth, Greatest(area.Width, MinimumWidth));
        var height = Math.Clamp(
            bounds.Height, MinimumHeight, Greatest(area.Height, MinimumHeight));
        return new FloatingBounds
        {
            X = Math.Clamp(bounds.X, 0, Math.Max(area.Width - width, 0)),
            Y = Math.Clamp(bounds.Y, 0, Math.Max(area.Height - height, 0)),
            Width = width,
            Height = height,
        };
    }

    private static int Greatest(int length, int least)
    {
        return Math.Max(length * MaximumPercent / 100, least);
    }

    private Task PressAsync(KeyboardEventArgs args)
    {
        if (!args.AltKey || Bounds is not { } bounds)
            return Task.CompletedTask;
        var (right, down) = args.Key switch
        {
            "ArrowRight" => (Step, 0),
            "ArrowLeft" => (-Step, 0),
            "ArrowDown" => (0, Step),
            "ArrowUp" => (0, -Step),
            _ => (0, 0),
        };
        if (right == 0 && down == 0)
            return Task.CompletedTask;
        // With Shift, the step resizes the right or bottom edge and keeps X and Y. Without Shift,
        // it moves the window.
        var moved = args.ShiftKey
            ? bounds with { Width = bounds.Width + right, Height = bounds.Height + down }
            : bounds with { X = bounds.X + right, Y = bounds.Y + down };
        var placed = Inside(moved);
        // Record equality skips the callback when clamping undoes the step, as with Alt+ArrowLeft
        // at X 0.
        return placed == bounds ? Task.CompletedTask : OnPlace.InvokeAsync(placed);
    }
}

internal sealed record FloatingToolWindowOptions
{
    public required int MinimumWidth { get; init; }
    public required int MinimumHeight { get; init; }
    public required int MaximumPercent { get; init; }
}
