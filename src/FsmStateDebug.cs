/*
 * Shows the active state name of a PlayMaker FSM in the Text component on the same object,
 * refreshed each frame in Update. Any exception there, such as from an unassigned FSM, is
 * swallowed.
 */
using HutongGames.PlayMaker;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

public class FsmStateDebug : MonoBehaviour
{
    public PlayMakerFSM DebugFSM;

    Text updateText;

    void Start()
    {
        this.updateText = base.gameObject.GetComponent<Text>();
    }

    public void Update()
    {
        try
        {
            this.updateText.text = DebugFSM.ActiveStateName;
        }
        catch
        {
        }
    }

    public IEnumerator UpdateStateName()
    {
        while (true)
        {
            yield return null;
            this.updateText.text = DebugFSM.ActiveStateName;
        }
    }
}
