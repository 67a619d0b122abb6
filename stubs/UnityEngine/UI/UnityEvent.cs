// Stand-in for Unity's UnityEngine.Events (UnityAction delegates, UnityEventBase, UnityEvent and its generic forms).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
    public delegate void UnityAction<T0, T1, T2>(T0 arg0, T1 arg1, T2 arg2);
    public delegate void UnityAction<T0, T1, T2, T3>(T0 arg0, T1 arg1, T2 arg2, T3 arg3);

    public enum UnityEventCallState { Off = 0, EditorAndRuntime = 1, RuntimeOnly = 2 }

    [Serializable]
    public abstract partial class UnityEventBase
    {
        // Runtime listeners are kept outside the instance, so Instantiate (which copies serialized fields)
        // does not carry them over to the clone, as in Unity where only persistent listeners are serialized.
        static readonly ConditionalWeakTable<UnityEventBase, List<Delegate>> s_Runtime = new ConditionalWeakTable<UnityEventBase, List<Delegate>>();
        internal List<Delegate> Calls => s_Runtime.GetValue(this, _ => new List<Delegate>());

        protected void AddCall(Delegate d) { if (d != null) Calls.Add(d); }
        protected void RemoveCall(Delegate d)
        {
            if (d == null) return;
            List<Delegate> c = Calls;
            // Unity removes every registration of the same target and method.
            c.RemoveAll(x => x.Target == d.Target && x.Method == d.Method);
        }
        public void RemoveAllListeners() => Calls.Clear();
        public int GetPersistentEventCount() => 0;
        public Object GetPersistentTarget(int index) => null;
        public string GetPersistentMethodName(int index) => "";
        public void SetPersistentListenerState(int index, UnityEventCallState state) { }
        public override string ToString() => base.ToString() + " " + GetType().FullName;

        protected void InvokeCalls(Action<Delegate> call)
        {
            // A snapshot, so listeners added or removed while invoking take effect on the next Invoke.
            // An exception in a listener propagates to the caller, as in Unity.
            foreach (Delegate d in Calls.ToArray()) call(d);
        }
    }

    [Serializable]
    public partial class UnityEvent : UnityEventBase
    {
        public UnityEvent() { }
        public void AddListener(UnityAction call) => AddCall(call);
        public void RemoveListener(UnityAction call) => RemoveCall(call);
        public void Invoke() => InvokeCalls(d => ((UnityAction)d)());
    }

    [Serializable]
    public partial class UnityEvent<T0> : UnityEventBase
    {
        public UnityEvent() { }
        public void AddListener(UnityAction<T0> call) => AddCall(call);
        public void RemoveListener(UnityAction<T0> call) => RemoveCall(call);
        public void Invoke(T0 arg0) => InvokeCalls(d => ((UnityAction<T0>)d)(arg0));
    }

    [Serializable]
    public partial class UnityEvent<T0, T1> : UnityEventBase
    {
        public UnityEvent() { }
        public void AddListener(UnityAction<T0, T1> call) => AddCall(call);
        public void RemoveListener(UnityAction<T0, T1> call) => RemoveCall(call);
        public void Invoke(T0 arg0, T1 arg1) => InvokeCalls(d => ((UnityAction<T0, T1>)d)(arg0, arg1));
    }

    [Serializable]
    public partial class UnityEvent<T0, T1, T2> : UnityEventBase
    {
        public UnityEvent() { }
        public void AddListener(UnityAction<T0, T1, T2> call) => AddCall(call);
        public void RemoveListener(UnityAction<T0, T1, T2> call) => RemoveCall(call);
        public void Invoke(T0 arg0, T1 arg1, T2 arg2) => InvokeCalls(d => ((UnityAction<T0, T1, T2>)d)(arg0, arg1, arg2));
    }

    [Serializable]
    public partial class UnityEvent<T0, T1, T2, T3> : UnityEventBase
    {
        public UnityEvent() { }
        public void AddListener(UnityAction<T0, T1, T2, T3> call) => AddCall(call);
        public void RemoveListener(UnityAction<T0, T1, T2, T3> call) => RemoveCall(call);
        public void Invoke(T0 arg0, T1 arg1, T2 arg2, T3 arg3) => InvokeCalls(d => ((UnityAction<T0, T1, T2, T3>)d)(arg0, arg1, arg2, arg3));
    }
}
