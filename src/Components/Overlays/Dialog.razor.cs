namespace Jalronor.Sdk.Ui.Components.Overlays;

using System.Globalization;
using Composition;
using Components.Shell;
using Jalronor.Sdk.Ui.Primitives.Actions;
using Jalronor.Sdk.Ui.Primitives.Feedback;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;

/// <summary>
/// A dialog — a modal box that sits above the page and takes the focus until it is answered.
/// </summary>
/// <remarks>
/// Put whatever it needs in <see cref="ChildContent"/>, and the commands that answer it in <see cref="Buttons"/>. <c>Escape</c> answers it through <see cref="OnCancel"/>, and so does a click outside it while <see cref="CancelledByAClickOutside"/> is set.
///
/// <para>Set <see cref="SizeKey"/> to let the user resize it, down to <see cref="MinimumWidth"/> and <see cref="MinimumHeight"/>; the size is kept under that key for the next time the dialog is shown.</para>
/// </remarks>
public sealed class Dialog : ComponentBase, IAsyncDisposable
{
    // The distance a keystroke takes the dialog across and down.
    public const int Step = 16;
    internal const string TheModule = "./_content/Jalronor.Sdk.Ui/Components/Overlays/Dialog.js";

    internal static readonly TimeSpan TheFrame = TimeSpan.FromMilliseconds(16); // a frame of 60Hz, the step the browser draws things at
    internal static readonly TimeSpan TheWaitForTheSize = TimeSpan.FromMilliseconds(100); // how long the dialog stays hidden waiting for a kept size before it is shown anyway

    private readonly string _id = "dialog-" + Guid.NewGuid().ToString("N");
    private ElementReference _panel;
    private IJSObjectReference? _module;
    private DotNetObjectReference<Dialog>? _self;

    /// <summary>The panel the grips are attached to; null while none is.</summary>
    private ElementReference? _attached;

    /// <summary>The smallest size the board was last asked to allow, so that a change of minimum needs no round trip when nothing has changed.</summary>
    private (int Width, int Height) _least;

    /// <summary>
    /// The space the dialog may grow to, as last measured; null until it has been. While it is not null, the dialog is kept inside it by <see cref="Fitted"/>.
    /// </summary>
    private (int Width, int Height)? _window;
    /// <summary>The size the panel is drawn at by hand; null to leave it shaped by its own contents.</summary>
    private DialogSize? _size;

    /// <summary>
    /// Whether a size has been arrived at since the dialog opened — dragged, typed, or restored — so that a size read back late does not overwrite it.
    /// </summary>
    private bool _sizedSinceOpened;

    /// <summary>
    /// The timer waiting out a frame before the dialog is redrawn; null whenever none is waiting.
    /// </summary>
    private System.Threading.ITimer? _redraw;

    /// <summary>The timer that shows the dialog anyway if its kept size takes too long to read.</summary>
    private System.Threading.ITimer? _reading;

    private bool _held;
    private bool _disposed;
    private Task _keeping = Task.CompletedTask;

    /// <summary>The headline, also this section's Aria label.</summary>
    [Parameter, EditorRequired] public required string Title { get; set; }
    [Parameter] public RenderFragment? ChildContent { get; set; }
    /// <summary>
    /// The commands the dialog ends with.
    /// </summary>
    [Parameter] public RenderFragment? Buttons { get; set; }

    /// <summary>Anything that belongs at the footer's start rather than its end.</summary>
    [Parameter] public RenderFragment? FooterStart { get; set; }

    /// <summary>
    /// The width the dialog is asked to fit, as a CSS length.
    /// </summary>
    [Parameter] public string? Width { get; set; }
    /// <summary>
    /// Whether the dialog is styled as sectioned.
    /// </summary>
    [Parameter] public bool Sectioned { get; set; }
    /// <summary>
    /// Whether an answer is on its way, shown by a loader beside the commands.
    /// </summary>
    [Parameter] public bool Busy { get; set; }

    /// <summary>A help command at the footer's start; fires when it is clicked.</summary>
    [Parameter]
    public EventCallback OnHelp { get; set; }

    /// <summary>Fires when the dialog is submitted.</summary>
    [Parameter] public EventCallback OnSubmit { get; set; }
    /// <summary>Fires when the dialog is dismissed without submitting: <kbd>Escape</kbd> pressed inside it, or a click outside it — the latter only while <see cref="CancelledByAClickOutside">CancelledByAClickOutside</see> is on.</summary>
    [Parameter] public EventCallback OnCancel { get; set; }

    /// <summary>
    /// Whether a click on the screen around the dialog answers it the same way <kbd>Escape</kbd> does.
    /// </summary>
    [Parameter] public bool CancelledByAClickOutside { get; set; }

    /// <summary>
    /// Fires once, after the dialog has first been rendered and handed to its script: the place to put the focus somewhere.
    /// </summary>
    [Parameter] public EventCallback OnHeld { get; set; }

    /// <summary>
    /// The name the size the user gives the dialog is kept under; setting it is what makes the dialog resizable. Give each distinct dialog its own, or they will share the same size.
    /// </summary>
    [Parameter] public string? SizeKey { get; set; }

    /// <summary>The narrowest it may be dragged down to, in pixels.</summary>
    [Parameter] public int MinimumWidth { get; set; }

    /// <summary>The shortest it may be dragged down to, in pixels.</summary>
    [Parameter] public int MinimumHeight { get; set; }

    [Inject] private IJSRuntime Script { get; set; } = null!;
    [Inject] private IDialogSizes Sizes { get; set; } = null!; // Where the size a dialog is given by hand is kept between showings.
    [Inject] private TimeProvider Clock { get; set; } = null!;
    [Inject] private IStringLocalizer<Dialog> Text { get; set; } = null!;

    /// <summary>Whether there is a size to keep, and so grips for the user to resize the dialog with.</summary>
    private bool Resizable => !string.IsNullOrWhiteSpace(SizeKey);

    /// <summary>
    /// Whether the dialog has anything to show in a footer: commands, something at its start, a help command, or a loader.
    /// </summary>
    private bool HasAFooter => Buttons != null || FooterStart != null || OnHelp.HasDelegate || Busy;

    private string TitleId => _id + "-title";

    private string Classes => Words.Join("dialog", Sectioned ? "dialog-sectioned" : null, Resizable ? "dialog-resizable" : null);

    /// <summary>The size the panel is actually drawn at: the one asked for, fitted to what the dialog allows; null where none has been asked for at all.</summary>
    private DialogSize? Shown => _size is { } size ? Fitted(size) : null;

    private string? Style
    {
        get
        {
            var parts = new List<string>();
            if (Resizable)
            {
                // The minimum is passed as custom properties for the stylesheet to use.
                parts.Add(string.Create(CultureInfo.InvariantCulture, $"--dialog-minimum-width: {MinimumWidth}px; --dialog-minimum-height: {MinimumHeight}px"));
            }

            if (Shown is { } size)
            {
                parts.Add(string.Create(CultureInfo.InvariantCulture, $"width: {size.Width}px; height: {size.Height}px"));
            }
            else if (Width is not null)
            {
                // Width is a CSS length passed through as given. It applies only while no size has
                // been set by hand.
                parts.Add($"width: {Width}");
            }

            // While hidden, the dialog is still rendered and laid out, unlike display:none, so the
            // panel keeps its element reference and space, but it is not visible.
            if (!_ready)
            {
                parts.Add("visibility: hidden");
            }

            return parts.Count > 0 ? string.Join("; ", parts) : null;
        }
    }

    public ValueTask FocusAsync() => _panel.FocusAsync();

    /// <summary>Whether the dialog may be seen; false while a kept size is still being read.</summary>
    private bool _ready = true;

    // Called by the script when the dialog is to be submitted.
    [JSInvokable("Submit")]
    public Task SubmitAsync() => InvokeAsync(() => OnSubmit.InvokeAsync());

    // Called by the board as a mouse lets go of a dragged edge with the size it has reached.
    [JSInvokable("Resized")]
    public Task ResizedAsync(int width, int height) => InvokeAsync(() => Resize(new DialogSize { Width = width, Height = height }));

    // Called by the grip's own double-click.
    [JSInvokable("Restored")]
    public Task RestoredAsync() => InvokeAsync(() =>
    {
        if (!Resizable)
        {
            return;
        }

        _sizedSinceOpened = true;
        // Clearing _size hands the panel back to its content size. The stored size is forgotten
        // even when none was set in this showing, because one may remain from an earlier showing.
        if (_size is not null)
        {
            _size = null;
            StateHasChanged();
        }

        var key = SizeKey!;
        Keep(() => Sizes.ForgetAsync(key));
    });

    // Called by the board whenever the space the dialog may grow to has changed: at first, and then on every resize.
    [JSInvokable("WindowMeasured")]
    public Task WindowMeasuredAsync(int width, int height) => InvokeAsync(() =>
    {
        // A repeat of the last measurement is dropped, so it neither schedules a redraw nor
        // replaces the window.
        if (_window is ({ } measuredWidth, { } measuredHeight) && measuredWidth == width && measuredHeight == height)
        {
            return;
        }

        _window = (width, height);
        // A new measurement is always recorded first, so the next render fits to it even when no
        // redraw is scheduled here. With no hand-set size, the panel follows its content and needs
        // no fitting.
        if (_size is null || _redraw is not null || _disposed) // Only a size set by hand needs fitting to the new window; a redraw already waiting, or a dialog already gone, covers this one too
        {
            return;
        }

        // Wait out a frame before redrawing, so that a run of measurements is drawn once.
        _redraw = Clock.CreateTimer(state => _ = InvokeAsync(Redraw), null, TheFrame, Timeout.InfiniteTimeSpan);
    });

    public async ValueTask DisposeAsync()
    {
        // This flag is set first, so that timer callbacks and pending reads already queued through
        // InvokeAsync find the dialog gone and neither render nor resize it.
        _disposed = true;
        _redraw?.Dispose();
        _redraw = null;
        _reading?.Dispose();
        _reading = null;

        try
        {
            if (_module is null)
            {
                return; // This dialog never loaded its script, so there is nothing to let go of.
            }

            if (_attached is { } panel)
            {
                // The grips are detached before the module is let go, so the script stops calling
                // back into an object reference that is about to be disposed.
                await ScriptModules.ReleaseAsync(_module, "detach", panel);
            }

            await ScriptModules.LetGoAsync(_module, _held ? "release" : null, _id);
        }
        finally
        {
            _module = null;
            // The object reference is disposed last, even when releasing the module throws, so the
            // script can no longer call into this dialog.
            _self?.Dispose();
        }
    }

    protected override Task OnInitializedAsync()
    {
        if (!Resizable) // Without a key there is no kept size to read.
        {
            return Task.CompletedTask;
        }

        ValueTask<DialogSize> reading;
        try
        {
            reading = Sizes.ReadAsync(SizeKey!);
        }
        catch (Exception)
        {
            // If the keeper throws synchronously, the dialog is left ready and at its content
            // size, instead of failing to initialise.
            return Task.CompletedTask; // Without a readable size the dialog keeps the one its content gives it.
        }

        // A keeper that answers synchronously has its size taken before the first render, so the
        // dialog is never hidden and never drawn at the wrong size first.
        if (reading.IsCompleted)
        {
            return TakeTheSizeReadAsync(reading); // Already read, so taken before the first render
        }

        // While the read is still pending, the dialog stays hidden for at most TheWaitForTheSize,
        // so it does not flash at its content size and then jump to the kept one. Show runs on
        // whichever comes first, the read or the timer, and is harmless to run twice.
        _ready = false; // Hidden until the size has been read, or until waiting for it has been given up on.
        _reading = Clock.CreateTimer(state => _ = InvokeAsync(Show), null, TheWaitForTheSize, Timeout.InfiniteTimeSpan);
        // The read is not awaited here, so the first render is not held up. It completes through
        // InvokeAsync and checks _disposed itself.
        _ = WaitForTheSizeAsync(reading);
        return Task.CompletedTask;
    }

    private async Task TakeTheSizeReadAsync(ValueTask<DialogSize> reading)
    {
        try
        {
            _size = await reading;
        }
        catch (Exception)
        {
            // A size that cannot be read leaves the dialog at the one its content gives it.
        }
    }

    private async Task WaitForTheSizeAsync(ValueTask<DialogSize> reading)
    {
        DialogSize? read = null;
        try
        {
            read = await reading;
        }
        catch (Exception)
        {
            // A size that cannot be read leaves the dialog at the one its content gives it.
        }

        await InvokeAsync(() =>
        {
            if (_disposed)
            {
                return;
            }

            // A size the user has set meanwhile wins over the one read.
            if (!_sizedSinceOpened && read is not null)
            {
                _size = read;
            }

            Show();
            // Show does nothing once the timer has already revealed the dialog, so this render is
            // what draws a size that arrives after the reveal.
            StateHasChanged();
        });
    }

    /// <summary>Stops waiting for a kept size and lets the dialog be seen.</summary>
    private void Show()
    {
        _reading?.Dispose();
        _reading = null;

        // The timer is cleared even when the dialog is already shown, so the timer never outlives
        // the read that beat it.
        if (_ready || _disposed)
        {
            return;
        }

        _ready = true;
        StateHasChanged();
    }

    /// <summary>Redraws the dialog once the frame waited out after a window measurement has passed.</summary>
    private void Redraw()
    {
        _redraw?.Dispose();
        _redraw = null;

        if (!_disposed)
        {
            StateHasChanged();
        }
    }

    /// <summary>Writes to the keeper once the previous write has come back, so that writes land in the order they were made. The previous write is waited for but whatever it did is not looked at, so that a failure does not keep the next one from happening.</summary>
    private void Keep(Func<ValueTask> write)
    {
        // Each write is chained onto the last, so a quick run of resizes reaches the keeper one at
        // a time. Each handler captures its own key and size, so a later change of SizeKey does
        // not redirect a write already queued.
        _keeping = KeepAfterAsync(_keeping, write);
    }

    private static async Task KeepAfterAsync(Task before, Func<ValueTask> write)
    {
        // Task.WhenAny on the one earlier write waits for it to finish without rethrowing its
        // fault, so a failed write never stops the next one. Writes still land in the order they
        // were made.
        await Task.WhenAny(before);
        try
        {
            await write();
        }
        catch (Exception)
        {
            // A size that cannot be kept is not worth an error.
        }
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Nothing is attached while the dialog is hidden. The first render that finds it ready
        // goes on to import the script and hold the panel, so OnHeld fires only once the dialog
        // can be seen.
        if (!_ready || _disposed)
        {
            return;
        }

        if (_module is null)
        {
            var module = await Script.InvokeAsync<IJSObjectReference>("import", TheModule);
            // The dialog may have been disposed while the import was awaited. The module is then
            // released here, because DisposeAsync has already seen _module as null and let nothing
            // go.
            if (_disposed) // Left while the script was loading.
            {
                await ScriptModules.LetGoAsync(module, null);
                return;
            }

            _module = module;
        }

        _self ??= DotNetObjectReference.Create(this);

        await KeepTheGripsAsync(_module, _self);
        // Left while the grips were being attached, so the module is let go already.
        if (_disposed)
        {
            return;
        }

        // _held is set before the awaited call, so a render that re-enters during the await does
        // not hold the panel a second time. DisposeAsync uses the flag to decide whether "release"
        // is owed.
        if (!_held)
        {
            _held = true;
            await _module.InvokeVoidAsync("hold", _panel, _id, _self, null);
            await OnHeld.InvokeAsync();
        }
    }

    // Attaches the grips to the panel while the dialog is resizable, detaches them from the one they were on when that changes, and passes on a changed minimum.
    private async Task KeepTheGripsAsync(IJSObjectReference module, DotNetObjectReference<Dialog> self)
    {
        var drawn = Resizable ? _panel : (ElementReference?)null;

        // The element reference ids are compared, so the grips are detached and attached again
        // only when resizability is switched on or off, or when the panel element itself is
        // replaced. A plain re-render does neither.
        if (drawn?.Id != _attached?.Id)
        {
            if (_attached is { } gone)
            {
                await module.InvokeVoidAsync("detach", gone);
            }

            _attached = drawn;

            if (drawn is { } shown)
            {
                // The minimum handed to "attach" is recorded here, so the branch below sends
                // "configure" only when it actually changes.
                _least = (MinimumWidth, MinimumHeight);
                var measured = await module.InvokeAsync<int[]?>("attach", shown, self, MinimumWidth, MinimumHeight, DialogSizing.MaximumPercent);
                if (measured is { Length: 2 })
                {
                    _window = (measured[0], measured[1]);
                    if (_size is not null)
                    {
                        // The measured window can shrink a hand-set size through Fitted, and that
                        // only takes effect on another render.
                        StateHasChanged(); // In case the size set by hand won't fit the window
                    }
                }
            }
        }
        else if (_attached is { } panel)
        {
            var (leastWidth, leastHeight) = _least;
            if (leastWidth != MinimumWidth || leastHeight != MinimumHeight)
            {
                _least = (MinimumWidth, MinimumHeight);
                await module.InvokeVoidAsync("configure", panel, MinimumWidth, MinimumHeight);
            }
        }
    }

    private async Task PressAsync(KeyboardEventArgs pressed)
    {
        if (pressed.Key == "Escape")
        {
            await OnCancel.InvokeAsync();
            return;
        }

        // Escape always cancels. Resizing by keyboard requires Alt+Shift exactly, with neither
        // Ctrl nor Meta held, and only applies to a resizable dialog.
        if (!Resizable || !pressed.AltKey || !pressed.ShiftKey || pressed.CtrlKey || pressed.MetaKey)
        {
            return;
        }

        var (across, down) = pressed.Key switch
        {
            "ArrowRight" => (Step, 0),
            "ArrowLeft" => (-Step, 0),
            "ArrowDown" => (0, Step),
            "ArrowUp" => (0, -Step),
            _ => (0, 0),
        };
        if (across == 0 && down == 0)
        {
            return; // Not an arrow, so nothing to resize by.
        }

        // With no hand-set size yet, the panel's current drawn size is the starting point. So the
        // first Alt+Shift+Right on a 400×300 panel asks for 416×300, before fitting.
        var current = Shown ?? await DrawnAsync();
        Resize(new DialogSize { Width = current.Width + across, Height = current.Height + down });
    }

    /// <summary>What the panel currently measures, for the first arrow pressed while no size has been set by hand — otherwise <see cref="Shown">Shown</see> would not have been null.</summary>
    private async Task<DialogSize> DrawnAsync()
    {
        var drawn = _module is null ? null : await _module.InvokeAsync<int[]?>("measure", _panel);
        // If there is no script or no measurement, this falls back to the minimum, so a keystroke
        // still yields a size that Fitted accepts.
        return drawn is { Length: 2 } ? new DialogSize { Width = drawn[0], Height = drawn[1] } : new DialogSize { Width = MinimumWidth, Height = MinimumHeight };
    }

    // Sets the size asked for, fitted to what the dialog allows, and keeps it under SizeKey. A dialog that keeps no size is not resized.
    private void Resize(DialogSize asked)
    {
        if (!Resizable)
        {
            return;
        }

        // Fitting happens before storing, so the kept size is already within the minimum and the
        // known window. A drag that lets go at 100 px wide with a MinimumWidth of 200 is kept at
        // 200.
        var size = Fitted(asked);
        _size = size;
        _sizedSinceOpened = true; // A size read back late must not overwrite this one
        StateHasChanged();
        var key = SizeKey!;
        Keep(() => Sizes.KeepAsync(key, size));
    }

    /// <summary>What the panel may be given: the size asked for, kept within the minimum and, once it is known, the window.</summary>
    private DialogSize Fitted(DialogSize size) => DialogSizing.Fitted(size, MinimumWidth, MinimumHeight, _window);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "dialog-backdrop");
        builder.AddAttribute(2, "onkeydown", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.KeyboardEventArgs>(this, PressAsync));
        // Key presses stop here, so Escape and the resize shortcuts are not also handled by the
        // page beneath the modal.
        builder.AddEventStopPropagationAttribute(3, "onkeydown", true);
        if (CancelledByAClickOutside)
        {
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "dialog-scrim");
            builder.AddAttribute(7, "aria-hidden", "true");
            // The scrim only exists while CancelledByAClickOutside is on. Clicks on the panel
            // itself never reach it.
            builder.AddAttribute(8, "onclick", OnCancel);
            builder.CloseElement();
        }

        builder.OpenElement(10, "section");
        builder.AddAttribute(11, "id", _id);
        builder.AddAttribute(12, "class", Classes);
        builder.AddAttribute(13, "style", Style);
        builder.AddAttribute(14, "role", "dialog");
        builder.AddAttribute(15, "aria-modal", "true");
        builder.AddAttribute(16, "aria-labelledby", TitleId);
        builder.AddAttribute(17, "tabindex", "-1");
        // _panel is valid only after the first render. Every use of it is in OnAfterRenderAsync or
        // in later event handlers.
        builder.AddElementReferenceCapture(19, element => { _panel = element; });
        builder.OpenElement(20, "header");
        builder.AddAttribute(21, "class", "dialog-header");
        builder.OpenElement(23, "h2");
        builder.AddAttribute(24, "class", "dialog-title");
        builder.AddAttribute(25, "id", TitleId);
        builder.AddContent(27, Title);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(28, "\n        ");
        builder.OpenElement(29, "div");
        builder.AddAttribute(30, "class", "dialog-content");
        builder.OpenComponent<CascadingValue<OnTheHeader>>(32);
        // Content inside the dialog is told that it sits in a window rather than a page header.
        // IsFixed holds because this value never changes.
        builder.AddComponentParameter(33, "Value", OnTheHeader.Window);
        builder.AddComponentParameter(34, "IsFixed", true);
        builder.AddComponentParameter(35, "ChildContent", (RenderFragment)(content =>
        {
            content.AddContent(36, ChildContent);
        }));
        builder.CloseComponent();
        builder.CloseElement();
        if (HasAFooter)
        {
            builder.OpenElement(37, "footer");
            builder.AddAttribute(38, "class", "dialog-footer");
            if (OnHelp.HasDelegate || FooterStart != null)
            {
                builder.OpenElement(40, "div");
                builder.AddAttribute(41, "class", "dialog-footer-start");
                if (OnHelp.HasDelegate)
                {
                    builder.OpenComponent<Jalronor.Sdk.Ui.Primitives.Actions.Help>(43);
                    builder.AddComponentParameter(44, "Label", (string?)(Text["Dialog_Help"]));
                    builder.AddComponentParameter(45, "OnClick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, OnHelp));
                    builder.CloseComponent();
                }
                builder.OpenComponent<CascadingValue<OnTheHeader>>(46);
                builder.AddComponentParameter(47, "Value", OnTheHeader.Window);
                builder.AddComponentParameter(48, "IsFixed", true);
                builder.AddComponentParameter(49, "ChildContent", (RenderFragment)(content =>
                {
                    content.AddContent(50, FooterStart);
                }));
                builder.CloseComponent();
                builder.CloseElement();
            }
            builder.OpenElement(51, "div");
            builder.AddAttribute(52, "class", "dialog-footer-end");
            if (Busy)
            {
                builder.OpenComponent<Jalronor.Sdk.Ui.Primitives.Feedback.Loader>(54);
                builder.CloseComponent();
            }
            builder.OpenComponent<CascadingValue<OnTheHeader>>(55);
            builder.AddComponentParameter(56, "Value", OnTheHeader.Window);
            builder.AddComponentParameter(57, "IsFixed", true);
            builder.AddComponentParameter(58, "ChildContent", (RenderFragment)(content =>
            {
                content.AddContent(59, Buttons);
            }));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
        }
        if (Resizable)
        {
            var restoreSizeHint = Text["Dialog_RestoreSizeHint"].Value;
            builder.OpenElement(60, "span");
            builder.AddAttribute(61, "class", "dialog-grip dialog-grip-e");
            builder.AddAttribute(62, "data-edge", "e");
            builder.AddAttribute(63, "role", "separator");
            builder.AddAttribute(64, "aria-orientation", "vertical");
            builder.AddAttribute(65, "aria-controls", _id);
            builder.AddAttribute(66, "aria-label", Text["Dialog_ResizeWidth"]);
            builder.AddAttribute(67, "title", restoreSizeHint);
            builder.AddAttribute(68, "aria-description", restoreSizeHint);
            builder.CloseElement();
            builder.AddMarkupContent(70, "\n            ");
            builder.OpenElement(71, "span");
            builder.AddAttribute(72, "class", "dialog-grip dialog-grip-s");
            builder.AddAttribute(73, "data-edge", "s");
            builder.AddAttribute(74, "role", "separator");
            builder.AddAttribute(75, "aria-orientation", "horizontal");
            builder.AddAttribute(76, "aria-controls", _id);
            builder.AddAttribute(77, "aria-label", Text["Dialog_ResizeHeight"]);
            builder.AddAttribute(78, "title", restoreSizeHint);
            builder.AddAttribute(79, "aria-description", restoreSizeHint);
            builder.CloseElement();
            builder.AddMarkupContent(81, "\n            ");
            builder.OpenElement(82, "span");
            builder.AddAttribute(83, "class", "dialog-grip dialog-grip-se");
            builder.AddAttribute(84, "data-edge", "se");
            builder.AddAttribute(85, "role", "separator");
            builder.AddAttribute(86, "aria-controls", _id);
            builder.AddAttribute(87, "aria-label", Text["Dialog_Resize"]);
            builder.AddAttribute(88, "title", restoreSizeHint);
            builder.AddAttribute(89, "aria-description", restoreSizeHint);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }
}
