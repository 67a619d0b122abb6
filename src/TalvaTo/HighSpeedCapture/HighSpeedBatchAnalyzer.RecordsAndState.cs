/*
 * Holds helpers and shared static state for a batch pass over pose landmark frames: averaging the
 * hand landmarks, writing landmarks as compact text, undoing a 0/90/180/270 rotation on pixel
 * coordinates, and reading a frame index from a file name. The nested classes carry per-file CSV
 * data and per-frame results. The static fields are shared by every method of the partial class
 * and keep their values between calls unless other code resets them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;
using OpenCVForUnity.CoreModule;
using OpenCVForUnity.ImgcodecsModule;
using OpenCVForUnity.ImgprocModule;
using OpenCVForUnityExample.DnnModel;

namespace TalvaTo.HighSpeedCapture
{
    /// <summary>
    /// Editor 케이스 전용 배치 분석기: 로컬 폴더의 PNG 시퀀스를 MediaPipe로 분석한다.
    /// </summary>
    public static partial class HighSpeedBatchAnalyzer
    {
        // ════════════════════════════════════════════════════════════════════════
        // v2 전용 헬퍼 — 손 세그먼트 평균 좌표 (포즈 인덱스 15~22)
        // ════════════════════════════════════════════════════════════════════════
        private static bool HandMean(OpenCVForUnityExample.DnnModel.MediaPipePoseEstimator.ScreenLandmark[] lm, out Vector2 h)
        {
            // The out value is set first because it must be assigned on every return path; arrays
            // shorter than 23 are rejected because the loop reads up to index 22.
            h = Vector2.zero;
            if (lm == null || lm.Length < 23) return false;
            float sx = 0f, sy = 0f; int n = 0;
            for (int i = 15; i <= 22; i++)
            {
                // The negated test counts a landmark when presence is above 0.5 and also when
                // presence is NaN, since any comparison with NaN is false; for presences 0.9, 0.4
                // and 0.7 only the first and third are averaged.
                if (!(lm[i].presence <= 0.5f)) { sx += lm[i].x; sy += lm[i].y; n++; }
            }
            // When no landmark qualifies, this returns false instead of dividing by zero.
            if (n == 0) return false;
            h = new Vector2(sx / n, sy / n);
            return true;
        }

        /// <summary>landmarks_screen 전체 — 인덱스=MediaPipe 포즈 인덱스</summary>
        private static string BuildLmJson(MediaPipePoseEstimator.ScreenLandmark[] screen)
        {
            // Builds comma-joined five-value groups [x,y,z,visibility,presence] with no outer
            // brackets, using invariant culture so the decimal mark is always a point; for example
            // x = 12.5 is written as 12.50, and an empty array gives an empty string.
            var sb = new StringBuilder(1320);
            for (int i = 0; i < screen.Length; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append('[').Append(screen[i].x.ToString("F2", CultureInfo.InvariantCulture)).Append(',')
                  .Append(screen[i].y.ToString("F2", CultureInfo.InvariantCulture)).Append(',')
                  .Append(screen[i].z.ToString("F2", CultureInfo.InvariantCulture)).Append(',')
                  .Append(screen[i].visibility.ToString("F3", CultureInfo.InvariantCulture)).Append(',')
                  .Append(screen[i].presence.ToString("F3", CultureInfo.InvariantCulture)).Append(']');
            }
            return sb.ToString();
        }

        /// <summary>회전 각도(0/90/180/270) 역변환: 회전 프레임 픽셀좌표 → 원본 프레임 픽셀좌표.</summary>
        private static OpenCVForUnity.CoreModule.Point InvRot(int rotateDeg, int rotW, int rotH, float x, float y)
        {
            // Maps a point from the rotated frame back to the unrotated one; with rotW = 100 and a
            // 90 rotation, (10, 20) becomes (20, 89). Any other angle, including negative ones,
            // returns the point unchanged.
            switch (rotateDeg)
            {
                case 90:  return new OpenCVForUnity.CoreModule.Point(y, rotW - 1 - x);
                case 180: return new OpenCVForUnity.CoreModule.Point(rotW - 1 - x, rotH - 1 - y);
                case 270: return new OpenCVForUnity.CoreModule.Point(rotH - 1 - y, x);
                default: return new OpenCVForUnity.CoreModule.Point(x, y);
            }
        }

        /// <summary>
        /// Reads the integer after the last underscore of the file name without extension, so
        /// frame_0042.png gives 42; a name with no underscore or a non-numeric suffix gives -1, and
        /// the catch turns any exception from the path or string calls into -1.
        /// </summary>
        private static int ParseIndex(string path)
        {
            try
            {
                string name = Path.GetFileNameWithoutExtension(path);
                int u = name.LastIndexOf('_');
                if (u < 0) return -1;
                int idx;
                return int.TryParse(name.Substring(u + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out idx) ? idx : -1;
            }
            catch { return -1; }
        }

        private class CsvInfo
        {
            public int orientation;
            public bool front;
            public int actualFps;        // CSV 실제 캡처 FPS
            public int sensor = -1;      // -1 N/A
            public int disp = -1;        // -1 N/A
            public int impactIndex = -1; // 캡처 시 사용자 지정 임팩트 인덱스(-1 = 미지정)
            /// <summary>
            /// The map starts empty, so reads for a missing key must use TryGetValue or ContainsKey
            /// to avoid an exception.
            /// </summary>
            public Dictionary<int, long> ts = new Dictionary<int, long>();
        }

        // ─────────────────────────────────────────────────────────────────────
        // 분석
        // ─────────────────────────────────────────────────────────────────────
        private class FrameRec
        {
            public int idx;
            public long ts;
            public bool impact;
            public float conf;
            public string lmJson;
            public int rotW, rotH;
            public bool clubFound;
            public float gx, gy, dirX, dirY;
            public float lenMeasured, lenFinal;
            public bool snapped;
            public float cf, scaleS;
            public string method;
            public string file;
            public MediaPipePoseEstimator.ScreenLandmark[] screenLm; // PhaseEngine용 원본 좌표 보관
            public bool anchored;
        }

        // 마스크 상단 잘라내기 비율.
        private static float s_maskTopFrac = 0f;
        // 모션 게이트.
        private static bool s_motionGate = false;
        // 시드 kf 정제.
        private static bool s_kfRefine = false;
        public static bool DocV2 = true;
        // 배경 diff 중앙값 이웃 오프셋(자기 자신 0 제외)
        private static readonly int[] BG_OFFSETS = { -8, -6, -4, -2, -1, 2, 4, 6, 8 };

        // PreDownswingSkip
        public static bool PreDownswingSkip = true;

        // HsvWindowLimit — hsv 캐시를 디코드 대상 창으로 한정
        public static bool HsvWindowLimit = true;
        // 이번 배치의 top-of-backswing 프레임 인덱스(없으면 -1).
        private static int s_topIdx = -1;
        // 이번 배치에서 스킵된 시드 횟수.
        private static int s_preSkipped = 0;

        /// <summary>
        /// Static, so cached Mat objects stay alive across calls until they are removed; Mat wraps
        /// native memory, which is released only by Dispose.
        /// </summary>
        private static readonly Dictionary<string, Mat> s_grayCache = new Dictionary<string, Mat>();

        // PASS 루프가 던진 프레임을 집계해 단일 경고로 요약
        private static readonly List<string> s_passErr = new List<string>();

        // HSV blur 컬러 캐시 — s_grayCache와 같은 키.
        private static readonly Dictionary<string, Mat> s_hsvCache = new Dictionary<string, Mat>();
        /// <summary>
        /// The window starts inverted (lo greater than hi) to mean empty, so the first Min or Max
        /// update takes the new index directly.
        /// </summary>
        private static int s_hsvWinLo = int.MaxValue;
        private static int s_hsvWinHi = int.MinValue;

        /// <summary>
        /// Six slots, each starting at -1, the same value s_topIdx uses to mean not found.
        /// </summary>
        private static int[] s_docKf = new int[] { -1, -1, -1, -1, -1, -1 };
        private static bool s_docLeadLeft = true;
        private static float s_impactBlurPx = -1f;    // 스윙당 임팩트 기준 번짐
        private static float s_headSpeedMph = -1f;
        private static string s_docNote = "";

        internal static bool ImpactBlurBySpeed = false;

        /// <summary>
        /// Paired element by element with DOC_CONE_HI, with six entries to match s_docKf; each low
        /// bound is at most its high bound, so slot 0 spans -15 to 25.
        /// </summary>
        private static readonly float[] DOC_CONE_LO = {
            -15f, -90f, -80f, -15f, -90f, -130f
        };
        private static readonly float[] DOC_CONE_HI = {
             25f,   90f,  80f,  15f,  90f,  130f
        };
    }
}
