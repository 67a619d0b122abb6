/*
 * Stands in for high-speed capture on iOS: capture and save requests immediately raise OnFailed
 * with "unsupported-platform", and stopping does nothing. HandleNativeEvent still turns text
 * messages into state changes and events. "opened" may carry a size@fps suffix, "closed:" and
 * "saved:" carry a count, "error:" carries a reason, and "full" is ignored. IsSupported is set
 * false in the constructor and not changed anywhere here.
 */
using System;
using UnityEngine;

namespace TalvaTo.HighSpeedCapture
{
    /// <summary>
    /// iOS high-speed capture stub. Reports unsupported and fails capture
    /// requests; native event strings are still parsed by HandleNativeEvent.
    /// </summary>
    public class IOSProCapture : IProCapture
    {
        public event Action OnOpened;
        public event Action<int> OnClosed;
        public event Action<int> OnStoppedAndSaved;
        public event Action<string> OnFailed;
        public event Action<CapturedFrame> FrameReady;

        public bool IsSupported { get; private set; }
        public bool IsCapturing { get; private set; }
        public int ActualFps { get; private set; }
        public string ActualSize { get; private set; }

        private readonly string callbackGoName;

        public IOSProCapture(string callbackGameObjectName)
        {
            this.callbackGoName = callbackGameObjectName;
            IsSupported = false;
        }

        // ------------------------------------------------------------------
        public string Probe(CaptureConfig cfg)
        {
            return "";
        }

        public void StartAnalysisCapture(CaptureConfig cfg, string saveFolder)
        {
            if (OnFailed != null) OnFailed("unsupported-platform");
        }

        public void StopAnalysisCapture()
        {
            // Unsupported on this platform. No native calls are made here.
        }

        public void SaveSelected(int impactIndex, int radius, int stride)
        {
            if (OnFailed != null) OnFailed("unsupported-platform");
        }

        public void HandleNativeEvent(string msg)
        {
            if (string.IsNullOrEmpty(msg)) return;
            if (msg.StartsWith("opened"))
            {
                // Anything after the first seven characters is read as "size@fps". For example,
                // "opened:1280x720@240" gives rest "1280x720@240", '@' at 8, ActualSize "1280x720"
                // and ActualFps 240. A bare "opened" skips parsing but still raises OnOpened.
                if (msg.Length > 7)
                {
                    try
                    {
                        string rest = msg.Substring(7);
                        int at = rest.LastIndexOf('@');
                        // at > 0 requires a non-empty size before the '@'. Without an '@' neither
                        // property changes, and a non-numeric fps part leaves ActualFps as it was.
                        if (at > 0)
                        {
                            ActualSize = rest.Substring(0, at);
                            int fpsPart;
                            if (int.TryParse(rest.Substring(at + 1), out fpsPart)) ActualFps = fpsPart;
                        }
                    }
                    catch { }
                }
                if (OnOpened != null) OnOpened();
            }
            else if (msg.StartsWith("closed:"))
            {
                IsCapturing = false;
                // If the count after the prefix doesn't parse, n stays 0, so OnClosed(0) is still
                // raised and capturing is still marked stopped.
                int n = 0;
                int.TryParse(msg.Substring(7), out n);
                if (OnClosed != null) OnClosed(n);
            }
            else if (msg.StartsWith("saved:"))
            {
                IsCapturing = false;
                int n = 0;
                int.TryParse(msg.Substring(6), out n);
                if (OnStoppedAndSaved != null) OnStoppedAndSaved(n);
            }
            else if (msg == "full")
            {
                // "full" is not treated as a failure.
            }
            else if (msg.StartsWith("error:"))
            {
                // Text after "error:" is passed unchanged as the failure reason; messages matching
                // no branch are ignored without changing any state.
                IsCapturing = false;
                if (OnFailed != null) OnFailed(msg.Substring(6));
            }
        }
    }
}
