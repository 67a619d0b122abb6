/*
 * Drives a club model's rotation from swing data held in a SwingCurve component. While the curve
 * is live-mapping, Update copies the curve's current rotation into the club transform under the
 * curve's mutex and raises the curve's top-of-backswing flag once the roll angle falls below its
 * limit. It logs that flag's first change to a text file. SetClub samples a recorded rotation at
 * the mapper's current time and applies the curve's selected correction mode, and SetOppositeClub
 * applies the same corrections to a rotation the caller passes in. OnEnable fills in missing
 * references by tag or sibling component, and Awake keeps a static instance.
 */
using System;
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using System.Collections;
namespace TalvaTo
{
    [AddComponentMenu("TalvaTo/ClubGeometry")]
    public class ClubGeometry : MonoBehaviour
    {
        /// <summary>
        /// Balltype below starts at none, and nothing in this class assigns it another value.
        /// </summary>
        public enum BallType { none,
            Topball ,
            Fatshot ,
            shank ,
            toe }
        [HeaderAttribute("- Object Settings")]
        public Transform clubObj;
        public Transform ClubPosition;
        public Transform ClubHeadPosition;
        public RectTransform CursorPosition;         
        public RectTransform CursorRotation;
        Vector3 CursorPos;
        public Rigidbody Head;
        /// <summary>
        /// When left unassigned in the inspector, OnEnable fills this from the MPU9250 on the
        /// object tagged IMU.
        /// </summary>
        [SerializeField] private MPU9250 IMU;                              
        [SerializeField] private SwingCurve swingCurve;                   
        [SerializeField] private SwingInfo swingInfo;
        [HeaderAttribute("- Debug")]
        public UnityEngine.UI.Text TextA;
        public UnityEngine.UI.Text TextB;
        public UnityEngine.UI.Text TextC;
        public Text debugRollAngle;
        [HideInInspector] public float pitchAngle;
        [HideInInspector] public float beforeClubAngle;
        [HideInInspector] public float rollanglediffer;
        [HideInInspector] public float targetangle;
        [HideInInspector] public float AngleXY;
        [HideInInspector] public float AngleXZ;
        [HideInInspector] public float AngleYX;
        [HideInInspector] public float AngleYZ;
        [HideInInspector] public float AngleZX;
        [HideInInspector] public float AngleZY;
        /// <summary>
        /// Awake sets this only while it is null, so the first ClubGeometry to wake keeps it and
        /// later ones do not replace it; nothing here clears it.
        /// </summary>
        public static ClubGeometry instance;

        /// <summary>
        /// Fills only references that are still null: ClubPosition from the object tagged Club, IMU
        /// from the object tagged IMU, and swingCurve from this GameObject. A missing tag leaves
        /// the field null. Update and SetClub read swingCurve directly, so it must be found here or
        /// set in the inspector.
        /// </summary>
        void OnEnable()
        {           
            if (ClubPosition == null && GameObject.FindGameObjectWithTag("Club") != null)
            {
                ClubPosition = GameObject.FindGameObjectWithTag("Club").transform; 
            }
            if (IMU == null && GameObject.FindGameObjectWithTag("IMU") != null)
            {
                IMU =GameObject.FindGameObjectWithTag("IMU").GetComponent<MPU9250>(); ;
            }
            if (swingCurve == null)
            {
                swingCurve = transform.GetComponent<SwingCurve>();
            }

            // A new ScreenInfo coroutine starts on every enable, so each enable recomputes
            // centerPos.
            StartCoroutine(ScreenInfo());
        }
        bool Address_set = false;
        Quaternion temp_quat = new Quaternion();
        [HideInInspector]public BallType Balltype = BallType.none;
        /// <summary>
        /// Holds 640 until ScreenInfo runs; then it becomes half the screen width, for example 960
        /// on a 1920-pixel screen.
        /// </summary>
        private int centerPos = 640;

        void Awake()
        { 
            if (instance == null)
            { 
                instance = this;
            }
        }
        /// <summary>
        /// Waits two seconds before reading Screen.width, then stores half of it with integer
        /// division.
        /// </summary>
        IEnumerator ScreenInfo()
        {              
            yield return new WaitForSeconds(2.0f);               
            centerPos = Screen.width / 2;   
        }

        [HideInInspector] public Vector3 _curPosition = Vector3.zero;
        /// <summary>
        /// Acts only while the curve is mapping live and not in cursor mode, and only once a club
        /// transform exists.
        /// </summary>
        void Update()
        {
            if ((swingCurve.onMapping && !swingCurve.onCursor)&& ClubPosition != null)
            {
                // Reads _curRotation while holding the curve's own mutex, so the read cannot
                // interleave with any code that writes under the same lock.
                lock (swingCurve.mutex)
                {
                    // Putters and other clubs receive the same rotation here.
                    if (swingCurve.PlayerClub.defaultClub.clubType == ClubType.Putter )
                    {
                        ClubPosition.localRotation = swingCurve._curRotation;
                    }
                    else
                    {
                        ClubPosition.localRotation = swingCurve._curRotation;
                    }
                }

                // The flag is set but never cleared in this method. For example, with a limit of
                // -60, a roll of -70 sets it and keeps it true on later frames.
                if (swingCurve._rollAngle < swingCurve.checkTopLimit)
                {
                    // Logs only when the flag goes from false to true, so the file gets one line
                    // per transition rather than one per frame.
                    if (!swingCurve.checkTop)
                    {
                        // Any failure to write the log is swallowed, so a file problem cannot stop
                        // the club from updating.
                        try
                        {
                            BleScanFileLogger.Append(Path.Combine(Application.dataPath, "Editor", "ble_scan_result.txt"),
                                string.Format("[{0:HH:mm:ss.fff}] [ClubGeometry] ★ checkTop→TRUE _rollAngle={1:F1} checkTopLimit={2:F1}\n",
                                    DateTime.Now, swingCurve._rollAngle, swingCurve.checkTopLimit));
                        }
                        catch
                        {
                        }
                    }
                    swingCurve.checkTop = true;
                }
            }
        }

        private delegate Vector3 UseDirect(Vector3 val);
        private delegate Vector3 UseMultiply(Vector3 val, float mul);

        private UseDirect useDirect = (Vector3 x) => x;
        private UseMultiply useMultiply = (Vector3 x, float y) => x * y;

        private delegate Vector3 PositionClamp(Vector3 val, float max);
        /// <summary>
        /// Clamps each axis on its own to the range from -m to m while keeping its sign. For
        /// example, (3, -5, 1) with m = 2 gives (2, -2, 1).
        /// </summary>
        private PositionClamp positionClamp = (Vector3 v, float m) =>
        {
            Vector3 result = v;

            if (m<Mathf.Abs(v.x)) result.x = m * Mathf.Sign(v.x);
            if (m<Mathf.Abs(v.y)) result.y = m * Mathf.Sign(v.y);
            if (m<Mathf.Abs(v.z)) result.z = m * Mathf.Sign(v.z);

            return result;
        };
        /// <summary>
        /// Samples the recorded swing at the mapper's current time, applies the curve's correction
        /// mode to ClubPosition, and then derives a displacement vector from the displacement
        /// curves.
        /// </summary>
        public void SetClub()
        {
            float evaluateTime = swingCurve.swingMapper.time;
            
            var rot = swingCurve.EvaluateQuaternion(evaluateTime);
            var rotEuler = rot.eulerAngles;

            // An identity rotation is treated as having no sample. The club is reset to identity
            // only at time 0; at any other time it keeps its pose, and the displacement step is
            // skipped.
            if (rot.x == 0 && rot.y == 0 && rot.z == 0 && rot.w == 1)
            {
                if (evaluateTime == 0)
                {
                    ClubPosition.localRotation = rot;
                }
                return;
            }

            // The Multiply modes put the Euler correction on the left, in the parent frame, and
            // the Back modes put it on the right, in the club's local frame. The Inverse variants
            // apply the opposite of CorrectionRotate.
            switch (swingCurve.correctionType)
            {
                case SwingCurve.RotateCorrectionType.none:
                    ClubPosition.localRotation = rot;
                    break;
                case SwingCurve.RotateCorrectionType.Multiply:
                    ClubPosition.localRotation = Quaternion.Euler(swingCurve.CorrectionRotate) * rot;
                    break;
                case SwingCurve.RotateCorrectionType.InverseMultiply:
                    ClubPosition.localRotation = Quaternion.Inverse(Quaternion.Euler(swingCurve.CorrectionRotate)) * rot;
                    break;
                case SwingCurve.RotateCorrectionType.MultiplyBack:
                    ClubPosition.localRotation = rot * Quaternion.Euler(swingCurve.CorrectionRotate);
                    break;
                case SwingCurve.RotateCorrectionType.InverseMultiplyBack:
                    ClubPosition.localRotation = rot * Quaternion.Inverse(Quaternion.Euler(swingCurve.CorrectionRotate));
                    break;
                case SwingCurve.RotateCorrectionType.DeleteExaggeration:
                    {
                        // A z below 180 is scaled up by Exaggeration. A z of 180 or more is read
                        // as a negative angle and shrunk. With Exaggeration 2, z = 30 becomes 60,
                        // while z = 330 (that is, -30) becomes 360 - 15 = 345.
                        if (rot.eulerAngles.z < 180) rotEuler.z = rotEuler.z * swingCurve.Exaggeration;
                        else rotEuler.z = 360 - ((360 - rotEuler.z) / swingCurve.Exaggeration);
                        Quaternion temp_result;

                        if (swingCurve.PlayerClub.defaultClub.clubType == ClubType.Putter )
                        {
                               // Only a putter driven by the AI mapper gets an extra 70 degrees
                               // about x; every other path uses the adjusted Euler angles
                               // unchanged.
                               if(swingCurve.swingMapper._isAI)  temp_result = Quaternion.Euler(rotEuler + new Vector3(70f, 0f, 0f));
                               else    temp_result = Quaternion.Euler(rotEuler );
                        }
                        else
                        {
                            if(swingCurve.swingMapper._isAI) temp_result = Quaternion.Euler(rotEuler) ;
                            else temp_result = Quaternion.Euler(rotEuler);

                        }
                        ClubPosition.localRotation = temp_result;
                    }
                    break;
                case SwingCurve.RotateCorrectionType.DeleteExaggerationIndividually:
                    {
                        // Same as the mode above, except the side at or above 180 divides by
                        // DownExaggeration. With DownExaggeration 3, z = 300 (that is, -60)
                        // becomes 360 - 20 = 340.
                        if (rot.eulerAngles.z < 180) rotEuler.z = rotEuler.z * swingCurve.Exaggeration;
                        else rotEuler.z = 360 - ((360 - rotEuler.z) / swingCurve.DownExaggeration);
                                                   
                        Quaternion temp_result = Quaternion.Euler(rotEuler);
                        ClubPosition.localRotation = temp_result;   
                    }
                    break;

                default:
                    break;
            }

            if (ClubPosition != null)
            {
                Vector3 setDisplacement = Vector3.zero;
                // The three totalTarget compute types sample totalDisplacements; every other type
                // samples displacements.
                switch (swingCurve.computeType) 
                {
                    case SwingCurve.ComputeType.totalTarget:
                    case SwingCurve.ComputeType.totalTargetParabloa:
                    case SwingCurve.ComputeType.totalTargetAI:
                        setDisplacement.x = swingCurve.totalDisplacements.Evaluate(evaluateTime);
                        break;
                    default:
                        setDisplacement.x = swingCurve.displacements.Evaluate(evaluateTime);
                        break;
                }
                // Height and distance scale the magnitude of x, so a backward x gives the same y
                // and z as a forward one. For example, x = -0.5 with multiplyHeight 0.2 gives y =
                // 0.1.
                setDisplacement.y = Mathf.Abs(setDisplacement.x) * swingCurve.multiplyHeight;
                setDisplacement.z = Mathf.Abs(setDisplacement.x) * swingCurve.multiplyDistance;
            }
        }

        /// <summary>
        /// Applies the same correction modes as SetClub to a rotation supplied by the caller. An
        /// identity rotation leaves the club untouched, and no putter or AI pitch offset is added.
        /// </summary>
        public void SetOppositeClub(Quaternion result)
        {
            var resultEuler = result.eulerAngles;  
            if (!(result.x == 0 && result.y == 0 && result.z == 0 && result.w == 1))
            {
                switch (swingCurve.correctionType)
                {
                    case SwingCurve.RotateCorrectionType.none:
                        ClubPosition.localRotation = result;
                        break;
                    case SwingCurve.RotateCorrectionType.Multiply:
                        ClubPosition.localRotation = Quaternion.Euler(swingCurve.CorrectionRotate) * result;
                        break;
                    case SwingCurve.RotateCorrectionType.InverseMultiply:
                        ClubPosition.localRotation = Quaternion.Inverse(Quaternion.Euler(swingCurve.CorrectionRotate)) * result;
                        break;
                    case SwingCurve.RotateCorrectionType.MultiplyBack:
                        ClubPosition.localRotation = result * Quaternion.Euler(swingCurve.CorrectionRotate);
                        break;
                    case SwingCurve.RotateCorrectionType.InverseMultiplyBack:
                        ClubPosition.localRotation = result * Quaternion.Inverse(Quaternion.Euler(swingCurve.CorrectionRotate));
                        break;
                    case SwingCurve.RotateCorrectionType.DeleteExaggeration:
                        {
                            // Uses the same z mapping as SetClub: scaled up below 180, and divided
                            // on the side at or above 180.
                            if (result.eulerAngles.z < 180) resultEuler.z = resultEuler.z * swingCurve.Exaggeration;
                            else resultEuler.z = 360 - ((360 - resultEuler.z) / swingCurve.Exaggeration);
                            ClubPosition.localRotation = Quaternion.Euler(resultEuler);
                        }
                        break;
                    case SwingCurve.RotateCorrectionType.DeleteExaggerationIndividually:
                        {
                            if (result.eulerAngles.z < 180) resultEuler.z = resultEuler.z * swingCurve.Exaggeration;
                            else resultEuler.z = 360 - ((360 - resultEuler.z) / swingCurve.DownExaggeration);
                            ClubPosition.localRotation = Quaternion.Euler(resultEuler);
                        }
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Writes distanceParameter on the first two entries of PlayerClub.instance.ClubList, and
        /// both gender values give 0.9 and 1.1. The list must hold at least two entries.
        /// </summary>
        public void ClubParameterSetting(bool gender)
        {
            if (gender)
            {
                PlayerClub.instance.ClubList[0].distanceParameter = 0.9f;
                PlayerClub.instance.ClubList[1].distanceParameter = 1.1f; 
            }
            else
            {
                PlayerClub.instance.ClubList[0].distanceParameter = 0.9f;
                PlayerClub.instance.ClubList[1].distanceParameter = 1.1f;

            }

        }

    }
}
