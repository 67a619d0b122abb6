/*
 * Implements IProCapture. The constructor stores a callback object name and leaves IsSupported
 * false. Starting or saving a capture raises OnFailed with "unsupported-platform", and the other
 * control calls return -1 or do nothing. HandleNativeEvent turns text messages into state changes
 * and events: an "opened" prefix may carry a size and frame rate, while "closed:", "saved:" and
 * "error:" clear IsCapturing before raising their events. "full" changes nothing.
 */
using System;
using UnityEngine;

namespace TalvaTo.HighSpeedCapture
{
    public class AndroidProCapture : IProCapture
    {
        readonly string callbackGoName;

        public event Action OnOpened;
        public event Action<int> OnClosed;
        public event Action<int> OnStoppedAndSaved;
        public event Action<string> OnFailed;
        public event Action<CapturedFrame> FrameReady;

        public bool IsSupported { get; private set; }
        public bool IsCapturing { get; private set; }
        public int ActualFps { get; private set; }
        public string ActualSize { get; private set; }

        public AndroidProCapture(string callbackGameObjectName)
        {
            callbackGoName = callbackGameObjectName;
            IsSupported = false;
        }

        public string Probe(CaptureConfig cfg)
        {
            return "";
        }

        public void StartAnalysisCapture(CaptureConfig cfg, string saveFolder)
        {
            OnFailed?.Invoke("unsupported-platform");
        }

        public int MarkStart() { return -1; }
        public void SetSaveRangeStart(int idx) { }
        public void StopAnalysisCapture() { }
        public void SaveSelected(int impactIndex, int radius, int stride) { OnFailed?.Invoke("unsupported-platform"); }

        /// <summary>
        /// Messages are matched by prefix in branch order, so only the first matching branch runs.
        /// Unknown or empty messages are ignored.
        /// </summary>
        public void HandleNativeEvent(string msg)
        {
            if (string.IsNullOrEmpty(msg)) return;
            if (msg.StartsWith("opened"))
            {
                // "opened" or "opened:W×H@FPS"
                if (msg.Length > 7)
                {
                    try
                    {
                        // Skips the seven characters of "opened:". For example,
                        // "opened:1280x720@240" gives ActualSize "1280x720" and ActualFps 240.
                        // Text after the last '@' that isn't an integer leaves ActualFps
                        // unchanged.
                        string rest = msg.Substring(7);
                        int at = rest.LastIndexOf('@');
                        if (at > 0)
                        {
                            ActualSize = rest.Substring(0, at);
                            if (int.TryParse(rest.Substring(at + 1), out int f)) ActualFps = f;
                        }
                    }
                    catch { }
                }
                OnOpened?.Invoke();
            }
            else if (msg.StartsWith("closed:"))
            {
                IsCapturing = false;
                // A count that fails to parse becomes 0 before OnClosed is raised; the same holds
                // for the saved count below.
                int.TryParse(msg.Substring(7), out int total);
                OnClosed?.Invoke(total);
            }
            else if (msg.StartsWith("saved:"))
            {
                IsCapturing = false;
                int.TryParse(msg.Substring(6), out int n);
                OnStoppedAndSaved?.Invoke(n);
            }
            else if (msg == "full")
            {
                // 버퍼 만석 — 캡처는 계속된다.
            }
            else if (msg.StartsWith("error:"))
            {
                IsCapturing = false;
                // Subscribers receive only the text after "error:".
                OnFailed?.Invoke(msg.Substring(6));
            }
        }
    }
}
