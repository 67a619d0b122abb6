/*
 * Moves a CharacterController by one frame's worth of a chosen velocity. The velocity starts from
 * a Vector3 variable or, if that is None, from the controller's current velocity. Any axis
 * variable that is not None then replaces its component. The result is treated as local or world
 * according to space and passed to Move, scaled by the frame time.
 */
using UnityEngine;

namespace HutongGames.PlayMaker.Actions
{
	[ActionCategory(ActionCategory.Character)]
	[Tooltip("Sets the velocity of a CharacterController on a GameObject. To leave any axis unchanged, set variable to 'None'.")]
    public class SetControllerVelocity : ComponentAction<CharacterController>
	{
        [RequiredField]
		[CheckForComponent(typeof(CharacterController))]
        [Tooltip("The GameObject with the Character Controller component.")]
        public FsmOwnerDefault gameObject;

		[UIHint(UIHint.Variable)]
		[Tooltip("Set velocity using Vector3 variable and/or individual channels below.")]
        public FsmVector3 vector;

		[Tooltip("Velocity in X axis.")]
        public FsmFloat x;

		[Tooltip("Velocity in Y axis.")]
        public FsmFloat y;

		[Tooltip("Velocity in Z axis.")]
        public FsmFloat z;

		[Tooltip("You can set velocity in world or local space.")]
		public Space space;
		
        [Tooltip("Set the velocity every frame.")]
        public bool everyFrame;
		
	    private CharacterController controller
        {
			get { return cachedComponent; }
        }
		
        public override void Reset()
        {
            gameObject = null;
            vector = null;
			// UseVariable makes these start as None, so by default every axis is left unchanged.
			x = new FsmFloat { UseVariable = true };
			y = new FsmFloat { UseVariable = true };
			z = new FsmFloat { UseVariable = true };
            space = Space.Self;
            everyFrame = false;
        }
		
		public override void OnEnter()
        {
			DoSetVelocity();
			
			if (!everyFrame)
                Finish();
		}

        private void DoSetVelocity()
        {
			// Resolves the target and refreshes cachedComponent and cachedTransform. If that
			// fails, nothing is moved.
			if (!UpdateCacheAndTransform(Fsm.GetOwnerDefaultTarget(gameObject)))
            {
                return;
            }

            Vector3 v;
			if (vector.IsNone)
			{
				// In Self space the current velocity is converted to local axes, so axis overrides
				// apply along the object's own axes.
				v = space == Space.World ? 
					controller.velocity : 
					cachedTransform.InverseTransformDirection(controller.velocity);
			}
			else
			{
				v = vector.Value;
			}

            // override any axis that has been set
			if (!x.IsNone) v.x = x.Value;
			if (!y.IsNone) v.y = y.Value;
			if (!z.IsNone) v.z = z.Value;

			// Example: in Self space with no rotation, a current velocity of (2,0,0) with y set to
			// 5 gives (2,5,0). At a deltaTime of 0.02, Move receives (0.04,0.1,0).
			if (space == Space.Self)
			{
				v = cachedTransform.TransformDirection(v);
			}

			// Move takes a displacement rather than a velocity, which is why v is multiplied by
			// Time.deltaTime.
			controller.Move(v * Time.deltaTime);
        }
    }
}
