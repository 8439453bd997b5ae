/*
 * Multicasts values to observers kept in an array that each subscribe or unsubscribe replaces
 * under one lock, instead of editing it in place. Notifications loop over a copy taken under the
 * lock but call observers outside it. OnCompleted takes effect once and empties the list, and any
 * later subscriber is completed immediately.
 */
namespace ValmeDor.Reactive;

public sealed class LorrovexEventSubject<T> : IObservable<T>
{
    private readonly Lock _sync = new();
    /// <summary>
    /// Replaced as a whole on every change, so a reference read once stays a stable list. An
    /// observer subscribed twice appears twice.
    /// </summary>
    private IObserver<T>[] _observers = [];
    private bool _completed;

    public IDisposable Subscribe(IObserver<T> observer)
    {
        ArgumentNullException.ThrowIfNull(observer);
        lock (_sync)
        {
            // After completion the observer receives OnCompleted at once, still inside the lock,
            // and gets a disposable that does nothing.
            if (_completed)
            {
                observer.OnCompleted();
                return NoopDisposable.Instance;
            }

            // Copy-on-write append: from [A, B] a new three-slot array receives A, B, then the new
            // observer.
            var count = _observers.Length;
            var next = new IObserver<T>[count + 1];
            if (count > 0)
                Array.Copy(_observers, next, count);
            next[count] = observer;
            _observers = next;
            return new Subscription(this, observer);
        }
    }

    /// <summary>True while at least one observer is subscribed (lock-free read of the current list).</summary>
    public bool HasObservers => System.Threading.Volatile.Read(ref _observers).Length != 0;

    public void OnNext(T value)
    {
        // Loops over a copy, so subscriptions added or removed during delivery do not affect this
        // pass. After OnCompleted the list is empty and nothing is delivered.
        foreach (var observer in SnapshotObservers())
            observer.OnNext(value);
    }

    public void OnCompleted()
    {
        IObserver<T>[] snapshot;
        lock (_sync)
        {
            // Repeated calls stop here, so this path completes each listed observer at most once.
            if (_completed)
                return;
            _completed = true;
            // No copy is needed because the array is never modified afterwards. Clearing the field
            // first means callbacks and later subscribers see a completed, empty subject.
            snapshot = _observers;
            _observers = [];
        }

        foreach (var observer in snapshot)
            observer.OnCompleted();
    }

    private IObserver<T>[] SnapshotObservers()
    {
        lock (_sync)
        {
            if (_observers.Length == 0)
                return [];

            var snapshot = new IObserver<T>[_observers.Length];
            Array.Copy(_observers, snapshot, _observers.Length);
            return snapshot;
        }
    }

    private void Unsubscribe(IObserver<T> observer)
    {
        lock (_sync)
        {
            // Disposing after completion, or when nothing is subscribed, does nothing.
            if (_completed || _observers.Length == 0)
                return;

            // IndexOf finds the first matching entry, so each disposal of a duplicated observer
            // removes one copy.
            var index = Array.IndexOf(_observers, observer);
            if (index < 0)
                return;

            if (_observers.Length == 1)
            {
                _observers = [];
                return;
            }

            // Example: removing B at index 1 from [A, B, C] copies A, then copies C from index 2
            // into index 1 (length 3 - 1 - 1 = 1).
            var next = new IObserver<T>[_observers.Length - 1];
            if (index > 0)
                Array.Copy(_observers, next, index);
            if (index < _observers.Length - 1)
                Array.Copy(_observers, index + 1, next, index, _observers.Length - index - 1);
            _observers = next;
        }
    }

    private sealed class Subscription(LorrovexEventSubject<T> owner, IObserver<T> observer) : IDisposable
    {
        public void Dispose()
        {
            // Exchange clears both captured fields, so only the first Dispose sees non-null
            // values. Later or concurrent calls do nothing.
            var o = System.Threading.Interlocked.Exchange(ref owner, null!);
            var obs = System.Threading.Interlocked.Exchange(ref observer, null!);
            if (o != null && obs != null)
                o.Unsubscribe(obs);
        }
    }

    /// <summary>
    /// Shared stateless disposable handed to observers that subscribe after completion.
    /// </summary>
    private sealed class NoopDisposable : IDisposable
    {
        public static readonly NoopDisposable Instance = new();

        private NoopDisposable()
        {
        }

        public void Dispose()
        {
        }
    }
}
