namespace Jalronor.Sdk.Ui;

/// <summary>A value the interaction changes and the screen looks at.</summary>
public sealed class ObservedState<T>
{
    /// <summary>
    /// One lock guards the value and the observer array, so a read never sees a value from one
    /// change with observers from another.
    /// </summary>
    private readonly Lock _gate = new();
    private readonly IEqualityComparer<T> _comparer;
    private T _value;
    /// <summary>
    /// The array is replaced, never changed in place, so a change can walk a copy taken under the
    /// lock while observers are added or removed.
    /// </summary>
    private Action[] _observers = [];

    public ObservedState(T value, IEqualityComparer<T>? comparer = null)
    {
        _value = value;
        _comparer = comparer ?? EqualityComparer<T>.Default;
    }

    public T Value { get { lock (_gate) return _value; } }

    public IEqualityComparer<T> Comparer => _comparer;

    public void Set(T value) => Update(_ => value);

    public void Update(Func<T, T> change)
    {
        ArgumentNullException.ThrowIfNull(change);

        Action[] observers;
        lock (_gate)
        {
            // The change runs inside the lock, so it must not touch this state again or call back
            // into code that does.
            var next = change(_value);
            // A change that yields an equal value, by the given comparer, tells no observer.
            if (_comparer.Equals(next, _value))
                return;

            _value = next;
            observers = _observers;
        }

        // The observers are told on the caller's thread, outside the lock; one that
        // needs the renderer's thread has to get onto it itself.
        foreach (var observer in observers)
            observer();
    }

    /// <summary>Adds an observer told when this state changes; disposing the result removes it.</summary>
    public IDisposable Observe(Action changed)
    {
        ArgumentNullException.ThrowIfNull(changed);
        // The same delegate added twice is told twice, and each disposal removes one entry.
        lock (_gate) _observers = [.. _observers, changed];

        return new Observation(this, changed);
    }

    private void Forget(Action changed)
    {
        lock (_gate)
        {
            // Only the first matching entry is removed; an observer already gone leaves the array
            // as it is.
            var at = Array.IndexOf(_observers, changed);
            if (at < 0)
                return;

            _observers = [.. _observers[..at], .. _observers[(at + 1)..]];
        }
    }

    private sealed class Observation(ObservedState<T> state, Action changed) : IDisposable
    {
        private readonly Action _changed = changed;
        private ObservedState<T>? _state = state;

        /// <summary>
        /// The exchange makes a second disposal do nothing, even from another thread.
        /// </summary>
        public void Dispose()
            => Interlocked.Exchange(ref _state, null)?.Forget(_changed);
    }
}
