/*
 * Scans BirdsEyeViewManager.instance.noticePoint for the nearest bunker and hazard markers that
 * the camera sees in the middle of the view, and stores their horizontal distances from the ball.
 * Markers are told apart only by whether their name contains "Bunker" or "Hazard"; any other
 * marker is ignored. When no marker of a kind qualifies, its output stays at 9999.
 */
using HutongGames.PlayMaker;

using UnityEngine;

namespace HutongGames.PlayMaker.Actions
{
    [ActionCategory("Terrain")]
    [Tooltip("메인 카메라에서 장해물 확인")]
    public class GetNoticePoint : FsmStateAction
	{
		[RequiredField]
		[CheckForComponent(typeof(Camera))]
		[Tooltip("The Game Object with the Camera component.")]
		public FsmGameObject cameraObject;

		[RequiredField, Tooltip("Ball GameObject.")]
        public FsmGameObject ball;

        [RequiredField, UIHint(UIHint.Variable), Tooltip("Store the distance in a float variable.")]
        public FsmFloat bunkerDistance;

        [RequiredField, UIHint(UIHint.Variable), Tooltip("Store the distance in a float variable.")]
        public FsmFloat hazardDistance;
        

        public override void Reset()
		{
			cameraObject = null;
            ball = null;
            bunkerDistance = null;
            hazardDistance = null;
		}

		public override void OnEnter()
		{
            float hazardDist = 9999.0f;
            float bunkerDist = 9999.0f;

            for( int i=0; i< BirdsEyeViewManager.instance.noticePoint.Length; ++i )
            {
                Camera maincamera = cameraObject.Value.GetComponent<Camera>();
                var data = BirdsEyeViewManager.instance.noticePoint[i];

                // Viewport x from 0.25 to 0.75 is the central half of the view horizontally, and z
                // above 0 means the point is in front of the camera; vertical position is not
                // checked.
                Vector3 pos = maincamera.WorldToViewportPoint(data.transform.position);
                if( !(pos.x >= 0.25f && pos.x <= 0.75f && pos.z > 0.0f) )
                {
                    continue;
                }

                // Checked first, so a name containing both words counts as a bunker.
                if( data.name.Contains("Bunker") )
                {
                    Vector3 vector = data.transform.position - ball.Value.transform.position;
                    // Height is dropped so the distance is measured across the ground.
                    vector.y = 0;
                    if ( vector.magnitude < bunkerDist )
                    {
                        bunkerDist = vector.magnitude;
                    }
                }
                else if( data.name.Contains("Hazard") )
                {
                    Vector3 vector = data.transform.position - ball.Value.transform.position;
                    vector.y = 0;
                    if( vector.magnitude < hazardDist )
                    {
                        hazardDist = vector.magnitude;
                    }
                }
            }

            bunkerDistance.Value = bunkerDist;
            hazardDistance.Value = hazardDist;

            Finish();
        }
    }
}
