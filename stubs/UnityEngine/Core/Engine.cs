// Stand-in for the Unity player loop (the host's part): boot through [RuntimeInitializeOnLoadMethod],
// then frames of Start, FixedUpdate at 0.02 s, Update, coroutines, Invoke, LateUpdate, end-of-frame destroys.
// The player and the tests drive it: Engine.Boot(assembly), then Engine.Frame() or Engine.Run(n).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class Engine
    {
        const BindingFlags Any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        static readonly List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();
        static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();
        static readonly List<(Object obj, float at)> s_Destroy = new List<(Object, float)>();
        static readonly List<InvokeEntry> s_Invokes = new List<InvokeEntry>();
        static readonly Dictionary<(Type, string), MethodInfo> s_Methods = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Seconds one frame advances Time.time by (the player's fixed step).</summary>
        public static float FrameStep = 1f / 60f;
        /// <summary>Run after each FixedUpdate step (physics stand-ins hook here).</summary>
        public static event Action PhysicsStep;
        /// <summary>Raised after each whole frame.</summary>
        public static event Action FrameEnded;
        /// <summary>Raised by Reset, so that the stand-ins of outside services forget their state too.</summary>
        public static event Action Resetting;

        sealed class InvokeEntry { public MonoBehaviour target; public string method; public float at; public float repeat; }

        // ---- boot ----
        public static void Boot(params Assembly[] assemblies)
        {
            var methods = assemblies.SelectMany(SafeTypes)
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                .Select(m => (m, a: m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>()))
                .Where(p => p.a != null).ToList();
            void RunStage(params RuntimeInitializeLoadType[] stages)
            {
                foreach (var (m, a) in methods.Where(p => stages.Contains(p.a.loadType)))
                {
                    try { m.Invoke(null, null); }
                    catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
                }
            }
            // The four early stages run in a single pass in the order the methods were found, so a
            // BeforeSceneLoad method can run ahead of a SubsystemRegistration one; Unity finishes
            // each stage before starting the next.
            RunStage(RuntimeInitializeLoadType.SubsystemRegistration, RuntimeInitializeLoadType.AfterAssembliesLoaded,
                     RuntimeInitializeLoadType.BeforeSplashScreen, RuntimeInitializeLoadType.BeforeSceneLoad);
            SceneManager.LoadFirstScene();
            RunStage(RuntimeInitializeLoadType.AfterSceneLoad);
        }
        static IEnumerable<Type> SafeTypes(Assembly a)
        {
            try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
        }

        /// <summary>Forgets every object and timer, as a fresh player would start (for tests).</summary>
        public static void Reset()
        {
            foreach (GameObject g in GameObject.s_All.ToArray())
            {
                g.m_Destroyed = true;
                foreach (Component c in g.m_Components) c.m_Destroyed = true;   // statics holding a component see null
            }
            GameObject.s_All.Clear(); Object.s_Loose.Clear();
            s_Behaviours.Clear(); s_Coroutines.Clear(); s_Destroy.Clear(); s_Invokes.Clear();
            Time.Reset();
            Input.ResetKeys();
            SceneManager.ResetScenes();
            Resetting?.Invoke();
        }

        public static void Run(int frames) { for (int i = 0; i < frames; i++) Frame(); }

        /// <summary>Runs frames until the condition holds or the frame budget is spent; true when it held.</summary>
        public static bool RunUntil(Func<bool> condition, int maxFrames = 10000)
        {
            for (int i = 0; i < maxFrames; i++) { if (condition()) return true; Frame(); }
            return condition();
        }

        public static void Frame()
        {
            Time.BeginFrame(FrameStep);
            CallStarts();
            while (Time.fixedTime + Time.fixedDeltaTime <= Time.time + 1e-6f)
            {
                Time.BeginFixed();
                Each("FixedUpdate");
                PhysicsStep?.Invoke();
                StepCoroutines(Coroutine.When.FixedUpdate);
                Time.EndFixed();
            }
            Each("Update");
            RunInvokes();
            StepCoroutines(Coroutine.When.Update);
            Each("LateUpdate");
            StepCoroutines(Coroutine.When.EndOfFrame);
            FlushDestroys();
            FrameEnded?.Invoke();
        }

        static void CallStarts()
        {
            for (int guard = 0; guard < 8; guard++)
            {
                var pending = Ordered().Where(b => !b.m_Started && b.isActiveAndEnabled).ToList();
                if (pending.Count == 0) return;
                foreach (MonoBehaviour b in pending)
                {
                    if (b.m_Started || !b.isActiveAndEnabled) continue;
                    b.m_Started = true;
                    MethodInfo m = FindMethod(b.GetType(), "Start");
                    if (m == null) continue;
                    object r = Call(b, m, null);
                    if (r is IEnumerator e && Object.IsAlive(b) && b.gameObject.activeInHierarchy) StartCoroutine(b, e);
                }
            }
        }

        static readonly Dictionary<Type, int> s_Order = new Dictionary<Type, int>();
        static int OrderOf(Type t)
        {
            if (!s_Order.TryGetValue(t, out int o)) s_Order[t] = o = t.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
            return o;
        }
        static IEnumerable<MonoBehaviour> Ordered() => s_Behaviours.ToArray().OrderBy(b => OrderOf(b.GetType()));

        static void Each(string message)
        {
            foreach (MonoBehaviour b in Ordered())
            {
                if (!Object.IsAlive(b) || !b.m_Started || !b.isActiveAndEnabled) continue;
                MethodInfo m = FindMethod(b.GetType(), message);
                if (m != null) Call(b, m, null);
            }
        }

        static object Call(object target, MethodInfo m, object[] args)
        {
            try { return m.Invoke(target, args); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); return null; }
        }

        public static MethodInfo FindMethod(Type t, string name)
        {
            if (s_Methods.TryGetValue((t, name), out MethodInfo m)) return m;
            for (Type bt = t; bt != null && m == null; bt = bt.BaseType)
                m = bt.GetMethods(Any | BindingFlags.DeclaredOnly).Where(x => x.Name == name && x.GetParameters().Length <= 1)
                      .OrderBy(x => x.GetParameters().Length).FirstOrDefault();
            return s_Methods[(t, name)] = m;
        }

        /// <summary>Calls a message method (Awake, OnCollisionEnter, SendMessage targets) by name; false when there is none.</summary>
        public static bool InvokeMessage(object target, string name, object arg)
        {
            MethodInfo m = FindMethod(target.GetType(), name);
            if (m == null) return false;
            object r = Call(target, m, m.GetParameters().Length == 0 ? null : new[] { arg });
            // Any message that returns an IEnumerator is started as a coroutine here, Awake
            // included; Unity never runs Awake as a coroutine.
            if (r is IEnumerator e && target is MonoBehaviour mb && mb.gameObject.activeInHierarchy) StartCoroutine(mb, e);
            return true;
        }

        // ---- lifecycle ----
        internal static void Register(Component c) { if (c is MonoBehaviour mb) s_Behaviours.Add(mb); }
        internal static void Unregister(Component c) { if (c is MonoBehaviour mb) s_Behaviours.Remove(mb); }
        internal static void Awaken(Behaviour b)
        {
            if (b.m_Awoken) return;
            b.m_Awoken = true;
            if (b is MonoBehaviour) InvokeMessage(b, "Awake", null);
        }
        internal static void Enable(Behaviour b)
        {
            if (b.m_OnEnabled || !Object.IsAlive(b)) return;
            b.m_OnEnabled = true;
            if (b is MonoBehaviour) InvokeMessage(b, "OnEnable", null);
            b.OnEnabledByEngine();
        }
        internal static void Disable(Behaviour b)
        {
            if (!b.m_OnEnabled) return;
            b.m_OnEnabled = false;
            if (b is MonoBehaviour mb)
            {
                InvokeMessage(b, "OnDisable", null);
                if (!mb.gameObject.activeInHierarchy || mb.m_Destroyed) mb.StopAllCoroutines();
            }
            b.OnDisabledByEngine();
        }
        internal static void Destroyed(MonoBehaviour mb)
        {
            mb.StopAllCoroutines();
            CancelInvoke(mb, null);
            if (mb.m_Awoken) InvokeMessage(mb, "OnDestroy", null);
        }

        /// <summary>Quits as the player does on exit: OnApplicationQuit on every behaviour.</summary>
        public static void Quit()
        {
            foreach (MonoBehaviour b in Ordered()) if (Object.IsAlive(b)) InvokeMessage(b, "OnApplicationQuit", null);
            Application.RaiseQuitting();
        }

        internal static void ScheduleDestroy(Object o, float t)
        {
            if (t <= 0f) s_Destroy.Add((o, -1f)); else s_Destroy.Add((o, Time.time + t));
        }
        static void FlushDestroys()
        {
            foreach (var d in s_Destroy.ToArray())
            {
                if (d.at > Time.time) continue;
                s_Destroy.Remove(d);
                if (Object.IsAlive(d.obj)) d.obj.DestroyNow();
            }
        }

        // ---- coroutines ----
        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine(owner, routine);
            owner.m_Coroutines.Add(c);
            s_Coroutines.Add(c);
            c.Step();
            return c;
        }
        internal static void Finished(Coroutine c) { s_Coroutines.Remove(c); c.m_Owner?.m_Coroutines.Remove(c); }
        static void StepCoroutines(Coroutine.When when)
        {
            foreach (Coroutine c in s_Coroutines.ToArray())
                if (!c.m_Done && c.m_Started && c.Ready(when)) c.Step();
            foreach (Coroutine c in s_Coroutines) c.m_Started = true;
        }

        // ---- invoke ----
        internal static void AddInvoke(MonoBehaviour mb, string method, float time, float repeat) =>
            s_Invokes.Add(new InvokeEntry { target = mb, method = method, at = Time.time + Math.Max(0f, time), repeat = repeat });
        internal static void CancelInvoke(MonoBehaviour mb, string method) => s_Invokes.RemoveAll(i => i.target == (object)mb && (method == null || i.method == method));
        internal static bool IsInvoking(MonoBehaviour mb, string method) => s_Invokes.Any(i => i.target == (object)mb && (method == null || i.method == method));
        static void RunInvokes()
        {
            foreach (InvokeEntry i in s_Invokes.ToArray())
            {
                if (i.at > Time.time + 1e-6f || !s_Invokes.Contains(i)) continue;
                if (!Object.IsAlive(i.target)) { s_Invokes.Remove(i); continue; }
                if (i.repeat > 0f) i.at += i.repeat; else s_Invokes.Remove(i);
                if (!i.target.gameObject.activeInHierarchy && i.repeat > 0f) continue;
                InvokeMessage(i.target, i.method, null);
            }
        }
    }
}
