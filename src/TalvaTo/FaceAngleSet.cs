/*
 * Reads the face angle from SwingInfo, using the putter value for putters, and negates it. It
 * shows the angle on a rotated axis and in text, flipping the sign again for non-putter clubs when
 * clubHand is false. The unflipped angle goes into the SwingRecord for BallDirectionSet. The
 * face-to-path value then picks open, straight or closed wording, copied from template Text
 * objects. In one global mode the action also counts consecutive open or closed swings on the
 * SwingCurve and shows advice objects once a streak passes two.
 */
using UnityEngine;
using UnityEngine.UI;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;

namespace TalvaTo{
	[ActionCategory("Recording")]
	public class FaceAngleSet : FsmStateAction
	{
		public FsmObject SwingCurveOBJ;
		public FsmObject SwingInfoOBJ;
		public FsmObject SwingAnlayserOBJ;
		public FsmObject SwingRecordOBJ;
		public FsmObject AxisImageOBJ;
		public FsmObject DegreeTextOBJ;
		public FsmObject DegreeDetailTextOBJ;
		public FsmObject FaceTextOBJ;
		public FsmObject CoachTextOBJ;
		public FsmObject OpenText;
		public FsmObject StraightText;
		public FsmObject CloseText;
		public FsmObject OpenCoachText;
		public FsmObject StraightCoachText;
		public FsmObject CloseCoachText;
		public FsmObject FaceShaftMessage;
		public FsmObject FaceOpenMessage;
		public FsmObject FaceCloseMessage;
	


		SwingCurve curve_;
		SwingInfo swinginfo_;
		SwingAnalyser analyser_;
		SwingRecord record_;
		 Text degree_;
		 Text degreedetailui_;
		 RectTransform axis_;
		float faceangle_;
		string faceangletext_;
		string facestring_;
		string facecoachstring_;

		public override void OnEnter()
		{
			swinginfo_ = (SwingInfo)SwingInfoOBJ.Value;
			curve_ = (SwingCurve)SwingCurveOBJ.Value;
			analyser_ = (SwingAnalyser)SwingAnlayserOBJ.Value;
			record_ = (SwingRecord)SwingRecordOBJ.Value;
			degree_ = ((GameObject)DegreeTextOBJ.Value).GetComponent<Text>();
			degreedetailui_ = ((GameObject)DegreeDetailTextOBJ.Value).GetComponent<Text>();
			axis_ = ((GameObject)AxisImageOBJ.Value).GetComponent<RectTransform>();

			if (curve_.IMU.Putter) {
				faceangle_ = -swinginfo_.PutterFaceAngle;
			} else {
				faceangle_ = -swinginfo_.FaceAngle;
			}
			// faceangle for Lefty sholud be reversed sign.
			bool isLefty = !curve_.clubHand && !curve_.IMU.Putter;
            // PathAngleSet sets AnalysisFacePathVisual.LeftyShown by the same rule.
            AnalysisFacePathVisual.LeftyShown = isLefty;
           

			var displayedFaceAngle = isLefty ? -faceangle_ : faceangle_;

            Vector3 axischange = axis_.localEulerAngles;
			axischange.z = displayedFaceAngle;
			axis_.localEulerAngles = axischange;
			faceangletext_ = displayedFaceAngle.ToString("N1");
			degree_.text = faceangletext_;
			degreedetailui_.text = faceangletext_ + " °";

			// The record keeps the value before the lefty flip and before path is subtracted;
			// BallDirectionSet subtracts path and mirrors by hand itself.
			record_.saveFaceAngle = faceangle_;
			// From here on faceangle_ means face minus path, and the streak logic below uses it
			// too.
			faceangle_ -= swinginfo_.PathAngle;
        
        
			var faceTopath = isLefty ? -faceangle_ : faceangle_;

			// The bounds are inclusive. Face 3 with path 1 gives 2, which counts as straight;
			// below -2 is closed and above 2 is open.
			if (faceTopath >= -2 && faceTopath <= 2)
			{
				facestring_ = ((GameObject)StraightText.Value).GetComponent<Text>().text;
                facecoachstring_ = ((GameObject)StraightCoachText.Value).GetComponent<Text>().text;
                ((GameObject)FaceTextOBJ.Value).GetComponent<Text>().text = facestring_;
				((GameObject)CoachTextOBJ.Value).GetComponent<Text>().text = facecoachstring_;
            }
			else if (faceTopath < -2)
			{
                facestring_ = ((GameObject)CloseText.Value).GetComponent<Text>().text;
                facecoachstring_ = ((GameObject)CloseCoachText.Value).GetComponent<Text>().text;
                ((GameObject)FaceTextOBJ.Value).GetComponent<Text>().text = facestring_;
				((GameObject)CoachTextOBJ.Value).GetComponent<Text>().text = facecoachstring_;
			}
			else if (faceTopath > 2)
			{
                facestring_ = ((GameObject)OpenText.Value).GetComponent<Text>().text;
				facecoachstring_ = ((GameObject)OpenCoachText.Value).GetComponent<Text>().text;
                ((GameObject)FaceTextOBJ.Value).GetComponent<Text>().text = facestring_;
				((GameObject)CoachTextOBJ.Value).GetComponent<Text>().text = facecoachstring_;
			}



			// Streak counting runs only when the global mode is 2 and clubMode is below 4.
			if (PlayMakerGlobals.Instance.Variables.FindFsmInt("mode").Value == 2 && PlayMakerGlobals.Instance.Variables.FindFsmInt("clubMode").Value < 4)
			{


            
				// A face-to-path within ±3 resets both streaks, so a streak needs consecutive
				// swings beyond 3 degrees in one direction.
				if (Mathf.Abs(faceangle_) > 3)
				{

            

					// Right-handed swings count positive as open; the non-putter left-handed
					// branch mirrors this and counts negative as open. Each open swing clears the
					// closed count, and each closed swing clears the open count.
					if (curve_.clubHand)
					{
						if (faceangle_ > 0)
						{
							curve_.Face_Open_Count += 1;
							curve_.Face_Close_Count = 0;

							// The third consecutive open swing (count above 2) shows the open and
							// shaft messages when the global shaft is below 3. faceOpen_flag stops
							// repeats, and nothing in this action clears it.
							if (curve_.Face_Open_Count > 2 && curve_.faceOpen_flag == false && PlayMakerGlobals.Instance.Variables.FindFsmInt("shaft").Value < 3)
							{
								((GameObject)FaceOpenMessage.Value).SetActive(true);
								((GameObject)FaceCloseMessage.Value).SetActive(false);
								((GameObject)FaceShaftMessage.Value).SetActive(true);
								curve_.faceOpen_flag = true;
							}
						}
						else if (faceangle_ < 0)
						{
							curve_.Face_Open_Count = 0;
							curve_.Face_Close_Count += 1;


							// Closed counterpart: it needs shaft above 0 and fires only once,
							// guarded by faceClose_flag.
							if (curve_.Face_Close_Count > 2 && curve_.faceClose_flag == false && PlayMakerGlobals.Instance.Variables.FindFsmInt("shaft").Value > 0)
							{
								((GameObject)FaceOpenMessage.Value).SetActive(false);
								((GameObject)FaceCloseMessage.Value).SetActive(true);
								((GameObject)FaceShaftMessage.Value).SetActive(true);
								curve_.faceClose_flag = true;
							}
						}
					}
					else if (!curve_.IMU.Putter)
					{
						if (faceangle_ < 0)
						{
							curve_.Face_Open_Count += 1;
							curve_.Face_Close_Count = 0;

							if (curve_.Face_Open_Count > 2 && curve_.faceOpen_flag == false && PlayMakerGlobals.Instance.Variables.FindFsmInt("shaft").Value < 3)
							{
								((GameObject)FaceOpenMessage.Value).SetActive(true);
								((GameObject)FaceCloseMessage.Value).SetActive(false);
								((GameObject)FaceShaftMessage.Value).SetActive(true);
								curve_.faceOpen_flag = true;
							}
						}
						else if (faceangle_ > 0)
						{
							curve_.Face_Open_Count = 0;
							curve_.Face_Close_Count += 1;


							if (curve_.Face_Close_Count > 2 && curve_.faceClose_flag == false && PlayMakerGlobals.Instance.Variables.FindFsmInt("shaft").Value > 0)
							{
								((GameObject)FaceOpenMessage.Value).SetActive(false);
								((GameObject)FaceCloseMessage.Value).SetActive(true);
								((GameObject)FaceShaftMessage.Value).SetActive(true);
								curve_.faceClose_flag = true;
							}
						}
					}
				}
				else
				{
					curve_.Face_Open_Count = 0;
					curve_.Face_Close_Count = 0;
				}
			}
			Finish();
		}


	}
}
