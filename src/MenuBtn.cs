/*
 * Caches this object's PlayMakerFSM in Start, then forces it into the Turn Off state on every
 * frame while mode is inactive.
 */
using UnityEngine;

public class MenuBtn : MonoBehaviour
{
    private PlayMakerFSM fsm;
    public GameObject mode;

    void Start()
    {
        fsm = this.gameObject.GetComponent<PlayMakerFSM>();
    }

    // Update is called once per frame
    void Update()
    {
        if(mode.activeSelf == false)
        {
            fsm.SetState("Turn Off");
        }
    }
}
