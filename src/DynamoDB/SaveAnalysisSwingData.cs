using HutongGames.PlayMaker;
using UnityEngine;

namespace DynamoDB
{
    // SwingRecord의 분석 스윙 데이터를 저장
    [ActionCategory("AWS DynamoDB")]
    public class SaveAnalysisSwingData : FsmStateAction
    {
        public FsmObject swingRecordOBJ;
        private TalvaTo.SwingRecord swingRecord_;

        public override void OnEnter()
        {
            // 타인 샷 모드이면서 가족/지인/선수 데이터이면 저장 스킵.
            if (IsOtherPlayersShot())
            {
                // Finish is still needed on the skip path, or the state would never end.
                Finish();
                return;
            }
            // The cast throws if the object is not a SwingRecord, and a null value fails on the
            // next call.
            this.swingRecord_ = (TalvaTo.SwingRecord)this.swingRecordOBJ.Value;
            this.swingRecord_.SaveAnalysisSwingData();
            Finish();
        }

        /// <summary>
        /// 현재 샷이 로그인 유저가 아닌 타인(가족/지인/선수) 데이터인지 판단.
        /// mode==1 (타인 샷) 이고 currentPlayer!=0 (가족/지인/선수) 이면 true.
        /// </summary>
        private static bool IsOtherPlayersShot()
        {
            // Missing globals or missing variables count as the player's own shot, so saving goes
            // ahead.
            var vars = PlayMakerGlobals.Instance != null ? PlayMakerGlobals.Instance.Variables : null;
            if (vars == null) return false;

            var mode = vars.FindFsmInt("mode");
            var currentPlayer = vars.FindFsmInt("currentPlayer");

            if (mode != null && mode.Value == 1 && currentPlayer != null && currentPlayer.Value != 0) return true;
            return false;
        }
    }
}
