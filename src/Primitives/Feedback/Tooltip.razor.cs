using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Jalronor.Sdk.Ui.Primitives.Feedback;

/// <summary>
/// A line of words shown while resting on something that has no words of its own.
/// </summary>
/// <remarks>
/// Two ways of being used. Set around one element it makes that element its anchor and
/// ignores <see cref="Anchor"/>. Or opened on its own with no element around it, which
/// is how a menu holds one for an option under the pointer: the words then hang from
/// whichever element <see cref="Anchor"/> names and are drawn on the top layer, out of
/// the way of anything the menu's own box would otherwise clip them against.
/// </remarks>
public sealed partial class Tooltip : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// How long the pointer rests before the words appear, so that passing over
    /// something does not flash them.
    /// </summary>
    internal static readonly TimeSpan TheMoment = TimeSpan.FromMilliseconds(500);

    internal const string TheModule = "./_content/Jalronor.Sdk.Ui/Primitives/Feedback/Tooltip.razor.js";

    /// <summary>
    /// The box's id, handed to the target as the id that describes it while the words are shown.
    /// </summary>
    private readonly string _id = $"tooltip-{Guid.NewGuid():N}";

    private readonly ScriptModule _module = new() { Path = TheModule };

    private CancellationTokenSource? _waiting;

    private bool _shown;

    private bool _byFocus;

    private bool _pressed;

    private bool _yielded;

    private bool _laid;

    private string? _from;

    /// <summary>
    /// Starts set so the first render is not held back.
    /// </summary>
    private bool _given = true;

    /// <summary>
    /// What was shown, and how, when the box was last drawn.
    /// </summary>
    private (bool shown, bool byFocus) _drawn;

    private ElementReference _anchor;

    private ElementReference _box;

    [Parameter]
    [EditorRequired]
    public required string Text { get; set; }

    /// <summary>
    /// The keys that invoke what the target does, where it has any, to be read at the
    /// same moment as the words rather than found out later in the menu.
    /// </summary>
    [Parameter]
    public string? Shortcut { get; set; }

    /// <summary>
    /// What the words mean, for the levels that have enough to say that the short
    /// words alone are not.
    /// </summary>
    [Parameter]
    public string? Detail { get; set; }

    /// <summary>
    /// Where the words sit against what they name.
    /// </summary>
    [Parameter]
    public TooltipPlacement Placement { get; set; }

    /// <summary>
    /// Drawn on the top layer and placed by script even when set around its target.
    /// </summary>
    [Parameter]
    public bool Floating { get; set; }

    [Parameter]
    public RenderFragment<TooltipTarget>? ChildContent { get; set; }

    /// <summary>
    /// The id of the element to hang the words from, when nothing is set around.
    /// </summary>
    [Parameter]
    public string? Anchor { get; set; }

    internal string Id => _id;

    /// <summary>
    /// The tooltip this one sits within, which gives way while this one is rested on.
    /// </summary>
    [CascadingParameter]
    private Tooltip? Around { get; set; }

    [Inject]
    private TimeProvider Clock { get; set; } = null!;

    [Inject]
    private IJSRuntime Script { get; set; } = null!;

    private bool Named => ChildContent is null;

    /// <summary>
    /// Whether there are words to be seen at all: held here while the element around
    /// it rests, and by whoever passed the name across on its own.
    /// </summary>
    private bool Shown => Named ? Anchor is not null : _shown;

    private bool Floats => Floating || Named;

    private string Classes => _byFocus
        ? Where + " tooltip-by-focus"
        : Where;

    private string Where => Floats
        ? "tooltip-floating"
        : Placement switch
        {
            TooltipPlacement.BelowEnd => "tooltip-below-end",
            TooltipPlacement.Right => "tooltip-right",
            TooltipPlacement.Left => "tooltip-left",
            _ => "tooltip-below"
        };

    public async ValueTask DisposeAsync()
    {
        // A pending Rest is cancelled, so it cannot mark the words shown after disposal.
        Cancel();

        await _module.DisposeAsync();
    }

    protected override void OnParametersSet()
    {
        _given = true;
    }

    /// <summary>
    /// Every event handled here asks for a render. Only new parameters, or a change in what is
    /// shown, lets one through.
    /// </summary>
    protected override bool ShouldRender()
    {
        var drawn = (_shown, _byFocus);

        if (!_given && drawn == _drawn)
        {
            return false;
        }

        _given = false;
        _drawn = drawn;

        return true;
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Only a floating box needs placing, and only once for each anchor it hangs
        // from.
        if (firstRender)
        {
            // The first render does not pass through ShouldRender. The state it drew is recorded
            // here so the next event is held back unless something moved.
            _given = false;
            _drawn = (_shown, _byFocus);
        }

        // What was placed is forgotten, so the next showing is placed again.
        if (!Shown || !Floats)
        {
            _laid = false;
            _from = null;

            return;
        }

        string? from = Named ? Anchor : null;

        if (_laid && string.Equals(_from, from, StringComparison.Ordinal))
        {
            return;
        }

        // Marked before the awaits, so a render that comes while the module loads does not place
        // the box a second time.
        _laid = true;
        _from = from;

        if (await _module.ImportAsync(Script))
        {
            // The script is given the element itself when set around, or the id string when named.
            object anchor = from is null ? _anchor : from;

            await _module.CallAsync("place", _box, anchor, PlacementName);
        }
    }

    private string PlacementName => Placement switch
    {
        TooltipPlacement.BelowEnd => "below-end",
        TooltipPlacement.Right => "right",
        TooltipPlacement.Left => "left",
        _ => "below"
    };

    /// <summary>
    /// Shows the words once the pointer has rested for a moment, after making the
    /// tooltip around this one give way.
    /// </summary>
    private async Task Rest()
    {
        // The tooltip around gives way on every entry, even when this one goes no further.
        Around?.Yield();

        // Having given way, this one waits to be handed the words back. Words already shown by the
        // pointer need no second wait. Words shown by focus start the wait and are then held as
        // shown by the pointer.
        if (_yielded || (_shown && !_byFocus))
        {
            return;
        }

        // Any earlier wait is dropped, so two waits cannot both show the words.
        Cancel();

        _waiting = new CancellationTokenSource();

        try
        {
            // Waits on the injected clock, so a substitute TimeProvider decides when the moment
            // has passed.
            await Task.Delay(TheMoment, Clock, _waiting.Token);
        }
        catch (OperationCanceledException)
        {
            // Left again before the words were due.
            return;
        }

        _shown = true;
        _byFocus = false;

        // Goes through InvokeAsync, since what runs after the delay need not be on the renderer's
        // context.
        await InvokeAsync(StateHasChanged);
    }

    private Task Depart()
    {
        Hide();

        // Leaving hands the words back to the tooltip around this one, if any.
        _yielded = false;

        return Around?.Reclaim() ?? Task.CompletedTask;
    }

    private void Yield()
    {
        _yielded = true;
        Hide();

        // Drawn again at once, since no event of its own tells this one it has given
        // way.
        StateHasChanged();
    }

    private Task Reclaim()
    {
        _yielded = false;

        // Waits the whole moment again before the outer words come back.
        return Rest();
    }

    private void Reach()
    {
        // After a press, the focus that follows shows nothing. Words already shown by the pointer
        // stay marked as shown by it.
        if (_pressed || _shown)
        {
            return;
        }

        // Focus shows the words at once, without the rest the pointer waits for.
        _shown = true;
        _byFocus = true;
    }

    private void Press()
    {
        // A press hides the words, and the focus that comes with it does not show them
        // again.
        _pressed = true;

        Hide();
    }

    private void Leave()
    {
        _pressed = false;
        Hide();
    }

    private void Key(KeyboardEventArgs key)
    {
        // Any key ends the press, so focus moved by the keyboard afterwards shows the words again.
        _pressed = false;

        if (key.Key == "Escape")
        {
            Hide();
        }
    }

    private void Hide()
    {
        Cancel();

        _shown = false;
        _byFocus = false;
    }

    private void Cancel()
    {
        // Cancelled before it is disposed, since cancelling a disposed source throws.
        _waiting?.Cancel();
        _waiting?.Dispose();
        _waiting = null;
    }
}
