/*
 * Probes the Ground layer by casting rows of downward rays and classifying each hit with
 * DragTable.GetMainTexture. It records the nearest bunker and hazard hits, measured horizontally
 * from FiledPoint. The loop stops as soon as both kinds have been found or after 250 passes, and
 * 9999 means none was found.
 */
using HutongGames.PlayMaker;

using UnityEngine;

namespace HutongGames.PlayMaker.Actions
{
	[ActionCategory("Terrain")]
	[Tooltip("real CC HazardCheck Check ")]
	public class HazardCheck : FsmStateAction
    {
        public FsmGameObject Checker;
        public FsmGameObject FiledPoint;
		public FsmGameObject Left;
		public FsmGameObject Right;
        public FsmFloat bunkerDistance;
        public FsmFloat hazardDistance;
        public FsmEvent DetectedOBEvent;
        public FsmEvent FinishEvent;
        public override void OnEnter()
        {
			RaycastHit hit;

			bool bunkerCheck = false;
			bool hazardCheck = false;

			Vector3 direction = Vector3.zero;
			float minimum_bunkerDist= 9999.0f;
			float minimum_hazardDist = 9999.0f;


			bunkerDistance.Value = 9999.0f;
			hazardDistance.Value = 9999.0f;

			LayerMask layerMask = 1 << LayerMask.NameToLayer("Ground");

			string materialName = "";
			float angle = 0;

			// The step between samples is a fifth of the horizontal offset from Left to Checker.
			// With ten samples the row reaches 1.8 times that offset: an offset of 10 units gives
			// samples at 0, 2, ... 18 units from Left.
			Vector3 direction2 = (Checker.Value.transform.position - Left.Value.transform.position) * 0.2f;
			direction2.y = 0.0f;


			while ( angle < 250 )
			{
				for(int i=0; i<10; i++)
				{
					// Each ray starts at a sample point and travels down up to 2000 units, hitting
					// only the Ground layer.
					if (Physics.Raycast(Left.Value.transform.position + (direction2 * i), Vector3.down, out hit, 2000f, layerMask))
					{
						materialName = DragTable.GetMainTexture(hit.point);

						if (materialName == "Bunker")
						{
							direction = hit.point - FiledPoint.Value.transform.position;
							direction.y = 0.0f;

							if (direction.magnitude < minimum_bunkerDist)
							{
								minimum_bunkerDist = direction.magnitude;
								bunkerCheck = true;
							}
						}
						else if (materialName == "Hazard")
						{
							direction = hit.point - FiledPoint.Value.transform.position;
							direction.y = 0.0f;

							if (direction.magnitude < minimum_hazardDist)
							{
								minimum_hazardDist = direction.magnitude;
								hazardCheck = true;
							}
						}
					}
				}

				bunkerDistance.Value = minimum_bunkerDist;
				hazardDistance.Value = minimum_hazardDist;

				if (bunkerCheck && hazardCheck)
				{
					Fsm.Event(FinishEvent);
					Finish();
					return;
				}


				angle += 1.0f;

				
				if(angle >= 300)
				{
					Fsm.Event(FinishEvent);
					Finish();
				}

				// Each pass moves Checker one unit along local z.
				Checker.Value.transform.localPosition = Checker.Value.transform.localPosition + Vector3.forward;
			}

			Fsm.Event(FinishEvent);
			
			Finish();
		}
	}
}
