// Stand-in (compile surface, to be filled)
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
namespace UniRx
{
    [Serializable]
    public struct Unit { }   // only used as a lambda parameter type (RegisterScreen.cs:90)
    public static class Observable
    {
        public static IObservable<long> Timer(TimeSpan dueTime) { throw null; }
        public static IObservable<long> Interval(TimeSpan period) { throw null; }
        public static IObservable<Unit> NextFrame(FrameCountType frameCountType = FrameCountType.Update) { throw null; }
        public static IObservable<long> EveryUpdate() { throw null; }
        public static IObservable<TR> Select<T, TR>(this IObservable<T> source, Func<T, TR> selector) { throw null; }
        public static IObservable<T> DistinctUntilChanged<T>(this IObservable<T> source) { throw null; }
    }
    public enum FrameCountType { Update, FixedUpdate, EndOfFrame }
    public static class ObservableExtensions
    {
        public static IDisposable Subscribe<T>(this IObservable<T> source, Action<T> onNext) { throw null; }
    }
    public static partial class DisposableExtensions
    {
        public static T AddTo<T>(this T disposable, UnityEngine.Component gameObjectComponent) where T : IDisposable { throw null; }
    }
}
