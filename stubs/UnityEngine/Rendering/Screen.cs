// Stand-in for Unity's Screen (size from the setting UNITY_SCREEN=WxH, default 1920x1080), Resolution, ScreenOrientation,
// FullScreenMode, SleepTimeout and QualitySettings.
using System;

namespace UnityEngine
{
    public enum ScreenOrientation { Unknown = 0, Portrait = 1, PortraitUpsideDown = 2, LandscapeLeft = 3, LandscapeRight = 4, AutoRotation = 5, Landscape = 3 }
    public enum FullScreenMode { ExclusiveFullScreen = 0, FullScreenWindow = 1, MaximizedWindow = 2, Windowed = 3 }

    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
        public int refreshRate { get; set; }
        public override string ToString() => $"{width} x {height} @ {refreshRate}Hz";
    }

    public sealed class SleepTimeout
    {
        public const int NeverSleep = -1;
        public const int SystemSetting = -2;
    }

    public static class Screen
    {
        static int s_Width = -1, s_Height;
        static void Init()
        {
            if (s_Width >= 0) return;
            s_Width = 1920; s_Height = 1080;
            string s = Environment.GetEnvironmentVariable("UNITY_SCREEN");
            string[] p = string.IsNullOrEmpty(s) ? null : s.ToLowerInvariant().Split('x');
            if (p != null && p.Length == 2 && int.TryParse(p[0], out int w) && int.TryParse(p[1], out int h) && w > 0 && h > 0) { s_Width = w; s_Height = h; }
        }
        public static int width { get { Init(); return s_Width; } }
        public static int height { get { Init(); return s_Height; } }
        public static float dpi { get; set; } = 96f;
        public static ScreenOrientation orientation { get; set; } = ScreenOrientation.LandscapeLeft;
        public static bool autorotateToPortrait { get; set; } = true;
        public static bool autorotateToPortraitUpsideDown { get; set; } = true;
        public static bool autorotateToLandscapeLeft { get; set; } = true;
        public static bool autorotateToLandscapeRight { get; set; } = true;
        public static int sleepTimeout { get; set; } = SleepTimeout.SystemSetting;
        public static bool fullScreen { get; set; } = true;
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.FullScreenWindow;
        public static Resolution currentResolution => new Resolution { width = width, height = height, refreshRate = 60 };
        public static Resolution[] resolutions => new[] { currentResolution };
        /// <summary>
        /// The safe area is always the whole screen and there are no cutouts, as on a device
        /// without a notch.
        /// </summary>
        public static Rect safeArea => new Rect(0f, 0f, width, height);
        public static Rect[] cutouts => new Rect[0];
        public static void SetResolution(int width, int height, bool fullscreen) => SetResolution(width, height, fullscreen ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed);
        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            Init();
            // The new size takes effect at once, whereas Unity applies the change at the end of
            // the frame; the refresh rate stays at 60.
            s_Width = width; s_Height = height;
            fullScreenMode = fullscreenMode; fullScreen = fullscreenMode != FullScreenMode.Windowed;
        }
    }

    public static partial class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
        public static int antiAliasing { get; set; }
    }
}
