/*
 * Destroys the target object, or the owner by default, when the state is entered, then finishes; a
 * null target is skipped.
 */
using UnityEngine;

namespace HutongGames.PlayMaker.Actions
{
    [ActionCategory(ActionCategory.GameObject)]
    [Tooltip("Delete current gameobject.")]
    public class DeleteGameObject : FsmStateAction
    {
        public FsmOwnerDefault target;
        public override void Reset()
        {
            target = null;
        }

        public override void OnEnter()
        {
            DoDelete();
            Finish();
        }
        private void DoDelete()
        {
            GameObject go = Fsm.GetOwnerDefaultTarget(target);
            if (go != null)
            {
                // Destruction is deferred until the end of the current frame.
                Object.Destroy(go);
            }
        }
    }
}
