// Stand-in for Unity's UnityEngine.UI CanvasScaler, GraphicRaycaster, Mask, RectMask2D, Shadow/Outline mesh effects
// and LayoutRebuilder (layout is not recomputed: a no-op).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class LayoutRebuilder
    {
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { }
        public static void MarkLayoutForRebuild(RectTransform rect) { }
    }

    [RequireComponent(typeof(Canvas))] [DisallowMultipleComponent]
    public partial class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public enum ScreenMatchMode { MatchWidthOrHeight = 0, Expand = 1, Shrink = 2 }
        public enum Unit { Centimeters, Millimeters, Inches, Points, Picas }

        [SerializeField] ScaleMode m_UiScaleMode = ScaleMode.ConstantPixelSize;
        [SerializeField] protected float m_ReferencePixelsPerUnit = 100;
        [SerializeField] protected float m_ScaleFactor = 1;
        [SerializeField] protected Vector2 m_ReferenceResolution = new Vector2(800, 600);
        [SerializeField] protected ScreenMatchMode m_ScreenMatchMode = ScreenMatchMode.MatchWidthOrHeight;
        [SerializeField] protected float m_MatchWidthOrHeight = 0;
        [SerializeField] protected Unit m_PhysicalUnit = Unit.Points;
        [SerializeField] protected float m_FallbackScreenDPI = 96, m_DefaultSpriteDPI = 96, m_DynamicPixelsPerUnit = 1;
        protected CanvasScaler() { }

        public ScaleMode uiScaleMode { get => m_UiScaleMode; set => m_UiScaleMode = value; }
        public float referencePixelsPerUnit { get => m_ReferencePixelsPerUnit; set => m_ReferencePixelsPerUnit = value; }
        public float scaleFactor { get => m_ScaleFactor; set => m_ScaleFactor = Mathf.Max(0.01f, value); }
        public Vector2 referenceResolution
        {
            get => m_ReferenceResolution;
            set { m_ReferenceResolution = value; if (m_ReferenceResolution.x > -1e-5f && m_ReferenceResolution.x < 1e-5f) m_ReferenceResolution.x = 1e-5f; if (m_ReferenceResolution.y > -1e-5f && m_ReferenceResolution.y < 1e-5f) m_ReferenceResolution.y = 1e-5f; }
        }
        public ScreenMatchMode screenMatchMode { get => m_ScreenMatchMode; set => m_ScreenMatchMode = value; }
        public float matchWidthOrHeight { get => m_MatchWidthOrHeight; set => m_MatchWidthOrHeight = value; }
        public Unit physicalUnit { get => m_PhysicalUnit; set => m_PhysicalUnit = value; }
        public float fallbackScreenDPI { get => m_FallbackScreenDPI; set => m_FallbackScreenDPI = value; }
        public float defaultSpriteDPI { get => m_DefaultSpriteDPI; set => m_DefaultSpriteDPI = Mathf.Max(1, value); }
        public float dynamicPixelsPerUnit { get => m_DynamicPixelsPerUnit; set => m_DynamicPixelsPerUnit = value; }

        protected override void OnEnable() { base.OnEnable(); Handle(); }
        protected virtual void Update() { Handle(); }

        // Unity's scale choice for a root screen-space canvas.
        protected virtual void Handle()
        {
            Canvas canvas = GetComponent<Canvas>();
            // World-space canvases are skipped here, so dynamicPixelsPerUnit has no effect;
            // Unity's scaler applies it to such a canvas as its scale factor.
            if (canvas == null || !canvas.isRootCanvas || canvas.renderMode == RenderMode.WorldSpace) return;
            float s;
            switch (m_UiScaleMode)
            {
                case ScaleMode.ScaleWithScreenSize:
                    {
                        float w = Screen.width, h = Screen.height;
                        switch (m_ScreenMatchMode)
                        {
                            case ScreenMatchMode.Expand: s = Mathf.Min(w / m_ReferenceResolution.x, h / m_ReferenceResolution.y); break;
                            case ScreenMatchMode.Shrink: s = Mathf.Max(w / m_ReferenceResolution.x, h / m_ReferenceResolution.y); break;
                            default:
                                float logWidth = Mathf.Log(w / m_ReferenceResolution.x, 2), logHeight = Mathf.Log(h / m_ReferenceResolution.y, 2);
                                s = Mathf.Pow(2, Mathf.Lerp(logWidth, logHeight, m_MatchWidthOrHeight)); break;
                        }
                        break;
                    }
                case ScaleMode.ConstantPhysicalSize:
                    {
                        float target = m_PhysicalUnit == Unit.Centimeters ? 2.54f : m_PhysicalUnit == Unit.Millimeters ? 25.4f : m_PhysicalUnit == Unit.Inches ? 1 : m_PhysicalUnit == Unit.Points ? 72 : 6;
                        // The fallback DPI is always used here, and referencePixelsPerUnit is not
                        // rescaled; Unity reads Screen.dpi, falls back only when that is 0, and
                        // also scales the reference pixels per unit by the target DPI over
                        // defaultSpriteDPI.
                        s = m_FallbackScreenDPI / target;
                        break;
                    }
                default: s = m_ScaleFactor; break;
            }
            if (s > 0f && !float.IsNaN(s) && !float.IsInfinity(s)) canvas.scaleFactor = s;
            canvas.referencePixelsPerUnit = m_ReferencePixelsPerUnit;
        }
    }

    [RequireComponent(typeof(Canvas))]
    public partial class GraphicRaycaster : BaseRaycaster
    {
        public enum BlockingObjects { None = 0, TwoD = 1, ThreeD = 2, All = 3 }
        [SerializeField] bool m_IgnoreReversedGraphics = true;
        /// <summary>
        /// The blocking setting and the blocking mask are only stored here: Raycast never checks
        /// them, while Unity's raycaster casts 2D or 3D physics rays so that colliders in front
        /// block the graphics.
        /// </summary>
        [SerializeField] BlockingObjects m_BlockingObjects = BlockingObjects.None;
        [SerializeField] protected LayerMask m_BlockingMask = -1;
        protected GraphicRaycaster() { }

        public bool ignoreReversedGraphics { get => m_IgnoreReversedGraphics; set => m_IgnoreReversedGraphics = value; }
        public BlockingObjects blockingObjects { get => m_BlockingObjects; set => m_BlockingObjects = value; }
        public LayerMask blockingMask { get => m_BlockingMask; set => m_BlockingMask = value; }
        Canvas canvas => GetComponent<Canvas>();
        public override int sortOrderPriority => canvas != null && canvas.renderMode == RenderMode.ScreenSpaceOverlay ? canvas.sortingOrder : base.sortOrderPriority;
        public override int renderOrderPriority => canvas != null && canvas.renderMode == RenderMode.ScreenSpaceOverlay ? canvas.rootCanvas.renderOrder : base.renderOrderPriority;
        public override Camera eventCamera
        {
            get
            {
                Canvas c = canvas;
                if (c == null) return null;
                RenderMode mode = c.renderMode;
                if (mode == RenderMode.ScreenSpaceOverlay || (mode == RenderMode.ScreenSpaceCamera && c.worldCamera == null)) return null;
                return c.worldCamera != null ? c.worldCamera : Camera.main;
            }
        }

        // The enabled raycast-target graphics of this canvas under the point, front-most first (as Unity's GraphicRaycaster).
        public override void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList)
        {
            Canvas c = canvas;
            if (c == null) return;
            Camera cam = eventCamera;
            Vector2 pos = eventData.position;
            var hits = new List<Graphic>();
            foreach (Graphic g in GraphicRegistry.s_Active.ToArray())
            {
                if (!UILive.Alive(g) || !g.isActiveAndEnabled || g.canvas != c) continue;
                if (!g.raycastTarget || g.canvasRenderer == null || g.canvasRenderer.cull || g.depth == -1) continue;
                if (!RectTransformUtility.RectangleContainsScreenPoint(g.rectTransform, pos, cam)) continue;
                if (g.Raycast(pos, cam)) hits.Add(g);
            }
            hits = hits.OrderByDescending(g => g.depth).ToList();
            Ray ray = RectTransformUtility.ScreenPointToRay(cam, pos);
            foreach (Graphic g in hits)
            {
                Vector3 forward = g.transform.rotation * Vector3.forward;
                if (m_IgnoreReversedGraphics)
                {
                    Vector3 dir = cam == null ? Vector3.forward : cam.transform.rotation * Vector3.forward;
                    if (Vector3.Dot(dir, forward) <= 0) continue;
                }
                float distance = 0f;
                if (cam != null && c.renderMode != RenderMode.ScreenSpaceOverlay)
                {
                    distance = Vector3.Dot(forward, g.transform.position - ray.origin) / Vector3.Dot(forward, ray.direction);
                    if (distance < 0) continue;
                }
                resultAppendList.Add(new RaycastResult
                {
                    gameObject = g.gameObject, module = this, distance = distance, screenPosition = pos, index = resultAppendList.Count,
                    depth = g.depth, sortingLayer = c.sortingLayerID, sortingOrder = c.sortingOrder,
                    worldPosition = ray.origin + ray.direction * distance, worldNormal = -forward
                });
            }
        }
    }

    [RequireComponent(typeof(RectTransform))] [DisallowMultipleComponent]
    public partial class Mask : UIBehaviour
    {
        [SerializeField] bool m_ShowMaskGraphic = true;
        protected Mask() { }
        public RectTransform rectTransform => transform as RectTransform;
        public bool showMaskGraphic { get => m_ShowMaskGraphic; set { if (m_ShowMaskGraphic == value) return; m_ShowMaskGraphic = value; if (graphic != null) graphic.SetMaterialDirty(); } }
        public Graphic graphic => GetComponent<Graphic>();
        public virtual bool MaskEnabled() => IsActive() && graphic != null;
        public virtual bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera) => !isActiveAndEnabled || RectTransformUtility.RectangleContainsScreenPoint(rectTransform, sp, eventCamera);
        /// <summary>
        /// The base material is returned unchanged in this stub, while Unity's Mask returns a
        /// stencil material that clips its children.
        /// </summary>
        public virtual Material GetModifiedMaterial(Material baseMaterial) => baseMaterial;
    }

    [DisallowMultipleComponent] [RequireComponent(typeof(RectTransform))]
    public partial class RectMask2D : UIBehaviour
    {
        [SerializeField] Vector4 m_Padding;
        [SerializeField] Vector2Int m_Softness;
        protected RectMask2D() { }
        public Vector4 padding { get => m_Padding; set => m_Padding = value; }
        public Vector2Int softness { get => m_Softness; set => m_Softness = value; }
        public RectTransform rectTransform => transform as RectTransform;
        public Rect canvasRect
        {
            get
            {
                var c = GetComponentInParent<Canvas>();
                var corners = new Vector3[4];
                rectTransform.GetWorldCorners(corners);
                if (c != null) for (int i = 0; i < 4; i++) corners[i] = c.transform.InverseTransformPoint(corners[i]);
                return new Rect(corners[0].x, corners[0].y, corners[2].x - corners[0].x, corners[2].y - corners[0].y);
            }
        }
        public virtual bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera) => !isActiveAndEnabled || RectTransformUtility.RectangleContainsScreenPoint(rectTransform, sp, eventCamera);
    }

    public interface IMeshModifier { void ModifyMesh(VertexHelper verts); }

    [ExecuteAlways]
    public abstract partial class BaseMeshEffect : UIBehaviour, IMeshModifier
    {
        protected BaseMeshEffect() { }
        protected Graphic graphic => GetComponent<Graphic>();
        protected override void OnEnable() { base.OnEnable(); if (graphic != null) graphic.SetVerticesDirty(); }
        protected override void OnDisable() { if (graphic != null) graphic.SetVerticesDirty(); base.OnDisable(); }
        public abstract void ModifyMesh(VertexHelper vh);
    }

    public partial class Shadow : BaseMeshEffect
    {
        [SerializeField] Color m_EffectColor = new Color(0f, 0f, 0f, 0.5f);
        [SerializeField] Vector2 m_EffectDistance = new Vector2(1f, -1f);
        [SerializeField] bool m_UseGraphicAlpha = true;
        protected Shadow() { }
        public Color effectColor { get => m_EffectColor; set { m_EffectColor = value; if (graphic != null) graphic.SetVerticesDirty(); } }
        public Vector2 effectDistance
        {
            get => m_EffectDistance;
            set
            {
                const float max = 600f;
                m_EffectDistance = new Vector2(Mathf.Clamp(value.x, -max, max), Mathf.Clamp(value.y, -max, max));
                if (graphic != null) graphic.SetVerticesDirty();
            }
        }
        public bool useGraphicAlpha { get => m_UseGraphicAlpha; set { m_UseGraphicAlpha = value; if (graphic != null) graphic.SetVerticesDirty(); } }

        // As Unity: a copy of the triangles, offset and in the effect colour, drawn before the original.
        protected void ApplyShadow(List<UIVertex> verts, Color32 color, int start, int end, float x, float y)
        {
            for (int i = start; i < end; ++i)
            {
                UIVertex vt = verts[i];
                verts.Add(vt);
                Vector3 v = vt.position; v.x += x; v.y += y; vt.position = v;
                Color32 c = color;
                if (m_UseGraphicAlpha) c.a = (byte)((c.a * verts[i].color.a) / 255);
                vt.color = c;
                verts[i] = vt;
            }
        }
        public override void ModifyMesh(VertexHelper vh)
        {
            if (!IsActive()) return;
            var output = new List<UIVertex>();
            vh.GetUIVertexStream(output);
            ApplyShadow(output, effectColor, 0, output.Count, effectDistance.x, effectDistance.y);
            vh.Clear();
            vh.AddUIVertexTriangleStream(output);
        }
    }

    public partial class Outline : Shadow
    {
        protected Outline() { }
        public override void ModifyMesh(VertexHelper vh)
        {
            if (!IsActive()) return;
            var verts = new List<UIVertex>();
            vh.GetUIVertexStream(verts);
            int n = verts.Count, start = 0, end = n;
            ApplyShadow(verts, effectColor, start, verts.Count, effectDistance.x, effectDistance.y);
            start = end; end = verts.Count;
            ApplyShadow(verts, effectColor, start, verts.Count, effectDistance.x, -effectDistance.y);
            start = end; end = verts.Count;
            ApplyShadow(verts, effectColor, start, verts.Count, -effectDistance.x, effectDistance.y);
            start = end; end = verts.Count;
            ApplyShadow(verts, effectColor, start, verts.Count, -effectDistance.x, -effectDistance.y);
            vh.Clear();
            vh.AddUIVertexTriangleStream(verts);
        }
    }
}
