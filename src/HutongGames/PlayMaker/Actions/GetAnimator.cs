/*
 * Reads the Animator component from a game object into an object variable, once on entry or every
 * frame when everyFrame is set; with everyFrame set, the action never finishes itself.
 */
using UnityEngine;

namespace HutongGames.PlayMaker.Actions
{
    [ActionCategory(ActionCategory.GameObject)]
    [Tooltip("Automatically Get Animator From Game Object.")]
    public class GetAnimator : FsmStateAction
    {
        [Tooltip("Save Animator in this FsmObject")]
        public FsmObject animator;
        [Tooltip("Target Object that get animator")]
        public FsmGameObject gameObject;
        [Tooltip("Repeat every frame.")]
        public bool everyFrame;

        public override void OnEnter()
        {
            Get();
            if (!everyFrame)
            {
                Finish();
            }
        }
        public override void OnUpdate()
        {
            Get();
        }

        private void Get()
        {
            // With no game object, the variable keeps its previous value; with an object that has
            // no Animator, it is set to null.
            if (gameObject.Value != null)
            {
                Animator anim = gameObject.Value.GetComponent<Animator>();
                animator.Value = anim as Object;
            }

        }
    }
}
