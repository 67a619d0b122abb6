/*
 * Declares the P/Invoke surface of the native WinRT camera library: start or stop streaming, poll
 * the newest frame into a managed byte array, run a burst that collects frames with nanosecond
 * timestamps, and read diagnostics. The static wrappers around the diagnostic calls allocate the
 * string buffers, turn failures into text instead of exceptions, and convert the SgCamGetState bit
 * mask into readable words. Callers own every byte array and StringBuilder passed in, and the
 * native side fills them up to the given length.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace TalvaTo.HighSpeedCapture
{
    /// <summary>
    /// SgCam WinRT 미디어 캡처 네이티브 DLL(SgCamWinrtDll) P/Invoke.
    /// </summary>
    public static class SgCamWinrt
    {
        const string DLL = "SgCamWinrtDll";

        // --- 상태 비트 (SgCamGetState) ---
        public const int ST_RUNNING = 1;
        /// <summary>
        /// State values are distinct powers of two, so SgCamGetState can report several at once and
        /// DecodeState tests each with a bit AND.
        /// </summary>
        public const int ST_OPENED = 2;
        public const int ST_EXP_CONTROL = 4;      // ExposureControl 적용
        public const int ST_EXP_FALLBACK = 8;     // 노출 폴백(log2)
        public const int ST_ACCESS_DENIED = 16;   // 카메라 접근 거부
        public const int ST_ERROR = 32;
        public const int ST_HAS_FRAME = 64;

        // ---- 스트리밍 ----
        [DllImport(DLL)] public static extern int SgCamStart(int reqWidth, int reqHeight, int frontFacing);
        [DllImport(DLL)] public static extern int SgCamSetExposure(long shutterNs, int iso);
        /// <summary>
        /// dst is marshalled back as output only; dstLen tells the native side how many bytes it
        /// may write, and the frame size comes back in outW and outH.
        /// </summary>
        [DllImport(DLL)] public static extern int SgCamPollFrame([Out] byte[] dst, int dstLen, out int outW, out int outH);
        [DllImport(DLL)] public static extern void SgCamStop();

        // ---- 진단 ----
        [DllImport(DLL)] public static extern int SgCamGetState();
        [DllImport(DLL)] public static extern double SgCamGetMeanBrightness();
        /// <summary>
        /// UTF-16 text is written into the caller's StringBuilder, limited by bufLen.
        /// </summary>
        [DllImport(DLL, CharSet = CharSet.Unicode)] public static extern void SgCamGetError(StringBuilder buf, int bufLen);
        [DllImport(DLL)] public static extern long SgCamGetFrameSeq();
        // 장치 목록(구 빌드 DLL이면 진입점 없음 → GetDevicesInfo가 예외 흡수).
        [DllImport(DLL, CharSet = CharSet.Unicode)] public static extern void SgCamGetDevicesInfo(StringBuilder buf, int bufLen);

        // ---- 장치 이름 지정 시작 / 포맷 목록 ----
        [DllImport(DLL, CharSet = CharSet.Unicode)]
        public static extern int SgCamStartEx(int reqWidth, int reqHeight, int frontFacing,
                                              [MarshalAs(UnmanagedType.LPWStr)] string preferredName);
        [DllImport(DLL, CharSet = CharSet.Unicode)]
        public static extern int SgCamGetFormats([MarshalAs(UnmanagedType.LPWStr)] StringBuilder buf, int cap);

        // 버스트: 고속 프레임 묶음 캡처.
        [DllImport(DLL)] public static extern int SgCamBeginBurst(int maxFrames);
        [DllImport(DLL)] public static extern void SgCamEndBurst();
        [DllImport(DLL)] public static extern int SgCamBurstCount();
        // tsNs = 프레임 타임스탬프(ns).
        [DllImport(DLL)] public static extern int SgCamGetBurstFrame(int i, [Out] byte[] dst, int dstLen,
                                                                     out long tsNs, out int outW, out int outH);
        [DllImport(DLL)] public static extern void SgCamClearBurst();

        /// <summary>장치 정보 문자열(조회 실패 시 빈 문자열).</summary>
        public static string GetDevicesInfo()
        {
            var sb = new StringBuilder(1024);
            // Any failure, including a missing entry point, leaves the buffer empty, so callers
            // get an empty string instead of an exception.
            try { SgCamGetDevicesInfo(sb, 1024); } catch { /* 구 빌드 DLL — 진단 실패 */ }
            return sb.ToString();
        }

        public static string GetFormatsSafe()
        {
            try
            {
                var sb = new StringBuilder(4096);
                int need = SgCamGetFormats(sb, sb.Capacity);
                // A negative result is taken as the needed length: if 4096 characters are too few
                // and the call returns -6000, it is retried once with capacity 6008.
                if (need < 0) { sb = new StringBuilder(-need + 8); need = SgCamGetFormats(sb, sb.Capacity); }
                return need > 0 ? sb.ToString() : "(빈 목록)";
            }
            catch (EntryPointNotFoundException) { return "(구 빌드 DLL — 포맷 선택 미적용)"; }
            catch (Exception ex) { return "(조회 실패: " + ex.Message + ")"; }
        }

        public static string GetError()
        {
            var sb = new StringBuilder(512);
            // Follows the same pattern as GetDevicesInfo: a failed call yields an empty string.
            try { SgCamGetError(sb, 512); } catch { }
            return sb.ToString();
        }

        public static string DecodeState(int s)
        {
            var sb = new StringBuilder();
            if ((s & ST_RUNNING) != 0) sb.Append("running ");
            if ((s & ST_OPENED) != 0) sb.Append("opened ");
            if ((s & ST_EXP_CONTROL) != 0) sb.Append("exp:ExposureControl ");
            if ((s & ST_EXP_FALLBACK) != 0) sb.Append("exp:Fallback(log2) ");
            if ((s & ST_ACCESS_DENIED) != 0) sb.Append("ACCESS_DENIED ");
            if ((s & ST_ERROR) != 0) sb.Append("ERROR ");
            if ((s & ST_HAS_FRAME) != 0) sb.Append("hasFrame ");
            // Example: state 67 (64+2+1) gives "running opened hasFrame". TrimEnd drops the
            // trailing space, and a state of 0 gives an empty string.
            return sb.ToString().TrimEnd();
        }
    }
}
