/*
 * Precomputes a ball's whole path after a club strike as a list of timestamped samples, then
 * replays that list on the GameObject. CalcVelocityAndAngularVelocity or a guess helper turns
 * power, accuracy, hit point and player stats into launch velocity and spin. InitPrevCalculation
 * resets the integrator and seeds the list, and DoPrevCalculationPerFrame repeats AccumMotion,
 * which integrates air, spin and surface forces, raycasts each step and resolves bounces against
 * tagged colliders. When a terminal state is reached, RenderProcess hands over to Update, which
 * interpolates between samples. Guess mode runs the same integrator synchronously without wind to
 * estimate landing points. All steps share instance fields, so this call order matters.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;

/// <summary>
/// Every part of the simulation is held in instance fields, so one instance carries one shot at a
/// time.
/// </summary>
public class RollingPhysics : Singleton<RollingPhysics>
{
	/// <summary>
	/// Multiplies the weight vector built in GetRollingTangentialExternalForce3, so it scales the
	/// slope pull and every friction bound derived from that weight, both while rolling and during
	/// bounce impacts.
	/// </summary>
	public float rollingUnit = 1.0f;

	/// <summary>
	/// Playback samples in time order. InitPrevCalculation clears the list and adds the start
	/// sample. AccumMotion appends one sample per step plus one at each bounce contact, and
	/// SwitchingBallMotion removes from the front, so the list is filled and drained at the same
	/// time while a shot is being computed.
	/// </summary>
	List<BallMotion> m_BallMotionList = new List<BallMotion>();
	/// <summary>
	/// Guess-mode trajectory. It holds positions only, with no timing or state; InitPrevCalculation
	/// clears and seeds it and AccumMotion appends to it while m_bGuessShot is set.
	/// </summary>
	List<Vector3> m_BallGuessMotionList = new List<Vector3>();
	/// <summary>
	/// Started in InitPrevCalculation and stopped when DoPrevCalculationPerFrame finishes the list;
	/// its elapsed milliseconds are logged as the cost of building the list.
	/// </summary>
	Stopwatch sw = new Stopwatch();

	// Nature parameter
	NatureParameter  m_sNature;

	// Course grass parameter
	DataHeader.sGrassPhys m_sGrassPhys;

    // Club parameter
    DataHeader.sClubPhys  m_sClubPhys;

	// Ball parameter
	DataHeader.sBallPhys m_sBallPhys;
    // Input parameter
    InputParameter m_sInput;

	// interactive value of ball and ground
	Vector3 m_v3Position, m_v3StartPosition;              /* pisition of Ball on surface*/
	/// <summary>
	/// Surface normal of the latest contact. InitMember sets it straight up, rolling forces project
	/// against it and collision handling replaces it; the stop test in AccumMotion requires its
	/// magnitude to be nonzero.
	/// </summary>
	Vector3 m_v3Normal = new Vector3(0f, 0f, 0f);         /* normal vector of contact point */
	/// <summary>
	/// World-space velocity per second. Force routines receive it divided by m_fUnit, and their
	/// results are multiplied back by m_fUnit.
	/// </summary>
	Vector3 m_v3Velocity;                 /* velocity of balls sec/m */
	/// <summary>
	/// m_v3MovLength is the displacement planned for the current step (velocity times dt) and is
	/// also the ray AccumMotion casts. After a bounce it holds only the part of the step left past
	/// the contact.
	/// </summary>
	Vector3 m_v3AngularVelocity, m_v3MovLength, m_v3Accel;     /* angulaur velocity of balls */	
	/// <summary>
	/// m_v3PreviousVelocity is the velocity seen at the previous CalculateExtForce2 call; its
	/// normal component is compared with the current one to detect a ball leaving a surface after a
	/// collision. m_v3DirNormal is the unit direction of m_v3MovLength.
	/// </summary>
	Vector3 m_v3AngleAxi, m_v3PreviousVelocity, m_v3DirNormal; 
	/// <summary>
	/// Set to 0.04 by InitMember. It is the center-to-surface offset on every contact and the unit
	/// of several thresholds, for example the off-green stop speed of 9 radii, which is 0.36.
	/// </summary>
	float m_fRadius;                  /* radius of ball */
	/// <summary>
	/// Scale between world units and the units the force model works in, 1.2675 from InitMember.
	/// Heights reported by the guide-line methods are divided by it.
	/// </summary>
	float m_fUnit;
	/// <summary>
	/// Count of AccumMotion steps; only InitMember resets it.
	/// </summary>
	int m_iMotionCnt;
	/// <summary>
	/// Magnitude of m_v3AngularVelocity. Samples store it converted to degrees and divided by the
	/// radius.
	/// </summary>
	float m_fAngleVelocity;
	/// <summary>
	/// Simulation clock of the current shot in seconds. InitPrevCalculation sets it to zero and
	/// AccumMotion advances it by each step's full interval, bounces included.
	/// </summary>
	float m_fCurrentTime;
	/// <summary>
	/// Step size for the next AccumMotion call. It is 0.05 at the start, then
	/// DoPrevCalculationPerFrame chooses it from the ball state.
	/// </summary>
	float m_fTimeInterval;
    // Variance
    float m_fErrorAiming;
    /// <summary>
    /// Filled by PerturbValuesForTool. The aiming error is a yaw in degrees and the hook/slice
    /// error is added to vertical spin. The top/hitback error replaces the launch angle when
    /// negative and adds a random yaw when positive.
    /// </summary>
    float m_fErrorHookSlice;
    float m_fErrorPower;
    float m_fErrorTopHitback;

	// request by Simulator
    float m_fHitPosX;
    /// <summary>
    /// Hit offset on the club face, reset to zero after each guess run. X adds sidespin and
    /// strength; a negative Y adds extra x spin on lofted clubs.
    /// </summary>
    float m_fHitPosY;
    /// <summary>
    /// Heading in degrees about world up; CalculateVelocity rotates the launch vectors by it.
    /// </summary>
    float m_fAngle;
    /// <summary>
    /// Heading recorded when the guide line was made. MakeGuessShotRotateProcess rotates the stored
    /// guess by the difference from it.
    /// </summary>
    float m_fFirstAngle;

	// Ball Status
    public eBallState currentBallState;
    /// <summary>
    /// Public read-outs refreshed by Update and RenderBallLerp. m_eBallState drives the integrator
    /// and can be many steps ahead of what is on screen.
    /// </summary>
    public eInputState currShotState;
    eBallState m_eBallState;            /* 0 stop, 1 start, 2 flying, 3 rolling, 4 after Bounce, 5 rolling_flying */
    eInputState m_eInputState;          /* 0 stop, 1 calculate, 2 Shot, 3 reload */
    /// <summary>
    /// Surface kind of the latest contact, set by SetCollideGrassData and InitPrevCalculation and
    /// stored in each sample.
    /// </summary>
    DataHeader.eGrassKind m_eGrassKind;
	
	// Rendering sikeleton
	BallRenderCtl m_RenderCtl;
	/// <summary>
	/// Found in Awake. Every club, ball and grass physics lookup goes through it, so it must exist
	/// before Start.
	/// </summary>
	DataTable m_scrDataTable;
    // Physics Coefficient
	float m_fLoftWeight;                /* added repulsion by head lof */
	/// <summary>
	/// Scales the downhill component of weight during rolling; 0.9 by default.
	/// </summary>
	float m_fWGravityRolling;                 /* weigned reaction power in rolling */
	/// <summary>
	/// Upper bound, as a multiple of kinetic friction, for the slope-force reshaping in
	/// GetRollingTangentialExternalForce3.
	/// </summary>
	float m_fWGravityLimitOverRolling;
	/// <summary>
	/// m_fWStrength, m_fWMass and m_fWLength are fixed multipliers on power, effective club mass
	/// and club length in DetermineInitVelocityForTool; m_fWLoft scales the initial spin.
	/// </summary>
	float m_fWStrength;                 /* strength weigning */
	float m_fWMass;                     /* weigning mass of club */
	float m_fWLoft;                     /* loft angle */
	float m_fWLength;                   /* length approach weigned */
	/// <summary>
	/// On the green the ball stops once both speed and spin fall to m_fRadius times this value; the
	/// default 2.5 gives 0.1.
	/// </summary>
	float m_fWStopDiv;   
	/// <summary>
	/// Magnus parameters. m_fMagParamForVel divides spin before the saturating curve,
	/// m_fMagParamForVel2 scales the speed-squared term, and m_fMagParamForAngle caps the curve.
	/// m_fMagParam weights the sideways lift and m_fMagnusToAirfriction the term along velocity.
	/// </summary>
	float m_fMagParamForVel;
	float m_fMagParamForVel2;
	float m_fMagParamForAngle;
	float m_fMagParam;
    float m_fMagnusToAirfriction;
	/// <summary>
	/// Multiplies putter launch velocity in InitPrevCalculation; 0.65 by default.
	/// </summary>
	float m_fPuttingPower;
	/// <summary>
	/// m_fCriticalMagnusMin and m_fCriticalVelocity bound the air-speed band, 45 to 75 by default,
	/// over which the drag blend and the Magnus force fade.
	/// </summary>
	float m_fCriticalVelocity;
	float m_fCriticalMagnusMin;
    // Player States
    float m_fStatCRT;
    /// <summary>
    /// The stats are the integer stats from SetBallSimulEnvironment times 0.01, so 0 to 100 maps to
    /// 0 to 1. m_fPresionRate scales every error term, m_fPlayerCTR scales initial spin and
    /// m_fPlayerSTR scales power.
    /// </summary>
    float m_fStatSTR;
    float m_fStatSKL;
    float m_fPresionRate;
    float m_fPlayerCTR;
    float m_fPlayerSTR;
    /// <summary>
    /// Indexed by eClubKind value, filled by CalcDistancePerClub and read by SetChangeClubProcess,
    /// so club kind values must stay below 15.
    /// </summary>
    sClubDistance[] m_sClubDistances = new sClubDistance[15];

	/// <summary>
	/// Steps per frame in DoPrevCalculationPerFrame; set to 10 when a list starts.
	/// </summary>
	int m_iPrevMotionCntPerFrame;
	/// <summary>
	/// m_bMakingMotionList keeps CalculateThread rescheduling itself. m_bDontStop is set by the
	/// rolling force when slope pull exceeds twice the kinetic friction, and it blocks the green
	/// stop test.
	/// </summary>
	bool m_bMakingMotionList, m_bDontStop;

	/// <summary>
	/// Collision count of the latest AccumMotion step. It is reset at the start of each step, so
	/// CalculateExtForce2 sees the previous step's count. More hits in one step widen the snap
	/// tolerance, and more than 20 stop the ball.
	/// </summary>
	int m_iBallCollide;
	/// <summary>
	/// Cup position from InitGoalPos.
	/// </summary>
	Vector3 m_vGoalPos;
	/// <summary>
	/// Clock time of the last step that ended outside ROLLING, so the current time minus this value
	/// is the length of the current roll.
	/// </summary>
	float m_fStartRollingTime;
	/// <summary>
	/// Guess landing point: the first hit while flying that is not a tree, wall or leaves.
	/// </summary>
	Vector3 m_vGuessShotPos;
	/// <summary>
	/// Ball position before a guess run; the guess methods restore m_v3Position from it.
	/// </summary>
	Vector3 m_vGuessStartPos;
	public bool m_bGuessShot;

	/// <summary>
	/// Set once the ball is judged near or past the cup; only SetBallSimulEnvironment and
	/// InitMember clear it.
	/// </summary>
	bool m_bNearCupChecked;
	public bool m_bIsInitialize;
	/// <summary>
	/// m_bTurnOnCollide is set during playback of bounce or cup samples and cleared when playback
	/// crosses a state change. m_bMagunusEffect marks steps whose Magnus lift exceeds the ball's
	/// weight.
	/// </summary>
	bool m_bTurnOnCollide, m_bMagunusEffect;

	/// <summary>
	/// Highest point reached. It is reset to -10000 so the first step always replaces it; in guess
	/// mode only its y is updated.
	/// </summary>
	Vector3 m_vMaxHeightPos;
	Vector3 m_vFinalPosition, m_v3BallShadowPos;
	/// <summary>
	/// Carry and run distances; playback only clamps or zeroes them.
	/// </summary>
	float m_fBallCarryYard, m_fBallRunYard;
	Vector3 m_v3RayStartPos = Vector3.zero;
	/// <summary>
	/// Surface kind under the ball at setup, rough by default. A start on the green makes playback
	/// zero the carry.
	/// </summary>
	int m_iStartGrassType;
	RaycastHit m_rayHit;
	float m_fDistance;
	/// <summary>
	/// Counts the steps in the current frame's batch in which the ball moved.
	/// </summary>
	int AccumCnt;
	/// <summary>
	/// Shared raycast result, written by the integrator and by several other methods.
	/// </summary>
	RaycastHit rayHit;

	//
	// Transform
	//
	void Awake()
	{
		// Awake runs before Start, so the table is ready for InitMember.
		m_scrDataTable = (DataTable)FindObjectOfType(typeof(DataTable));
	}

	//
	// Start
	//
	void Start()
	{
		// Loads the default club, the ball and the tee grass data, plus the physics constants.
		InitMember();
	}
	//
	// animation cycle (starting thread)
	IEnumerator StartCalculate()
	{
		// Waiting one frame lets the caller finish setting up the shot, including
		// m_bMakingMotionList, before the first batch runs.
		yield return null;

		StartCoroutine(CalculateThread());
	}

	//
	// animation cycle (for making motionlist in one fream)
	IEnumerator CalculateThread()
	{
		yield return null;

		// Each run processes one batch and then starts a fresh coroutine for the next frame. Once
		// the flag is false the chain ends, and the next shot needs a new StartCalculate.
		if (m_bMakingMotionList)
		{
			DoPrevCalculationPerFrame();

			StartCoroutine(CalculateThread());
		}
		else
		{
			UnityEngine.Debug.LogError("Calculate End");
		}
	}

	//
	// Update
	//
	void Update()
	{
        currShotState = m_eInputState;

		// Playback runs whenever samples remain, even while the list is still being built; an
		// empty list reports STOP.
		if (m_BallMotionList.Count > 0)
		{
			RenderBallLerp();
		}
		else
        {
            currentBallState = eBallState.BALL_STATE_STOP;
        }
	}

	//
	// weather guessing for shot
	//
	public void SetGuessShot(bool bGuessShot)
	{
		// In guess mode the integrator runs synchronously, ignores wind, records positions only
		// and ends at the first landing.
		m_bGuessShot = bGuessShot;
	}

	/// <summary>
	/// velocity, angular Velocity function
	/// </summary>
	/// <param name="fPower">Power.</param>
	/// <param name="fAccuracy">Accuracy.</param>
	/// <param name="fHitX">Hit x.</param>
	/// <param name="fHitY">Hit y.</param>
	/// <param name="fAngle">Angle.</param>
	/// <param name="fLoftAngle">Loft angle.</param>
	/// <param name="fSideAngle">Side angle.</param>
	public void CalcVelocityAndAngularVelocity(float fPower, float fAccuracy, float fHitX, float fHitY, float fAngle, float fLoftAngle, float fSideAngle)
	{
		// Marks the input as calculating, stores the input and hit data, computes the launch
		// vectors and starts the motion list. For a putter, power is cut to 30% and accuracy
		// forced to zero, so fPower 1.0 becomes 0.3 with no accuracy error. The list grows only
		// while CalculateThread is running.
		m_eInputState = eInputState.INPUT_STATE_CALCULATE;

		if (m_sClubPhys.iClubType == (int)DataHeader.eClubKind.CBTYPE_PUTTER)
		{
			m_sInput.fPower = fPower * 0.3f;
			m_sInput.fAccuracy = 0.0f;
		}
		else
		{
			m_sInput.fPower = fPower;
			m_sInput.fAccuracy = fAccuracy;
		}
		m_fHitPosX = fHitX;
		m_fHitPosY = fHitY;
		m_fAngle = fAngle;

        CalculateVelocity();

		SendShot();
	}

    void SendShot()
    {
        // Reads the computed vectors back and passes them to MakeBallListProcess, the same entry
        // an outside caller can use to supply launch values directly.
        Vector3 v3Velocity = Vector3.zero;
        Vector3 v3AngularVelocity = Vector3.zero;
        float fPower = 0f;

        GetVelocityAndAngularVelocity(ref v3Velocity, ref v3AngularVelocity, ref fPower);
        MakeBallListProcess(v3Velocity, v3AngularVelocity, fPower);
    }

    public void MakeBallListProcess(
		Vector3 vVelocity, 
		Vector3 vAngularVelocity, 
		float fPower)
    {
        // Overwrites the stored power and launch vectors, then InitPrevCalculation applies putter
        // scaling and seeds the list. InitPrevCalculation reads m_sClubPhys, so the club must
        // already be set.
        m_sInput.fPower = fPower;
        m_v3Velocity = vVelocity;
        m_v3AngularVelocity = vAngularVelocity;
        InitPrevCalculation();		
	}

	public void GetVelocityAndAngularVelocity(
		ref Vector3 vVelocity,
		ref Vector3 vAngularVelocity,
		ref float fPower)
	{
		vVelocity = m_v3Velocity;
		vAngularVelocity = m_v3AngularVelocity;
		fPower = m_sInput.fPower;
	}

	public void RenderProcess()
	{
		// Called when the list is complete. It enables camera movement, decides tracking, then
		// pulls the oldest queued sample into playback. Here m_sGrassPhys is the surface of the
		// last contact, not of the start.
		m_eInputState = eInputState.INPUT_STATE_SHOT;

		m_RenderCtl.bCameraMove = true;

		// Horizontal distance from start to m_vFinalPosition. For a putter beyond 225 units the
		// tracking delay drops to zero.
		Vector3 v3 = m_vFinalPosition - m_v3StartPosition;
		v3.y = 0f;
		
		float fMagna = v3.magnitude;

        if (m_sClubPhys.iClubType == (int)DataHeader.eClubKind.CBTYPE_PUTTER && fMagna > 225f)
        {
            m_RenderCtl.fWholeRenderTimeDelay = 0.0f;
        }


        // A putter on the green turns tracking on at once. Other shots start untracked, and
        // RenderBallLerp enables tracking after fWholeRenderTimeDelay.
        if (m_sClubPhys.iClubType == (int)DataHeader.eClubKind.CBTYPE_PUTTER && 
			m_sGrassPhys.iID == (int)DataHeader.eGrassKind.GRASS_GREEN)
		{
            RenderTrackingOn();
		}
		else
		{
			m_RenderCtl.bTrackingBall = false;
		}

		SwitchingBallMotion();
    }

    #region "Graph helper function"
    public float GetGraph1_Value(float xfX)
	{
		// Saturating curve 1 - e^-(2x)^2: 0 for x ≤ 0 and approaching 1; x = 0.5 gives 1 - e^-1,
		// about 0.632.
		if (xfX <= 0f)
		{
			return 0f;
		}

		xfX *= 2f;

		return 1f - (1f / Mathf.Exp((xfX * xfX)));
	}

	public float GetGraph2_Value(float xfX)
	{
		// Complement of GetGraph1_Value: 1 for x ≤ 0 and e^-(2x)^2 above; x = 1 gives about 0.018.
		if (xfX <= 0f)
		{
			return 1f;
		}

		xfX *= 2f;

		return 1f / Mathf.Exp((xfX * xfX));
	}
    #endregion

    /// <summary>
    /// Ball motion by physics
    /// </summary>
    public void CalculateBallMotion(float time, float dt)
    {
        // Advances velocity and spin by one Euler step. Forces are computed on values divided by
        // m_fUnit and the results multiplied back. The step then sets m_v3MovLength and its
        // direction for AccumMotion's raycast; the displacement uses the already updated velocity.
        Vector3 v3Vel = m_v3Velocity / m_fUnit;  
        Vector3 v3AngVel = m_v3AngularVelocity / m_fUnit;
        Vector3 v3ToAngle = new Vector3(0f, 0f, 0f);

        // Calculating external force
        Vector3 v3Force = CalculateExtForce2(
            (float)dt,
            ref v3ToAngle,
            v3Vel,
            v3AngVel);

        v3Force *= m_fUnit;
        v3ToAngle *= m_fUnit;    

        // calculating motion
        m_v3Accel = v3Force * m_sBallPhys.fMultiMass;
        // Acceleration is the force times fMultiMass.
        m_v3Velocity += (m_v3Accel * dt);
        // The rolling branch of CalculateExtForce2 can overwrite m_v3AngularVelocity to lock spin
        // to rolling, so this torque adds to that replaced value.
        m_v3AngularVelocity += v3ToAngle * m_sBallPhys.fMultiMass * dt;

        m_fAngleVelocity = m_v3AngularVelocity.magnitude;
        m_v3AngleAxi = m_v3AngularVelocity;
        m_v3AngleAxi.Normalize();

        m_v3MovLength = m_v3Velocity * dt;
        m_v3DirNormal = m_v3MovLength;
        m_v3DirNormal.Normalize();
    }

	public Vector3 CalculateExtForce2(
		float dt,
		ref Vector3 xpv3ToAngle,
		Vector3 xv3Velocity,
		Vector3 xv3AngularVelocity)
	{
		// Returns the force for the current state and, through xpv3ToAngle, the torque. START
		// resolves to ROLLING for a putter and FLYING otherwise. Rolling re-probes the ground to
		// update normal, surface and possible lift-off, while airborne states get drag, Magnus
		// force and gravity. m_v3MovLength is borrowed as a probe ray and restored before the
		// forces are built.
		Vector3 v3Tan, v3PreMov = m_v3MovLength, v3PreNormal = m_v3Normal;
		Vector3 v3Force = new Vector3(0f, 0f, 0f), v3To = new Vector3(0f, 0f, 0f), v3Rol = new Vector3(0f, 0f, 0f);
		bool bCheckRayCast = false;

        Vector3 v3underAtmosphereGravity = new Vector3(0.0f, -9.8f * m_sBallPhys.fMass, 0.0f);

        m_bMagunusEffect = false;

        if (m_eBallState == eBallState.BALL_STATE_START)
        {
            if (m_sClubPhys.iClubType == (int)DataHeader.eClubKind.CBTYPE_PUTTER)
            {
                m_eBallState = eBallState.BALL_STATE_ROLLING;
            }
            else
            {
                m_eBallState = eBallState.BALL_STATE_FLYING;
            }
        }

        if (m_eBallState == eBallState.BALL_STATE_ROLLING)  // in Rolling
		{
			// Probes straight down three radii from the center. A hit farther than radius + 0.2
			// means the ground dropped away and the ball becomes ROLLING_FLYING. A closer hit
			// snaps the center to exactly one radius above the contact.
			m_v3MovLength.Set(0f, -(m_fRadius*3f), 0f);
			m_v3DirNormal = m_v3MovLength;
			m_v3DirNormal.Normalize();

			float magnitude = m_v3MovLength.magnitude;

			if (!Physics.Raycast(m_v3Position, m_v3MovLength, out rayHit, magnitude))
			{
				// On a miss it retries from two radii higher: moving back along the downward probe
				// adds one radius and y adds another, so the ray reaches one radius below the
				// center. Missing again, or hitting more than two radii away, also makes the ball
				// airborne.
				Vector3 v3Pos = m_v3Position;

				m_v3Position -= (m_v3DirNormal * m_fRadius);
				m_v3Position.y += m_fRadius;

				if (!Physics.Raycast(m_v3Position, m_v3MovLength, out rayHit, magnitude))
				{
					m_eBallState = eBallState.BALL_STATE_ROLLING_FLYING;
					v3PreNormal = m_v3Normal;
				}
				else
				{
					v3To = rayHit.point;
					v3PreNormal = rayHit.normal;
				}

				m_v3Position = v3Pos;

                if ((m_v3Position - v3To).magnitude > (m_fRadius * 2f))
                {
                    v3PreNormal = m_v3Normal;
                    m_eBallState = eBallState.BALL_STATE_ROLLING_FLYING;
                }

			}
			else
			{
				bCheckRayCast = true;
				v3PreNormal = rayHit.normal;
				v3To = rayHit.point;

				if ((m_v3Position - v3To).magnitude > (m_fRadius + 0.2f))
				{
					m_eBallState = eBallState.BALL_STATE_ROLLING_FLYING;
				}
				else
				{
					m_v3Position = v3To + v3PreNormal * m_fRadius;

					string strGrassType = rayHit.collider.tag;

                    // Untagged terrain on GIS courses takes its surface name from the dominant
                    // texture at the hit point.
                    if (PremiumCourse.IsGIS && strGrassType == "Untagged" && rayHit.collider is TerrainCollider)
                    {
                        strGrassType = DragTable.GetMainTexture(rayHit.point);
                    }

                    // The surface data drive rolling friction, and SetModifyBallState can end the
                    // roll in the cup, water or out of bounds.
                    SetCollideGrassData(strGrassType);
					m_scrDataTable.GetGrassPhys(strGrassType, ref m_sGrassPhys);

					SetModifyBallState(m_eGrassKind);
				}
			}
		}

		// Runs after a step that had collisions, when the probe hit an upward-facing surface. If
		// the normal velocity is now outward and no smaller than before (with 0.2 slack for slow
		// exits under 4), the ball is lifted to one radius above the contact unless something
		// blocks that move.
		if (0 != m_iBallCollide)
		{
			float fInDotN, fOutDotN;

			fInDotN = Vector3.Dot(m_v3PreviousVelocity, m_v3Normal);
			fOutDotN = Vector3.Dot(m_v3Velocity, m_v3Normal);

			if ((fInDotN < 0) && (fOutDotN > 0) && ((-1f) * fInDotN) <= fOutDotN ||
				((fInDotN > 0) && (fOutDotN > 0) && (fInDotN <= fOutDotN)) ||
				((fInDotN < 0) && (fOutDotN < 4.0f) && (fOutDotN > 0) && ((-1f) * fInDotN) <= (fOutDotN + 0.2f)))
			{
				if (bCheckRayCast)
				{
					Vector3 v3UpVector = new Vector3(0, 1, 0);
					if (Vector3.Dot(m_v3Normal, v3UpVector) > 0f)
					{
						Vector3 v3Up = v3To + m_v3Normal * m_fRadius;

						m_v3MovLength = v3Up - m_v3Position;
						m_v3DirNormal = m_v3MovLength;
						m_v3DirNormal.Normalize();

						float magnitude = m_v3MovLength.magnitude;

						if (!Physics.Raycast(m_v3Position, m_v3MovLength, out rayHit, magnitude))
						{
							v3PreNormal = m_v3Normal;
							m_v3Position = v3Up;
						}
						else
						{
							v3To = rayHit.point;
							v3PreNormal = rayHit.normal;
						}
					}
				}
			}
		}

		m_v3PreviousVelocity = m_v3Velocity;

		// Restores the planned displacement that the probes overwrote and commits the new normal.
		m_v3MovLength = v3PreMov;
		m_v3Normal = v3PreNormal;
		m_v3DirNormal = m_v3MovLength;
		m_v3DirNormal.Normalize();

        if (m_eBallState == eBallState.BALL_STATE_ROLLING)
        {
			v3Tan = new Vector3(0f, 0f, 0f);
			v3Rol = new Vector3(0f, 0f, 0f);

			// Rolling gets its friction force, contact torque and spin about the normal from
			// GetRollingTangentialExternalForce3, each truncated to 0.001. The cross product turns
			// the contact torque about the normal.
			v3Rol = GetRollingTangentialExternalForce3(
				dt,
				ref xpv3ToAngle,
				xv3Velocity,
				xv3AngularVelocity,
				0f, ref v3Tan);

			v3Rol = CutUnderValue(v3Rol, 1000);
			xpv3ToAngle = CutUnderValue(xpv3ToAngle, 1000);
			v3Tan = CutUnderValue(v3Tan, 1000);

			xpv3ToAngle = Vector3.Cross(m_v3Normal, xpv3ToAngle);
			xpv3ToAngle += v3Tan;				

			// Compares the direction to the next point under free fall with the direction along
			// the surface. If free fall does not drop below the surface path, the ground falls
			// away faster than gravity pulls the ball, so it becomes AFTERBOUNCE and only gravity
			// applies.
			Vector3 v3NextPos = GetNextPos(v3underAtmosphereGravity, dt, eBallState.BALL_STATE_FLYING, xv3Velocity);

			v3NextPos -= m_v3Position;
			v3NextPos.Normalize();

			Vector3 v3NextPos2 = GetNextPos(v3Rol, dt, eBallState.BALL_STATE_ROLLING, xv3Velocity);

			v3NextPos2 -= m_v3Position;
			v3NextPos2.Normalize();

			if (v3NextPos.y >= v3NextPos2.y)
			{
				m_eBallState = eBallState.BALL_STATE_AFTERBOUNCE;

				return v3underAtmosphereGravity;
			}

			return v3Rol;
		}
		else if (m_eBallState != eBallState.BALL_STATE_STOP)
		{
			float fElastic;
			// The radius in physics units; its square times π is the cross-section area used by
			// drag and Magnus force.
			float fShockPower = m_fRadius / m_fUnit;

			v3Rol.Set(0f, 0f, 0f);
            v3underAtmosphereGravity.Set(0f, -9.8f * m_sBallPhys.fMass, 0f);
			v3Force.Set(0f, 0f, 0f);

			Vector3 v3CurWind = Vector3.zero;

			// Air density plus up to 0.2 for temperature: 30 degrees adds 0.2 × e^-4 ≈ 0.004, and
			// 0 degrees adds the full 0.2.
			fElastic = m_sNature.fAirDensity;
            fElastic += GetGraph2_Value((m_sNature.fTemperature / 30.0f)) * 0.2f;

            if (m_bGuessShot) v3CurWind = new Vector3(0,0,0);
            else v3CurWind = new Vector3(m_sNature.fv3WindX, m_sNature.fv3WindY, m_sNature.fv3WindZ);

            float fGraph;
            // Drag is quadratic: relative air velocity times its own magnitude, pointing from the
            // ball's velocity toward the wind.
            float fVal = (xv3Velocity - v3CurWind).magnitude;
            v3Force = v3CurWind - xv3Velocity;
            v3Force *= v3Force.magnitude;

            // Blends two drag coefficients by air speed. With the defaults 45 and 75, speeds up to
            // 45 give 1 (fAirFriction2 only), 60 gives e^-1 ≈ 0.37 and 75 gives about 0.018,
            // almost all fAirFriction.
            fGraph = GetGraph2_Value((fVal - m_fCriticalMagnusMin) / (m_fCriticalVelocity - m_fCriticalMagnusMin));
            Vector3 v3Efff = new Vector3(0.0f, 0.0f, 0.0f);
            Vector3 v3Eff = new Vector3(0.0f, 0.0f, 0.0f);

            Vector3 v3From = v3Force * (m_sBallPhys.fAirFriction2 * fElastic * fShockPower * fShockPower * 3.1415927f);
            v3Eff = v3Force * (m_sBallPhys.fAirFriction * fElastic * fShockPower * fShockPower * 3.1415927f);

            v3Force = v3From * fGraph + v3Eff * (1f - fGraph);
            v3Rol += v3Force;

            // The Magnus force is scaled by fGraph, so it fades as speed rises through the band.
            // Spin magnitude over m_fMagParamForVel goes through the saturating curve and
            // m_fMagParamForAngle. The cross product gives a force perpendicular to the spin axis
            // and the velocity; the second term acts along velocity, against it with the default
            // -0.002.
            if (fGraph > 0.0f)
            {
                v3Force.Set(0f, 0f, 0f);

                Vector3 v3EffectedVal = xv3Velocity;
                v3EffectedVal *= fVal;
                v3EffectedVal *= m_fMagParamForVel2;

                Vector3 v3RotDir = xv3AngularVelocity;

                float magunusPower = v3RotDir.magnitude;
                v3RotDir.Normalize();
                magunusPower /= m_fMagParamForVel;
                magunusPower = GetGraph1_Value(magunusPower);
                magunusPower *= m_fMagParamForAngle;

                v3Force = Vector3.Cross(v3RotDir, v3EffectedVal) * (magunusPower * fShockPower * fShockPower * 3.1415927f * fElastic * m_fMagParam) +
                    v3EffectedVal * (magunusPower * fShockPower * fShockPower * 3.1415927f * fElastic * m_fMagnusToAirfriction);

                Vector3 outputForce2 = v3Force * fGraph;
                v3Rol += outputForce2;

                // Flags the step when the vertical lift exceeds the ball's weight.
                if (outputForce2.y > -v3underAtmosphereGravity.y)
                {
                    m_bMagunusEffect = true;
                }
            }

            v3Rol += v3underAtmosphereGravity;

            // transform unit
            v3Rol = CutUnderValue(v3Rol, 1000);

            // Air torque replaces whatever xpv3ToAngle held.
            xpv3ToAngle = CalculateExtTorque2(xv3AngularVelocity);
            xpv3ToAngle = CutUnderValue(xpv3ToAngle, 1000);
        }

		return v3Rol;
	}


    public Vector3 CalculateExtTorque2(
		Vector3 v3AngularVelocity)
    {
        float fElastic;
        float fShockPower;

        // Linear spin decay: the torque is minus the angular velocity times fRotFriction, the air
        // factor and the radius in physics units, so spin shrinks in proportion to itself.
        fElastic = m_sNature.fAirDensity;
        fElastic += GetGraph2_Value((m_sNature.fTemperature / 30.0f)) * 0.2f;
        fShockPower = m_fRadius / m_fUnit;

        Vector3 v3underAtmosphereGravity = new Vector3(0f, 0f, 0f);
        Vector3 v3Force = v3AngularVelocity * (m_sBallPhys.fRotFriction * fElastic * fShockPower) * -1f;

        return v3Force;
    }

    public void AccumMotion()
	{
		// One integration step: forces, collision resolution along the planned displacement, the
		// rolling stop test, the move and a sample. Local p and dt shift across bounces but their
		// sum stays the original end time: p = 1.00, dt = 0.05 and a correction of 0.02 give p =
		// 1.02, dt = 0.03, and the clock still ends at 1.05.
		float p = m_fCurrentTime;
		float dt = m_fTimeInterval;

		CalculateBallMotion(p, dt);

		// Keeps a rolling ball on the surface: when the step points away from the normal, the
		// normal components of displacement and velocity are removed.
		if (m_eBallState == eBallState.BALL_STATE_ROLLING)
		{
			Vector3 v3SubNormal = Vector3.zero;
			if (Vector3.Dot(m_v3Normal, m_v3DirNormal) > 0.0f)
			{
				v3SubNormal = m_v3Normal * Vector3.Dot(m_v3Normal, m_v3MovLength);
				m_v3MovLength = m_v3MovLength - v3SubNormal;
				m_v3DirNormal = m_v3MovLength;
				m_v3DirNormal.Normalize();

				v3SubNormal = m_v3Normal * Vector3.Dot(m_v3Normal, m_v3Velocity);
				m_v3Velocity = m_v3Velocity - v3SubNormal;
			}
		}

		float fSegLength = m_v3MovLength.magnitude;
		Vector3 v3Normal;

		m_iBallCollide = 0;
		bool bTree = false;

		// Each hit shortens the step. The bounce moves the ball to the contact and leaves the
		// remainder in m_v3MovLength, which becomes the next ray from the new position. The loop
		// ends when the ray reaches free space or a terminal state breaks out.
		while (Physics.Raycast(m_v3Position, m_v3MovLength, out rayHit, fSegLength))
		{
			Vector3 v3Hitpoint = rayHit.point;
			v3Normal = rayHit.normal;

			// Center position of a ball resting on this hit.
			Vector3 v3Pos = v3Hitpoint + v3Normal * m_fRadius;
			float fOldPercent = 0f;
			/* decide */
			/* hit terrain */
			float fPrintTerm = 0.001f;
			float fCooper = 1.01f;

			string hitTagName = rayHit.collider.tag;

            if (PremiumCourse.IsGIS && hitTagName == "Untagged" && rayHit.collider is TerrainCollider)
            {
                hitTagName = DragTable.GetMainTexture(rayHit.point);
            }

            // Guess runs look only at the first hit and end at the first landing that is not a
            // tree, wall or leaves.
            if (m_bGuessShot)
			{
				if ((m_eBallState == eBallState.BALL_STATE_FLYING) && 
					(hitTagName != "TREE") && 
                    (hitTagName != "Wall") && 
                    (hitTagName != "LEAVES"))
				{
					m_vGuessShotPos = rayHit.point;
					m_eBallState = eBallState.BALL_STATE_STOP;
				}
				break;
			}
			else
			{
				// Repeated hits in one step widen the snap tolerance and the push-out factor.
				// Counts 6 to 10 use 0.01 and 1.02, 11 uses 0.1 and 1.03, and 12 to 20 use 0.2 and
				// 1.05; above 20 the ball stops.
				if (m_iBallCollide > 20)
				{
					m_eBallState = eBallState.BALL_STATE_STOP;
				}
				else if (m_iBallCollide > 11)
                {
                    fPrintTerm = 0.2f;
                    fCooper = 1.05f;
                }
                else if (m_iBallCollide > 10)
                {
                    fPrintTerm = 0.1f;
                    fCooper = 1.03f;
                }
                else if (m_iBallCollide > 5)
                {
                    fPrintTerm = 0.01f;
                    fCooper = 1.02f;
                }
			}

			SetCollideGrassData(hitTagName);

			m_scrDataTable.GetGrassPhys(hitTagName, ref m_sGrassPhys);

			SetModifyBallState(m_eGrassKind);

			// Terminal states end the loop. Within 2.5 radii of the cup horizontally (0.1 with
			// radius 0.04), the cup is forced and the ball lifted slightly.
			if ((m_eBallState == eBallState.BALL_STATE_STOP) || 
				(m_eBallState == eBallState.BALL_STATE_OB) || 
				(m_eBallState == eBallState.BALL_STATE_IN_WATER) ||
				(m_eBallState == eBallState.BALL_STATE_IN_HOLECUP))
			{
				Vector3 v3Dis = Vector3.zero;
				v3Dis = m_vGoalPos - m_v3Position;
				v3Dis.y = 0f;

				if (v3Dis.magnitude < m_fRadius*2.5f)
				{
					// 홀컵에 붙이기
					SetCollideGrassData("Cup");

					SetModifyBallState(m_eGrassKind);

					m_v3Position.y += m_fRadius * fCooper;

                    break;
                }
				else
				{
					break;
				}
			}

			// Hits on leaves do not count toward the collision limit unless the ball has to be
			// snapped back off the surface. Once leaves have been hit in a step, later hits in that
			// step count only in that case too.
			if (hitTagName == "LEAVES")
			{
				bTree = true;
			}

			if (!bTree)
			{
				m_iBallCollide++;
			}

            float magnitude = dt;

			/* decide calculating case */
			if ((m_v3Position.x < (v3Pos.x + fPrintTerm)) && 
				(m_v3Position.x > (v3Pos.x - fPrintTerm)) && 
				(m_v3Position.y < (v3Pos.y + fPrintTerm)) && 
				(m_v3Position.y > (v3Pos.y - fPrintTerm)) && 
				(m_v3Position.z < (v3Pos.z + fPrintTerm)) && 
				(m_v3Position.z > (v3Pos.z - fPrintTerm)))
			{
				if (bTree)
				{
					m_iBallCollide++;
				}

				m_v3Position = v3Hitpoint + v3Normal * m_fRadius * fCooper;
			}
			else
			{
				// The normal must be stored first, because ApplyCollisionEffect3 uses m_v3Normal
				// for its spin update.
				m_v3Normal = v3Normal;
				/*processing ball collision*/

				fOldPercent = ApplyCollisionEffect3(
					v3Hitpoint,
					v3Normal,
					p, dt);

                // The first contact after flight turns the state into a bounce.
                if (m_eBallState == eBallState.BALL_STATE_FLYING)
                {
                    m_eBallState = eBallState.BALL_STATE_AFTERBOUNCE;
                }

                if ((magnitude != 0f) && (fOldPercent != 0f))
				{
					p += fOldPercent;
					dt -= fOldPercent;

					// An extra sample at the contact instant lets playback show the bounce point.
					if (!m_bGuessShot)
					{
						BallMotion ballMotion;
						ballMotion.time = p;
						ballMotion.position = m_v3Position;
						ballMotion.angularaxis = m_v3AngleAxi;
						// Converts radians to degrees (57.29578) and divides by the radius.
						// RenderBallLerp turns the ball by this many degrees per second about the
						// axis.
						ballMotion.angularvel = (m_fAngleVelocity * 57.29578f) / m_fRadius;
						ballMotion.eState = m_eBallState;
						ballMotion.eGrKind = m_eGrassKind;
						ballMotion.bMagunus = m_bMagunusEffect;

						m_BallMotionList.Add(ballMotion);
					}
				}

				m_v3DirNormal = m_v3MovLength;
				m_v3DirNormal.Normalize();
				fSegLength = m_v3MovLength.magnitude;
			}
		}

		// rolling force external force

		if (m_eBallState == eBallState.BALL_STATE_ROLLING)
		{
			// A default axis keeps a valid rotation axis when a rolling ball has no spin.
			if (m_v3AngleAxi.magnitude == 0.0f)
			{
				m_v3AngleAxi.Set(1f, 0f, 0f);
			}

			// Stop test; every case needs a nonzero normal. Off the green, speed and spin must
			// both be at most 9 radii (0.36). On the green, both must be at most m_fWStopDiv radii
			// (0.1 by default) with m_bDontStop clear. Anywhere, speed at most 0.1 with spin at
			// most 0.0001 also stops the ball.
			if ((m_sGrassPhys.strName != "Green")
				&& (m_v3Normal.magnitude != 0f)
				&& (m_v3Velocity.magnitude <= (m_fRadius * 9f)
				&& m_v3AngularVelocity.magnitude <= (m_fRadius * 9f))
				|| (m_sGrassPhys.strName == "Green")
				&& (m_v3Normal.magnitude != 0f) 
				&& (m_v3Velocity.magnitude <= (m_fRadius * m_fWStopDiv) 
				&& m_v3AngularVelocity.magnitude <= (m_fRadius * m_fWStopDiv))
				&& (!m_bDontStop)
				|| (m_v3Normal.magnitude != 0f)
				&& (m_v3Velocity.magnitude <= 0.1f)
				&& (m_v3AngularVelocity.magnitude <= 0.0001f))
			{
				m_v3Velocity.Set(0f, 0f, 0f);
				m_v3AngularVelocity.Set(0f, 0f, 0f);
				m_fAngleVelocity = 0;
				m_v3AngleAxi.Set(0f, 0f, 0f);

				// state change into stop
				m_eBallState = eBallState.BALL_STATE_STOP; 
			}
		}
		else
		{
			m_fAngleVelocity = m_v3AngularVelocity.magnitude;
			m_v3AngleAxi = m_v3AngularVelocity.normalized;
		}

		m_iMotionCnt++;

		// Terminal states keep the position of the last contact.
		if (m_eBallState != eBallState.BALL_STATE_IN_HOLECUP &&
			m_eBallState != eBallState.BALL_STATE_OB &&
			m_eBallState != eBallState.BALL_STATE_STOP &&
			m_eBallState != eBallState.BALL_STATE_IN_WATER)
		{
			m_v3Position += m_v3MovLength;
			AccumCnt++;
		}


		// Real shots store a full sample; guess runs store only the position.
		if (!m_bGuessShot)
		{
			BallMotion ballMotion;
			ballMotion.time = p + dt;
			ballMotion.position = m_v3Position;
			ballMotion.angularaxis = m_v3AngleAxi;
			ballMotion.angularvel = (m_fAngleVelocity * 57.29578f) / m_fRadius;
			ballMotion.eState = m_eBallState;
			ballMotion.eGrKind = m_eGrassKind;
			ballMotion.bMagunus = m_bMagunusEffect;

			if (m_vMaxHeightPos.y < m_v3Position.y)
			{
				m_vMaxHeightPos = m_v3Position;
			}

			m_BallMotionList.Add(ballMotion);

		}
		else
		{
			if (m_vMaxHeightPos.y < m_v3Position.y)
			{
				m_vMaxHeightPos.y = m_v3Position.y;
			}

			m_BallGuessMotionList.Add(m_v3Position);
		}

        m_fCurrentTime = p + dt;
	}

	public void InitPrevCalculation()
	{
		// Resets the integrator for a new shot. A putter's launch velocity is scaled by
		// m_fPuttingPower and its spin cleared; the state becomes START, the clock zero and the
		// first step 0.05. m_v3Position must already hold the ball's start.
		if (m_sClubPhys.iClubType == (int)DataHeader.eClubKind.CBTYPE_PUTTER)
		{
			m_v3Velocity *= m_fPuttingPower;

			m_v3AngleAxi = m_v3AngularVelocity;
			m_v3AngleAxi.Normalize();
            m_v3AngularVelocity.Set(0f, 0f, 0f);
            m_fAngleVelocity = 0f;

		}
		else
		{
			m_v3AngleAxi = m_v3AngularVelocity;
			m_v3AngleAxi.Normalize();
			m_fAngleVelocity = m_v3AngularVelocity.magnitude;
		}

		m_eBallState = eBallState.BALL_STATE_START;
		m_fTimeInterval = 0.05f;
		m_fCurrentTime = 0.0f;
		m_fStartRollingTime = 0f;

		// The start surface name maps to a kind; any other name, including Tee, falls to
		// GRASS_TZONE.
		if(m_sGrassPhys.strName == "Fairway")
		{
			m_eGrassKind = DataHeader.eGrassKind.GRASS_FAIRWAY;
		}
		else if (m_sGrassPhys.strName == "Rough")
		{
			m_eGrassKind = DataHeader.eGrassKind.GRASS_ROUGH;
		}
		else if (m_sGrassPhys.strName == "Bunker")
		{
			m_eGrassKind = DataHeader.eGrassKind.GRASS_BUNKER;
		}
		else if (m_sGrassPhys.strName == "Green")
		{
			m_eGrassKind = DataHeader.eGrassKind.GRASS_GREEN;
		}
		else if (m_sGrassPhys.strName == "Cup")
		{
			m_eGrassKind = DataHeader.eGrassKind.GRASS_HOLECUP;
		}
		else 
		{
			m_eGrassKind = DataHeader.eGrassKind.GRASS_TZONE;
		}

		if (!m_bGuessShot)
		{
			// A real shot gets a new playback list seeded with the start sample, which also
			// records m_v3StartPosition. The near-cup flag is only ever set here, when the start
			// is within 40 units of the cup.
			m_BallMotionList.Clear();

			BallMotion ballMotion;
			ballMotion.time = m_fCurrentTime;
			ballMotion.position = m_v3StartPosition = m_v3Position;
			ballMotion.angularaxis = m_v3AngleAxi;
			ballMotion.angularvel = m_fAngleVelocity;
			ballMotion.eState = m_eBallState;
			ballMotion.eGrKind = m_eGrassKind;
			ballMotion.bMagunus = false;

			sw.Start();
			m_bMakingMotionList = true;

			m_vMaxHeightPos.y = -10000f;
			
			Vector3 v3 = m_v3Position - m_vGoalPos;
			if (v3.magnitude < 40f)
			{
				m_bNearCupChecked = true;
			}

			m_iPrevMotionCntPerFrame = 10;

			m_BallMotionList.Add(ballMotion);
		}
		else
		{
			// Guess runs keep positions only.
			m_BallGuessMotionList.Clear();
			m_BallGuessMotionList.Add(m_v3Position);
		}
	}

	public void DoPrevCalculationPerFrame()
	{
		// For a real shot, runs at most m_iPrevMotionCntPerFrame steps per call while the list is
		// being made; a terminal state ends the list and calls RenderProcess. A guess run goes
		// synchronously in one call until the ball rolls, stops or enters water, then restores the
		// grass data the collisions overwrote.
		AccumCnt = 0;
		int i = 0;

		if (!m_bGuessShot)
		{
			while (m_bMakingMotionList && m_iPrevMotionCntPerFrame > i)
			{
				AccumMotion();

				// m_fStartRollingTime follows the clock until the ball rolls, so a roll longer
				// than 10 s, or a shot longer than 20 s, is forced to stop.
				if (m_eBallState != eBallState.BALL_STATE_ROLLING)
				{
					m_fStartRollingTime = m_fCurrentTime;
				}

				if (m_fCurrentTime - m_fStartRollingTime > 10f || m_fCurrentTime > 20f)
				{
                    m_eBallState = eBallState.BALL_STATE_STOP;
				}

				// The state after this step sets the next step's size: 0.02 rolling, 0.05 flying,
				// 0.01 after bounces and when leaving the ground, 0.05 otherwise.
				switch (m_eBallState)
				{
					case eBallState.BALL_STATE_ROLLING:
						m_fTimeInterval = 0.02f;
						break;

					case eBallState.BALL_STATE_FLYING:
						m_fTimeInterval = 0.05f;
						break;

					case eBallState.BALL_STATE_AFTERBOUNCE:
                    case eBallState.BALL_STATE_ROLLING_FLYING:
                        m_fTimeInterval = 0.01f;
                        break;

					case eBallState.BALL_STATE_STOP:
					case eBallState.BALL_STATE_IN_HOLECUP:
                    case eBallState.BALL_STATE_IN_WATER:
                    case eBallState.BALL_STATE_OB:
                        {
                            m_bMakingMotionList = false;
                            
                            sw.Stop();
                            UnityEngine.Debug.LogError(sw.ElapsedMilliseconds.ToString());
                            
                            RenderProcess();
						}				
						break;

					default:
						m_fTimeInterval = 0.05f;
						break;
				}

                // Within 15 units of the cup (225 is 15 squared), steps shrink to 0.01 whatever
                // the state.
                if (Vector3.SqrMagnitude(m_vGoalPos - m_v3Position) < 225.0f)
                {
                    m_fTimeInterval = 0.01f;
                }

                i++;
            }

			if (!m_bMakingMotionList)
			{
				m_vFinalPosition = m_v3Position;
			}
		}
		else
		{
            string strPrevGrassType = m_sGrassPhys.strName;

			while (
				(m_eBallState != eBallState.BALL_STATE_ROLLING)
				&& (m_eBallState != eBallState.BALL_STATE_STOP)
				&& (m_eBallState != eBallState.BALL_STATE_IN_WATER))
			{
				AccumMotion();
				// Guess runs are cut off after 15 simulated seconds.
				if (m_fCurrentTime > 15f)
				{
                    m_eBallState = eBallState.BALL_STATE_STOP;
				}
			}

			// Collisions reload m_sGrassPhys, so restoring it keeps the start surface for the next
			// guess or real shot.
			m_scrDataTable.GetGrassPhys(strPrevGrassType, ref m_sGrassPhys);
		}
	}

	//
	// cuting off under third decimal places
	//
	public Vector3 CutUnderValue(
		Vector3 vValue,
		int iLimit)
	{
		// Truncates each component toward zero to a multiple of 1/iLimit: with 1000, 1.23456
		// becomes 1.234 and -1.23456 becomes -1.234. The scaled value passes through int, so with
		// iLimit 1000 components must stay within about ±2.1 million.
		int i = ((int)(vValue.x * iLimit));
		vValue.x = ((float)(i) / (float)iLimit);

		i = (int)(vValue.y * iLimit);
		vValue.y = ((float)(i) / (float)iLimit);

		i = (int)(vValue.z * iLimit);
		vValue.z = ((float)(i) / (float)iLimit);

		return vValue;
	}

    /// <summary>
    /// calculate spined after ball bouncing
    /// </summary>
    /// <returns>The collision effect3.</returns>
    /// <param name="v3Position">V3 position.</param>
    /// <param name="v3Normal">V3 normal.</param>
    /// <param name="fTime">Time.</param>
    /// <param name="dt">Weight time.</param>
    public float ApplyCollisionEffect3(
		Vector3 v3Position, 
		Vector3 v3Normal,
		float fTime,
		float dt)
	{
		Vector3 v3In, v3Tan, v3Rol, v3PlaneAngVel;
		Vector3 v3NewVel, v3Temp;
		float magnitude, fCorrectionTime = 0.0f;

		// Moves the ball to rest one radius above the contact and keeps the part of the planned
		// displacement past it. It returns the share of dt spent reaching the contact: a 0.5 step
		// with 0.2 to the contact and dt 0.05 gives 0.02, capped at dt. A zero step length or dt
		// returns dt.
		v3Normal.Normalize();

		v3In = m_v3Position;
		v3Tan = m_v3MovLength;
		m_v3MovLength = (m_v3Position + m_v3MovLength) - v3Position - v3Normal * m_fRadius;
		m_v3Position = v3Position + v3Normal * m_fRadius;

		float magVal = v3Tan.magnitude;
		float magVal_1 = (m_v3Position - v3In).magnitude;

		if ((magVal * dt) != 0.0f)
		{
			fCorrectionTime = (magVal_1 / magVal) * dt;
		}
		else
		{
			fCorrectionTime = dt;
		}

		if (fCorrectionTime > dt)
		{
			fCorrectionTime = dt;
		}
		// A rolling ball reflects off the obstacle, then the double cross product removes the
		// normal component, so it slides along the face. Leaves only damp the ball by
		// fNormalImpact.
		if (m_eBallState == eBallState.BALL_STATE_ROLLING)
		{
			if (m_sGrassPhys.strName == "LEAVES")
			{
				m_v3Velocity *= m_sGrassPhys.fNormalImpact;
				m_v3MovLength *= m_sGrassPhys.fNormalImpact;
			}
			else
			{
				m_v3Velocity = Vector3.Reflect(m_v3Velocity, v3Normal);
				m_v3MovLength = Vector3.Reflect(m_v3MovLength, v3Normal);
				v3Temp = Vector3.Cross(m_v3MovLength, v3Normal);
				m_v3MovLength = Vector3.Cross(v3Normal, v3Temp);
				v3Temp = Vector3.Cross(m_v3Velocity, v3Normal);
				m_v3Velocity = Vector3.Cross(v3Normal, v3Temp);
            }
		}
		else
		{
			if (m_sGrassPhys.strName == "LEAVES")
			{
				m_v3Velocity *= m_sGrassPhys.fNormalImpact;
				m_v3MovLength *= m_sGrassPhys.fNormalImpact;
			}
			else
			{
				Vector3 v3AirResist = new Vector3(0f, 0f, 0f);
				Vector3 v3tq = new Vector3(0f, 0f, 0f);

				Vector3 v3ResistForce = new Vector3(0f, 0f, 0f);

				Vector3 v3FromShockAngle = new Vector3(0f, 0f, 0f);
                // bounce effect
                float fCofRes = -1.0f * Vector3.Dot(v3Normal, m_v3DirNormal);
				// Tangential velocity and spin in physics units, the inputs to the contact
				// friction model.
				v3Temp = Vector3.Cross(v3Normal, m_v3Velocity);
				v3Temp = Vector3.Cross(v3Temp, v3Normal);
				v3Temp /= m_fUnit;

				v3ResistForce = m_v3AngularVelocity / m_fUnit;

				// Normal impact momentum, positive when moving into the surface. It is passed on
				// as shock power, where above 10 × mass it selects the surface's critical impact
				// coefficients.
				float fVelSlerray = -1.0f * Vector3.Dot(v3Normal, m_v3Velocity) * m_sBallPhys.fMass / m_fUnit;

				float fImpactTime = m_sGrassPhys.fImpactTime;

				v3AirResist = GetRollingTangentialExternalForce3(
					fImpactTime,
					ref v3FromShockAngle,
					v3Temp,
					v3ResistForce,
					fVelSlerray,
					ref v3tq);

				v3AirResist = CutUnderValue(v3AirResist, 1000);
				v3FromShockAngle = CutUnderValue(v3FromShockAngle, 1000);
				v3tq = CutUnderValue(v3tq, 1000);
								
				// Friction acts over the surface's impact time: force and torque are multiplied by
				// fMultiMass, the impact time and m_fUnit.
				m_v3Velocity += v3AirResist * m_sBallPhys.fMultiMass * fImpactTime * m_fUnit;
				m_v3AngularVelocity += Vector3.Cross(m_v3Normal, (v3FromShockAngle * m_sBallPhys.fMultiMass * fImpactTime * m_fUnit));
				m_v3AngularVelocity += v3tq * m_sBallPhys.fMultiMass * fImpactTime * m_fUnit;
				
                // On FLAG, fast hits (speed over 200) keep 20% of speed and spin; slower ones keep
                // 70% of speed and 60% of spin.
                if (m_sGrassPhys.strName == "FLAG")
                {
                    if (m_v3Velocity.magnitude > 200.0f)
                    {
                        m_v3AngularVelocity *= 0.2f;
                        m_v3Velocity *= 0.2f;
                    }
                    else
                    {
                        m_v3AngularVelocity *= 0.6f;
                        m_v3Velocity *= 0.7f;
                    }
                }
                m_v3MovLength = m_v3Velocity * dt;
                m_fAngleVelocity = m_v3AngularVelocity.magnitude;
                m_v3AngleAxi = Vector3.Normalize(m_v3AngularVelocity);


				// elastic coefficient
				if (fVelSlerray > (9.8f * m_sBallPhys.fMass * m_sGrassPhys.fCriticalImpactNor))		
				{
					m_v3Velocity += v3Normal * 9.8f * m_sGrassPhys.fCriticalImpactNor * m_fUnit;
                    m_v3MovLength = m_v3Velocity * dt;

					fCofRes = m_sGrassPhys.fBoundImpactMin + (1f - m_sGrassPhys.fBoundImpactMin) * (1f - fCofRes);
				}
				else
				{
					m_eBallState = eBallState.BALL_STATE_ROLLING;
					fCofRes = 0f;
				}

				// fNormalImpact times restitution applies to both the velocity and the remaining
				// displacement.
				v3NewVel = ReflectAdjustElastic(m_v3Velocity, v3Normal, m_sGrassPhys.fNormalImpact * fCofRes);
				m_v3Velocity = v3NewVel;
				v3NewVel = ReflectAdjustElastic(m_v3MovLength, v3Normal, m_sGrassPhys.fNormalImpact * fCofRes);
				m_v3MovLength = v3NewVel;
			}
		}

		return fCorrectionTime;
	}

	public Vector3 ReflectAdjustElastic(
		Vector3 vIndirection,
		Vector3 vNormal,
		float fElastic)
	{
		Vector3 v3In;
		Vector3 v3Elastic, v3Horizon, v3Temp;
		float magVal;

		// Keeps the tangential part of vIndirection and reverses its normal part scaled by
		// fElastic: v = (3, -4, 0) with an up normal and 0.5 gives (3, 2, 0). vNormal must be unit
		// length.
		v3In = -1f * vIndirection;
		magVal = Vector3.Dot(vNormal, v3In);

		v3Elastic = vNormal * (magVal * fElastic);

		v3Temp = Vector3.Cross(v3In, vNormal);
		v3Horizon = Vector3.Cross(vNormal, v3Temp);
		v3Horizon *= -1f;

		return (v3Elastic + v3Horizon);
	}

	public Vector3 GetRollingTangentialExternalForce3(
		float dt,
		ref Vector3 xpv3ToAngle,
		Vector3 xv3Velocity,
		Vector3 xv3AngularVelocity,
		float xfShockPower,
		ref Vector3 xpv3ToHorizontalAngle)
	{
		// Contact friction model for rolling and bounces, in physics units. It compares momentum
		// along the surface with the momentum implied by spin at the contact, applies friction
		// that drives them toward rolling without slip, and adds slope pull. Torque returns in
		// xpv3ToAngle and spin about the normal in xpv3ToHorizontalAngle. It may overwrite
		// m_v3AngularVelocity and m_bDontStop.
		Vector3 v3ArraySlide = new Vector3(0f, 0f, 0f);
		Vector3 v3OutForce = new Vector3(0f, 0f, 0f);
		Vector3 v3Weight = new Vector3(0f, 0f, 0f);
		Vector3 v3Gravity = new Vector3(0f, 0f, 0f);

		float fVelImpFriction, fAngImpFriction, fVelocityFriction;
		float fMass, fCurrent_PerMass;

		// dt must be nonzero; several branches cancel a whole quantity within one step by
		// multiplying by this inverse.
		float fAti_dt = 1f / dt; /* inverse dealing with rounding errors */

		fMass = m_sBallPhys.fMass;

		fCurrent_PerMass = 1f / fMass;

		v3Weight.Set(0f, -9.8f * fMass * rollingUnit, 0f);
		v3ArraySlide.Set(0f, 0f, 0f);
		xpv3ToAngle.Set(0f, 0f, 0f);

		// With a unit normal the double cross product gives weight's component along the surface,
		// the downhill pull, scaled by m_fWGravityRolling.
		v3Gravity = Vector3.Cross(v3Weight, m_v3Normal);
		v3Gravity = Vector3.Cross(m_v3Normal, v3Gravity);
		v3Gravity *= m_fWGravityRolling;

		/*magnitude velocity*/
		Vector3 v3Power = xv3Velocity * fMass;
		// Momentum of the contact point due to spin; v3TanNormal is the spin about the normal,
		// scaled by mass.
		Vector3 v3Mag = Vector3.Cross(xv3AngularVelocity, m_v3Normal) * fMass;

		Vector3 v3ExecN, v3Temp;

		Vector3 v3TanNormal = m_v3Normal * (Vector3.Dot(m_v3Normal, xv3AngularVelocity) * fMass);

		v3Temp = Vector3.Cross(m_v3Normal, v3Power);
		v3Temp = Vector3.Cross(v3Temp, m_v3Normal);
		v3Temp.Normalize();

		// Projects the translational momentum onto the surface plane.
		v3Power = v3Temp * Vector3.Dot(v3Temp, v3Power);

		// Slip between spin and translation; fWinder is its size.
		v3ArraySlide = v3Mag - v3Power;

		v3ExecN = v3ArraySlide;
		float fWinder = v3ExecN.magnitude;

		v3ExecN.Normalize();

		float fFricVar, fHorizonVar, P_Rol, P_Fri, fAirRolFriction;
		Vector3 v3Rol = v3TanNormal;

        fAirRolFriction = v3Rol.magnitude;

        v3Rol.Normalize();

		// P_Fri is the friction at zero speed and P_Rol includes the rate of spin about the
		// normal. If P_Rol is below P_Fri, all normal spin is removed in one step; otherwise a
		// torque of size P_Rol opposes it.
		P_Fri = GetFrictionPower(0f, m_v3Normal, m_sGrassPhys.fTangentialFriction * 0.5f, xfShockPower, v3Weight);
        P_Rol = GetFrictionPower(fAirRolFriction * fCurrent_PerMass, m_v3Normal, m_sGrassPhys.fTangentialFriction * 0.5f, xfShockPower, v3Weight);

        if (P_Rol < P_Fri)
        {
            xpv3ToHorizontalAngle = v3TanNormal * -1f;
            xpv3ToHorizontalAngle = xpv3ToHorizontalAngle * fAti_dt;
        }
        else
        {
            xpv3ToHorizontalAngle = v3Rol * -P_Rol;
        }

        // fFricVar is the static slip threshold; fHorizonVar is the kinetic friction at rest, H
        // below.
        fFricVar =
            GetFrictionPower(0f, m_v3Normal, m_sGrassPhys.fTangentialFriction, xfShockPower, v3Weight);
        fHorizonVar =
            GetFrictionPower(0f, m_v3Normal, m_sGrassPhys.fMu_k, xfShockPower, v3Weight);

        float ffginvalue = v3Gravity.magnitude;

        // Slope pull between 0.6 and m_fWGravityLimitOverRolling (+0.5) times H is compressed: r =
        // (g - 0.6H) / (limit × H - 0.6H), and g becomes 0.6H + 0.4H(1 ∓ (r - 1)²), with minus
        // below r = 1. With H = 1 and limit 9, g = 4.8 gives r = 0.5 and a new g of 0.9.
        if (ffginvalue > fHorizonVar * 0.6f
             && (fHorizonVar * m_fWGravityLimitOverRolling) - (fHorizonVar * 0.6f) > 0.0f
             && ffginvalue <= (fHorizonVar * m_fWGravityLimitOverRolling) + 0.5f)
        {
            float fOverRate = (ffginvalue - fHorizonVar * 0.6f) / ((fHorizonVar * m_fWGravityLimitOverRolling) - (fHorizonVar * 0.6f));

            float fCalcVar = fOverRate - 1.0f;

            float fAddRate = fCalcVar * fCalcVar;

            if (fOverRate < 1.0f)
            {
                fAddRate *= -1.0f;
            }

            fAddRate++;

            ffginvalue = fHorizonVar * 0.6f + (fHorizonVar * 0.4f) * fAddRate;
            v3Gravity.Normalize();
            v3Gravity *= ffginvalue;
        }
        
        fVelImpFriction = 0.0f;
        fAngImpFriction = 0.0f;
        fVelocityFriction = 0f;
        float fVelTransRate = 0f, fForTransRate = 0f;
        float fVelAdjustedPower = 0f, fAngAdjustedPower = 0f;
        float fImpFriction, fAngTransRate;

        /* rolling frinction attenuation factor */
        Vector3 v3VelDir = v3Power;
        Vector3 v3AngDir = v3Mag;

        fAngAdjustedPower = v3AngDir.magnitude;
        v3AngDir.Normalize();

        fVelAdjustedPower = v3VelDir.magnitude;
        v3VelDir.Normalize();

        // impact conditions adds
        if (10.0f * m_sBallPhys.fMass < xfShockPower)
        {
            fImpFriction = m_sGrassPhys.fCriticalIncidentAngleWeight;
            fAngTransRate = m_sGrassPhys.fCriticalImpactTan;
        }
        else
        {
            fImpFriction = m_sGrassPhys.fTangentialFriction;
            fAngTransRate = m_sGrassPhys.fTranslateRate;
        }

        fVelImpFriction = GetFrictionPower(fVelAdjustedPower * fCurrent_PerMass,
           m_v3Normal,
           fImpFriction,
           xfShockPower,
           v3Weight);

        fVelTransRate = fVelImpFriction * fAngTransRate;

        fAngImpFriction = GetFrictionPower(fAngAdjustedPower * fCurrent_PerMass,
           m_v3Normal,
           fImpFriction,
           xfShockPower,
           v3Weight);

        fForTransRate = fAngImpFriction * fAngTransRate;

		// With slip above 0.001: if spin and translation oppose, both get friction and pass
		// fAngTransRate of it to the other. Otherwise friction acts on the difference, taking it
		// from the larger and passing fTranslateRate to the smaller.
		if (fWinder > 0.001f)
		{
			/* right tangential directional (firction winder direction) */
			if (Vector3.Dot(v3AngDir, v3VelDir) < 0.0f)
			{
				v3OutForce -= (v3VelDir * fVelImpFriction);
				v3OutForce += (v3AngDir * fForTransRate);

				xpv3ToAngle -= (v3AngDir * fAngImpFriction);
				xpv3ToAngle += (v3VelDir * fVelTransRate);
			}
			else if (fAngAdjustedPower > fVelAdjustedPower)
			{
				fAngImpFriction =
					GetFrictionPower((fAngAdjustedPower - fVelAdjustedPower) * fCurrent_PerMass,
					m_v3Normal,
					m_sGrassPhys.fTangentialFriction,
					xfShockPower,
					v3Weight);

				fAngTransRate = m_sGrassPhys.fTranslateRate;
				fForTransRate = fAngImpFriction * fAngTransRate;

				xpv3ToAngle -= (v3AngDir * (fAngImpFriction - fForTransRate));
				v3OutForce += (v3AngDir * fForTransRate);
			}
			else
			{
				fVelImpFriction =
					GetFrictionPower((fVelAdjustedPower - fAngAdjustedPower) * fCurrent_PerMass,
					m_v3Normal,
					m_sGrassPhys.fTangentialFriction,
					xfShockPower,
					v3Weight);

				fVelTransRate = fVelImpFriction * m_sGrassPhys.fTranslateRate;

				v3OutForce -= (v3VelDir * (fVelImpFriction - fVelTransRate));
				xpv3ToAngle += (v3VelDir * fVelTransRate);
			}

			// Slip within the static threshold locks spin to pure rolling from the velocity after
			// this force (ω = n × v). The result is written to m_v3AngularVelocity in world units
			// and the torque is cleared.
			if (fWinder <= fFricVar)
			{
				//vel -> angular vel
				v3Temp = xv3Velocity + v3OutForce * fCurrent_PerMass * dt;
				xv3AngularVelocity = Vector3.Cross(m_v3Normal, v3Temp);

				m_v3AngularVelocity = xv3AngularVelocity * m_fUnit;

				xpv3ToAngle.Set(0f, 0f, 0f);
				v3AngDir = Vector3.Cross(xv3AngularVelocity, m_v3Normal) * fMass;
				fAngAdjustedPower = v3AngDir.magnitude;
				v3AngDir.Normalize();
			}
		}

		// m_bDontStop follows whether slope pull exceeds 2H.
		if (fHorizonVar * 2f < ffginvalue)
		{
			m_bDontStop = true;
		}
		else
		{
			m_bDontStop = false;
		}

		/*If there's no command velocity, it will be a surface sliding */
		if ((fVelAdjustedPower <= fHorizonVar) &&
			(fAngAdjustedPower <= fHorizonVar))
		{
			fVelocityFriction =
				GetFrictionPower(
				fVelAdjustedPower * fCurrent_PerMass,
				m_v3Normal,
				m_sGrassPhys.fMu_k,
				xfShockPower,
				v3Weight);

			v3OutForce -= v3VelDir * fVelocityFriction;
			v3OutForce += v3Gravity;

			fVelocityFriction =
				GetFrictionPower(
				fAngAdjustedPower * fCurrent_PerMass, m_v3Normal,
				m_sGrassPhys.fMu_k,
				xfShockPower,
				v3Weight);

			xpv3ToAngle -= v3AngDir * fVelocityFriction;
			xpv3ToAngle += v3Gravity;

			//velocity 멈출때는 err을 잡아준다
			if (Vector3.Dot(
				v3OutForce * fCurrent_PerMass * dt + xv3Velocity,
				xv3Velocity) < 0.0f)
			{
				v3OutForce = xv3Velocity * fMass * -1f;
				v3OutForce = v3OutForce * fAti_dt;

				xpv3ToAngle =
					Vector3.Cross(xv3AngularVelocity, m_v3Normal) * fMass * -1f;

				xpv3ToAngle = xpv3ToAngle * fAti_dt;
			}
		}
		else
		{
			fVelocityFriction =
				GetFrictionPower(
				fVelAdjustedPower * fCurrent_PerMass, m_v3Normal,
				m_sGrassPhys.fMu_k,
				xfShockPower,
				v3Weight);

			v3OutForce -= v3VelDir * fVelocityFriction;
			v3OutForce += v3Gravity;

			fVelocityFriction =
				GetFrictionPower(
				fAngAdjustedPower * fCurrent_PerMass,
				m_v3Normal,
				m_sGrassPhys.fMu_k,
				xfShockPower,
				v3Weight);

			xpv3ToAngle -= v3AngDir * fVelocityFriction;
			xpv3ToAngle += v3Gravity;
		}

		// On hard impacts, any overshoot past zero velocity is taken off the force (×1.05) and
		// added to the torque.
		if (10.0f * fMass < xfShockPower)
		{
			v3Temp = v3OutForce * fCurrent_PerMass * dt + xv3Velocity;

			if (Vector3.Dot(v3Temp, xv3Velocity) < 0f)
			{
				v3Temp *= fMass * fAti_dt*1.05f;

				v3OutForce -= v3Temp;
				xpv3ToAngle += v3Temp;
			}
		}

		return v3OutForce;
	}

	//
	//
	//
	public float GetFrictionPower(
		float fVelocity,
		Vector3 xv3Normal,
		float xfFriction,
		float xfShockPower,
		Vector3 xv3Gra)
	{
		// Friction bound = f × |g| + v × f × (-n·g) + v × f × shock. With g = (0, -0.5, 0), an up
		// normal, f = 0.4, v = 2 and no shock, this is 0.2 + 0.4 = 0.6.
		float fDot = Vector3.Dot(xv3Normal, xv3Gra);
		fDot *= -1f;
		return xfFriction * xv3Gra.magnitude + fVelocity * xfFriction * fDot + fVelocity * xfFriction * xfShockPower;
	}

	public Vector3 GetNextPos(
		Vector3 xv3ExtForce,
		float xfDelta,
		eBallState eState,
		Vector3 xv3Velocity)
	{
		// Predicts the position after xfDelta. Non-rolling states apply the force; ROLLING uses
		// the input velocity without its normal component and ignores the force.
		Vector3 v3Accel = xv3ExtForce * m_sBallPhys.fMultiMass;
		Vector3 v3NextVel = xv3Velocity + v3Accel * xfDelta;

		if (eState == eBallState.BALL_STATE_ROLLING)
		{
			Vector3 v3SubNormal = m_v3Normal * Vector3.Dot(m_v3Normal, xv3Velocity);
			v3NextVel = xv3Velocity - v3SubNormal;
		}

		return m_v3Position + v3NextVel * xfDelta;
	}

	public float CutRange(float xfRange, float xfValue)
	{
		// Returns value / range clamped to [-1, 1]: range 0.5 with value 0.2 gives 0.4, and 0.7
		// gives 1. A zero range gives 0.
		if (xfRange == 0f)
		{
			return 0f;
		}

		if (xfValue >= xfRange)
		{
			return 1f;
		}

		if (xfValue <= -xfRange)
		{
			return -1f;
		}

		return xfValue / xfRange;
	}

	public void InitBallRenderingCtl()
	{
		// Puts both playback samples at the current transform, sets a 1 s delay before tracking,
		// and clears the list and the yard values.
		m_RenderCtl.sCurrBall.position = m_RenderCtl.sPrevBall.position = gameObject.transform.position;

		m_RenderCtl.fMaxPlayTime = 0f;
		m_RenderCtl.fCurPlayTime = 0f;
		m_RenderCtl.fWholeRenderTime = 0f;
		m_RenderCtl.fWholeRenderTimeDelay = 1.0f;

		m_RenderCtl.bCameraMove = false;
		m_RenderCtl.bTrackingBall = false;

        m_BallMotionList.Clear();

        m_fBallCarryYard = 0f;
        m_fBallRunYard = 0f;
	}

	public bool SwitchingBallMotion()
	{
		bool bResult = false;

		// Promotes the current sample to previous and, if one is queued, takes the oldest as the
		// new target, with segment length and direction from the two samples. Returns whether a
		// sample was taken. With an empty list, playback stays on the last sample and the camera
		// stops; a cup end sets the near-cup flag and a water end searches back along the shot
		// line.
		m_RenderCtl.sPrevBall = m_RenderCtl.sCurrBall;

        float deltaHeight = 10.0f;

        if (m_BallMotionList.Count == 0)
        {
            
            Vector3 v3Pos = m_RenderCtl.sPrevBall.position;

            if (m_RenderCtl.sPrevBall.eGrKind == DataHeader.eGrassKind.GRASS_HOLECUP)
            {
				m_bNearCupChecked = true;
            }
            else if (m_RenderCtl.sPrevBall.eGrKind ==
                    DataHeader.eGrassKind.GRASS_WATER)
            {
                Vector3 v3Dir =
                    m_RenderCtl.sPrevBall.position - m_v3StartPosition;
                Vector3 v3PreHit;

                v3Dir.y = 0f;
                v3Dir.Normalize();

                float fTerm = deltaHeight;
                RaycastHit rayHit;

                bool bFind = false;
                int iNum = 1;

                // Steps back from the water along the horizontal shot direction in 10-unit steps,
                // casting down from 500 above, until a hit on something other than O.B, Wall,
                // WATER or TREE. It then goes five steps further and drops onto the ground one
                // radius up.
                while (!bFind)
                {
                    v3PreHit = m_RenderCtl.sPrevBall.position - v3Dir * fTerm * iNum;
                    v3PreHit.y += 500f;

                    if (Physics.Raycast(
                        v3PreHit,
                        Vector3.down,
                        out rayHit,
                        10000f))
                    {
						string strTagName;

                        strTagName = rayHit.collider.tag;

                        if ((strTagName != "O.B") && (strTagName != "Wall") && 
                            (strTagName != "WATER") &&
                            (strTagName != "TREE"))
                        {
                            bFind = true;
                        }
                    }

                    iNum += 1;
                }

                v3Pos = m_RenderCtl.sPrevBall.position - v3Dir * fTerm * (iNum + 5);
                v3Pos.y += 500;

                if (Physics.Raycast(
                    v3Pos,
                    Vector3.down,
                    out rayHit,
                    1000f))
                {
                    v3Pos = rayHit.point;
                }
                else
                {
                    v3Pos.y -= 500;
                }

                v3Pos.y += m_fRadius;
            }

			m_RenderCtl.bCameraMove = false;
		}
		else
		{
            m_RenderCtl.sCurrBall = m_BallMotionList[0];

			// Crossing a state change clears the turn-on-collide flag.
			if (m_RenderCtl.sPrevBall.eState != m_RenderCtl.sCurrBall.eState)
			{
				m_bTurnOnCollide = false;
			}

			m_RenderCtl.fMaxPlayTime = m_RenderCtl.sCurrBall.time - m_RenderCtl.sPrevBall.time;
			m_RenderCtl.fCurPlayTime = 0f;
			m_RenderCtl.vDirection = m_RenderCtl.sCurrBall.position - m_RenderCtl.sPrevBall.position;
			m_BallMotionList.RemoveAt(0);
			bResult = true;
		}

		return bResult;
	}

	public void RenderTrackingOn()
	{
		m_RenderCtl.bTrackingBall = true;
	}

	public void RenderBallLerp()
	{
        // Per-frame playback. It adds frame time to the segment clock and skips whole segments of
        // the same state. At a state change the clock is clamped to the segment end and the switch
        // waits until after drawing, so the exact bounce or stop sample is shown for a frame.
        float deltaTime = Time.deltaTime;
		bool bChangePrev = false;

		m_RenderCtl.fWholeRenderTime += deltaTime;

		// Camera tracking starts once total playback time passes the delay.
		if (m_RenderCtl.fWholeRenderTime > m_RenderCtl.fWholeRenderTimeDelay &&
            !m_RenderCtl.bTrackingBall)
		{
			RenderTrackingOn();
		}

		if (m_RenderCtl.sPrevBall.eState == eBallState.BALL_STATE_FLYING)
		{
			m_RenderCtl.fCurPlayTime += deltaTime;
		}
		else
		{
			m_RenderCtl.fCurPlayTime += deltaTime;
			if (m_RenderCtl.sPrevBall.eState == eBallState.BALL_STATE_AFTERBOUNCE)
			{
				if (!m_bTurnOnCollide)
				{
					m_bTurnOnCollide = true;
				}
			}
			else if (m_RenderCtl.sPrevBall.eState == eBallState.BALL_STATE_IN_HOLECUP)
			{
				if (!m_bTurnOnCollide)
				{
					m_bTurnOnCollide = true;
				}
			}
		}

		float fCurrPlayTime = m_RenderCtl.fCurPlayTime;
		float fMaxPlayTime = m_RenderCtl.fMaxPlayTime;
		bool bResult = true;

		if (fCurrPlayTime > fMaxPlayTime)
		{
			while (fCurrPlayTime > m_RenderCtl.fMaxPlayTime)
			{
				if (m_RenderCtl.sPrevBall.eState !=
					m_RenderCtl.sCurrBall.eState)
				{
					fCurrPlayTime = m_RenderCtl.fMaxPlayTime;

					bChangePrev = true;

					break;
				}
				else
				{
					fCurrPlayTime -= m_RenderCtl.fMaxPlayTime;
					bResult = SwitchingBallMotion();
				}
			}

			m_RenderCtl.fCurPlayTime = fCurrPlayTime;
			fMaxPlayTime = m_RenderCtl.fMaxPlayTime;
		}

		if (fMaxPlayTime > 0f)
		{
			if (bResult)
			{
				Vector3 v3Velocity = Vector3.zero;
				Quaternion qAngVel = Quaternion.identity;

				// Linear interpolation from the previous sample along the segment direction.
				Vector3 v3Lerp = m_RenderCtl.vDirection * (fCurrPlayTime / fMaxPlayTime);
				Vector3 v3newPos  = m_RenderCtl.sPrevBall.position + v3Lerp;

				v3Velocity = v3newPos;

				// Rolling samples are sphere-cast down from one radius up, so the ball sits on the
				// terrain between samples.
				if (m_RenderCtl.sPrevBall.eState ==
                    eBallState.BALL_STATE_ROLLING)
				{
					RaycastHit rayHit;

					v3Velocity.y += m_fRadius;

					if (Physics.SphereCast(
						v3Velocity,
						m_fRadius,
						Vector3.down,
						out rayHit,
						m_fRadius))
					{
						v3Velocity = rayHit.point + rayHit.normal * m_fRadius;
					}
					else
					{
						v3Velocity.y -= m_fRadius;
					}
				}

				// Incremental rotation of angularvel × deltaTime degrees about the stored axis.
				qAngVel = Quaternion.AngleAxis(
					m_RenderCtl.sPrevBall.angularvel * deltaTime,
					m_RenderCtl.sPrevBall.angularaxis);

				// On the last segment the input returns to NONE and STOP is reported.
				if (m_BallMotionList.Count == 0)
				{
					m_eInputState = eInputState.INPUT_STATE_NONE;
					currentBallState = eBallState.BALL_STATE_STOP;
				}
                else
                {
                    currentBallState = m_RenderCtl.sPrevBall.eState;
                }

                gameObject.transform.position = v3Velocity;
				gameObject.transform.rotation = qAngVel * gameObject.transform.rotation;

                SetBallShadow(v3Velocity);

				// A putt passing within 10 units of the cup and farther from the start than the
				// cup marks the cup as reached.
				if (m_sClubPhys.iClubType ==
					(int)DataHeader.eClubKind.CBTYPE_PUTTER)
				{
					Vector3 v3 = m_vGoalPos - v3newPos;
                    v3.y = 0;

					if (v3.magnitude < 10f && !m_bNearCupChecked &&
						m_eBallState != eBallState.BALL_STATE_IN_HOLECUP)
                    {
                        Vector3 v3TempCup = m_vGoalPos - m_v3StartPosition;
						Vector3 v3NoTempCup = v3newPos - m_v3StartPosition;

                        v3TempCup.y = v3NoTempCup.y = 0.0f;

                        if (v3TempCup.sqrMagnitude < v3NoTempCup.sqrMagnitude)
                        {
                            m_bNearCupChecked = true;
                        }
                    }
				}

                // From a non-green start, carry and run are clamped to be non-negative. A green
                // start zeroes carry, and playback in the cup zeroes both.
                if (m_iStartGrassType != (int)DataHeader.eGrassKind.GRASS_GREEN)
                {
                    if (m_RenderCtl.sPrevBall.eState == eBallState.BALL_STATE_FLYING)
                    {
                        if (m_fBallCarryYard < 0.0f)
                        {
                            m_fBallCarryYard = 0.0f;
                        }
                    }
                    else
                    {
                        if (m_fBallRunYard < 0.0f)
                        {
                            m_fBallRunYard = 0.0f;
                        }
                    }
                }
                else if (m_RenderCtl.sPrevBall.eState == eBallState.BALL_STATE_IN_HOLECUP)
                {
                    m_fBallCarryYard = 0.0f;
                    m_fBallRunYard = 0.0f;
                }
                else
                {
                    m_fBallCarryYard = 0.0f;
                }
            }
            
        }

		if(bChangePrev)
		{
			if(bResult)SwitchingBallMotion();
		}
	}

	//
	//
	//
    public void CalculateVelocity()
    {
        // set variance
        PerturbValuesForTool();

        // calc initial velocity
        DetermineInitVelocityForTool();

        // base rotate
        Quaternion q = Quaternion.AngleAxis(m_fAngle, new Vector3(0.0f, 1.0f, 0.0f));
        // Rotates the forward-frame launch vectors by heading m_fAngle about world up, truncates
        // them, then derives axis and magnitude. PerturbValuesForTool must run first, because
        // DetermineInitVelocityForTool reads its errors.
        m_v3Velocity = q * m_v3Velocity;
        m_v3AngularVelocity = q * m_v3AngularVelocity;

        m_v3Velocity = CutUnderValue(m_v3Velocity, 1000);
        m_v3AngularVelocity = CutUnderValue(m_v3AngularVelocity, 1000);

        m_v3AngleAxi = m_v3AngularVelocity;
        m_v3AngleAxi.Normalize();
        m_fAngleVelocity = m_v3AngularVelocity.magnitude;
    }

	/// <summary>
	/// class changed
	/// </summary>
	/// <param name="iClubID">I club I.</param>
	public void OnClubChanged(int iClubID)
	{
		// Loads club physics by id; ChangeClub and CalcDistancePerClub use 1000 plus the club
		// kind.
		m_scrDataTable.GetClubPhys(iClubID, ref m_sClubPhys);
	}

	public void SetClubFromSimulator(
		float fLength, float fLoftAngle,
		float fMass, float fCoeffiFrictionWithBall, float fRepulsion)
	{
		// Overwrites club physics directly; the next CalculateVelocity uses these values.
		m_sClubPhys.fLength = fLength;
        m_sClubPhys.fLoftAngle = fLoftAngle;
        m_sClubPhys.fMass = fMass;
        m_sClubPhys.fCoeffiFrictionWithBall = fCoeffiFrictionWithBall;
        m_sClubPhys.fRepulsion = fRepulsion;
    }

    public void SetBallFromSimulator(
        float fMass, float fCoeffiOpp, float fCoeffiFrictionWithClub,
        float fRotFriction, float fAirFriction, float fAirFriction2)
    {
        // Overwrites ball physics directly, used by the next launch and every force step.
        m_sBallPhys.fMass = fMass;
        m_sBallPhys.fCoeffiOpp = fCoeffiOpp;
        m_sBallPhys.fCoeffiFrictionWithClub = fCoeffiFrictionWithClub;
        m_sBallPhys.fRotFriction = fRotFriction;
        m_sBallPhys.fAirFriction = fAirFriction;
        m_sBallPhys.fAirFriction2 = fAirFriction2;
    }

    public void SetNatureFromSimulator(
		float fWindX, float fWindY, float fWindZ,
		float fTemperature, float fAirDensity)
	{
        // Overwrites wind and air; guess runs still ignore the wind.
        m_sNature.fv3WindX = fWindX;
        m_sNature.fv3WindY = fWindY;
        m_sNature.fv3WindZ = fWindZ;
        m_sNature.fTemperature = fTemperature;
        m_sNature.fAirDensity = fAirDensity;
    }

    public void SetMagunusFromSimulator(
        float fCritMin, float fCritVel, float fParam,
        float fForVel, float fForVel2, float fForAng, float fAirFriction)
    {
        // Replaces the Magnus constants that InitConstPhysicsValue set.
        m_fCriticalMagnusMin = fCritMin;
        m_fCriticalVelocity = fCritVel;
        m_fMagnusToAirfriction = fAirFriction;
        m_fMagParam = fParam;
        m_fMagParamForVel = fForVel;
        m_fMagParamForVel2 = fForVel2;
        m_fMagParamForAngle = fForAng;
    }

	public void PerturbValuesForTool()
    {
        // player status
        float fConcentrateArray = 1 - (m_fPlayerCTR * 0.4f);
        // fConcentrateArray = 1 - 0.4 × CTR narrows the overpower spread. m_fPlayerSTR is
        // recomputed here with weights that differ from SetBallSimulEnvironment, and this value is
        // the one launch uses.
        m_fPlayerSTR = GetGraph1_Value(m_fStatSTR + 0.2f) + m_fStatSKL * 0.4f + m_fStatCRT * 0.2f;

        // upward power rate
        if (1f < m_sInput.fPower && m_sInput.fPower <= 1.05f)
        {
            // Power in (1, 1.05] adds random accuracy up to ±10 × (power - 1) × spread, and (1.05,
            // 1.1] doubles it; power 1.04 with spread 0.8 gives ±0.32.
            m_sInput.fAccuracy += (m_sInput.fPower - 1f) * 10 * UnityEngine.Random.Range(1.0f * fConcentrateArray, -1.0f * fConcentrateArray);
        }
        else if (m_sInput.fPower > 1.05f && m_sInput.fPower <= 1.1f)
        {
            m_sInput.fAccuracy += (m_sInput.fPower - 1f) * 10 * UnityEngine.Random.Range(1.0f * fConcentrateArray * 2.0f, -1.0f * fConcentrateArray * 2.0f);
        }

        if (m_sInput.fAccuracy > 1.0f)
        {
            m_sInput.fAccuracy = 1.0f;
        }

        if (m_sInput.fAccuracy < -1.0f)
        {
            m_sInput.fAccuracy = -1.0f;
        }

        // final error
        m_fErrorAiming = CutRange(m_sClubPhys.fErrAiming, m_sInput.fAccuracy) * m_sClubPhys.fErrWAiming;
        m_fErrorAiming *= m_fPresionRate;
        m_fErrorHookSlice = CutRange(m_sClubPhys.fErrHookSlice, m_sInput.fAccuracy) * m_sClubPhys.fErrWHookSlice;
        m_fErrorHookSlice *= m_fPresionRate;

        m_fErrorPower = m_sInput.fAccuracy * m_sClubPhys.fErrPower * m_fPresionRate;
        // The power error is never positive.
        if (m_fErrorPower > 0.0f)
        {
            m_fErrorPower = -1.0f * m_fErrorPower;
        }
        
        // adding topped shots
        if (m_sInput.fAccuracy < -m_sClubPhys.fErrHookSlice)
        {
            // Accuracy beyond ±fErrHookSlice becomes a normalized excess: threshold 0.5 and
            // accuracy -0.8 give -0.6, times precision. A negative value means a topped launch in
            // DetermineInitVelocityForTool.
            m_fErrorTopHitback = (m_sInput.fAccuracy + m_sClubPhys.fErrHookSlice) / (1.0f - m_sClubPhys.fErrHookSlice) * m_fPresionRate;
        }
        else if (m_sInput.fAccuracy > m_sClubPhys.fErrHookSlice)
        {
            m_fErrorTopHitback = (m_sInput.fAccuracy - m_sClubPhys.fErrHookSlice) / (1.0f - m_sClubPhys.fErrHookSlice) * m_fPresionRate;
        }
        else
        {
            m_fErrorTopHitback = 0.0f;
        }

        // toe shot power correction
        if (m_fHitPosX > 0.0f)
        {
            // Both branches add SKL × |hitX| × 0.4, so an off-center hit on either side raises
            // strength: SKL 0.5 and hitX -0.5 add 0.1.
            m_fPlayerSTR += m_fStatSKL * m_fHitPosX * m_fLoftWeight;
        }
        else
        {
            m_fPlayerSTR -= m_fStatSKL * m_fHitPosX * m_fLoftWeight;
        }
	}

	public void DetermineInitVelocityForTool()
    {
        float fPower, fHeading, fPerMass, fLength;
        Vector3 v3VelDir, v3AngVelDir, v3Normal;

        // slelected club length
        fLength = m_sClubPhys.fLength;
        fLength *= m_fWLength;

        // player power apply
        float fStr = m_fPlayerSTR;
        if (m_sClubPhys.iClubType == (int)DataHeader.eClubKind.CBTYPE_PUTTER)
        {
            fStr = 0;
        }

        // STR 0.5 gives a magnification of 1.44.
        float fThePowerMagnification = 1.0f + fStr * 0.88f;

        fPower = m_sInput.fPower * fThePowerMagnification;
        // Guess runs use fInitMax so the estimate is repeatable; real shots draw a random ground
        // factor.
        if (m_bGuessShot)
        {
            fPower *= m_sGrassPhys.fInitMax;
        }
        else
        {
            fPower *= GetGroundStatusSTRWeight();
        }

        fPower *= m_fWStrength;
        // power calc
        fPerMass = (m_sClubPhys.fMass + fLength * 0.11034483f);
        fPerMass *= m_fWMass;

        fHeading = 40.8275f * fPower * fLength * fPerMass;

        Vector3 v3ToNormalAngle = new Vector3(0.0f, 0.0f, 0.0f); // v3DirNormal
        Vector3 v3FromNormalAngle = new Vector3(0.0f, 0.0f, fHeading);

        // add vertical direction
        if (m_sClubPhys.iClubType == (int)DataHeader.eClubKind.CBTYPE_WOOD_1 &&
            m_sGrassPhys.strName != "Tee" &&
            !m_bGuessShot)
        {
            v3ToNormalAngle.Set(m_sInput.fAccuracy, 0f, 1.0f);
        }
        else
        {
            float fAngle, fTime;
            float fVertAngle = m_sClubPhys.fLoftAngle;

            // Lofts above 23 degrees shift the angle by -hitY × Graph1(SKL + 0.2) × 10; hitY -0.5
            // with the curve at 0.8 adds 4 degrees.
            if (m_sClubPhys.fLoftAngle > 23f)
            {
                fTime = GetGraph1_Value(m_fStatSKL + 0.2f);
                fVertAngle += -m_fHitPosY * fTime * 10f;
            }

            if (m_fErrorTopHitback != 0.0f)
            {
                if (m_fErrorTopHitback < 0.0f)
                {
                    // A negative top error sets the angle to error × 90 + 5 degrees, so -0.1 gives
                    // -4 and a downward launch, with accuracy as the sideways x.
                    fVertAngle = (m_fErrorTopHitback * 90f) + 5f;

                    fAngle = fVertAngle * Mathf.Deg2Rad;

                    v3ToNormalAngle.x = m_sInput.fAccuracy;
                    v3ToNormalAngle.y = Mathf.Sin(fAngle);
                    v3ToNormalAngle.z = Mathf.Cos(fAngle);
                    v3ToNormalAngle.Normalize();
                }
                else
                {
                    // A positive top error shortens the direction to 90% and adds a random yaw of
                    // up to ±90 × error degrees.
                    fAngle = fVertAngle * Mathf.Deg2Rad;

                    v3ToNormalAngle.y = Mathf.Sin(fAngle);
                    v3ToNormalAngle.z = Mathf.Cos(fAngle);
                    v3ToNormalAngle.Normalize();

                    v3ToNormalAngle *= 0.9f;

                    v3ToNormalAngle = Quaternion.AngleAxis(
                        Random.Range(-90f * m_fErrorTopHitback, 90f * m_fErrorTopHitback),
                        new Vector3(0, 1, 0))
                        * v3ToNormalAngle;
                }
            }
            else
            {
                // Normal shots yaw by m_fErrorAiming degrees.
                fAngle = fVertAngle * Mathf.Deg2Rad;

                v3ToNormalAngle.y = Mathf.Sin(fAngle);
                v3ToNormalAngle.z = Mathf.Cos(fAngle);
                v3ToNormalAngle.Normalize();

                v3ToNormalAngle = Quaternion.AngleAxis(m_fErrorAiming,
                    new Vector3(0, 1, 0)) * v3ToNormalAngle;
            }
        }

        // calc velocity and angular velocity
        float fDPvsA, fWeight;
        // For a 30-degree launch this is fHeading × cos 30.
        fDPvsA = Vector3.Dot(v3FromNormalAngle, v3ToNormalAngle);

        m_v3Velocity = v3ToNormalAngle * (fDPvsA * m_sClubPhys.fRepulsion) * m_sBallPhys.fCoeffiOpp;
        m_v3Velocity *= m_sBallPhys.fMultiMass;
        m_v3Velocity *= m_fUnit;

        // cross((0,0,H), (0,sinθ,cosθ)) = (-H sinθ, 0, 0), so the x spin grows with loft; 30
        // degrees gives -0.5H.
        m_v3AngularVelocity = Vector3.Cross(v3FromNormalAngle, v3ToNormalAngle);

        /* char support */
        fWeight = m_fPlayerCTR;
        v3AngVelDir = m_v3AngularVelocity;
        v3AngVelDir.Normalize();

        m_v3AngularVelocity *= fWeight;

        /* contact angle decide velocity and line */
        if (m_bGuessShot)
        {
            m_v3AngularVelocity *= m_sGrassPhys.fInitMax;
        }
        else
        {
            m_v3AngularVelocity *= GetGroundStatusSTRWeight();
        }

        // Topped shots launch with no spin; the velocity is already final.
        if (m_fErrorTopHitback < 0.0f)
        {
            m_v3AngularVelocity.Set(0f, 0f, 0f);

            return;
        }

        m_v3AngularVelocity *= m_sClubPhys.fCoeffiFrictionWithBall * m_fWLoft * m_sBallPhys.fCoeffiFrictionWithClub;

        float fSpoke = GetGraph1_Value(m_fStatSKL);

        // Sidespin about y comes from hit X and the hook/slice error.
        m_v3AngularVelocity.y += m_fHitPosX * fSpoke + m_fErrorHookSlice;

        v3FromNormalAngle.Normalize();

        /* backspin support */
        float fBential, fLoft, fVertical;

        // fVertical is 0 where sin(loft) equals sin 0.401425726 and 1 at 90 degrees. Only above
        // that loft does a hit below center (negative hitY) multiply the x spin by 1 + (-hitY) ×
        // Graph1(SKL) × fVertical.
        fBential = Mathf.Sin(0.401425726f);
        fLoft = Mathf.Sin(m_sClubPhys.fLoftAngle * Mathf.Deg2Rad);

        fVertical = (fLoft - fBential) / (1f - fBential);
        if (fVertical > 0)
        {
            fWeight = -m_fHitPosY;
            if (fWeight < 0f)
            {
                fWeight = 0f;
            }

            m_v3AngularVelocity.x *= (1f + fWeight * fSpoke * fVertical);
        }

        m_v3AngularVelocity *= m_sBallPhys.fMultiMass;
        m_v3AngularVelocity *= m_fUnit;
	}

	public float GetGroundStatusSTRWeight()
    {
        float fMM, fSTR;

        // Graph1(0.4) ≈ 0.4727 gives fSTR ≈ 0.1985, so the result is uniform in [min + 0.1985 ×
        // (max - min), max]; min 0.8 and max 1.0 give about [0.84, 1.0].
        fMM = m_sGrassPhys.fInitMax - m_sGrassPhys.fInitMin;

        fSTR = GetGraph1_Value(0.4f);
        fSTR = ((fSTR - 0.3f) / 0.6962f) * 0.8f;
        fMM *= fSTR;

        return Random.Range((m_sGrassPhys.fInitMin + fMM), m_sGrassPhys.fInitMax);
    }

    public void OnBallChanged(int iBallPhysID)
	{
		m_scrDataTable.GetBallPhys(iBallPhysID, ref m_sBallPhys);
	}

    public void SetModifyBallState(DataHeader.eGrassKind eKind)
    {
        // Only cup, OB and water override the state; other kinds leave it unchanged.
        switch (eKind)
        {
            case DataHeader.eGrassKind.GRASS_HOLECUP:
                m_eBallState = eBallState.BALL_STATE_IN_HOLECUP;
                break;

            case DataHeader.eGrassKind.GRASS_OB:
                m_eBallState = eBallState.BALL_STATE_OB;
                break;

            case DataHeader.eGrassKind.GRASS_WATER:
                m_eBallState = eBallState.BALL_STATE_IN_WATER;
                break;
        }
    }
    
    public void SetCollideGrassData(string strName)
	{
        // Null or Untagged is treated as Rough. Physics is loaded under the name as given and then
        // mapped; SkyBox counts as OB, and unlisted names keep the previous m_eGrassKind.
        if(strName == null ||
            strName == "Untagged")
        {
            strName = "Rough";
        }

		m_scrDataTable.GetGrassPhys(strName, ref m_sGrassPhys);

		if ((strName == "O.B") || (strName == "SkyBox"))
		{
			m_eGrassKind = DataHeader.eGrassKind.GRASS_OB;
		}
		else if (strName == "Tee")
		{
			m_eGrassKind = DataHeader.eGrassKind.GRASS_TZONE;
		}
		else if (strName == "Fairway")
		{
			m_eGrassKind = DataHeader.eGrassKind.GRASS_FAIRWAY;
		}
		else if (strName == "Rough")
		{
			m_eGrassKind = DataHeader.eGrassKind.GRASS_ROUGH;
		}
		else if (strName == "Bunker")
		{
			m_eGrassKind = DataHeader.eGrassKind.GRASS_BUNKER;
		}
		else if (strName == "Green")
		{
			m_eGrassKind = DataHeader.eGrassKind.GRASS_GREEN;
		}
		else if (strName == "Cup")
		{
			m_eGrassKind = DataHeader.eGrassKind.GRASS_HOLECUP;
		}
		else if (strName == "WATER")
		{
			m_eGrassKind = DataHeader.eGrassKind.GRASS_WATER;
		}
        else if (strName == "Wall")
        {
            m_eGrassKind = DataHeader.eGrassKind.GRASS_ROCK;
        }
        else if (strName == "LEAVES")
		{
			m_eGrassKind = DataHeader.eGrassKind.GRASS_LEAVES;
		}
		else if (strName == "TREE")
		{
			m_eGrassKind = DataHeader.eGrassKind.GRASS_TREE;
		}
		else if (strName == "Green_EDGE")
		{
			m_eGrassKind = DataHeader.eGrassKind.GRASS_GREEN_EDGE;
		}
    }

	public void InitConstPhysicsValue()
    {
        // Default coefficients; SetMagunusFromSimulator can replace the Magnus ones afterwards.
        m_fLoftWeight = 0.4f;
        m_fWGravityRolling = 0.9f;
        m_fWGravityLimitOverRolling = 9.0f;
        m_fWStrength = 0.228f;
        m_fWMass = 5.0f;
        m_fWLoft = 0.72f;
        m_fWLength = 0.5f;
        m_fWStopDiv = 2.5f;
        m_fCriticalVelocity = 75f;
        m_fCriticalMagnusMin = 45f;
        m_fMagParamForVel = 9f;
        m_fMagParamForVel2 = 130.0f;
        m_fMagParamForAngle = 0.3f;
        m_fMagParam = 0.006f;
        m_fMagnusToAirfriction = -0.002f;
        m_fPuttingPower = 0.65f;
    }

	public void SetInGameEnvironment(
		int iType, float fAirDensity, float fTemperature)
	{
		// Wind is left untouched.
		m_sNature.iType = iType;
		m_sNature.fAirDensity = fAirDensity;
		m_sNature.fTemperature = fTemperature;
	}

    public Vector3 SetBallSimulEnvironment(
		int iSTR,
        int iCRT,
        int iSKL,
        float fAngle,
        int iClubItemID,
        int iBallItemID,
        Vector3 vOriBallPos,
        Vector3 vWindDir,
        ref int iGrassType)
    {
        // Prepares a new shot at vOriBallPos: stats, a playback reset, the surface from a ray 10
        // units above (Rough if nothing within 2000), ball and shadow placement, wind and heading.
        // iGrassType is written only when the ray hits.
        m_fStatCRT = iCRT * 0.01f;
        m_fStatSTR = iSTR * 0.01f;
        m_fStatSKL = iSKL * 0.01f;

        // CTR ranges from 0.5 to 1: CRT 30 gives Graph1(0.6) ≈ 0.763, so about 0.88. Precision
        // falls as CRT rises: CRT 30 gives 1 - Graph1(0.57) ≈ 0.27.
        m_fPlayerCTR = ((GetGraph1_Value(m_fStatCRT + 0.3f) * 0.5f) + 0.5f);
        m_fPresionRate = (1f - GetGraph1_Value(m_fStatCRT + 0.27f));

        m_fPlayerSTR =
            GetGraph1_Value(m_fStatSTR + 0.2f) + m_fStatSKL * 0.3f + m_fStatCRT * 0.3f;

        Vector3 v3RayPos = vOriBallPos;
        v3RayPos.y += 10;

        RaycastHit rayHit;

        m_vMaxHeightPos.y = -10000.0f;

        InitBallRenderingCtl();

        m_iStartGrassType = (int)DataHeader.eGrassKind.GRASS_ROUGH;

        if (Physics.Raycast(
            v3RayPos,
            Vector3.down,
            out rayHit,
            2000f))
        {
            string strTagName = rayHit.collider.tag;

			SetCollideGrassData(strTagName);

            iGrassType = m_iStartGrassType = (int)m_eGrassKind;
        }

        base.gameObject.transform.position =
            m_v3Position = m_v3StartPosition = vOriBallPos;
        base.gameObject.transform.rotation = Quaternion.identity;

        SetBallShadow(m_v3Position);

        m_sNature.fv3WindX = vWindDir.x;
        m_sNature.fv3WindY = vWindDir.y;
        m_sNature.fv3WindZ = vWindDir.z;

        m_fAngle = m_fFirstAngle = fAngle;

        m_bNearCupChecked = false;

        if (m_bGuessShot)
        {
            SetGuessShot(false);
        }

        return m_v3StartPosition;
    }
	public int SetChangeClubProcess(float fAngle)
    {
        // Tee picks the driver and green the putter. Otherwise the straight-line distance to the
        // cup is checked against the table: shorter than the 7-iron gives the 7-iron, longer than
        // the driver gives WOOD_3, and anything else takes the first club from WOOD_3 to the
        // putter whose distance is shorter. This relies on CalcDistancePerClub having run and on
        // the enum order.
        int iClub = (int)DataHeader.eClubKind.CBTYPE_IRON_7;

        if (m_sGrassPhys.strName == "Tee")
        {
        	return (int)DataHeader.eClubKind.CBTYPE_WOOD_1;
        }
        else if (m_sGrassPhys.strName == "Green")
        {
        	return (int)DataHeader.eClubKind.CBTYPE_PUTTER;
        }

        Vector3 v3TriggerVector = m_vGoalPos - m_v3Position;
        float fLength = v3TriggerVector.magnitude;

        m_fAngle = fAngle;

        if (m_sClubDistances[(int)DataHeader.eClubKind.CBTYPE_IRON_7].fDistance > fLength)
        {
            iClub = (int)DataHeader.eClubKind.CBTYPE_IRON_7;
        }
        else if (m_sClubDistances[(int)DataHeader.eClubKind.CBTYPE_WOOD_1].fDistance < fLength)
        {
            iClub = (int)DataHeader.eClubKind.CBTYPE_WOOD_3;
        }
        else
        {
            for (int i = (int)DataHeader.eClubKind.CBTYPE_WOOD_3;
                    i <= (int)DataHeader.eClubKind.CBTYPE_PUTTER; i++)
            {
                if (m_sClubDistances[i].fDistance < fLength)
                {
                    iClub = (int)m_sClubDistances[i].eClub;
                    break;
                }
            }
        }

        return iClub;
    }

	/// <summary>
	/// Calculate distance per club func
	/// (two times guess shot process);
	/// </summary>
	/// <param name="fAngle">Angle.</param>
	public void CalcDistancePerClub(float fAngle)
    {
        // For each club kind up to the putter, runs a guess shot with full power, zero accuracy
        // and a centered hit from the current position, and stores the landing distance. The NONE
        // slot gets 10000 so it is never the shorter one. Hybrid reloads id 1003 and iron FW
        // reloads 1002; the position is restored after each shot.
        m_fAngle = fAngle;

        m_sInput.fPower = 1.0f;
        m_sInput.fAccuracy = 0.0f;
        m_fHitPosX = 0.0f;
        m_fHitPosY = 0.0f;

        m_bGuessShot = true;

        for (int i = (int)DataHeader.eClubKind.CBTYPE_NONE; i <= (int)DataHeader.eClubKind.CBTYPE_PUTTER; i++)
        {
            m_vGuessStartPos = m_v3Position;

            if (i == (int)DataHeader.eClubKind.CBTYPE_NONE)
            {
                m_sClubDistances[i].eClub = DataHeader.eClubKind.CBTYPE_NONE;
                m_sClubDistances[i].fDistance = 10000f;
            }
            else
            {
                OnClubChanged(1000 + i);
                if (m_sClubPhys.iClubType == (int)DataHeader.eClubKind.CBTYPE_HYBRID)
                {
                    OnClubChanged(1003);
                }
                else if (m_sClubPhys.iClubType == (int)DataHeader.eClubKind.CBTYPE_IRON_FW)
                {
                    OnClubChanged(1002);
                }

                CalculateVelocity();
                InitPrevCalculation();

                DoPrevCalculationPerFrame();

                Vector3 v3 = m_vGuessShotPos - m_vGuessStartPos;

                m_sClubDistances[i].eClub = (DataHeader.eClubKind)m_sClubPhys.iClubType;
                m_sClubDistances[i].fDistance = v3.magnitude;

                m_v3Position = m_vGuessStartPos;
            }
        }

        m_bGuessShot = false;
    }

	/// <summary>
	/// Makes the shot guide line.
	/// </summary>
	/// <param name="fAngle">Angle.</param>
	public Vector3 MakeShotGuideLine(
		float fAngle, Vector2 vHitPos, bool bGuessMode, ref Vector2 vYardAndHeight)
    {
        // Estimates the landing point for the current club and heading. A putter on the green or
        // its edge targets the cup and samples terrain at 50 points. Other clubs run a guess shot
        // with the given hit position. vYardAndHeight.y is the height difference in physics units;
        // the ball position is restored.
        m_fAngle = m_fFirstAngle = fAngle;

        int hashval = 50;

        m_vGuessStartPos = m_v3Position;

        if (m_sClubPhys.iClubType == (int)DataHeader.eClubKind.CBTYPE_PUTTER)
        {
            if (m_sGrassPhys.strName == "Green" || m_sGrassPhys.strName == "Green_EDGE")
            {
                m_vGuessShotPos = m_vGoalPos;
                Vector3 v3LineVector = m_vGuessShotPos - m_vGuessStartPos;
                float mag = v3LineVector.magnitude;

                v3LineVector.Normalize();

                Vector3 v3Normal = new Vector3(0f, 0f, 1f);
                Vector3 v3Point = v3Normal * mag;

                for (int i = 0; i < hashval; i++)
                {
                    Vector3 v3Pos = v3Point * ((float)i / hashval) + m_vGuessStartPos;
                    v3Pos.y += 500f;

                    RaycastHit rayHit;

                    if (Physics.Raycast(
                        v3Pos,
                        Vector3.down,
                        out rayHit,
                        10000f))
                    {
                        v3Pos = rayHit.point;
                        v3Pos.y += 2f;
                    }
                    else
                    {
                        v3Pos.y -= 500f;
                    }
                }
            }

            vYardAndHeight.y =
                (m_vGoalPos.y - m_vGuessStartPos.y) / m_fUnit;
        }
        else
        {
            m_fHitPosX = vHitPos.x;
            m_fHitPosY = vHitPos.y;

            m_bGuessShot = true;
            m_BallGuessMotionList.Clear();

            CalculateVelocity();
            InitPrevCalculation();

            DoPrevCalculationPerFrame();

            RaycastHit rayHit;

			if (bGuessMode &&
				Physics.Raycast(m_vGuessShotPos, Vector3.down, out rayHit, 10000f) && 
                m_sClubPhys.iClubType != (int)DataHeader.eClubKind.CBTYPE_PUTTER)
            {
                // Logs the tag of the surface under the landing point.
                UnityEngine.Debug.Log(rayHit.collider.tag);
            }

            m_fHitPosX = 0f;
            m_fHitPosY = 0f;
            m_bGuessShot = false;

            Vector3 v3Height = m_vGuessShotPos;
            vYardAndHeight.y = (v3Height.y - m_vGuessStartPos.y) / m_fUnit;
        }

        m_v3Position = m_vGuessStartPos;

        return m_vGuessShotPos;
    }

	public void MakeSimulGuideLine(
		float fAngle, Vector2 vPowAcc, Vector2 vHitPos)
    {
        // Guess run with explicit power and accuracy; the trajectory is left in
        // m_BallGuessMotionList. Perturbation still applies, so overpower adds randomness.
        m_sInput.fPower = vPowAcc.x;
        m_sInput.fAccuracy = vPowAcc.y;

        m_fHitPosX = vHitPos.x;
        m_fHitPosY = vHitPos.y;

        m_vMaxHeightPos.y = -10000f;

        m_bGuessShot = true;
        m_BallGuessMotionList.Clear();

        m_vGuessStartPos = m_v3Position;

        CalculateVelocity();
        InitPrevCalculation();

        DoPrevCalculationPerFrame();

        m_fHitPosX = 0f;
        m_fHitPosY = 0f;
        m_bGuessShot = false;

        m_v3Position = m_vGuessStartPos;
    }

	public Vector3 MakeGuessShotRotateProcess(
		float fCharAngle,
		bool bGuessMode,
		bool bUp,
		ref float fRemainYard,
		ref float fHeight)
	{    
        // The heading becomes the character angle plus 180. For non-putters the stored guess
        // offset is rotated by the change from m_fFirstAngle and dropped onto terrain. The stored
        // offset is returned, zero for a putter.
        m_fAngle = fCharAngle + 180f;
        float fRotateAngle = m_fAngle - m_fFirstAngle;

        Vector3 v3Dist = Vector3.zero;
        Vector3 newPos = Vector3.zero;

        if (m_sClubPhys.iClubType != (int)DataHeader.eClubKind.CBTYPE_PUTTER)
        {
            v3Dist = m_vGuessShotPos - m_vGuessStartPos;

            newPos = Quaternion.AngleAxis(fRotateAngle, Vector3.up) * v3Dist + m_vGuessStartPos;
            newPos.y += 500f;

            if (Physics.Raycast(
                newPos,
                Vector3.down,
                out rayHit,
                10000f))
            {
                newPos = rayHit.point;
            }
        }

        return v3Dist;
	}

	public void InitGoalPos(Vector3 vGoalPos)
	{
		// The cup position affects the near-cup checks, step sizing, snapping into the cup and
		// club choice, so it must be set before shots.
		m_vGoalPos = vGoalPos;
	}

	public int GetClubCType()
	{
		return m_sClubPhys.iClubCType;
	}

	public int GetCurrentClub()
	{
		return m_sClubPhys.iClubType;
	}

	public int GetGrassServerKey()
	{
		return m_sGrassPhys.iID;
	}

	public float GetBallAccuracy()
	{
		return m_sInput.fAccuracy;
	}

	public float GetBallPower()
	{
		return m_sInput.fPower;
	}

	public Vector3 NextShotAreaCheck()
	{
		RaycastHit rayHit;
		// Finds a spot for the next shot near the last played sample. Each pass raises the probe
		// 200 and casts down 2000. A wall, tree or flag moves the probe 40 away from the cup;
		// otherwise it lands and casts 8 rays 45 degrees apart for 40 units, and a blocker moves
		// it away by 45 minus the hit distance and lowers it 5. No ground logs and stops. Finally
		// the spot is dropped onto the ground and lifted by the radius.
		Vector3 v3New = m_RenderCtl.sPrevBall.position;

		bool bFind = false;

		while (!bFind)
		{
			v3New.y += 200f;
			
			if (Physics.Raycast(v3New, Vector3.down, out rayHit, 2000f))
			{
				Vector3 v3Dir = m_vGoalPos - v3New;
				v3Dir.y = 0f;
				v3Dir.Normalize();

				if (rayHit.collider.tag == "Wall" ||
                    rayHit.collider.tag == "TREE" ||
                    rayHit.collider.tag == "FLAG")
				{
					v3New -= v3Dir * 40f;
					bFind = false;
				}
				else
				{
					v3New = rayHit.point;

					Vector3 v3Pair = Vector3.Cross(v3Dir, Vector3.up);
					bFind = true;

					for (int i = 0; i < 8; i++)
					{
						Vector3 v3AroundDir =
							Quaternion.AngleAxis(45f * i, Vector3.up) * v3Pair;

						if (Physics.Raycast(v3New, v3AroundDir, out rayHit, 40f))
						{
							if (rayHit.collider.tag == "Wall" ||
                                rayHit.collider.tag == "TREE" ||
								rayHit.collider.tag == "FLAG")
							{
								bFind = false;

								float fOffset =
                                (40f - rayHit.distance) + 5f;

								v3New.y -= 5f;
								v3New +=
                                    ((-1f) * v3AroundDir) * fOffset;
                                break;
							}
						}
					}
				}
			}
			else
			{
                UnityEngine.Debug.Log("Not Terrain...m.m");
				v3New.y -= 200f;
				break;
			}
		}

		v3New.y += 10f;

		if (Physics.Raycast(v3New, Vector3.down, out rayHit, 2000f))
		{
			v3New = rayHit.point;
		}
		else
		{
			v3New.y -= 10f;
		}

		v3New.y += m_fRadius;

		return v3New;
	}

	public void SetSimulatorMode(bool bSimul)
	{
	}

    #region gameplay components
    private void SetBallShadow(Vector3 vBallPos)
    {
        // On the listed surface tags the shadow sits 0.18 above the ground. A GolfBall hit or no
        // hit puts it 1 below the ball, and other tags leave the previous position.
        m_v3RayStartPos = vBallPos;
        m_v3RayStartPos.y = vBallPos.y + 100f;

        if (Physics.Raycast(
            m_v3RayStartPos,
            Vector3.down,
            out m_rayHit,
            2000f))
        {
            if (m_rayHit.collider.tag == "Tee" ||
                m_rayHit.collider.tag == "Fairway" ||
                m_rayHit.collider.tag == "Green" ||
                m_rayHit.collider.tag == "Green_EDGE" ||
                m_rayHit.collider.tag == "Rough" ||
                m_rayHit.collider.tag == "Bunker" ||
                m_rayHit.collider.tag == "O.B")
            {
                m_v3BallShadowPos = vBallPos;
                m_v3BallShadowPos.y = m_rayHit.point.y + 0.18f;
            }
            else if (m_rayHit.collider.tag == "GolfBall")
            {
                m_v3BallShadowPos = vBallPos;
                m_v3BallShadowPos.y = vBallPos.y - 1.0f;
            }
        }
        else
        {
            m_v3BallShadowPos = vBallPos;
            m_v3BallShadowPos.y = vBallPos.y - 1.0f;
        }
    }

    public void SetChangeTurn()
    {
    }
    #endregion

	private void SetPuttingMode(bool _isPuttingMode)
    {
    }

    #region setup

    public void InitMember()
    {
        // First-time defaults, called from Start. It uses the SelectClub value directly as the
        // club id, ball 10001 and tee grass. The radius and unit set here must be in place before
        // any shot.
        m_iBallCollide = 0;

		OnClubChanged((int)SelectClub);
        OnBallChanged(10001);
        m_scrDataTable.GetGrassPhys("Tee", ref m_sGrassPhys);

        InitConstPhysicsValue();

        m_fErrorAiming = 0;
        m_fErrorHookSlice = 0;
        m_fErrorPower = 0; 
        m_fErrorTopHitback = 0;
            
        m_fAngle = 0f;
        m_fFirstAngle = 0f;
        
        m_sInput.fPower = 1f;
        m_sInput.fAccuracy = 0f;

        m_fHitPosX = 0;
        m_fHitPosY = 0;
        m_v3AngularVelocity.x = 1;
        m_v3AngularVelocity.y = 0;
        m_v3AngularVelocity.z = 0;

        m_v3AngleAxi.x = 1;
		m_v3AngleAxi.y = 0;
		m_v3AngleAxi.z = 0;
		
		m_v3Normal.Set(0f, 1f, 0f);
        m_v3MovLength.Set(0f, 0f, 0f);
        m_v3Accel.Set(0f, 0f, 0f);
        m_v3PreviousVelocity.Set(0f, 0f, 0f);
        m_v3DirNormal.Set(0f, 0f, 0f);
        m_v3AngleAxi.Set(0f, 0f, 0f);

        m_fRadius = 0.04f;
        m_fUnit = 1.2675f;
        m_fAngleVelocity = 0;
        m_bDontStop = false;

        m_eBallState = eBallState.BALL_STATE_STOP;
        m_fCurrentTime = 0.0f;
        m_fTimeInterval = 0.1f;

        m_sNature.fTemperature = 30f;
        m_sNature.fv3WindX = 0;
        m_sNature.fv3WindY = 0;
        m_sNature.fv3WindZ = 0;
        m_sNature.fAirDensity = 1.225f;

        m_bMakingMotionList = false;
        m_eInputState = eInputState.INPUT_STATE_NONE;
        m_iMotionCnt = 0;
        m_iPrevMotionCntPerFrame = 0;
        
        m_bGuessShot = false;
        m_vGuessShotPos = Vector3.zero;

        m_bNearCupChecked = false;
        m_bIsInitialize = true;
        m_vMaxHeightPos.y = -10000f;

        m_bMagunusEffect = false;

        m_vFinalPosition = Vector3.zero;
    }

    #endregion

    #region test codes
    public float TestPower = 1.0f;

    public float TestAccuracy = 0.0f;
    public float TestHitX = 0.0f;
    public float TestHitY = 0.0f;
    public float TestAngle = 0.0f;
    public Vector3 vHolePos = new Vector3(-1128.2f, 70.8f, -5398.3f);
    public Vector3 TestWindDir = new Vector3(0.3f, 0.0f, 0.3f);
    public DataHeader.eClubKind SelectClub;


    // check test
    public void TestShot()
    {
        float a = 0;
        float b = 0;
        // The coroutine is started before the calculation, but it waits a frame, by which time
        // CalcVelocityAndAngularVelocity has set m_bMakingMotionList.
        m_v3Position = transform.position;
        StartCoroutine(StartCalculate());
        CalcVelocityAndAngularVelocity(TestPower, TestAccuracy, TestHitX, TestHitY, TestAngle, a, b);
    }

    public void TestGuessShot()
    {
        // Runs a guide-line estimate from the transform with the test hit position.
        Vector2 vHitPos = new Vector2(TestHitX, TestHitY);
        Vector2 becheked = new Vector2(0, 0);

        m_v3Position = transform.position;

		MakeShotGuideLine(TestAngle, vHitPos, false, ref becheked);
    }

    public void ShotReady()
    {
        // Resets input and playback, sets the environment with stats 10/30/10 at the transform,
        // then selects the club.
        m_BallMotionList.Clear();
        m_eInputState = eInputState.INPUT_STATE_NONE;
        currShotState = m_eInputState;

        m_RenderCtl.sCurrBall.position = transform.position;
        m_RenderCtl.sCurrBall.eState = eBallState.BALL_STATE_FLYING;
        m_RenderCtl.sPrevBall.position = transform.position;
        m_RenderCtl.sPrevBall.eState = eBallState.BALL_STATE_FLYING;

        m_BallMotionList.Add(m_RenderCtl.sCurrBall);

        int iGrassType = 0;

		SetBallSimulEnvironment(
			10,
			30,
			10,
			TestAngle,
			0,
			0,
			transform.position,
			TestWindDir, ref iGrassType);

        ChangeClub();
	}

    public void ChangeClub()
    {
        // Club id is 1000 plus the club kind, matching CalcDistancePerClub.
        int iClubItemID = (int)SelectClub + 1000;
        OnClubChanged(iClubItemID);
    }

    public void Stop()
    {
        // With the list empty, Update reports STOP from the next frame.
        m_BallMotionList.Clear();
    }
    #endregion

    #region structs

    /// <summary>
    /// One playback sample. time is simulation time since the shot start, and angularvel is the
    /// rotation rate RenderBallLerp applies in degrees per second.
    /// </summary>
    private struct BallMotion
    {
        public float time;					/* second */
        public Vector3 position;			/* position */
        public Vector3 angularaxis;	/* angular velocity */
        public float angularvel;			/* angular velocity */
		public eBallState eState;			/* ball state */
		public DataHeader.eGrassKind eGrKind;	/* grass type */
		public bool bMagunus;				/* is magunus effected? */
	}
    
    /// <summary>
    /// Playback state: the current segment runs from sPrevBall to sCurrBall over fMaxPlayTime
    /// seconds.
    /// </summary>
    private struct BallRenderCtl
    {
        public BallMotion sPrevBall;
        public BallMotion sCurrBall;			/* current Ball motion */
        public Vector3 vDirection;				/* base direction */
        public float fMaxPlayTime, fCurPlayTime;				/* play time stamp */
        public float fWholeRenderTime, fWholeRenderTimeDelay; /* time for tracking delay */
        public bool bCameraMove;					/* is camera control posible? */
        public bool bTrackingBall;			/* whether moving camera target */
    }
    
    public enum eBallState
	{
		/// <summary>
		/// STOP, IN_HOLECUP, IN_WATER and OB end list building in DoPrevCalculationPerFrame.
		/// </summary>
		BALL_STATE_STOP = 0,
		BALL_STATE_START = 1,
		BALL_STATE_FLYING = 2,
		BALL_STATE_ROLLING = 3,
		BALL_STATE_AFTERBOUNCE = 4,
		BALL_STATE_ROLLING_FLYING = 5,
		BALL_STATE_IN_HOLECUP = 6,
        BALL_STATE_IN_WATER = 7,
        BALL_STATE_OB = 8
    }

    public enum eInputState
    {
        /// <summary>
        /// NONE after playback ends, CALCULATE while launching, SHOT once RenderProcess starts
        /// playback.
        /// </summary>
        INPUT_STATE_NONE = 0,
        INPUT_STATE_CALCULATE = 1,
        INPUT_STATE_SHOT = 2,
        INPUT_STATE_RELOAD = 3
    }

    private struct InputParameter
    {
        /// <summary>
        /// Power after putter scaling; accuracy after perturbation, clamped to [-1, 1].
        /// </summary>
        public float fPower;
        public float fAccuracy;
    };

    struct NatureParameter
    {
		public int iType;
        public float fv3WindX;
        public float fv3WindY;
        public float fv3WindZ;
        public float fAirDensity;		/* 대기밀도 */
        public float fTemperature;		/* 온도 (도) */
    };

    // amount of distance per club
    private struct sClubDistance
    {
        /// <summary>
        /// Distance from start to the guess landing point for this club.
        /// </summary>
        public DataHeader.eClubKind eClub;
        public float fDistance;
    };
    #endregion

}
