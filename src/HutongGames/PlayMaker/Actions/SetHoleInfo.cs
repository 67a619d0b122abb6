/*
 * Fills FSM strings for the hole header from the selected hole's HoleInfo: a rich-text course
 * title, the par text and number, and the distance with its unit.
 */
using UnityEngine;
using UnityEngine.UI;
using HutongGames.PlayMaker;

namespace HutongGames.PlayMaker.Actions
{
    [ActionCategory("Terrain")]
    [Tooltip("골프장 이름, 선택한 홀의 파 정보, 거리 정보를 가져\u007F와 저장 ")]
    public class SetHoleInfo : FsmStateAction
    {
        public FsmGameObject Hole;
        
        public FsmString GolfCourseName;
        public FsmString ParInfo;
        public FsmString DistanceInfo;
        public FsmFloat Distance;
        public FsmInt Par;
        
        public override void OnEnter()
        {
             HoleInfo Hole_ = Hole.Value.GetComponent<HoleInfo>();

            //<b>CC name 볼드체</b><size=16>코스이름 size=16을 이런식으로 적어줌</>
            GolfCourseName.Value = "<b>" + Hole_.CCName + "</b> <size=18>" + Hole_.courseName + "</size>";
            
            ParInfo.Value = Hole_.HoleInfoText;
            Par.Value = Hole_.Par;

            //! yard meter setting
            string temp = "";
            // Distance is converted from metres to yards in place when the saved Metric preference
            // is Yard, so the FSM variable keeps the yard value afterwards. Example: 150 shows as
            // 164.0 yds.
            if (PlayerPrefs.GetString("Metric") == "Yard")
            {
                temp = "yds";
                Distance.Value *= 1.093613f;
            }
            else
            {
                temp = "m";
            }
            DistanceInfo.Value = Distance.Value.ToString("N1") + " " + temp;


            Finish();
        }
    }
}
