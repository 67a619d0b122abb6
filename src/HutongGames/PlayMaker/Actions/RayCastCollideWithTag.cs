/*
 * Casts a ray from the shooter along a direction. It sends the hit event when the nearest object
 * struck is any GameObject carrying the given tag, and the fail event otherwise. On a miss that
 * struck something, it stores the ray's hit point. The tagged objects are looked up on each call,
 * so the check follows whichever objects carry the tag at that moment.
 */
using UnityEngine;
using UnityEngine.Events;

namespace HutongGames.PlayMaker.Actions
{
	[ActionCategory(ActionCategory.Physics)]
	[Tooltip("Check the Object Collision with RayCast with find to tag")]
    public class RayCastCollideWithTag : FsmStateAction
    {
		[Tooltip("tag for GameObject that hit")]
		[RequiredField]
		public FsmString tag;
		[Tooltip("GameObject that shoot")]
		[RequiredField]
		public FsmOwnerDefault shooter;
		[Tooltip("A vector3 direction vector")]
		public FsmVector3 direction;
        [Tooltip("A vector3 Hit Point")]
		public FsmVector3 hitPoint;

        [UIHint(UIHint.Variable)]
        [Tooltip("Event to send if the ray hits an object.")]
        public FsmEvent hitEvent;

        [UIHint(UIHint.Variable)]
        [Tooltip("Event to send if the ray not hits an object.")]
        public FsmEvent failEvent;


        public bool everyFrame;


        public override void Reset()
        {
			tag = null;
			shooter = null;
			direction = null;
            hitPoint = null;
			hitEvent = null;
			failEvent = null;
            everyFrame = false;
        }
        public override void OnEnter()
		{
			Collide();
  
            if (!everyFrame)
            {
                Finish();
            }
        }
		
		public override void OnUpdate()
        {
            Collide();
        }

        void Collide()
        {

            // This lookup runs on every call, including each frame when everyFrame is set.
            GameObject[] targets = GameObject.FindGameObjectsWithTag(tag.Value);
            GameObject shtr = Fsm.GetOwnerDefaultTarget(shooter);
            bool checkFail = false;
            RaycastHit hit = new RaycastHit();
            // The same ray is cast once per tagged object and compared with that object's
            // transform. checkFail becomes true on the first match, and the loop stops there.
            foreach (GameObject target in targets)
            {
                if (shtr != null && target!=null)
                {
                    Transform trgt = target.transform;
                    Physics.Raycast(shtr.transform.position, direction.Value, out hit);
                    if (hit.transform == trgt)
                    {
                        Fsm.Event(hitEvent);
                        checkFail = true;
                        break;
                    }
                }
            }

            // If there are no tagged objects or the shooter is null, hit keeps its default value.
            // In that case hitPoint is not written, and failEvent is still sent.
            if (!checkFail)
            {
                if(hit.transform!=null)
                    hitPoint.Value = hit.point;
                Fsm.Event(failEvent);
            }
        }

    }
}
