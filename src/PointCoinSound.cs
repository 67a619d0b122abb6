using UnityEngine;
using System.Collections;

/// <summary>
/// Scene별 fsm 배치 비용 없이 코인 획득 SFX 를 잠깐만 재생.
/// Resources/Sfx/CoinDrop.* 가 있을 때만 동작 (없으면 조용히 무시).
/// </summary>
public class PointCoinSound : MonoBehaviour
{
    /// <summary>
    /// Path is relative to a Resources folder and has no file extension.
    /// </summary>
    const string CLIP_PATH = "Sfx/CoinDrop";

    static PointCoinSound _inst;
    AudioSource _src;
    AudioClip _clip;

    public static void Play()
    {
        if (_inst == null)
        {
            var go = new GameObject("PointCoinSound");
            // The single instance survives scene loads, so later calls reuse the same AudioSource
            // and cached clip.
            DontDestroyOnLoad(go);
            _inst = go.AddComponent<PointCoinSound>();
        }
        _inst.PlayOnce();
    }

    void PlayOnce()
    {
        // A missing clip is looked up again on every call, since _clip stays null.
        if (_clip == null) _clip = Resources.Load<AudioClip>(CLIP_PATH);
        if (_clip == null) return;
        if (_src == null)
        {
            _src = gameObject.AddComponent<AudioSource>();
            _src.playOnAwake = false;
            // Zero spatial blend plays the sound as 2D, so camera position does not change its
            // volume.
            _src.spatialBlend = 0f;
        }
        // The temporary listener lasts the clip length plus 0.1 seconds so the tail of the sound
        // is not cut off.
        if (!HasActiveListener()) StartCoroutine(TempListener(_clip.length + 0.1f));
        _src.PlayOneShot(_clip);
    }

    // 씬 원본 AudioListener(메인 카메라)는 건드리지 않고, 없을 때만 임시 리스너를 붙인다.
    static bool HasActiveListener()
    {
        var all = FindObjectsByType<AudioListener>(FindObjectsSortMode.None);
        foreach (var l in all)
            if (l != null && l.isActiveAndEnabled) return true;
        return false;
    }

    IEnumerator TempListener(float seconds)
    {
        var l = gameObject.AddComponent<AudioListener>();
        // Realtime wait, so a paused or slowed time scale does not keep the listener alive longer.
        yield return new WaitForSecondsRealtime(seconds);
        if (l != null) Destroy(l);
    }
}
