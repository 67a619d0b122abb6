/*
 * PlayMaker action that finishes immediately on entering its state, doing no other work.
 */
using HutongGames.PlayMaker;


namespace DynamoDB
{
    // DynamoDB init
    [ActionCategory("AWS DynamoDB")]
    [Tooltip("DynamoDB initializing")]
    public class InitDdb : FsmStateAction
    {
        public override void OnEnter()
        {
            Finish();
        }

    }
}
