// Stand-in for Unity's coroutines and yield instructions: null, WaitForSeconds[Realtime], WaitUntil, WaitWhile,
// WaitForEndOfFrame, WaitForFixedUpdate, nested IEnumerator, Coroutine and AsyncOperation.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal enum When { Update, FixedUpdate, EndOfFrame }
        internal readonly MonoBehaviour m_Owner;
        internal readonly IEnumerator m_Root;
        internal readonly string m_MethodName;
        readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        object m_Wait;
        float m_WaitUntilTime;
        internal bool m_Done, m_Started;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_Owner = owner; m_Root = routine;
            m_MethodName = NameOf(routine);
            m_Stack.Push(routine);
        }
        static string NameOf(IEnumerator e)
        {
            string n = e.GetType().Name; // compiler names iterators "<Method>d__N"
            int a = n.IndexOf('<'), b = n.IndexOf('>');
            return a >= 0 && b > a ? n.Substring(a + 1, b - a - 1) : n;
        }

        internal void Stop() { m_Done = true; Engine.Finished(this); }
        /// <summary>
        /// This public IsDone has no counterpart on Unity's Coroutine, which exposes no public
        /// members.
        /// </summary>
        public bool IsDone => m_Done;

        internal bool Ready(When when)
        {
            switch (m_Wait)
            {
                case null: return when == When.Update;
                case WaitForEndOfFrame _: return when == When.EndOfFrame;
                case WaitForFixedUpdate _: return when == When.FixedUpdate;
                case WaitForSeconds _: return when == When.Update && Time.time + 1e-6f >= m_WaitUntilTime;
                case CustomYieldInstruction c: return when == When.Update && !c.keepWaiting;
                case Coroutine c: return when == When.Update && c.m_Done;
                case AsyncOperation op: return when == When.Update && op.isDone;
                default: return when == When.Update;
            }
        }

        internal void Step()
        {
            while (m_Stack.Count > 0)
            {
                if (m_Done) return;
                IEnumerator top = m_Stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); Stop(); return; }
                if (m_Done) return;
                if (!more) { m_Stack.Pop(); continue; }
                object y = top.Current;
                if (y is IEnumerator nested && !(y is CustomYieldInstruction)) { m_Stack.Push(nested); continue; }
                m_Wait = y;
                if (y is WaitForSeconds w) m_WaitUntilTime = Time.time + w.m_Seconds;
                return;
            }
            Stop();
        }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        float m_WaitUntilTime = -1f;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (m_WaitUntilTime < 0f) m_WaitUntilTime = Time.realtimeSinceStartup + waitTime;
                bool wait = Time.realtimeSinceStartup + 1e-6f < m_WaitUntilTime;
                if (!wait) m_WaitUntilTime = -1f;
                return wait;
            }
        }
    }
    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> m_Predicate;
        public WaitUntil(Func<bool> predicate) { m_Predicate = predicate; }
        public override bool keepWaiting => !m_Predicate();
    }
    public sealed class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> m_Predicate;
        public WaitWhile(Func<bool> predicate) { m_Predicate = predicate; }
        public override bool keepWaiting => m_Predicate();
    }

    public partial class AsyncOperation : YieldInstruction
    {
        bool m_Done;
        public bool isDone { get => m_Done; internal set { bool was = m_Done; m_Done = value; if (value && !was) completed?.Invoke(this); } }
        /// <summary>
        /// Unless a subclass overrides it, progress here is only 0 or 1; Unity reports values in
        /// between while the operation runs.
        /// </summary>
        public virtual float progress => m_Done ? 1f : 0f;
        public bool allowSceneActivation { get; set; } = true;
        public int priority { get; set; }
        /// <summary>
        /// A plain event here, so a handler added after the operation has completed never runs;
        /// Unity calls such a late handler at once.
        /// </summary>
        public event Action<AsyncOperation> completed;
    }
}
