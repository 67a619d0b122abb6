/*
 * PlayMaker action that calls Finish on entry and does nothing else.
 */
using HutongGames.PlayMaker;

namespace DynamoDB
{
    [ActionCategory("AWS DynamoDB")]
    public class test2 : FsmStateAction
    {
        public override void OnEnter()
        {
            Finish();
        }

    }
}
