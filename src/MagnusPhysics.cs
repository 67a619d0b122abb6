/*
 * Launches a golf ball from swing readings and then flies it under drag, spin lift and gravity.
 * Before the shot, MakeVariableFromGolfVariable turns head speed and face, path and loft angles
 * into spin and into VELOCTIY_FACTOR. StartShot then derives a launch speed and direction, writes
 * them to the rigidbody and starts flight. While startShoot holds, FixedUpdate integrates the
 * XSpeed, YSpeed and ZSpeed fields and overwrites the rigidbody velocity each step. The first
 * collision ends that flight and sets damping so the ball slows. WindClass supplies a horizontal
 * offset added to the flight velocity.
 */
using HutongGames.PlayMaker;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class MagnusPhysics : MonoBehaviour {
    public float mass = 0.04593f;
    public float radius = 0.04267f;

    public float clubMass = 0.2f;
    public float coefficientOfRestitution = 0.83f;

    public float pathAngle;//m_pathAngle=pathAngle=Left/Right Angle(HorizenAngle)
    public float faceAngle;//m_faceAngle=faceAngle=Left/Right+Direction
    public float loftAngle;//m_loftAngle=loftAngle=Attack/losftAngle
    private float correctLoftAngle;//= m_correctLoft=corrected(according to formular)==loftAngle
    public float attackAngle;//input control;

    public float clubHeadSpeed;
    /// <summary>
    /// StartShot multiplies this by VELOCTIY_FACTOR, and ConvertClubSpeed sets that factor to
    /// ballInitSpeed / 100, so with 50 here the product is half the computed ball speed.
    /// </summary>
    public float UNIT_BALL_VELOCITY = 50f;
    public float VELOCTIY_FACTOR = 0.14f;
    public float shootDirection;

    public const float MAX_COMPRESSION = 0.94f;

    /// <summary>
    /// Scales both the launch speed in StartShot and the head speed fed into the backspin formula.
    /// </summary>
    public const float TALVATOCORRECTION = 0.54f;
    public const float SIDEBENTDEVIATIONCORRECTION = 1f;
    public const float SIDEDIRECTIONDEVIATIONCORRECTION = 1f;
    /// <summary>
    /// x holds backspin and y holds sidespin, both in rpm, as written by ConvertClubSpeed and
    /// ConvertClubAngle and read by Calculate2DMagnusAndDrag.
    /// </summary>
    public Vector3 spin;

    /// <summary>
    /// Set by StartShot and cleared by the first collision, ResetShot or StopShot; only while it is
    /// true does FixedUpdate drive the velocity.
    /// </summary>
    bool startShoot;
    public bool StartedShoot;
    bool bounce;
    public Rigidbody rb;

    public float magnusConst = 1f;
    public float airDragConst = 0.25f;
    [Range(0, 10)]
    public float heightConst = 3;

    public float dragTime = 2;
    public float angulardragTime = 2;

    public float Speed = 70f;
    public float Angle = 27f;
    public float ZSpin = 10000;

    /// <summary>
    /// Ball constants in SI units: 0.04593 kg and 0.04267 m. StartShot derives Area_M from the
    /// diameter, and the drag term needs it.
    /// </summary>
    float Gravity = 9.8f;
    float Mass_KG = 4.593f / 100f;
    float Diameter_M = 4.267f / 100f;
    float AirDensity_KG = 1.2f;

    float time;

    public AnimationCurve velocityCurve;

    public PlayerClub PlayerClub;

    public Vector3 ShootVector;
    public Vector3 angularV;

    public AnimationCurve magnusConstCurve;
    public AnimationCurve dragTimeCurve;
    public AnimationCurve airDragConstCurve;

    public WindClass windClass_ = new WindClass();
    Vector3 LandingSpeed = Vector3.zero;

    /// <summary>
    /// Flight velocity components before wind and frame rotation are applied; FixedUpdate
    /// integrates these rather than reading the rigidbody back.
    /// </summary>
    float XSpeed = 0;
    float YSpeed = 0;
    float ZSpeed = 0;

    float Area_M;

    public bool isPutter;

    float startY, maxY, tempY;

    private void Start() {
        startShoot = false;
        Rigidbody _rb = gameObject.GetComponent<Rigidbody>();
        if (_rb == null) {
            _rb = gameObject.AddComponent<Rigidbody>();
        }
        rb = _rb;

        // Lifts the engine's default angular speed cap so high spin rates are not clamped.
        rb.maxAngularVelocity = Mathf.Infinity;

        rb.maxDepenetrationVelocity = Mathf.Infinity;
        // Needs a scene object named PlayerClub at startup; if it is absent, Find returns null and
        // GetComponent throws.
        PlayerClub = GameObject.Find("PlayerClub").GetComponent<PlayerClub>();

        if (gameObject.GetComponent<SphereCollider>() == null) {
            gameObject.AddComponent<SphereCollider>();
        }
    }

    /// <summary>
    /// The first contact after a launch ends the custom flight, so FixedUpdate stops overwriting
    /// velocity and the engine takes over with the damping set here.
    /// </summary>
    private void OnCollisionEnter(Collision collision) {
        stay = false;
        if (startShoot == true) {
            startShoot = false;
            fbManager_.Landing_Ball = true;
            if (PlayerClub.defaultClub.clubType != ClubType.Putter) {
                // Slower swings get more damping so the ball stops sooner. Example: clubHeadSpeed
                // 60 gives 40 * Down. Above 100 the value is negative, so its sign is flipped and
                // it is scaled by 0.2, keeping damping at or above zero.
                float speed = 100f - clubHeadSpeed;
                if (speed < 0) {
                    speed *= -.2f;
                }
                rb.linearDamping = (speed) * Down;
                rb.angularDamping = (speed) * Down;
            }
            else {
                // Putts only get damping below 80; faster putts keep the zero damping that
                // StartShot set.
                if (clubHeadSpeed < 80) {
                    rb.linearDamping = clubHeadSpeed * Down;
                    rb.angularDamping = clubHeadSpeed * Down;
                }
            }
        }
    }
    IEnumerator DebugVelocity() {
        int count = 0;
        while (rb.linearVelocity.z > 0) {
            count++;
            yield return null;
        }

    }
    bool stay;
    public float directionValueX;
    public float directionValueY;
    public float directionValueZ;
    public float testLoft;
    private void OnCollisionStay(Collision collision) {
        stay = true;
    }

    private void OnCollisionExit(Collision collision) {
        stay = false;
    }

    private void FixedUpdate() {
        // Putter balls skip the custom flight, so their motion is left to the engine.
        if (isPutter) {
            return;
        }
        if (startShoot == true) {
            tempY = rb.transform.position.y - startY;
            if (maxY < tempY) {
                maxY = tempY;
            }
            time += Time.fixedDeltaTime;

            Vector3 magnusAndDrag = Calculate2DMagnusAndDrag();
            // A NaN x acceleration is not stored, since once XSpeed became NaN every later step
            // would stay NaN.
            if (!float.IsNaN(magnusAndDrag.x)) {
                XSpeed -= magnusAndDrag.x * Time.fixedDeltaTime;
            }
            ZSpeed -= magnusAndDrag.z * Time.fixedDeltaTime;

            // Gravity is applied by hand here, together with lift and drag, on the vertical speed.
            YSpeed -= Gravity * Time.fixedDeltaTime;
            YSpeed -= magnusAndDrag.y * Time.fixedDeltaTime;
            Vector3 FixedVelocity = Vector3.zero;
            // Wind is added after the direction scaling and only on the horizontal axes.
            FixedVelocity.z = ZSpeed * balldirection_z_Parameter + windClass_.WindDirection.z;
            FixedVelocity.x = XSpeed * balldirection_x_Parameter + windClass_.WindDirection.x;
            FixedVelocity.y = YSpeed * balldirection_y_Parameter;

            // This is the same frame change and shootDirection yaw that StartShot applies, so each
            // step's velocity matches the launch frame.
            FixedVelocity = transform.InverseTransformDirection(FixedVelocity);
            FixedVelocity = Quaternion.Euler(0, shootDirection, 0) * FixedVelocity;
            rb.linearVelocity = FixedVelocity;
            maxY = startY - rb.transform.position.x;
        }


    }

    /// <summary>
    /// Returns false and leaves startShoot unset when the launch velocity comes out NaN; on success
    /// it returns true and flight begins on the next physics step.
    /// </summary>
    public bool StartShot() {
        try { BleScanFileLogger.Append(System.IO.Path.Combine(Application.dataPath, "Editor", "ble_scan_result.txt"), $"[{DateTime.Now:HH:mm:ss.fff}] [MagnusPhysics.StartShot] ENTER on {gameObject.name} clubHeadSpeed={clubHeadSpeed:F3} pathAngle={pathAngle:F2} faceAngle={faceAngle:F2}\n"); } catch { }
        StartedShoot = true;
        attackAngle = 0;
        cameramove = false;
        fbManager_.Landing_Ball = false;
        // Area_M is needed by Calculate2DMagnusAndDrag, so it must be set before the first
        // FixedUpdate of the flight.
        Area_M = AreaofCircle(Diameter_M / 2);

        balldirection_x_Parameter = 1;
        StartCoroutine(DecreaseParameterCoru());
        float LAx = LaunchAttackAngle;//Alpha-X
        float LAy = LaunchPathAngle;//Alpha-Y

        float L_LAx = 0.017453292f * LAx;//Theta-X
        float L_LAy = 0.017453292f * LAy;//Theta-Y

        float clubSpeed = clubHeadSpeed;
        if (clubHeadSpeed > 50) {
            float correction = 1 + (clubHeadSpeed - 80f) / ((160f - 80f) * 2.5f);
            clubSpeed *= correction;
        }
        YSpeed = clubSpeed * Mathf.Sin(L_LAx);//XUnitMatrix'
        ZSpeed = clubSpeed * Mathf.Cos(L_LAx);//ZUnitMatrix'
        XSpeed = -ZSpeed * Mathf.Sin(L_LAy);//YUnitMatrix'

        float speedWeight = 0;


        // Weights the face-angle penalty by head speed. Example: 70 gives (70 - 50) * 0.02 = 0.4,
        // and 120 gives 1.2. Below 50 the weight is negative, which raises the factor above 1.
        if (SwingInfo.instance.HeadSpeed >= 100)
            speedWeight = SwingInfo.instance.HeadSpeed * 0.01f;
        else
            speedWeight = (SwingInfo.instance.HeadSpeed - 50f) * 0.02f;

        // Example: ConvertPathAngle 3.5 with weight 0.4 gives 1 - 7 * 0.01 * 0.4 = 0.972. The
        // floor keeps the loss at no more than 35 percent.
        float smashFactorWeight = 1 - Math.Abs(ConvertPathAngle * 2) * 0.01f * speedWeight;
        if (smashFactorWeight < 0.65f)
            smashFactorWeight = 0.65f;
        float ball_velocity;
        // With VELOCTIY_FACTOR from ConvertClubSpeed this comes to 50 * ballInitSpeed / 100 *
        // 0.54, or 0.27 * ballInitSpeed.
        ball_velocity = UNIT_BALL_VELOCITY * VELOCTIY_FACTOR;
        ball_velocity *= TALVATOCORRECTION;

        // Per-club speed multipliers. Putts also drop the face-angle penalty.
        if (this.PlayerClub.defaultClub.clubType == ClubType.Putter) {
            if(fbManager_.Curve.IMU.Putter)
                ball_velocity *= 1.4f;
            smashFactorWeight = 1f;
        }
        else if (this.PlayerClub.defaultClub.clubType == ClubType.Driver) {
            ball_velocity *= 1.025f;

            // The part of driver speeds above 56 is scaled down by the speed's size. Example: 60
            // becomes 56 + 4 * 0.94 = 59.76.
            if (ball_velocity > 56f)
                ball_velocity = 56f + (ball_velocity - 56f) * (1f - ball_velocity / 1000f);
        }
        else if (this.PlayerClub.defaultClub.clubType == ClubType.Wood2) {
            ball_velocity *= 0.9f;
        }
        else if (this.PlayerClub.defaultClub.clubType == ClubType.Iron3) {
            ball_velocity *= 1.03f;
        }
        else
        {
            ball_velocity *= 1.1f;
        }
        ball_velocity *= smashFactorWeight;
        Vector3 FixedVelocity = Vector3.zero;
        FixedVelocity.z = CalculateVelocityZ(ball_velocity, LaunchPathAngle, LaunchAttackAngle);
        FixedVelocity.x = Mathf.Abs(CalculateVelocityX(ball_velocity, LaunchPathAngle, LaunchAttackAngle));
        FixedVelocity = transform.InverseTransformDirection(FixedVelocity);
        FixedVelocity.y = CalculateVelocityY(ball_velocity, LaunchPathAngle, LaunchAttackAngle);

        FixedVelocity = Quaternion.Euler(0, shootDirection, 0) * FixedVelocity;


        YSpeed = FixedVelocity.y;
        XSpeed = FixedVelocity.x;
        ZSpeed = FixedVelocity.z;

        // Builds the launch vector by tilting a forward vector of length ball_velocity up by the
        // launch angle (the negative x rotation pitches it up) and yawing it by the path angle.
        // Example: 50 at 12 degrees and path 0 gives y ≈ 10.4 and z ≈ 48.9. These unrotated
        // components become the integrated speeds.
        Vector3 FinalVelocity = new Vector3(0, 0, ball_velocity);
        FinalVelocity = Quaternion.Euler(-LaunchAttackAngle, LaunchPathAngle, 0) * FinalVelocity;
        ZSpeed = FinalVelocity.z;
        YSpeed = FinalVelocity.y;
        XSpeed = FinalVelocity.x;

        // Only the rigidbody copy is converted into the shot frame; FixedUpdate repeats the same
        // conversion on the stored speeds each step.
        FinalVelocity = transform.InverseTransformDirection(FinalVelocity);
        FinalVelocity = Quaternion.Euler(0, shootDirection, 0) * FinalVelocity;
        if (float.IsNaN(FinalVelocity.x) || float.IsNaN(FinalVelocity.y) || float.IsNaN(FinalVelocity.z))
            return false;

        rb.linearVelocity = FinalVelocity;
        startY = rb.transform.position.x;
        // Zero damping leaves flight drag to Calculate2DMagnusAndDrag alone until OnCollisionEnter
        // sets new values.
        rb.linearDamping = 0;
        rb.angularDamping = 0;
        startShoot = true;
        bounce = true;
        time = 0;

        rigidBodyVelocity = rb.linearVelocity;
        rigidBodyAngularVelocity = rb.angularVelocity;
        // Launches below 0.25 degrees are marked as already touching the ground.
        if (LaunchAttackAngle < 0.25f) {
            stay = true;
        }
        else {
            stay = false;
        }
        if (isPutter) {
            Camera_Follow_Putter.enabled = true;
        }
        else {
            // The follow camera starts only for the object named GolfBall, and only when the
            // PlayMaker global int mode is nonzero.
            if (gameObject.name == "GolfBall" && PlayMakerGlobals.Instance.Variables.FindFsmInt("mode").Value != 0) {
                StartCoroutine(CameraCoru());
            }
        }
        return true;
    }
    /// <summary>
    /// Waits 0.2 s before enabling the follow camera. cameramove, which StartShot clears, allows
    /// one enable per shot.
    /// </summary>
    IEnumerator CameraCoru() {
        yield return new WaitForSeconds(0.2f);
        if (cameramove == false) {
            Camera_Follow.enabled = true;
            cameramove = true;
        }
    }
    public PlayMakerFSM Camera_Follow;
    public PlayMakerFSM Camera_Follow_Putter;

    private const string Camera_Follow_Event = "Folllow";
    private const string Putter_Follow_Event = "Putter Follow";
    bool cameramove;
    int cameraEnumindex = 0;
    IEnumerator DecreaseParameterCoru() {
        while (balldirection_x_Parameter > 1f) {
            balldirection_x_Parameter -= 0.01f;
            yield return null;
        }
    }
    public float balldirection_x_Parameter;
    public float balldirection_y_Parameter;
    public float balldirection_z_Parameter;

    public FbManager fbManager_;
    public float CarryDistance;
    private void oldFixedUpdate() {
        if (stay) {
            return;
        }
        if (startShoot == true) {
            loftAngle = PlayerClub.defaultClub.attack;

            time = Time.fixedDeltaTime;
            magnusConst = magnusConstCurve.Evaluate(angularV.magnitude);

            if (rb.linearDamping < Mathf.Pow(airDragConst * angularV.magnitude, 2)) {
                rb.linearDamping = Mathf.Pow(airDragConstCurve.Evaluate(angularV.magnitude) * rb.linearVelocity.magnitude, 2) * time / dragTimeCurve.Evaluate(angularV.magnitude);
            }

            if (rb.angularDamping < Mathf.Pow(airDragConst * angularV.magnitude, 2)) {
                rb.angularDamping = Mathf.Pow(airDragConstCurve.Evaluate(angularV.magnitude) * rb.angularVelocity.magnitude, 2) * time / dragTimeCurve.Evaluate(angularV.magnitude);
            }
        }
    }

    [SerializeField]
    Vector3 rigidBodyVelocity;
    [SerializeField]
    Vector3 rigidBodyAngularVelocity;
    [SerializeField]
    Vector3 force;
    public float Down;
    public float Down2;
    public float Down3;
    public float Down4;

    public void OldStartShot() {
        float vel = UNIT_BALL_VELOCITY * VELOCTIY_FACTOR;

        Vector3 vector3 = Vector3.zero;
        vector3.z = CalculateVelocityZ(vel, LaunchPathAngle, LaunchAttackAngle);
        vector3.x = Mathf.Abs(CalculateVelocityX(vel, LaunchPathAngle, LaunchAttackAngle));
        vector3 = transform.InverseTransformDirection(vector3);
        vector3.y = CalculateVelocityY(vel, LaunchPathAngle, LaunchAttackAngle);

        vector3 = Quaternion.Euler(0, shootDirection, 0) * vector3;

        rb.linearVelocity = vector3;
        rb.angularVelocity = Quaternion.Euler(0, shootDirection, 0) * angularV;
        rb.linearDamping = 0;
        rb.angularDamping = 0;
        rb.useGravity = true;
        startShoot = true;
        bounce = false;
        time = 0;

        rigidBodyVelocity = rb.linearVelocity;
        rigidBodyAngularVelocity = rb.angularVelocity;



        if (LaunchAttackAngle < 0.25f) {
            stay = true;
        }
        else {
            stay = false;
        }

    }

    /// <summary>
    /// Stops flight and zeroes motion; the damping values are left as they are.
    /// </summary>
    public void ResetShot() {
        startShoot = false;
        rb.linearVelocity = Vector3.zero;
        rb.angularVelocity = Vector3.zero;
    }


    /// <summary>
    /// Ends the custom flight but keeps the current velocity, so the engine carries the ball on
    /// from there.
    /// </summary>
    public void StopShot() {
        startShoot = false;
    }

    /// <summary>
    /// ConvertClubSpeed must run before ConvertClubAngle, since it raises clubHeadSpeed in place
    /// and the sidespin then uses the raised value.
    /// </summary>
    public void MakeVariableFromGolfVariable() {
        spin = Vector3.zero;

        // Lofts of 39 and above are reduced by 2 before any other use.
        if (loftAngle >= 39) {
            correctLoftAngle = loftAngle - 2f;
        }
        else {
            correctLoftAngle = loftAngle;
        }

        ConvertClubSpeed();
        ConvertClubAngle();



        // Converts spin from rpm to rad/s (π/30 per rpm).
        angularV = 3.1415927f * spin / 30;
    }


    public void ConvertClubSpeed() {
        float totalObliqueness = TotalObliqueness(ConvertPathAngle, correctLoftAngle);
        // Changes the field itself, so each call compounds. Example: 60 becomes 60 + 40 / 500 * 60
        // = 64.8, and 120 becomes 124.8.
        clubHeadSpeed += (Mathf.Abs(100 - clubHeadSpeed)) / 500 * (clubHeadSpeed);
        float correctHeadSpeed = (clubHeadSpeed * TALVATOCORRECTION);

        float ballInitSpeed;

        // The mass argument is 0, so this reduces to speed * 1.83 * cos(obliqueness). Example:
        // 64.8 at 10 degrees gives about 116.8.
        ballInitSpeed = calcBallVelocity(clubHeadSpeed, clubMass, coefficientOfRestitution, totalObliqueness, 0);


        VELOCTIY_FACTOR = ballInitSpeed / 100;

        float ratio = GetRatioFromAngle(ConvertPathAngle, correctLoftAngle);
        float backSpin = calBackSpin(correctHeadSpeed, totalObliqueness, ratio);



        spin.x = backSpin;

    }
    /// <summary>
    /// Maps loft to launch angle. Example: 10 gives 10 * (0.96 - 0.071) = 8.89, and 30 gives 22.41.
    /// </summary>
    public float ConvertedLoft {
        get {
            return correctLoftAngle * (0.96f - 0.0071f * correctLoftAngle);
        }
    }
    public float LaunchAttackAngle {
        get {
            return ConvertedLoft + attackAngle;
        }
    }
    /// <summary>
    /// Maps face angle to a path angle in bands. Under 0.35 it returns 0. Up to 3 it scales by 0.8,
    /// 0.75 or 0.7 with minimum magnitudes of 0.35, 0.8 and 1.5. Up to 7 it scales by 0.7, and
    /// above 10 by 1.2. Between 7 and 10 it passes through unchanged. Examples: 0.4 gives 0.35, 5
    /// gives 3.5, 8 gives 8, and 12 gives 14.4.
    /// </summary>
    public float ConvertPathAngle {
        get {
            if (Math.Abs(faceAngle) < 0.35) {
                return 0;
            }
            else if (Math.Abs(faceAngle) < 1f) {
                if (faceAngle * 0.8f < 0.35f && faceAngle > 0) {
                    return 0.35f;
                }
                else if (faceAngle * 0.8f > -0.35f && faceAngle < 0) {
                    return -0.35f;
                }
                else {
                    return faceAngle * 0.8f;
                }
            }
            else if (Math.Abs(faceAngle) < 2) {
                if (faceAngle * 0.75f < 0.8f && faceAngle > 0) {
                    return 0.8f;
                }
                else if (faceAngle * 0.8f > -0.8f && faceAngle < 0) {
                    return -0.8f;
                }
                else {
                    return faceAngle * 0.75f;
                }
            }
            else if (Math.Abs(faceAngle) < 3) {
                if (faceAngle * 0.7f < 1.5f && faceAngle > 0) {
                    return 1.5f;
                }
                else if (faceAngle * 0.7f > -1.5f && faceAngle < 0) {
                    return -1.5f;
                }
                else {
                    return faceAngle * 0.7f;
                }
            }
            else if (Math.Abs(faceAngle) <= 7f) {
                return faceAngle * 0.7f;
            }
            else if (Math.Abs(faceAngle) > 10f) {
                return faceAngle * 1.2f;
            }
            else {
                return faceAngle;
            }
        }
    }
    public float LaunchPathAngle {
        get {
            return pathAngle;
        }
    }

    /// <summary>
    /// Sidespin uses the raised clubHeadSpeed without the 0.54 factor that backspin gets. Its sign
    /// follows ratio, and with a positive loft that means the sign of the path angle.
    /// </summary>
    public void ConvertClubAngle() {
        float angle = clubHeadSpeed;
        float totalObliqueness = TotalObliqueness(ConvertPathAngle, correctLoftAngle);
        float ratio = GetRatioFromAngle(ConvertPathAngle, correctLoftAngle);
        float sideSpin = calSideSpin(angle, totalObliqueness, ratio);
        spin.y = sideSpin;
    }

    #region D44Application
    public float calcBallVelocity(float clubHeadVelocity, float clubMass, float cor, float loftAngle, float mass) {
        float ballVelocity;

        // Momentum transfer from club to ball. The loftAngle parameter receives the total
        // obliqueness from ConvertClubSpeed.
        ballVelocity = (clubHeadVelocity * (1 + cor)) / (1 + (mass / clubMass));
        float theta = loftAngle * 0.017453292f;
        return ballVelocity * Mathf.Cos(theta);
    }
    public float TotalObliqueness(float convertPath, float pureLoft) {
        // The angle whose cosine is cos(path) * cos(loft), giving the face's combined tilt.
        // Example: path 0 and loft 10 give 10.
        return Mathf.Acos((Mathf.Cos(convertPath * 0.017453292f) * Mathf.Cos(pureLoft * 0.017453292f))) * 57.29578f;
    }


    public static float GetRatioFromAngle(float convertPath, float loft) {
        // A loft of 0 makes the denominator zero, which yields an infinity or NaN.
        return Mathf.Tan(convertPath * 0.017453292f) / Mathf.Tan(loft * 0.017453292f);
    }

    public static float calBackSpin(float initVelocity, float obliqueness, float ratio) {
        // Converts m/s to mph. Example: 40 m/s is about 89.5 mph. With obliqueness 10 and ratio 0,
        // that gives 160 * 89.5 * 0.174 ≈ 2486 rpm.
        float speed = (((initVelocity * 3600) / 1000) * 0.621371f);

        return (160 * speed * Mathf.Sin(obliqueness * 0.017453292f)) / Mathf.Sqrt(1 + Mathf.Pow(ratio, 2));
    }

    public static float calSideSpin(float initVelocity, float obliqueness, float ratio) {
        // Shares the backspin magnitude and scales it by the path-to-loft ratio.
        return ratio * calBackSpin(initVelocity, obliqueness, ratio);
    }
    #endregion

    /// <summary>
    /// Solves for the z speed so that z, tan(a)·z and tan(b)·z together have magnitude vel.
    /// Example: 50 with both angles 0 gives 50.
    /// </summary>
    public static float CalculateVelocityZ(float vel, float LAx, float LAy) {
        float top = vel * vel;
        float down = 1 + (Mathf.Tan(LAx * 0.017453292f) * Mathf.Tan(LAx * 0.017453292f)) + (Mathf.Tan(LAy * 0.017453292f) * Mathf.Tan(LAy * 0.017453292f));

        return Mathf.Sqrt(top / down);
    }
    public static float CalculateVelocityX(float vel, float LAx, float LAy) {
        return Mathf.Tan(LAx * 0.017453292f) * CalculateVelocityZ(vel, LAx, LAy);
    }
    public static float CalculateVelocityY(float vel, float LAx, float LAy) {
        return Mathf.Tan(LAy * 0.017453292f) * CalculateVelocityZ(vel, LAx, LAy);
    }

    public void SetWind() {
        windClass_.setWind();
    }
    public void ClearWind() {
        windClass_.clearDirection();
    }
    /// <summary>
    /// Returns accelerations that FixedUpdate subtracts. Backspin sets drag and lift in the
    /// vertical and forward plane, and sidespin sets the sideways lift.
    /// </summary>
    private Vector3 Calculate2DMagnusAndDrag() {
        //Compute Initial Velocity Magnitude
        float BV_MPS = magnitude(Mathf.Abs(ZSpeed), Mathf.Abs(YSpeed), Mathf.Abs(XSpeed));
        //Compute Spin Rate Raidans
        float SRRx = RPM2Radians(spin.x);
        float SRRy = RPM2Radians(spin.y);
        //Compute Spin Ration
        float Ssx = get_spin_ratio(SRRx, BV_MPS);
        float Ssy = get_spin_ratio(SRRy, BV_MPS);

        float Cdx = get_DragCoefficient(Ssx);
        // Log needs a positive spin ratio, so sidespin uses its magnitude here and its sign is
        // restored below.
        float Cdy = get_DragCoefficient(Mathf.Abs(Ssy));

        float Clx = get_LiftCoefficient(Ssx);
        float Cly = get_LiftCoefficient(Mathf.Abs(Ssy));
        if (Ssy < 0) {
            Cly *= -1;
        }
        //Calculate Drag Acceleration
        float acc_c = (AirDensity_KG * Area_M * BV_MPS) / (2f * Mass_KG);

        float accX = (acc_c) * (Cdy * (XSpeed) - Cly * (ZSpeed / 1));
        float accY = (acc_c) * (Cdx * (YSpeed) - Clx * (ZSpeed));
        float accZ = (acc_c) * (Cdx * (ZSpeed) + Clx * (YSpeed));

        // With no sidespin, Log(0) makes the sideways coefficients non-finite, so x falls back to
        // backspin drag alone.
        if (Ssy == 0) {
            accX = (acc_c) * (Cdx * (XSpeed));
        }

        return new Vector3(accX, accY, accZ);
    }
    private float get_spin_ratio(float SpinRateRAD, float Velocity) {
        // Dimensionless spin ratio ωr/v. A zero speed makes it infinite or NaN.
        return (SpinRateRAD * (Diameter_M / 2) / Velocity);
    }
    private float get_DragCoefficient(float SpinRatio) {
        //Computing Drag Coefficient
        return (float)(0.1403 - (0.3406 * SpinRatio * Mathf.Log(SpinRatio)) + (0.3747 * Mathf.Pow(SpinRatio, 1.5f)));
    }
    private float get_LiftCoefficient(float SpinRatio) {
        //Computing Lift Coefficient
        return (float)(0.3996 + (0.1583 * Mathf.Log(SpinRatio)) + (0.0379 * Mathf.Pow(SpinRatio, -0.5f)));
    }
    private float RPM2Radians(float rpm) {
        // Example: 3000 rpm gives about 314.2 rad/s.
        return 2 * Mathf.PI * rpm / 60;
    }
    private float AreaofCircle(float radius) {
        return Mathf.PI * Mathf.Pow(radius, 2);
    }

    private float magnitude(float speedx, float speedy, float speedz) {
        return Mathf.Sqrt(Mathf.Pow(speedx, 2) + Mathf.Pow(speedy, 2) + Mathf.Pow(speedz, 2));
    }
    public void ResetForward() {
        // Unity normalizes this, so forward points about 5.7 degrees from +z toward +x.
        transform.forward = new Vector3(0.1f, 0, 1);
    }

    public void DebugDirection() {
        float pathAngle = this.pathAngle;
        float faceAngle = this.faceAngle;
        float Direction = faceAngle - pathAngle;
        if (pathAngle > -2 && pathAngle < 2) {
            if (faceAngle > -2 && faceAngle < 2 || Direction > 2) {

            }
            else if (Direction > 2) { // l

            }
            else
            { // r 

            }
        }
        else if (pathAngle > 2) {
            if (Direction > -2 && Direction < 2 || Direction < -2) {

            }
            else if (Direction > 2) { // l

            }
            else {// r

            }
            if (pathAngle <= 4) {

            }
            else if (pathAngle > 4) {

            }
        }
        else if (pathAngle < -2) {
            if (Direction > -2 && Direction < 2 || Direction < -2) {

            }
            else if (Direction > 2) { // l

            }
            else { // r

            }
            if (pathAngle >= -4) {

            }
            else if (pathAngle < -4) {

            }
        }
    }




}

[System.Serializable]
public class WindClass {
    public enum windDirectionType {
        south,
        southeast,
        east,
        northeast,
        north,
        northwest,
        west,
        southwest
    };
    public windDirectionType _WindDirectiontype;
    public int _magnitude;
    public Vector3 WindDirection = Vector3.zero;

    public void setWind() {
        // The integer Range excludes its maximum, so any of the eight directions can be picked.
        _WindDirectiontype = (windDirectionType)UnityEngine.Random.Range(0, 8);
        _magnitude = 0;
        switch (_WindDirectiontype) {
            case windDirectionType.north:
                WindDirection = new Vector3(0, 0, -0.5f);
                break;
            case windDirectionType.northeast:
                WindDirection = new Vector3(-1, 0, -0.5f);
                break;
            case windDirectionType.east:
                WindDirection = new Vector3(-1, 0, 0);
                break;
            case windDirectionType.southeast:
                WindDirection = new Vector3(-1, 0, 0.5f);
                break;
            case windDirectionType.south:
                WindDirection = new Vector3(0, 0, 0.5f);
                break;
            case windDirectionType.southwest:
                WindDirection = new Vector3(1, 0, 0.5f);
                break;
            case windDirectionType.west:
                WindDirection = new Vector3(1, 0, 0);
                break;
            case windDirectionType.northwest:
                WindDirection = new Vector3(1, 0, -0.5f);
                break;
        }
        // With _magnitude set to 0 above, this scaling always leaves WindDirection zero.
        WindDirection *= _magnitude * 0.5f;
    }
    public int getWindUIRotation {
        get {
            // Each enum step is 45 degrees, so south is 0 and north is 180.
            return (int)_WindDirectiontype * 45;
        }
    }
    public void clearDirection() {
        WindDirection = Vector3.zero;
    }
}
