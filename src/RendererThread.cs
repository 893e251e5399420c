namespace Jalronor.Sdk.Ui;

/// <summary>Whether the current thread is the renderer's, the one this was made on.</summary>
public sealed class RendererThread
{
    /// <summary>
    /// Taken when this is constructed, so it must be made on the renderer's thread.
    /// </summary>
    private readonly SynchronizationContext? _context = SynchronizationContext.Current;
    private readonly int _thread = Environment.CurrentManagedThreadId;

    /// <summary>
    /// With no synchronization context, the thread id is compared; with one, the context itself,
    /// since its work may move between pool threads.
    /// </summary>
    public bool IsCurrent
        => _context is null
            ? Environment.CurrentManagedThreadId == _thread
            : SynchronizationContext.Current == _context;
}
