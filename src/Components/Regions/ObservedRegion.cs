using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Jalronor.Sdk.Ui.Components.Regions;

/// <summary>
/// Wraps an <see cref="ObservedState{T}"/> and draws its latest value throttled — the timer
/// armed on the first notification of a burst, so a burst of <see cref="ObservedState{T}.Set"/>
/// calls costs one rebuild of the subtree beneath it while every draw still reads the current
/// state, and every draw lands on the renderer's synchronisation context.
/// <para>
/// Throttled, not coalesced — where a debounced rebuild slips past a burst that never pauses
/// and shows nothing until the last change, the first change opens the window and every
/// further one inside it is shed into the already-armed draw: a burst of any length cannot
/// keep the subtree from being built, and the cost is bounded by the tick rather than by the
/// inter-keystroke gap.
/// </para>
/// <para>
/// <see cref="ShouldRender"/> answers from the drawn value rather than from the stream, so a
/// notification that leaves the value as drawn writes nothing to the render tree.
/// </para>
/// <para>
/// <see cref="Refresh"/> and <see cref="Every"/> let the region poll a value that announces
/// no change of its own, setting each read into <see cref="State"/> while
/// <see cref="Visible"/>.
/// </para>
/// </summary>
public sealed class ObservedRegion<T> : ComponentBase, IDisposable
{
    /// <summary>The interval a caller gets without naming one.</summary>
    public static readonly TimeSpan DefaultInterval = TimeSpan.FromMilliseconds(100);

    /// <summary>
    /// Guards the timers, the observation and _gone across threads, since notifications and timer
    /// callbacks arrive off the renderer thread.
    /// </summary>
    readonly Lock _gate = new();

    ObservedState<T>? _observed;
    IDisposable? _observation;
    ITimer? _redraw;
    ITimer? _tick;
    CancellationTokenSource? _ticking;
    /// <summary>
    /// Set once by Dispose and never cleared; every path that would draw or rearm checks it first.
    /// </summary>
    bool _gone;

    bool _set;
    bool _drawn;
    T? _drawnValue;
    /// <summary>
    /// Forces one render after a parameter change even when the drawn value still matches State.
    /// </summary>
    bool _parametersChanged;

    // The parameters as of the last set, and whether they were set at all — kept so a set
    // that changed nothing re-arms nothing.
    RenderFragment<T>? _content;
    TimeSpan _interval;
    Func<CancellationToken, Task<T>>? _refresh;
    TimeSpan? _every;
    bool _visible;

    /// <summary>
    /// Replaced on each OnInitialized; Noticed relies on it for deciding whether to draw inline.
    /// </summary>
    RendererThread _renderer = null!;   // assigned in OnInitialized, the first lifecycle stage that runs

    /// <summary>The state whose latest value is drawn.</summary>
    [Parameter, EditorRequired] public required ObservedState<T> State { get; set; }

    /// <summary>The rebuild's smallest gap, measured from the first notification of a burst.</summary>
    [Parameter] public TimeSpan Interval { get; set; } = DefaultInterval;

    /// <summary>The content as a function of the latest value.</summary>
    [Parameter, EditorRequired] public required RenderFragment<T> ChildContent { get; set; }

    /// <summary>
    /// Re-reads the value on a timer of its own and sets it into <see cref="State"/>, so the
    /// region's own notification path draws it as it draws any other change. Left unset,
    /// nothing ticks and <see cref="Every"/> is ignored.
    /// </summary>
    [Parameter] public Func<CancellationToken, Task<T>>? Refresh { get; set; }

    /// <summary>How often <see cref="Refresh"/> runs; the default of no interval is no refresh.</summary>
    [Parameter] public TimeSpan? Every { get; set; }

    /// <summary>
    /// Whether the tick runs. Off, the stream goes quiet and leaves its value where the last
    /// read left it; on again, the tick restarts. Ignored unless <see cref="Every"/> also is set.
    /// </summary>
    [Parameter] public bool Visible { get; set; } = true;

    [Inject] TimeProvider Clock { get; set; } = null!;

    /// <inheritdoc/>
    public void Dispose()
    {
        IDisposable? observation;
        lock (_gate)
        {
            // Set under the gate before tearing down, so a timer callback that already passed its
            // own check still sees _gone in Redraw.
            _gone = true;       // a throttle already firing finds this and draws nothing
            DropRedraw();
            StopTicking();
            observation = _observation;
            _observation = null;
        }
        // Disposed outside the gate, matching Observe, so a state that calls back while
        // unsubscribing cannot deadlock on it.
        observation?.Dispose();
    }

    /// <inheritdoc/>
    protected override void OnInitialized() => _renderer = new RendererThread();

    /// <inheritdoc/>
    protected override void OnParametersSet()
    {
        ArgumentNullException.ThrowIfNull(State);
        ArgumentNullException.ThrowIfNull(ChildContent);
        // Zero is allowed and means draw on every notification with no throttle; negative is
        // rejected.
        ArgumentOutOfRangeException.ThrowIfLessThan(Interval, TimeSpan.Zero);
        if (Every is { } every)
            ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(every, TimeSpan.Zero);

        // Reference identity, not value: a new state instance with equal content still
        // resubscribes.
        var reObserve = !ReferenceEquals(State, _observed);
        // Tick settings are compared against those of the previous set; the first set always
        // counts as changed, so a tick starts whenever Refresh, Every and Visible allow.
        var sameTick = _set && Refresh == _refresh
            && Every == _every && Visible == _visible;
        _parametersChanged =
            reObserve || !sameTick || !ReferenceEquals(ChildContent, _content) || Interval != _interval;

        _set = true;
        _content = ChildContent;
        _interval = Interval;
        _refresh = Refresh;
        _every = Every;
        _visible = Visible;

        if (reObserve)
            Observe(State);
        // Any tick change stops the old cycle first, cancelling its token so an in-flight read
        // neither sets its value nor rearms.
        if (!sameTick)
            lock (_gate)
            {
                StopTicking();
                if (Refresh is { } refresh && Every is { } period)
                    if (Visible)
                    {
                        _ticking = new CancellationTokenSource();
                        ArmTick(refresh, period, _ticking.Token);
                    }
            }
    }

    /// <inheritdoc/>
    protected override bool ShouldRender() =>
        _parametersChanged || !_drawn || !State.Comparer.Equals(State.Value, _drawnValue);

    /// <summary>
    /// Records what was drawn so ShouldRender can skip a notification that leaves the value
    /// unchanged.
    /// </summary>
    T Drawing()
    {
        _drawnValue = State.Value;
        _drawn = true;
        _parametersChanged = false;
        return _drawnValue;
    }

    void Observe(ObservedState<T> state)
    {
        IDisposable? previous;
        lock (_gate)
        {
            // A throttle armed for the old state would draw the new one; dropping it means the new
            // state's first change arms afresh.
            DropRedraw();       // pending for what it was arming, on what it adopts
            previous = _observation;
            _observed = state;
            _observation = null;
        }
        previous?.Dispose();

        // Subscribed outside the gate: a state may invoke a new observer, and synchronously,
        // on the thread that changed it — which may already be holding this one's gate.
        var observation = state.Observe(Noticed);

        lock (_gate)
        {
            // Adopted only if still current and not disposed; a parameter set or Dispose that ran
            // meanwhile wins.
            if (!_gone && ReferenceEquals(_observed, state))
            {
                _observation = observation;
                return;
            }
        }
        observation.Dispose();  // adopted away or disposed while subscribing; nothing will answer
    }

    /// <summary>
    /// A change arrived — on whatever thread made it. With an interval, the first notification
    /// arms a one-shot timer on the injected clock and every further one until it fires is shed
    /// into it; the timer only hands the draw to the renderer's synchronisation context, and
    /// drawing stays <see cref="BuildRenderTree"/>'s alone, reading what stands at its turn.
    /// </summary>
    void Noticed()
    {
        lock (_gate)
        {
            // A pending timer means the draw is already armed; this change is shed into it, and
            // the draw reads the latest value.
            if (_gone || _redraw is not null)
                return;
            if (_interval > TimeSpan.Zero)
            {
                _redraw = Clock.CreateTimer(
                    static state => ((ObservedRegion<T>)state!).RedrawDue(), this,
                    _interval, Timeout.InfiniteTimeSpan);
                return;
            }
        }

        // No interval: draw now when on the renderer thread, otherwise dispatch to it.

        if (_renderer.IsCurrent)
            Redraw();
        else
            InvokeAsync(Redraw);
    }

    /// <summary>Ends the throttle and asks the renderer thread for the one draw it armed for.</summary>
    void RedrawDue()
    {
        lock (_gate)
        {
            // Cleared under the gate before dispatching, so a change arriving during the draw arms
            // a new timer instead of being lost.
            _redraw?.Dispose();
            _redraw = null;
            if (_gone)
                return;
        }
        InvokeAsync(Redraw);
    }

    void Redraw()
    {
        if (!_gone)
            StateHasChanged();
    }

    void DropRedraw()
    {
        _redraw?.Dispose();
        _redraw = null;
    }

    void ArmTick(Func<CancellationToken, Task<T>> refresh, TimeSpan every, CancellationToken cancellationToken)
    {
        // Each cycle makes a fresh one-shot timer; the period is counted from the end of the
        // previous read, not from its start.
        _tick?.Dispose();
        _tick = Clock.CreateTimer(
            _ => { _ = TickAsync(refresh, every, cancellationToken); },
            null, every, Timeout.InfiniteTimeSpan);
    }

    /// <summary>
    /// Reads the value and lands it — on the thread the timer ran, which
    /// <see cref="ObservedState{T}.Set"/>'s contract permits. The next cycle is armed only
    /// after this one, so an older read never follows a newer one, and a cancelled cycle
    /// neither sets its value nor arms another.
    /// </summary>
    async Task TickAsync(Func<CancellationToken, Task<T>> refresh, TimeSpan every, CancellationToken cancellationToken)
    {
        try
        {
            var value = await refresh(cancellationToken);
            ObservedState<T>? observed;
            lock (_gate)
            {
                // A cycle cancelled during its read discards the value; the state is read under
                // the gate so a concurrent re-observe is seen.
                observed = cancellationToken.IsCancellationRequested ? null : _observed;
            }
            observed?.Set(value);
        }
        catch (Exception)      // a cycle that cannot read settles nothing; the next tick retries
        {
        }

        lock (_gate)
        {
            // Rearmed under the gate, so StopTicking running alongside either cancels first and no
            // rearm happens, or disposes the timer just made.
            if (!cancellationToken.IsCancellationRequested)
                ArmTick(refresh, every, cancellationToken);
        }
    }

    void StopTicking()
    {
        // Cancelled before disposal so an in-flight TickAsync sees the cancellation on its token.
        _ticking?.Cancel();
        _ticking?.Dispose();
        _ticking = null;
        _tick?.Dispose();
        _tick = null;
    }

    /// <inheritdoc/>
    protected override void BuildRenderTree(RenderTreeBuilder builder) =>
        builder.AddContent(0, ChildContent(Drawing()));
}
