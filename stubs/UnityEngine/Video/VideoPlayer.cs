// Stand-in for Unity's VideoPlayer (UnityEngine.Video): plays a file by url with no picture. Prepare opens the file
// (a missing or unreadable one raises errorReceived) and reads an MP4's length from its movie header; prepareCompleted
// follows at the end of the frame. While playing, time advances by the frame's unscaled time; at the end of the length
// loopPointReached is raised (and playback stops unless looping).
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine.Video
{
    public enum VideoSource { VideoClip = 0, Url = 1 }
    public enum VideoRenderMode { CameraFarPlane = 0, CameraNearPlane = 1, RenderTexture = 2, MaterialOverride = 3, APIOnly = 4 }
    public enum VideoAudioOutputMode { None = 0, AudioSource = 1, Direct = 2, APIOnly = 3 }

    public sealed partial class VideoPlayer : Behaviour
    {
        public delegate void EventHandler(VideoPlayer source);
        public delegate void ErrorEventHandler(VideoPlayer source, string message);

        public event EventHandler prepareCompleted;
        public event EventHandler loopPointReached;
        public event EventHandler started;
        public event ErrorEventHandler errorReceived;

        public bool playOnAwake { get; set; } = true;
        public bool isLooping { get; set; }
        /// <summary>
        /// Not read by this stub, which plays from url whatever the source is, whereas Unity plays
        /// the assigned clip when the source is VideoClip.
        /// </summary>
        public VideoSource source { get; set; }
        public VideoRenderMode renderMode { get; set; }
        /// <summary>
        /// Never written here, because this stub renders no frames, whereas Unity draws into this
        /// texture in RenderTexture mode.
        /// </summary>
        public RenderTexture targetTexture { get; set; }
        public VideoAudioOutputMode audioOutputMode { get; set; }
        public float playbackSpeed { get; set; } = 1f;

        string m_Url = string.Empty;
        public string url
        {
            get => m_Url;
            set { if (value == m_Url) return; m_Url = value ?? string.Empty; Unload(); }
        }

        public bool isPrepared { get; private set; }
        public bool isPlaying { get; private set; }
        public bool isPaused => isPrepared && !isPlaying && m_PlayWanted;
        /// <summary>Seconds; 0 when the file's length is unknown.</summary>
        public double length { get; private set; }
        /// <summary>
        /// Setting time only stores the value, whereas Unity seeks the video to it.
        /// </summary>
        public double time { get; set; }

        bool m_Preparing, m_PlayWanted, m_StartedRaised;

        static readonly List<VideoPlayer> s_Live = new List<VideoPlayer>();
        static bool s_Hooked;

        public void Prepare()
        {
            if (isPrepared || m_Preparing) return;
            m_Preparing = true;
            Track();
        }

        public void Play()
        {
            m_PlayWanted = true;
            if (isPrepared) { isPlaying = true; return; }
            Prepare();
        }

        public void Pause() { if (isPlaying) isPlaying = false; else if (!isPrepared) Prepare(); }

        public void Stop()
        {
            m_PlayWanted = false;
            isPlaying = false;
            Unload();
        }

        void Unload()
        {
            isPrepared = false;
            m_Preparing = false;
            m_StartedRaised = false;
            isPlaying = false;
            time = 0d;
            length = 0d;
        }

        void Track()
        {
            if (!s_Hooked) { s_Hooked = true; Engine.FrameEnded += TickAll; }
            if (!s_Live.Contains(this)) s_Live.Add(this);
        }

        static void TickAll()
        {
            foreach (VideoPlayer p in s_Live.ToArray())
            {
                if (!Object.IsAlive(p)) { s_Live.Remove(p); continue; }
                p.Tick();
            }
        }

        void Tick()
        {
            if (m_Preparing)
            {
                m_Preparing = false;
                string error = Open();
                if (error != null) { errorReceived?.Invoke(this, error); return; }
                isPrepared = true;
                prepareCompleted?.Invoke(this);
                if (m_PlayWanted && isPrepared) isPlaying = true;
                return;
            }
            if (!isPlaying || !isActiveAndEnabled) return;
            if (!m_StartedRaised) { m_StartedRaised = true; started?.Invoke(this); }
            time += Time.unscaledDeltaTime * playbackSpeed;
            if (length > 0d && time >= length)
            {
                if (isLooping) time -= length;
                else { time = length; isPlaying = false; m_PlayWanted = false; }
                loopPointReached?.Invoke(this);
            }
        }

        // Opens the url's file; null on success, else the error text.
        string Open()
        {
            if (string.IsNullOrEmpty(m_Url)) return "VideoPlayer cannot play url: empty.";
            string path = m_Url.StartsWith("file://", StringComparison.OrdinalIgnoreCase) ? new Uri(m_Url).LocalPath : m_Url;
            try
            {
                byte[] bytes = File.ReadAllBytes(path);
                double len;
                // Only files with an MP4 movie header pass this check, so a WebM file, which Unity
                // plays, raises errorReceived here.
                if (!Mp4Length(bytes, out len)) return "VideoPlayer cannot play url " + m_Url + ": not a movie.";
                length = len;
                return null;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException || e is NotSupportedException)
            {
                return "VideoPlayer cannot open url " + m_Url + ": " + e.Message;
            }
        }

        // Walks the ISO base media boxes to moov/mvhd and reads duration / timescale.
        static bool Mp4Length(byte[] b, out double seconds)
        {
            seconds = 0d;
            return Walk(b, 0, b.Length, ref seconds);
        }

        static bool Walk(byte[] b, int start, int end, ref double seconds)
        {
            int at = start;
            while (at + 8 <= end)
            {
                long size = U32(b, at);
                string type = System.Text.Encoding.ASCII.GetString(b, at + 4, 4);
                int header = 8;
                if (size == 1 && at + 16 <= end) { size = (long)((ulong)U32(b, at + 8) << 32 | U32(b, at + 12)); header = 16; }
                else if (size == 0) size = end - at;
                if (size < header || at + size > end) return false;
                if (type == "moov" && Walk(b, at + header, (int)(at + size), ref seconds)) return true;
                if (type == "mvhd")
                {
                    int p = at + header;
                    byte version = b[p];
                    if (version == 1 && p + 32 <= at + size)
                    {
                        uint scale = U32(b, p + 20);
                        ulong dur = (ulong)U32(b, p + 24) << 32 | U32(b, p + 28);
                        if (scale == 0) return false;
                        seconds = (double)dur / scale;
                        return true;
                    }
                    if (p + 20 <= at + size)
                    {
                        uint scale = U32(b, p + 12);
                        uint dur = U32(b, p + 16);
                        if (scale == 0) return false;
                        seconds = (double)dur / scale;
                        return true;
                    }
                    return false;
                }
                at += (int)size;
            }
            return false;
        }

        static uint U32(byte[] b, int i) => (uint)(b[i] << 24 | b[i + 1] << 16 | b[i + 2] << 8 | b[i + 3]);
    }
}
