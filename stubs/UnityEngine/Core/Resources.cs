// Stand-in for Unity's Resources and TextAsset: assets are files under <dataPath>/Resources (text files as
// TextAsset, images as Texture2D/Sprite, PCM WAV files as AudioClip); what has no file there (prefabs, art) is not found.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    public partial class TextAsset : Object
    {
        readonly byte[] m_Bytes;
        public TextAsset() : this("") { }
        public TextAsset(string text) { m_Bytes = Encoding.UTF8.GetBytes(text ?? ""); }
        internal TextAsset(byte[] bytes, string name) { m_Bytes = bytes; this.name = name; }
        public string text => Encoding.UTF8.GetString(m_Bytes);
        public byte[] bytes => m_Bytes;
        public long dataSize => m_Bytes.Length;
        public override string ToString() => text;
    }

    public static class Resources
    {
        static readonly string[] TextExt = { ".txt", ".json", ".bytes", ".csv", ".xml", ".html", ".htm", ".yaml", ".md" };
        static readonly string[] ImageExt = { ".png", ".jpg", ".jpeg" };
        static readonly string[] AudioExt = { ".wav" };
        static string Root => Path.Combine(Application.dataPath, "Resources");

        static string FindFile(string path, string[] exts)
        {
            foreach (string e in exts)
            {
                string f = Path.Combine(Root, path + e);
                if (File.Exists(f)) return f;
            }
            return null;
        }
        static Object LoadFile(string file, Type type)
        {
            string n = Path.GetFileNameWithoutExtension(file);
            if (type.IsAssignableFrom(typeof(TextAsset)) && TextExt.Contains(Path.GetExtension(file).ToLowerInvariant()))
                return new TextAsset(File.ReadAllBytes(file), n);
            if (AudioExt.Contains(Path.GetExtension(file).ToLowerInvariant()))
                return type.IsAssignableFrom(typeof(AudioClip)) ? Wav(File.ReadAllBytes(file), n) : null;
            if (ImageExt.Contains(Path.GetExtension(file).ToLowerInvariant()))
            {
                var tex = new Texture2D(2, 2) { name = n };
                tex.LoadImage(File.ReadAllBytes(file));
                if (type.IsAssignableFrom(typeof(Texture2D))) return tex;
                if (type == typeof(Sprite)) { Sprite s = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f)); s.name = n; return s; }
            }
            return null;
        }

        // A 16-bit PCM RIFF/WAVE file as a clip with its samples; anything else is not loaded.
        static AudioClip Wav(byte[] b, string name)
        {
            if (b.Length < 12 || Encoding.ASCII.GetString(b, 0, 4) != "RIFF" || Encoding.ASCII.GetString(b, 8, 4) != "WAVE") return null;
            int channels = 0, rate = 0, bits = 0;
            for (int at = 12; at + 8 <= b.Length;)
            {
                string id = Encoding.ASCII.GetString(b, at, 4);
                int size = BitConverter.ToInt32(b, at + 4);
                if (size < 0 || at + 8 + size > b.Length) return null;
                if (id == "fmt " && size >= 16)
                {
                    if (BitConverter.ToInt16(b, at + 8) != 1) return null;
                    channels = BitConverter.ToInt16(b, at + 10);
                    rate = BitConverter.ToInt32(b, at + 12);
                    bits = BitConverter.ToInt16(b, at + 22);
                }
                else if (id == "data" && channels > 0 && bits == 16)
                {
                    int n = size / 2;
                    var data = new float[n];
                    for (int i = 0; i < n; i++) data[i] = BitConverter.ToInt16(b, at + 8 + i * 2) / 32768f;
                    AudioClip clip = AudioClip.Create(name, n / channels, channels, rate, false);
                    clip.SetData(data, 0);
                    return clip;
                }
                at += 8 + size + (size & 1);
            }
            return null;
        }

        public static Object Load(string path) => Load(path, typeof(Object));
        public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));
        public static Object Load(string path, Type systemTypeInstance)
        {
            string f = FindFile(path, TextExt.Concat(ImageExt).Concat(AudioExt).ToArray());
            return f == null ? null : LoadFile(f, systemTypeInstance);
        }
        public static T[] LoadAll<T>(string path) where T : Object
        {
            string dir = Path.Combine(Root, path);
            if (!Directory.Exists(dir)) return new T[0];
            return Directory.GetFiles(dir).OrderBy(f => f, StringComparer.Ordinal).Select(f => LoadFile(f, typeof(T)) as T).Where(o => o != null).ToArray();
        }
        /// <summary>
        /// The asset is loaded synchronously and the request is done at once, where Unity loads it
        /// in the background over later frames.
        /// </summary>
        public static ResourceRequest LoadAsync<T>(string path) where T : Object => new ResourceRequest(Load<T>(path));
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            // This gives a new empty object of T named after the path, with no data in it, where
            // Unity returns the engine's own built-in asset.
            var o = (T)Activator.CreateInstance(typeof(T), true);
            o.name = Path.GetFileNameWithoutExtension(path);
            return o;
        }
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.AllObjects(true).OfType<T>().ToArray();
        public static Object[] FindObjectsOfTypeAll(Type type) => Object.AllObjects(true).Where(type.IsInstanceOfType).ToArray();
        /// <summary>
        /// Does nothing here, while Unity frees the asset's loaded data from memory.
        /// </summary>
        public static void UnloadAsset(Object assetToUnload) { }
        /// <summary>
        /// No objects are unloaded here; the operation only reports itself done at once.
        /// </summary>
        public static AsyncOperation UnloadUnusedAssets() => new AsyncOperation { isDone = true };
    }

    public class ResourceRequest : AsyncOperation
    {
        internal ResourceRequest(Object asset) { this.asset = asset; isDone = true; }
        public Object asset { get; }
    }
}
