/*
 * Reads one recorded shot of a hole's replay, chosen by Hole and Hit, and outputs its club name
 * and speed.
 */
using UnityEngine;
using HutongGames.PlayMaker;

namespace HutongGames.PlayMaker.Actions
{
    [ActionCategory("Terrain")]
    [Tooltip("input : 홀에서 몇번째 타수 \r output :  클럽 설정 이벤트 발생, 특정 속도로 공날림")]
    public class getHoleReplayData : FsmStateAction
    {
        public FsmInt Hole;
        public FsmInt Hit;

        public FsmString clubName;
        public FsmFloat Speed;

        int hole_;

        public override void OnEnter()
        {
            hole_ = Hole.Value;
            // Hole is used directly as the list index, so it must be within the range of
            // ReplayInfoList.
            var replay = BirdsEyeViewManager.instance.ReplayInfoList[hole_];

            // Only hits 1 to 5 are stored; any other value leaves clubName and Speed as they were.
            switch (Hit.Value)
            {
                case 1:
                    clubName.Value = replay.Hit1_Club;
                    Speed.Value = replay.Hit1_Speed;
                    break;
                case 2:
                    clubName.Value = replay.Hit2_Club;
                    Speed.Value = replay.Hit2_Speed;
                    break;
                case 3:
                    clubName.Value = replay.Hit3_Club;
                    Speed.Value = replay.Hit3_Speed;
                    break;
                case 4:
                    clubName.Value = replay.Hit4_Club;
                    Speed.Value = replay.Hit4_Speed;
                    break;
                case 5:
                    clubName.Value = replay.Hit5_Club;
                    Speed.Value = replay.Hit5_Speed;
                    break;
            }

            Finish();
        }
    }
}
