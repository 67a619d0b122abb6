/*
 * Classifies the shot shape from the face and path angles that FaceAngleSet and PathAngleSet
 * stored in the SwingRecord. It writes the label to two UI texts, the record and the particle
 * control. Face is first made relative to path, and both are mirrored for the other hand. Range
 * tests then run in order, with later blocks overwriting earlier matches. A fallback based on the
 * ratio of face to path runs only if nothing matched, and putters skip classification.
 */
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using UnityEngine;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;


namespace TalvaTo{
	[ActionCategory("Recording")]
	public class BallDirectionSet : FsmStateAction
	{
		public FsmObject CurveOBJ;
		public FsmObject RecordOBJ;
		public FsmObject GeometryOBJ;
		public FsmObject ParticleOBJ;
		public FsmObject AiText;
		public FsmObject AiDetailText;
        public FsmBool isStraight;


		SwingCurve curve_;
		SwingRecord record_;
		ClubGeometry geometry_;
		particleControl particle_;
		Text aitext_;
		Text aidetailtext_;

		float faceangle_;
		float pathangle_;
		float facetopath_;
		float pathTopath_;
		string balldirection;

		public override void OnEnter()
		{
			balldirection = "none";
			curve_ = (SwingCurve)CurveOBJ.Value;
			record_ = (SwingRecord)RecordOBJ.Value;
			geometry_ = (ClubGeometry)GeometryOBJ.Value;
			particle_ = ((GameObject)ParticleOBJ.Value).GetComponent<particleControl>();
			aitext_ = ((GameObject)AiText.Value).GetComponent<Text>();
			aidetailtext_ = ((GameObject)AiDetailText.Value).GetComponent<Text>();

			faceangle_ = record_.saveFaceAngle;
			pathangle_ = record_.savePathAngle;

			// apply lefty-custom R/L
			faceangle_ -= pathangle_;
			// After the subtraction faceangle_ is face relative to path; flipping both signs when
			// clubHand is false lets one set of thresholds serve both hands.
			if (!curve_.clubHand)
			{
				faceangle_ *= -1;
				pathangle_ *= -1;
			}


			// Putters record "-" and leave before the texts or the particle control are touched.
			if(record_.IMU.Putter)
            {
				record_.saveBallFlight = "-";
				Finish();
				return;
            }

			if (pathangle_ > -3 && pathangle_ < 3 && faceangle_ >= -1.5 && faceangle_ <= 1.5)

			{
				balldirection = "Straight";
			}
			else if (pathangle_ >= 0 && pathangle_ <= 3 && faceangle_ > 1.5) //Slice
			{
				balldirection = "Slice";

			}
			else if (pathangle_ <= 0 && pathangle_ >= -3 && faceangle_ < -1.5)//Hook
			{

				balldirection = "Hook";

			}

			// This block runs even after an earlier match and can overwrite it. Path 3 with face 2
			// gives Slice above and stays Slice here. Path 4 with face -1.0 gives Draw, because
			// -1.0 is not above -0.9.
			if (pathangle_ >= 3 && pathangle_ < 5)
			{

				if (faceangle_ > -2.5 && faceangle_ < -1.5)
				{
					balldirection = "Draw";

				}

				if (faceangle_ >= -1.5 && faceangle_ <= 1.5)
				{
					if (faceangle_ > -0.9)
					{
						balldirection = "Push";
					}
					else
					{
						balldirection = "Draw";
					}
				}
			}

			if (pathangle_ > -5 && pathangle_ <= -3)
			{

				if (faceangle_ > 1.5 && faceangle_ < 2.5)
				{
					balldirection = "Fade";

				}

				if (faceangle_ >= -1.5 && faceangle_ <= 1.5)
				{
					if (faceangle_ < 0.9)
					{
						balldirection = "Pull";
					}
					else
					{
						balldirection = "Fade";
					}
				}

			}
			// Fallback for anything outside the bands. With path 6, face -4 gives Hook because 4
			// exceeds 0.6 × 6 = 3.6, while face -3 falls through to Push Hook.
			if (balldirection == "none")
			{

				if (pathangle_ >= 0)
				{
					if (-1 * faceangle_ > pathangle_ * 0.6f && faceangle_ < 0)
					{
						balldirection = "Hook";
					}
					else
					{
						if (faceangle_ > -1.5 && faceangle_ < 1.5)
						{
							balldirection = "Push";
						}
						if (faceangle_ >= 1.5)
						{
							balldirection = "Push Slice";
						}
						if (faceangle_ <= -1.5)
						{
							if (pathangle_ < 2)
							{
								balldirection = "Hook";
							}
							else
							{
								balldirection = "Push Hook";
							}
						}
					}
				}
				if (pathangle_ < 0)
				{
					// Mirror of the check above. With path -6 and face 4, -4 < -3.6 gives Slice.
					// Face 3 gives -3, which is not below -3.6, so it becomes Pull Slice.
					if (-1 * faceangle_ < pathangle_ * 0.6f && faceangle_ > 0)
					{
						balldirection = "Slice";
					}
					else
					{
						if (faceangle_ > -1.5 && faceangle_ < 1.5)
						{
							balldirection = "Pull";
						}
						if (faceangle_ >= 1.5)
						{
							if (pathangle_ > -2)
							{
								balldirection = "Slice";
							}
							else
							{
								balldirection = "Pull Slice";
							}
						}
						if (faceangle_ <= -1.5)
						{
								balldirection = "Pull Hook";
						}
					}
				}
			}

            aitext_.text = balldirection;
            aidetailtext_.text = balldirection;

            record_.saveBallFlight = balldirection;
			particle_.BallDirection = balldirection;

			Finish();
            


        }
		}
	}
