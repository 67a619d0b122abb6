// Stand-in for PlayMaker's uGUI add-on PlayMakerUGuiComponentProxy: a Button's click becomes an FSM event.
using System;
using UnityEngine;
using UnityEngine.UI;
using HutongGames.PlayMaker;

public partial class PlayMakerUGuiComponentProxy : MonoBehaviour
{
    public enum ActionType { SendFsmEvent }
    public enum PlayMakerProxyEventTarget { Owner, GameObject, BroadCastAll, FsmComponent }

    [Serializable]
    public struct FsmEventSetup
    {
        public PlayMakerProxyEventTarget target;
        public GameObject gameObject;
        public PlayMakerFSM fsmComponent;
        public string customEventName;
        public string builtInEventName;
    }

    public bool debug;
    public ActionType action;
    public Component UiTarget;
    public FsmEventSetup fsmEventSetup;

    /// <summary>
    /// This stub hooks only a Button's onClick and only sends events, whereas the real proxy also
    /// listens to controls such as Toggle, Slider and InputField and can set FSM variables instead.
    /// </summary>
    void Start()
    {
        if (UiTarget == null) UiTarget = GetComponent<Button>();
        Button button = UiTarget != null ? UiTarget.GetComponent<Button>() : null;
        if (button != null) button.onClick.AddListener(OnClick);
    }

    protected void OnClick()
    {
        if (debug) Debug.Log("PlayMakerUGuiComponentProxy on " + name + ": OnClick");
        if (action == ActionType.SendFsmEvent) FirePlayMakerEvent("UGUI / ON CLICK");
    }

    void FirePlayMakerEvent(string builtIn)
    {
        string eventName = !string.IsNullOrEmpty(fsmEventSetup.customEventName) ? fsmEventSetup.customEventName
                         : !string.IsNullOrEmpty(fsmEventSetup.builtInEventName) ? fsmEventSetup.builtInEventName : builtIn;
        FsmEvent fsmEvent = FsmEvent.GetFsmEvent(eventName);
        switch (fsmEventSetup.target)
        {
            case PlayMakerProxyEventTarget.Owner: SendToGameObject(gameObject, fsmEvent); break;
            case PlayMakerProxyEventTarget.GameObject: SendToGameObject(fsmEventSetup.gameObject, fsmEvent); break;
            case PlayMakerProxyEventTarget.BroadCastAll: PlayMakerFSM.BroadcastEvent(fsmEvent); break;
            case PlayMakerProxyEventTarget.FsmComponent: if (fsmEventSetup.fsmComponent != null) fsmEventSetup.fsmComponent.Fsm.Event(fsmEvent); break;
        }
    }

    static void SendToGameObject(GameObject go, FsmEvent fsmEvent)
    {
        if (go == null) return;
        foreach (PlayMakerFSM f in go.GetComponents<PlayMakerFSM>()) f.Fsm.Event(fsmEvent);
    }
}
