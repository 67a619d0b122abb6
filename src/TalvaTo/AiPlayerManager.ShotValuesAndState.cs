/*
 * Supplies randomized shot values for the AI opponent and declares the per-round state fields that
 * the other parts of this partial class read and write. Speed picks a power value from a band
 * chosen by HoleDistance, with separate bands for putts and bunker shots. Reading Speed clears the
 * IsPutting or IsBunker flag that chose the band, so each flag affects only one read. Face and
 * Path return small integer aim offsets from one shared static generator, with a narrower range
 * when SwingType_ is Putting. The remaining fields hold inspector toggles, cached shader property
 * IDs and tracking values, and AiSwingData carries per-swing animation data.
 */
using System.Collections.Generic;
using UnityEngine;
using random = System.Random;
namespace TalvaTo
{
    public partial class AiPlayerManager : MonoBehaviour
    {
        public float Speed
        {
            get
            {
                // A new generator is built on every read, while Face and Path share _aimRandom.
                // Random.Next excludes its upper bound, so each band below yields integers from
                // its lower bound up to one less than its upper one.
                random random = new random();
                if (!IsPutting && !IsBunker)
                {
                    // Each band compares strictly on both ends, so a distance exactly on a
                    // boundary (200, 150, 100, 50 or 20) matches no band and falls through to
                    // return 0. A distance of 0 or less does the same. Example: HoleDistance 120
                    // takes the 100–150 band and returns 50 to 64.
                    if (HoleDistance > 200)
                    {
                        return random.Next(85, 105);
                    }
                    else if(HoleDistance > 150 && HoleDistance < 200)
                    {
                        return random.Next(65,85);
                    }
                    else if(HoleDistance > 100 && HoleDistance < 150)
                    {
                        return random.Next(50, 65);
                    }
                    else if(HoleDistance > 50 && HoleDistance < 100)
                    {
                        return random.Next(30,45);
                    }
                    else if (HoleDistance > 20 && HoleDistance < 50)
                    {
                        return random.Next(20, 30);
                    }
                    else if (HoleDistance > 0 && HoleDistance < 20)
                    {
                        return random.Next(4, 20);
                    }
                }
                else
                {
                    // IsPutting is checked first, so when both flags are set the putt branch wins
                    // and IsBunker stays set for the next read.
                    if (IsPutting)
                    {
                        // The flag is cleared before a value is chosen, so only the first read
                        // after IsPutting is set gets a putting value, and later reads fall to the
                        // other branches.
                        IsPutting = false;
                        if(HoleDistance>0 && HoleDistance < 1)
                        {
                            // Putt bands scale integers by 0.1, so 0–1 gives 1.0 to 1.9 and 3–5
                            // gives 4.0 to 5.9.
                            return random.Next(10,20)*0.1f;
                        }
                        else if (HoleDistance > 1 && HoleDistance < 2)
                        {
                            return random.Next(20, 40) * 0.1f;
                        }
                        else if (HoleDistance > 2 && HoleDistance < 3)
                        {
                            return random.Next(30, 50) * 0.1f;
                        }
                        else if (HoleDistance > 3 && HoleDistance < 5)
                        {
                            return random.Next(40, 60) * 0.1f;
                        }
                        else if (HoleDistance > 5 && HoleDistance < 8)
                        {
                            return random.Next(50, 80) * 0.1f;
                        }
                        else if (HoleDistance > 8 && HoleDistance < 10)
                        {
                            return random.Next(80, 120) * 0.1f;
                        }
                        else
                        {
                            // Distances of 10 or more, exact band boundaries such as 1 or 5, and
                            // distances of 0 or less land here and get an unscaled 9, 10 or 11.
                            return random.Next(9, 12);
                        } 
                    }
                    else if (IsBunker)
                    {
                        // Cleared the same way as IsPutting. The bunker value of 80 to 99 ignores
                        // HoleDistance.
                        IsBunker = false;
                        return random.Next(80, 100);
                    }
                }
                // Only full swings whose distance matched no band reach this line, because the
                // putt and bunker branches always return.
                return 0;
            }
        }
        public float Face
        {
            get
            {
                // Next(-1, 1) returns -1 or 0 for putts, and Next(-3, 3) returns -3 through 2 for
                // other swing types.
                random random = _aimRandom;
                if(SwingType_ == AiPlayerManager.SwingType.Putting)
                {
                    return random.Next(-1, 1);
                }
                else
                {
                    return random.Next(-3, 3);
                }
            }
        }
        public float Path
        {
            get
            {
                // Uses the same ranges and generator as Face, so reading both properties takes two
                // separate draws from one sequence.
                random random = _aimRandom;
                if (SwingType_ == AiPlayerManager.SwingType.Putting)
                {
                    return random.Next(-1, 1);
                }
                else
                {
                    return random.Next(-3, 3);
                }
            }
        }
        [Header("- Opponent (AI bot) hand enforcement  // TalvaTo")]
        public bool forceBotRightHanded = true;
        private int _playerHand = 1;
        [Header("- AI bot turn order  // TalvaTo")]
        public bool fixOppoDistance = true;
        public float okDistance = 2.5f;
        private int _prevHole = -999;
        private float _userDist = -1f, _botDist = -1f;
        private int _prevCp = -99;
        private float _lastGd = -1f, _lastActive = -1f;
        private int _lastCpLogged = -99;
        private float _lastLoggedHole = -1f;
        private float _userAtRest = -1f;
        private float _userHudPrev = -1f;
        public bool fixScoreboard = true;
        public bool nativeScoreOwner = true;
        /// <summary>
        /// The readonly modifier fixes the array reference, but the 20 entries themselves can still
        /// change.
        /// </summary>
        private readonly int[] _userHole = new int[20];
        private readonly int[] _botHole = new int[20];
        private int _lastHoleLogged = -99;
        public bool fixObDrop = true;
        private Vector3 _lastSafePos = Vector3.zero, _shotStartLie = Vector3.zero, _maxReachPos = Vector3.zero, _prevBallPos = Vector3.zero;
        private int _obPrevHole = -999;
        private Vector3 _obHoldTarget = Vector3.zero;
        private int _obHoldCp = -1;
        /// <summary>
        /// Static and sized 201, so one array is shared by every instance.
        /// </summary>
        private static readonly string[] _numStr = new string[201];
        /// <summary>
        /// Created once for the type, so Face and Path draw from a single sequence across all
        /// AiPlayerManager instances.
        /// </summary>
        private static readonly random _aimRandom = new random();
        private Vector3 _obRelocLastTarget = Vector3.zero;
        private int _obRelocLastCp = -2;
        public bool fixGlare = true;
        private float _glareNextLight = -1f, _glareNextHeavy = -1f;
        /// <summary>
        /// Each property ID is resolved once at class initialization, so material calls can pass an
        /// int instead of a name.
        /// </summary>
        private static readonly int P_Smoothness = Shader.PropertyToID("_Smoothness");
        private static readonly int P_Glossiness = Shader.PropertyToID("_Glossiness");
        private static readonly int P_Metallic = Shader.PropertyToID("_Metallic");
        private static readonly int P_SpecColor = Shader.PropertyToID("_SpecColor");
        private static readonly int P_SpecularColor = Shader.PropertyToID("_SpecularColor");
        private static readonly int P_GlossyReflections = Shader.PropertyToID("_GlossyReflections");
        private static readonly int P_EnvironmentReflections = Shader.PropertyToID("_EnvironmentReflections");
        /// <summary>
        /// Each of these four arrays holds four numbered variants, suffixes 0 to 3, in the same
        /// order.
        /// </summary>
        private static readonly int[] P_SmoothnessN = new int[] { Shader.PropertyToID("_Smoothness0"), Shader.PropertyToID("_Smoothness1"), Shader.PropertyToID("_Smoothness2"), Shader.PropertyToID("_Smoothness3") };
        private static readonly int[] P_MetallicN = new int[] { Shader.PropertyToID("_Metallic0"), Shader.PropertyToID("_Metallic1"), Shader.PropertyToID("_Metallic2"), Shader.PropertyToID("_Metallic3") };
        private static readonly int[] P_DiffuseHasAlphaN = new int[] { Shader.PropertyToID("_DiffuseHasAlpha0"), Shader.PropertyToID("_DiffuseHasAlpha1"), Shader.PropertyToID("_DiffuseHasAlpha2"), Shader.PropertyToID("_DiffuseHasAlpha3") };
        private static readonly int[] P_SpecularN = new int[] { Shader.PropertyToID("_Specular0"), Shader.PropertyToID("_Specular1"), Shader.PropertyToID("_Specular2"), Shader.PropertyToID("_Specular3") };
        public bool fixBotBallPosition = true;
        private Vector3 _botBallPos = Vector3.zero;
        private Vector3 _playerObLie = Vector3.zero;
        private bool _savedClubHandForHand = true;
        [Header("- AI bot address stance  // TalvaTo")]
        public bool forceBotRightStance = true;
        private bool _savedClubHand = true;
        private string _rotDiag = "", _rotCtrlState = "";
        private float _lastDiagTime = -999f;
        /// <summary>
        /// The preallocated capacity of 4096 avoids resizing until that many entries are stored.
        /// </summary>
        private readonly Dictionary<int, byte> _nameFlags = new Dictionary<int, byte>(4096);
        private readonly List<Material> _glareMats = new List<Material>(8);
        private string _lastSbVal = "";
        public bool fixBallOnTree = true;
        public bool fixFloatingBall = true;
        private int _lastHudUs = -999, _lastHudBs = -999;
        private int _sbGateHole = -999;
        private string _lastAuditSig = "";
        private int _lastObDeclaredF = -100000;
        /// <summary>
        /// Five drop distances, paired with eight angles that start at 0 and then step by 45
        /// degrees alternately to each side.
        /// </summary>
        private static readonly float[] TreeDropDist = new float[] { 0.5f, 0.75f, 1f, 1.5f, 2f };
        private static readonly float[] TreeDropAngle = new float[] { 0f, 45f, -45f, 90f, -90f, 135f, -135f, 180f };
        public bool fixLeftyTeeCam = true;
        public float leftyTeeCamShift = 0.8f;
        public bool fixCameraGround = true;
        public float cameraGroundMargin = 0.45f;
        private string _lastFieldPlayState = "";
        private float _lastFlightLogTime = -999f;
        /// <summary>
        /// Has 19 entries, one fewer than _userHole and _botHole.
        /// </summary>
        private readonly bool[] _userGimme = new bool[19];
        public bool advanceHoleOnContinue = true;
        /// <summary>
        /// Each instance preallocates 1000-element angle and rotation arrays, and both curves start
        /// empty.
        /// </summary>
        public class AiSwingData
        {
            public float[] Angles = new float[1000];
            public Quaternion[] ClubQua = new Quaternion[1000];
            public AnimationCurve UpSwingMap = new AnimationCurve();
            public AnimationCurve DownSwingMap = new AnimationCurve();
            public float TopTime;
            public float TotalTime;
            public AnimationClip swingClip;
        }
        /// <summary>
        /// Face and Path compare SwingType_ against Putting to choose their range.
        /// </summary>
        private enum SwingType
        {
            LargeSwing,
            SmallSwing,
            Putting
        }
    }
}
