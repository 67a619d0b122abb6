/*
 * PlayMaker action listed under AWS DynamoDB; entering it just finishes the action immediately.
 */
using HutongGames.PlayMaker;


namespace DynamoDB
{
    // DynamoDB 업로드
    [ActionCategory("AWS DynamoDB")]
    [Tooltip("upload data")]
    public class UploadData : FsmStateAction
    {
        public override void OnEnter()
        {
            Finish();
        }

    }
}
