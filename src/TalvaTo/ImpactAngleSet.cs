/*
 * Fills the impact-angle panel. For clubs other than putters it reads the address angle, angle gap
 * and impact angle from the SwingInfo singleton. It derives the attack angle as address minus gap,
 * rotates two club images, moves a ball-spot marker by the gap, and records impact X, impact Z and
 * spin loft. For putters the attack angle comes from the analyser's putting value, the gap is its
 * negation, and both impact values are recorded as zero. Finally the address and impact labels are
 * placed according to which angle is larger, and each is counter-rotated against its club image.
 */
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using Debug = UnityEngine.Debug;

namespace TalvaTo
{
	[ActionCategory("Recording")]
	public class ImpactAngleSet : FsmStateAction
	{
		public FsmObject CurveOBJ;
		public FsmObject GeometryOBJ;
		public FsmObject RecordOBJ;
		public FsmObject SwingAnalyserOBJ;
		public FsmObject AddressangleXTextOBJ;
		public FsmObject AddressclubAngleImageOBJ;
		public FsmObject AttackangleXTextOBJ;
		public FsmObject AttackclubAngleImageOBJ;
		public FsmObject AddressTextPosition;
		public FsmObject ImpactTextPosition;
		public FsmObject GapText;
		public FsmObject GapDetailText;
		public FsmObject SpinLoftText;
		public FsmObject SpinLoftDetailText;
		public FsmObject AttackangleText;
		public FsmObject BallSpotImageOBJ;


		SwingAnalyser analyser_;
		SwingCurve curve_;
		ClubGeometry geometry_;
		SwingRecord record_;

		Text Attack_angle_x_text_;
		Text Address_angle_x_text_;
		float AttackAngleX_;
		float AddressAngleX_;
		GameObject AttackclubangleImage_;
		GameObject AddressclubangleImage_;
		Vector3 Clubangle_rot_;
		string AttackAngleX_string_;
		string AddressAngleX_string_;
		Text angle_gap_text_;
		Text angle_gap_detailtext_;
		float GapAngleX_;
		string GapAngleX_string_;
		Text spinloft_text_;
		Text spinloft_detailtext_;
		Text attackangle_detailtext_;
		float AttackAngleZ;
		float Spinloft;
		GameObject addressImage_;
		GameObject impactImage_;
		Vector3 addressTransform_;
		Vector3 impactTransform_;

		Vector3 spotImageTransform;
		GameObject spotImage;

		SwingInfo info_;

		public override void OnEnter()
        {
			curve_ = (SwingCurve)CurveOBJ.Value;
			geometry_ = (ClubGeometry)GeometryOBJ.Value;
			analyser_ = (SwingAnalyser)SwingAnalyserOBJ.Value;
			record_ = (SwingRecord)RecordOBJ.Value;

			// SwingInfo comes from its singleton here rather than from an FsmObject input.
			info_ = SwingInfo.instance;



			Attack_angle_x_text_ = ((GameObject)AttackangleXTextOBJ.Value).GetComponent<Text>();
			Address_angle_x_text_ = ((GameObject)AddressangleXTextOBJ.Value).GetComponent<Text>();
			AttackclubangleImage_ = (GameObject)AttackclubAngleImageOBJ.Value;
			AddressclubangleImage_ = (GameObject)AddressclubAngleImageOBJ.Value;
			addressImage_ = (GameObject)AddressTextPosition.Value;
			impactImage_ = (GameObject)ImpactTextPosition.Value;
			spotImage = (GameObject)BallSpotImageOBJ.Value;
			angle_gap_text_ = ((GameObject)GapText.Value).GetComponent<Text>();
			angle_gap_detailtext_ = ((GameObject)GapDetailText.Value).GetComponent<Text>();
			spinloft_text_ = ((GameObject)SpinLoftText.Value).GetComponent<Text>();
			spinloft_detailtext_ = ((GameObject)SpinLoftDetailText.Value).GetComponent<Text>();
			attackangle_detailtext_ = ((GameObject)AttackangleText.Value).GetComponent<Text>();




			if (!curve_.IMU.Putter)
			{
				AddressAngleX_ = info_.AddressAngle;
				AddressAngleX_string_ = AddressAngleX_.ToString("N1");
				Address_angle_x_text_.text = AddressAngleX_string_;
				GapAngleX_ = info_.AngleGap;


				// Example: address 60 with gap 5 gives attack 55; after the 50 offset below, the
				// images get z = 10 and z = 5.
				AttackAngleX_ = AddressAngleX_ - GapAngleX_;

				AttackAngleX_string_ = AttackAngleX_.ToString("N1");
				Attack_angle_x_text_.text = AttackAngleX_string_;

				Clubangle_rot_ = AddressclubangleImage_.transform.localEulerAngles;
				Clubangle_rot_.z = AddressAngleX_ - 50;
				AddressclubangleImage_.transform.localEulerAngles = Clubangle_rot_;

				Clubangle_rot_ = AttackclubangleImage_.transform.localEulerAngles;
				Clubangle_rot_.z = AttackAngleX_ - 50;
				AttackclubangleImage_.transform.localEulerAngles = Clubangle_rot_;
				record_.saveImpactClubX = AttackAngleX_;

				GapAngleX_ = info_.AngleGap;

				GapAngleX_string_ = GapAngleX_.ToString("N1");
				angle_gap_text_.text = GapAngleX_string_ + " °";
				angle_gap_detailtext_.text = GapAngleX_string_;

				spotImageTransform = spotImage.transform.localPosition;
				// The marker moves 4.2 units per unit of gap, opposite in sign, so gap 5 puts it
				// at y = -21.
				spotImageTransform.y = -GapAngleX_ * 4.2f;
				spotImage.transform.localPosition = spotImageTransform;

				AttackAngleZ = info_.ImpactAngle;

				record_.saveImpactClubZ = AttackAngleZ;
				attackangle_detailtext_.text = AttackAngleZ.ToString("N1");

				// Spin loft is the club's default attack value minus the impact angle, so 20 and 5
				// give 15.
				Spinloft = curve_.PlayerClub.defaultClub.attack - AttackAngleZ;

                record_.saveSpinLoft = Spinloft;
				spinloft_detailtext_.text = Spinloft.ToString("N1");
				spinloft_text_.text = Spinloft.ToString("N1");
			}
			else
			{
				AttackAngleX_ = analyser_.AttackXAngle_putting;
				AttackAngleX_string_ = AttackAngleX_.ToString("N1");
				Attack_angle_x_text_.text = AttackAngleX_string_;
				Clubangle_rot_ = AttackclubangleImage_.transform.localEulerAngles;
				// Putters use a 20 offset instead of -50, and the gap is the negated attack angle:
				// attack 2 gives gap -2 and marker y 8.4.
				Clubangle_rot_.z = AttackAngleX_ + 20;
				AttackclubangleImage_.transform.localEulerAngles = Clubangle_rot_;
				record_.saveImpactClubX = AttackAngleX_;
				GapAngleX_ = -AttackAngleX_;
				GapAngleX_string_ = GapAngleX_.ToString("N1");
				angle_gap_text_.text = GapAngleX_string_;
				angle_gap_detailtext_.text = GapAngleX_string_;

				spotImageTransform = spotImage.transform.localPosition;
				spotImageTransform.y = -GapAngleX_ * 4.2f;
				spotImage.transform.localPosition = spotImageTransform;


				GapAngleX_string_ = GapAngleX_.ToString("N1");
				angle_gap_text_.text = GapAngleX_string_;
				angle_gap_detailtext_.text = GapAngleX_string_;

				spotImageTransform = spotImage.transform.localPosition;
				spotImageTransform.y = -GapAngleX_ * 4.2f;
				spotImage.transform.localPosition = spotImageTransform;

				// Both impact values are stored as zero for putters, replacing the X value written
				// above.
				record_.saveImpactClubZ = 0;
				record_.saveImpactClubX = 0;
			}




			addressTransform_ = addressImage_.transform.localPosition;
			impactTransform_ = impactImage_.transform.localPosition;

			// The two label objects swap between two fixed spots. Address 60 with attack 55 takes
			// the else branch, placing the address label at (-39, -156) and the impact label at
			// (-233, -199).
			if (AttackAngleX_ > AddressAngleX_)
			{
				addressTransform_.x = -233;
				addressTransform_.y = -199;
				addressImage_.transform.localPosition = addressTransform_;
				impactTransform_.x = -39;
				impactTransform_.y = -156;
				impactImage_.transform.localPosition = impactTransform_;
			}
			else
			{
				addressTransform_.x = -39;
				addressTransform_.y = -156;
				addressImage_.transform.localPosition = addressTransform_;
				impactTransform_.x = -233;
				impactTransform_.y = -199;
				impactImage_.transform.localPosition = impactTransform_;
			}
			// Each label's z is the negation of its club image's z as Unity reads it back in the
			// 0–360 range. An image at -5 reads as 355, giving -355, which is the same turn as 5.
			Clubangle_rot_ = addressImage_.transform.localEulerAngles;
			Clubangle_rot_.z = AddressclubangleImage_.transform.localEulerAngles.z * -1;
			addressImage_.transform.localEulerAngles = Clubangle_rot_;
			Clubangle_rot_ = impactImage_.transform.localEulerAngles;
			Clubangle_rot_.z = AttackclubangleImage_.transform.localEulerAngles.z * -1;
			impactImage_.transform.localEulerAngles = Clubangle_rot_;

			Finish();
                
        }

	}
}
