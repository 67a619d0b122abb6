// Stand-in for Unity's UI-side types in the UnityEngine namespace: Canvas, CanvasGroup, CanvasRenderer, RenderMode,
// RectTransformUtility, Font and the text enums. A root overlay canvas sizes its RectTransform to the screen as Unity does.
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }
    public enum TextAnchor { UpperLeft = 0, UpperCenter = 1, UpperRight = 2, MiddleLeft = 3, MiddleCenter = 4, MiddleRight = 5, LowerLeft = 6, LowerCenter = 7, LowerRight = 8 }
    public enum FontStyle { Normal = 0, Bold = 1, Italic = 2, BoldAndItalic = 3 }
    public enum HorizontalWrapMode { Wrap = 0, Overflow = 1 }
    public enum VerticalWrapMode { Truncate = 0, Overflow = 1 }
    [Flags] public enum AdditionalCanvasShaderChannels { None = 0, TexCoord1 = 1, TexCoord2 = 2, TexCoord3 = 4, Normal = 8, Tangent = 16 }

    public sealed partial class Font : Object
    {
        public Font() { }
        public Font(string name) { this.name = name; }
        public int fontSize { get; internal set; }
        public bool dynamic => true;
        /// <summary>
        /// The ascent and line height come from fontSize here, as size and 1.15 times the size
        /// rounded up (size 20 gives 23), not from the font's own metrics as in Unity.
        /// </summary>
        public int ascent => fontSize;
        public int lineHeight => Mathf.CeilToInt(fontSize * 1.15f);
        public string[] fontNames { get; set; } = new string[0];
        public Material material { get; set; }
        public static Font CreateDynamicFontFromOSFont(string fontname, int size) => new Font(fontname) { fontSize = size, fontNames = new[] { fontname } };
        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size) => new Font(fontnames != null && fontnames.Length > 0 ? fontnames[0] : "") { fontSize = size, fontNames = fontnames ?? new string[0] };
        /// <summary>
        /// This gives an empty list in this stub, unlike Unity, which lists the fonts installed on
        /// the system.
        /// </summary>
        public static string[] GetOSInstalledFontNames() => new string[0];
        /// <summary>
        /// This is true for every character here; Unity checks whether the font contains the
        /// character.
        /// </summary>
        public bool HasCharacter(char c) => true;
        public void RequestCharactersInTexture(string characters) { }
        public void RequestCharactersInTexture(string characters, int size) { }
        public void RequestCharactersInTexture(string characters, int size, FontStyle style) { }
    }

    [RequireComponent(typeof(RectTransform))]
    public sealed partial class Canvas : Behaviour
    {
        static readonly List<Canvas> s_Canvases = new List<Canvas>();
        static bool s_Hooked;
        RenderMode m_RenderMode = RenderMode.ScreenSpaceOverlay;
        float m_ScaleFactor = 1f;

        public RenderMode renderMode { get => m_RenderMode; set { m_RenderMode = value; FitToScreen(); } }
        public bool isRootCanvas => ParentCanvas() == null;
        public Canvas rootCanvas
        {
            get { Canvas root = this; for (Canvas p = ParentCanvas(); p != null; p = p.ParentCanvas()) root = p; return root; }
        }
        public Rect pixelRect => new Rect(0, 0, Screen.width, Screen.height);
        public float scaleFactor
        {
            get => isRootCanvas ? m_ScaleFactor : rootCanvas.scaleFactor;
            set { if (value <= 0f || !isRootCanvas) return; m_ScaleFactor = value; FitToScreen(); }
        }
        public float referencePixelsPerUnit { get; set; } = 100f;
        public bool overridePixelPerfect { get; set; }
        public bool vertexColorAlwaysGammaSpace { get; set; }
        public bool pixelPerfect { get; set; }
        public float planeDistance { get; set; } = 100f;
        public int renderOrder => s_Canvases.IndexOf(this);
        public bool overrideSorting { get; set; }
        public int sortingOrder { get; set; }
        public int targetDisplay { get; set; }
        public int sortingLayerID { get; set; }
        public int cachedSortingLayerValue => 0;
        public AdditionalCanvasShaderChannels additionalShaderChannels { get; set; }
        public string sortingLayerName { get; set; } = "Default";
        public Canvas rootCanvasOrSelf => rootCanvas;
        public Camera worldCamera { get; set; }
        public float normalizedSortingGridSize { get; set; } = 0.1f;
        public static event WillRenderCanvases willRenderCanvases;
        public delegate void WillRenderCanvases();
        public static void ForceUpdateCanvases() => willRenderCanvases?.Invoke();

        internal Canvas ParentCanvas()
        {
            for (Transform t = transform != null ? transform.parent : null; t != null; t = t.parent)
            {
                Canvas c = t.GetComponent<Canvas>();
                if (c != null && c.isActiveAndEnabled) return c;
            }
            return null;
        }

        internal override void OnEnabledByEngine()
        {
            base.OnEnabledByEngine();
            if (!s_Canvases.Contains(this)) s_Canvases.Add(this);
            HookFrame();
            FitToScreen();
        }
        internal override void OnDisabledByEngine() { base.OnDisabledByEngine(); s_Canvases.Remove(this); }

        internal static void HookFrame() { if (!s_Hooked) { s_Hooked = true; Engine.FrameEnded += EndOfFrame; } }
        static void EndOfFrame()
        {
            s_Canvases.RemoveAll(c => !UILive.Alive(c));
            foreach (Canvas c in s_Canvases.ToArray()) c.FitToScreen();
            willRenderCanvases?.Invoke();
        }

        // Unity drives a root screen-space canvas's RectTransform: screen-sized (in canvas units), centred, scaled by scaleFactor.
        internal void FitToScreen()
        {
            if (!(transform is RectTransform rt) || !isRootCanvas || m_RenderMode == RenderMode.WorldSpace) return;
            if (m_RenderMode == RenderMode.ScreenSpaceCamera && worldCamera != null) return;
            float w = Screen.width, h = Screen.height, s = m_ScaleFactor;
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.zero; rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(w / s, h / s);
            rt.localScale = new Vector3(s, s, s);
            rt.localRotation = Quaternion.identity;
            rt.localPosition = new Vector3(w * 0.5f, h * 0.5f, 0f);
        }
    }

    public sealed partial class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }
        public bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera) => blocksRaycasts;
    }

    public sealed partial class CanvasRenderer : Component
    {
        Color m_Color = Color.white;
        public bool hasPopInstruction { get; set; }
        public int materialCount { get; set; }
        public int popMaterialCount { get; set; }
        public int absoluteDepth => UnityEngine.UI.Graphic.DepthOf(this);
        /// <summary>
        /// These are fixed, and Clear and the SetMaterial and SetTexture calls below do nothing in
        /// this stub, while Unity's CanvasRenderer tracks movement and keeps the mesh, materials
        /// and texture it is given.
        /// </summary>
        public bool hasMoved => false;
        public bool cullTransparentMesh { get; set; }
        public bool hasRectClipping { get; private set; }
        public bool cull { get; set; }
        public void SetColor(Color color) => m_Color = color;
        public Color GetColor() => m_Color;
        public void SetAlpha(float alpha) => m_Color.a = alpha;
        public float GetAlpha() => m_Color.a;
        public float GetInheritedAlpha()
        {
            float a = m_Color.a;
            for (Transform t = transform; t != null; t = t.parent)
            {
                CanvasGroup g = t.GetComponent<CanvasGroup>();
                if (g != null && g.enabled) { a *= g.alpha; if (g.ignoreParentGroups) break; }
            }
            return a;
        }
        public void Clear() { }
        public void EnableRectClipping(Rect rect) => hasRectClipping = true;
        public void DisableRectClipping() => hasRectClipping = false;
        public void SetMaterial(Material material, int index) { }
        public void SetMaterial(Material material, Texture texture) { }
        public void SetTexture(Texture texture) { }
    }

    public sealed class RectTransformUtility
    {
        RectTransformUtility() { }

        public static Ray ScreenPointToRay(Camera cam, Vector2 screenPos)
        {
            if (cam != null) return cam.ScreenPointToRay(screenPos);
            Vector3 pos = screenPos; pos.z -= 100f;
            return new Ray(pos, Vector3.forward);
        }
        public static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector3 worldPoint)
        {
            worldPoint = Vector2.zero;
            Ray ray = ScreenPointToRay(cam, screenPoint);
            Vector3 normal = rect.rotation * new Vector3(0f, 0f, -1f);
            float denom = Vector3.Dot(ray.direction, normal);
            if (Mathf.Abs(denom) < 1e-6f) return false;
            float dist = Vector3.Dot(rect.position - ray.origin, normal) / denom;
            if (dist < 0f) return false;
            worldPoint = ray.origin + ray.direction * dist;
            return true;
        }
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            if (!ScreenPointToWorldPointInRectangle(rect, screenPoint, cam, out Vector3 world)) return false;
            localPoint = rect.InverseTransformPoint(world);
            return true;
        }
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint) => RectangleContainsScreenPoint(rect, screenPoint, null);
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            if (rect == null) return false;
            if (!ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out Vector2 local)) return false;
            Rect r = rect.rect;
            return local.x >= r.xMin && local.x < r.xMax && local.y >= r.yMin && local.y < r.yMax;
        }
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => cam == null ? new Vector2(worldPoint.x, worldPoint.y) : (Vector2)cam.WorldToScreenPoint(worldPoint);
        /// <summary>
        /// The rect is returned unchanged here; Unity snaps it to whole pixels when the canvas is
        /// pixel perfect.
        /// </summary>
        public static Rect PixelAdjustRect(RectTransform rectTransform, Canvas canvas) => rectTransform.rect;
        public static Vector2 PixelAdjustPoint(Vector2 point, Transform elementTransform, Canvas canvas) => point;
    }
}
