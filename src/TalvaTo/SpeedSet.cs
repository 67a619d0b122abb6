/*
 * Shows the club head speed, or the putter speed divided by 100, taken from the SwingInfo
 * singleton. The unscaled value is stored in the SwingRecord. The displayed value is scaled by 1
 * or 0.45, depending on the global unitBool.
 */
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using UnityEngine;
using UnityEngine.UI;

namespace TalvaTo
{
    [ActionCategory("Recording")]
    public class SpeedSet : FsmStateAction
    {
        public FsmObject GeometryOBJ;
        public FsmObject CurveOBJ;
        public FsmObject RecordOBJ;
        public FsmObject SpeedTextOBJ;
        public FsmObject SwingAnalyserOBJ;
        ClubGeometry geometry_;
        SwingAnalyser analyser_;
        SwingCurve curve_;
        SwingRecord record_;
        SwingInfo info_;
        Text speedtext_;
        float speed_;
        float unit_;

        public override void OnEnter()
        {
            geometry_ = (ClubGeometry)GeometryOBJ.Value;
            curve_ = (SwingCurve)CurveOBJ.Value;
            record_ = (SwingRecord)RecordOBJ.Value;
            speedtext_ = ((GameObject)SpeedTextOBJ.Value).GetComponent<Text>();
            analyser_ = (SwingAnalyser)SwingAnalyserOBJ.Value;
            info_ = SwingInfo.instance;

            // Example: head speed 40 with unitBool false is recorded as 40 and shown as 18.0.
            if (PlayMakerGlobals.Instance.Variables.FindFsmBool("unitBool").Value)
            {
                unit_ = 1f;

            }
            else
            {
                unit_ = 0.45f;
            }



            if (curve_.IMU.Putter)
            {
                // Putter speed 250 becomes 2.5 in the record and 1.1 on screen with the 0.45
                // factor.
                speed_ = info_.PutterSpeed / 100f;
                record_.saveSpeed = speed_;
                speed_ *= unit_;
                speedtext_.text = speed_.ToString("N1");
            }
            else
            {
                speed_ = info_.HeadSpeed;
                // At 130 or more the text shows "-" and saveSpeed is not updated, so the record
                // keeps its earlier value.
                if (speed_ >= 130.0)
                {
                    speed_ = 130.0f;
                    speedtext_.text = "-";
                }
                else
                {
                    record_.saveSpeed = speed_;
                    speed_ *= unit_;
                    speedtext_.text = speed_.ToString("N1");
                }
            }

            Finish();
        }
    }
}
