using Jalronor.Sdk.Ui.Primitives.Feedback;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Jalronor.Sdk.Ui.Components.Feedback;

/// <summary>
/// The stack of what a shell's notifications are queued to say when a host has no
/// stack bar of its own. Composes them, and takes those of the host as
/// given to it — before ahead of its own, after behind them — and tells each
/// notification's close and expanded against whichever stack it rides in.
/// </summary>
/// <remarks>
/// Three lines, the stacked form. Finding the shell's is the shell's; this is not a
/// shell, and an application with more than one surface of notifications lays it
/// where it goes.
///
/// Only one renders notifications. Two drawing them at once have two sets of the same
/// success going out at once, and the reader hears it twice: the others are settled
/// where one has been found already, which is the same answer to the same demand.
///
/// ORDER. The host's items order themselves; these ride oldest first and the next
/// stack's after them, or they would reorder beside the host's.
///
/// A pane cannot take notifications of its own — it cannot answer an assistive client's
/// demand for an immediate announcement, and a person absorbed in a document misses a
/// message that lives in a surface they are not watching — so it hands them
/// to the shell, one stack ordering them the way the other surfaces do.
/// </remarks>
public sealed partial class NotificationArea : ComponentBase, IDisposable
{
    /// <summary>
    /// Compared by reference, so a new list counts as a change even when its items are equal. The
    /// centre hands back the same cached list until something changes, so an unchanged centre with
    /// no host items sets nothing new.
    /// </summary>
    private readonly ObservedState<IReadOnlyList<NotificationItem>> _shown = new(
        [],
        ReferenceEqualityComparer.Instance);
    private readonly HashSet<string> _others = new(StringComparer.Ordinal);

    // Null until the first parameters, so those are never taken for the ones already read: the
    // defaults of Before and After are the same empty instance.
    private IReadOnlyList<NotificationItem>? _before;
    private IReadOnlyList<NotificationItem> _after = [];
    private bool _set;
    private bool _aboveStatusBar;
    private string? _focusFallback;
    private bool _redraw;

    /// <summary>The host's notifications before this area's own, oldest first.</summary>
    [Parameter]
    public IReadOnlyList<NotificationItem> Before { get; set; } = [];

    /// <summary>The host's notifications after this area's own, newest last.</summary>
    [Parameter]
    public IReadOnlyList<NotificationItem> After { get; set; } = [];

    /// <summary>
    /// Whether to overlay the host's own status bar, where one stands as a bottom bar.
    /// </summary>
    [Parameter]
    public bool AboveStatusBar { get; set; }

    /// <summary>
    /// Somewhere to put the focus when a notification the holder of it closes is the
    /// last one, where host chrome does not take it over.
    /// </summary>
    [Parameter]
    public string? FocusFallback { get; set; }

    /// <summary>
    /// Called when a notification of the host's is asked to close.
    /// </summary>
    [Parameter]
    public EventCallback<string> OnCloseOther { get; set; }

    /// <summary>
    /// Called when a notification of the host's is asked to change whether it is
    /// expanded.
    /// </summary>
    [Parameter]
    public EventCallback<NotificationExpansion> ExpandedChangedOther { get; set; }

    [Inject]
    private NotificationCentre Centre { get; set; } = default!;

    /// <summary>
    /// Without this, the longer-lived centre keeps the component reachable and keeps composing for
    /// it after disposal.
    /// </summary>
    public void Dispose()
    {
        // The subscription goes away with the component; the centre outlives it.
        Centre.Changed -= CentreChanged;
    }

    protected override void OnInitialized()
    {
        Centre.Changed += CentreChanged;
    }

    protected override void OnParametersSet()
    {
        // A new value for the position says this surface's own needs have altered;
        // a drawing only they had will have been measured where the old position fitted it.
        _redraw = !this._set || AboveStatusBar != this._aboveStatusBar || FocusFallback != this._focusFallback;
        this._set = true;
        this._aboveStatusBar = AboveStatusBar;
        this._focusFallback = FocusFallback;

        // Host lists are compared by reference. Editing the same list in place goes unnoticed, so
        // the host must hand over a new list for its items to be re-read.
        if (ReferenceEquals(this._before, Before) && ReferenceEquals(this._after, After))
        {
            return;
        }

        // A new value for the surface above or below says there is a surface that was
        // not there before, or none any more.
        _before = Before;
        _after = After;
        TakeOthers();
        Compose();
    }

    protected override bool ShouldRender()
    {
        var redraw = _redraw;
        _redraw = false;
        return redraw;
    }

    private void Compose()
    {
        var own = Centre.Items;
        // With no host items the centre's own list passes through unchanged, which keeps its
        // reference stable for the comparison on _shown. A key the host holds is the host's
        // item: the centre's under the same key is not drawn beside it.
        var joined = Before.Count == 0 && After.Count == 0
            ? own
            : [.. Before, .. own.Where(item => !IsOther(item.Key)), .. After];
        _shown.Set(joined);
    }

    /// <summary>
    /// The centre raises Changed from its timer callbacks as well as from callers, so the compose
    /// is sent to the renderer's context.
    /// </summary>
    private void CentreChanged()
    {
        // The centre's notifications changed: compose them again on the renderer.
        _ = InvokeAsync(Compose);
    }

    private bool IsOther(string key) => _others.Contains(key);

    private void TakeOthers()
    {
        _others.Clear();
        foreach (var item in Before)
        {
            _others.Add(item.Key);
        }

        foreach (var item in After)
        {
            _others.Add(item.Key);
        }
    }

    /// <summary>
    /// A key found among the host's items goes to the host, even if the centre holds the same key.
    /// </summary>
    private Task CloseAsync(string key)
    {
        if (IsOther(key))
        {
            return OnCloseOther.InvokeAsync(key);
        }

        Centre.Close(key);
        return Task.CompletedTask;
    }

    private Task ExpandAsync(NotificationExpansion expansion)
    {
        if (IsOther(expansion.Key))
        {
            return ExpandedChangedOther.InvokeAsync(expansion);
        }

        Centre.Expand(expansion.Key, expansion.Expanded);
        return Task.CompletedTask;
    }
}
