/*
 * Turns physics collision callbacks on the FSM owner into an FSM event. Awake enables only the
 * collision callback that matches the chosen type. Each Do handler forwards to the event only when
 * its kind matches that type, after storing the other GameObject and, for rigidbody collisions,
 * the relative speed. No tag or other filter is applied to the colliding object, so every
 * collision of the chosen kind fires the event.
 */
using UnityEngine;

namespace HutongGames.PlayMaker.Actions
{
	[ActionCategory(ActionCategory.Physics)]
	[Tooltip("Detect collisions without tag between the Owner of this FSM and other Game Objects that have RigidBody components.")]
    public class CollisionEventWithoutTag : FsmStateAction
    {
		[Tooltip("The type of collision to detect.")]
		public CollisionType collision;
		
		[Tooltip("Event to send if a collision is detected.")]
		public FsmEvent sendEvent;

		[UIHint(UIHint.Variable)]
		[Tooltip("Store the GameObject that collided with the Owner of this FSM.")]
		public FsmGameObject storeCollider;

		[UIHint(UIHint.Variable)]
		[Tooltip("Store the force of the collision. NOTE: Use Get Collision Info to get more info about the collision.")]
		public FsmFloat storeForce;
		
        public override void Reset()
        {
            collision = CollisionType.CollisionEnter;
            sendEvent = null;
			storeCollider = null;
			storeForce = null;
		}

		/// <summary>
		/// Without the matching Handle flag set, the FSM does not route that callback to this
		/// action. The switch reads the collision type only here, so only the callback chosen at
		/// Awake is enabled.
		/// </summary>
		public override void Awake()
		{
            switch (collision)
            {
                case CollisionType.CollisionEnter:
                    Fsm.HandleCollisionEnter = true;
                    break;
                case CollisionType.CollisionStay:
                    Fsm.HandleCollisionStay = true;
                    break;
                case CollisionType.CollisionExit:
                    Fsm.HandleCollisionExit = true;
                    break;
                case CollisionType.ControllerColliderHit:
                    Fsm.HandleControllerColliderHit = true;
                    break;
            }
        }

		/// <summary>
		/// Force is the magnitude of relativeVelocity, which is the relative speed of the two
		/// bodies. For example, a relative velocity of (3,4,0) stores 5.
		/// </summary>
		void StoreCollisionInfo(Collision collisionInfo)
		{
	        storeCollider.Value = collisionInfo.gameObject;
            storeForce.Value = collisionInfo.relativeVelocity.magnitude;
		}

		public override void DoCollisionEnter(Collision collisionInfo)
		{
            if (collision == CollisionType.CollisionEnter)
            {
                StoreCollisionInfo(collisionInfo);
                Fsm.Event(sendEvent);
            }
        }

        public override void DoCollisionStay(Collision collisionInfo)
        {
            if (collision == CollisionType.CollisionStay)
            {
                StoreCollisionInfo(collisionInfo);
                Fsm.Event(sendEvent);
            }
        }

        public override void DoCollisionExit(Collision collisionInfo)
        {
            if (collision == CollisionType.CollisionExit)
            {
                StoreCollisionInfo(collisionInfo);
                Fsm.Event(sendEvent);
            }
        }

        /// <summary>
        /// A ControllerColliderHit carries no relative velocity, so the stored force is fixed at
        /// zero on this path.
        /// </summary>
        public override void DoControllerColliderHit(ControllerColliderHit collisionInfo)
        {
            if (collision == CollisionType.ControllerColliderHit)
            {
                if(storeCollider != null) storeCollider.Value = collisionInfo.gameObject;
                storeForce.Value = (float)0;
                Fsm.Event(sendEvent);
            }
        }
		
		/// <summary>
		/// Reports a problem with the owner's physics setup in the editor, using the check in
		/// ActionHelpers.
		/// </summary>
		public override string ErrorCheck()
		{
			return ActionHelpers.CheckOwnerPhysicsSetup(Owner);
		}
	}
}
