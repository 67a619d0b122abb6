// Stand-in for Unity's audio: AudioClip (keeps its float samples), AudioSource (play state timed by the clip's length;
// no sound is made) and AudioListener.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AudioDataLoadState { Unloaded = 0, Loading = 1, Loaded = 2, Failed = 3 }
    public enum AudioClipLoadType { DecompressOnLoad = 0, CompressedInMemory = 1, Streaming = 2 }
    public enum AudioRolloffMode { Logarithmic = 0, Linear = 1, Custom = 2 }

    public sealed partial class AudioClip : Object
    {
        float[] m_Data = new float[0];
        public delegate void PCMReaderCallback(float[] data);
        public delegate void PCMSetPositionCallback(int position);
        AudioClip() { s_Loose.Add(this); }

        public int samples { get; private set; }
        public int channels { get; private set; } = 1;
        public int frequency { get; private set; } = 44100;
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        /// <summary>
        /// Always Loaded in this stub, unlike Unity, where a clip that has not finished loading
        /// reports Unloaded or Loading; LoadAudioData and UnloadAudioData below also do no work and
        /// return true.
        /// </summary>
        public AudioDataLoadState loadState => AudioDataLoadState.Loaded;
        public AudioClipLoadType loadType => AudioClipLoadType.DecompressOnLoad;
        public bool preloadAudioData => true;
        public bool LoadAudioData() => true;
        public bool UnloadAudioData() => true;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => Create(name, lengthSamples, channels, frequency, stream, null, null);
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream, PCMReaderCallback pcmreadercallback)
            => Create(name, lengthSamples, channels, frequency, stream, pcmreadercallback, null);
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream, PCMReaderCallback pcmreadercallback, PCMSetPositionCallback pcmsetpositioncallback)
        {
            if (channels <= 0) throw new ArgumentException("Number of channels must be greater than zero.");
            if (frequency <= 0) throw new ArgumentException("Frequency must be greater than zero.");
            if (lengthSamples <= 0) throw new ArgumentException("Length must be greater than zero.");
            var c = new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, m_Data = new float[lengthSamples * channels] };
            // The stream argument is ignored: the reader callback, when given, fills the whole
            // buffer once, here at creation, whereas Unity keeps calling it as a streamed clip
            // plays.
            if (pcmreadercallback != null) { pcmsetpositioncallback?.Invoke(0); pcmreadercallback(c.m_Data); }
            return c;
        }
        // offsetSamples counts sample frames (one value per channel each), as Unity's does; the data wraps around the clip's end.
        public bool GetData(float[] data, int offsetSamples)
        {
            if (data == null || m_Data.Length == 0) return false;
            int start = offsetSamples * channels;
            for (int i = 0; i < data.Length; i++) data[i] = m_Data[(start + i) % m_Data.Length];
            return true;
        }
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null || m_Data.Length == 0) return false;
            int start = offsetSamples * channels;
            for (int i = 0; i < data.Length; i++) m_Data[(start + i) % m_Data.Length] = data[i];
            return true;
        }
    }

    public partial class AudioSource : Behaviour
    {
        [EngineState] bool m_Playing, m_Paused;
        [EngineState] float m_StartedAt, m_PausedAt, m_OneShotEnds = -1f;
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float panStereo { get; set; }
        public int priority { get; set; } = 128;
        public float dopplerLevel { get; set; } = 1f;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }
        public bool bypassEffects { get; set; }
        public bool ignoreListenerPause { get; set; }
        public bool ignoreListenerVolume { get; set; }

        static float Now => Time.unscaledTime;
        float Rate => Math.Abs(pitch) > 1e-6f ? Math.Abs(pitch) : 1e-6f;
        float Elapsed => ((m_Paused ? m_PausedAt : Now) - m_StartedAt) * Rate;
        // Playing from Play until the clip has run its length (for ever when looping) or Stop.
        public bool isPlaying
        {
            get
            {
                if (m_Paused) return false;
                if (m_OneShotEnds > Now) return true;
                return m_Playing && clip != null && (loop || Elapsed < clip.length);
            }
        }
        public float time
        {
            get => m_Playing && clip != null && clip.length > 0f ? (loop ? Elapsed % clip.length : Math.Min(Elapsed, clip.length)) : 0f;
            set => m_StartedAt = (m_Paused ? m_PausedAt : Now) - value / Rate;
        }
        public int timeSamples { get => clip != null ? (int)(time * clip.frequency) : 0; set { if (clip != null) time = (float)value / clip.frequency; } }

        public void Play() { m_Playing = true; m_Paused = false; m_StartedAt = Now; }
        /// <summary>
        /// The delay is ignored and playback starts at once, unlike Unity, which waits that many
        /// samples first.
        /// </summary>
        public void Play(ulong delay) => Play();
        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);
        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null) { Debug.LogWarning("PlayOneShot was called with a null AudioClip."); return; }
            m_OneShotEnds = Math.Max(m_OneShotEnds, Now + clip.length / Rate);
        }
        public void Stop() { m_Playing = false; m_Paused = false; m_OneShotEnds = -1f; }
        public void Pause() { if (m_Playing && !m_Paused) { m_Paused = true; m_PausedAt = Now; } }
        public void UnPause() { if (m_Paused) { m_StartedAt += Now - m_PausedAt; m_Paused = false; } }
        internal override void OnEnabledByEngine() { if (playOnAwake && clip != null && !m_Playing) Play(); }
    }

    public sealed partial class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
        public static bool pause { get; set; }
    }
}
