namespace Jalronor.Sdk.Ui;

/// <summary>Saves a value a little after it changes, so changes close together are one save, and at the end of the visit.</summary>
public sealed class SpacedSave : IDisposable, IAsyncDisposable
{
    private readonly TimeProvider _clock;
    private readonly Func<Func<Task>, Task> _onTheScreen;
    private readonly Func<CancellationToken, Func<Task>> _read;
    /// <summary>
    /// True only for Of, whose write runs on the pool after the value is read on the caller's
    /// thread.
    /// </summary>
    private readonly bool _writesOnThePool;
    private DateTimeOffset? _last;
    private ITimer? _pending;
    private Task _underWay = Task.CompletedTask;

    public SpacedSave(
        TimeProvider clock,
        TimeSpan interval,
        Func<Func<Task>, Task> onTheScreen,
        Func<CancellationToken, Task> save)
        : this(clock, interval, onTheScreen, Whole(save), false)
    {
    }

    private SpacedSave(
        TimeProvider clock,
        TimeSpan interval,
        Func<Func<Task>, Task> onTheScreen,
        Func<CancellationToken, Func<Task>> read,
        bool writesOnThePool)
    {
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(onTheScreen);
        // Zero is allowed, and saves each ask at once since the last save is never ahead of now.
        ArgumentOutOfRangeException.ThrowIfLessThan(interval, TimeSpan.Zero);

        _clock = clock;
        Interval = interval;
        _onTheScreen = onTheScreen;
        _read = read;
        _writesOnThePool = writesOnThePool;
    }

    public TimeSpan Interval { get; }

    /// <summary>
    /// Asks for a save, at once when the last one is at least an interval ago, and otherwise
    /// when the interval has passed, so changes close together are one save.
    /// </summary>
    public Task AskAsync(CancellationToken cancellationToken)
    {
        // A save is already waiting on its timer, and reads the value when it runs.
        if (_pending is not null)
            return Task.CompletedTask;

        // With no save yet, the last is the earliest time, so the first ask always saves at once.
        // For example, with a 2 s interval and the last save 0.5 s ago, the save waits 1.5 s.
        var after = (_last ?? default) + Interval - _clock.GetUtcNow();
        if (after <= TimeSpan.Zero)
            return SaveAsync(cancellationToken);

        // The timer's ring goes onto the screen's thread, and saves only while this
        // timer is still the one waiting.
        ITimer? timer = null;
        // The timer is read inside its own callback, so the variable is set before the ring can
        // matter; a stale timer finds itself replaced and does nothing.
        timer = _clock.CreateTimer(
            _ => _ = _onTheScreen(() => SaveWhenStillWaitingAsync(timer!, cancellationToken)),
            null,
            after,
            Timeout.InfiniteTimeSpan);

        _pending = timer;
        return Task.CompletedTask;
    }

    /// <summary>Saves now what is waiting, or gives the save under way.</summary>
    public Task FlushAsync()
        => _pending is not null ? SaveAsync(CancellationToken.None) : _underWay.IsCompleted ? Task.CompletedTask : _underWay;

    /// <summary>
    /// A synchronous disposal starts the flush but does not wait for it.
    /// </summary>
    public void Dispose() => _ = FlushAsync();

    public async ValueTask DisposeAsync() => await FlushAsync();

    /// <summary>A save that reads the value when it is saved and writes it on the pool.</summary>
    public static SpacedSave Of<T>(TimeProvider clock, TimeSpan interval, Func<Func<Task>, Task> onTheScreen, Func<T> read, Func<T, CancellationToken, Task> write)
    {
        ArgumentNullException.ThrowIfNull(read);
        ArgumentNullException.ThrowIfNull(write);

        return new(clock, interval, onTheScreen, cancellationToken =>
        {
            // The value is read at save time, on the caller's thread, and only the write goes to
            // the pool.
            var kept = read();
            return () => write(kept, cancellationToken);
        }, true);
    }

    private static Func<CancellationToken, Func<Task>> Whole(Func<CancellationToken, Task> save)
    {
        ArgumentNullException.ThrowIfNull(save);
        return cancellationToken => () => save(cancellationToken);
    }

    private Task SaveWhenStillWaitingAsync(ITimer timer, CancellationToken cancellationToken)
    {
        if (timer is null || !ReferenceEquals(timer, _pending))
            return Task.CompletedTask;

        return SaveAsync(cancellationToken);
    }

    private Task SaveAsync(CancellationToken cancellationToken)
    {
        _pending?.Dispose();
        _pending = null;
        // The last time is stamped when the save starts, not when it ends.
        _last = _clock.GetUtcNow();

        var before = _underWay;
        // Saves run one after another; a new one waits for the one under way, so writes land in
        // order.
        _underWay = before.IsCompleted ? Start(cancellationToken) : SaveAfterAsync(before, cancellationToken);
        return _underWay;
    }

    private async Task SaveAfterAsync(Task before, CancellationToken cancellationToken)
    {
        // WhenAny waits without rethrowing, so a failed save does not stop the next.
        await Task.WhenAny(before);
        await Start(cancellationToken);
    }

    private Task Start(CancellationToken cancellationToken)
    {
        var read = _read(cancellationToken);

        // The pool run is not given the token, so a write once read always runs and gets the token
        // itself.
        return _writesOnThePool
            ? Task.Run(read, CancellationToken.None)
            : read();
    }
}
