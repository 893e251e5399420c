namespace Jalronor.Sdk.Ui;

/// <summary>Running work on the thread pool under a name, telling when it starts and when it has ended.</summary>
internal sealed class ThreadPoolWork(
    Action<string>? starting,
    Action<string>? ended = null)
{
    /// <summary>One that tells nothing.</summary>
    public static ThreadPoolWork Shared { get; } = new(null);

    /// <summary>
    /// Runs <paramref name="work"/> on the pool, telling its name when it is about to run,
    /// and when it, and a task it returned, has ended.
    /// </summary>
    /// <param name="name">What to tell of it.</param>
    /// <param name="cancellation">
    /// Given to Task.Run, checked before the work starts, and handed to the work.
    /// </param>
    public Task<T> RunAsync<T>(string name, Func<CancellationToken, T> work, CancellationToken cancellation)
    {
        var running = Task.Run(
            () =>
            {
                // Checked again inside, since cancellation may come after the task is queued but
                // before it runs.
                cancellation.ThrowIfCancellationRequested();
                starting?.Invoke(name);
                return work(cancellation);
            },
            cancellation);

        if (ended is not null)
            _ = TellEndedAsync(running, name, ended);

        return running;
    }
    private static async Task TellEndedAsync<T>(Task<T> running, string name, Action<string> ended)
    {
        // Failure or cancellation still tells the end, without rethrowing here.
        await ((Task)running).ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);

        // When the work returned a task, the end is told only once that task ends too.
        if (running.IsCompletedSuccessfully && running.Result is Task joined)
            await joined.ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);

        // Telling the end is not awaited by the caller, so it may come after the returned task is
        // seen done.
        ended(name);
    }
}
