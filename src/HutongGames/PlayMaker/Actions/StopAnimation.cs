/*
 * Stops animations on the FSM's owner or a chosen object and finishes in the same frame. It stops
 * every playing clip when animName is empty, and only the named clip otherwise.
 */
using HutongGames.PlayMaker;
using UnityEngine;

namespace HutongGames.PlayMaker.Actions
{
    [ActionCategory(ActionCategory.Animation)]
    [Tooltip("Stops all playing Animations on a Game Object. Optionally, specify a single Animation to Stop.")]
    public class StopAnimation : BaseAnimationAction
    {
        [RequiredField]
        [CheckForComponent(typeof(Animation))]
        [Tooltip("The Game Object playing the animation.")]
        public FsmOwnerDefault gameObject;

        [Tooltip("The name of the animation to stop. Leave empty to stop all playing animations.")]
        [UIHint(UIHint.Animation)]
        public FsmString animName;

        public override void Reset()
        {
            gameObject = null;
            animName = null;
        }

        public override void OnEnter()
        {
            DoStopAnimation();

            Finish();
        }

        void DoStopAnimation()
        {
            var go = Fsm.GetOwnerDefaultTarget(gameObject);
            // When UpdateCache reports false for the target, the method returns without stopping
            // anything; OnEnter still finishes.
            if (!UpdateCache(go))
            {
                return;
            }

            // A null or empty name selects the overload that stops all clips.
            if (FsmString.IsNullOrEmpty(animName))
            {
                animation.Stop();
            }
            else
            {
                animation.Stop(animName.Value);
            }
        }
    }
}
