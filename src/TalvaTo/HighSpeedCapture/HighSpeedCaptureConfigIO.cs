/*
 * Holds the capture and analysis settings as a serializable class with defaults, and loads them
 * from a JSON file named hispeed_config.json under SgPaths.PersistentDataPath. LoadOrCreate reads
 * the file if present, raises five fields to floor values and rewrites the file when any was
 * raised. With no file it writes a default instance, and on any exception it returns defaults
 * without touching the file.
 */
using System;
using System.IO;
using UnityEngine;

namespace TalvaTo.HighSpeedCapture
{
    [Serializable]
    public class CaptureConfig
    {
        public bool enabled;
        public long shutterNs = 4000000L;
        public int iso = 800;
        public int fps = 120;
        public int width = 640;
        public int height = 480;
        public bool useShortShutter;
        public bool frontFacing = true;
        public int maxSeconds = 3;
        public int hardMaxSeconds = 8;
        public int webcamMaxSeconds = 10;

        /// <summary>
        /// The frame budget is capped at 600 whatever the settings give: with the defaults, 8 s ×
        /// 120 fps = 960, which is clamped to 600, while at 60 fps it is 480.
        /// </summary>
        public int MaxFrames
        {
            get { return Mathf.Min(hardMaxSeconds * fps, 600); }
        }
        public int jpegQuality = 85;
        public float maskTopFrac;
        public bool analyzeAfterCapture = true;
        public int analyzeStride = 1;
        public int analyzeDelayMs = 10;
        public bool saveOverlay = true;
        public bool motionGate;
        public bool keyframeRefine;
        public int rotateDegrees = -1;
        public float impactWindowSeconds = 0.5f;
        public int impactWindowRadius = 60;
        public int keepFps = 30;
        public float endTailSeconds = 0.6f;
        public float impactVarWaitSeconds = 2f;
        public bool detectClub = true;
        public float clubRoiScale = 2.2f;
        public float clubNearGripFrac = 0.35f;
        public float clubMinLenFrac = 0.8f;
        public float clubMinElong = 3f;
        public int clubThreshMin = 20;
        public int clubThreshMax = 140;
        public int clubMotionThresh = 15;
        public float clubMotionMinElong = 2f;
        public int clubGripDarkThresh = 90;
        public float clubLenSnapTol = 0.15f;
        public float clubLenRefMinConf = 0.5f;
    }

    public static class HighSpeedCaptureConfigIO
    {
        public static string ConfigPath
        {
            get { return Path.Combine(SgPaths.PersistentDataPath, "hispeed_config.json"); }
        }

        /// <summary>
        /// Returns a usable config in every path: the file's contents, defaults when JsonUtility
        /// yields null, or defaults after any exception thrown while reading or parsing.
        /// </summary>
        public static CaptureConfig LoadOrCreate()
        {
            try
            {
                string p = ConfigPath;
                if (File.Exists(p))
                {
                    CaptureConfig c = JsonUtility.FromJson<CaptureConfig>(File.ReadAllText(p));
                    if (c == null)
                    {
                        return new CaptureConfig();
                    }

                    // Each check only raises a value that is below its floor and leaves larger
                    // values alone, so a saved endTailSeconds of 0.3 becomes 0.6 while 1.2 is
                    // kept.
                    bool migrated = false;
                    if (c.endTailSeconds < 0.6f)
                    {
                        c.endTailSeconds = 0.6f;
                        migrated = true;
                    }

                    if (c.hardMaxSeconds < 8)
                    {
                        c.hardMaxSeconds = 8;
                        migrated = true;
                    }

                    if (c.keepFps < 30)
                    {
                        c.keepFps = 30;
                        migrated = true;
                    }

                    if (c.impactWindowSeconds < 0.5f)
                    {
                        c.impactWindowSeconds = 0.5f;
                        migrated = true;
                    }

                    if (c.impactWindowRadius < 60)
                    {
                        c.impactWindowRadius = 60;
                        migrated = true;
                    }

                    if (migrated)
                    {
                        // A failed rewrite is ignored; the raised values are still returned for
                        // this run and the check repeats on the next load.
                        try
                        {
                            File.WriteAllText(p, JsonUtility.ToJson(c, true));
                        }
                        catch
                        {
                        }
                    }

                    return c;
                }

                // With no file, the defaults are written out so a file exists on the next load; if
                // that write throws, the outer catch returns a separate default instance.
                CaptureConfig fresh = new CaptureConfig();
                File.WriteAllText(p, JsonUtility.ToJson(fresh, true));
                return fresh;
            }
            catch (Exception)
            {
                return new CaptureConfig();
            }
        }
    }
}
