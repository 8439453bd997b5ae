/*
 * Adapts one callback to IObserver<T>: each OnNext value goes to the delegate, while completion
 * and error notifications are ignored.
 */
using System;

namespace BriveRel.Runtime.Internal;

internal sealed class ActionObserver<T> : IObserver<T>
{
    private Action<T> _onNext;

    public ActionObserver(Action<T> onNext)
    {
        _onNext = onNext;
    }

    public void OnCompleted()
    {
    }

    public void OnError(Exception error)
    {
    }

    public void OnNext(T value)
    {
        _onNext(value);
    }
}
