using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Jalronor.Sdk.Ui.Components.Feedback;

/// <summary>
/// What a shell's notifications are queued to say, and the times they say it for.
/// </summary>
/// <param name="time">Whatever tells the time, so a success's time is owed to a test. The host's own.</param>
/// <param name="log">Where a failure belonging to the times goes, so the failure and what it left are heard. The null logger, when none is given.</param>
/// <remarks>
/// A service a host registers, not the component: a page raising a notification is
/// not a page holding anything, and an application with a pane per host needs the
/// one queue they all spill into.
///
/// THE ADDITION ITSELF. A duplicate key is the same notification moved up or
/// changed. Everything else lands at the end — most recent in the shown order too,
/// since the stack orders itself.
///
/// COUNTING AWAY. Each running success runs out on <see cref="SuccessLifetime"/>,
/// against the provider a host gives. An expanded success does not run out until
/// it is collapsed again.
///
/// A CLOSE that finds nothing is no signal. And an expansion that leaves what the
/// stack is given unmoved is no signal either.
/// </remarks>
public partial class NotificationCentre(TimeProvider time, ILogger? log = null) : IDisposable
{
    /// <summary>
    /// How long a success runs for before it counts itself away.
    /// </summary>
    public static readonly TimeSpan SuccessLifetime = TimeSpan.FromSeconds(5);

    private readonly TimeProvider _time = time ?? throw new ArgumentNullException(nameof(time));
    private readonly ILogger _log = log ?? NullLogger.Instance;
    /// <summary>
    /// Guards _items, _timers and _shown together. Timer callbacks and callers can arrive on
    /// different threads.
    /// </summary>
    private readonly Lock _gate = new();
    private readonly List<NotificationItem> _items = [];
    private readonly Dictionary<string, ITimer> _timers = new(StringComparer.Ordinal);

    /// <summary>
    /// A null value means the cached snapshot is stale. Every change clears it, so each change
    /// yields a new list instance, while readers between changes share one.
    /// </summary>
    private IReadOnlyList<NotificationItem>? _shown;

    /// <summary>Told when the notifications shown changed.</summary>
    public event Action? Changed;

    /// <summary>The notifications shown, in the order a stack draws them.</summary>
    public IReadOnlyList<NotificationItem> Items
    {
        get
        {
            using var _ = _gate.EnterScope();
            // A copy, so a list already handed out never shows a later addition or removal.
            return _shown ??= [.. _items];
        }
    }

    /// <summary>Says a notification.</summary>
    /// <returns>The key the notification was recorded under, which is <paramref name="item"/>'s, or one made for it.</returns>
    public string Show(NotificationItem item)
    {
        ArgumentNullException.ThrowIfNull(item);

        // A null, empty or blank key is given a fresh GUID in "N" form (32 hex digits), so two
        // keyless notifications never replace each other.
        var shown = string.IsNullOrWhiteSpace(item.Key) ? item with { Key = Guid.NewGuid().ToString("N") } : item;

        using (_gate.EnterScope())
        {
            var existing = _items.FindIndex(existing => existing.Key == shown.Key);
            if (existing < 0)
            {
                _items.Add(shown);
            }
            else
            {
                // A duplicate replaces the old entry where it stood; its place in the order stays
                // the same.
                _items[existing] = shown;
            }

            _shown = null;

            // Any running timer is stopped first. Showing a collapsed success again restarts its
            // full five seconds, and replacing a success with another kind removes its countdown.
            StopTime(shown.Key);
            if (shown is { Kind: NotificationKind.Success, Expanded: false })
            {
                StartTime(shown.Key);
            }
        }

        // Raised after the lock is released, so handlers run without holding the gate.
        Changed?.Invoke();
        return shown.Key;
    }

    /// <summary>Removes a notification.</summary>
    public void Close(string key)
    {
        using (_gate.EnterScope())
        {
            if (_items.RemoveAll(item => item.Key == key) == 0)
            {
                // Nothing of this key is shown, so nothing changed.
                return;
            }

            _shown = null;
            StopTime(key);
        }

        Changed?.Invoke();
    }

    /// <summary>
    /// Expands (or collapses) a notification. A success that is expanded
    /// stops running out; one collapsed again starts over.
    /// </summary>
    public void Expand(string key, bool expanded)
    {
        using (_gate.EnterScope())
        {
            var index = _items.FindIndex(item => item.Key == key);
            // An unknown key or an unchanged state raises nothing and leaves a running countdown
            // untouched.
            if (index < 0 || _items[index].Expanded == expanded)
            {
                return;
            }

            _items[index] = _items[index] with { Expanded = expanded };
            _shown = null;

            StopTime(key);
            // Collapsing restarts the full lifetime rather than resuming the time left.
            if (_items[index] is { Kind: NotificationKind.Success, Expanded: false })
            {
                StartTime(key);
            }
        }

        Changed?.Invoke();
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Only the timers are released. The items stay, and no success expires after disposal.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (!disposing)
        {
            return;
        }

        using (_gate.EnterScope())
        {
            foreach (var timer in _timers.Values)
            {
                timer.Dispose();
            }

            _timers.Clear();
        }
    }

    private void StartTime(string key)
    {
        // Closed over, and set after the timer reads it: the callback ignores a
        // timer no longer the one running (see Expire), so the timer is never
        // disposed out from under itself.
        ITimer? timer = null;
        // Fires once, SuccessLifetime after creation; the infinite period means it never repeats.
        timer = _time.CreateTimer(_ => Expire(key, timer!), null, SuccessLifetime, Timeout.InfiniteTimeSpan);
        _timers[key] = timer;
    }

    private void Expire(string key, ITimer timer)
    {
        Action? told;
        using (_gate.EnterScope())
        {
            if (!_timers.TryGetValue(key, out var running) || running != timer)
            {
                // StopTime disposes the timer it took out, and a timer mid-flight lands
                // one more call, which finds another timer or none and takes nothing.
                return;
            }

            _timers.Remove(key);
            timer.Dispose();

            _items.RemoveAll(item => item.Key == key);
            _shown = null;
        }

        // Read outside the lock. This path runs on a timer callback, so each subscriber is guarded
        // here and a failure is logged rather than left to escape the callback.
        told = Changed;

        // Each subscriber on its own, so one that throws does not keep the rest from
        // being told.
        foreach (var hear in told?.GetInvocationList().Cast<Action>() ?? [])
        {
            try
            {
                hear();
            }
            catch (Exception failure)
            {
                TheChangeFailed(_log, failure, key);
            }
        }
    }

    /// <summary>
    /// Callers hold the gate. Removal comes before disposal, so a callback already in flight fails
    /// the check in Expire.
    /// </summary>
    private void StopTime(string key)
    {
        if (_timers.Remove(key, out var timer))
        {
            timer.Dispose();
        }
    }

    /// <summary>A subscriber to the change failed while being told a success ran out.</summary>
    [LoggerMessage(
        EventId = 1,
        Level = LogLevel.Error,
        Message = "Telling that the success '{Key}' went failed; the success is gone and the others were still told.")]
    private static partial void TheChangeFailed(ILogger log, Exception failure, string key);
}
