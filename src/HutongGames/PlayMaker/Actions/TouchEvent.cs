using UnityEngine;

namespace HutongGames.PlayMaker.Actions
{
	/// <summary>
	/// Sends events based on Touch Phases. Optionally filter by a fingerID.
	/// </summary>
	[ActionCategory(ActionCategory.Device)]
	[Tooltip("Sends events based on Touch Phases. Optionally filter by a fingerID.")]
	public class TouchEvent : FsmStateAction
	{
		[Tooltip("An optional Finger Id to filter by. For example, if you detected a Touch Began and stored the FingerId, you could look for the Ended event for that Finger Id.")]
		public FsmInt fingerId;
		[Tooltip("The phase you're interested in detecting (Began, Moved, Stationary, Ended, Cancelled).")]
		public TouchPhase touchPhase;
		[Tooltip("The event to send when the Touch Phase is detected.")]
		public FsmEvent sendEvent;
		[UIHint(UIHint.Variable)]
		[Tooltip("Store the Finger Id associated with the touch event for later use.")]
		public FsmInt storeFingerId;

		public override void Reset()
		{
			fingerId = new FsmInt { UseVariable = true };
			storeFingerId = null;
		}

		/// <summary>
		/// Checks every frame and never finishes, so it keeps listening while the state is active.
		/// </summary>
		public override void OnUpdate()
		{
			// make sure there is at least one touch on the screen
			if (Input.touchCount > 0)
			{
				// get all touches
				Touch[] touches = Input.touches;
				// loop through all the touches
				foreach (Touch touch in touches)
				{
					// A fingerId left as None, the Reset default, matches any finger.
					if (fingerId.IsNone || touch.fingerId == fingerId.Value)
					{
						// The loop does not break on a match. Each matching touch stores its id
						// and sends the event.
						if (touch.phase == touchPhase)
						{
							storeFingerId.Value = touch.fingerId;
							Fsm.Event(sendEvent);
						}
					}
				}
			}
		}
	}
}
