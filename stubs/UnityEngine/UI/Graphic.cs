// Stand-in for Unity's UnityEngine.UI Graphic, MaskableGraphic, VertexHelper, UIVertex and the canvas rebuild step.
// Nothing is drawn: when a graphic is dirty, its OnPopulateMesh fills the graphic's VertexHelper (readable as lastMesh)
// at the end of the frame, as Unity's canvas rebuild would before rendering.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>
    /// Graphics join a registry while enabled and mark themselves dirty. The registry hooks
    /// Canvas.willRenderCanvases once and rebuilds each active graphic at PreRender, marking its
    /// vertices dirty first if its rect differs from the one last built. The resulting mesh stays
    /// in the graphic's own VertexHelper, readable through lastMesh, and is never handed to the
    /// CanvasRenderer. Materials, clipping and masking have no effect.
    /// </summary>
    public enum CanvasUpdate { Prelayout = 0, Layout = 1, PostLayout = 2, PreRender = 3, LatePreRender = 4, MaxUpdateValue = 5 }

    [Serializable]
    public struct UIVertex
    {
        public Vector3 position;
        public Vector3 normal;
        public Vector4 tangent;
        public Color32 color;
        public Vector4 uv0;
        public Vector4 uv1;
        public Vector4 uv2;
        public Vector4 uv3;
        public static UIVertex simpleVert = new UIVertex
        {
            position = Vector3.zero, normal = new Vector3(0f, 0f, -1f), tangent = new Vector4(1f, 0f, 0f, -1f),
            color = new Color32(255, 255, 255, 255), uv0 = new Vector4(0, 0, 0, 0), uv1 = new Vector4(0, 0, 0, 0), uv2 = new Vector4(0, 0, 0, 0), uv3 = new Vector4(0, 0, 0, 0)
        };
    }

    public class VertexHelper : IDisposable
    {
        readonly List<UIVertex> m_Vertices = new List<UIVertex>();
        readonly List<int> m_Indices = new List<int>();
        static readonly Vector4 s_DefaultTangent = new Vector4(1.0f, 0.0f, 0.0f, -1.0f);
        static readonly Vector3 s_DefaultNormal = new Vector3(0f, 0f, -1f);

        public VertexHelper() { }
        // The vertices and triangle indices added so far (for tests and checks).
        public IReadOnlyList<UIVertex> vertices => m_Vertices;
        public IReadOnlyList<int> indices => m_Indices;
        public int currentVertCount => m_Vertices.Count;
        public int currentIndexCount => m_Indices.Count;

        public void Clear() { m_Vertices.Clear(); m_Indices.Clear(); }
        public void Dispose() => Clear();
        public void PopulateUIVertex(ref UIVertex vertex, int i) => vertex = m_Vertices[i];
        public void SetUIVertex(UIVertex vertex, int i) => m_Vertices[i] = vertex;

        public void AddVert(Vector3 position, Color32 color, Vector4 uv0, Vector4 uv1, Vector4 uv2, Vector4 uv3, Vector3 normal, Vector4 tangent) =>
            m_Vertices.Add(new UIVertex { position = position, color = color, uv0 = uv0, uv1 = uv1, uv2 = uv2, uv3 = uv3, normal = normal, tangent = tangent });
        public void AddVert(Vector3 position, Color32 color, Vector4 uv0, Vector4 uv1, Vector3 normal, Vector4 tangent) =>
            AddVert(position, color, uv0, uv1, new Vector4(0, 0, 0, 0), new Vector4(0, 0, 0, 0), normal, tangent);
        public void AddVert(Vector3 position, Color32 color, Vector4 uv0) =>
            AddVert(position, color, uv0, new Vector4(0, 0, 0, 0), s_DefaultNormal, s_DefaultTangent);
        public void AddVert(UIVertex v) => m_Vertices.Add(v);
        public void AddTriangle(int idx0, int idx1, int idx2) { m_Indices.Add(idx0); m_Indices.Add(idx1); m_Indices.Add(idx2); }
        public void AddUIVertexQuad(UIVertex[] verts)
        {
            int start = currentVertCount;
            for (int i = 0; i < 4; i++) AddVert(verts[i]);
            AddTriangle(start, start + 1, start + 2);
            AddTriangle(start + 2, start + 3, start);
        }
        public void AddUIVertexStream(List<UIVertex> verts, List<int> indices)
        {
            if (verts != null) m_Vertices.AddRange(verts);
            if (indices != null) m_Indices.AddRange(indices);
        }
        public void AddUIVertexTriangleStream(List<UIVertex> verts)
        {
            if (verts == null) return;
            int start = currentVertCount;
            m_Vertices.AddRange(verts);
            for (int i = 0; i < verts.Count; i++) m_Indices.Add(start + i);
        }
        public void GetUIVertexStream(List<UIVertex> stream)
        {
            if (stream == null) return;
            stream.Clear();
            foreach (int i in m_Indices) stream.Add(m_Vertices[i]);
        }
    }

    // Unity's CanvasUpdateRegistry/GraphicRegistry part: the enabled graphics, and the rebuild of the dirty ones each frame.
    internal static class GraphicRegistry
    {
        internal static readonly List<Graphic> s_Active = new List<Graphic>();
        static bool s_Hooked;
        internal static void Hook()
        {
            if (s_Hooked) return;
            s_Hooked = true;
            Canvas.willRenderCanvases += PerformUpdate;
            Canvas.HookFrame();
        }
        internal static void PerformUpdate()
        {
            s_Active.RemoveAll(g => !UILive.Alive(g));
            foreach (Graphic g in s_Active.ToArray())
            {
                if (!g.IsActive()) continue;
                if (g.rectTransform != null && g.rectTransform.rect != g.m_BuiltRect) g.SetVerticesDirty();
                try { g.Rebuild(CanvasUpdate.PreRender); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }
    }

    [DisallowMultipleComponent]
    [RequireComponent(typeof(RectTransform))]
    [RequireComponent(typeof(CanvasRenderer))]
    public abstract partial class Graphic : UIBehaviour
    {
        [SerializeField] protected Material m_Material;
        [SerializeField] Color m_Color = Color.white;
        [SerializeField] bool m_RaycastTarget = true;
        [SerializeField] Vector4 m_RaycastPadding;
        [NonSerialized] protected bool useLegacyMeshGeneration = true;
        [EngineState] [NonSerialized] bool m_VertsDirty, m_MaterialDirty;
        [EngineState] [NonSerialized] VertexHelper m_Mesh;
        [EngineState] [NonSerialized] internal Rect m_BuiltRect;

        protected Graphic() { }

        public virtual Color color { get => m_Color; set { if (m_Color == value) return; m_Color = value; SetVerticesDirty(); } }
        public virtual bool raycastTarget { get => m_RaycastTarget; set => m_RaycastTarget = value; }
        public Vector4 raycastPadding { get => m_RaycastPadding; set => m_RaycastPadding = value; }
        public int depth => canvasRenderer != null ? canvasRenderer.absoluteDepth : -1;
        public RectTransform rectTransform => transform as RectTransform;
        public Canvas canvas
        {
            get
            {
                for (Transform t = transform; t != null; t = t.parent)
                {
                    Canvas c = t.GetComponent<Canvas>();
                    if (c != null && c.isActiveAndEnabled) return c;
                }
                return null;
            }
        }
        public CanvasRenderer canvasRenderer => GetComponent<CanvasRenderer>();
        /// <summary>
        /// Unity returns the default canvas material here, and its mainTexture is the white
        /// texture. This stub returns null for both.
        /// </summary>
        public virtual Material defaultMaterial => null;
        public virtual Material material { get => m_Material != null ? m_Material : defaultMaterial; set { if (m_Material == value) return; m_Material = value; SetMaterialDirty(); } }
        /// <summary>
        /// Unity applies each enabled IMaterialModifier on the object to the material. This stub
        /// returns material unchanged.
        /// </summary>
        public virtual Material materialForRendering => material;
        public virtual Texture mainTexture => null;

        // The mesh the last rebuild produced; a pending rebuild (dirty vertices or a changed rect) runs first.
        public VertexHelper lastMesh
        {
            get
            {
                if (m_Mesh == null) m_Mesh = new VertexHelper();
                if (IsActive() && rectTransform != null && rectTransform.rect != m_BuiltRect) m_VertsDirty = true;
                if (m_VertsDirty) Rebuild(CanvasUpdate.PreRender);
                return m_Mesh;
            }
        }

        public virtual void SetAllDirty() { SetLayoutDirty(); SetVerticesDirty(); SetMaterialDirty(); }
        public virtual void SetLayoutDirty() { if (!IsActive()) return; LayoutRebuilder.MarkLayoutForRebuild(rectTransform); }
        public virtual void SetVerticesDirty() { if (!IsActive()) return; m_VertsDirty = true; GraphicRegistry.Hook(); }
        public virtual void SetMaterialDirty() { if (!IsActive()) return; m_MaterialDirty = true; GraphicRegistry.Hook(); }

        public virtual void Rebuild(CanvasUpdate update)
        {
            if (canvasRenderer == null || canvasRenderer.cull) return;
            if (update != CanvasUpdate.PreRender) return;
            if (m_VertsDirty) { m_VertsDirty = false; UpdateGeometry(); }
            if (m_MaterialDirty) { m_MaterialDirty = false; UpdateMaterial(); }
        }
        public virtual void LayoutComplete() { }
        public virtual void GraphicUpdateComplete() { }
        /// <summary>
        /// This has an empty body in the stub. In Unity it pushes the material and texture to the
        /// CanvasRenderer.
        /// </summary>
        protected virtual void UpdateMaterial() { }
        protected virtual void UpdateGeometry()
        {
            if (m_Mesh == null) m_Mesh = new VertexHelper();
            m_Mesh.Clear();
            Rect r = rectTransform != null ? rectTransform.rect : default;
            m_BuiltRect = r;
            if (r.width >= 0 && r.height >= 0) OnPopulateMesh(m_Mesh);
            foreach (Component c in GetComponents<Component>())
                if (c is IMeshModifier m && (!(c is Behaviour b) || b.isActiveAndEnabled)) m.ModifyMesh(m_Mesh);
        }

        // Unity's default: one quad over the rect in the graphic's colour.
        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            Rect r = GetPixelAdjustedRect();
            var v = new Vector4(r.x, r.y, r.x + r.width, r.y + r.height);
            Color32 c = color;
            vh.Clear();
            vh.AddVert(new Vector3(v.x, v.y), c, new Vector4(0f, 0f, 0f, 0f));
            vh.AddVert(new Vector3(v.x, v.w), c, new Vector4(0f, 1f, 0f, 0f));
            vh.AddVert(new Vector3(v.z, v.w), c, new Vector4(1f, 1f, 0f, 0f));
            vh.AddVert(new Vector3(v.z, v.y), c, new Vector4(1f, 0f, 0f, 0f));
            vh.AddTriangle(0, 1, 2);
            vh.AddTriangle(2, 3, 0);
        }

        internal override void OnEnabledByEngine()
        {
            base.OnEnabledByEngine();
            if (!GraphicRegistry.s_Active.Contains(this)) GraphicRegistry.s_Active.Add(this);
            SetAllDirty();
        }
        internal override void OnDisabledByEngine() { base.OnDisabledByEngine(); GraphicRegistry.s_Active.Remove(this); }

        protected override void OnRectTransformDimensionsChange() { if (gameObject.activeInHierarchy) { SetLayoutDirty(); SetVerticesDirty(); } }
        protected override void OnTransformParentChanged() { base.OnTransformParentChanged(); SetAllDirty(); }
        protected override void OnDidApplyAnimationProperties() { SetAllDirty(); }

        public virtual void SetNativeSize() { }
        public virtual bool Raycast(Vector2 sp, Camera eventCamera)
        {
            if (!isActiveAndEnabled) return false;
            for (Transform t = transform; t != null; t = t.parent)
            {
                foreach (Component c in t.GetComponents<Component>())
                {
                    if (c is CanvasGroup g && g.enabled)
                    {
                        if (!g.blocksRaycasts) return false;
                        if (g.ignoreParentGroups) return true;
                    }
                    if (c is Mask m && !m.IsRaycastLocationValid(sp, eventCamera)) return false;
                    if (c is RectMask2D rm && !rm.IsRaycastLocationValid(sp, eventCamera)) return false;
                    if (c is Canvas cv && cv.isActiveAndEnabled && cv.overrideSorting && t != transform) return true;
                }
            }
            return true;
        }
        /// <summary>
        /// Unity snaps the point and rect to pixels when the canvas is pixel perfect. In the stub
        /// both are returned as given.
        /// </summary>
        public Vector2 PixelAdjustPoint(Vector2 point) => point;
        public Rect GetPixelAdjustedRect() => rectTransform != null ? rectTransform.rect : default;

        public virtual void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha) => CrossFadeColor(targetColor, duration, ignoreTimeScale, useAlpha, true);
        /// <summary>
        /// The colour is set on the CanvasRenderer at once, and duration and ignoreTimeScale are
        /// ignored. Unity tweens the colour over the duration.
        /// </summary>
        public virtual void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha, bool useRGB)
        {
            CanvasRenderer cr = canvasRenderer;
            if (cr == null || (!useRGB && !useAlpha)) return;
            Color cur = cr.GetColor();
            Color c = useRGB && useAlpha ? targetColor : useRGB ? new Color(targetColor.r, targetColor.g, targetColor.b, cur.a) : new Color(cur.r, cur.g, cur.b, targetColor.a);
            cr.SetColor(c);
        }
        public virtual void CrossFadeAlpha(float alpha, float duration, bool ignoreTimeScale) => CrossFadeColor(new Color(1f, 1f, 1f, alpha), duration, ignoreTimeScale, true, false);

        /// <summary>
        /// The stub stores no callback, so nothing is ever called on dirty vertices. Unity calls
        /// the registered actions from SetVerticesDirty.
        /// </summary>
        public void RegisterDirtyVerticesCallback(UnityAction action) { }
        public void UnregisterDirtyVerticesCallback(UnityAction action) { }

        // Draw order within the root canvas: the index of this graphic among the enabled graphics met in hierarchy order; -1 when not drawn.
        internal static int DepthOf(CanvasRenderer cr)
        {
            Graphic g = cr.GetComponent<Graphic>();
            if (g == null || !g.isActiveAndEnabled || cr.cull) return -1;
            Canvas c = g.canvas;
            if (c == null) return -1;
            int i = 0;
            foreach (Graphic x in c.rootCanvas.GetComponentsInChildren<Graphic>())
            {
                if (x == g) return i;
                if (x.isActiveAndEnabled) i++;
            }
            return -1;
        }
    }

    public abstract partial class MaskableGraphic : Graphic
    {
        [Serializable] public class CullStateChangedEvent : UnityEvent<bool> { }
        [SerializeField] bool m_Maskable = true;
        [SerializeField] CullStateChangedEvent m_OnCullStateChanged = new CullStateChangedEvent();
        protected MaskableGraphic() { }
        public CullStateChangedEvent onCullStateChanged { get => m_OnCullStateChanged; set => m_OnCullStateChanged = value; }
        public bool maskable { get => m_Maskable; set { if (m_Maskable == value) return; m_Maskable = value; SetMaterialDirty(); } }
        public bool isMaskingGraphic { get; set; }
        /// <summary>
        /// These bodies are empty or pass the value through. Unity applies stencil materials and
        /// clip rects here and raises onCullStateChanged when the cull state changes.
        /// </summary>
        public virtual Material GetModifiedMaterial(Material baseMaterial) => baseMaterial;
        public virtual void Cull(Rect clipRect, bool validRect) { }
        public virtual void SetClipRect(Rect clipRect, bool validRect) { }
        public virtual void SetClipSoftness(Vector2 clipSoftness) { }
        public virtual void RecalculateClipping() { }
        public virtual void RecalculateMasking() { }
    }
}
