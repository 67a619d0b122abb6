// Stand-in for Unity's renderers: Renderer (materials, world bounds from the mesh and transform), MeshRenderer,
// SkinnedMeshRenderer, SpriteRenderer, LineRenderer, TrailRenderer, Gradient, and UnityEngine.Rendering.ShadowCastingMode.
// Nothing is drawn: the components keep their values.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public partial class Renderer : Component
    {
        Material[] m_Materials = new Material[0];
        [EngineState] bool[] m_Instanced = new bool[0];   // which slots hold this renderer's own copy (a clone owns none)
        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        /// <summary>
        /// sortingLayerName and sortingLayerID are separate values here, so setting one leaves the
        /// other as it was; in Unity both name the same sorting layer and setting either one
        /// changes the other.
        /// </summary>
        public string sortingLayerName { get; set; } = "Default";
        public uint renderingLayerMask { get; set; } = 1;
        public bool forceRenderingOff { get; set; }
        public bool allowOcclusionWhenDynamic { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public Matrix4x4 localToWorldMatrix => transform.localToWorldMatrix;
        public Matrix4x4 worldToLocalMatrix => transform.worldToLocalMatrix;

        public Material sharedMaterial { get => m_Materials.Length > 0 ? m_Materials[0] : null; set => SetSlot0(value, false); }
        public Material[] sharedMaterials
        {
            get => (Material[])m_Materials.Clone();
            set { m_Materials = (Material[])(value ?? new Material[0]).Clone(); m_Instanced = new bool[m_Materials.Length]; }
        }
        // Reading material(s) gives this renderer its own copies of its shared materials, as in Unity.
        public Material material
        {
            get { if (m_Materials.Length == 0) return null; Own(0); return m_Materials[0]; }
            set => SetSlot0(value, true);
        }
        public Material[] materials
        {
            get { for (int i = 0; i < m_Materials.Length; i++) Own(i); return (Material[])m_Materials.Clone(); }
            set { sharedMaterials = value; m_Instanced = Enumerable.Repeat(true, m_Materials.Length).ToArray(); }
        }
        void SetSlot0(Material m, bool owned)
        {
            if (m_Materials.Length == 0) { m_Materials = new Material[1]; m_Instanced = new bool[1]; }
            else { m_Materials = (Material[])m_Materials.Clone(); m_Instanced = m_Instanced.Length == m_Materials.Length ? (bool[])m_Instanced.Clone() : new bool[m_Materials.Length]; }
            m_Materials[0] = m; m_Instanced[0] = owned;
        }
        void Own(int i)
        {
            if (m_Instanced.Length != m_Materials.Length) m_Instanced = new bool[m_Materials.Length];
            if (m_Instanced[i] || m_Materials[i] == null) return;
            m_Materials = (Material[])m_Materials.Clone(); m_Instanced = (bool[])m_Instanced.Clone();
            Material src = m_Materials[i];
            m_Materials[i] = new Material(src) { name = src.name + " (Instance)" };
            m_Instanced[i] = true;
        }
        public void GetSharedMaterials(List<Material> m) { m.Clear(); m.AddRange(m_Materials); }
        public void GetMaterials(List<Material> m) { m.Clear(); m.AddRange(materials); }
        public void SetSharedMaterials(List<Material> m) => sharedMaterials = m?.ToArray();
        public void SetMaterials(List<Material> m) => materials = m?.ToArray();

        internal virtual Bounds? LocalBounds => null;
        // The world-space box around the local bounds; a renderer with nothing to show sits at its position with no size.
        public Bounds bounds
        {
            get
            {
                Bounds? lb = LocalBounds;
                if (lb == null) return new Bounds(transform.position, Vector3.zero);
                return Transform(lb.Value, BoundsInWorld ? Matrix4x4.identity : transform.localToWorldMatrix);
            }
        }
        public Bounds localBounds => LocalBounds ?? default;
        internal virtual bool BoundsInWorld => false;
        internal static Bounds Transform(Bounds b, Matrix4x4 m)
        {
            Vector3 c = m.MultiplyPoint3x4(b.center), e = b.extents;
            Vector3 ax = m.MultiplyVector(new Vector3(e.x, 0, 0)), ay = m.MultiplyVector(new Vector3(0, e.y, 0)), az = m.MultiplyVector(new Vector3(0, 0, e.z));
            var ext = new Vector3(Math.Abs(ax.x) + Math.Abs(ay.x) + Math.Abs(az.x), Math.Abs(ax.y) + Math.Abs(ay.y) + Math.Abs(az.y), Math.Abs(ax.z) + Math.Abs(ay.z) + Math.Abs(az.z));
            return new Bounds(c, ext * 2f);
        }
        internal static Bounds? Around(IList<Vector3> pts)
        {
            if (pts == null || pts.Count == 0) return null;
            Vector3 mn = pts[0], mx = pts[0];
            foreach (Vector3 v in pts)
            {
                mn = new Vector3(Math.Min(mn.x, v.x), Math.Min(mn.y, v.y), Math.Min(mn.z, v.z));
                mx = new Vector3(Math.Max(mx.x, v.x), Math.Max(mx.y, v.y), Math.Max(mx.z, v.z));
            }
            return new Bounds((mn + mx) * 0.5f, mx - mn);
        }

        // Visible when it is on and its bounds' centre lies inside the view of an active camera.
        public bool isVisible
        {
            get
            {
                if (!enabled || gameObject == null || !gameObject.activeInHierarchy || LocalBounds == null) return false;
                Vector3 c = bounds.center;
                foreach (Camera cam in Camera.allCameras)
                {
                    if ((cam.cullingMask & (1 << gameObject.layer)) == 0) continue;
                    Vector3 v = cam.WorldToViewportPoint(c);
                    // Only the centre point is tested, so a renderer whose bounds reach into the
                    // view while their centre lies outside reads as not visible here, whereas
                    // Unity's culling works on the whole bounds.
                    if (v.z >= cam.nearClipPlane && v.z <= cam.farClipPlane && v.x >= 0f && v.x <= 1f && v.y >= 0f && v.y <= 1f) return true;
                }
                return false;
            }
        }
    }

    public partial class MeshRenderer : Renderer
    {
        public Mesh additionalVertexStreams { get; set; }
        internal override Bounds? LocalBounds { get { Mesh m = GetComponent<MeshFilter>()?.sharedMesh; return m != null ? m.bounds : (Bounds?)null; } }
    }

    public enum SkinQuality { Auto = 0, Bone1 = 1, Bone2 = 2, Bone4 = 4 }

    public partial class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public bool updateWhenOffscreen { get; set; }
        public SkinQuality quality { get; set; }
        public bool skinnedMotionVectors { get; set; } = true;
        Bounds? m_LocalBounds;
        public new Bounds localBounds { get => m_LocalBounds ?? (sharedMesh != null ? sharedMesh.bounds : default); set => m_LocalBounds = value; }
        internal override Bounds? LocalBounds => m_LocalBounds ?? (sharedMesh != null ? sharedMesh.bounds : (Bounds?)null);
        readonly Dictionary<int, float> m_Weights = new Dictionary<int, float>();
        public float GetBlendShapeWeight(int index) => m_Weights.TryGetValue(index, out float w) ? w : 0f;
        public void SetBlendShapeWeight(int index, float value) => m_Weights[index] = value;
        // Nothing deforms the mesh here, so the baked mesh is the bind-pose mesh.
        public void BakeMesh(Mesh mesh) => BakeMesh(mesh, false);
        /// <summary>
        /// useScale and any weights set through SetBlendShapeWeight are ignored here, unlike Unity,
        /// whose baked mesh reflects both.
        /// </summary>
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            if (mesh == null) throw new ArgumentNullException(nameof(mesh));
            mesh.Clear();
            if (sharedMesh == null) return;
            mesh.vertices = sharedMesh.vertices;
            mesh.normals = sharedMesh.normals;
            mesh.uv = sharedMesh.uv;
            mesh.colors = sharedMesh.colors;
            mesh.subMeshCount = sharedMesh.subMeshCount;
            for (int i = 0; i < sharedMesh.subMeshCount; i++) mesh.SetTriangles(sharedMesh.GetTriangles(i), i);
        }
    }

    public enum SpriteDrawMode { Simple = 0, Sliced = 1, Tiled = 2 }

    public sealed partial class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public bool flipX { get; set; }
        public bool flipY { get; set; }
        public SpriteDrawMode drawMode { get; set; }
        public Vector2 size { get; set; }
        /// <summary>
        /// size has no effect on the bounds here, even in Sliced or Tiled mode, where Unity draws
        /// the sprite at that size and sizes its bounds from it.
        /// </summary>
        internal override Bounds? LocalBounds => sprite != null ? sprite.bounds : (Bounds?)null;
    }

    public enum LineTextureMode { Stretch = 0, Tile = 1, DistributePerSegment = 2, RepeatPerSegment = 3 }
    public enum LineAlignment { View = 0, TransformZ = 1 }

    public partial class LineRenderer : Renderer
    {
        Vector3[] m_Positions = new Vector3[] { Vector3.zero, new Vector3(0f, 0f, 1f) };
        public int positionCount
        {
            get => m_Positions.Length;
            set { var p = new Vector3[Math.Max(0, value)]; Array.Copy(m_Positions, p, Math.Min(p.Length, m_Positions.Length)); m_Positions = p; }
        }
        public void SetPosition(int index, Vector3 position)
        {
            if (index < 0 || index >= m_Positions.Length) { Debug.LogError($"LineRenderer.SetPosition index {index} out of bounds!"); return; }
            m_Positions = (Vector3[])m_Positions.Clone(); m_Positions[index] = position;
        }
        public Vector3 GetPosition(int index) => index >= 0 && index < m_Positions.Length ? m_Positions[index] : Vector3.zero;
        public void SetPositions(Vector3[] positions)
        {
            if (positions == null) return;
            m_Positions = (Vector3[])m_Positions.Clone();
            Array.Copy(positions, m_Positions, Math.Min(positions.Length, m_Positions.Length));
        }
        public int GetPositions(Vector3[] positions)
        {
            int n = Math.Min(positions.Length, m_Positions.Length);
            Array.Copy(m_Positions, positions, n);
            return n;
        }
        public AnimationCurve widthCurve { get; set; } = new AnimationCurve(new Keyframe(0f, 1f));
        public float widthMultiplier { get; set; } = 1f;
        public float startWidth { get => widthCurve.length > 0 ? widthCurve.Evaluate(0f) * widthMultiplier : 0f; set => SetWidths(value, endWidth); }
        public float endWidth { get => widthCurve.length > 0 ? widthCurve.Evaluate(1f) * widthMultiplier : 0f; set => SetWidths(startWidth, value); }
        void SetWidths(float s, float e)
        {
            float m = widthMultiplier != 0f ? widthMultiplier : 1f;
            widthCurve = s == e ? new AnimationCurve(new Keyframe(0f, s / m)) : new AnimationCurve(new Keyframe(0f, s / m), new Keyframe(1f, e / m));
        }
        public Gradient colorGradient { get; set; } = new Gradient();
        public Color startColor { get => colorGradient.Evaluate(0f); set => colorGradient = Gradient.Between(value, endColor); }
        public Color endColor { get => colorGradient.Evaluate(1f); set => colorGradient = Gradient.Between(startColor, value); }
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public LineTextureMode textureMode { get; set; }
        public LineAlignment alignment { get; set; }
        internal override Bounds? LocalBounds => Around(m_Positions);
        internal override bool BoundsInWorld => useWorldSpace;
    }

    public sealed partial class TrailRenderer : Renderer
    {
        readonly List<Vector3> m_Points = new List<Vector3>();
        /// <summary>
        /// Nothing records positions as the object moves or drops them after time, so time,
        /// emitting, minVertexDistance and autodestruct have no effect here; points come only from
        /// AddPosition, whereas Unity builds the trail from the object's motion.
        /// </summary>
        public float time { get; set; } = 5f;
        public bool emitting { get; set; } = true;
        public float minVertexDistance { get; set; } = 0.1f;
        public bool autodestruct { get; set; }
        public AnimationCurve widthCurve { get; set; } = new AnimationCurve(new Keyframe(0f, 1f));
        public float widthMultiplier { get; set; } = 1f;
        /// <summary>
        /// startWidth, endWidth, startColor and endColor are kept apart from widthCurve and
        /// colorGradient here, unlike the LineRenderer above and unlike Unity, where they read and
        /// write the curve and the gradient.
        /// </summary>
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public Gradient colorGradient { get; set; } = new Gradient();
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public int positionCount => m_Points.Count;
        public void Clear() => m_Points.Clear();
        public void AddPosition(Vector3 position) => m_Points.Add(position);
        public Vector3 GetPosition(int index) => m_Points[index];
        internal override Bounds? LocalBounds => Around(m_Points);
        internal override bool BoundsInWorld => true;
    }

    public enum GradientMode { Blend = 0, Fixed = 1, PerceptualBlend = 2 }
    public struct GradientColorKey { public Color color; public float time; public GradientColorKey(Color col, float time) { color = col; this.time = time; } }
    public struct GradientAlphaKey { public float alpha; public float time; public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; } }

    [Serializable]
    public class Gradient
    {
        GradientColorKey[] m_Color = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        GradientAlphaKey[] m_Alpha = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };
        public GradientMode mode { get; set; }
        public GradientColorKey[] colorKeys { get => (GradientColorKey[])m_Color.Clone(); set => m_Color = (value ?? new GradientColorKey[0]).OrderBy(k => k.time).ToArray(); }
        public GradientAlphaKey[] alphaKeys { get => (GradientAlphaKey[])m_Alpha.Clone(); set => m_Alpha = (value ?? new GradientAlphaKey[0]).OrderBy(k => k.time).ToArray(); }
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { this.colorKeys = colorKeys; this.alphaKeys = alphaKeys; }
        internal static Gradient Between(Color a, Color b)
        {
            var g = new Gradient();
            g.SetKeys(new[] { new GradientColorKey(a, 0f), new GradientColorKey(b, 1f) }, new[] { new GradientAlphaKey(a.a, 0f), new GradientAlphaKey(b.a, 1f) });
            return g;
        }
        public Color Evaluate(float time)
        {
            Color c = Sample(m_Color, time, k => k.time, k => k.color, (x, y, t) => Color.Lerp(x, y, t), Color.white);
            c.a = Sample(m_Alpha, time, k => k.time, k => k.alpha, (x, y, t) => x + (y - x) * t, 1f);
            return c;
        }
        T Sample<K, T>(K[] keys, float t, Func<K, float> at, Func<K, T> val, Func<T, T, float, T> lerp, T none)
        {
            if (keys.Length == 0) return none;
            if (t <= at(keys[0])) return val(keys[0]);
            for (int i = 1; i < keys.Length; i++)
                if (t <= at(keys[i]))
                {
                    if (mode == GradientMode.Fixed) return val(keys[i]);
                    float span = at(keys[i]) - at(keys[i - 1]);
                    // PerceptualBlend is sampled as plain Blend here, while Unity blends such keys
                    // in a perceptual colour space.
                    return lerp(val(keys[i - 1]), val(keys[i]), span > 0f ? (t - at(keys[i - 1])) / span : 1f);
                }
            return val(keys[keys.Length - 1]);
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1, UseProxyVolume = 2, CustomProvided = 4 }
    public enum ReflectionProbeUsage { Off = 0, BlendProbes = 1, BlendProbesAndSkybox = 2, Simple = 3 }
}
