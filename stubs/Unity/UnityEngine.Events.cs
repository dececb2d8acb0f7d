// Stand-in for UnityEngine.Events: UnityAction delegates and the UnityEvent family (runtime listeners).
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    /// <summary>
    /// Listeners run in the order they were added. Invoke works on a copy of the list, so a
    /// listener added or removed during an Invoke does not change that Invoke.
    /// </summary>
    [Serializable]
    public abstract class UnityEventBase
    {
        /// <summary>
        /// Only listeners added at run time are held, while Unity's events also invoke persistent
        /// calls set in the Inspector.
        /// </summary>
        List<Delegate> calls;

        protected void AddCall(Delegate call)
        {
            if (call == null)
            {
                return;
            }
            if (calls == null)
            {
                calls = new List<Delegate>();
            }
            calls.Add(call);
        }

        protected void RemoveCall(Delegate call)
        {
            if (calls != null && call != null)
            {
                calls.RemoveAll(c => c.Equals(call));
            }
        }

        protected Delegate[] GetCalls()
        {
            return calls == null ? Array.Empty<Delegate>() : calls.ToArray();
        }

        public void RemoveAllListeners()
        {
            if (calls != null)
            {
                calls.Clear();
            }
        }
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) { AddCall(call); }
        public void RemoveListener(UnityAction call) { RemoveCall(call); }

        public void Invoke()
        {
            foreach (Delegate call in GetCalls())
            {
                ((UnityAction)call)();
            }
        }
    }

    [Serializable]
    public abstract class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) { AddCall(call); }
        public void RemoveListener(UnityAction<T0> call) { RemoveCall(call); }

        public void Invoke(T0 arg0)
        {
            foreach (Delegate call in GetCalls())
            {
                ((UnityAction<T0>)call)(arg0);
            }
        }
    }

    [Serializable]
    public abstract class UnityEvent<T0, T1> : UnityEventBase
    {
        public void AddListener(UnityAction<T0, T1> call) { AddCall(call); }
        public void RemoveListener(UnityAction<T0, T1> call) { RemoveCall(call); }

        public void Invoke(T0 arg0, T1 arg1)
        {
            foreach (Delegate call in GetCalls())
            {
                ((UnityAction<T0, T1>)call)(arg0, arg1);
            }
        }
    }
}
