/*
 * Declares the contract for a high-speed capture back end: start and stop a capture into a folder,
 * save a chosen span of frames, and report opening, closing, saving, failure and each frame
 * through events. HandleNativeEvent takes messages as strings.
 */
using System;

namespace TalvaTo.HighSpeedCapture
{
    public struct CapturedFrame
    {
        /// <summary>
        /// The array is held by reference, so copies of this struct share one byte buffer.
        /// </summary>
        public byte[] data;
        public long   timestampNs;
    }

    public interface IProCapture
    {
        bool IsSupported { get; }
        bool IsCapturing { get; }
        int  ActualFps   { get; }

        void StartAnalysisCapture(CaptureConfig cfg, string saveFolder);
        void StopAnalysisCapture();
        void SaveSelected(int impactIndex, int radius, int stride);

        event Action              OnOpened;
        event Action<int>         OnClosed;
        event Action<int>         OnStoppedAndSaved;
        event Action<string>      OnFailed;
        event Action<CapturedFrame> FrameReady;

        void HandleNativeEvent(string msg);
    }
}
