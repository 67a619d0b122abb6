using HutongGames.PlayMaker;
using UnityEngine;

public class PlayMakerKeyEventProxy : MonoBehaviour
{
    private PlayMakerFSM _fsm;

    private FsmEventTarget _fsmEventTarget;

    public string eventName;

    [SerializeField]
    private KeyCode key;

    [SerializeField]
    private float delay;

    [SerializeField]
    private bool instantStart;

    private float remainedDelay;

    void Start()
    {
        // Sends to the first PlayMakerFSM found in the scene, not necessarily one on this object.
        _fsm = FindObjectOfType<PlayMakerFSM>();
        if(_fsm == null)
        {
            _fsm = gameObject.AddComponent<PlayMakerFSM>();
        }

        _fsmEventTarget = new FsmEventTarget {
            target = FsmEventTarget.EventTarget.FSMComponent,
            fsmComponent = _fsm,
            excludeSelf = new FsmBool() { Value = false }
        };

        if(instantStart)
        {
            remainedDelay = delay;
        }
    }

    void Update()
    {
        // With instantStart the first press fires at once. Otherwise a press fires once delay has
        // passed since the start or since the last event.
        if(Input.GetKeyDown(key) && delay <= remainedDelay)
        {
            _fsm.Fsm.Event(_fsmEventTarget, eventName);
            remainedDelay = 0;
        }
        else
        {
            remainedDelay += Time.deltaTime;
        }
    }
}
