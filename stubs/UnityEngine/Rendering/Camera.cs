// Stand-in for Unity's Camera (real perspective/orthographic projection maths; Render draws nothing), CameraClearFlags,
// Light, LightType, LightShadows, LensFlare, Flare, RenderSettings, GL and Gizmos (no drawing).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }
    [Flags] public enum DepthTextureMode { None = 0, Depth = 1, DepthNormals = 2, MotionVectors = 4 }

    public sealed partial class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public int eventMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0f);
        public RenderTexture targetTexture { get; set; }
        public int targetDisplay { get; set; }
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public bool usePhysicalProperties { get; set; }
        public bool useOcclusionCulling { get; set; } = true;
        public DepthTextureMode depthTextureMode { get; set; }

        public static Camera main => Object.AllObjects(false).OfType<Camera>().FirstOrDefault(c => c.isActiveAndEnabled && c.CompareTag("MainCamera"));
        /// <summary>
        /// Always null in this stub; in Unity it is the camera being rendered while its render
        /// callbacks run.
        /// </summary>
        public static Camera current => null;
        public static Camera[] allCameras => Object.AllObjects(false).OfType<Camera>().Where(c => c.isActiveAndEnabled).ToArray();
        public static int allCamerasCount => allCameras.Length;

        // ---- sizes ----
        int TargetWidth => targetTexture != null ? targetTexture.width : Screen.width;
        int TargetHeight => targetTexture != null ? targetTexture.height : Screen.height;
        public Rect pixelRect
        {
            get
            {
                Rect r = rect; float w = TargetWidth, h = TargetHeight;
                float x0 = Mathf.Clamp01(r.xMin), y0 = Mathf.Clamp01(r.yMin), x1 = Mathf.Clamp01(r.xMax), y1 = Mathf.Clamp01(r.yMax);
                return new Rect(x0 * w, y0 * h, (x1 - x0) * w, (y1 - y0) * h);
            }
            set { float w = TargetWidth, h = TargetHeight; rect = new Rect(value.x / w, value.y / h, value.width / w, value.height / h); }
        }
        public int pixelWidth => (int)pixelRect.width;
        public int pixelHeight => (int)pixelRect.height;
        /// <summary>
        /// Same as pixelWidth and pixelHeight here, unlike Unity, where these reflect dynamic
        /// resolution scaling.
        /// </summary>
        public int scaledPixelWidth => pixelWidth;
        public int scaledPixelHeight => pixelHeight;
        float? m_Aspect;
        public float aspect { get => m_Aspect ?? (pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f); set => m_Aspect = value; }
        public void ResetAspect() => m_Aspect = null;

        // ---- matrices (camera space looks down -z, as in Unity) ----
        Matrix4x4? m_Projection, m_WorldToCamera, m_Culling;
        public Matrix4x4 worldToCameraMatrix
        {
            get
            {
                if (m_WorldToCamera.HasValue) return m_WorldToCamera.Value;
                Matrix4x4 m = Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;
                m.m20 = -m.m20; m.m21 = -m.m21; m.m22 = -m.m22; m.m23 = -m.m23;
                return m;
            }
            set => m_WorldToCamera = value;
        }
        public Matrix4x4 cameraToWorldMatrix => worldToCameraMatrix.inverse;
        public Matrix4x4 projectionMatrix
        {
            get => m_Projection ?? (orthographic ? Ortho(orthographicSize * aspect, orthographicSize, nearClipPlane, farClipPlane) : Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane));
            set => m_Projection = value;
        }
        public Matrix4x4 nonJitteredProjectionMatrix { get => projectionMatrix; set => projectionMatrix = value; }
        public Matrix4x4 cullingMatrix { get => m_Culling ?? projectionMatrix * worldToCameraMatrix; set => m_Culling = value; }
        public void ResetWorldToCameraMatrix() => m_WorldToCamera = null;
        public void ResetProjectionMatrix() => m_Projection = null;
        public void ResetCullingMatrix() => m_Culling = null;

        static Matrix4x4 Perspective(float fov, float aspect, float near, float far)
        {
            float f = 1f / Mathf.Tan(fov * Mathf.Deg2Rad * 0.5f);
            var m = new Matrix4x4();
            m.m00 = f / aspect; m.m11 = f;
            m.m22 = -(far + near) / (far - near); m.m23 = -2f * far * near / (far - near);
            m.m32 = -1f;
            return m;
        }
        static Matrix4x4 Ortho(float halfW, float halfH, float near, float far)
        {
            var m = new Matrix4x4();
            m.m00 = 1f / halfW; m.m11 = 1f / halfH;
            m.m22 = -2f / (far - near); m.m23 = -(far + near) / (far - near);
            m.m33 = 1f;
            return m;
        }

        // ---- conversions ----
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 c = worldToCameraMatrix.MultiplyPoint3x4(position);
            Matrix4x4 p = projectionMatrix;
            float x = p.m00 * c.x + p.m01 * c.y + p.m02 * c.z + p.m03;
            float y = p.m10 * c.x + p.m11 * c.y + p.m12 * c.z + p.m13;
            float w = p.m30 * c.x + p.m31 * c.y + p.m32 * c.z + p.m33;
            if (Mathf.Abs(w) < 1e-20f) w = 1e-20f;
            return new Vector3((x / w + 1f) * 0.5f, (y / w + 1f) * 0.5f, -c.z);
        }
        public Vector3 WorldToScreenPoint(Vector3 position) => ViewportToScreenPoint(WorldToViewportPoint(position));
        public Vector3 ViewportToScreenPoint(Vector3 position)
        {
            Rect r = pixelRect;
            return new Vector3(r.x + position.x * r.width, r.y + position.y * r.height, position.z);
        }
        public Vector3 ScreenToViewportPoint(Vector3 position)
        {
            Rect r = pixelRect;
            return new Vector3(r.width != 0f ? (position.x - r.x) / r.width : 0f, r.height != 0f ? (position.y - r.y) / r.height : 0f, position.z);
        }
        // A viewport point at distance z in front of the camera, in camera space.
        Vector3 ViewportToCamera(Vector3 v)
        {
            Matrix4x4 inv = projectionMatrix.inverse;
            float nx = v.x * 2f - 1f, ny = v.y * 2f - 1f;
            // Unproject the points on the near and far planes, then pick the one on the line at depth z.
            Vector3 a = Unproject(inv, nx, ny, -1f), b = Unproject(inv, nx, ny, 1f);
            float t = Mathf.Abs(b.z - a.z) < 1e-12f ? 0f : (-v.z - a.z) / (b.z - a.z);
            return a + (b - a) * t;
        }
        static Vector3 Unproject(Matrix4x4 inv, float x, float y, float z)
        {
            float rx = inv.m00 * x + inv.m01 * y + inv.m02 * z + inv.m03;
            float ry = inv.m10 * x + inv.m11 * y + inv.m12 * z + inv.m13;
            float rz = inv.m20 * x + inv.m21 * y + inv.m22 * z + inv.m23;
            float rw = inv.m30 * x + inv.m31 * y + inv.m32 * z + inv.m33;
            return new Vector3(rx / rw, ry / rw, rz / rw);
        }
        public Vector3 ViewportToWorldPoint(Vector3 position) => cameraToWorldMatrix.MultiplyPoint3x4(ViewportToCamera(position));
        public Vector3 ScreenToWorldPoint(Vector3 position) => ViewportToWorldPoint(ScreenToViewportPoint(position));
        public Ray ViewportPointToRay(Vector3 pos)
        {
            Matrix4x4 c2w = cameraToWorldMatrix;
            Vector3 near = c2w.MultiplyPoint3x4(ViewportToCamera(new Vector3(pos.x, pos.y, nearClipPlane)));
            Vector3 far = c2w.MultiplyPoint3x4(ViewportToCamera(new Vector3(pos.x, pos.y, farClipPlane)));
            return new Ray(near, (far - near).normalized);
        }
        public Ray ScreenPointToRay(Vector3 pos) => ViewportPointToRay(ScreenToViewportPoint(pos));

        /// <summary>
        /// Does nothing in this stub, unlike Unity, which renders the camera's view into its target
        /// at once.
        /// </summary>
        public void Render() { }
    }

    public enum LightType { Spot = 0, Directional = 1, Point = 2, Area = 3, Rectangle = 3, Disc = 4 }
    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }
    public enum LightRenderMode { Auto = 0, ForcePixel = 1, ForceVertex = 2 }

    public sealed partial class Flare : Object { public Flare() { s_Loose.Add(this); } }

    public sealed partial class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float bounceIntensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public float innerSpotAngle { get; set; } = 21.8f;
        public float colorTemperature { get; set; } = 6570f;
        public bool useColorTemperature { get; set; }
        public LightShadows shadows { get; set; } = LightShadows.None;
        public float shadowStrength { get; set; } = 1f;
        public float shadowBias { get; set; } = 0.05f;
        public float shadowNormalBias { get; set; } = 0.4f;
        public int cullingMask { get; set; } = -1;
        public Flare flare { get; set; }
        public LightRenderMode renderMode { get; set; }
    }

    public sealed partial class LensFlare : Behaviour
    {
        public Flare flare { get; set; }
        public float brightness { get; set; } = 1f;
        public Color color { get; set; } = Color.white;
    }

    public sealed partial class Skybox : Behaviour
    {
        public Material material { get; set; }
    }

    public sealed partial class RenderSettings : Object
    {
        public static Material skybox { get; set; }
        public static Light sun { get; set; }
        public static AmbientMode ambientMode { get; set; } = AmbientMode.Skybox;
        public static float ambientIntensity { get; set; } = 1f;
        public static Color ambientLight { get; set; } = new Color(0.212f, 0.227f, 0.259f, 1f);
        public static Color ambientSkyColor { get => ambientLight; set => ambientLight = value; }
        public static bool fog { get; set; }
        public static Color fogColor { get; set; } = new Color(0.5f, 0.5f, 0.5f, 1f);
        public static float fogDensity { get; set; } = 0.01f;
        public static float fogStartDistance { get; set; }
        public static float fogEndDistance { get; set; } = 300f;
        public static float reflectionIntensity { get; set; } = 1f;
        RenderSettings() { }
    }

    // Immediate-mode drawing: there is no screen, only GL.Clear on the active RenderTexture leaves a trace.
    public static class GL
    {
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor) => Clear(clearDepth, clearColor, backgroundColor, 1f);
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor, float depth)
        {
            // Only the colour of the active RenderTexture is filled, and clearDepth and depth are
            // ignored; with no active texture nothing happens, while Unity clears the depth buffer
            // too and, with no texture, the screen.
            if (clearColor && RenderTexture.active != null) RenderTexture.active.Fill(backgroundColor);
        }
    }

    /// <summary>
    /// Every Draw call is empty here, unlike Unity, which draws the shape in the Scene view during
    /// gizmo callbacks; color and matrix are only stored.
    /// </summary>
    public static class Gizmos
    {
        public static Color color { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static void DrawRay(Vector3 from, Vector3 direction) { }
        public static void DrawRay(Ray r) { }
        public static void DrawLine(Vector3 from, Vector3 to) { }
        public static void DrawSphere(Vector3 center, float radius) { }
        public static void DrawWireSphere(Vector3 center, float radius) { }
        public static void DrawCube(Vector3 center, Vector3 size) { }
        public static void DrawWireCube(Vector3 center, Vector3 size) { }
    }
}

namespace UnityEngine.Rendering
{
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }
}
