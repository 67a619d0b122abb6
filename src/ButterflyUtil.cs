using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// 나비 FBX 프리팹(Resources/Butterfly/Butterfly, FRAME 애니 Loop 박힘) 스폰.
/// 프리팹 재질이 원본이라 색은 건드리지 않고, 기하 조각(ruessel/다리/눈/haar)만
/// 숨겨 날개 윤곽을 드러낸다.
/// </summary>
public static class ButterflyUtil
{
    public const string PREFAB_PATH = "Butterfly/Butterfly";
    static readonly string[] HIDDEN = { "ruessel", "vorderbein", "mittelbein", "hinterbein", "auge", "haar" };

    /// <summary>
    /// stripHiddenParts: 이름이 HIDDEN으로 시작하는 조각의 Renderer를 꺼서
    /// 몸통 주변 조각 없이 날개만 보이게 한다.
    /// </summary>
    public static GameObject SpawnOne(Transform parent, float scale, bool stripHiddenParts)
    {
        // Resources.Load gives null when the prefab is missing, so callers must handle a null
        // return.
        var prefab = Resources.Load<GameObject>(PREFAB_PATH);
        if (prefab == null) return null;
        var inst = Object.Instantiate(prefab, parent);
        inst.name = "Butterfly";
        // Multiplies the prefab's own scale, so 0.5 gives half the prefab's size whatever it was
        // authored at.
        inst.transform.localScale = prefab.transform.localScale * scale;
        // 프리팹 콜라이더/그림자 정리
        foreach (var col in inst.GetComponentsInChildren<Collider>(true)) Object.DestroyImmediate(col);
        if (stripHiddenParts) StripHidden(inst);
        foreach (var r in inst.GetComponentsInChildren<Renderer>(true))
        {
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
        }
        // 클립 있으면 개체마다 속도/시작 위상 지터 — 날갯짓이 서로 맞물리지 않게.
        var anim = inst.GetComponentInChildren<Animation>(true);
        if (anim != null)
        {
            foreach (AnimationState s in anim)
            {
                s.wrapMode = WrapMode.Loop;
                // Each instance gets its own speed (0.85 to 1.2) and start time within the clip,
                // so spawned butterflies don't flap in step.
                s.speed = Random.Range(0.85f, 1.2f);
                s.time = Random.Range(0f, s.length); // 개체별 시작 위상
            }
            anim.wrapMode = WrapMode.Loop;
            anim.Play();
        }
        return inst;
    }

    static void StripHidden(GameObject inst)
    {
        var renderers = inst.GetComponentsInChildren<Renderer>(true);
        var toDestroy = new List<GameObject>();
        foreach (var r in renderers)
        {
            // Lowercased prefix match, so a part named "Auge_L" or "haar02" is hidden too.
            var n = r.gameObject.name.ToLowerInvariant();
            for (int i = 0; i < HIDDEN.Length; i++)
                if (n.StartsWith(HIDDEN[i])) { toDestroy.Add(r.gameObject); break; }
        }
        for (int i = 0; i < toDestroy.Count; i++)
        {
            // 오브젝트는 남기고 Renderer만 즉시 끈다.
            var r = toDestroy[i].GetComponent<Renderer>();
            if (r != null) r.enabled = false;
        }
    }

    /// <summary>(x,z) 위 지형/지면 y로 스냅. 레이캐스트 실패 시 fallbackY.</summary>
    public static Vector3 Ground(Vector3 p, float fallbackY)
    {
        // The ray starts 40 m above p and runs 120 m down, so it only finds ground between 40 m
        // above and 80 m below p.y.
        if (Physics.Raycast(p + Vector3.up * 40f, Vector3.down, out var hit, 120f))
            p.y = hit.point.y;
        else
            p.y = fallbackY;
        return p;
    }
}
