// Stand-in for Unity's AssetBundle, AssetBundleRecompressOperation and BuildCompression. A bundle here is the plainest
// form: a UTF-8 JSON file {"assets":[...]} (see README, "Map bundles"). Each asset has a "name" and a "type":
//   GameObject  {"root": node}  node = {"name","tag","layer","active","position":[x,y,z],"rotation":[euler x,y,z],
//               "scale":[x,y,z],"components":[{"type":"BoxCollider","isTrigger":true,"center":[..],...}],"children":[node...]}
//               (component members are set by name: numbers, bools, strings, [x,y(,z(,w))] vectors/colours, nested
//               objects for asset-typed members such as a Terrain's terrainData);
//   Sprite / Texture2D {"width","height","png": base64 (optional)};  TextAsset {"text"};  Material {"shader"}.
// Art the file does not carry (textures without png, a material or mesh named by a string) is a blank placeholder.
// Loaded prefabs live under an inactive holder object (out of the scene's reach, as prefab assets are) until Unload.
// Recompressing copies the file as it is (the plain form has no compression), on a worker, done at a frame's end.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace UnityEngine
{
    public enum CompressionType { None, Lzma, Lz4, Lz4HC }
    public enum CompressionLevel { None, Fastest, Fast, Normal, High, Maximum }
    public enum ThreadPriority { Low = 0, BelowNormal = 1, Normal = 2, High = 4 }
    public enum AssetBundleLoadResult { Success, Cancelled, NotMatchingCrc, FailedCache, NotValidAssetBundle, NoSerializedData, NotCompatible, AlreadyLoaded, FailedRead, FailedDecompression, FailedWrite, FailedDeleteRecompressionTarget, RecompressionTargetIsLoaded, RecompressionTargetExistsButNotArchive }

    public struct BuildCompression
    {
        public CompressionType compression;
        public CompressionLevel level;
        public uint blockSize;
        public static readonly BuildCompression Uncompressed = new BuildCompression { compression = CompressionType.None, level = CompressionLevel.Maximum, blockSize = 131072 };
        public static readonly BuildCompression LZ4 = new BuildCompression { compression = CompressionType.Lz4HC, level = CompressionLevel.Maximum, blockSize = 131072 };
        public static readonly BuildCompression LZMA = new BuildCompression { compression = CompressionType.Lzma, level = CompressionLevel.Maximum, blockSize = 131072 };
        public static readonly BuildCompression UncompressedRuntime = Uncompressed;
        public static readonly BuildCompression LZ4Runtime = new BuildCompression { compression = CompressionType.Lz4, level = CompressionLevel.Maximum, blockSize = 131072 };
    }

    public class AssetBundleRecompressOperation : AsyncOperation
    {
        internal Task<AssetBundleLoadResult> m_Task;
        internal string m_Error;
        public AssetBundleLoadResult result { get; internal set; }
        public string humanReadableResult { get; internal set; } = "";
        public string inputPath { get; internal set; }
        public string outputPath { get; internal set; }
        public bool success => isDone && result == AssetBundleLoadResult.Success;
    }

    public sealed partial class AssetBundle : Object
    {
        static readonly List<AssetBundle> s_Loaded = new List<AssetBundle>();
        static readonly List<AssetBundleRecompressOperation> s_Pending = new List<AssetBundleRecompressOperation>();
        static bool s_Hooked;

        string m_Path;
        GameObject m_Holder;
        readonly List<Object> m_Assets = new List<Object>();

        AssetBundle() { }

        public static AssetBundle LoadFromFile(string path) => LoadFromFile(path, 0u, 0UL);
        public static AssetBundle LoadFromFile(string path, uint crc) => LoadFromFile(path, crc, 0UL);
        /// <summary>
        /// The crc and offset are ignored: the whole file is read and no checksum is tested. Unity
        /// fails the load on a CRC mismatch and starts reading at the given offset.
        /// </summary>
        public static AssetBundle LoadFromFile(string path, uint crc, ulong offset)
        {
            string full;
            try { full = Path.GetFullPath(path); } catch (Exception) { return null; }
            if (!File.Exists(full)) { Debug.LogError("Unable to open archive file: " + path); return null; }
            if (s_Loaded.Any(b => b.m_Path == full))
            {
                Debug.LogError("The AssetBundle '" + path + "' can't be loaded because another AssetBundle with the same files is already loaded.");
                return null;
            }
            JObject doc;
            try { doc = JObject.Parse(File.ReadAllText(full)); }
            catch (Exception) { Debug.LogError("Unable to read header from archive file: " + path); return null; }
            if (!(doc["assets"] is JArray assets)) { Debug.LogError("Unable to read header from archive file: " + path); return null; }

            var b = new AssetBundle { m_Path = full, name = Path.GetFileName(full) };
            b.m_Holder = new GameObject("AssetBundle:" + b.name, false, true);
            b.m_Holder.m_ActiveSelf = false;
            foreach (JToken t in assets)
                if (t is JObject a)
                {
                    Object o = MakeAsset(a, b.m_Holder.transform);
                    if (o != null) b.m_Assets.Add(o);
                }
            s_Loaded.Add(b);
            return b;
        }

        public static IEnumerable<AssetBundle> GetAllLoadedAssetBundles() => s_Loaded.ToArray();

        public static void UnloadAllAssetBundles(bool unloadAllObjects)
        {
            foreach (AssetBundle b in s_Loaded.ToArray()) b.Unload(unloadAllObjects);
        }

        public void Unload(bool unloadAllLoadedObjects)
        {
            s_Loaded.Remove(this);
            if (unloadAllLoadedObjects)
            {
                foreach (Object o in m_Assets) if (!(o is GameObject)) DestroyImmediate(o);
                if (m_Holder != null) DestroyImmediate(m_Holder);
                m_Assets.Clear();
            }
            DestroyImmediate(this);
        }

        public bool Contains(string name) => m_Assets.Any(a => Matches(a, name));
        /// <summary>
        /// Unity returns lower-cased asset paths. Here only the lower-cased asset names from the
        /// bundle file are returned.
        /// </summary>
        public string[] GetAllAssetNames() => m_Assets.Select(a => a.name.ToLowerInvariant()).ToArray();

        static bool Matches(Object a, string name) =>
            a != null && name != null && (string.Equals(a.name, name, StringComparison.OrdinalIgnoreCase)
                || string.Equals(a.name, Path.GetFileNameWithoutExtension(name), StringComparison.OrdinalIgnoreCase));

        public T LoadAsset<T>(string name) where T : Object => (T)LoadAsset(name, typeof(T));
        public Object LoadAsset(string name) => LoadAsset(name, typeof(Object));
        public Object LoadAsset(string name, Type type) => m_Assets.FirstOrDefault(a => Matches(a, name) && type.IsInstanceOfType(a) && IsAlive(a));
        public T[] LoadAllAssets<T>() where T : Object => m_Assets.Where(a => IsAlive(a)).OfType<T>().ToArray();
        public Object[] LoadAllAssets() => m_Assets.Where(a => IsAlive(a)).ToArray();
        public Object[] LoadAllAssets(Type type) => m_Assets.Where(a => IsAlive(a) && type.IsInstanceOfType(a)).ToArray();

        /// <summary>
        /// The method, expectedCRC and priority arguments are ignored. Unity re-encodes the bundle
        /// with the chosen compression and checks the CRC.
        /// </summary>
        public static AssetBundleRecompressOperation RecompressAssetBundleAsync(string inputPath, string outputPath, BuildCompression method, uint expectedCRC = 0, ThreadPriority priority = ThreadPriority.Low)
        {
            if (!s_Hooked) { s_Hooked = true; Engine.FrameEnded += Poll; }
            var op = new AssetBundleRecompressOperation { inputPath = inputPath, outputPath = outputPath };
            op.m_Task = Task.Run(() =>
            {
                if (!File.Exists(inputPath)) return AssetBundleLoadResult.FailedRead;
                try { JObject.Parse(File.ReadAllText(inputPath)); } catch (Exception) { return AssetBundleLoadResult.NotValidAssetBundle; }
                try { File.Copy(inputPath, outputPath, true); } catch (Exception) { return AssetBundleLoadResult.FailedWrite; }
                return AssetBundleLoadResult.Success;
            });
            s_Pending.Add(op);
            return op;
        }

        static void Poll()
        {
            foreach (AssetBundleRecompressOperation op in s_Pending.ToArray())
            {
                if (!op.m_Task.IsCompleted) continue;
                s_Pending.Remove(op);
                op.result = op.m_Task.IsFaulted ? AssetBundleLoadResult.FailedWrite : op.m_Task.Result;
                op.humanReadableResult = op.result == AssetBundleLoadResult.Success ? "Success" : op.result.ToString();
                op.isDone = true;
            }
        }

        // ---- reading the plain bundle ----
        static Object MakeAsset(JObject a, Transform holder)
        {
            string name = (string)a["name"] ?? "";
            string type = (string)a["type"] ?? "";
            switch (type)
            {
                case "GameObject":
                    {
                        GameObject go = MakeNode(a["root"] as JObject ?? new JObject(), holder);
                        go.name = name;
                        return go;
                    }
                case "Texture2D": { Texture2D t = MakeTexture(a); t.name = name; return t; }
                case "Sprite":
                    {
                        Texture2D t = MakeTexture(a);
                        t.name = name;
                        Sprite s = Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(0.5f, 0.5f));
                        s.name = name;
                        return s;
                    }
                case "TextAsset": return new TextAsset(System.Text.Encoding.UTF8.GetBytes((string)a["text"] ?? ""), name);
                case "Material": return new Material(Shader.Find((string)a["shader"] ?? "Standard")) { name = name };
                // Any other asset type is dropped without a message, whereas Unity bundles can
                // hold assets of any serialisable type.
                default: return null;
            }
        }

        static Texture2D MakeTexture(JObject a)
        {
            int w = (int?)a["width"] ?? 4, h = (int?)a["height"] ?? 4;
            var t = new Texture2D(Math.Max(1, w), Math.Max(1, h));
            string png = (string)a["png"];
            if (!string.IsNullOrEmpty(png)) t.LoadImage(System.Convert.FromBase64String(png));
            return t;
        }

        static GameObject MakeNode(JObject n, Transform parent)
        {
            var go = new GameObject((string)n["name"] ?? "GameObject", false, true);
            go.transform.SetParent(parent, false);
            if (n["tag"] != null) go.tag = (string)n["tag"];
            if (n["layer"] != null) go.layer = (int)n["layer"];
            if (n["active"] != null) go.m_ActiveSelf = (bool)n["active"];
            if (n["position"] is JArray p) go.transform.localPosition = (Vector3)Vec(p, typeof(Vector3));
            if (n["rotation"] is JArray r) go.transform.localRotation = Quaternion.Euler((Vector3)Vec(r, typeof(Vector3)));
            if (n["scale"] is JArray s) go.transform.localScale = (Vector3)Vec(s, typeof(Vector3));
            if (n["components"] is JArray comps)
                foreach (JToken c in comps)
                {
                    if (!(c is JObject co)) continue;
                    Type t = FindType((string)co["type"]);
                    if (t == null) { Debug.LogWarning("AssetBundle: unknown component " + (string)co["type"]); continue; }
                    Component comp = go.GetComponent(t) ?? go.AddComponentNoAwake(t);
                    SetMembers(comp, co);
                }
            if (n["children"] is JArray kids)
                foreach (JToken k in kids) if (k is JObject ko) MakeNode(ko, go.transform);
            return go;
        }

        static Type FindType(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            Type best = null;
            foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;
                try { types = asm.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types.Where(x => x != null).ToArray(); }
                foreach (Type t in types)
                    if ((t.FullName == name || t.Name == name) && typeof(Object).IsAssignableFrom(t) && !t.IsAbstract)
                    {
                        if (t.FullName == name || t.Namespace == "UnityEngine") return t;
                        best ??= t;
                    }
            }
            return best;
        }

        static void SetMembers(object target, JObject o)
        {
            foreach (JProperty p in o.Properties())
            {
                if (p.Name == "type") continue;
                Type t = target.GetType();
                PropertyInfo pi = t.GetProperty(p.Name, BindingFlags.Instance | BindingFlags.Public);
                FieldInfo fi = pi == null ? t.GetField(p.Name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic) : null;
                Type mt = pi != null ? pi.PropertyType : fi?.FieldType;
                if (mt == null || (pi != null && !pi.CanWrite)) continue;
                object v = ToMember(p.Value, mt);
                if (v == null && mt.IsValueType) continue;
                if (pi != null) pi.SetValue(target, v); else fi.SetValue(target, v);
            }
        }

        static object ToMember(JToken v, Type t)
        {
            if (v.Type == JTokenType.Null) return null;
            if (t == typeof(string)) return (string)v;
            if (t == typeof(bool)) return (bool)v;
            if (t == typeof(int)) return (int)v;
            if (t == typeof(float)) return (float)v;
            if (t == typeof(double)) return (double)v;
            if (t.IsEnum) return Enum.Parse(t, (string)v, true);
            if (v is JArray arr && (t == typeof(Vector2) || t == typeof(Vector3) || t == typeof(Vector4) || t == typeof(Color) || t == typeof(Quaternion))) return Vec(arr, t);
            if (typeof(Object).IsAssignableFrom(t))
            {
                // Art the bundle doesn't carry: a blank placeholder of the member's type, by name.
                Type make = t == typeof(Texture) ? typeof(Texture2D) : t;
                if (v.Type == JTokenType.String)
                {
                    Object ph = make == typeof(Material) ? new Material(Shader.Find("Standard"))
                        : make == typeof(Texture2D) ? new Texture2D(4, 4)
                        : (Object)Activator.CreateInstance(make, true);
                    ph.name = (string)v;
                    return ph;
                }
                if (v is JObject jo)
                {
                    var obj = (Object)Activator.CreateInstance(make, true);
                    SetMembers(obj, jo);
                    return obj;
                }
            }
            return v.ToObject(t);
        }

        static object Vec(JArray a, Type t)
        {
            float X(int i) => i < a.Count ? (float)a[i] : 0f;
            if (t == typeof(Vector2)) return new Vector2(X(0), X(1));
            if (t == typeof(Vector3)) return new Vector3(X(0), X(1), X(2));
            if (t == typeof(Vector4)) return new Vector4(X(0), X(1), X(2), X(3));
            if (t == typeof(Quaternion)) return Quaternion.Euler(X(0), X(1), X(2));
            return new Color(X(0), X(1), X(2), a.Count > 3 ? X(3) : 1f);
        }
    }
}
