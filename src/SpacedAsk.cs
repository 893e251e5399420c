namespace Jalronor.Sdk.Ui;

/// <summary>A question asked a little after the last one, so that several together are one question, and an answer to an older one is dropped.</summary>
public sealed class SpacedAsk<T>(
    TimeProvider clock,
    TimeSpan interval,
    Func<Func<Task>, Task> onTheScreen,
    Func<T, Task> answered,
    Func<Exception, Task>? failed = null) : IDisposable
{
    /// <summary>
    /// With no failure handler, failures are dropped.
    /// </summary>
    private readonly Func<Exception, Task> _failed = failed ?? (_ => Task.CompletedTask);
    private ITimer? _waiting;
    private Func<CancellationToken, Task<T>>? _waitingAsk;
    private CancellationTokenSource? _running;
    /// <summary>
    /// Each question gets the next number; an answer whose number is no longer current is dropped.
    /// </summary>
    private int _asked;
    private bool _gone;
    private Task _underWay = Task.CompletedTask;

    public TimeSpan Interval { get; } = interval;

    /// <summary>Whether a question is waiting or running.</summary>
    public bool Pending => _waiting is not null || _running is not null;

    public void Ask(Func<CancellationToken, Task<T>> ask)
    {
        // A zero or negative interval asks at once, dropping what waits, without a timer.
        if (Interval <= TimeSpan.Zero)
        {
            NowAsync(ask);
            return;
        }

        // Restarting cancels what waits or runs and bumps the number this question carries.
        var asked = Restart();
        _waitingAsk = ask;
        // The timer's ring is moved onto the screen's thread and runs only if no newer question
        // came since.
        _waiting = clock.CreateTimer(
            _ => _ = onTheScreen(() => asked == _asked ? Run(ask, asked) : Task.CompletedTask),
            null,
            Interval,
            Timeout.InfiniteTimeSpan);
    }

    /// <summary>Asks now, dropping any question still waiting or running.</summary>
    public Task NowAsync(Func<CancellationToken, Task<T>> ask)
        => Run(ask, Restart());

    /// <summary>Asks what is waiting now, or gives the question under way, so what was typed just before is what is asked.</summary>
    public Task FlushAsync()
        => _waitingAsk is { } waiting ? NowAsync(waiting) : _underWay;

    public void Stop() => Restart();

    public void Dispose()
    {
        _gone = true;
        Restart();
    }

    /// <summary>
    /// Returns the new number, so a question started after this is the only one whose answer
    /// counts.
    /// </summary>
    private int Restart()
    {
        _waiting?.Dispose();
        _waiting = null;
        _waitingAsk = null;

        _running?.Cancel();
        _running?.Dispose();
        _running = null;

        return ++_asked;
    }

    /// <summary>
    /// Unlike Restart, this keeps the number and does not cancel what runs.
    /// </summary>
    private Task Run(Func<CancellationToken, Task<T>> ask, int asked)
    {
        _waiting?.Dispose();
        _waiting = null;
        _waitingAsk = null;

        _underWay = RunAsync(ask, asked);
        return _underWay;
    }

    private async Task RunAsync(Func<CancellationToken, Task<T>> ask, int asked)
    {
        // Checked again here because the question may have been replaced between being queued and
        // starting.
        if (_gone || asked != _asked)
            return;

        var running = new CancellationTokenSource();
        _running = running;

        T answer;
        try
        {
            answer = await ask(running.Token);
        }
        catch (OperationCanceledException) when (running.IsCancellationRequested)
        {
            // A canceled question was replaced by a newer one; its answer is thrown away.
            return;
        }
        catch (Exception failure)
        {
            // A failure of a replaced question is dropped like its answer.
            if (_gone || asked != _asked)
                return;

            Done(running);
            await _failed(failure);
            return;
        }

        if (_gone || asked != _asked)
            return;

        // The source is disposed only if no newer question has taken the running slot.
        Done(running);
        await answered(answer);
    }

    private void Done(CancellationTokenSource running)
    {
        if (ReferenceEquals(_running, running))
        {
            _running = null;
            running.Dispose();
        }
    }
}
