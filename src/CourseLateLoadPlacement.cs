using System.Collections;
using System.Collections.Generic;
using HutongGames.PlayMaker;
using UnityEngine;

/// <summary>
/// A course whose map comes late (downloaded or copied first) would show the avatar standing in the
/// empty world: the avatar is hidden while the map is fetched, and once it is loaded the play spot
/// (Environment/FieldPlay) is put on the current hole's tee as soon as the placed map has it, and the
/// avatar is shown again. A failed load only shows the avatar.
/// </summary>
public static class CourseLateLoadPlacement
{
    private const string AVATAR = "GolfManager/PlayerClub/UMA";
    private const string FIELD_PLAY = "Environment/FieldPlay";
    private const float PLACE_WAIT = 10f;

    private static readonly List<Renderer> _hidden = new List<Renderer>();
    private static Runner _runner;

    private class Runner : MonoBehaviour { }

    public static void HideAvatar()
    {
        GameObject avatar = GameObject.Find(AVATAR);
        if (avatar == null) return;
        foreach (Renderer r in avatar.GetComponentsInChildren<Renderer>(true))
        {
            if (r == null || !r.enabled) continue;
            r.enabled = false;
            _hidden.Add(r);
        }
    }

    public static void ShowAvatar()
    {
        foreach (Renderer r in _hidden)
        {
            if (r != null) r.enabled = true;
        }
        _hidden.Clear();
    }

    public static void PlaceAtTeeAfterLoad()
    {
        if (_runner == null)
        {
            GameObject go = new GameObject("CourseLateLoadPlacement");
            Object.DontDestroyOnLoad(go);
            _runner = go.AddComponent<Runner>();
        }
        _runner.StopAllCoroutines();
        _runner.StartCoroutine(PlaceWhenReady());
    }

    private static IEnumerator PlaceWhenReady()
    {
        float until = Time.realtimeSinceStartup + PLACE_WAIT;
        Transform tee = null;
        while (tee == null && Time.realtimeSinceStartup < until)
        {
            tee = FindTee();
            if (tee == null) yield return null;
        }
        GameObject fieldPlay = GameObject.Find(FIELD_PLAY);
        if (tee != null && fieldPlay != null)
        {
            fieldPlay.transform.position = tee.position;
        }
        ShowAvatar();
    }

    /// <summary>TEE1 (or the first TEE*) of HOLE{CurrentHoleNumber} of the placed map.</summary>
    private static Transform FindTee()
    {
        GameObject map = GameObject.Find("Environment/MapPrefab(Clone)");
        if (map == null) map = GameObject.Find("MapPrefab(Clone)");
        if (map == null) return null;
        int holeNo = 1;
        if (PlayMakerGlobals.Instance != null)
        {
            FsmInt n = PlayMakerGlobals.Instance.Variables.FindFsmInt("CurrentHoleNumber");
            if (n != null && n.Value > 0) holeNo = n.Value;
        }
        Transform hole = map.transform.Find("HOLE" + holeNo);
        if (hole == null) return null;
        Transform tee = hole.Find("TEE1");
        if (tee != null) return tee;
        for (int i = 0; i < hole.childCount; i++)
        {
            if (hole.GetChild(i).name.StartsWith("TEE")) return hole.GetChild(i);
        }
        return null;
    }
}
