// Stand-in for the Firebase Realtime Database (Firebase.Database). Plain: one in-memory JSON tree per database URL
// for this run. References read and write it; queries order by key, child or value, cut by StartAt/EndAt/EqualTo
// and LimitToFirst/LimitToLast as the service does; ValueChanged fires on the main thread once on subscribing and
// after each write under the watched path.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Firebase.Database
{
    public sealed class FirebaseDatabase
    {
        static readonly Dictionary<string, FirebaseDatabase> s_Instances = new Dictionary<string, FirebaseDatabase>();
        static readonly object s_Lock = new object();

        internal readonly object m_Lock = new object();
        internal JObject m_Root = new JObject();
        internal readonly List<(Query q, EventHandler<ValueChangedEventArgs> h)> m_Watchers = new List<(Query, EventHandler<ValueChangedEventArgs>)>();

        FirebaseDatabase(FirebaseApp app, string url) { App = app; Url = url; }

        public FirebaseApp App { get; }
        internal string Url { get; }

        public static FirebaseDatabase DefaultInstance
        {
            get
            {
                FirebaseApp.HookReset();
                FirebaseApp app = FirebaseApp.DefaultInstance;
                return GetInstance(app, app.Options.DatabaseUrl?.ToString() ?? "");
            }
        }
        public static FirebaseDatabase GetInstance(string url) => GetInstance(FirebaseApp.DefaultInstance, url);
        public static FirebaseDatabase GetInstance(FirebaseApp app) => GetInstance(app, app.Options.DatabaseUrl?.ToString() ?? "");
        public static FirebaseDatabase GetInstance(FirebaseApp app, string url)
        {
            FirebaseApp.HookReset();
            string key = (url ?? "").TrimEnd('/');
            lock (s_Lock)
            {
                if (!s_Instances.TryGetValue(key, out FirebaseDatabase d)) s_Instances[key] = d = new FirebaseDatabase(app, key);
                return d;
            }
        }

        internal static void ResetAll() { lock (s_Lock) s_Instances.Clear(); }

        public DatabaseReference RootReference => new DatabaseReference(this, new string[0]);
        public DatabaseReference GetReference(string path) => new DatabaseReference(this, Paths.Split(path));

        // ---- the tree ----
        internal JToken Read(string[] path)
        {
            JToken t = m_Root;
            foreach (string p in path)
            {
                if (!(t is JObject o) || !o.TryGetValue(p, out t)) return null;
            }
            return t;
        }

        internal void Write(string[] path, JToken value)
        {
            // A non-object value written at the root empties the whole tree in this stub; the
            // service would store the primitive itself at the root.
            if (path.Length == 0) { m_Root = value as JObject ?? new JObject(); return; }
            JObject o = m_Root;
            for (int i = 0; i < path.Length - 1; i++)
            {
                if (!(o[path[i]] is JObject next))
                {
                    if (value == null) return;
                    o[path[i]] = next = new JObject();
                }
                o = next;
            }
            if (value == null) o.Remove(path[^1]);
            else o[path[^1]] = value;
            Prune(path);
        }

        // An object left with no children is removed, as the service keeps no empty nodes.
        void Prune(string[] path)
        {
            for (int n = path.Length - 1; n >= 1; n--)
            {
                string[] parent = path.Take(n).ToArray();
                if (Read(parent) is JObject po && !po.HasValues) Write(parent, null); else break;
            }
        }

        /// <summary>
        /// Every watcher on an ancestor or descendant of the written path fires, even when its
        /// value did not change; the SDK raises ValueChanged only when the data it sees differs.
        /// </summary>
        internal void Changed(string[] path)
        {
            List<(Query q, EventHandler<ValueChangedEventArgs> h)> hit;
            lock (m_Lock) hit = m_Watchers.Where(w => Paths.Related(w.q.m_Path, path)).ToList();
            foreach (var w in hit) w.q.Fire(w.h);
        }

        /// <summary>A value as the SDK takes it: strings, bools, numbers, dictionaries, lists, or null.</summary>
        internal static JToken ToToken(object value)
        {
            switch (value)
            {
                case null: return null;
                case JToken t: return t.DeepClone();
                case string s: return new JValue(s);
                case bool b: return new JValue(b);
                case char c: return new JValue(c.ToString());
                case float f: return Num(f);
                case double d: return Num(d);
                case decimal m: return Num((double)m);
                case sbyte or byte or short or ushort or int or uint or long: return new JValue(Convert.ToInt64(value, CultureInfo.InvariantCulture));
                case ulong ul: return new JValue((long)ul);
                case IDictionary dict:
                {
                    var o = new JObject();
                    foreach (DictionaryEntry e in dict)
                    {
                        JToken v = ToToken(e.Value);
                        if (v != null) o[Convert.ToString(e.Key, CultureInfo.InvariantCulture)] = v;
                    }
                    return o.HasValues ? o : null;
                }
                case IEnumerable list:
                {
                    var o = new JObject();
                    int i = 0;
                    foreach (object e in list)
                    {
                        JToken v = ToToken(e);
                        if (v != null) o[i.ToString(CultureInfo.InvariantCulture)] = v;
                        i++;
                    }
                    return o.HasValues ? o : null;
                }
                default: throw new DatabaseException("Invalid type for database value: " + value.GetType().FullName);
            }
        }

        static JValue Num(double d) => d == Math.Floor(d) && Math.Abs(d) < 9.0e15 ? new JValue((long)d) : new JValue(d);

        /// <summary>Parsed JSON in the tree's form: arrays become objects keyed "0", "1"…, nulls drop out.</summary>
        internal static JToken Normalize(JToken t)
        {
            switch (t)
            {
                case null: return null;
                case JObject o:
                {
                    var r = new JObject();
                    foreach (var p in o.Properties()) { JToken v = Normalize(p.Value); if (v != null) r[p.Name] = v; }
                    return r.HasValues ? r : null;
                }
                case JArray a:
                {
                    var r = new JObject();
                    for (int i = 0; i < a.Count; i++) { JToken v = Normalize(a[i]); if (v != null) r[i.ToString(CultureInfo.InvariantCulture)] = v; }
                    return r.HasValues ? r : null;
                }
                case JValue v when v.Type == JTokenType.Null || v.Type == JTokenType.Undefined: return null;
                case JValue v when v.Type == JTokenType.Float: return Num(v.Value<double>());
                case JValue v when v.Type == JTokenType.Date: return new JValue(v.ToString(Formatting.None).Trim('"'));
                default: return t.DeepClone();
            }
        }
    }

    public class DatabaseException : Exception
    {
        public DatabaseException(string message) : base(message) { }
    }

    public sealed class DatabaseError
    {
        public int Code { get; internal set; }
        public string Message { get; internal set; }
        public DatabaseException ToException() => new DatabaseException(Message);
    }

    public sealed class ValueChangedEventArgs : EventArgs
    {
        public ValueChangedEventArgs(DataSnapshot snapshot) { Snapshot = snapshot; }
        public ValueChangedEventArgs(DatabaseError error) { DatabaseError = error; }
        public DataSnapshot Snapshot { get; }
        public DatabaseError DatabaseError { get; }
    }

    internal static class Paths
    {
        public static string[] Split(string path) =>
            (path ?? "").Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);

        public static bool Related(string[] a, string[] b)
        {
            int n = Math.Min(a.Length, b.Length);
            for (int i = 0; i < n; i++) if (a[i] != b[i]) return false;
            return true;
        }

        public static void Check(string key)
        {
            if (key.IndexOfAny(new[] { '.', '#', '$', '[', ']' }) >= 0)
                throw new DatabaseException("Invalid path: keys must not contain '.', '#', '$', '[' or ']': " + key);
        }

        /// <summary>Key order of the service: keys that are 32-bit integers first, by value; then the rest as strings.</summary>
        public static int CompareKeys(string a, string b)
        {
            bool ia = int.TryParse(a, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int na) && na.ToString(CultureInfo.InvariantCulture) == a;
            bool ib = int.TryParse(b, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int nb) && nb.ToString(CultureInfo.InvariantCulture) == b;
            if (ia && ib) return na.CompareTo(nb);
            if (ia) return -1;
            if (ib) return 1;
            return string.CompareOrdinal(a, b);
        }

        /// <summary>Value order of the service: null, false, true, numbers, strings, objects.</summary>
        public static int CompareValues(JToken a, JToken b)
        {
            int ra = Rank(a), rb = Rank(b);
            if (ra != rb) return ra.CompareTo(rb);
            switch (ra)
            {
                case 3: return a.Value<double>().CompareTo(b.Value<double>());
                case 4: return string.CompareOrdinal(a.Value<string>(), b.Value<string>());
                default: return 0;
            }
        }

        static int Rank(JToken t)
        {
            if (t == null || t.Type == JTokenType.Null) return 0;
            switch (t.Type)
            {
                case JTokenType.Boolean: return t.Value<bool>() ? 2 : 1;
                case JTokenType.Integer: case JTokenType.Float: return 3;
                case JTokenType.String: return 4;
                default: return 5;
            }
        }
    }

    public class Query
    {
        internal readonly FirebaseDatabase m_Db;
        internal readonly string[] m_Path;
        internal enum Order { Key, Child, Value, Default }
        internal Order m_Order = Order.Default;
        internal string[] m_OrderPath;
        internal JToken m_Start, m_End;
        internal string m_StartKey, m_EndKey;
        internal bool m_HasStart, m_HasEnd;
        internal int m_First = -1, m_Last = -1;

        internal Query(FirebaseDatabase db, string[] path) { m_Db = db; m_Path = path; }

        Query Copy()
        {
            var q = new Query(m_Db, m_Path)
            {
                m_Order = m_Order, m_OrderPath = m_OrderPath, m_Start = m_Start, m_End = m_End, m_StartKey = m_StartKey,
                m_EndKey = m_EndKey, m_HasStart = m_HasStart, m_HasEnd = m_HasEnd, m_First = m_First, m_Last = m_Last,
            };
            return q;
        }

        public DatabaseReference Reference => new DatabaseReference(m_Db, m_Path);

        public Query OrderByKey() { var q = Copy(); q.m_Order = Order.Key; return q; }
        public Query OrderByValue() { var q = Copy(); q.m_Order = Order.Value; return q; }
        public Query OrderByChild(string path) { var q = Copy(); q.m_Order = Order.Child; q.m_OrderPath = Paths.Split(path); return q; }
        /// <summary>
        /// Priorities are not kept, so this falls back to plain key order; the SDK orders children
        /// by their priority first.
        /// </summary>
        public Query OrderByPriority() { var q = Copy(); q.m_Order = Order.Default; return q; }

        public Query StartAt(string value) => Start(new JValue(value), null);
        public Query StartAt(double value) => Start(new JValue(value), null);
        public Query StartAt(bool value) => Start(new JValue(value), null);
        public Query StartAt(string value, string key) => Start(new JValue(value), key);
        public Query StartAt(double value, string key) => Start(new JValue(value), key);
        public Query EndAt(string value) => End(new JValue(value), null);
        public Query EndAt(double value) => End(new JValue(value), null);
        public Query EndAt(bool value) => End(new JValue(value), null);
        public Query EndAt(string value, string key) => End(new JValue(value), key);
        public Query EndAt(double value, string key) => End(new JValue(value), key);
        public Query EqualTo(string value) => Start(new JValue(value), null).End(new JValue(value), null);
        public Query EqualTo(double value) => Start(new JValue(value), null).End(new JValue(value), null);
        public Query EqualTo(bool value) => Start(new JValue(value), null).End(new JValue(value), null);
        public Query LimitToFirst(int limit) { var q = Copy(); q.m_First = limit; q.m_Last = -1; return q; }
        public Query LimitToLast(int limit) { var q = Copy(); q.m_Last = limit; q.m_First = -1; return q; }

        Query Start(JToken v, string key) { var q = Copy(); q.m_HasStart = true; q.m_Start = v; q.m_StartKey = key; return q; }
        Query End(JToken v, string key) { var q = Copy(); q.m_HasEnd = true; q.m_End = v; q.m_EndKey = key; return q; }

        bool Filtered => m_HasStart || m_HasEnd || m_First >= 0 || m_Last >= 0 || m_Order != Order.Default;

        /// <summary>
        /// No security rules are checked in this stub, so reads and listeners never get a
        /// permission-denied error, as they can with the service.
        /// </summary>
        public Task<DataSnapshot> GetValueAsync() => Tasks.Run(Snapshot);

        internal DataSnapshot Snapshot()
        {
            lock (m_Db.m_Lock)
            {
                JToken node = m_Db.Read(m_Path)?.DeepClone();
                string key = m_Path.Length == 0 ? null : m_Path[^1];
                if (!Filtered || !(node is JObject o)) return new DataSnapshot(Reference, key, node, null);
                var kids = o.Properties().Select(p => (key: p.Name, val: p.Value)).ToList();
                kids.Sort((a, b) => Compare(a.key, a.val, b.key, b.val));
                kids = kids.Where(k => InRange(k.key, k.val)).ToList();
                if (m_First >= 0) kids = kids.Take(m_First).ToList();
                if (m_Last >= 0) kids = kids.Skip(Math.Max(0, kids.Count - m_Last)).ToList();
                var r = new JObject();
                foreach (var k in kids) r[k.key] = k.val;
                return new DataSnapshot(Reference, key, r.HasValues ? r : null, kids.Select(k => k.key).ToList());
            }
        }

        JToken SortValue(JToken v)
        {
            switch (m_Order)
            {
                case Order.Value: return v;
                case Order.Child:
                    JToken t = v;
                    foreach (string p in m_OrderPath) { if (!(t is JObject o) || !o.TryGetValue(p, out t)) return null; }
                    return t;
                default: return null;
            }
        }

        int Compare(string ka, JToken va, string kb, JToken vb)
        {
            if (m_Order == Order.Key || m_Order == Order.Default) return Paths.CompareKeys(ka, kb);
            int c = Paths.CompareValues(SortValue(va), SortValue(vb));
            return c != 0 ? c : Paths.CompareKeys(ka, kb);
        }

        bool InRange(string key, JToken val)
        {
            if (m_Order == Order.Key || m_Order == Order.Default)
            {
                if (m_HasStart && Paths.CompareKeys(key, m_Start.ToString()) < 0) return false;
                if (m_HasEnd && Paths.CompareKeys(key, m_End.ToString()) > 0) return false;
                return true;
            }
            JToken sv = SortValue(val);
            if (m_HasStart)
            {
                int c = Paths.CompareValues(sv, m_Start);
                if (c < 0 || (c == 0 && m_StartKey != null && Paths.CompareKeys(key, m_StartKey) < 0)) return false;
            }
            if (m_HasEnd)
            {
                int c = Paths.CompareValues(sv, m_End);
                if (c > 0 || (c == 0 && m_EndKey != null && Paths.CompareKeys(key, m_EndKey) > 0)) return false;
            }
            return true;
        }

        /// <summary>Raised on the main thread with the current value on subscribing, then after each change under this path.</summary>
        public event EventHandler<ValueChangedEventArgs> ValueChanged
        {
            add
            {
                lock (m_Db.m_Lock) m_Db.m_Watchers.Add((this, value));
                Fire(value);
            }
            remove
            {
                lock (m_Db.m_Lock)
                {
                    int i = m_Db.m_Watchers.FindIndex(w => w.h == value && w.q.Same(this));
                    if (i >= 0) m_Db.m_Watchers.RemoveAt(i);
                }
            }
        }

        bool Same(Query o) =>
            m_Path.SequenceEqual(o.m_Path) && m_Order == o.m_Order && m_HasStart == o.m_HasStart && m_HasEnd == o.m_HasEnd &&
            m_First == o.m_First && m_Last == o.m_Last && JToken.DeepEquals(m_Start, o.m_Start) && JToken.DeepEquals(m_End, o.m_End);

        internal void Fire(EventHandler<ValueChangedEventArgs> h)
        {
            DataSnapshot s = Snapshot();
            MainThread.Post(() =>
            {
                bool still;
                lock (m_Db.m_Lock) still = m_Db.m_Watchers.Any(w => w.h == h && w.q.Same(this));
                if (still) h(this, new ValueChangedEventArgs(s));
            });
        }
    }

    public sealed class DatabaseReference : Query
    {
        internal DatabaseReference(FirebaseDatabase db, string[] path) : base(db, path) { }

        public string Key => m_Path.Length == 0 ? null : m_Path[^1];
        public DatabaseReference Parent => m_Path.Length == 0 ? null : new DatabaseReference(m_Db, m_Path.Take(m_Path.Length - 1).ToArray());
        public DatabaseReference Root => new DatabaseReference(m_Db, new string[0]);
        public FirebaseDatabase Database => m_Db;

        public DatabaseReference Child(string pathString)
        {
            string[] more = Paths.Split(pathString);
            foreach (string k in more) Paths.Check(k);
            return new DatabaseReference(m_Db, m_Path.Concat(more).ToArray());
        }

        /// <summary>A child with a new time-ordered unique key.</summary>
        public DatabaseReference Push()
        {
            const string abc = "-0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ_abcdefghijklmnopqrstuvwxyz";
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var c = new char[20];
            for (int i = 7; i >= 0; i--) { c[i] = abc[(int)(now % 64)]; now /= 64; }
            var r = new Random(Guid.NewGuid().GetHashCode());
            // A fresh random tail is drawn for every key, so two pushes in the same millisecond
            // may sort out of creation order; the SDK increments the previous tail to keep them in
            // order.
            for (int i = 8; i < 20; i++) c[i] = abc[r.Next(64)];
            return Child(new string(c));
        }

        public Task SetValueAsync(object value) => Tasks.Run(() => Set(FirebaseDatabase.ToToken(value)));
        /// <summary>
        /// The priority is dropped; the SDK stores it with the value.
        /// </summary>
        public Task SetValueAsync(object value, object priority) => SetValueAsync(value);

        public Task SetRawJsonValueAsync(string jsonValue) =>
            Tasks.Run(() => Set(FirebaseDatabase.Normalize(JToken.Parse(jsonValue))));
        public Task SetRawJsonValueAsync(string jsonValue, object priority) => SetRawJsonValueAsync(jsonValue);

        public Task RemoveValueAsync() => Tasks.Run(() => Set(null));

        public Task UpdateChildrenAsync(IDictionary<string, object> update)
        {
            return Tasks.Run(() =>
            {
                var writes = update.Select(kv => (path: m_Path.Concat(Paths.Split(kv.Key)).ToArray(), val: FirebaseDatabase.ToToken(kv.Value))).ToList();
                lock (m_Db.m_Lock) foreach (var w in writes) m_Db.Write(w.path, w.val);
                m_Db.Changed(m_Path);
            });
        }

        void Set(JToken value)
        {
            lock (m_Db.m_Lock) m_Db.Write(m_Path, value);
            m_Db.Changed(m_Path);
        }

        public override string ToString() => m_Db.Url + "/" + string.Join("/", m_Path);
    }

    public sealed class DataSnapshot
    {
        readonly JToken m_Node;
        readonly List<string> m_Order;

        internal DataSnapshot(DatabaseReference reference, string key, JToken node, List<string> order)
        {
            Reference = reference; Key = key; m_Node = node; m_Order = order;
        }

        public string Key { get; }
        public DatabaseReference Reference { get; }
        public bool Exists => m_Node != null;
        public bool HasChildren => m_Node is JObject o && o.HasValues;
        public long ChildrenCount => m_Node is JObject o ? o.Count : 0;
        /// <summary>
        /// This is always null here, because priorities are dropped on write; the SDK returns the
        /// stored priority.
        /// </summary>
        public object Priority => null;

        public IEnumerable<DataSnapshot> Children
        {
            get
            {
                if (!(m_Node is JObject o)) yield break;
                IEnumerable<string> keys = (IEnumerable<string>)m_Order ?? o.Properties().Select(p => p.Name).OrderBy(k => k, Comparer<string>.Create(Paths.CompareKeys));
                foreach (string k in keys.ToList()) yield return new DataSnapshot(Reference.Child(k), k, o[k], null);
            }
        }

        public bool HasChild(string path) => Child(path).Exists;

        public DataSnapshot Child(string path)
        {
            string[] p = Paths.Split(path);
            JToken t = m_Node;
            foreach (string k in p) { if (!(t is JObject o) || !o.TryGetValue(k, out t)) { t = null; break; } }
            return new DataSnapshot(Reference.Child(path), p.Length == 0 ? Key : p[^1], t, null);
        }

        /// <summary>The value as the SDK gives it: string, bool, long, double, Dictionary&lt;string, object&gt;, or List&lt;object&gt; for keys 0..n-1.</summary>
        public object Value => ToObject(m_Node);
        /// <summary>
        /// useExportFormat is ignored; in the SDK, true also returns priorities, wrapping a value
        /// that has one under ".value" with ".priority" beside it.
        /// </summary>
        public object GetValue(bool useExportFormat) => Value;

        public string GetRawJsonValue() => m_Node == null ? null : m_Node.ToString(Formatting.None);

        static object ToObject(JToken t)
        {
            switch (t)
            {
                case null: return null;
                case JObject o:
                {
                    var keys = o.Properties().Select(p => p.Name).ToList();
                    bool list = keys.Count > 0 && keys.All(k => int.TryParse(k, NumberStyles.None, CultureInfo.InvariantCulture, out int n) && n.ToString(CultureInfo.InvariantCulture) == k)
                                && keys.Select(k => int.Parse(k, CultureInfo.InvariantCulture)).Max() < keys.Count * 2;
                    if (list)
                    {
                        int max = keys.Select(k => int.Parse(k, CultureInfo.InvariantCulture)).Max();
                        var l = new List<object>(new object[max + 1]);
                        foreach (var p in o.Properties()) l[int.Parse(p.Name, CultureInfo.InvariantCulture)] = ToObject(p.Value);
                        return l;
                    }
                    var d = new Dictionary<string, object>();
                    foreach (var p in o.Properties()) d[p.Name] = ToObject(p.Value);
                    return d;
                }
                case JValue v when v.Type == JTokenType.Integer: return v.Value<long>();
                case JValue v when v.Type == JTokenType.Float: return v.Value<double>();
                case JValue v when v.Type == JTokenType.Boolean: return v.Value<bool>();
                case JValue v: return v.Value<string>();
                default: return t.ToString();
            }
        }

        public override string ToString() => "DataSnapshot { key = " + Key + ", value = " + GetRawJsonValue() + " }";
    }
}
