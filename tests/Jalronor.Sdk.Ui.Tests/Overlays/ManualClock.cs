namespace Jalronor.Sdk.Ui.Tests.Overlays;

/// <summary>A clock that moves only when told to, running the one-shot timers that come due.</summary>
internal sealed class ManualClock : TimeProvider
{
    private readonly List<Timer> _timers = [];
    private DateTimeOffset _now = new(2025, 1, 1, 0, 0, 0, TimeSpan.Zero);

    public override DateTimeOffset GetUtcNow() => _now;

    public override ITimer CreateTimer(TimerCallback callback, object? state, TimeSpan dueTime, TimeSpan period)
    {
        var timer = new Timer(callback, state) { Due = _now + dueTime };
        lock (_timers) _timers.Add(timer);
        return timer;
    }

    public void Advance(TimeSpan by)
    {
        _now += by;
        List<Timer> due;
        lock (_timers)
        {
            due = _timers.Where(timer => timer.Due <= _now).ToList();
            _timers.RemoveAll(due.Contains);
        }

        foreach (var timer in due.Where(timer => !timer.Gone))
            timer.Ring();
    }

    private sealed class Timer(TimerCallback callback, object? state) : ITimer
    {
        public DateTimeOffset Due { get; set; }
        public bool Gone { get; private set; }
        public void Ring() => callback(state);
        public bool Change(TimeSpan dueTime, TimeSpan period) => throw new NotSupportedException();
        public void Dispose() => Gone = true;
        public ValueTask DisposeAsync() { Gone = true; return ValueTask.CompletedTask; }
    }
}
