/*
 * Casts the object variable to a GameObject, moves its transform to the end of its parent's
 * children, which makes UI draw it on top, and finishes.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace HutongGames.PlayMaker.Actions
{
    [ActionCategory(ActionCategory.Transform)]
    public class SetLastSibling : FsmStateAction
    {
        public override void OnEnter()
        {
            var target = (GameObject)targetProperty.Value;
            target.transform.SetAsLastSibling();
            base.Finish();
        }

        public FsmObject targetProperty;
    }
}
