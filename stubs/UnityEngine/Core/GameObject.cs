// Stand-in for Unity's GameObject: components, hierarchy activation, tags, layers, Find by name, path and tag.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum SendMessageOptions { RequireReceiver, DontRequireReceiver }

    public sealed partial class GameObject : Object
    {
        internal static readonly List<GameObject> s_All = new List<GameObject>();
        internal readonly List<Component> m_Components = new List<Component>();
        internal bool m_ActiveSelf = true;
        internal bool m_SuppressAwake;
        internal Scene m_Scene = SceneManager.GetActiveScene();
        Transform m_Transform;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, false, false) { }
        public GameObject(string name, params Type[] components) : this(name, components.Any(t => t == typeof(RectTransform)), false)
        {
            foreach (Type t in components) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }
        internal GameObject(string name, bool rect, bool suppressAwake)
        {
            this.name = name;
            m_SuppressAwake = suppressAwake;
            m_Transform = rect ? new RectTransform() : new Transform();
            m_Transform.m_GameObject = this;
            m_Components.Add(m_Transform);
            s_All.Add(this);
        }

        public Transform transform => m_Transform;
        internal void ReplaceTransform(Transform t)
        {
            m_Transform.CopyTo(t);
            int i = m_Components.IndexOf(m_Transform);
            m_Components[i] = t;
            t.m_GameObject = this;
            m_Transform.m_Destroyed = true;
            m_Transform = t;
        }
        public GameObject gameObject => this;
        /// <summary>
        /// Any string can be set as a tag here; Unity throws a UnityException for a tag that is not
        /// defined.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        /// <summary>
        /// Any int is stored here; Unity accepts only layers 0 to 31 and logs an error for others.
        /// </summary>
        public int layer { get; set; }
        public bool isStatic { get; set; }
        public Scene scene => transform.root.gameObject.m_Scene;
        public bool CompareTag(string tag) => this.tag == tag;
        public bool activeSelf => m_ActiveSelf;
        public bool activeInHierarchy => m_ActiveSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value) return;
            bool was = activeInHierarchy;
            m_ActiveSelf = value;
            if (was != activeInHierarchy) HierarchyActiveChanged(activeInHierarchy);
        }

        internal void HierarchyActiveChanged(bool nowActive)
        {
            // Unity activates parents before children (Awake, OnEnable), deactivates the same order.
            var nodes = new List<GameObject>();
            CollectFrom(this, nodes);
            if (nowActive)
            {
                foreach (GameObject go in nodes) foreach (Component c in go.m_Components.ToArray()) if (c is Behaviour b) Engine.Awaken(b);
                foreach (GameObject go in nodes) foreach (Component c in go.m_Components.ToArray()) if (c is Behaviour b && b.enabled) Engine.Enable(b);
            }
            else
                foreach (GameObject go in nodes) foreach (Component c in go.m_Components.ToArray()) if (c is Behaviour b && b.enabled) Engine.Disable(b);
        }
        // The changed object itself counts even when it was just deactivated (its OnDisable runs).
        static void CollectFrom(GameObject root, List<GameObject> into)
        {
            into.Add(root);
            foreach (Transform c in root.transform.m_Children.ToArray()) Collect(c.gameObject, into, false);
        }
        static void Collect(GameObject go, List<GameObject> into, bool activating)
        {
            if (!go.m_ActiveSelf) return;
            into.Add(go);
            foreach (Transform c in go.transform.m_Children.ToArray()) Collect(c.gameObject, into, activating);
        }

        internal void ActivateHierarchyAfterClone()
        {
            if (activeInHierarchy) HierarchyActiveChanged(true);
        }

        // ---- components ----
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (type == typeof(RectTransform) || type.IsSubclassOf(typeof(Transform)))
            {
                if (!(m_Transform is RectTransform)) ReplaceTransform((Transform)Activator.CreateInstance(type, true));
                return m_Transform;
            }
            Component c = AddComponentNoAwake(type);
            if (!m_SuppressAwake && activeInHierarchy && c is Behaviour b)
            {
                Engine.Awaken(b);
                if (b.enabled && Object.IsAlive(b)) Engine.Enable(b);
            }
            return c;
        }
        internal Component AddComponentNoAwake(Type type)
        {
            foreach (RequireComponent rc in type.GetCustomAttributes<RequireComponent>(true))
                foreach (Type t in new[] { rc.m_Type0, rc.m_Type1, rc.m_Type2 })
                    if (t != null && GetComponent(t) == null) AddComponent(t);
            var c = (Component)Activator.CreateInstance(type, true);
            c.m_GameObject = this;
            c.name = name;
            m_Components.Add(c);
            Engine.Register(c);
            return c;
        }
        internal void RemoveComponent(Component c) => m_Components.Remove(c);

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => m_Components.FirstOrDefault(c => IsAlive(c) && type.IsInstanceOfType(c));
        public Component GetComponent(string type) => m_Components.FirstOrDefault(c => IsAlive(c) && c.GetType().Name == type);
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null && !(component is Object o && !IsAlive(o)); }
        public bool TryGetComponent(Type type, out Component component) { component = GetComponent(type); return component != null; }
        public T[] GetComponents<T>() => m_Components.Where(c => IsAlive(c) && c is T).Cast<T>().ToArray();
        public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(GetComponents<T>()); }
        public Component[] GetComponents(Type type) => m_Components.Where(c => IsAlive(c) && type.IsInstanceOfType(c)).ToArray();

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => (T)(object)GetComponentInChildren(typeof(T), includeInactive);
        public Component GetComponentInChildren(Type type) => GetComponentInChildren(type, false);
        public Component GetComponentInChildren(Type type, bool includeInactive) => ComponentsInChildren(type, includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => ComponentsInChildren(typeof(T), includeInactive).Cast<T>().ToArray();
        public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(GetComponentsInChildren<T>(includeInactive)); }
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => ComponentsInChildren(type, includeInactive).ToArray();
        IEnumerable<Component> ComponentsInChildren(Type type, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            foreach (Component c in m_Components.ToArray()) if (IsAlive(c) && type.IsInstanceOfType(c)) yield return c;
            foreach (Transform ch in transform.m_Children.ToArray())
                foreach (Component c in ch.gameObject.ComponentsInChildren(type, includeInactive)) yield return c;
        }
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => (T)(object)GetComponentInParent(typeof(T), includeInactive);
        public Component GetComponentInParent(Type type, bool includeInactive = false) => ComponentsInParent(type, includeInactive).FirstOrDefault();
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => ComponentsInParent(typeof(T), includeInactive).Cast<T>().ToArray();
        IEnumerable<Component> ComponentsInParent(Type type, bool includeInactive)
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                foreach (Component c in t.gameObject.m_Components.ToArray()) if (IsAlive(c) && type.IsInstanceOfType(c)) yield return c;
            }
        }

        // ---- messages ----
        public void SendMessage(string methodName) => SendMessage(methodName, null, SendMessageOptions.RequireReceiver);
        public void SendMessage(string methodName, object value) => SendMessage(methodName, value, SendMessageOptions.RequireReceiver);
        public void SendMessage(string methodName, SendMessageOptions options) => SendMessage(methodName, null, options);
        public void SendMessage(string methodName, object value, SendMessageOptions options)
        {
            bool any = false;
            // Receivers are called even when this object is inactive; Unity sends no messages to
            // inactive objects.
            foreach (Component c in m_Components.ToArray())
                if (c is MonoBehaviour mb && IsAlive(mb)) any |= Engine.InvokeMessage(mb, methodName, value);
            if (!any && options == SendMessageOptions.RequireReceiver)
                Debug.LogError($"SendMessage {methodName} has no receiver!");
        }
        public void SendMessageUpwards(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            // The options argument is ignored and every level sends with DontRequireReceiver, so a
            // missing receiver is never logged, unlike Unity with RequireReceiver.
            for (Transform t = transform; t != null; t = t.parent) t.gameObject.SendMessage(methodName, value, SendMessageOptions.DontRequireReceiver);
        }
        public void BroadcastMessage(string methodName, object parameter = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            // Every level sends with DontRequireReceiver, so no missing-receiver error is logged
            // even when RequireReceiver is passed, where Unity would report one.
            SendMessage(methodName, parameter, SendMessageOptions.DontRequireReceiver);
            foreach (Transform ch in transform.m_Children.ToArray()) ch.gameObject.BroadcastMessage(methodName, parameter, options);
        }

        // ---- find ----
        static IEnumerable<GameObject> Live(bool activeOnly) => s_All.ToArray().Where(g => IsAlive(g) && (!activeOnly || g.activeInHierarchy));
        public static GameObject Find(string name)
        {
            if (name == null) return null;
            if (name.Contains("/"))
            {
                bool rooted = name.StartsWith("/");
                string[] parts = name.Trim('/').Split('/');
                foreach (GameObject g in Live(true).Where(g => g.name == parts[parts.Length - 1]))
                {
                    Transform t = g.transform; bool ok = true;
                    for (int i = parts.Length - 2; i >= 0; i--)
                    {
                        t = t.parent;
                        if (t == null || t.name != parts[i]) { ok = false; break; }
                    }
                    if (ok && (!rooted || t.parent == null)) return g;
                }
                return null;
            }
            return Live(true).FirstOrDefault(g => g.name == name);
        }
        public static GameObject FindWithTag(string tag) => FindGameObjectWithTag(tag);
        /// <summary>
        /// An undefined tag gives null here and an empty array below; Unity throws for a tag that
        /// is not defined.
        /// </summary>
        public static GameObject FindGameObjectWithTag(string tag) => Live(true).FirstOrDefault(g => g.tag == tag);
        public static GameObject[] FindGameObjectsWithTag(string tag) => Live(true).Where(g => g.tag == tag).ToArray();


        internal override void DestroyNow()
        {
            if (m_Destroyed) return;
            foreach (Transform ch in transform.m_Children.ToArray()) ch.gameObject.DestroyNow();
            foreach (Component c in m_Components.ToArray()) if (c is Behaviour b && b.enabled && activeInHierarchy) Engine.Disable(b);
            foreach (Component c in m_Components.ToArray()) c.DestroyNow();
            transform.SetParent(null, true);
            m_Destroyed = true;
            s_All.Remove(this);
        }
    }
}
