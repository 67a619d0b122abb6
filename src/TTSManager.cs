/*
 * Plays prerecorded voice clips for known sentences instead of synthesizing speech. A JSON index
 * under Resources maps each sentence to a clip path, and that map is built once into a static
 * dictionary shared by every instance. Speak normalizes the whitespace of the requested text,
 * looks it up, loads the clip and plays it on the single AudioSource held by this component.
 * InitializeTTS, Speak and IsBootedUp each run the Ensure helpers, so they work in any order, even
 * before Start. The rate, pitch, download and engine methods do nothing beyond returning fixed
 * values.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

// 음성 낭독.
//
// 문장마다 AudioClip 이 있으니 그걸 틀어 준다.
public class TTSManager : MonoBehaviour
{
    // Resources/CoachVoice 아래에 있다
    private const string RESOURCE_ROOT = "CoachVoice";
    /// <summary>
    /// Loaded with Resources.Load, so the path is relative to a Resources folder and has no file
    /// extension.
    /// </summary>
    private const string INDEX_PATH = "CoachVoice/index";

    [Tooltip("낭독 음량")]
    public float volume = 1f;

    /// <summary>
    /// When true, a sentence that arrives while a clip is still playing is dropped rather than
    /// queued.
    /// </summary>
    [Tooltip("이미 재생 중이면 새 문장을 무시한다 (기존 안드로이드 동작과 같음)")]
    public bool skipWhileSpeaking = true;

    [Tooltip("Speak 호출을 전부 콘솔에 남긴다. 어느 문장이 어느 클립으로 갔는지 추적용")]
    public bool verboseLog = true;

    private string currentLocale = "ko";

    // 인덱스에서 왔다. 문장 -> Resources 경로
    private static Dictionary<string, string> clipPathByText;
    /// <summary>
    /// Found or created lazily by EnsureSource. StopSpeaking and IsUttering treat a null source as
    /// not speaking.
    /// </summary>
    private AudioSource source;

    /// <summary>
    /// JsonUtility fills these public fields by name, so the JSON keys must be lang, key and text.
    /// The lang and key values become the folder and file name of the clip path.
    /// </summary>
    [Serializable]
    private class IndexEntry {
        public string lang; public string key; public string text;
    }
    /// <summary>
    /// The index root must be an object holding a clips array, because JsonUtility cannot read a
    /// bare top-level array.
    /// </summary>
    [Serializable]
    private class IndexFile {
        public IndexEntry[] clips;
    }
    /// <summary>
    /// Runs the same setup that Speak repeats, so a call made before Start still works.
    /// </summary>
    public void Start(){
         InitializeTTS();
    }

    public void InitializeTTS(){
        EnsureSource();
        EnsureIndex();
    }

    /// <summary>
    /// An AudioSource already on the GameObject is reused before a new one is added. Only the four
    /// properties set below are overwritten.
    /// </summary>
    private void EnsureSource(){
        if (source != null) return;
        source = GetComponent<AudioSource>();
        if (source == null) source = gameObject.AddComponent<AudioSource>();
        source.playOnAwake = false;
        source.loop = false;
        // 3D 로 두면 거리 감쇠가 적용돼 음성이 작아진다.
        source.spatialBlend = 0f;        // 2D 로 전환
        source.volume = volume;
    }

    // 인덱스를 한 번만 읽는다
    // 문장이 같은 레코드가 둘이면 먼저 읽힌 쪽이 남는다.
    private static void EnsureIndex()
    {
        // The dictionary is created before anything is loaded. A missing or unreadable index
        // therefore leaves it empty rather than null, it is not retried on later calls, and
        // IsBootedUp reports false.
        if (clipPathByText != null) return;

        clipPathByText = new Dictionary<string, string>();

        TextAsset asset = Resources.Load<TextAsset>(INDEX_PATH);
        if (asset == null)
        {
            return;
        }

        // A file without a clips array leaves index.clips null, which is handled like a missing
        // file.
        IndexFile index = JsonUtility.FromJson<IndexFile>(asset.text);
        if (index == null || index.clips == null)
        {
            return;
        }

        foreach (var e in index.clips)
        {
            if (e == null || string.IsNullOrEmpty(e.text)) continue;

            // Keys are normalized the same way as Speak input, so "Nice  shot " in the index
            // matches a request for "Nice shot".
            string key = Normalize(e.text);
            if (key.Length == 0) continue;

            // With lang "ko" and key "greet01", the stored path is CoachVoice/ko/greet01.
            if (!clipPathByText.ContainsKey(key))
                clipPathByText[key] = $"{RESOURCE_ROOT}/{e.lang}/{e.key}";
        }
    }

    // 연속된 공백을 하나로 줄이고 앞뒤 공백을 없앤다.
    private static string Normalize(string s)
    {
        // pendingSpace is set only once sb holds text, so leading whitespace is dropped. Trailing
        // whitespace sets it but is never flushed. Example: "\t Hi \n there  " gives "Hi there".
        if (string.IsNullOrEmpty(s)) return string.Empty;

        var sb = new StringBuilder(s.Length);
        bool pendingSpace = false;
        foreach (char c in s)
        {
            // Only these five characters count as whitespace. Any other space character is kept
            // as-is and changes the key.
            if (c == ' ' || c == '\t' || c == '\r' || c == '\n' || c == '\u00A0')
            {
                if (sb.Length > 0) pendingSpace = true;
                continue;
            }
            if (pendingSpace) { sb.Append(' '); pendingSpace = false; }
            sb.Append(c);
        }
        return sb.ToString();
    }

    public void Speak(string sentence)
    {
        if (string.IsNullOrEmpty(sentence))
        {
            return;
        }

        EnsureSource();
        EnsureIndex();

        // EnsureSource has run by now, so source is not null here.
        if (skipWhileSpeaking && source.isPlaying)
        {
            return;
        }

        string key = Normalize(sentence);
        // Lookup is exact and case-sensitive after normalization. Unknown sentences end the call
        // without sound.
        if (!clipPathByText.TryGetValue(key, out string path))
        {
            return;
        }

        // The clip is loaded on every Speak. Resources.Load returns null when no asset exists at
        // the path.
        AudioClip clip = Resources.Load<AudioClip>(path);
        if (clip == null)
        {
            return;
        }

        // Volume is reapplied for each sentence, so a change to the field takes effect from the
        // next Speak, not during the current clip.
        source.volume = volume;
        source.clip = clip;
        source.Play();
    }

    public void StopSpeaking()
    {
        if (source != null && source.isPlaying)
            source.Stop();
    }

    public bool IsUttering()
    {
        return source != null && source.isPlaying;
    }

    /// <summary>
    /// Loads the index if needed. The result is true only when at least one sentence was indexed.
    /// </summary>
    public bool IsBootedUp()
    {
        EnsureIndex();
        return clipPathByText != null && clipPathByText.Count > 0;
    }

    // 언어 전환
    public void SetKorean()   { SetLocale("ko", "", ""); }
    public void SetEnglish()  { SetLocale("en", "", ""); }
    public void SetJapanese() { SetLocale("ja", "", ""); }

    /// <summary>
    /// A null or empty locale keeps the current value. The script and region arguments are not
    /// read.
    /// </summary>
    public bool SetLocale(string locale, string script = "", string region = "")
    {
        currentLocale = string.IsNullOrEmpty(locale) ? currentLocale : locale;
        return true;  // 3개 언어 클립 전부를 들고 있으니 항상 된다
    }

    public string GetLocale() { return currentLocale; }

    public void SetSpeechRate(float value) { }
    public void SetPitch(float value) { }
    public void DownloadTTSData() { }
    public void StopTTS() { StopSpeaking(); }
    /// <summary>
    /// Returns the index state whatever locale is passed.
    /// </summary>
    public bool GetLanguageAvailability(string locale) { return IsBootedUp(); }
    public bool SetEngineByPackageName(string packagename) { return true; }

    public string[] GetAvailableLocales() { return new[] { "ko", "en", "ja" }; }
}
