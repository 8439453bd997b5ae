/*
 * Broadcasts each value to the current observers, held in an array that Subscribe and Unsubscribe
 * replace under a lock instead of editing in place. OnNext checks for observers without the lock,
 * copies the array under it, then calls each observer outside it. OnCompleted acts once: it marks
 * the subject done, empties the list and notifies the observers that were registered. After that,
 * new subscribers are completed at once and get a do-nothing handle.
 */
using System;
using System.Threading;

namespace BriveRel.Runtime.Internal
{
    /// <summary>
    /// Minimal event fan-out primitive without Rx observer allocations.
    /// </summary>
    internal sealed class BriveRelEventSubject<T> : IObservable<T>
    {
        private readonly Lock _sync = new();
        /// <summary>
        /// Never changed in place, only swapped for a new array. It starts empty, so reads need no
        /// null check.
        /// </summary>
        private IObserver<T>[] _observers = Array.Empty<IObserver<T>>();
        /// <summary>
        /// Set once by OnCompleted and never cleared. After that, Unsubscribe returns early.
        /// </summary>
        private bool _completed;

        public IDisposable Subscribe(IObserver<T> observer)
        {
            ArgumentNullException.ThrowIfNull(observer);

            using (_sync.EnterScope())
            {
                if (_completed)
                {
                    // This runs while the lock is held, so the observer's own OnCompleted runs
                    // inside it.
                    observer.OnCompleted();
                    return NoopDisposable.Instance;
                }

                int count = _observers.Length;
                // For example, two observers become a three-slot array with the new one at index
                // 2. The same observer can be added twice and gets one slot each time.
                var next = new IObserver<T>[count + 1];
                if (count > 0)
                {
                    Array.Copy(_observers, next, count);
                }

                next[count] = observer;
                _observers = next;
                return new Subscription(this, observer);
            }
        }

        /// <summary>
        /// Read without the lock, so it can be stale. OnNext uses it only to skip the copy when the
        /// list is empty.
        /// </summary>
        internal bool HasObservers => System.Threading.Volatile.Read(ref _observers).Length != 0;

        public void OnNext(T value)
        {
            if (!HasObservers)
            {
                return;
            }

            // A subscribe or dispose during this loop does not change the current pass.
            IObserver<T>[] observers = SnapshotObservers();
            foreach (IObserver<T> observer in observers)
            {
                observer.OnNext(value);
            }
        }

        public void OnCompleted()
        {
            IObserver<T>[] observers;
            using (_sync.EnterScope())
            {
                if (_completed)
                {
                    return;
                }

                _completed = true;
                observers = _observers;
                // The list is swapped out under the lock, and observers are notified after the
                // lock is released.
                _observers = Array.Empty<IObserver<T>>();
            }

            foreach (IObserver<T> observer in observers)
            {
                observer.OnCompleted();
            }
        }

        private IObserver<T>[] SnapshotObservers()
        {
            using (_sync.EnterScope())
            {
                if (_observers.Length == 0)
                {
                    return Array.Empty<IObserver<T>>();
                }

                var snapshot = new IObserver<T>[_observers.Length];
                Array.Copy(_observers, snapshot, _observers.Length);
                return snapshot;
            }
        }

        private void Unsubscribe(IObserver<T> observer)
        {
            using (_sync.EnterScope())
            {
                if (_completed || _observers.Length == 0)
                {
                    return;
                }

                // IndexOf finds the first match, so with a duplicate only one slot is removed.
                int index = Array.IndexOf(_observers, observer);
                if (index < 0)
                {
                    return;
                }

                if (_observers.Length == 1)
                {
                    _observers = Array.Empty<IObserver<T>>();
                    return;
                }

                // For example, four observers with index 1: slot 0 is copied, then slots 2 and 3
                // move to positions 1 and 2.
                var next = new IObserver<T>[_observers.Length - 1];
                if (index > 0)
                {
                    Array.Copy(_observers, next, index);
                }

                if (index < _observers.Length - 1)
                {
                    Array.Copy(_observers, index + 1, next, index, _observers.Length - index - 1);
                }

                _observers = next;
            }
        }

        private sealed class Subscription : IDisposable
        {
            private BriveRelEventSubject<T>? _owner;
            private IObserver<T>? _observer;

            public Subscription(BriveRelEventSubject<T> owner, IObserver<T> observer)
            {
                _owner = owner;
                _observer = observer;
            }

            public void Dispose()
            {
                // Exchange clears both fields, so at most one Dispose call reaches Unsubscribe.
                BriveRelEventSubject<T>? owner = Interlocked.Exchange(ref _owner, null);
                IObserver<T>? observer = Interlocked.Exchange(ref _observer, null);
                if (owner is not null && observer is not null)
                {
                    owner.Unsubscribe(observer);
                }
            }
        }

        private sealed class NoopDisposable : IDisposable
        {
            internal static readonly NoopDisposable Instance = new();

            public void Dispose()
            {
            }
        }
    }
}
