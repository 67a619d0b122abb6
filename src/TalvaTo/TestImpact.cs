/*
 * Computes impact metrics from a recorded swing curve: path angle, face angles, club-head velocity
 * and a speed switch value. TestAnalyzeCurve is the entry point. It resets the results, turns the
 * roll angles startAngle and endAngle into downswing times, and evaluates orientations at those
 * times. It then derives the path angle through CalculatePathAngle and the face angles through
 * swingAnalyser. Last it calls CalcluateVelocity and then MaxSpeedCompare, which compares against
 * the HeadVelocity the first one sets. The properties expose the stored results, but faceAngle
 * recomputes its value on every read.
 */
using UnityEngine;

namespace TalvaTo
{
	[AddComponentMenu("TalvaTo/TestImpactZone")]
	public class TestImpact : MonoBehaviour
	{
		public SwingCurve swingCurve;
		public SwingAnalyser swingAnalyser;
		/// <summary>
		/// Roll angle that TestAnalyzeCurve turns into the attack time through EvaluateDownSwing;
		/// that time selects the velocity sample and the attack face orientation.
		/// </summary>
		public float AttackRollAngle;

		public AnimationCurve pathanglecurve = new AnimationCurve();
		public AnimationCurve faceanglecurve = new AnimationCurve();
		/// <summary>
		/// startAngle and endAngle are the roll angles that bound the impact zone; they are negated
		/// when swingCurve.clubHand is false.
		/// </summary>
		public float startAngle = -10f;
		public float endAngle = 10f;
		public float _pathAngle = -10f;
		private float _attackAngle = 21f;
		public float _impactT = 1.17f;
		public float _totalT = 0.01f;
		/// <summary>
		/// Weight on swingAnalyser.AddressXZAngle added to the path angle, e.g. an address angle of
		/// 5 adds 3.
		/// </summary>
		public float PathXZcorrection = 0.6f;

		private bool _analyzed = false;
		private Vector3 _inPos = Vector3.zero;
		private Vector3 _outPos = Vector3.zero;
		private Vector3 _hitDir = Vector3.zero;

		public float _faceAngle = 0;
        public float _testPathAngle = 0;
        private float _attackFaceAngle = 0;
		private float _firstFaceAngle = 0;
		private float _setUpFaceAngle = 0;
		private float _velocity = 0;
		private float temp_face = 0;
		private Quaternion quat = Quaternion.identity;
		private Quaternion startQuar = Quaternion.identity;
		private Quaternion endQuar = Quaternion.identity;
		private Quaternion currQuar = Quaternion.identity;

		public Vector3 start = Vector3.zero;
		public Vector3 end = Vector3.zero;

		public float _ARollAngle = 0;
		public float _IRollAngle = 0;
		public float _IClubAngle = 0;
		public float _AClubAngle = 0;

		public float testtme = 0;
		public float currTime = 0;
		private float SaturationCorrection;
		public float num = 0;
		/// <summary>
		/// Multiplier applied to HeadVelocity after the ball speed parameter.
		/// </summary>
		public float speedCorrection = 1;

		public float ImpactVelocity_Rawdata;
		public float HeadVelocity;
		public float MaxVelocity;
		public float MaxVelRollangle;

		// testimpact 函数
		public void TestAnalyzeCurve() {
			// 初始化分析状态和各种变量
			_analyzed = false;
			// Results are cleared before the null and enabled checks, so an early return leaves
			// analyzed false and zeroed results; _totalT keeps its previous value.
			_impactT = 0;
			_pathAngle = 0f;
			_faceAngle = 0f;
			_velocity = 0;
			_hitDir = Vector3.zero;

			// 检查 swingCurve 是否为空
			if (swingCurve == null) {
				return;
			}

			// 检查 swingCurve 是否已启用
			if (!swingCurve.dataEnabled) {
				return;
			}

			// 判断击球杆类型，计算 impactT 和 totalT
			if (swingCurve.clubHand) {
				// _totalT is the time between the two zone angles and is negative if endAngle is
				// reached before startAngle.
				_impactT = swingCurve.EvaluateDownSwing (startAngle);
				_totalT = swingCurve.EvaluateDownSwing (endAngle) - _impactT;
			} else {
				_impactT = swingCurve.EvaluateDownSwing (-startAngle);
				_totalT = swingCurve.EvaluateDownSwing (-endAngle) - _impactT;
			}

			// 计算攻击时间和速度
			float attackTime = swingCurve.EvaluateDownSwing (AttackRollAngle);
			_velocity = swingCurve.clubVelocities.Evaluate (attackTime);
			
			// 计算起始和结束的四元数
			startQuar = swingCurve.EvaluateQuaternion (_impactT);
			endQuar = swingCurve.EvaluateQuaternion (_impactT + _totalT);

			// 设置起始和结束方向向量
			start = Vector3.down;
			// An exact identity quaternion is treated as having no orientation sample; the
			// direction is then rebuilt from the negated club and roll angle curves at the same
			// time.
			if (startQuar.x == 0f && startQuar.y == 0f && startQuar.z == 0f && startQuar.w == 1f) {
				start = Quaternion.Euler (0f, -swingCurve.clubAngles.Evaluate (_impactT), -swingCurve.rollAngles.Evaluate (_impactT)) * Vector3.down;
			} else {
				start = startQuar * Vector3.down;
			}

			end = Vector3.down;
			if(endQuar.x==0f && endQuar.y == 0f && endQuar.z == 0f && endQuar.w == 1f){
				end = Quaternion.Euler(0f, -swingCurve.clubAngles.Evaluate(_impactT+_totalT), -swingCurve.rollAngles.Evaluate(_impactT+_totalT))*Vector3.down;
			}else{
				end = endQuar*Vector3.down;
			}
			
			
			// end goes in as the current vector and start as the previous one; the club hand flag
			// is passed as true whatever swingCurve.clubHand is.
			_pathAngle = CalculatePathAngle (end, start, true);
			// Negative paths are stretched by 1.3, e.g. -4 becomes -5.2.
			if (_pathAngle < 0)
				_pathAngle *= 1.3f;


			if(QtManager.instance!=null){
				// Each gyro z saturation count removes 10%, floored at 0.1; with 3 counts, -5.2
				// becomes -3.64 and then -6.64 after the 3 degree offset.
				SaturationCorrection = 1f - (QtManager.instance.SaturationCount_gyro_z*0.1f);
				if(SaturationCorrection<0.1f){
					SaturationCorrection = 0.1f;
				}
				_pathAngle *= SaturationCorrection;
				_pathAngle -= 3f;
			}
			_pathAngle += (swingAnalyser.AddressXZAngle * PathXZcorrection);
			
			//calc face
			quat = swingCurve.EvaluateQuaternion(attackTime);
			// The identity fallback keeps the face angle unscaled; a measured one is divided by 4
			// when positive and by 3 otherwise, e.g. 8 gives 2 and -6 gives -2.
			if(quat.x==0f && quat.y == 0f && quat.z == 0f && quat.w == 1f){
				_attackFaceAngle = swingAnalyser.CalculateClubAngle (Quaternion.Euler (0f, -swingCurve.clubAngles.Evaluate (attackTime), -swingCurve.rollAngles.Evaluate (attackTime)), swingCurve.clubHand);
			}else{
				temp_face = swingAnalyser.CalculateClubAngle(swingCurve.EvaluateQuaternion(attackTime), swingCurve.clubHand);
				if(temp_face>0){
					_attackFaceAngle = temp_face/4f;
				}else{
					_attackFaceAngle = temp_face/3f;
				}
			}


			
			currTime = _impactT;
			
			
			// The attack face plus 1.2 is replaced by _firstFaceAngle when startQuar is identity;
			// the faceAngle getter later overwrites _faceAngle in any case.
			_faceAngle = _attackFaceAngle;
			

			_faceAngle += 1.2f;                       //ball position correction 2016.06.29

			if(startQuar.x == 0f && startQuar.y == 0f && startQuar.z == 0f && startQuar.w == 1f){
				_firstFaceAngle = swingAnalyser.CalculateClubAngle(Quaternion.Euler(0f, -swingCurve.clubAngles.Evaluate(_impactT), -swingCurve.rollAngles.Evaluate(_impactT)), swingCurve.clubHand);
				_faceAngle = _firstFaceAngle;
			}else{
				_firstFaceAngle = swingAnalyser.CalculateClubAngle(startQuar, swingCurve.clubHand);
			}
			
			_setUpFaceAngle = swingAnalyser.CalculateClubAngle (swingCurve.EvaluateQuaternion (0f), swingCurve.clubHand);
			// _ARollAngle, _AClubAngle and _IClubAngle hold raw quaternion components, not
			// degrees; only _IRollAngle comes from the roll angle curve.
			_ARollAngle = swingCurve.EvaluateQuaternion(0f).x;
			_AClubAngle = swingCurve.EvaluateQuaternion(0f).z;
			_IRollAngle = swingCurve.rollAngles.Evaluate(attackTime);
			_IClubAngle = swingCurve.EvaluateQuaternion(_impactT).z;


			// 0.0033 is the time step. CalcluateVelocity must run first because MaxSpeedCompare
			// reads HeadVelocity.
			CalcluateVelocity(0.0033f);
			MaxSpeedCompare(0.0033f);
			_analyzed = true;
		}


		// calc path
		public float CalculatePathAngle(Vector3 currVector, Vector3 preVector, bool clubhand){
			// Only the z parts of the normalized vectors and the chord length between them are
			// used. Two points half a chord apart on x at those z heights give a line whose angle
			// to the x axis is returned, signed by its z change. Example with clubhand true: chord
			// 0.2, pre z 0, curr z 0.1 gives diff (-0.2, 0, 0.1) and about +26.6 degrees.
			float z_a = preVector.normalized.z;
			float z_c = currVector.normalized.z;
			Vector3 diff_c = currVector-preVector;
			float diff_c_mag = diff_c.magnitude;

			Vector3 z_a_vector = Vector3.zero;
			Vector3 z_c_vector = Vector3.zero;

			if(clubhand){
				z_a_vector.x = 0.5f*diff_c_mag;
				z_a_vector.z = z_a;
				z_c_vector.x = -0.5f*diff_c_mag;
				z_c_vector.z = z_c;

				diff_c = z_c_vector - z_a_vector;

				if(diff_c.z>0){
					return Vector3.Angle(Vector3.left, diff_c);
				}else{
					return -Vector3.Angle(Vector3.left, diff_c);
				}
			}else{
				// Mirror case: the z values trade ends and the right axis is used with the
				// opposite sign.
				z_a_vector.x = -0.5f*diff_c_mag;
				z_a_vector.z = z_c;
				z_c_vector.x = 0.5f*diff_c_mag;
				z_c_vector.z = z_a;

				diff_c = z_c_vector - z_a_vector;

				if(diff_c.z>0){
					return -Vector3.Angle(Vector3.right, diff_c);
				}else{
					return Vector3.Angle(Vector3.right, diff_c);
				}
			}


		}

		/// <summary>
		/// True only after TestAnalyzeCurve reached its end.
		/// </summary>
		public bool analyzed {
			get {
				return _analyzed;
			}
		}

		public float impactT{
			get{
				return _impactT;
			}
		}

		public float totalT{
			get{
                return _totalT;
            }
        }

        /// <summary>
        /// Downswing time at roll angle 0, which differs from the AttackRollAngle time used inside
        /// TestAnalyzeCurve.
        /// </summary>
        public float AttackTime{
			get{
				return swingCurve.EvaluateDownSwing (0);
			}
		}

		public float pathAngle {
			get {
				// Returned with its sign flipped relative to the stored value.
				return -_pathAngle;
			}
		}

		public float attackFaceAngle
		{
			get{
				return _attackFaceAngle;
			}
		}

		public float firstFaceAngle
		{
			get{
				return _firstFaceAngle;
			}
		}

		public float SetupFaceAngle
		{
			get{
				return _setUpFaceAngle;
			}
		}


		public float faceAngle {
			get {
				// Evaluated at AttackTime, but the identity fallback reads the curves at currTime,
				// which TestAnalyzeCurve set to _impactT.
				currQuar = swingCurve.EvaluateQuaternion(AttackTime);
				if(currQuar.x==0f && currQuar.y == 0f && currQuar.z == 0f && currQuar.w == 1f){
					_faceAngle = swingAnalyser.CalculateClubAngle(Quaternion.Euler(0f, -swingCurve.clubAngles.Evaluate(currTime), -swingCurve.rollAngles.Evaluate(currTime)), swingCurve.clubHand);
				}else{
					_faceAngle = swingAnalyser.CalculateClubAngle(currQuar, swingCurve.clubHand);
				}

				return _faceAngle;

			}
		}

		public float attackAngle{
			get{
				return _attackAngle;
			}
		}

		public float velocity {
			get {
				// Converts the sampled club velocity by dividing by 1000.
				return _velocity / 1000f;
			}
		}

		public Vector3 hitDirection {
			get {
				return _hitDir;
			}
		}

		public Vector3 hitForce {
			get {
				return _hitDir * velocity;
			}
		}

		/// <summary>
		/// Set by MaxSpeedCompare; it keeps its previous value when that method returns early.
		/// </summary>
		public int speedAIswitch = 0;

		public void MaxSpeedCompare(float time){
				    Vector3 q;
					Vector3 w;

					float temp_addup = 0;
					float tepm_z = 0;
					float tempz_add = 0;
					float tepmx = 0;

					float Maxroll = 0;

					// Thirteen roll angles from -30 to 30 in steps of 5 are scanned for the
					// largest gyro z plus accel x. Because the running maximum starts at 0, if no
					// sum is positive the peak values and Maxroll stay 0.
					for(int pointi = -30; pointi<=30; pointi+=5)
					{
						q = swingCurve.EvaluateGyro(swingCurve.EvaluateDownSwing(pointi));
						w = swingCurve.EvaluateAccel(swingCurve.EvaluateDownSwing(pointi));
						
						num = q.z + w.x;
						if(temp_addup<num)
						{	
							temp_addup = num;
							tepm_z = q.z; //z
							tepmx = w.x; //x
							Maxroll = pointi;
						}
					}

					// The saturation offsets are the same as in CalcluateVelocity: 0.1 per accel-x
					// count and 2 per gyro-z count. Without a QtManager there is no estimate, as
					// CalcluateVelocity gives none either.
					if(QtManager.instance == null) return;
					float TempaX_range = Mathf.Abs(tepmx + (QtManager.instance.SaturationCount_accel_x*0.1f));
					float Tempz_range = Mathf.Abs(tepm_z + (QtManager.instance.SaturationCount_gyro_z*2));

					float Max_Accel_Velocity = TempaX_range * swingCurve.PlayerClub.defaultClub.length * QtManager.instance.Accel_Correction / time;
					float Max_Gyro_Velocity = Tempz_range * swingCurve.PlayerClub.defaultClub.length * 0.007f/ time;
					// Same formula as CalcluateVelocity, but without the ball speed parameter or
					// speedCorrection.
					MaxVelocity = (Max_Gyro_Velocity + Max_Accel_Velocity)/100;

					if(HeadVelocity>=100f){
						// Above 100 the accel correction grows with head speed, e.g. 120 gives a
						// factor of 1.2.
						float ratio_compare = 1f+((HeadVelocity - 100f)/100f);
						float temp_AccelCorrection = QtManager.instance.Accel_Correction*ratio_compare;

						float ballpararem = swingAnalyser.ballspeedParameter;

						Max_Accel_Velocity = TempaX_range * swingCurve.PlayerClub.defaultClub.length * temp_AccelCorrection / time;
						MaxVelocity = (Max_Gyro_Velocity + Max_Accel_Velocity)/100;
					}
					// The speed AI switch is set as follows: 0 if the peak is at most 87% of the
					// head speed, ±1 if it is at most 93%, and ±2 otherwise. The sign is positive
					// when the peak occurred at a positive roll angle.
					if(HeadVelocity*0.87f >= MaxVelocity){
						speedAIswitch = 0;
					}else if(HeadVelocity*0.93f >= MaxVelocity){
						// Example with HeadVelocity 100: a peak of 85 gives 0, 90 gives ±1 and 95
						// gives ±2; a peak at roll 0 counts as negative.
						if(Maxroll>0){
							speedAIswitch = 1;
						}else{
							speedAIswitch = -1;
					}
					}else{
						if(Maxroll>0){
							speedAIswitch = 2;
						}else{
							speedAIswitch = -2;
						}
					}										
		}


		public void CalcluateVelocity(float time){
				try{
					Vector3 Impact_gyro = swingCurve.EvaluateGyro(swingCurve.EvaluateDownSwing(0));
					// Accel x gets 0.1 per saturation count and gyro z gets 2 per count before
					// taking the absolute value. Both are scaled by club length and a factor,
					// divided by time, summed and divided by 100.
					float TempaX = Mathf.Abs(swingCurve.EvaluateAccel(swingCurve.EvaluateDownSwing(0)).x + (QtManager.instance.SaturationCount_accel_x*0.1f));
					float Tempz = Mathf.Abs(Impact_gyro.z + (QtManager.instance.SaturationCount_gyro_z*2));
					float Accel_Velocity = TempaX * swingCurve.PlayerClub.defaultClub.length * (QtManager.instance.Accel_Correction)/ time;
					float Gyro_Velocity = Tempz * swingCurve.PlayerClub.defaultClub.length * 0.007f/ time;
					ImpactVelocity_Rawdata = (Gyro_Velocity + Accel_Velocity)/100;
					HeadVelocity = ImpactVelocity_Rawdata*swingAnalyser.ballspeedParameter*speedCorrection;

					if(HeadVelocity>=100f){
						// The first head speed sets a ratio, e.g. 110 gives 1.1, that scales both
						// the accel correction and the ball speed parameter for a second pass.
						float ratio_compare = 1f+( (HeadVelocity - 100f)/100f);
						float temp_AccelCorrection = QtManager.instance.Accel_Correction*ratio_compare;

						float ballpararem = swingAnalyser.ballspeedParameter;

						float ballspeedparameter_change = ballpararem*ratio_compare;

						Accel_Velocity = TempaX * swingCurve.PlayerClub.defaultClub.length * temp_AccelCorrection / time;
						ImpactVelocity_Rawdata = (Gyro_Velocity + Accel_Velocity)/100;
						HeadVelocity = ImpactVelocity_Rawdata*ballspeedparameter_change*speedCorrection;
						Debug.LogFormat("correction velocity : {0}", ImpactVelocity_Rawdata);
					}
				
			}catch{ImpactVelocity_Rawdata = 0;}
		}

		/// <summary>
		/// Works on samples passed in, with a fixed 0.008 accel factor and a 0.0033 time step. It
		/// skips the /100 and the ball speed parameter and returns 0 on any exception.
		/// </summary>
		public float CalcluateVelocity_time(float accel_x, float gyro_z){
				try{

					float TempaX = Mathf.Abs(accel_x + (QtManager.instance.SaturationCount_accel_x*2));
					float Tempz = Mathf.Abs(gyro_z + (QtManager.instance.SaturationCount_gyro_z*0.1f));
					float Accel_Velocity = TempaX * swingCurve.PlayerClub.defaultClub.length * 0.008f/ 0.0033f;
					float Gyro_Velocity = Tempz * swingCurve.PlayerClub.defaultClub.length * 0.007f/ 0.0033f;
					return (Gyro_Velocity + Accel_Velocity);
					
			}catch{return 0f;}
		}
	}
}
