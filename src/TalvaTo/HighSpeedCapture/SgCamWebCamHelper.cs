/*
 * Lets the WebCamTextureToMatHelper interface drive a camera through the native SgCamWinrt plugin
 * instead of WebCamTexture. _Initialize first probes the plugin. If its DLL or entry point is
 * missing, nativeUnavailable is set, and every override then defers to the base class, adding only
 * a square crop in GetMat and the size getters. Otherwise it resolves a device, starts the native
 * stream and polls its state until a first frame arrives. Frames are pulled lazily when GetMat
 * sees a new native sequence number: BGRA bytes are copied into bgraMat, converted and flipped
 * into outMat, then reduced to shownMat, which all size getters report.
 */
using System;
using System.Collections;
using OpenCVForUnity.CoreModule;
using OpenCVForUnity.ImgprocModule;
using OpenCVForUnity.UnityUtils;
using OpenCVForUnity.UnityUtils.Helper;
using UnityEngine;

namespace TalvaTo.HighSpeedCapture
{
    public class SgCamWebCamHelper : WebCamTextureToMatHelper
    {
        [Header("SgCam (native) — 공통 직렬화 필드")]
        [Tooltip("[Windows] 네이티브 카메라 열림 대기 타임아웃(초).")]
        public float initTimeoutSeconds = 5f;
        [Tooltip("[Windows] 라이브 프리뷰/추론용 프레임을 요청 해상도로 다운스케일 → 앱 MediaPipe 부하 저감 → 카메라/버스트 fps 확보. 버스트(분석)는 네이티브 풀해상도 별도라 품질 보존.")]
        public bool downscalePreviewToRequested = true;
        [Tooltip("[Android] 네이티브 프리뷰가 첫 프레임을 내놓을 때까지의 대기 상한(초).")]
        public float androidInitTimeoutSeconds = 6f;
        [Tooltip("[Android] 센서 방향에 더해 추가로 회전(도). 화면이 눕거나 뒤집히면 여기서 보정.")]
        public int androidExtraRotationDegrees = 0;
        /// <summary>
        /// When true, both paths return a square frame from SgSquareCrop; squarePreviewSize above 0
        /// fixes the side, otherwise it follows the requested width or the shorter frame edge.
        /// </summary>
        public bool squarePreview = true;
        public int squarePreviewSize;

        /// <summary>
        /// Set by the probe in _Initialize, or by ReleaseResources when stopping the plugin fails
        /// to load it; while true each override falls through to the base helper.
        /// </summary>
        private bool nativeUnavailable = false;

        /// <summary>
        /// Reused target for the fallback crop, reallocated only when side or type changes.
        /// </summary>
        private Mat fbSquareMat;

        /// <summary>
        /// E.g. squarePreviewSize 0, downscaling on, requested width 480, source 1280x720: 480,
        /// raised to at least 64, capped at the shorter edge 720, so 480; a request of 32 becomes
        /// 64.
        /// </summary>
        private int FallbackSquareSize(int srcW, int srcH)
        {
            int requested = squarePreviewSize > 0
                ? squarePreviewSize
                : (downscalePreviewToRequested && _requestedWidth > 0 ? _requestedWidth : Mathf.Min(srcW, srcH));
            requested = Mathf.Max(64, requested);
            return Mathf.Min(requested, Mathf.Min(srcW, srcH));
        }

        private Mat FallbackSquare(Mat src)
        {
            if (!squarePreview || src == null || src.empty()) return src;
            int side = FallbackSquareSize(src.cols(), src.rows());
            if (side <= 0) return src;
            if (fbSquareMat == null || fbSquareMat.cols() != side || fbSquareMat.rows() != side
                || fbSquareMat.type() != src.type())
            {
                fbSquareMat?.Dispose();
                fbSquareMat = new Mat(side, side, src.type());
            }
            // Returns the uncropped source when the crop reports failure.
            return SgSquareCrop.Into(src, fbSquareMat) ? fbSquareMat : src;
        }

        /// <summary>
        /// Returns -1 when squaring does not apply, so GetWidth and GetHeight use the base values.
        /// </summary>
        private int FallbackShownSide()
        {
            int w = base.GetWidth(), h = base.GetHeight();
            if (!squarePreview || w <= 0 || h <= 0) return -1;
            return FallbackSquareSize(w, h);
        }

        /// <summary>
        /// Any plugin call serves as a load test; only missing-library and missing-entry-point
        /// errors mark it unavailable, other exceptions propagate.
        /// </summary>
        private bool ProbeNativeUnavailable()
        {
            try { SgCamWinrt.SgCamGetState(); return false; }
            catch (DllNotFoundException) { return true; }
            catch (EntryPointNotFoundException) { return true; }
        }

        /// <summary>
        /// Picks in order: requested name read as an index, exact name match, a name containing
        /// "front" or "rear" (then "back" for rear), the isFrontFacing flag, and finally device 0;
        /// false only when no devices exist.
        /// </summary>
        private bool ResolveDevice()
        {
            WebCamDevice[] devs = WebCamTexture.devices;
            if (devs == null || devs.Length == 0) return false;
            int pick = -1;
            if (!string.IsNullOrEmpty(_requestedDeviceName))
            {
                if (int.TryParse(_requestedDeviceName, out int byIndex) && byIndex >= 0 && byIndex < devs.Length)
                    pick = byIndex;
                else
                    for (int i = 0; i < devs.Length; i++)
                        if (devs[i].name == _requestedDeviceName) { pick = i; break; }
            }
            if (pick < 0)
            {
                string want = _requestedIsFrontFacing ? "front" : "rear";
                for (int i = 0; i < devs.Length; i++)
                    if (devs[i].name.ToLowerInvariant().Contains(want)) { pick = i; break; }
                if (pick < 0 && !_requestedIsFrontFacing)
                    for (int i = 0; i < devs.Length; i++)
                        if (devs[i].name.ToLowerInvariant().Contains("back")) { pick = i; break; }
            }
            if (pick < 0)
                for (int i = 0; i < devs.Length; i++)
                    if (devs[i].isFrontFacing == _requestedIsFrontFacing) { pick = i; break; };
            if (pick < 0) pick = 0;
            webCamDevice = devs[pick];
            string lname = webCamDevice.name.ToLowerInvariant();
            // Names with "front" count as front; names without any facing word follow the
            // requested facing.
            front = lname.Contains("front") || (!lname.Contains("rear") && !lname.Contains("back") && _requestedIsFrontFacing);
            return true;
        }

        protected override IEnumerator _Initialize()
        {
            nativeUnavailable = ProbeNativeUnavailable();
            if (nativeUnavailable)
            {
                // Resolves the device by the same rules and hands its name to the base helper, so
                // the fallback opens the camera the native path would choose.
                if (string.IsNullOrEmpty(_requestedDeviceName) && ResolveDevice()
                    && !string.IsNullOrEmpty(webCamDevice.name))
                {
                    _requestedDeviceName = webCamDevice.name;
                }
                yield return base._Initialize();
                yield break;
            }
            // Re-initializing tears down the running session first and reports it through
            // onDisposed.
            if (hasInitDone) { ReleaseResources(); if (onDisposed != null) onDisposed.Invoke(); }
            isInitWaiting = true;

            if (!ResolveDevice())
            {
                isInitWaiting = false; initCoroutine = null;
                if (onErrorOccurred != null) onErrorOccurred.Invoke(ErrorCode.CAMERA_DEVICE_NOT_EXIST);
                yield break;
            }

            // Falls back to 640x480 when no size was requested.
            int w = _requestedWidth > 0 ? _requestedWidth : 640;
            int h = _requestedHeight > 0 ? _requestedHeight : 480;
            // Stops any running native stream and waits one frame before starting the new one.
            SgCamWinrt.SgCamStop();
            yield return null;
            SgCamWinrt.SgCamStartEx(w, h, front ? 1 : 0, webCamDevice.name);
            SgCamWinrt.SgCamSetExposure(0, 0);

            float t0 = Time.realtimeSinceStartup;
            bool opened = false, denied = false, errored = false;
            // Polls once per frame: bits 2 and 64 together count as opened, bit 16 maps to
            // permission denied, bit 32 to UNKNOWN, and running past initTimeoutSeconds to
            // TIMEOUT.
            while (true)
            {
                int st = SgCamWinrt.SgCamGetState();
                if ((st & 2) != 0 && (st & 64) != 0) { opened = true; break; }
                if ((st & 16) != 0) { denied = true; break; }
                if ((st & 32) != 0) { errored = true; break; }
                if (Time.realtimeSinceStartup - t0 > initTimeoutSeconds) break;
                yield return null;
            }
            // Opening also requires one successfully pulled frame, otherwise the stream is stopped
            // and the error reported.
            if (!opened || !PullFrame())
            {
                SgCamWinrt.SgCamStop();
                isInitWaiting = false; initCoroutine = null;
                ErrorCode ec = denied ? ErrorCode.CAMERA_PERMISSION_DENIED
                             : (errored ? ErrorCode.UNKNOWN : ErrorCode.TIMEOUT);
                if (onErrorOccurred != null) onErrorOccurred.Invoke(ec);
                yield break;
            }

            // Seeds the grab sequence and the first fps window from the sequence at open time.
            lastGrabSeq = SgCamWinrt.SgCamGetFrameSeq();
            fpsSeq0 = lastGrabSeq;
            fpsWall0 = Time.realtimeSinceStartup;
            measuredFps = -1f;
            isInitWaiting = false; hasInitDone = true; initCoroutine = null;
            if (onInitialized != null) onInitialized.Invoke();
        }

        /// <summary>
        /// Copies the latest native frame into the Mats and refreshes shownMat; false when no frame
        /// is available.
        /// </summary>
        private bool PullFrame()
        {
            // Starts with room for a 640x480 BGRA frame; a negative return is treated as the size
            // needed, and the poll is retried once with that many bytes plus 16.
            if (nativeBuf == null) nativeBuf = new byte[640 * 480 * 4];
            int pw, ph;
            int n = SgCamWinrt.SgCamPollFrame(nativeBuf, nativeBuf.Length, out pw, out ph);
            if (n < 0)
            {
                nativeBuf = new byte[-n + 16];
                n = SgCamWinrt.SgCamPollFrame(nativeBuf, nativeBuf.Length, out pw, out ph);
            }
            if (n <= 0 || pw <= 0 || ph <= 0) return false;
            // The native buffer may be larger than the frame, so exactly width*4*height bytes are
            // copied into a buffer that matches bgraMat; 1280x720 needs 3,686,400 bytes.
            int expect = pw * 4 * ph;
            EnsureMats(pw, ph);
            if (exactBuf == null || exactBuf.Length != expect) exactBuf = new byte[expect];
            Array.Copy(nativeBuf, exactBuf, expect);
            bgraMat.put(0, 0, exactBuf);
            ConvertToOut();
            UpdateShownMat();
            long s = SgCamWinrt.SgCamGetFrameSeq();
            float now = Time.realtimeSinceStartup;
            // Measures fps over windows longer than one second; e.g. 120 new sequence numbers in
            // 1.2 s gives 100.
            if (fpsSeq0 >= 0 && now - fpsWall0 > 1f)
            {
                measuredFps = (float)(s - fpsSeq0) / (now - fpsWall0);
                fpsSeq0 = s; fpsWall0 = now;
            }
            return true;
        }

        private void EnsureMats(int w, int h)
        {
            // Reallocates only when the frame size changes or a Mat was disposed; the output
            // channel count follows _outputColorFormat at that moment.
            if (curW == w && curH == h && bgraMat != null && outMat != null) return;
            DisposeMats();
            curW = w; curH = h;
            bgraMat = new Mat(h, w, CvType.CV_8UC4);
            int outCh = OutChannels(_outputColorFormat);
            outMat = new Mat(h, w, CvType.CV_8UC(outCh));
        }

        /// <summary>
        /// Unlisted formats get 4 channels, matching ConvertToOut's RGBA default.
        /// </summary>
        private static int OutChannels(ColorFormat f) =>
            f == ColorFormat.GRAY ? 1 : (f == ColorFormat.RGB || f == ColorFormat.BGR ? 3 : 4);

        private void ConvertToOut()
        {
            switch (_outputColorFormat)
            {
                case ColorFormat.RGBA: Imgproc.cvtColor(bgraMat, outMat, Imgproc.COLOR_BGRA2RGBA); break;
                case ColorFormat.BGRA: bgraMat.copyTo(outMat); break;
                case ColorFormat.RGB:  Imgproc.cvtColor(bgraMat, outMat, Imgproc.COLOR_BGRA2RGB); break;
                case ColorFormat.BGR:  Imgproc.cvtColor(bgraMat, outMat, Imgproc.COLOR_BGRA2BGR); break;
                case ColorFormat.GRAY: Imgproc.cvtColor(bgraMat, outMat, Imgproc.COLOR_BGRA2GRAY); break;
                default:               Imgproc.cvtColor(bgraMat, outMat, Imgproc.COLOR_BGRA2RGBA); break;
            }
            // Flips in place; both flags use code -1, which flips around both axes.
            if (_flipVertical && _flipHorizontal) Core.flip(outMat, outMat, -1);
            else if (_flipVertical)              Core.flip(outMat, outMat, 0);
            else if (_flipHorizontal)            Core.flip(outMat, outMat, 1);
        }

        /// <summary>
        /// Sets shownMat to a square crop when enabled and it succeeds, else to a copy downscaled
        /// to the requested width, else to outMat itself; dispMat is reused across calls.
        /// </summary>
        private void UpdateShownMat()
        {
            int sw = (outMat != null && !outMat.empty()) ? outMat.cols() : 0;
            int sh = (outMat != null && !outMat.empty()) ? outMat.rows() : 0;

            if (squarePreview && sw > 0 && sh > 0)
            {
                int requested = squarePreviewSize > 0
                    ? squarePreviewSize
                    : (downscalePreviewToRequested && _requestedWidth > 0 ? _requestedWidth : Mathf.Min(sw, sh));
                requested = Mathf.Max(64, requested);
                int side = Mathf.Min(requested, Mathf.Min(sw, sh));
                if (dispMat == null || dispMat.cols() != side || dispMat.rows() != side
                    || dispMat.type() != outMat.type())
                {
                    dispMat?.Dispose();
                    dispMat = new Mat(side, side, outMat.type());
                }
                if (SgSquareCrop.Into(outMat, dispMat))
                {
                    shownMat = dispMat; shownW = side; shownH = side;
                    return;
                }
            }

            // Keeps aspect ratio; e.g. want 640 from 1920x1080 gives 640x360, and a wider request
            // than the frame leaves it unscaled.
            int want = (downscalePreviewToRequested && _requestedWidth > 0) ? _requestedWidth : sw;
            if (want > 0 && sw > 0 && want < sw)
            {
                int dh = Mathf.Max(1, Mathf.RoundToInt(sh * (float)want / sw));
                if (dispMat == null || dispMat.cols() != want || dispMat.rows() != dh
                    || dispMat.type() != outMat.type())
                {
                    dispMat?.Dispose();
                    dispMat = new Mat(dh, want, outMat.type());
                }
                Imgproc.resize(outMat, dispMat, new Size(want, dh), 0, 0, Imgproc.INTER_AREA);
                shownMat = dispMat; shownW = want; shownH = dh;
            }
            else
            {
                shownMat = outMat; shownW = sw; shownH = sh;
            }
        }

        /// <summary>
        /// On the native path Update does nothing; frames are pulled on demand in GetMat.
        /// </summary>
        protected override void Update()
        {
            if (nativeUnavailable) { base.Update(); return; }
        }

        private void LateUpdate()
        {
            if (nativeUnavailable) return;
            // Recording the sequence at end of frame means DidUpdateThisFrame stays true for the
            // rest of any frame in which a new native frame appeared.
            if (hasInitDone) lastReportedSeq = SgCamWinrt.SgCamGetFrameSeq();
        }

        /// <summary>
        /// Before init completes this returns whatever shownMat holds, which may be null; after
        /// init a changed sequence triggers a pull, and lastGrabSeq advances only when the pull
        /// succeeds.
        /// </summary>
        public override Mat GetMat()
        {
            if (nativeUnavailable) return FallbackSquare(base.GetMat());
            if (!hasInitDone) return shownMat;
            long seq = SgCamWinrt.SgCamGetFrameSeq();
            if (seq != lastGrabSeq && PullFrame()) lastGrabSeq = seq;
            return shownMat;
        }

        public override bool DidUpdateThisFrame()
        {
            if (nativeUnavailable) return base.DidUpdateThisFrame();
            if (!hasInitDone) return false;
            return SgCamWinrt.SgCamGetFrameSeq() != lastReportedSeq;
        }

        /// <summary>
        /// The native path counts as playing while bit 2 of the state is set.
        /// </summary>
        public override bool IsPlaying() =>
            nativeUnavailable ? base.IsPlaying()
                              : (hasInitDone && (SgCamWinrt.SgCamGetState() & 2) != 0);
        public override bool IsInitialized() => nativeUnavailable ? base.IsInitialized() : hasInitDone;
        /// <summary>
        /// On the native path Play re-runs the full initialization unless already playing.
        /// </summary>
        public override void Play()
        {
            if (nativeUnavailable) { base.Play(); return; }
            if (hasInitDone && IsPlaying()) return;
            Initialize();
        }
        /// <summary>
        /// Pause and Stop only act on the fallback path.
        /// </summary>
        public override void Pause() { if (nativeUnavailable) base.Pause(); }
        public override void Stop() { if (nativeUnavailable) base.Stop(); }

        public override int GetWidth()
        {
            if (nativeUnavailable) { int fb = FallbackShownSide(); return fb > 0 ? fb : base.GetWidth(); }
            return hasInitDone ? shownW : -1;
        }
        public override int GetHeight()
        {
            if (nativeUnavailable) { int fb = FallbackShownSide(); return fb > 0 ? fb : base.GetHeight(); }
            return hasInitDone ? shownH : -1;
        }
        public override float GetFPS()
        {
            if (nativeUnavailable) return base.GetFPS();
            // Reports 30 until the first one-second window has been measured, and -1 before init.
            return measuredFps > 0 ? measuredFps : (hasInitDone ? 30f : -1f);
        }
        public override string GetDeviceName() =>
            nativeUnavailable ? base.GetDeviceName() : (hasInitDone ? webCamDevice.name : "");

        /// <summary>
        /// Sequence last copied by PullFrame, plus the start of the current fps window.
        /// </summary>
        long lastGrabSeq = -1;
        float measuredFps = -1f;
        long fpsSeq0 = -1; float fpsWall0 = -1f;

        public override float requestedFPS
        {
            get => _requestedFPS;
            // Clamps values below -1 up to -1 and keeps everything else.
            set => _requestedFPS = Mathf.Clamp(value, -1f, float.MaxValue);
        }

        protected override void ReleaseResources()
        {
            if (!nativeUnavailable)
            {
                // A missing library here flips the helper to fallback mode instead of throwing.
                try { SgCamWinrt.SgCamStop(); } catch (DllNotFoundException) { nativeUnavailable = true; } catch (EntryPointNotFoundException) { nativeUnavailable = true; }
                DisposeMats();
                frameMat = null; baseMat = null; rotatedFrameMat = null;
            }
            base.ReleaseResources();
        }

        public override void Dispose()
        {
            // Captured before cancelling and releasing, so onDisposed fires only when
            // initialization had started or finished.
            bool wasInited = hasInitDone || isInitWaiting;
            if (isInitWaiting) CancelInitCoroutine();
            ReleaseResources();
            if (wasInited && onDisposed != null) onDisposed.Invoke();
        }

        private void DisposeMats()
        {
            if (bgraMat != null) { bgraMat.Dispose(); bgraMat = null; }
            if (outMat != null) { outMat.Dispose(); outMat = null; }
            if (dispMat != null) { dispMat.Dispose(); dispMat = null; }
            // Clears sizes too, so the next EnsureMats call always reallocates.
            shownMat = null; curW = curH = 0; shownW = shownH = 0;
        }

        Mat bgraMat, outMat, dispMat;
        byte[] nativeBuf; byte[] exactBuf;
        Mat shownMat; int shownW, shownH;
        int curW, curH;
        /// <summary>
        /// Sequence recorded in LateUpdate, compared by DidUpdateThisFrame.
        /// </summary>
        long lastReportedSeq;
        /// <summary>
        /// Facing decided in ResolveDevice and passed to SgCamStartEx as 1 or 0.
        /// </summary>
        bool front;
    }
}
