/*
 * Collects each global PlayMaker float whose name contains yz, xz, angle or tolerance, ignoring
 * case, into a name=value string, then destroys its own GameObject after that single Start pass.
 */
using UnityEngine;
using TalvaTo;
using HutongGames.PlayMaker;

public class DebugAngleVars : MonoBehaviour
{
    void Start()
    {
        FsmVariables fsm = FsmVariables.GlobalVariables;
        string res = $"[AngleVars] ";
        
        foreach (FsmFloat v in fsm.FloatVariables)
        {
            string nameLower = v.Name.ToLower();
            if (nameLower.Contains("yz") || nameLower.Contains("xz") || nameLower.Contains("angle") || nameLower.Contains("tolerance"))
            {
                res += v.Name + "=" + v.Value.ToString() + " | ";
            }
        }

        Destroy(this.gameObject);
    }
}
