/*
 * Gives tests a TimeProvider whose time moves only when Pass is called. HandClockTest registers
 * one HandClock as the singleton TimeProvider, so components resolved from the test's services
 * read this clock. CreateTimer records each timer with its due time. Pass advances Now, then
 * removes and fires every timer whose due time is at or before the new Now.
 */
using Microsoft.Extensions.DependencyInjection;

namespace Jalronor.Sdk.Ui.Tests;

/// <summary>A test of the kit whose components wait on a clock moved by hand.</summary>
public abstract class HandClockTest : KitTest
{
    private protected readonly HandClock _clock = new();

    protected HandClockTest() => Services.AddSingleton<TimeProvider>(_clock);
}

/// <summary>A clock moved by hand: its time stands until <see cref="Pass"/>, which rings the timers then due.</summary>
internal sealed class HandClock : TimeProvider
{
    private readonly List<Timer> _timers = [];

    public DateTimeOffset Now { get; private set; } = new(2025, 1, 1, 0, 0, 0, TimeSpan.Zero);

    public override DateTimeOffset GetUtcNow() => Now;

    /// <summary>
    /// Timestamps are UTC ticks and the frequency is ticks per second, so elapsed-time arithmetic
    /// agrees with Now. For example, Pass of one second adds TicksPerSecond to the timestamp.
    /// </summary>
    public override long GetTimestamp() => Now.UtcTicks;

    public override long TimestampFrequency => TimeSpan.TicksPerSecond;

    /// <summary>
    /// The period is ignored: each timer fires once, at Now plus dueTime.
    /// </summary>
    public override ITimer CreateTimer(TimerCallback callback, object? state, TimeSpan dueTime, TimeSpan period)
    {
        Timer timer = new(this, callback, state, Now + dueTime);
        lock (_timers) _timers.Add(timer);
        return timer;
    }

    public void Pass(TimeSpan time)
    {
        Now += time;
        Timer[] due;
        // Due timers are copied out under the lock because firing them can dispose timers, which
        // removes them from the same list.
        lock (_timers) due = [.. _timers.Where(timer => timer.Due <= Now)];
        foreach (var timer in due)
        {
            // Each timer is removed from the list before its callback runs, so it fires at most
            // once.
            timer.Dispose();
            timer.Ring();
        }
    }

    private sealed class Timer(HandClock clock, TimerCallback callback, object? state, DateTimeOffset due) : ITimer
    {
        public DateTimeOffset Due => due;

        public void Ring() => callback(state);

        /// <summary>
        /// Rescheduling is not supported, so code that calls Change fails at once instead of
        /// keeping a stale due time.
        /// </summary>
        public bool Change(TimeSpan dueTime, TimeSpan period) => throw new NotSupportedException();

        public void Dispose()
        {
            lock (clock._timers) clock._timers.Remove(this);
        }

        public ValueTask DisposeAsync()
        {
            Dispose();
            return ValueTask.CompletedTask;
        }
    }
}
