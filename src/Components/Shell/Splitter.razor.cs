using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;

namespace Jalronor.Sdk.Ui.Components.Shell;

/// <summary>
/// The draggable, keyboard-resizable handle between two panes.
/// </summary>
public sealed partial class Splitter : ComponentBase, IAsyncDisposable
{
    /// <summary>one arrow press, in pixels</summary>
    public const int Step = 16;

    /// <summary>the lazily-loaded interop module</summary>
    private const string TheModule = "./_content/Jalronor.Sdk.Ui/Components/Shell/Splitter.razor.js";

    /// <summary>
    /// The rendered separator · what the pointer handler is registered on.
    /// </summary>
    private ElementReference _element;

    private IJSObjectReference? _module;
    private DotNetObjectReference<Splitter>? _self;
    private bool _disposed;

    /// <summary>the options currently applied to the front half · compared after each render to know whether to push</summary>
    private SplitterOptions? _handed;

    /// <summary>the accessible name · overrides the localized default</summary>
    [Parameter]
    public string? Label { get; set; }

    /// <summary>whether the split runs left-to-right or top-to-bottom</summary>
    [Parameter]
    public SplitterOrientation Orientation { get; set; }

    /// <summary>which pane the handle sizes — across the orientation's axis, in the reading direction</summary>
    [Parameter]
    public SplitterSide Side { get; set; }

    /// <summary>whether the separator is hidden</summary>
    [Parameter]
    public bool Hidden { get; set; }

    /// <summary>the sized pane's size right now, in pixels</summary>
    [Parameter, EditorRequired]
    public required int Size { get; set; }

    /// <summary>the sized pane's smallest and largest size, and its double-click reset target</summary>
    [Parameter, EditorRequired]
    public required SplitterLimits Limits { get; set; }

    /// <summary>the id of the pane this handle sizes</summary>
    [Parameter, EditorRequired]
    public required string Controls { get; set; }

    /// <summary>the CSS length that pane is laid out with</summary>
    [Parameter, EditorRequired]
    public required string Variable { get; set; }

    /// <summary>the requested size after any clamping · the parent stores it and passes it back</summary>
    [Parameter]
    public EventCallback<int> OnResize { get; set; }

    /// <summary>the pane's real rendered size after a measure · see <c>AreaMeasured</c></summary>
    [Parameter]
    public EventCallback<int> OnAreaResize { get; set; }

    [Inject]
    private IStringLocalizer<Splitter> Text { get; set; } = default!;

    [Inject]
    private IJSRuntime Scripts { get; set; } = default!;

    private bool IsHorizontal => Orientation == SplitterOrientation.Horizontal;

    private bool IsAfter => Side == SplitterSide.After;

    private string AriaOrientation => IsHorizontal ? "horizontal" : "vertical";

    private string OrientationClass => IsHorizontal ? "splitter-horizontal" : "splitter-vertical";

    private string SideClass => IsAfter ? "splitter-after" : "splitter-before";

    /// <summary>computed on each read · compared with what was last handed over to decide whether to push</summary>
    private SplitterOptions Options => new()
    {
        Orientation = AriaOrientation,
        Side = IsAfter ? "after" : "before",
        Controls = Controls,
        Variable = Variable,
        Size = Size,
        Minimum = Limits.Minimum,
        Maximum = Limits.Greatest
    };

    /// <summary>the pane's rendered size, measured by the script · a size that is not positive is ignored</summary>
    [JSInvokable("AreaMeasured")]
    public Task AreaMeasuredAsync(int size) => size > 0 ? OnAreaResize.InvokeAsync(size) : Task.CompletedTask;

    /// <summary>a drag landed · a new size only, which the parent may still refuse to adopt</summary>
    [JSInvokable("Dragged")]
    public Task DraggedAsync(int size) => OnResize.InvokeAsync(Limits.Clamp(size));

    /// <summary>detaches the script from the element, then releases the reference it called back through</summary>
    public async ValueTask DisposeAsync()
    {
        // set first, so a first render still awaiting the import notices and lets go of the module
        // itself · _module is not yet assigned then, so the detach below cannot reach it
        _disposed = true;

        try
        {
            await ScriptModules.LetGoAsync(_module, "detach", _element);
        }
        finally
        {
            // in finally so the callback reference is released even when the detach call throws
            _self?.Dispose();
        }
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // read once, so the options attached and the ones remembered in _handed are the same value
        // · records compare by value, so a render with unchanged parameters pushes nothing
        SplitterOptions options = Options;

        if (firstRender)
        {
            IJSObjectReference imported =
                await Scripts.InvokeAsync<IJSObjectReference>("import", TheModule);

            // the component was disposed while the import was pending · nothing was attached, so
            // the module is only let go, and no object reference is created
            if (_disposed)
            {
                await ScriptModules.LetGoAsync(imported, null);
                return;
            }

            _module = imported;
            _self = DotNetObjectReference.Create(this);
            _handed = options;

            await _module.InvokeVoidAsync("attach", _element, _self, options);
        }
        else if (_module is not null && options != _handed)
        {
            _handed = options;

            await _module.InvokeVoidAsync("update", _element, options);
        }
    }

    private Task PressAsync(KeyboardEventArgs args)
    {
        // the signed step · a pane after the handle shrinks as the handle moves forward
        int away = IsAfter ? -Step : +Step;

        // with Step 16, a horizontal split, the pane after the handle and Size 200, ArrowDown asks
        // for 184 · arrows on the other axis fall through to null and report nothing
        int? requested = args.Key switch
        {
            "ArrowRight" when !IsHorizontal => Size + away,
            "ArrowLeft" when !IsHorizontal => Size - away,
            "ArrowDown" when IsHorizontal => Size + away,
            "ArrowUp" when IsHorizontal => Size - away,

            "Home" => Limits.Minimum,
            "End" => Limits.Greatest,
            "Enter" => Limits.Default,

            _ => null
        };

        return requested is { } size
            ? HoldOnTo(size)
            : Task.CompletedTask;

        // `Size` as handed by the caller, so the guard below compares against what we actually reported
        Task HoldOnTo(int size)
        {
            // with Minimum 120 and Maximum 80, Greatest is 120, so every request clamps to 120
            int clamped = Limits.Clamp(size);

            // Enter re-states the current size when it already holds the limits' default — the press still happened
            return clamped == Size && args.Key != "Enter"
                ? Task.CompletedTask
                : OnResize.InvokeAsync(clamped);
        }
    }

    /// <summary>
    /// Default is clamped too, so one outside the limits lands on the nearer bound · unlike the
    /// arrow keys, Home and End, a double-click always reports, even when the size is unchanged
    /// </summary>
    private Task ResetAsync() => OnResize.InvokeAsync(Limits.Clamp(Limits.Default));
}
