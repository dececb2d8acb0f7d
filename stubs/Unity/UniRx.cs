// Stand-in for UniRx (neuecc/UniRx): the few observables the app uses; timers fire on the player loop, driven by Time.time
using System;
using System.Collections.Generic;
using UnityEngine;
namespace UniRx
{
    [Serializable]
    public struct Unit
    {
    }

    public enum FrameCountType { Update, FixedUpdate, EndOfFrame }

    public static class Observable
    {
        public static IObservable<long> Timer(TimeSpan dueTime)
        {
            return Frames(dueTime, TimeSpan.Zero, false, n => n);
        }
        public static IObservable<long> Interval(TimeSpan period)
        {
            return Frames(period, period, true, n => n);
        }
        /// <summary>
        /// frameCountType is ignored: the value comes on the first frame check after Subscribe,
        /// where UniRx waits for FixedUpdate or the end of the frame when those are asked for.
        /// </summary>
        public static IObservable<Unit> NextFrame(FrameCountType frameCountType = FrameCountType.Update)
        {
            return Frames(TimeSpan.Zero, TimeSpan.Zero, false, n => new Unit());
        }
        public static IObservable<long> EveryUpdate()
        {
            return Frames(TimeSpan.Zero, TimeSpan.Zero, true, n => n);
        }
        public static IObservable<TR> Select<T, TR>(this IObservable<T> source, Func<T, TR> selector)
        {
            return new Source<TR>(onNext => source.Subscribe(x => onNext(selector(x))));
        }
        public static IObservable<T> DistinctUntilChanged<T>(this IObservable<T> source)
        {
            return new Source<T>(onNext =>
            {
                bool any = false;
                T last = default(T);
                return source.Subscribe(x =>
                {
                    if (any && EqualityComparer<T>.Default.Equals(last, x)) return;
                    any = true;
                    last = x;
                    onNext(x);
                });
            });
        }

        // Checked once per frame from the frame after Subscribe: a value once `due` has passed, then
        // (if repeat) one every `period`, at most one a frame. A callback that throws ends the sequence.
        static IObservable<T> Frames<T>(TimeSpan due, TimeSpan period, bool repeat, Func<long, T> value)
        {
            return new Source<T>(onNext =>
            {
                float next = Time.time + (float)due.TotalSeconds;
                int frame = Player.frameCount;
                long count = 0;
                bool done = false;
                return Player.EveryFrame(() =>
                {
                    if (done || Player.frameCount == frame || Time.time < next) return !done;
                    next += (float)period.TotalSeconds;
                    // A Timer stops here without calling OnCompleted, unlike UniRx, whose Timer
                    // completes after its single value.
                    done = !repeat;
                    try
                    {
                        onNext(value(count++));
                    }
                    catch
                    {
                        done = true;
                        throw;
                    }
                    return !done;
                });
            });
        }
    }

    public static class ObservableExtensions
    {
        public static IDisposable Subscribe<T>(this IObservable<T> source, Action<T> onNext)
        {
            return source.Subscribe(new Observer<T>(onNext));
        }
    }

    public static partial class DisposableExtensions
    {
        // Disposed when the component's GameObject is destroyed.
        public static T AddTo<T>(this T disposable, Component gameObjectComponent) where T : IDisposable
        {
            var subscription = disposable as Subscription;
            if (subscription != null)
            {
                subscription.owner = gameObjectComponent;
            }
            // The component is polled each frame, and the disposal comes on the first check after
            // it is destroyed, where UniRx disposes from the GameObject's OnDestroy.
            Player.EveryFrame(() =>
            {
                if (subscription != null && subscription.disposed) return false;
                if (!(gameObjectComponent == null)) return true;
                disposable.Dispose();
                return false;
            });
            return disposable;
        }
    }

    sealed class Source<T> : IObservable<T>
    {
        readonly Func<Action<T>, IDisposable> subscribe;
        public Source(Func<Action<T>, IDisposable> subscribe)
        {
            this.subscribe = subscribe;
        }
        public IDisposable Subscribe(IObserver<T> observer)
        {
            var subscription = new Subscription();
            subscription.inner = subscribe(x =>
            {
                // Added to a component that has been destroyed since (Unity's == null).
                if ((object)subscription.owner != null && subscription.owner == null) subscription.Dispose();
                if (!subscription.disposed) observer.OnNext(x);
            });
            return subscription;
        }
    }

    sealed class Subscription : IDisposable
    {
        public IDisposable inner;
        public bool disposed;
        public Component owner;
        public void Dispose()
        {
            disposed = true;
            if (inner != null) inner.Dispose();
        }
    }

    sealed class Observer<T> : IObserver<T>
    {
        readonly Action<T> onNext;
        public Observer(Action<T> onNext)
        {
            this.onNext = onNext;
        }
        public void OnNext(T value)
        {
            onNext(value);
        }
        public void OnError(Exception error)
        {
            throw error;
        }
        public void OnCompleted()
        {
        }
    }
}
