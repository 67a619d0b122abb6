/*
 * Casts one ray from the shooter's position along a direction and turns the result into a hit or
 * fail event. With no target set, hitting anything counts as a hit. With a target set, only a ray
 * whose nearest hit is that target's transform counts. On a miss that struck some other object not
 * tagged Wall, the hit point is also stored. The check runs once on entry and, when everyFrame is
 * set, again on each update.
 */
using UnityEngine;
using UnityEngine.Events;

namespace HutongGames.PlayMaker.Actions
{
	[ActionCategory(ActionCategory.Physics)]
	[Tooltip("Check the Object Collision with RayCast.")]
    public class RayCastCollide : FsmStateAction
    {
		[Tooltip("GameObject that hit")]
		public FsmOwnerDefault target;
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
		
		/// <summary>
		/// Physics.Raycast is called without a distance, so the ray has no length limit and reports
		/// only the nearest collider. Its bool result is ignored. A miss is detected instead by
		/// hit.transform being null in the default RaycastHit. If the shooter resolves to null, or
		/// in the target branch either object does, no event is sent.
		/// </summary>
		void Collide ()
		{
            
                //Set default target. no target. Just Check with shooter and direction
                if (target.GameObject.IsNone)
                {
                    GameObject shtr = Fsm.GetOwnerDefaultTarget(shooter);
                    if (shtr != null)
                    {
                        RaycastHit hit;
                        Physics.Raycast(shtr.transform.position, direction.Value, out hit);
                        if (hit.transform != null)
                        {
                            Fsm.Event(hitEvent);
                        }
                        else
                        {
                            Fsm.Event(failEvent);
                        }
                    }

                }

                //Check with target
                else
                {
                    GameObject tg = Fsm.GetOwnerDefaultTarget(target);
                    GameObject shtr = Fsm.GetOwnerDefaultTarget(shooter);
                    if (shtr != null && tg != null)
                    {
                        Transform trgt = tg.transform;
                        RaycastHit hit;
                        Physics.Raycast(shtr.transform.position, direction.Value, out hit);
                        // Only an exact transform match counts as a hit. Any other object in the
                        // way sends the fail event.
                        if (hit.transform == trgt )
                        {
                            Fsm.Event(hitEvent);
                        }
                        else
                        {
                            if (hit.transform != null)
                            {
                                // For example, aiming at an enemy but hitting a crate tagged Box
                                // stores the crate's hit point and sends failEvent. Hitting an
                                // object tagged Wall leaves hitPoint unchanged and still sends
                                // failEvent.
                                if (hit.transform.tag.CompareTo("Wall") != 0)
                                {
                                    hitPoint.Value = hit.point;
                                }
                            }
                            Fsm.Event(failEvent);

                                
                                
                        }
                    }
                }
        }
    }
}
