// Stand-in for Unity's WebCamTexture and WebCamDevice: the camera is a folder of images that the setting
// UNITY_WEBCAM_FOLDER names (png/jpg, sorted by name, one per frame; they loop, or the last one holds when
// UNITY_WEBCAM_LOOP=0). One device, "StandInCamera", exists when the setting is given; none otherwise.
// While playing, the next image arrives at the end of each engine frame (didUpdateThisFrame is true in the frame after).
using System;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public enum WebCamKind { WideAngle = 1, Telephoto = 2, ColorAndDepth = 3, UltraWideAngle = 4 }

    public struct WebCamDevice
    {
        internal string m_Name; internal bool m_Front;
        public string name => m_Name;
        public bool isFrontFacing => m_Front;
        public WebCamKind kind => WebCamKind.WideAngle;
        public string depthCameraName => null;
        public bool isAutoFocusPointSupported => false;
        public Resolution[] availableResolutions => null;
    }

    public sealed partial class WebCamTexture : Texture
    {
        const string DeviceName = "StandInCamera";
        static string Folder => Environment.GetEnvironmentVariable("UNITY_WEBCAM_FOLDER");
        static bool Loops => !(Environment.GetEnvironmentVariable("UNITY_WEBCAM_LOOP") is string s && (s == "0" || s.Equals("false", StringComparison.OrdinalIgnoreCase)));

        public static WebCamDevice[] devices =>
            string.IsNullOrEmpty(Folder) ? new WebCamDevice[0] : new[] { new WebCamDevice { m_Name = DeviceName, m_Front = false } };

        string[] m_Files = new string[0];
        int m_Index = -1, m_UpdatedFrame = -1;
        bool m_Playing, m_Paused, m_Hooked;
        Color32[] m_Frame = new Color32[16 * 16];

        public WebCamTexture() : this("", 0, 0, 0) { }
        public WebCamTexture(string deviceName) : this(deviceName, 0, 0, 0) { }
        public WebCamTexture(int requestedWidth, int requestedHeight) : this("", requestedWidth, requestedHeight, 0) { }
        public WebCamTexture(int requestedWidth, int requestedHeight, int requestedFPS) : this("", requestedWidth, requestedHeight, requestedFPS) { }
        public WebCamTexture(string deviceName, int requestedWidth, int requestedHeight) : this(deviceName, requestedWidth, requestedHeight, 0) { }
        /// <summary>
        /// The requested size and frame rate are only stored here: the images set the size, and one
        /// arrives per engine frame, while Unity uses them to choose the closest camera mode.
        /// </summary>
        public WebCamTexture(string deviceName, int requestedWidth, int requestedHeight, int requestedFPS)
        {
            this.deviceName = deviceName ?? "";
            this.requestedWidth = requestedWidth; this.requestedHeight = requestedHeight; this.requestedFPS = requestedFPS;
            m_Width = 16; m_Height = 16;   // Unity reports 16x16 until the first frame arrives
        }

        public string deviceName { get; set; }
        public int requestedWidth { get; set; }
        public int requestedHeight { get; set; }
        public float requestedFPS { get; set; }
        public Vector2? autoFocusPoint { get; set; }
        public bool isPlaying => m_Playing && !m_Paused;
        public bool didUpdateThisFrame => isPlaying && m_UpdatedFrame == Time.frameCount;
        /// <summary>
        /// This is always 0 here, and the image is never mirrored, while Unity reports the device's
        /// actual orientation.
        /// </summary>
        public int videoRotationAngle => 0;
        public bool videoVerticallyMirrored => false;
        public bool isDepth => false;
        public override int width { get => m_Width; set { } }
        public override int height { get => m_Height; set { } }

        public void Play()
        {
            if (m_Playing && !m_Paused) return;
            if (m_Paused) { m_Paused = false; return; }
            string folder = Folder;
            bool known = !string.IsNullOrEmpty(folder) && (deviceName == "" || deviceName == DeviceName);
            if (!known) { Debug.LogError("Could not find specified video device"); return; }
            m_Files = Directory.Exists(folder)
                ? Directory.GetFiles(folder).Where(f => f.EndsWith(".png", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase))
                    .OrderBy(f => Path.GetFileName(f), StringComparer.Ordinal).ToArray()
                : new string[0];
            if (m_Files.Length == 0) Debug.LogWarning($"WebCamTexture: no png/jpg images in '{folder}'");
            m_Playing = true;
            m_Index = -1;
            Advance(Time.frameCount);
            if (!m_Hooked) { m_Hooked = true; Engine.FrameEnded += OnFrameEnded; }
        }
        public void Pause() { if (m_Playing) m_Paused = true; }
        public void Stop()
        {
            m_Playing = m_Paused = false;
            if (m_Hooked) { m_Hooked = false; Engine.FrameEnded -= OnFrameEnded; }
        }
        internal override void DestroyNow() { Stop(); base.DestroyNow(); }

        void OnFrameEnded()
        {
            if (!IsAlive(this)) { Stop(); return; }
            if (isPlaying) Advance(Time.frameCount + 1);
        }
        void Advance(int visibleInFrame)
        {
            if (m_Files.Length == 0) return;
            int next = m_Index + 1;
            if (next >= m_Files.Length)
            {
                if (!Loops) return;   // the last image holds, and no new frame arrives
                next = 0;
            }
            var tex = new Texture2D(2, 2);
            try
            {
                if (!tex.LoadImage(File.ReadAllBytes(m_Files[next]))) { Debug.LogWarning("WebCamTexture: could not decode " + m_Files[next]); m_Index = next; return; }
            }
            catch (IOException e) { Debug.LogWarning("WebCamTexture: " + e.Message); m_Index = next; return; }
            m_Index = next;
            m_Width = tex.width; m_Height = tex.height;
            m_Frame = tex.GetPixels32();
            m_UpdatedFrame = visibleInFrame;
            Object.DestroyImmediate(tex);
        }

        internal override Color32[] ReadBuffer() => m_Frame;
        public Color32[] GetPixels32() => GetPixels32(null);
        public Color32[] GetPixels32(Color32[] colors)
        {
            if (colors == null || colors.Length < m_Frame.Length) colors = new Color32[m_Frame.Length];
            Array.Copy(m_Frame, colors, m_Frame.Length);
            return colors;
        }
        public Color[] GetPixels() => m_Frame.Select(c => (Color)c).ToArray();
        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            var r = new Color[blockWidth * blockHeight];
            for (int j = 0; j < blockHeight; j++) for (int i = 0; i < blockWidth; i++) r[j * blockWidth + i] = m_Frame[(y + j) * m_Width + x + i];
            return r;
        }
        public Color GetPixel(int x, int y) => x >= 0 && y >= 0 && x < m_Width && y < m_Height ? (Color)m_Frame[y * m_Width + x] : Color.clear;
    }
}
