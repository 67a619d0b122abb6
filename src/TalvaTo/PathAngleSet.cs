/*
 * Reads the path angle from SwingInfo, using the putter value for putters and otherwise scaling by
 * the analyser's pathParameter. It shows the angle on a rotated axis and in two texts, flipping
 * its sign for non-putter clubs when clubHand is false. The sign of the displayed value picks the
 * in-to-out or out-to-in wording. The unflipped value is stored in the SwingRecord, where
 * BallDirectionSet reads it.
 */
using UnityEngine;
using UnityEngine.UI;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;


namespace TalvaTo
{
	[ActionCategory("Recording")]
	public class PathAngleSet : FsmStateAction
	{

		public FsmObject SwingCurveOBJ;
		public FsmObject SwingRecordOBJ;
		public FsmObject SwingInfoOBJ;
		public FsmObject SwingAnlayserOBJ;
		public FsmObject AxisImageOBJ;
		public FsmObject DegreeTextOBJ;
		public FsmObject DegreeDetailTextOBJ;
		public FsmObject PathTextOBJ;
		public FsmObject DubugTextOBJ;
		public FsmObject InToOutText;
		public FsmObject OutToInText;
		public FsmObject PathCalibrationMessage;

		SwingCurve curve_;
		SwingRecord record_;
		SwingInfo swinginfo_;
		SwingAnalyser analyser_;
		 Text degree_;
		 Text degreedetailui_;
        RectTransform axis_;
		float pathangle_;
		string pathangletext_;
		string pathtring_;
        private float SaturationCorrection;


        public override void OnEnter()
        {
			swinginfo_ = (SwingInfo)SwingInfoOBJ.Value;
			curve_ = (SwingCurve)SwingCurveOBJ.Value;
			record_ = (SwingRecord)SwingRecordOBJ.Value;
			analyser_ = (SwingAnalyser)SwingAnlayserOBJ.Value;
			degree_ = ((GameObject)DegreeTextOBJ.Value).GetComponent<Text>();
			degreedetailui_ = ((GameObject)DegreeDetailTextOBJ.Value).GetComponent<Text>();
            axis_ = ((GameObject)AxisImageOBJ.Value).GetComponent<RectTransform>();
           


			if (curve_.IMU.Putter) {
				pathangle_ = swinginfo_.PutterPathAngle;
			} else {
				pathangle_ = swinginfo_.PathAngle;
				// Example: path 2 with pathParameter 1.5 becomes 3; putter values are not scaled.
				pathangle_ *= analyser_.pathParameter;
			}
			// path for Lefty sholud be reversed sign.
			bool isLefty = !curve_.clubHand && !curve_.IMU.Putter;
			AnalysisFacePathVisual.LeftyShown = isLefty;

			var displayedPathAngle = isLefty ? -pathangle_ : pathangle_;

			Vector3 axischange = axis_.localEulerAngles;
			axischange.z = displayedPathAngle;
			axis_.localEulerAngles = axischange;
			pathangletext_ = displayedPathAngle.ToString("N1");
			degree_.text = pathangletext_ + " °";
			degreedetailui_.text = pathangletext_;


			// Accepts either a Text or a GameObject carrying a Text; skipped when unassigned.
			if (DubugTextOBJ != null && DubugTextOBJ.Value != null)
			{
				// The as cast yields null for a GameObject value instead of throwing, which lets
				// the GetComponent fallback run.
				Text debugText = DubugTextOBJ.Value as Text;
				if (debugText == null && DubugTextOBJ.Value is GameObject)
					debugText = ((GameObject)DubugTextOBJ.Value).GetComponent<Text>();
				if (debugText != null)
					debugText.text = pathangle_.ToString("N3");
			}

			// Zero counts as in-to-out.
			if (displayedPathAngle >= 0)
			{
				pathtring_ = ((GameObject)InToOutText.Value).GetComponent<Text>().text;
				((GameObject)PathTextOBJ.Value).GetComponent<Text>().text = pathtring_;
			
			}else if(displayedPathAngle < 0)
			{
                pathtring_ = ((GameObject)OutToInText.Value).GetComponent<Text>().text;
                ((GameObject)PathTextOBJ.Value).GetComponent<Text>().text = pathtring_;

            }

			// Stored before the lefty flip, so the record keeps one sign convention for both hands
			// and BallDirectionSet mirrors it by clubHand.
			record_.savePathAngle = pathangle_;
			Finish();
		}

	}
}
