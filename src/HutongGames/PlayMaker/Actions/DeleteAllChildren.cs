/*
 * Destroys every direct child of the target object, which is the owner when the default is used,
 * and finishes at once; nothing happens when the target resolves to null.
 */
using UnityEngine;

namespace HutongGames.PlayMaker.Actions
{
    [ActionCategory("GameObject")]
    [Tooltip("Delete a all children of current gameobject.")]
    public class DeleteAllChildren : FsmStateAction
    {
        public FsmOwnerDefault target;
        public override void Reset()
        {
            target = null;
        }

        public override void OnEnter()
        {
            DoDeleteAllChildren();
            Finish();
        }
        private void DoDeleteAllChildren()
        {
            GameObject go = Fsm.GetOwnerDefaultTarget(target);
            if (go != null)
            {
                Transform parent = go.transform;
                for (int i = 0; i < parent.childCount; i++)
                {
                    // Unity defers Object.Destroy to the end of the frame, so childCount and the
                    // child indices stay stable while this loop runs.
                    Object.Destroy(parent.GetChild(i).gameObject);
                }
            }
        }
    }
}
