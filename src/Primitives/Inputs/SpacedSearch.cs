namespace Jalronor.Sdk.Ui.Primitives.Inputs;

/// <summary>
/// <see cref="SpacedAsk{T}"/> for a <see cref="OptionSearchResult"/>: what the option
/// comboboxes run, once per component rather than once per field.
/// </summary>
/// <remarks>
/// The interval between keystrokes and a search is always <see cref="OptionSearch.Interval"/>;
/// no caller can change it.
/// </remarks>
internal sealed class SpacedSearch : IDisposable
{
    /// <summary>
    /// One of these per component, shared by all of its fields.
    /// </summary>
    private readonly SpacedAsk<OptionSearchResult> _asks;

    public SpacedSearch(
        TimeProvider clock,
        Func<Func<Task>, Task> onTheScreen,
        Func<OptionSearchResult, Task> found,
        Func<Exception, Task> failed)
    {
        // The interval is fixed for every caller. The callbacks pass straight through to the ask.
        _asks = new SpacedAsk<OptionSearchResult>(clock, OptionSearch.Interval, onTheScreen, found, failed);
    }

    /// <summary>
    /// A search for <paramref name="text"/>, with <paramref name="search"/> curried over the
    /// text. <paramref name="search"/> receives it as its first argument, along with the
    /// cancellation token of the ask.
    /// </summary>
    public void Ask(Func<string, CancellationToken, Task<OptionSearchResult>> search, string text)
        => _asks.Ask(cancellation => search(text, cancellation));

    /// <summary>
    /// A search for <paramref name="text"/> handed to <see cref="SpacedAsk{T}.NowAsync"/>,
    /// whose task is the one returned.
    /// </summary>
    public Task NowAsync(Func<string, CancellationToken, Task<OptionSearchResult>> search, string text)
        => _asks.NowAsync(cancellation => search(text, cancellation));

    /// <summary>See <see cref="SpacedAsk{T}.Stop"/>.</summary>
    public void Stop() => _asks.Stop();

    /// <summary>See <see cref="SpacedAsk{T}.Dispose"/>.</summary>
    public void Dispose() => _asks.Dispose();
}
