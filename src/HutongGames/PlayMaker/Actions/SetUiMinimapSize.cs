/*
 * Points the minimap camera at either the whole-hole map or the green map of the current hole.
 * Both come from the hole's Minimap child, whose first child is the hole map and second the green
 * map. The chosen one is activated, the other hidden, and the camera is placed 50 units above it
 * looking straight down. Putting selects the green view, with a much smaller orthographic size and
 * marker scale.
 */
using UnityEngine;
using UnityEngine.UI;
using HutongGames.PlayMaker;

namespace HutongGames.PlayMaker.Actions
{
    [ActionCategory("Terrain")]
    [Tooltip("미니맵 크기 설정")]
    public class SetUiMinimapSize : FsmStateAction
    {
        public FsmGameObject CurrentHole;
        
        public FsmGameObject Camera;
        public FsmGameObject HoleImage;
        public FsmGameObject BallImage;


        public FsmGameObject CurrentMinimap;
        public FsmGameObject CurrentGreen;

        //false면 미니맵 설정 true면 green minimap 설정
        public FsmBool Putting;
        Transform MinimapPoint;

        Transform Camera_;

        public override void OnEnter()
        {
            if (!Putting.Value)
            {
                // Requires a child named Minimap with at least two children, in hole-map then
                // green-map order.
                MinimapPoint = CurrentHole.Value.transform.Find("Minimap");

                CurrentMinimap.Value = MinimapPoint.GetChild(0).gameObject;
                CurrentGreen.Value = MinimapPoint.GetChild(1).gameObject;
                CurrentMinimap.Value.gameObject.SetActive(true);
                CurrentGreen.Value.gameObject.SetActive(false);

                Vector3 temp = CurrentMinimap.Value.transform.position;
                temp.y += 50;

                Camera_ = Camera.Value.transform;
                Camera_.position = temp;
                // Pitch 90 looks straight down; yaw follows the map, and roll is the map's z minus
                // 90 here but plus 180 in the green view.
                Camera_.rotation = Quaternion.Euler(90, CurrentMinimap.Value.transform.rotation.eulerAngles.y, CurrentMinimap.Value.transform.rotation.eulerAngles.z - 90);
                // Size 200 with marker scale 35 here, against 30 and 5 in the green view, gives a
                // similar marker-to-view ratio in both modes.
                Camera_.GetComponent<Camera>().orthographicSize = 200f;

                BallImage.Value.transform.localScale = new Vector3(35, 1, 35);
                HoleImage.Value.transform.localScale = new Vector3(35, 1, 35);
            }
            else
            {
                MinimapPoint = CurrentHole.Value.transform.Find("Minimap");

                CurrentMinimap.Value = MinimapPoint.GetChild(0).gameObject;
                CurrentGreen.Value = MinimapPoint.GetChild(1).gameObject;

                CurrentMinimap.Value.gameObject.SetActive(false);
                CurrentGreen.Value.gameObject.SetActive(true);

                Vector3 temp = CurrentGreen.Value.transform.position;
                temp.y += 50;

                Camera_ = Camera.Value.transform;
                Camera_.position = temp;
                Camera_.rotation = Quaternion.Euler(90, CurrentGreen.Value.transform.rotation.eulerAngles.y, CurrentGreen.Value.transform.eulerAngles.z + 180);
                Camera_.GetComponent<Camera>().orthographicSize = 30f;

                BallImage.Value.transform.localScale = new Vector3(5, 1, 5);
                HoleImage.Value.transform.localScale = new Vector3(5, 1, 5);
            }

            
            Finish();
        }
    }
}
