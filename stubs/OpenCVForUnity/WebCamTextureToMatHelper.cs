// Stand-in for OpenCV for Unity's WebCamTextureToMatHelper (OpenCVForUnity.UnityUtils.Helper): opens a
// WebCamTexture (the engine stand-in's folder camera), waits for its first frame, and gives each frame as a Mat
// in the requested colour format (flipped as asked). Only the members the game calls or overrides.
using System;
using System.Collections;
using OpenCVForUnity.CoreModule;
using OpenCVForUnity.UnityIntegration;
using UnityEngine;
using UnityEngine.Events;
using Cv = OpenCvSharp;

namespace OpenCVForUnity.UnityUtils.Helper
{
    /// <summary>
    /// Picks a camera by index or name first, then by facing, then the first device. It polls once
    /// per frame until the camera first updates, or reports TIMEOUT once the count passes
    /// timeoutFrameCount. It then allocates an RGBA buffer Mat and an output Mat with the chosen
    /// channel count and raises onInitialized. GetMat converts the latest pixels into that one
    /// output Mat. Dispose, also run from OnDestroy, stops the camera and frees the Mats, and
    /// raises onDisposed only after a finished start.
    /// </summary>
    public class WebCamTextureToMatHelper : MonoBehaviour
    {
        public enum ColorFormat { GRAY = 0, RGB = 1, BGR = 2, RGBA = 3, BGRA = 4 }
        public enum ErrorCode { UNKNOWN = 0, CAMERA_DEVICE_NOT_EXIST = 1, CAMERA_PERMISSION_DENIED = 2, TIMEOUT = 3 }
        [Serializable] public class ErrorUnityEvent : UnityEvent<ErrorCode> { }

        [SerializeField] protected string _requestedDeviceName = null;
        [SerializeField] protected int _requestedWidth = 640;
        [SerializeField] protected int _requestedHeight = 480;
        [SerializeField] protected bool _requestedIsFrontFacing = false;
        [SerializeField] protected float _requestedFPS = 30f;
        [SerializeField] protected bool _flipVertical = false;
        [SerializeField] protected bool _flipHorizontal = false;
        [SerializeField] protected ColorFormat _outputColorFormat = ColorFormat.RGBA;
        [SerializeField] protected int _timeoutFrameCount = 1500;

        public UnityEvent onInitialized;
        public UnityEvent onDisposed;
        public ErrorUnityEvent onErrorOccurred;

        protected WebCamTexture webCamTexture;
        protected WebCamDevice webCamDevice;
        protected Mat frameMat, baseMat, rotatedFrameMat;
        protected bool isInitWaiting = false;
        protected bool hasInitDone = false;
        protected IEnumerator initCoroutine;
        Coroutine initRunning;

        public virtual string requestedDeviceName { get => _requestedDeviceName; set { _requestedDeviceName = value; } }
        public virtual int requestedWidth { get => _requestedWidth; set { _requestedWidth = (int)Mathf.Clamp(value, 0f, float.MaxValue); } }
        public virtual int requestedHeight { get => _requestedHeight; set { _requestedHeight = (int)Mathf.Clamp(value, 0f, float.MaxValue); } }
        public virtual bool requestedIsFrontFacing { get => _requestedIsFrontFacing; set { _requestedIsFrontFacing = value; } }
        public virtual float requestedFPS { get => _requestedFPS; set { _requestedFPS = Mathf.Clamp(value, -1f, float.MaxValue); } }
        public virtual bool flipVertical { get => _flipVertical; set => _flipVertical = value; }
        public virtual bool flipHorizontal { get => _flipHorizontal; set => _flipHorizontal = value; }
        public virtual ColorFormat outputColorFormat { get => _outputColorFormat; set => _outputColorFormat = value; }
        public virtual int timeoutFrameCount { get => _timeoutFrameCount; set => _timeoutFrameCount = Math.Max(0, value); }

        public virtual void Initialize()
        {
            if (isInitWaiting) { CancelInitCoroutine(); ReleaseResources(); }
            if (onInitialized == null) onInitialized = new UnityEvent();
            if (onDisposed == null) onDisposed = new UnityEvent();
            if (onErrorOccurred == null) onErrorOccurred = new ErrorUnityEvent();
            initCoroutine = _Initialize();
            initRunning = StartCoroutine(initCoroutine);
        }

        protected virtual IEnumerator _Initialize()
        {
            if (hasInitDone) { ReleaseResources(); onDisposed?.Invoke(); }
            isInitWaiting = true;

            WebCamDevice[] devices = WebCamTexture.devices;
            if (devices.Length == 0)
            {
                isInitWaiting = false; initCoroutine = null;
                onErrorOccurred?.Invoke(ErrorCode.CAMERA_DEVICE_NOT_EXIST);
                yield break;
            }
            int pick = -1;
            if (!string.IsNullOrEmpty(_requestedDeviceName))
            {
                if (int.TryParse(_requestedDeviceName, out int idx)) { if (idx >= 0 && idx < devices.Length) pick = idx; }
                else for (int i = 0; i < devices.Length; i++) if (devices[i].name == _requestedDeviceName) { pick = i; break; }
            }
            if (pick < 0) for (int i = 0; i < devices.Length; i++) if (devices[i].isFrontFacing == _requestedIsFrontFacing) { pick = i; break; }
            if (pick < 0) pick = 0;
            webCamDevice = devices[pick];
            webCamTexture = _requestedFPS > 0
                ? new WebCamTexture(webCamDevice.name, _requestedWidth, _requestedHeight, (int)_requestedFPS)
                : new WebCamTexture(webCamDevice.name, _requestedWidth, _requestedHeight);
            webCamTexture.Play();

            int frames = 0;
            while (true)
            {
                if (frames > _timeoutFrameCount)
                {
                    isInitWaiting = false; initCoroutine = null;
                    ReleaseResources();
                    onErrorOccurred?.Invoke(ErrorCode.TIMEOUT);
                    yield break;
                }
                if (webCamTexture.didUpdateThisFrame) break;
                frames++;
                yield return null;
            }

            baseMat = new Mat(webCamTexture.height, webCamTexture.width, CvType.CV_8UC4);
            int ch = _outputColorFormat == ColorFormat.GRAY ? 1 : (_outputColorFormat == ColorFormat.RGB || _outputColorFormat == ColorFormat.BGR ? 3 : 4);
            frameMat = new Mat(webCamTexture.height, webCamTexture.width, CvType.CV_8UC(ch));
            isInitWaiting = false; hasInitDone = true; initCoroutine = null;
            onInitialized?.Invoke();
        }

        protected virtual void Update() { }

        protected void CancelInitCoroutine()
        {
            if (initRunning != null) { StopCoroutine(initRunning); initRunning = null; }
            initCoroutine = null;
            isInitWaiting = false;
        }

        public virtual bool IsInitialized() => hasInitDone;
        public virtual bool IsPlaying() => hasInitDone && webCamTexture != null && webCamTexture.isPlaying;
        public virtual bool DidUpdateThisFrame() => hasInitDone && webCamTexture != null && webCamTexture.didUpdateThisFrame;
        public virtual void Play() { if (hasInitDone) webCamTexture.Play(); }
        public virtual void Pause() { if (hasInitDone) webCamTexture.Pause(); }
        public virtual void Stop() { if (hasInitDone) webCamTexture.Stop(); }
        public virtual int GetWidth() => hasInitDone ? frameMat.cols() : -1;
        public virtual int GetHeight() => hasInitDone ? frameMat.rows() : -1;
        public virtual float GetFPS() => hasInitDone ? webCamTexture.requestedFPS : -1f;
        public virtual string GetDeviceName() => hasInitDone ? webCamTexture.deviceName : "";
        public virtual WebCamTexture GetWebCamTexture() => hasInitDone ? webCamTexture : null;
        public virtual WebCamDevice GetWebCamDevice() => webCamDevice;

        /// <summary>The latest camera frame in the output colour format, top row first (the same Mat each call).</summary>
        public virtual Mat GetMat()
        {
            if (!hasInitDone || !webCamTexture.isPlaying) return frameMat;
            OpenCVMatUnityUtils.Color32ArrayToMat(webCamTexture.GetPixels32(), webCamTexture.width, webCamTexture.height, baseMat);
            if (frameMat.rows() != baseMat.rows() || frameMat.cols() != baseMat.cols()) frameMat.create(baseMat.rows(), baseMat.cols(), frameMat.type());
            switch (_outputColorFormat)
            {
                case ColorFormat.RGBA: baseMat.copyTo(frameMat); break;
                case ColorFormat.BGRA: Cv.Cv2.CvtColor(baseMat.m, frameMat.m, Cv.ColorConversionCodes.RGBA2BGRA); break;
                case ColorFormat.RGB: Cv.Cv2.CvtColor(baseMat.m, frameMat.m, Cv.ColorConversionCodes.RGBA2RGB); break;
                case ColorFormat.BGR: Cv.Cv2.CvtColor(baseMat.m, frameMat.m, Cv.ColorConversionCodes.RGBA2BGR); break;
                default: Cv.Cv2.CvtColor(baseMat.m, frameMat.m, Cv.ColorConversionCodes.RGBA2GRAY); break;
            }
            // Only these two settings flip the frame here. The real helper also rotates and
            // mirrors the frame to undo the camera's reported rotation and mirroring, and uses
            // rotatedFrameMat when it turns the frame by 90 degrees; this stub never fills
            // rotatedFrameMat.
            if (_flipVertical && _flipHorizontal) Core.flip(frameMat, frameMat, -1);
            else if (_flipVertical) Core.flip(frameMat, frameMat, 0);
            else if (_flipHorizontal) Core.flip(frameMat, frameMat, 1);
            return frameMat;
        }

        protected virtual void ReleaseResources()
        {
            isInitWaiting = false;
            hasInitDone = false;
            if (webCamTexture != null) { webCamTexture.Stop(); Destroy(webCamTexture); webCamTexture = null; }
            if (frameMat != null) { frameMat.Dispose(); frameMat = null; }
            if (baseMat != null) { baseMat.Dispose(); baseMat = null; }
            if (rotatedFrameMat != null) { rotatedFrameMat.Dispose(); rotatedFrameMat = null; }
        }

        public virtual void Dispose()
        {
            if (isInitWaiting) { CancelInitCoroutine(); ReleaseResources(); }
            else if (hasInitDone) { ReleaseResources(); onDisposed?.Invoke(); }
        }

        protected virtual void OnDestroy() => Dispose();
    }
}
