// Stand-in for PlayMaker's PlayMakerFSM component (and FsmTemplate): holds one Fsm and drives it from the engine loop.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using HutongGames.PlayMaker;

public partial class PlayMakerFSM : MonoBehaviour
{
    static readonly List<PlayMakerFSM> s_FsmList = new List<PlayMakerFSM>();
    [SerializeField] Fsm fsm;
    [SerializeField] FsmTemplate fsmTemplate;
    [EngineState] bool m_StartCalled;

    public static List<PlayMakerFSM> FsmList { get { s_FsmList.RemoveAll(f => f == null || f.gameObject == null); return s_FsmList; } }

    public Fsm Fsm { get { EnsureFsm(); return fsm; } }
    public string FsmName { get => Fsm.Name; set => Fsm.Name = value; }
    public FsmVariables FsmVariables => Fsm.Variables;
    public FsmState[] FsmStates => Fsm.States;
    public string ActiveStateName => Fsm.ActiveStateName;
    public bool Active => Fsm.Active;
    public FsmTemplate FsmTemplate => fsmTemplate;

    void EnsureFsm()
    {
        if (fsm == null) fsm = new Fsm { Owner = this };
        else if ((object)fsm.Owner != null && (object)fsm.Owner != this) fsm = new Fsm(fsm, this);   // a clone made by Instantiate
    }

    void Awake() { EnsureFsm(); fsm.Init(this); }
    void OnEnable()
    {
        if (!s_FsmList.Contains(this)) s_FsmList.Add(this);
        if (m_StartCalled && Fsm.RestartOnEnable && !Fsm.Started) Fsm.Start();
    }
    void Start() { m_StartCalled = true; if (!Fsm.Started) Fsm.Start(); }
    void Update() => fsm?.Update();
    void LateUpdate() => fsm?.LateUpdate();
    void FixedUpdate() => fsm?.FixedUpdate();
    void OnDisable()
    {
        s_FsmList.Remove(this);
        if (fsm != null && fsm.RestartOnEnable) fsm.Stop();
    }
    void OnDestroy() { s_FsmList.Remove(this); }

    void OnCollisionEnter(Collision collisionInfo) { if (fsm != null && fsm.HandleCollisionEnter) fsm.ForActiveActions(a => a.DoCollisionEnter(collisionInfo)); }
    void OnCollisionStay(Collision collisionInfo) { if (fsm != null && fsm.HandleCollisionStay) fsm.ForActiveActions(a => a.DoCollisionStay(collisionInfo)); }
    void OnCollisionExit(Collision collisionInfo) { if (fsm != null && fsm.HandleCollisionExit) fsm.ForActiveActions(a => a.DoCollisionExit(collisionInfo)); }
    void OnControllerColliderHit(ControllerColliderHit hit) { if (fsm != null && fsm.HandleControllerColliderHit) fsm.ForActiveActions(a => a.DoControllerColliderHit(hit)); }

    public void SendEvent(string eventName) { if (!string.IsNullOrEmpty(eventName)) Fsm.Event(eventName); }
    public void SetState(string stateName) => Fsm.SetState(stateName);

    public static void BroadcastEvent(string fsmEventName) { if (!string.IsNullOrEmpty(fsmEventName)) BroadcastEvent(FsmEvent.GetFsmEvent(fsmEventName)); }
    public static void BroadcastEvent(FsmEvent fsmEvent)
    {
        foreach (PlayMakerFSM f in FsmList.ToArray()) if (f != null) f.Fsm.Event(fsmEvent);
    }
    public static PlayMakerFSM FindFsmOnGameObject(GameObject go, string fsmName) =>
        go == null ? null : go.GetComponents<PlayMakerFSM>().FirstOrDefault(f => f.FsmName == fsmName);
}

public partial class FsmTemplate : ScriptableObject
{
    public string category;
    public Fsm fsm;
}
