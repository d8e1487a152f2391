/*
 * Connects a connectable observable at once and ties the connection to Dispose. ListenForFirst
 * uses this to capture a source's first value before anyone subscribes.
 */
using System;
using System.Reactive.Linq;
using System.Reactive.Subjects;

namespace Fenlario.DeviceConnector.Utilities
{
    /// <summary>
    /// Scopes a Connectable observable such that when you dispose it, the subscription
    /// is also disposed.
    /// </summary>
    internal sealed class ScopedObservable<T> : IObservable<T>, IDisposable
    {
        public ScopedObservable(IConnectableObservable<T> connectable)
        {
            this.connectable = connectable;
            // Connecting here starts the source immediately, before any Subscribe call.
            subscription = connectable.Connect();
        }

        public void Dispose()
        {
            subscription.Dispose();
        }

        public IDisposable Subscribe(IObserver<T> observer)
        {
            return connectable.Subscribe(observer);
        }

        private readonly IDisposable subscription;
        IConnectableObservable<T> connectable;
    }

    internal static class ScopedObservableExtensions
    {
        public static ScopedObservable<T> ListenForFirst<T>(this IObservable<T> source)
        {
            // Take(1) completes after the first value and Replay(1) caches it. For example, if the
            // source emits 5 then 6, every subscriber, early or late, sees only 5 followed by
            // completion.
            return source.Take(1).Replay(1).Hot();
        }

        public static ScopedObservable<T> Hot<T>(this IConnectableObservable<T> source)
        {
            return new ScopedObservable<T>(source);
        }
    }
}
