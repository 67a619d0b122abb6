/*
 * Forwards the inspector-set event name to the referenced PlayMaker FSM whenever EventSend is
 * called.
 */
using UnityEngine;

public class AnimationSendEvent_FSM : MonoBehaviour
{
    public PlayMakerFSM fsm;
    public string eventName;

    public void EventSend()
    {
       fsm.SendEvent(eventName);
    }
}
