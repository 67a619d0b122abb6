// Stand-in for Unity's UnityEngine.Object: names, identity, a destroyed object that equals null,
// Instantiate (clones the hierarchy and field values), Destroy at the end of the frame, Find*.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }

    public partial class Object
    {
        static int s_NextId = 1;
        readonly int m_InstanceID = s_NextId++;
        internal bool m_Destroyed;
        string m_Name = "";

        /// <summary>Every live non-component object (assets, ScriptableObjects); components live on their GameObject.</summary>
        internal static readonly List<Object> s_Loose = new List<Object>();

        public virtual string name { get => m_Name; set => m_Name = value ?? ""; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => m_InstanceID;
        public override int GetHashCode() => m_InstanceID;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !IsAlive(this);
        public override string ToString() => IsAlive(this) ? $"{name} ({GetType().FullName})" : "null";

        internal static bool IsAlive(Object o) => (object)o != null && !o.m_Destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool an = !IsAlive(a), bn = !IsAlive(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => IsAlive(o);

        // ---- destroy ----
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (!IsAlive(obj)) return;
            Engine.ScheduleDestroy(obj, t);
        }
        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (!IsAlive(obj)) return;
            obj.DestroyNow();
        }
        internal virtual void DestroyNow()
        {
            m_Destroyed = true;
            s_Loose.Remove(this);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject.m_Scene = SceneManagement.Scene.DontDestroyOnLoadScene;
        }

        // ---- instantiate ----
        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
            => (T)Instantiate((Object)original, parent, worldPositionStays);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => (T)Instantiate((Object)original, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
            => (T)Instantiate((Object)original, position, rotation, parent);
        public static Object Instantiate(Object original) => Instantiate(original, null, false);
        public static Object Instantiate(Object original, Transform parent) => Instantiate(original, parent, false);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => Instantiate(original, position, rotation, null);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent)
        {
            Object clone = Instantiate(original, parent, false);
            Transform t = (clone as GameObject)?.transform ?? (clone as Component)?.transform;
            if (t != null) { t.position = position; t.rotation = rotation; }
            return clone;
        }
        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace)
        {
            if (!IsAlive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is GameObject || original is Component)
            {
                GameObject srcGo = original as GameObject ?? ((Component)original).gameObject;
                GameObject cloneGo = Cloner.CloneHierarchy(srcGo, parent, instantiateInWorldSpace, out Dictionary<Object, Object> map);
                return original is GameObject ? cloneGo : map[original];
            }
            // A ScriptableObject or other non-hierarchy object is copied memberwise here, so its
            // arrays, lists and nested class instances stay shared with the original. Unity copies
            // the serialized fields of such an object into the clone.
            Object copy = (Object)Cloner.ShallowClone(original);
            copy.m_Destroyed = false;
            typeof(Object).GetField("m_InstanceID", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(copy, s_NextId++);
            copy.name = original.name + "(Clone)";
            s_Loose.Add(copy);
            return copy;
        }

        // ---- find ----
        internal static IEnumerable<Object> AllObjects(bool includeInactive)
        {
            foreach (GameObject go in GameObject.s_All.ToArray())
            {
                if (!IsAlive(go) || (!includeInactive && !go.activeInHierarchy)) continue;
                yield return go;
                foreach (Component c in go.m_Components.ToArray()) if (IsAlive(c)) yield return c;
            }
            foreach (Object o in s_Loose.ToArray()) if (IsAlive(o)) yield return o;
        }
        public static T FindObjectOfType<T>() where T : Object => FindObjectOfType<T>(false);
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => AllObjects(includeInactive).OfType<T>().FirstOrDefault();
        public static Object FindObjectOfType(Type type) => AllObjects(false).FirstOrDefault(type.IsInstanceOfType);
        public static Object FindObjectOfType(Type type, bool includeInactive) => AllObjects(includeInactive).FirstOrDefault(type.IsInstanceOfType);
        public static T[] FindObjectsOfType<T>() where T : Object => AllObjects(false).OfType<T>().ToArray();
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => AllObjects(includeInactive).OfType<T>().ToArray();
        public static Object[] FindObjectsOfType(Type type) => AllObjects(false).Where(type.IsInstanceOfType).ToArray();
        public static Object[] FindObjectsOfType(Type type, bool includeInactive) => AllObjects(includeInactive).Where(type.IsInstanceOfType).ToArray();
        /// <summary>
        /// sortMode is ignored. Results come in the order of the GameObject list, each followed by
        /// its components, then the loose objects. They are not sorted by instance ID, as Unity
        /// does for FindObjectsSortMode.InstanceID.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsOfType<T>(false);
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sortMode) where T : Object
            => FindObjectsOfType<T>(inactive == FindObjectsInactive.Include);
        public static Object[] FindObjectsByType(Type type, FindObjectsSortMode sortMode) => FindObjectsOfType(type, false);
        public static Object[] FindObjectsByType(Type type, FindObjectsInactive inactive, FindObjectsSortMode sortMode)
            => FindObjectsOfType(type, inactive == FindObjectsInactive.Include);
        public static T FindFirstObjectByType<T>() where T : Object => FindObjectOfType<T>(false);
        public static T FindFirstObjectByType<T>(FindObjectsInactive inactive) where T : Object => FindObjectOfType<T>(inactive == FindObjectsInactive.Include);
        public static T FindAnyObjectByType<T>() where T : Object => FindObjectOfType<T>(false);
        public static T FindAnyObjectByType<T>(FindObjectsInactive inactive) where T : Object => FindObjectOfType<T>(inactive == FindObjectsInactive.Include);
    }

    /// <summary>Copies a hierarchy the way Instantiate does: new objects, field values copied, references inside the copy remapped.</summary>
    internal static class Cloner
    {
        const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        internal static object ShallowClone(object o) =>
            typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(o, null);

        internal static GameObject CloneHierarchy(GameObject src, Transform parent, bool worldStays, out Dictionary<Object, Object> map)
        {
            map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var pairs = new List<(Component src, Component dst)>();
            GameObject root = CloneNode(src, map, pairs, true);
            root.name = src.name + "(Clone)";
            if (parent != null) root.transform.SetParent(parent, worldStays);
            else { root.transform.localPosition = src.transform.position; root.transform.localRotation = src.transform.rotation; root.transform.localScale = src.transform.lossyScale; }
            foreach (var (s, d) in pairs) CopyFields(s, d, s.GetType(), map);
            root.m_SuppressAwake = false;
            root.ActivateHierarchyAfterClone();
            return root;
        }

        static GameObject CloneNode(GameObject src, Dictionary<Object, Object> map, List<(Component, Component)> pairs, bool isRoot)
        {
            var go = new GameObject(src.name, src.transform is RectTransform, true);
            map[src] = go;
            go.tag = src.tag; go.layer = src.layer; go.m_ActiveSelf = src.activeSelf;
            go.hideFlags = src.hideFlags;
            map[src.transform] = go.transform;
            pairs.Add((src.transform, go.transform));
            foreach (Component c in src.m_Components)
            {
                if (c is Transform || !Object.IsAlive(c)) continue;
                Component d = go.AddComponentNoAwake(c.GetType());
                map[c] = d;
                pairs.Add((c, d));
            }
            foreach (Transform child in src.transform.m_Children)
            {
                GameObject cc = CloneNode(child.gameObject, map, pairs, false);
                cc.transform.SetParent(go.transform, false);
                cc.transform.localPosition = child.localPosition; cc.transform.localRotation = child.localRotation; cc.transform.localScale = child.localScale;
            }
            return go;
        }

        static void CopyFields(object src, object dst, Type type, Dictionary<Object, Object> map)
        {
            for (Type t = type; t != null && t != typeof(Object); t = t.BaseType)
            {
                if (t == typeof(Transform) || t == typeof(Component) || t == typeof(GameObject)) break;
                foreach (FieldInfo f in t.GetFields(Fields))
                {
                    if (f.IsInitOnly || f.IsLiteral) continue;
                    if (f.IsDefined(typeof(EngineStateAttribute), false) || Unserialized(f.FieldType)) continue;
                    // Every non-readonly instance field that passes the checks above is copied,
                    // including private fields without SerializeField and NonSerialized fields.
                    // Unity's Instantiate copies only serialized fields and leaves the rest at
                    // their initializer values.
                    f.SetValue(dst, CopyValue(f.GetValue(src), map));
                }
            }
            if (src is Transform st && dst is Transform dt) st.CopyLayoutTo(dt);
        }

        // As Unity: a field of a .NET class it doesn't serialize (Dictionary, HashSet, delegates, …) isn't copied;
        // the copy keeps what its own initializer gave.
        static bool Unserialized(Type t) => !t.IsValueType && !t.IsArray && t != typeof(string) && t.Namespace?.StartsWith("System") == true
            && !(t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>));

        static object CopyValue(object v, Dictionary<Object, Object> map)
        {
            switch (v)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out Object m) ? m : o;
                case string _: return v;
                case Array a when !a.GetType().GetElementType().IsPrimitive:
                    {
                        Array c = (Array)a.Clone();
                        for (int i = 0; i < c.Length; i++) c.SetValue(CopyValue(a.GetValue(i), map), i);
                        return c;
                    }
                case Array a: return a.Clone();
                case IList l when v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>):
                    {
                        IList c = (IList)Activator.CreateInstance(v.GetType());
                        foreach (object e in l) c.Add(CopyValue(e, map));
                        return c;
                    }
            }
            Type t = v.GetType();
            if (t.IsClass && t.IsSerializable && !typeof(Delegate).IsAssignableFrom(t) && t.Namespace?.StartsWith("System") != true)
            {
                object c = ShallowClone(v);
                for (Type bt = t; bt != null && bt != typeof(object); bt = bt.BaseType)
                    foreach (FieldInfo f in bt.GetFields(Fields))
                        if (!f.IsInitOnly && !f.IsLiteral) f.SetValue(c, CopyValue(f.GetValue(v), map));
                return c;
            }
            return v;
        }
    }

    /// <summary>Marks stand-in bookkeeping fields that Instantiate must not copy.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    internal sealed class EngineStateAttribute : Attribute { }
}
