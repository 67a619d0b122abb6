using System.Collections;
using System.Collections.Generic;
using HutongGames.PlayMaker;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

// 전화번호 인증 요청 버튼을 누르면 대기 스피너를 표시한다.
//  시작 : 버튼을 누르는 순간 표시하고, 그 버튼의 PlayMaker FSM 이 검증 단계(PRECHECK) 상태에
//         머무는 동안 계속 켜 둔다.
//  종료 : FSM 이 결과 상태(STOP)로 넘어가면 닫는다. 검증 단계가 아닌 상태로 넘어가면 감시만 멈춘다.
//  안전망 : 최대 SAFETY_SEC 초까지만 감시한다.
[DefaultExecutionOrder(10000)]
public class AuthRequestSpinner : MonoBehaviour
{
    /// <summary>
    /// Both paths are resolved relative to the UIManager object, not from the scene root.
    /// </summary>
    const string STEPS = "Popup/HAVECLUBsteps/";
    const string SPINNER = STEPS + "WaitingCircle";

    static readonly string[] BUTTONS =
    {
        STEPS + "PhoneLogin/ShiftRoot/AuthRequest",      // 기존 회원의 전화번호 로그인
        STEPS + "PhoneRegister/ShiftRoot/AuthRequestBtn" // 회원가입의 전화번호 인증
    };

    // 감시 상한(초).
    const float SAFETY_SEC = 30f;

    // 검증 진행 중으로 보는 FSM 상태. 현재 상태 이름으로만 진행 여부를 판단한다.
    static readonly HashSet<string> PRECHECK = new HashSet<string>
    {
        "State", "Get text", "Check Zero", "Delete Zero", "Build PN",
        "Admin", "PhoneNumberCheck", "CheckPhoneNumber", "Check Wait", "checkLength",
        "Check Pass", "TV Check"
    };

    // 결과 상태: 넘어가는 순간 스피너를 닫는다.
    static readonly HashSet<string> STOP = new HashSet<string>
    {
        "Failed Message", "Warn2", "ADMIN2", "State 2"
    };

    /// <summary>
    /// Each hook pairs a button with the exact delegate added, so Unhook can remove that same
    /// listener.
    /// </summary>
    GameObject _spinner;
    Coroutine _installing;
    Coroutine _watching;
    readonly List<KeyValuePair<Button, UnityEngine.Events.UnityAction>> _hooks =
        new List<KeyValuePair<Button, UnityEngine.Events.UnityAction>>();

    // ---------------- 설치 ----------------

    // 씬 오브젝트가 아닌 DontDestroyOnLoad 싱글톤.
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
    static void Boot()
    {
        // Prevents a second instance if one already exists in the scene.
        if (FindFirstObjectByType<AuthRequestSpinner>() != null) return;
        GameObject go = new GameObject("AuthRequestSpinner");
        DontDestroyOnLoad(go);
        go.AddComponent<AuthRequestSpinner>();
    }

    void OnEnable() { SceneManager.sceneLoaded += OnSceneLoaded; }
    void OnDisable() { SceneManager.sceneLoaded -= OnSceneLoaded; }

    // 스피너 참조가 사라졌으면 새 씬에서 다시 설치한다.
    void Start() { BeginInstall(); }
    void OnSceneLoaded(Scene s, LoadSceneMode m)
    {
        // Reinstalls only when the spinner reference was destroyed, as it is when its scene
        // unloads.
        if (_spinner == null) BeginInstall();
    }

    void BeginInstall()
    {
        // Restarting cancels a pending retry loop so two installs never run at once.
        if (_installing != null) StopCoroutine(_installing);
        _installing = StartCoroutine(InstallWhenReady());
    }

    IEnumerator InstallWhenReady()
    {
        // Waits one frame so UIManager children created on load exist before searching.
        yield return null;
        // Retries every second in real time, so a paused timeScale does not stall installation.
        while (!Install())
            yield return new WaitForSecondsRealtime(1f); // 찾지 못하면 1초 뒤 재시도
        _installing = null;
    }

    bool Install()
    {
        GameObject ui = GameObject.Find("UIManager");
        if (ui == null) return false;

        Transform spinner = ui.transform.Find(SPINNER);
        if (spinner == null) return false;          // 아직 생성되지 않음 → 재시도

        // Removes listeners from any earlier install before adding new ones, so a button never
        // gets two.
        Unhook();
        _spinner = spinner.gameObject;

        foreach (string path in BUTTONS)
        {
            Transform bt = ui.transform.Find(path);
            Button b = bt != null ? bt.GetComponent<Button>() : null;
            if (b == null) continue;

            // 기존 리스너는 그대로 두고 리스너를 추가한다.
            // 버튼마다 그 버튼의 FSM 을 감시 대상으로 넘긴다.
            PlayMakerFSM fsm = bt.GetComponent<PlayMakerFSM>();
            UnityEngine.Events.UnityAction act = () => OnClicked(fsm);
            b.onClick.AddListener(act);
            _hooks.Add(new KeyValuePair<Button, UnityEngine.Events.UnityAction>(b, act));
        }
        // Counts as installed only if at least one button was hooked; otherwise the loop retries.
        return _hooks.Count > 0;
    }

    void Unhook()
    {
        foreach (var h in _hooks)
            if (h.Key != null) h.Key.onClick.RemoveListener(h.Value);
        _hooks.Clear();
    }

    // ---------------- 표시 / 해제 ----------------

    void OnClicked(PlayMakerFSM fsm)
    {
        if (_spinner == null) return;
        // A new click restarts the watch, so only one timeout and one FSM are tracked at a time.
        if (_watching != null) StopCoroutine(_watching);
        _watching = StartCoroutine(Watch(fsm));
    }

    IEnumerator Watch(PlayMakerFSM fsm)
    {
        // 누르는 즉시 표시.
        Show(true);
        float t0 = Time.unscaledTime;
        // The click listener may run before the FSM leaves its previous state, so the check starts
        // a frame later.
        yield return null;                          // 누르는 순간의 상태를 한 프레임 유예
        while (Time.unscaledTime - t0 < SAFETY_SEC)
        {
            string st = fsm != null ? fsm.ActiveStateName : null;
            if (st != null && STOP.Contains(st)) { Show(false); break; }  // 결과 상태 → 즉시 해제
            // A null FSM or state name stops watching but leaves the spinner on.
            if (st == null || !PRECHECK.Contains(st)) break;              // 검증 단계가 아니면 감시 종료
            Show(true);                             // 도중에 꺼져도 다시 켠다
            yield return null;
        }
        _watching = null;
    }

    void Show(bool on)
    {
        // Calls SetActive only on a real change to avoid redundant activation events.
        if (_spinner != null && _spinner.activeSelf != on) _spinner.SetActive(on);
    }

    void OnDestroy() { Unhook(); }
}
