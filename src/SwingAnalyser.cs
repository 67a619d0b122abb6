/*
 * Turns a stream of IMU club rotations into a launched golf shot. SwingAnalize runs once per
 * sample: it unwraps a continuous roll angle and computes club and path angles, and once the
 * backswing passes ±50 roll it records face, attack, accel, gyro and quaternion values into curves
 * keyed by roll. Update or SwingCheck calls StartShoot_Event once roll crosses ±20 after the top,
 * or when a putter downswing starts. StartShoot_Event checks the impact attack angle, read from
 * the curves at roll 0, against the saved address angle, then shows a retry panel or sets
 * MagnusPhysics values and sends a PlayMaker event.
 */
using System.Collections.Generic;
using UnityEngine;
using TalvaTo;
using System.Linq;


/// <summary>
/// All serialized references and public components below must be assigned in the inspector, since
/// every path dereferences them without null checks.
/// </summary>
public class SwingAnalyser : MonoBehaviour
{
    [Header("Object")]
    [SerializeField] private SwingInfo swingInfo;
    [SerializeField] private SwingCurve swingCurve;
    /// <summary>
    /// IMU.Putter selects between the axis-swapping putter branch and the raw-rotation branch in
    /// SwingAnalize, and changes how StartShoot_Event and SmashFactorCurve read the attack angle.
    /// </summary>
    [SerializeField] private MPU9250 IMU;
    /// <summary>
    /// swingRecord supplies the saved address club angle, the head-speed and velocity samples, and
    /// the downswing flag used by the putter trigger.
    /// </summary>
    [SerializeField] private SwingRecord swingRecord;
    /// <summary>
    /// Set in SwingAnalize when the yaw-stripped impact rotation has an euler y strictly between 80
    /// and 300. While it is set, StartShoot_Event shows the retry panel instead of launching. Only
    /// RealtimeCurveClear sets it back to false.
    /// </summary>
    bool ImpactQuaError = false;

    [HideInInspector] public float _attackAngle;
    [HideInInspector] public float AttackXAngle;
    [HideInInspector] public float AttackYAngle;
    [HideInInspector] public float xOffset;
    [HideInInspector] public float yOffset;
    [HideInInspector] public float temp_smashfactor;
    [HideInInspector] public float ClubVelocity_;
    [HideInInspector] public float BallSpeed;

    [Header("- Parameter")]
    public float distanceParameter = 1;
    public float ballspeedParameter = 1;
    public float faceParameter = 1;
    public float pathParameter = 1;
    /// <summary>
    /// pathStartParameter and pathEndParameter are roll-angle keys, not times. PathAngleCurve
    /// samples the quaternion curves at these two rolls, -2 and 5 by default.
    /// </summary>
    public float pathStartParameter = -2.0f;
    public float pathEndParameter = 5.0f;
    /// <summary>
    /// StartShoot_Event overwrites this from the current difficulty on every call, so the inspector
    /// value only matters before the first shot.
    /// </summary>
    public float impactAngleGapParameter = 10.0f;
    /// <summary>
    /// Scratch quaternion for the putter branch of SwingAnalize; it keeps the y/z-flipped copy of
    /// the last putter input.
    /// </summary>
    Quaternion result = Quaternion.identity;
    /// <summary>
    /// Multiplies clubHeadSpeed in the putting branch only: BallSpeed 200 gives 200 / 100 * 1.15 =
    /// 2.3.
    /// </summary>
    public float puttingBoost = 1.15f;

    [Header("- Variable")]
    public float _clubAngle;
    public float pathAngle;
    public float _faceangle;
    public float _pathangle;
    /// <summary>
    /// preAngle is the last roll angle and morePreAngle the one before it. SwingAnalize shifts both
    /// each time the club's up vector changes, and CalculateRollAngle uses preAngle to pick which
    /// turn the new angle belongs to.
    /// </summary>
    public float preAngle;
    public float morePreAngle;
    public float AddressXZAngle;
    public float AttackXAngle_putting;
    [HideInInspector] public bool checkBallFlight;
    /// <summary>
    /// Captured from the first rotation seen after Mapper_.Recording turns true. AddressAngle_set
    /// stops later samples from overwriting it.
    /// </summary>
    Quaternion AddressQuaternian;
    Quaternion _curRotation;
    /// <summary>
    /// Angle between the first non-putter sample's down vector and the down vector of the inverse
    /// calibration rotation, measured once while checkStart is false.
    /// </summary>
    [HideInInspector] public float checkRotation = 0;
    [HideInInspector] public bool AddressAngle_set = false;
    [HideInInspector] public bool checkStart = false;
    public float temp_rollangle = 0f;
    /// <summary>
    /// Latches true once roll passes -50 with clubHand set, or +50 without it. It gates curve
    /// recording and ends the ±60 jump filter.
    /// </summary>
    [HideInInspector] public bool upswing_complete = false;

    [Header("- Shot Event")]
    public AudioClip impactSound;
    public AudioSource swingSound;
    public MagnusPhysics MagnusPhysics_, MagnusPhysics_fakeball;
    public SwingMapper Mapper_;
    public PlayMakerFSM fsm_BallManager;
    /// <summary>
    /// Gates the shot so it fires once. Within this class it is only ever set to true.
    /// </summary>
    [HideInInspector] public bool soundCheck;

    // ★ 디버그: onMapping 상태 이벤트 로깅
    private bool _winMappingLogActive = false;
    private float _winMappingLogTimer = 0f;

    /// <summary>
    /// Runs every frame. It writes log lines on onMapping transitions and every 0.5 s while
    /// mapping, then applies the shot trigger.
    /// </summary>
    private void Update()
    {
        // onMapping 변화 감지
        if (swingCurve.onMapping && !_winMappingLogActive)
        {
            // Latching here writes the TRUE line once per mapping period instead of every frame.
            _winMappingLogActive = true;
            _winMappingLogTimer = 0f;
            // Logging failures are swallowed so a file problem cannot stop the trigger logic
            // below.
            try {
                string _p = System.IO.Path.Combine(Application.dataPath, "Editor", "ble_scan_result.txt");
                BleScanFileLogger.Append(_p,
                    $"[{System.DateTime.Now:HH:mm:ss.fff}] [SwingAnalyser] onMapping=TRUE detected soundCheck={soundCheck} checkTop={swingCurve.checkTop} rollAngle={swingCurve.rollAngle:F1}\n");
            } catch { }
        }
        else if (!swingCurve.onMapping && _winMappingLogActive)
        {
            _winMappingLogActive = false;
            try {
                string _p = System.IO.Path.Combine(Application.dataPath, "Editor", "ble_scan_result.txt");
                BleScanFileLogger.Append(_p,
                    $"[{System.DateTime.Now:HH:mm:ss.fff}] [SwingAnalyser] onMapping\u2192FALSE soundCheck={soundCheck} checkTop={swingCurve.checkTop} rollAngle={swingCurve.rollAngle:F1} checkBallFlight={checkBallFlight}\n");
            } catch { }
        }

        // ★ onMapping 동안 0.5초마다 상태 폴링 로깅
        if (swingCurve.onMapping && _winMappingLogActive)
        {
            // The timer resets to 0 rather than subtracting 0.5, so frames of 0.3 s produce a poll
            // line at 0.6 s and again at 1.2 s.
            _winMappingLogTimer += Time.deltaTime;
            if (_winMappingLogTimer >= 0.5f)
            {
                _winMappingLogTimer = 0f;
                try {
                    string _p = System.IO.Path.Combine(Application.dataPath, "Editor", "ble_scan_result.txt");
                    BleScanFileLogger.Append(_p,
                        $"[{System.DateTime.Now:HH:mm:ss.fff}] [SwingAnalyser] POLL rollAngle={swingCurve.rollAngle:F1} checkTop={swingCurve.checkTop} soundCheck={soundCheck} topPoint={swingRecord.topPoint}\n");
                } catch { }
            }
        }

        // Only evaluated while mapping and before the shot has fired. soundCheck turning true
        // stops any re-trigger on later frames.
        if (swingCurve.onMapping && !soundCheck)
        {
            if (swingCurve.PlayerClub.defaultClub.clubType != ClubType.Putter)//아이언
            {
                // clubHand true uses the positive roll threshold (logged as right hand), and false
                // uses the negative one.
                if (swingCurve.clubHand)
                {
                    // Both conditions are needed. A roll of 25 before checkTop is set does
                    // nothing, and 19.9 after the top does not fire.
                    if (swingCurve.rollAngle >= 20 && swingCurve.checkTop)//바꼇을때
                    {
                        // ★ 롤 트리거 디버그
                        try {
                            string _p = System.IO.Path.Combine(Application.dataPath, "Editor", "ble_scan_result.txt");
                            BleScanFileLogger.Append(_p,
                                $"[{System.DateTime.Now:HH:mm:ss.fff}] [SwingAnalyser] ★ RIGHT-HAND TRIGGER rollAngle={swingCurve.rollAngle:F1} → calling StartShoot_Event()\n");
                        } catch { }
                        // Set before the call so the next frame cannot fire again, even when
                        // StartShoot_Event returns early to show the retry panel.
                        soundCheck = true;
                        StartShoot_Event();
                    }
                }
                else
                {
                    if (swingCurve.rollAngle <= -20 && swingCurve.checkTop )//꺽었을때
                    {
                        // ★ 롤 트리거 디버그
                        try {
                            string _p = System.IO.Path.Combine(Application.dataPath, "Editor", "ble_scan_result.txt");
                            BleScanFileLogger.Append(_p,
                                $"[{System.DateTime.Now:HH:mm:ss.fff}] [SwingAnalyser] ★ LEFT-HAND TRIGGER rollAngle={swingCurve.rollAngle:F1} → calling StartShoot_Event()\n");
                        } catch { }
                        soundCheck = true;
                        StartShoot_Event();
                    }
                }
                // Roll below -360 is treated as an error: it resets roll, blocks the shot and
                // sends RollAngleError to fsm_Recording.
                if (swingCurve.rollAngle < -360)
                {
                    swingCurve.rollAngle = 0;
                    soundCheck = true;
                    fsm_Recording.SendEvent("RollAngleError");
                    return;
                }
            }
            else if (swingRecord.downSwingStart && swingRecord.VelocityArr.Count > 20)//퍼팅
            {
                soundCheck = true;
                StartShoot_Event();
            }
        }
    }

    /// <summary>
    /// Same trigger rules as Update but without logging. soundCheck is left to StartShoot_Event,
    /// and the putter branch here does not check the sample count.
    /// </summary>
    public void SwingCheck()
    {
        if (swingCurve.onMapping && !soundCheck)
        {
            if (swingCurve.PlayerClub.defaultClub.clubType != ClubType.Putter)//아이언
            {
                if (swingCurve.clubHand)
                {
                    if (swingCurve.rollAngle >= 20 && swingCurve.checkTop)//바꼇을때
                    {
                        StartShoot_Event();
                    }
                }
                else
                {
                    if (swingCurve.rollAngle <= -20 && swingCurve.checkTop)//꺽었을때
                    {
                        StartShoot_Event();
                    }
                }
                if (swingCurve.rollAngle < -360)
                {
                    swingCurve.rollAngle = 0;
                    soundCheck = true;
                    fsm_Recording.SendEvent("RollAngleError");
                    return;
                }
            }
            else if (swingRecord.downSwingStart)//퍼팅
            {
                StartShoot_Event();
            }
        }
    }
    public GameObject TryAgain_AngleGapOBJ;//TryAgain오브젝트
    public Transform TryAgain_GolfClubImage;
    public Transform TryAgain_SwingLineImage;
    /// <summary>
    /// True pairs with the higher image layout (460/190) and false with the lower one (270/30).
    /// Both are set together wherever the retry panel is shown.
    /// </summary>
    public bool TryAgain_UporDown = false;//true면 엎드리기 false면 일어서기

    /// <summary>
    /// For non-putter clubs, the shot launches only when AttackAngleX lies strictly inside the
    /// saved address angle ± the difficulty gap. With an address of 60 and a gap of 10, the attack
    /// angle must be between 50 and 70, exclusive.
    /// </summary>
    public void StartShoot_Event()//발사이벤트(Ball_Manager)
    {
        try
        {
            string _dlLog = System.IO.Path.Combine(Application.dataPath, "Editor", "ble_scan_result.txt");
            BleScanFileLogger.Append(_dlLog,
                $"[{System.DateTime.Now:HH:mm:ss.fff}] [SwingAnalyser.StartShoot_Event] ENTER rollAngle={swingCurve.rollAngle:F1} " +
                $"fsm_BallManager={(fsm_BallManager != null)} MagnusPhysics_={(MagnusPhysics_ != null)}\n");
        }
        catch { }

        // Read from the current difficulty on each shot, so changing difficulty takes effect on
        // the next swing.
        impactAngleGapParameter = PlayerInfo.instance.CurentDifficulty.impactAngleGapParameter;
        if (swingCurve.PlayerClub.defaultClub.clubType != ClubType.Putter)//아이언
        {
            if (AttackAngleX > swingRecord.saveAddressClubX - impactAngleGapParameter && AttackAngleX < swingRecord.saveAddressClubX + impactAngleGapParameter)
            {
                // Inside the window with ImpactQuaError set, a non-putter IMU shows the lower
                // retry layout. With IMU.Putter true, neither the panel nor a launch happens.
                if (ImpactQuaError == true)
                {
                    if (IMU.Putter == false)
                    {
                        swingCurve.rollAngle = 0;
                        soundCheck = true;
                        TryAgain_GolfClubImage.localPosition = new Vector3(0, 270, 0);
                        TryAgain_SwingLineImage.localPosition = new Vector3(0, 30, 0);
                        TryAgain_UporDown = false;
                        TryAgain_AngleGapOBJ.SetActive(true);
                        return;
                    }
                }
                else
                {
                    try
                    {
                        string _dlLog = System.IO.Path.Combine(Application.dataPath, "Editor", "ble_scan_result.txt");
                        BleScanFileLogger.Append(_dlLog,
                            $"[{System.DateTime.Now:HH:mm:ss.fff}] [StartShoot] ANGLE-GAP-PASS → calculating ball speed & sending event\n");
                    }
                    catch { }
                    // Raw impact velocity times ballspeedParameter times the smash factor (capped
                    // at 1). clubHeadSpeed is taken from this unrounded value.
                    BallSpeed = CalculateVelocity_RawData() * ballspeedParameter * SmashFactorParameter;
                    MagnusPhysics_.clubHeadSpeed = BallSpeed / 100 * distanceParameter;

                    // Rounds to a tenth and divides by 100 overall: 4567.84 becomes 45678.4,
                    // rounds to 45678, then 45.678, shown as "45.7".
                    BallSpeed *= 10;
                    BallSpeed = Mathf.Round(BallSpeed);
                    BallSpeed /= 1000;

                    // The label shows BallSpeed as MPH and BallSpeed * 0.45 as m/s.
                    PlayMakerGlobals.Instance.Variables.FindFsmString("messageText").Value = "HeadSpeed : " + BallSpeed.ToString("N1") + " MPH (" + (BallSpeed * 0.45f).ToString("N1") + " m/s)";

                    swingSound.PlayOneShot(impactSound);

                    // Modes 0, 1, 2, 5, 6 and 10 launch the fake ball. It gets whatever path and
                    // face MagnusPhysics_ already holds, because this branch sets only
                    // clubHeadSpeed.
                    int _mode = PlayMakerGlobals.Instance.Variables.FindFsmInt("mode").Value;
                    if (_mode == 2 || _mode == 1 || _mode == 0 || _mode == 5 || _mode == 6 || _mode == 10)
                    {
                        MagnusPhysics_fakeball.pathAngle = MagnusPhysics_.pathAngle;
                        MagnusPhysics_fakeball.faceAngle = MagnusPhysics_.faceAngle;
                        MagnusPhysics_fakeball.clubHeadSpeed = MagnusPhysics_.clubHeadSpeed;
                        fsm_BallManager.SendEvent("FakeBall");
                        try
                        {
                            string _dlLog = System.IO.Path.Combine(Application.dataPath, "Editor", "ble_scan_result.txt");
                            BleScanFileLogger.Append(_dlLog,
                                $"[{System.DateTime.Now:HH:mm:ss.fff}] [StartShoot] ★ SENT 'FakeBall' Mode={_mode} BallSpeed={BallSpeed:F3} clubHeadSpeed={MagnusPhysics_.clubHeadSpeed:F3}\n");
                        }
                        catch { }
                    }
                    else
                    {
                        fsm_BallManager.SendEvent("Ball Move");
                        try
                        {
                            string _dlLog = System.IO.Path.Combine(Application.dataPath, "Editor", "ble_scan_result.txt");
                            BleScanFileLogger.Append(_dlLog,
                                $"[{System.DateTime.Now:HH:mm:ss.fff}] [StartShoot] ★ SENT 'Ball Move' Mode={_mode} BallSpeed={BallSpeed:F3}\n");
                        }
                        catch { }
                    }
                    // Marks the shot as in flight and locks the trigger until soundCheck is
                    // cleared elsewhere.
                    checkBallFlight = true;
                    soundCheck = true;
                    return;
                }
            }
            else
            {
                try
                {
                    string _dlLog = System.IO.Path.Combine(Application.dataPath, "Editor", "ble_scan_result.txt");
                    BleScanFileLogger.Append(_dlLog,
                        $"[{System.DateTime.Now:HH:mm:ss.fff}] [StartShoot] ANGLE-GAP-FAIL AttackAngleX={AttackAngleX:F2} saveAddr={swingRecord.saveAddressClubX:F2} gap={impactAngleGapParameter:F2} → TryAgain\n");
                }
                catch { }
                if (IMU.Putter == false)
                {
                    swingCurve.rollAngle = 0;
                    soundCheck = true;
                    // The layout is chosen from the raw AttackXAngle field, while the window test
                    // used the curve value AttackAngleX. Below the lower bound, or above 180 (a
                    // negative pitch wrapped into 0–360), gives the up layout. With an address of
                    // 60 and a gap of 10, 45 gives up and 75 gives down.
                    if (AttackXAngle < swingRecord.saveAddressClubX - impactAngleGapParameter || AttackXAngle > 180)
                    {
                        TryAgain_GolfClubImage.localPosition = new Vector3(0, 460, 0);
                        TryAgain_SwingLineImage.localPosition = new Vector3(0, 190, 0);
                        TryAgain_UporDown = true;
                    }
                    else
                    {
                        TryAgain_GolfClubImage.localPosition = new Vector3(0, 270, 0);
                        TryAgain_SwingLineImage.localPosition = new Vector3(0, 30, 0);
                        TryAgain_UporDown = false;
                    }
                    TryAgain_AngleGapOBJ.SetActive(true);
                    return;
                }
            }
        }
        else//퍼팅이면
        {
            // Set immediately so a putting retry exit also blocks re-triggering.
            soundCheck = true;

            if (swingCurve.IMU.Putter == true)
            {
                // Maps euler x from 0–360 into -180..180, so 350 becomes -10.
                AttackXAngle_putting = (swingCurve._curRotation.eulerAngles.x > 180) ? swingCurve._curRotation.eulerAngles.x - 360 : swingCurve._curRotation.eulerAngles.x;
                // Putting allows half the gap on each side: a gap of 10 accepts -5..5. Below that
                // gives the up layout, above it the down layout.
                if (AttackXAngle_putting < -impactAngleGapParameter / 2)
                {
                    TryAgain_GolfClubImage.localPosition = new Vector3(0, 460, 0);
                    TryAgain_SwingLineImage.localPosition = new Vector3(0, 190, 0);
                    TryAgain_UporDown = true;
                    TryAgain_AngleGapOBJ.SetActive(true);
                    soundCheck = true;
                    return;
                }
                else if (AttackXAngle_putting > impactAngleGapParameter / 2)
                {
                    TryAgain_GolfClubImage.localPosition = new Vector3(0, 270, 0);
                    TryAgain_SwingLineImage.localPosition = new Vector3(0, 30, 0);
                    TryAgain_UporDown = false;
                    TryAgain_AngleGapOBJ.SetActive(true);
                    soundCheck = true;
                    return;
                }

                // Path and face both take the negated club angle for the putter IMU.
                MagnusPhysics_.pathAngle = -_clubAngle;
                _faceangle = -_clubAngle;
                float[] velocities = new float[10];
                List<float> removeVelocities = new List<float>();
                velocities = swingRecord.VelocityArr.ToArray();
                // Precondition: VelocityArr holds at least 20 entries. Average throws on an empty
                // list, and the loop indexes entries 0–19.
                float avgVel = swingRecord.VelocityArr.Average();

                for (int i = 0; i < 20; i++)
                {
                    if (velocities[i] < avgVel * 0.85f || velocities[i] > avgVel * 1.15f)
                        continue;
                    removeVelocities.Add(velocities[i]);
                }
                // Putter IMU speed: head speed 50 with distanceParameter 1 gives 135, then
                // clubHeadSpeed 135 / 100 * 1.15 = 1.5525.
                BallSpeed = ClubVelocity_ * distanceParameter * 2.7f;

                swingInfo.PutterSpeed = BallSpeed;
            }
            else
            {
                // Putter club on a non-putter IMU: the path sign follows clubHand and is divided
                // by faceParameter. Speed is ClubVelocity_ * distanceParameter * 1.76.
                if (swingCurve.clubHand)
                {
                    MagnusPhysics_.pathAngle = (_clubAngle * -1) / faceParameter;
                }
                else
                {
                    MagnusPhysics_.pathAngle = _clubAngle / faceParameter;
                }
                float correctionMultiple = 2.2f;
                BallSpeed = ClubVelocity_ * distanceParameter * 0.8f * correctionMultiple;
            }
            // faceAngle takes the swing path value, while pathAngle above took the club angle.
            MagnusPhysics_.faceAngle = pathAngle / pathParameter;
            _pathangle = pathAngle;
            MagnusPhysics_.clubHeadSpeed = BallSpeed / 100 * puttingBoost;

            swingInfo.PutterFaceAngle = _pathangle;
            swingInfo.PutterFaceAngle = _faceangle;

            PlayMakerGlobals.Instance.Variables.FindFsmString("messageText").Value = "HeadSpeed : " + BallSpeed.ToString("N1") + " MPH (" + (BallSpeed * 0.45f).ToString("N1") + " m/s)";

            swingSound.PlayOneShot(impactSound);
            fsm_BallManager.SendEvent("Ball Move");
            checkBallFlight = true;
            soundCheck = true;
        }
    }

    /// <summary>
    /// Clearing checkTop stops the roll triggers until swingCurve sets it again.
    /// </summary>
    public void StopSound()
    {
        swingCurve.checkTop = false;
        swingSound.Stop();
    }

    /// <summary>
    /// Samples accel x and gyro z at roll 0, the impact key, adds scaled saturation counts, and
    /// scales by club length. With accel 2, gyro 3, no saturation, length 1 and Accel_Correction 1:
    /// 2 / 0.003 ≈ 666.7, plus 3 * 0.007 / 0.003 = 7, totals ≈ 673.7.
    /// </summary>
    float CalculateVelocity_RawData()
    {
        float accel = Mathf.Abs(Accel_X_Curve.Evaluate(0) + QtManager.instance.SaturationCount_accel_x * 0.1f);//부족해보이면 곱해
        float gyro = Mathf.Abs(Gyro_Z_Curve.Evaluate(0) + QtManager.instance.SaturationCount_gyro_z * 0.2f);//부족해보이면 곱해

        float accelCalc = accel * swingCurve.PlayerClub.defaultClub.length * QtManager.instance.Accel_Correction / 0.003f;
        float gyroCalc = gyro * swingCurve.PlayerClub.defaultClub.length * 0.007f / 0.003f;

        float result = accelCalc + gyroCalc;

        return result;//임팩트 순간의 속도(클럽 헤드 스피드) -> 기존 클럽헤드 스피드(rotation 값 기반)
    }

    /// <summary>
    /// Same value as SmashFactorParameter: the curve divided by 1.1, capped at 1. A curve of 0.99
    /// gives 0.9, and 1.21 gives 1.
    /// </summary>
    public float SmashFactorCalculate()
    {
        float smashFactor = SmashFactorCurve / 1.1f;
        if (smashFactor > 1) return 1;
        else return smashFactor;
    }

    public float SmashFactorParameter
    {
        get
        {
            float smashFactor = SmashFactorCurve / 1.1f;
            if (smashFactor > 1) return 1;
            else return smashFactor;
        }
    }

    /// <summary>
    /// Reading this also rewrites xOffset and yOffset. angleGap is the address angle minus the
    /// impact attack angle, or the negated putting angle. Gaps under 3 return the sweet spot with
    /// offsets at -30 and skip the clamps and the 0.8 floor.
    /// </summary>
    public float SmashFactorCurve
    {
        get
        {
            float result = 0;
            float angleGap;
            if (swingCurve.IMU.Putter == false)
            {
                angleGap = swingRecord.saveAddressClubX - AttackAngleX;
            }
            else
            {
                angleGap = -AttackXAngle_putting;
            }
            if (Mathf.Abs(angleGap) < 3)
            {
                xOffset = -30;
                yOffset = -30;
                return swingCurve.PlayerClub.defaultClub.SweetSpot;
            }
            else
            {
                // Negative gaps are softened by 1.2. With SweetSpot 1: a gap of 9 gives 1 - 0.25 +
                // 0.068 = 0.818, x -22.8, y -39. A gap of -12 becomes -10, giving 0.790 floored to
                // 0.8, x -38, y -20.
                if (angleGap < 0) angleGap /= 1.2f;//-,+스윙 차이
                result = swingCurve.PlayerClub.defaultClub.SweetSpot - Mathf.Abs(angleGap / 36) + 0.068f;
                xOffset = angleGap * 0.8f;
                yOffset = angleGap * -1;
            }
            // Both offsets are shifted by -30, then x is clamped to ±70 and y to ±60.
            xOffset = xOffset - 30;
            yOffset = yOffset - 30;
            if (xOffset < -70)
            {
                xOffset = -70;
            }
            else if (xOffset > 70)
            {
                xOffset = 70;
            }
            if (yOffset < -60)
            {
                yOffset = -60;
            }
            else if (yOffset > 60)
            {
                yOffset = 60;
            }
            if (result < 0.8f) result = 0.8f;
            return result;
        }
    }

    /// <summary>
    /// Rebuilds the start and end quaternions component by component from the curves at the two
    /// roll keys, without normalizing them. It compares their down vectors through swingCurve's
    /// path routine and negates the result.
    /// </summary>
    public float PathAngleCurve
    {
        get
        {
            Quaternion startQuaternion;
            startQuaternion.x = Quaternion_X.Evaluate(pathStartParameter);
            startQuaternion.y = Quaternion_Y.Evaluate(pathStartParameter);
            startQuaternion.z = Quaternion_Z.Evaluate(pathStartParameter);
            startQuaternion.w = Quaternion_W.Evaluate(pathStartParameter);

            Quaternion endQuaternion;
            endQuaternion.x = Quaternion_X.Evaluate(pathEndParameter);
            endQuaternion.y = Quaternion_Y.Evaluate(pathEndParameter);
            endQuaternion.z = Quaternion_Z.Evaluate(pathEndParameter);
            endQuaternion.w = Quaternion_W.Evaluate(pathEndParameter);

            return swingCurve.CalculatePathAngle(startQuaternion * Vector3.down, endQuaternion * Vector3.down, swingCurve.clubHand) * -1;
        }
    }

    public float AngleGap
    {
        get
        {
            // Unsigned gap, so address 60 with attack 52 and attack 68 both give 8.
            return Mathf.Abs(swingRecord.saveAddressClubX - AttackAngleX);
        }
    }

    public float FaceAngleCurve//spot 때린 얼굴 면 각도
    {
        get
        {
            float temp = 0;
            int count = 0;
            // Averages five samples, at rolls -10, 0, 10, 20 and 30, so count is always 5. The
            // sign flips when clubHand is true.
            for (float i = -10; i <= 30; i += 10)
            {
                temp += FaceCurve_.Evaluate(i);
                count++;
            }
            if (swingCurve.clubHand == true)
            {
                return temp / count * -1;
            }
            else
            {
                return temp / count;
            }
        }
    }

    /// <summary>
    /// Roll 0 is treated as the impact point, so this is the recorded attack angle at impact.
    /// </summary>
    public float AttackAngleX => AttackAngleXCurve_.Evaluate(0);
    /// <summary>
    /// Removes yaw by right-multiplying by a turn of minus its euler y about up, then returns euler
    /// x in the 0–360 range. A putter IMU always gives 0.
    /// </summary>
    public float AddressAngleX//어드레스 앵글 변수
    {
        get
        {
            Quaternion paramQuaternian = AddressQuaternian;
            paramQuaternian *= Quaternion.Euler(Vector3.up * (paramQuaternian.eulerAngles.y * -1));
            if (swingCurve.IMU.Putter == true)
            {
                return 0;
            }
            return paramQuaternian.eulerAngles.x;
        }
    }

    public float Yoffset => yOffset;
    public float Xoffset => xOffset;

    /// <summary>
    /// Uses only the z components of the normalized vectors and the distance between the raw
    /// vectors. curVectZ comes from preVector and preVectZ from currVector. It lays a segment of
    /// that length along x and returns its signed angle to the left or right axis. With clubhand,
    /// distance 0.2 and z values 0.1 and 0.2, the direction is (-0.2, 0, 0.1), giving +26.57.
    /// </summary>
    public float CalculatePathAngle(Vector3 currVector, Vector3 preVector, bool clubhand)
    {
        float curVectZ = preVector.normalized.z;
        float preVectZ = currVector.normalized.z;

        Vector3 direction = currVector - preVector;
        float distance = direction.magnitude;

        Vector3 start = Vector3.zero;
        Vector3 end = Vector3.zero;

        if (clubhand)
        {
            start.x = 0.5f * distance;
            start.z = curVectZ;
            end.x = -0.5f * distance;
            end.z = preVectZ;
            direction = end - start;

            if (direction.z > 0)
            {
                return Vector3.Angle(Vector3.left, direction);
            }
            else
            {
                return -Vector3.Angle(Vector3.left, direction);
            }
        }
        else
        {
            start.x = -0.5f * distance;
            start.z = preVectZ;
            end.x = 0.5f * distance;
            end.z = curVectZ;
            direction = end - start;

            if (direction.z > 0)
            {
                return (-1) * Vector3.Angle(Vector3.right, direction);
            }
            else
            {
                return Vector3.Angle(Vector3.right, direction);
            }
        }
    }

    /// <summary>
    /// Measures the club's forward against the forward you get from the shortest tilt of world up
    /// onto the club's up. The result is negative when the club points toward that tilted right. A
    /// pure 30° yaw gives (0.5, 0, 0.866), which is 60° from right, so the result is -30.
    /// </summary>
    public float CalculateClubAngle(Quaternion target, bool hand)
    {
        float defindefinehand = 1;

        Vector3 targetDir = target * Vector3.forward;
        Vector3 targetUpDir = target * Vector3.up;

        float targetAngle = Vector3.Angle(Vector3.up, targetUpDir);

        float result = 0;

        if (targetAngle < 90)
        {
            Vector3 directionVector = Quaternion.FromToRotation(Vector3.up, targetUpDir) * Vector3.forward;
            Vector3 rightVector = Quaternion.FromToRotation(Vector3.up, targetUpDir) * Vector3.right;

            if (Vector3.Angle(targetDir, rightVector) < 90)
            {
                result = -defindefinehand * Vector3.Angle(targetDir, directionVector);
            }
            else
            {
                result = defindefinehand * Vector3.Angle(targetDir, directionVector);
            }
        }
        else
        {
            // For an up vector tilted 90° or more, up's y and right's x are mirrored, so the same
            // tilt logic handles an inverted club.
            targetUpDir.y = -targetUpDir.y;

            Vector3 directionVector = Quaternion.FromToRotation(Vector3.up, targetUpDir) * Vector3.forward;
            Vector3 rightVector = Quaternion.FromToRotation(Vector3.up, targetUpDir) * Vector3.right;
            rightVector.x = -rightVector.x;

            if (Vector3.Angle(targetDir, rightVector) < 90)
            {
                result = -defindefinehand * Vector3.Angle(targetDir, directionVector);
            }
            else
            {
                result = defindefinehand * Vector3.Angle(targetDir, directionVector);
            }
        }
        return result;
    }

    /// <summary>
    /// Projects both vectors onto the XY plane, where a is the unsigned angle of the new axis from
    /// world up (0–180). The sign of preAngle and whether it is beyond ±180, plus the x signs,
    /// unwrap a into a continuous roll past ±180. Unmatched sign combinations leave the result at
    /// 0.
    /// </summary>
    public float CalculateRollAngle(Vector3 axis, Vector3 up, float preAngle, float morePreAngle)
    {
        Vector3 upvector = axis;
        upvector.z = 0;
        Vector3 basevector = up;
        basevector.z = 0;

        float a = Vector3.Angle(upvector, Vector3.up);
        float result = 0;

        if (0 < preAngle)
        {
            if (preAngle < 180)
            {
                if (upvector.x >= 0 && basevector.x >= 0)
                {
                    result = a;
                }
                else if (upvector.x <= 0 && basevector.x >= 0)
                {
                    // Crossing straight down: with preAngle 170, a previous up with x ≥ 0 and y <
                    // 0, and a new axis at a = 175 on the left, the result is 360 - 175 = 185
                    // instead of -175.
                    if (basevector.y < 0)
                    {
                        result = 360 - a;
                    }
                    else
                    {
                        result = -a;
                    }
                }
            }
            else
            {
                if (upvector.x <= 0 && basevector.x <= 0)
                {
                    result = 360 - a;
                }
                else if (upvector.x >= 0 && basevector.x <= 0)
                {
                    if (basevector.y < 0)
                    {
                        result = a;
                    }
                    else
                    {
                        result = 360 + a;
                    }
                }
                else if (upvector.x >= 0 && basevector.x >= 0)
                {
                    result = a + 360;
                }
                else if (upvector.x <= 0 && basevector.x >= 0)
                {
                    result = 360 - a;
                }
            }
        }
        else if (preAngle == 0)
        {
            // From exactly 0 the roll starts signed by the side: an axis with x < 0 at a = 30
            // gives -30.
            if (upvector.x < 0)
            {
                result = -a;
            }
            else
            {
                result = a;
            }
        }
        else
        {
            if (-180 < preAngle)
            {
                if (upvector.x <= 0 && basevector.x <= 0)
                {
                    result = -a;
                }
                else if (upvector.x >= 0 && basevector.x <= 0)
                {
                    if (basevector.y >= 0)
                    {
                        result = a;
                    }
                    else
                    {
                        result = a - 360;
                    }
                }
            }
            else
            {
                if (upvector.x >= 0 && basevector.x >= 0)
                {
                    result = a - 360;
                }
                else if (axis.x <= 0 && basevector.x >= 0)
                {
                    if (basevector.y < 0)
                    {
                        result = -a;
                    }
                    else
                    {
                        result = -a - 360;
                    }
                }
                else if (upvector.x <= 0 && basevector.x <= 0)
                {
                    result = -a - 360;
                }
                else if (upvector.x >= 0 && basevector.x <= 0)
                {
                    result = a - 360;
                }
            }
        }
        // When the new axis is more than 30° from the previous up, unwrapping is discarded and the
        // plain signed angle ±a is returned.
        if (30 < Vector3.Angle(axis, up))
        {
            if (upvector.x > 0)
            {
                result = a;
            }
            else
            {
                result = -a;
            }
        }
        return result;
    }
    public float testCorrection = 1;

    /// <summary>
    /// Starts a new swing's curves and clears ImpactQuaError. upswing_complete, AddressAngle_set,
    /// checkStart and the roll history are not touched here.
    /// </summary>
    public void RealtimeCurveClear()
    {
        FaceCurve_ = new AnimationCurve();
        AttackAngleXCurve_ = new AnimationCurve();
        XoffsetCurve_ = new AnimationCurve();
        YoffsetCurve_ = new AnimationCurve();
        Quaternion_X = new AnimationCurve();
        Quaternion_Y = new AnimationCurve();
        Quaternion_Z = new AnimationCurve();
        Quaternion_W = new AnimationCurve();
        Gyro_Z_Curve = new AnimationCurve();
        Accel_X_Curve = new AnimationCurve();
        ImpactQuaError = false;
    }

    /// <summary>
    /// Starts at world up, so the first sample is compared against a club pointing straight up.
    /// </summary>
    [HideInInspector] public Vector3 preVector = Vector3.up;
    /// <summary>
    /// Every curve is keyed by roll angle, not time. Adding a key at a roll that already has one
    /// does not add a key, so the first value recorded for that roll stays.
    /// </summary>
    AnimationCurve FaceCurve_ = new AnimationCurve();
    AnimationCurve AttackAngleXCurve_ = new AnimationCurve();

    AnimationCurve Quaternion_X = new AnimationCurve();
    AnimationCurve Quaternion_Y = new AnimationCurve();
    AnimationCurve Quaternion_Z = new AnimationCurve();
    AnimationCurve Quaternion_W = new AnimationCurve();

    AnimationCurve XoffsetCurve_ = new AnimationCurve();
    AnimationCurve YoffsetCurve_ = new AnimationCurve();
    AnimationCurve Gyro_Z_Curve = new AnimationCurve();
    AnimationCurve Accel_X_Curve = new AnimationCurve();

    /// <summary>
    /// Strips yaw the same way as AddressAngleX but returns the raw quaternion z component (-1..1
    /// for a unit quaternion), not degrees.
    /// </summary>
    public float Get_attackYangle(Quaternion quaternion)
    {
        Quaternion paramQuaternian;
        paramQuaternian = quaternion;
        paramQuaternian = paramQuaternian * Quaternion.Euler (Vector3.up * (paramQuaternian.eulerAngles.y * -1));
        return paramQuaternian.z;
    }
    /// <summary>
    /// Processes one IMU sample: it outputs the adjusted rotation and its up/down vectors, updates
    /// the roll and angle state, and may record curve keys.
    /// </summary>
    public void SwingAnalize(Quaternion _rotation, out Quaternion _toRotation, out Vector3 up, out Vector3 down)
    {
        if (IMU.Putter)//퍼팅일때
        {
            // The two y/z flips cancel, so the net effect is a reorder: (x, y, z, w) becomes (y,
            // z, x, w) with clubHand, and (-y, z, -x, w) without it.
            result = _rotation;
            result.y *= -1;
            result.z *= -1;
            _toRotation = result;

            _toRotation.y *= -1;
            _toRotation.z *= -1;

            Quaternion temp = _toRotation;
            _toRotation.y = temp.z;
            if (swingCurve.clubHand)
            {
                _toRotation.z = temp.x;
                _toRotation.x = temp.y;
            }
            else
            {
                _toRotation.z = temp.x * -1;
                _toRotation.x = temp.y * -1;
            }
            _toRotation.w = temp.w;

            // Published so StartShoot_Event can read the putting attack angle from swingCurve.
            swingCurve._curRotation = _toRotation;
            if (Mapper_.Recording && !AddressAngle_set)
            {
                AddressQuaternian = _toRotation;
                AddressAngle_set = true;
            }

            up = _toRotation * Vector3.up;
            down = _toRotation * Vector3.down;

            // Unity's vector inequality is approximate, so tiny orientation changes skip the whole
            // update and leave the history unchanged.
            if (up != preVector)//클럽 각도 바꼇을 때
            {
                temp_rollangle = CalculateRollAngle(up, preVector, preAngle, morePreAngle);
                swingCurve.rollAngle = temp_rollangle;

                _clubAngle = CalculateClubAngle(_toRotation, swingCurve.clubHand);
                pathAngle = CalculatePathAngle(down, swingCurve.preDownVector, swingCurve.clubHand);
                ClubVelocity_ = swingRecord.headSpeed;

                swingCurve.preDownVector = down;
                preVector = up;
                // The order matters: morePreAngle must take the old preAngle before preAngle takes
                // the new roll.
                morePreAngle = preAngle;
                preAngle = swingCurve.rollAngle;
            }
        }
        else
        {
            // Non-putter IMU samples are used unchanged. _curRotation keeps them for the impact
            // attack angle below.
            _toRotation = _rotation;
            _curRotation = _toRotation;
            swingCurve._curRotation = _toRotation;
            if (Mapper_.Recording && !AddressAngle_set)
            {
                AddressQuaternian = _toRotation;
                AddressAngle_set = true;
            }
            up = _toRotation * Vector3.up;
            down = _toRotation * Vector3.down;

            if (checkStart == false)
            {
                checkRotation = Vector3.Angle(_rotation * Vector3.down, Quaternion.Inverse(swingCurve._calibRotation) * Vector3.down);
                checkStart = true;
            }

            if (up != preVector)//클럽 각도 바꼇을 때
            {
                temp_rollangle = CalculateRollAngle(up, preVector, preAngle, morePreAngle);
                if (swingCurve.clubHand)//우타자일때
                {
                    // Before the upswing completes, a right-hand roll jump outside ±60 is replaced
                    // with 0 (75 becomes 0). Afterwards, and always for the other hand, the value
                    // passes through.
                    if (upswing_complete == false)
                    {
                        if (temp_rollangle >= 60 || temp_rollangle <= -60)//급격한 회전 값 막기
                        {
                            swingCurve.rollAngle = 0;
                        }
                        else
                        {
                            swingCurve.rollAngle = temp_rollangle;
                        }
                    }
                    else
                    {
                        swingCurve.rollAngle = temp_rollangle;
                    }
                }
                else
                {
                    swingCurve.rollAngle = temp_rollangle;
                }


                // A putter club on a non-putter IMU gets its angles on every change, but records
                // no curves.
                if (swingCurve.PlayerClub.defaultClub.clubType == ClubType.Putter) //퍼트
                {
                    _clubAngle = CalculateClubAngle(_toRotation, swingCurve.clubHand);
                    pathAngle = CalculatePathAngle(down, swingCurve.preDownVector, swingCurve.clubHand);
                    ClubVelocity_ = swingRecord.headSpeed;
                }
                else//아이언
                {
                    if (swingCurve.clubHand)//우타자일때
                    {
                        if (swingCurve.rollAngle < -50)
                        {
                            upswing_complete = true;
                        }
                    }
                    else
                    {
                        if (swingCurve.rollAngle > 50)
                        {
                            upswing_complete = true;
                        }
                    }

                    // Keys are recorded only after the upswing and while roll is strictly inside
                    // ±30. This band covers the roll 0 impact key and the -2 and 5 path keys.
                    if (upswing_complete == true && swingCurve.rollAngle > -30 && swingCurve.rollAngle < 30)
                    {
                        Quaternion paramQuaternian = _curRotation;
                        // Same yaw-stripped rotation as the next line. _attackAngle keeps its raw
                        // z component, and AttackXAngle keeps its euler x.
                        _attackAngle = (paramQuaternian * Quaternion.Euler(Vector3.up * (paramQuaternian.eulerAngles.y * -1))).z;

                        paramQuaternian = paramQuaternian * Quaternion.Euler(Vector3.up * (paramQuaternian.eulerAngles.y * -1));
                        AttackXAngle = paramQuaternian.eulerAngles.x;//어택앵글

                        // After yaw is removed, euler y should sit near 0/360. A value strictly
                        // between 80 and 300 marks the impact rotation as bad.
                        if ((paramQuaternian.eulerAngles.y < 300) && (paramQuaternian.eulerAngles.y > 80))
                        {
                            ImpactQuaError = true;
                        }

                        _clubAngle = CalculateClubAngle(_toRotation, swingCurve.clubHand);

                        // All curves share the same roll key. The quaternion curves store the raw
                        // input, which equals _toRotation in this branch.
                        FaceCurve_.AddKey(swingCurve.rollAngle, _clubAngle); ; //faceangle
                        AttackAngleXCurve_.AddKey(swingCurve.rollAngle, AttackXAngle);//attackAngle
                        Accel_X_Curve.AddKey(swingCurve.rollAngle, swingCurve.Accel.x);
                        Gyro_Z_Curve.AddKey(swingCurve.rollAngle, swingCurve.Gyro.z);

                        Quaternion_X.AddKey(swingCurve.rollAngle, _rotation.x);
                        Quaternion_Y.AddKey(swingCurve.rollAngle, _rotation.y);
                        Quaternion_Z.AddKey(swingCurve.rollAngle, _rotation.z);
                        Quaternion_W.AddKey(swingCurve.rollAngle, _rotation.w);
                    }
                }
                // The history shift runs for putter and iron clubs alike, whenever the up vector
                // changed.
                swingCurve.preDownVector = down;
                preVector = up;
                morePreAngle = preAngle;
                preAngle = swingCurve.rollAngle;
            }
        }
    }

    private GUI DebugGUI;
    /// <summary>
    /// Receives RollAngleError when roll drops below -360.
    /// </summary>
    public PlayMakerFSM fsm_Recording;

    public float Parameter_test;
}
