// Stand-in for Unity's Material (properties and keywords kept in dictionaries) and Shader (found by name, property ids).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed partial class Shader : Object
    {
        static readonly Dictionary<string, int> s_Ids = new Dictionary<string, int>();
        static readonly List<string> s_Names = new List<string>();
        static readonly Dictionary<string, Shader> s_Found = new Dictionary<string, Shader>();
        // The properties of the shaders the game names; a shader not listed here declares none of its own.
        static readonly Dictionary<string, string[]> s_Known = new Dictionary<string, string[]>
        {
            ["Standard"] = new[] { "_Color", "_MainTex", "_Cutoff", "_Glossiness", "_GlossMapScale", "_SmoothnessTextureChannel", "_Metallic", "_MetallicGlossMap", "_SpecularHighlights", "_GlossyReflections", "_BumpScale", "_BumpMap", "_OcclusionStrength", "_OcclusionMap", "_EmissionColor", "_EmissionMap", "_Mode", "_SrcBlend", "_DstBlend", "_ZWrite" },
            ["Universal Render Pipeline/Lit"] = new[] { "_BaseMap", "_BaseColor", "_Cutoff", "_Smoothness", "_Metallic", "_MetallicGlossMap", "_SpecColor", "_SpecGlossMap", "_SpecularHighlights", "_EnvironmentReflections", "_BumpScale", "_BumpMap", "_OcclusionStrength", "_OcclusionMap", "_EmissionColor", "_EmissionMap", "_Surface", "_Blend", "_AlphaClip", "_SrcBlend", "_DstBlend", "_ZWrite", "_Cull", "_ReceiveShadows", "_QueueOffset", "_WorkflowMode", "_MainTex", "_Color" },
            ["Universal Render Pipeline/Simple Lit"] = new[] { "_BaseMap", "_BaseColor", "_Cutoff", "_Smoothness", "_SpecColor", "_SpecGlossMap", "_BumpMap", "_EmissionColor", "_EmissionMap", "_Surface", "_Blend", "_AlphaClip", "_SrcBlend", "_DstBlend", "_ZWrite", "_Cull", "_MainTex", "_Color" },
            ["Universal Render Pipeline/Unlit"] = new[] { "_BaseMap", "_BaseColor", "_Cutoff", "_Surface", "_Blend", "_AlphaClip", "_SrcBlend", "_DstBlend", "_ZWrite", "_Cull", "_MainTex", "_Color" },
            ["Universal Render Pipeline/Terrain/Lit"] = new[] { "_Control", "_Splat0", "_Splat1", "_Splat2", "_Splat3", "_Normal0", "_Normal1", "_Normal2", "_Normal3", "_Metallic0", "_Metallic1", "_Metallic2", "_Metallic3", "_Smoothness0", "_Smoothness1", "_Smoothness2", "_Smoothness3", "_DiffuseHasAlpha0", "_DiffuseHasAlpha1", "_DiffuseHasAlpha2", "_DiffuseHasAlpha3", "_MainTex", "_BaseMap", "_BaseColor", "_Color" },
            ["Unlit/Color"] = new[] { "_Color" },
            ["Unlit/Texture"] = new[] { "_MainTex" },
            ["Unlit/Transparent"] = new[] { "_MainTex" },
            ["Sprites/Default"] = new[] { "_MainTex", "_Color", "_RendererColor", "_Flip", "_AlphaTex", "_EnableExternalAlpha" },
            ["UI/Default"] = new[] { "_MainTex", "_Color", "_StencilComp", "_Stencil", "_StencilOp", "_StencilWriteMask", "_StencilReadMask", "_ColorMask", "_UseUIAlphaClip" },
            ["Skybox/Procedural"] = new[] { "_SunDisk", "_SunSize", "_SunSizeConvergence", "_AtmosphereThickness", "_SkyTint", "_GroundColor", "_Exposure" },
            ["Skybox/6 Sided"] = new[] { "_Tint", "_Exposure", "_Rotation", "_FrontTex", "_BackTex", "_LeftTex", "_RightTex", "_UpTex", "_DownTex" },
            ["Particles/Standard Unlit"] = new[] { "_MainTex", "_Color", "_Cutoff", "_EmissionColor" },
            ["Universal Render Pipeline/Particles/Unlit"] = new[] { "_BaseMap", "_BaseColor", "_Cutoff", "_EmissionColor", "_Surface", "_MainTex", "_Color" },
        };

        internal readonly HashSet<string> m_Properties = new HashSet<string>();
        public int renderQueue { get; internal set; } = 2000;
        /// <summary>
        /// Always true in this stub, whereas Unity reports false for a shader that the current
        /// hardware cannot run.
        /// </summary>
        public bool isSupported => true;
        public int maximumLOD { get; set; } = -1;
        Shader() { }

        internal static Shader Make(string name)
        {
            var s = new Shader { name = name ?? "" };
            if (name != null && s_Known.TryGetValue(name, out string[] props)) foreach (string p in props) s.m_Properties.Add(p);
            // The queue is guessed from the name: 3000 for names containing Transparent or
            // starting with UI/ or Sprites/, then 1000 for Skybox/, and 2000 otherwise. Unity
            // reads it from the shader's own Queue tag.
            if (name != null && (name.Contains("Transparent") || name.StartsWith("UI/") || name.StartsWith("Sprites/"))) s.renderQueue = 3000;
            if (name != null && name.StartsWith("Skybox/")) s.renderQueue = 1000;
            return s;
        }
        /// <summary>
        /// Any non-empty name yields a shader in this stub, made on the first call and reused after
        /// that. Unity instead returns null for a name it cannot find, so a null check after Find
        /// only catches a null or empty name here.
        /// </summary>
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (s_Found.TryGetValue(name, out Shader s) && s != null) return s;
            return s_Found[name] = Make(name);
        }
        public static int PropertyToID(string name)
        {
            name ??= "";
            if (s_Ids.TryGetValue(name, out int id)) return id;
            s_Names.Add(name);
            return s_Ids[name] = s_Names.Count - 1;
        }
        internal static string IdToName(int id) => id >= 0 && id < s_Names.Count ? s_Names[id] : "";
        public int FindPropertyIndex(string propertyName) => m_Properties.ToList().IndexOf(propertyName);
        public int GetPropertyCount() => m_Properties.Count;
        public string GetPropertyName(int index) => m_Properties.ElementAt(index);

    }

    public partial class Material : Object
    {
        Shader m_Shader;
        int m_RenderQueue = -1;
        // Instantiate copies a Material member by member: the property store notices it now belongs to a copy and copies itself.
        sealed class Props
        {
            public Dictionary<string, float> m_Floats = new Dictionary<string, float>();
            public Dictionary<string, int> m_Ints = new Dictionary<string, int>();
            public Dictionary<string, Color> m_Colors = new Dictionary<string, Color>();
            public Dictionary<string, Vector4> m_Vectors = new Dictionary<string, Vector4>();
            public Dictionary<string, Texture> m_Textures = new Dictionary<string, Texture>();
            public Dictionary<string, Vector2> m_Scales = new Dictionary<string, Vector2>();
            public Dictionary<string, Vector2> m_Offsets = new Dictionary<string, Vector2>();
            public HashSet<string> m_Keywords = new HashSet<string>();
            public Props Clone() => new Props
            {
                m_Floats = new(m_Floats), m_Ints = new(m_Ints), m_Colors = new(m_Colors), m_Vectors = new(m_Vectors), m_Textures = new(m_Textures),
                m_Scales = new(m_Scales), m_Offsets = new(m_Offsets), m_Keywords = new(m_Keywords),
            };
        }
        Props m_Props = new Props();
        Material m_PropsOwner;
        Props P { get { if (!ReferenceEquals(m_PropsOwner, this)) { m_Props = m_PropsOwner == null ? m_Props : m_Props.Clone(); m_PropsOwner = this; } return m_Props; } }
        Dictionary<string, float> m_Floats => P.m_Floats;
        Dictionary<string, int> m_Ints => P.m_Ints;
        Dictionary<string, Color> m_Colors => P.m_Colors;
        Dictionary<string, Vector4> m_Vectors => P.m_Vectors;
        Dictionary<string, Texture> m_Textures => P.m_Textures;
        Dictionary<string, Vector2> m_Scales => P.m_Scales;
        Dictionary<string, Vector2> m_Offsets => P.m_Offsets;
        HashSet<string> m_Keywords => P.m_Keywords;

        public Material(Shader shader) { m_Shader = shader; s_Loose.Add(this); }
        public Material(Material source)
        {
            s_Loose.Add(this);
            if (source == null) return;
            name = source.name;
            CopyPropertiesFromMaterial(source);
        }
        public void CopyPropertiesFromMaterial(Material mat)
        {
            m_Shader = mat.m_Shader; m_RenderQueue = mat.m_RenderQueue;
            enableInstancing = mat.enableInstancing; globalIlluminationFlags = mat.globalIlluminationFlags; doubleSidedGI = mat.doubleSidedGI;
            m_Props = mat.P.Clone(); m_PropsOwner = this;
        }

        public Shader shader { get => m_Shader; set => m_Shader = value; }
        public int renderQueue { get => m_RenderQueue >= 0 ? m_RenderQueue : (m_Shader != null ? m_Shader.renderQueue : 2000); set => m_RenderQueue = value; }
        public string[] shaderKeywords { get => m_Keywords.ToArray(); set { m_Keywords.Clear(); if (value != null) m_Keywords.UnionWith(value); } }
        public bool enableInstancing { get; set; }
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; } = MaterialGlobalIlluminationFlags.EmissiveIsBlack;
        public bool doubleSidedGI { get; set; }
        /// <summary>
        /// Fixed at 1 in this stub; Unity gives the number of passes in the shader.
        /// </summary>
        public int passCount => 1;

        // The main colour and texture are _BaseColor/_BaseMap on URP shaders and _Color/_MainTex elsewhere.
        string MainColorName => HasProperty("_BaseColor") ? "_BaseColor" : "_Color";
        string MainTexName => HasProperty("_BaseMap") ? "_BaseMap" : "_MainTex";
        public Color color { get => GetColor(MainColorName); set => SetColor(MainColorName, value); }
        public Texture mainTexture { get => GetTexture(MainTexName); set => SetTexture(MainTexName, value); }
        public Vector2 mainTextureScale { get => GetTextureScale(MainTexName); set => SetTextureScale(MainTexName, value); }
        public Vector2 mainTextureOffset { get => GetTextureOffset(MainTexName); set => SetTextureOffset(MainTexName, value); }

        static string N(int id) => Shader.IdToName(id);
        /// <summary>
        /// Unity asks only the shader. Here any name stored on this material through SetFloat,
        /// SetInt, SetInteger, SetColor, SetVector or SetTexture also counts, so setting a property
        /// the shader does not declare makes HasProperty true.
        /// </summary>
        public bool HasProperty(string name) => (m_Shader != null && m_Shader.m_Properties.Contains(name)) || m_Floats.ContainsKey(name) || m_Ints.ContainsKey(name)
            || m_Colors.ContainsKey(name) || m_Vectors.ContainsKey(name) || m_Textures.ContainsKey(name);
        public bool HasProperty(int nameID) => HasProperty(N(nameID));
        /// <summary>
        /// These four ignore the property's type and return true for anything HasProperty finds.
        /// Unity also checks that the property is of the kind asked for.
        /// </summary>
        public bool HasFloat(string name) => HasProperty(name);
        public bool HasColor(string name) => HasProperty(name);
        public bool HasTexture(string name) => HasProperty(name);
        public bool HasInt(string name) => HasProperty(name);

        public void SetFloat(string name, float value) { m_Floats[name] = value; m_Ints.Remove(name); }
        public void SetFloat(int nameID, float value) => SetFloat(N(nameID), value);
        public float GetFloat(string name) => m_Floats.TryGetValue(name, out float f) ? f : m_Ints.TryGetValue(name, out int i) ? i : 0f;
        public float GetFloat(int nameID) => GetFloat(N(nameID));
        public void SetInt(string name, int value) => SetFloat(name, value);
        public void SetInt(int nameID, int value) => SetFloat(N(nameID), value);
        public int GetInt(string name) => (int)GetFloat(name);
        public int GetInt(int nameID) => GetInt(N(nameID));
        public void SetInteger(string name, int value) { m_Ints[name] = value; m_Floats.Remove(name); }
        public void SetInteger(int nameID, int value) => SetInteger(N(nameID), value);
        public int GetInteger(string name) => m_Ints.TryGetValue(name, out int i) ? i : (int)GetFloat(name);
        public int GetInteger(int nameID) => GetInteger(N(nameID));
        public void SetColor(string name, Color value) => m_Colors[name] = value;
        public void SetColor(int nameID, Color value) => SetColor(N(nameID), value);
        public Color GetColor(string name) => m_Colors.TryGetValue(name, out Color c) ? c : m_Vectors.TryGetValue(name, out Vector4 v) ? new Color(v.x, v.y, v.z, v.w) : new Color(0f, 0f, 0f, 0f);
        public Color GetColor(int nameID) => GetColor(N(nameID));
        public void SetVector(string name, Vector4 value) => m_Vectors[name] = value;
        public void SetVector(int nameID, Vector4 value) => SetVector(N(nameID), value);
        public Vector4 GetVector(string name) => m_Vectors.TryGetValue(name, out Vector4 v) ? v : m_Colors.TryGetValue(name, out Color c) ? new Vector4(c.r, c.g, c.b, c.a) : default;
        public Vector4 GetVector(int nameID) => GetVector(N(nameID));
        public void SetTexture(string name, Texture value) => m_Textures[name] = value;
        public void SetTexture(int nameID, Texture value) => SetTexture(N(nameID), value);
        public Texture GetTexture(string name) => m_Textures.TryGetValue(name, out Texture t) ? t : null;
        public Texture GetTexture(int nameID) => GetTexture(N(nameID));
        public void SetTextureScale(string name, Vector2 value) => m_Scales[name] = value;
        public void SetTextureScale(int nameID, Vector2 value) => SetTextureScale(N(nameID), value);
        public Vector2 GetTextureScale(string name) => m_Scales.TryGetValue(name, out Vector2 v) ? v : Vector2.one;
        public void SetTextureOffset(string name, Vector2 value) => m_Offsets[name] = value;
        public void SetTextureOffset(int nameID, Vector2 value) => SetTextureOffset(N(nameID), value);
        public Vector2 GetTextureOffset(string name) => m_Offsets.TryGetValue(name, out Vector2 v) ? v : Vector2.zero;
        public void EnableKeyword(string keyword) => m_Keywords.Add(keyword);
        public void DisableKeyword(string keyword) => m_Keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => m_Keywords.Contains(keyword);
    }

    [Flags]
    public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1, BakedEmissive = 2, EmissiveIsBlack = 4, AnyEmissive = 3 }
}
