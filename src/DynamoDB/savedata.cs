/*
 * Completes on state entry with no other effect, so the FSM proceeds immediately.
 */
using HutongGames.PlayMaker;


namespace DynamoDB
{
    // DynamoDB 피드백2
    [ActionCategory("AWS DynamoDB")]
    [Tooltip("setup data")]
    public class savedata : FsmStateAction
    {
        public override void OnEnter()
        {
            Finish();
        }

    }
}
