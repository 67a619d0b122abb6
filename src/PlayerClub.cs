/*
 * Holds a player's profile and registered clubs for the swing scene, and keeps the selected club
 * in step with PlayMaker globals, PlayerPrefs and the swing components. Awake, on the object named
 * PlayerClub, fills the static Club template slots from ClubList. OnEnable loads profile values
 * from PlayerPrefs, creates an empty clubs dictionary and a fresh defaultClub, and pushes hand and
 * unit settings into PlayMaker globals. Start finds the SwingGeometry, SwingRecord and SwingCurve
 * objects. ClubAdd registers the club the AsyncServer reports, and ChangeDefaultClubType rebuilds
 * defaultClub from a static template and picks a gyro correction map, so both depend on the
 * earlier setup having run. OnDisable writes the hand and the first registered club back to
 * PlayerPrefs.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using HutongGames.PlayMaker;
using TalvaTo;

public class PlayerClub : MonoBehaviour
{
    [SerializeField]
    public Dictionary<string, Club> clubs;
    public string nickName;
    public string recipe;
    public int level;
    public Gender gender;
    public string country;
    public int handi;
    public int manner;
    public int clubCount;
    public bool externalCheck;
    public Club defaultClub;
    /// <summary>
    /// Set only by the first enabled object named "PlayerClub"; later ones leave it unchanged, and
    /// objects with other names such as "Opponent" never set it.
    /// </summary>
    public static PlayerClub instance = null;
    private AsyncServer server;
    [Header("- Club List")]
    public Club[] ClubList = new Club[15];

    TalvaTo.ClubGeometry geometry;
    TalvaTo.SwingCurve curve;
    public TalvaTo.SwingRecord record;
    public GyroCoeCurve GyroCoeCurve;
    public Club selectedClub;

    void Awake()
    {
        // Only the object named "PlayerClub" writes the static templates, so an "Opponent"
        // instance reads whatever that object assigned.
        if (this.transform.name == "PlayerClub")
        {
            if (instance == null)
            {
                instance = this;
            }

            // These static slots are shared by every PlayerClub; ChangeDefaultClubType and ClubAdd
            // build clubs from them, so reassigning ClubList after Awake has no effect.
            Club.Driver = ClubList[0];
            Club.Wood2 = ClubList[1];
            Club.Iron3 = ClubList[2];
            Club.Iron4 = ClubList[3];
            Club.Iron5 = ClubList[4];
            Club.Iron6 = ClubList[5];
            Club.Iron7 = ClubList[6];
            Club.Iron8 = ClubList[7];
            Club.Iron9 = ClubList[8];
            Club.PitchingWedge = ClubList[9];
            Club.GapWedge = ClubList[10];
            Club.SandWedge = ClubList[11];
            Club.LobWedge = ClubList[12];
            Club.Putter = ClubList[13];
            Club.Hybrid3 = ClubList[14];
        }
    }

    private void Start()
    {
        // Each named object must exist and be active when Start runs: GameObject.Find returns null
        // otherwise and the GetComponent call throws.
        geometry = GameObject.Find("SwingGeometry").GetComponent<ClubGeometry>();
        record = GameObject.Find("SwingRecord").GetComponent<SwingRecord>();
        curve = GameObject.Find("SwingCurve").GetComponent<SwingCurve>();
    }

    void OnEnable()
    {
        // OnEnable runs before Start, so clubs and defaultClub exist before anything from Start is
        // available.
        externalCheck = false;
        clubs = new Dictionary<string, Club>();
        // The server is optional; with no object tagged "Server", server stays null and ClubAdd
        // does nothing.
        GameObject GO = GameObject.FindGameObjectWithTag("Server");
        if (GO != null)
        {
            server = GO.GetComponent<AsyncServer>();
        }

        nickName = PlayerPrefs.GetString("nickname", "name");
        recipe = PlayerPrefs.GetString("recipe");
        level = PlayerPrefs.GetInt("level", 0);
        string stringGender = PlayerPrefs.GetString("gender");
        // Gender is stored as a bool string: "True" gives Female, "False" gives Male, and a
        // missing key (GetString returns "") or any other text gives Gender.max.
        switch (stringGender)
        {
            case "True":
                gender = Gender.Female;
                break;
            case "False":
                gender = Gender.Male;
                break;
            default:
                gender = Gender.max;
                break;
        }
        defaultClub = new Club();
        // The opponent is fixed to right-handed and only sets the "Hand2" global, leaving the
        // player's "Hand" global untouched.
        if (this.gameObject.name == "Opponent")
        {
            defaultClub.handType = HandType.Right;
            FsmVariables fsmVariables = PlayMakerGlobals.Instance != null ? PlayMakerGlobals.Instance.Variables : null;
            if (fsmVariables != null)
            {
                FsmBool fsmHand = fsmVariables.FindFsmBool("Hand2");
                if (fsmHand != null)
                {
                    fsmHand.Value = true;
                }
            }
        }
        else
        {
            // A missing key reads as 0, so the hand falls back to the HandType whose value is 0.
            defaultClub.handType = (HandType)PlayerPrefs.GetInt("DefaultClub_HandType");
            FsmVariables fsmVariables2 = PlayMakerGlobals.Instance != null ? PlayMakerGlobals.Instance.Variables : null;
            if (fsmVariables2 != null)
            {
                FsmBool fsmHand = fsmVariables2.FindFsmBool("Hand");
                if (fsmHand != null)
                {
                    // "Hand" true means right-handed; OnDisable reads it back with the same
                    // mapping.
                    fsmHand.Value = (defaultClub.handType == HandType.Right);
                }
                FsmString fsmUnitText = fsmVariables2.FindFsmString("unit_text");
                if (fsmUnitText != null)
                {
                    // Only the exact string "Yard" gives "yds"; a missing key or any other value
                    // shows "m".
                    bool metricYard = PlayerPrefs.GetString("Metric") == "Yard";
                    fsmUnitText.Value = (metricYard ? "yds" : "m");
                }
            }

        }

        country = PlayerPrefs.GetString("country");
    }

    /// <summary>
    /// Returns whichever entry the dictionary enumerates first, or the static Driver template when
    /// no club is registered.
    /// </summary>
    public Club firstClub {
        get {
            foreach (KeyValuePair<string, Club> c in clubs)
                return c.Value;
            return Club.Driver;
        }
    }

    void OnDisable()
    {
        // The hand is saved from the "Hand" global first; if a club is registered, the block below
        // overwrites it with that club's hand, e.g. Hand true (Right) but first club Left saves
        // Left.
        FsmVariables fsmVariables = PlayMakerGlobals.Instance != null ? PlayMakerGlobals.Instance.Variables : null;
        if (fsmVariables != null)
        {
            FsmBool fsmHand = fsmVariables.FindFsmBool("Hand");
            if(fsmHand !=null)
            {
                HandType handType = fsmHand.Value ? HandType.Right : HandType.Left;
                PlayerPrefs.SetInt("DefaultClub_HandType", (int)handType);
                PlayerPrefs.Save();
            }
        }

        // With no registered clubs, only the hand from the global is saved and defaultClub is left
        // as is.
        if (clubs.Count > 0)
        {
            foreach (KeyValuePair<string, Club> pair in clubs)
            {
                Club club = pair.Value;
                // defaultClub becomes a new Club with six fields copied, so the length and weight
                // saved below are the new Club's own values, not the registered club's.
                defaultClub = new Club();
                defaultClub.SSN = club.SSN;
                defaultClub.clubType = club.clubType;
                defaultClub.handType = club.handType;
                defaultClub.sharftType = club.sharftType;
                defaultClub.attack = club.attack;
                defaultClub.certification = club.certification;
                // Only the first enumerated entry is used.
                break;
            }
            PlayerPrefs.SetString("DefaultClub_SSN", defaultClub.SSN);
            PlayerPrefs.SetInt("DefaultClub_ClubType", (int)defaultClub.clubType);                                                                                
            PlayerPrefs.SetInt("DefaultClub_HandType", (int)defaultClub.handType);
            PlayerPrefs.SetInt("DefaultClub_SharftType", (int)defaultClub.sharftType);
            PlayerPrefs.SetFloat("DefaultClub_Length", (float)defaultClub.length);
            PlayerPrefs.SetFloat("DefaultClub_Weight", (float)defaultClub.weight);
            PlayerPrefs.SetFloat("DefaultClub_Attack", (float)defaultClub.attack);
            // PlayerPrefs has no bool type, so certification is stored as 1 for true and 0 for
            // false.
            int certification = 0;
            if (defaultClub.certification)
                certification = 1;
            PlayerPrefs.SetInt("DefaultClub_Certification", certification);
        }
    }
    /// <summary>
    /// Rebuilds defaultClub from the static template for the type and sets the SwingCurve gyro
    /// correction map; needs curve and record from Start and GyroCoeCurve assigned.
    /// </summary>
    public void ChangeDefaultClubType(ClubType type)
    {
        Club club;
        switch (type)
        {
            case ClubType.Driver:
                club = new Club(Club.Driver);
                // Hybrid3 shares DriverCurve, and all four wedges share WedgeCurve; each iron from
                // 3 to 9 has its own curve.
                curve.GyroCorrectionMap = this.GyroCoeCurve.DriverCurve;
                break;
            case ClubType.Hybrid3:
                club = new Club(Club.Hybrid3);
                curve.GyroCorrectionMap = this.GyroCoeCurve.DriverCurve;
                break;
            case ClubType.Putter:
                // Putter sets no map, so curve keeps the map of the previously selected club.
                club = new Club(Club.Putter);
                break;
            case ClubType.Sand:
                club = new Club(Club.SandWedge);
                curve.GyroCorrectionMap = this.GyroCoeCurve.WedgeCurve;
                break;
            case ClubType.Pitch:
                club = new Club(Club.PitchingWedge);
                curve.GyroCorrectionMap = this.GyroCoeCurve.WedgeCurve;
                break;
            case ClubType.Lob:
                club = new Club(Club.LobWedge);
                curve.GyroCorrectionMap = this.GyroCoeCurve.WedgeCurve;
                break;
            case ClubType.Gap:
                club = new Club(Club.GapWedge);
                curve.GyroCorrectionMap = this.GyroCoeCurve.WedgeCurve;
                break;
            case ClubType.Iron3:
                club = new Club(Club.Iron3);
                curve.GyroCorrectionMap = this.GyroCoeCurve.Iron3Curve;
                break;
            case ClubType.Iron4:
                club = new Club(Club.Iron4);
                curve.GyroCorrectionMap = this.GyroCoeCurve.Iron4Curve;
                break;
            case ClubType.Iron5:
                club = new Club(Club.Iron5);
                curve.GyroCorrectionMap = this.GyroCoeCurve.Iron5Curve;
                break;
            case ClubType.Iron6:
                club = new Club(Club.Iron6);
                curve.GyroCorrectionMap = this.GyroCoeCurve.Iron6Curve;
                break;
            case ClubType.Iron7:
                club = new Club(Club.Iron7);
                curve.GyroCorrectionMap = this.GyroCoeCurve.Iron7Curve;
                break;
            case ClubType.Iron8:
                club = new Club(Club.Iron8);
                curve.GyroCorrectionMap = this.GyroCoeCurve.Iron8Curve;
                break;
            case ClubType.Iron9:
                club = new Club(Club.Iron9);
                curve.GyroCorrectionMap = this.GyroCoeCurve.Iron9Curve;
                break;
            case ClubType.Wood2:
                club = new Club(Club.Wood2);
                curve.GyroCorrectionMap = this.GyroCoeCurve.WoodCurve;
                break;
            default:
                // An unlisted type uses a fresh Club and also leaves the gyro map unchanged.
                club = new Club();
                break;
        }

        defaultClub.clubType = club.clubType;
        // The template's hand is used only when no club is registered; otherwise the hand set by
        // ClubAdd or OnEnable is kept. SSN and certification are never changed here.
        if (clubs.Count == 0)
            defaultClub.handType = club.handType;
        defaultClub.sharftType = club.sharftType;
        defaultClub.attack = club.attack;
        defaultClub.length = club.length;
        defaultClub.distanceParameter = club.distanceParameter;
        defaultClub.SweetSpot = club.SweetSpot;
        // Records the numeric value of the enum as text, not its name.
        record.gameClub = ((int)type).ToString();
        defaultClub.UIname = club.UIname;
        defaultClub.EventName = club.EventName;
        defaultClub.distanceParameter = club.distanceParameter;
        defaultClub.ballspeedParameter = club.ballspeedParameter;
        defaultClub.GyroSaturationParameter = club.GyroSaturationParameter;
        defaultClub.MinimumBackSwingAngle = club.MinimumBackSwingAngle;
        defaultClub.AttackRollAngle = club.AttackRollAngle;
        defaultClub.StartImpactAngle = club.StartImpactAngle;
        defaultClub.EndImpactAngle = club.EndImpactAngle;
        defaultClub.XZAngle_Max = club.XZAngle_Max;
        defaultClub.XZAngle_Min = club.XZAngle_Min;
        defaultClub.YZAngleSlider_Max = club.YZAngleSlider_Max;
        defaultClub.YZAngleSlider_Min = club.YZAngleSlider_Min;
        defaultClub.YZAngle_Max = club.YZAngle_Max;
        defaultClub.YZAngle_Min = club.YZAngle_Min;
        defaultClub.AvatarPos_right = club.AvatarPos_right;
        defaultClub.ClubPos_right = club.ClubPos_right;
        defaultClub.AvatarPos_left = club.AvatarPos_left;
        defaultClub.ClubPos_left = club.ClubPos_left;
        defaultClub.IKPositionWeight = club.IKPositionWeight;
        defaultClub.IKPullbodyHorizontal = club.IKPullbodyHorizontal;
        defaultClub.IKIterations = club.IKIterations;
        defaultClub.IKRightarmchainReach_right = club.IKRightarmchainReach_right;
        defaultClub.IKLeftarmchainReach_right = club.IKLeftarmchainReach_right;
        defaultClub.IKLeftBendGoal_right = club.IKLeftBendGoal_right;
        defaultClub.IKRightBendGoal_right = club.IKRightBendGoal_right;
        defaultClub.IKRightarmchainReach_left = club.IKRightarmchainReach_left;
        defaultClub.IKLeftarmchainReach_left = club.IKLeftarmchainReach_left;
        defaultClub.IKLeftBendGoal_left = club.IKLeftBendGoal_left;
        defaultClub.IKRightBendGoal_left = club.IKRightBendGoal_left;
        defaultClub.IKBendpose = club.IKBendpose;
        defaultClub.ClubMeshLeft = club.ClubMeshLeft;
        defaultClub.ClubMeshRight = club.ClubMeshRight;
        defaultClub.ClubMaterial = club.ClubMaterial;
        defaultClub.ClubImage = club.ClubImage;
        defaultClub.ImapactSound = club.ImapactSound;

        // selectedClub is the same object as defaultClub, so ClubAdd's later field writes show
        // through it until OnDisable assigns a new defaultClub.
        selectedClub = defaultClub;
        club = null;
    }

    /// <summary>
    /// Builds a club from the template matching the server's reported type, then applies the
    /// server's SSN, hand and shaft before registering it.
    /// </summary>
    public void ClubAdd()
    {
        if (server != null)
        {
            Club club;
            // The server's integer is cast straight to ClubType; values outside the listed cases
            // fall to a fresh Club.
            switch ((ClubType)server.clubType)
            {
                case ClubType.Driver:
                    club = new Club(Club.Driver);
                    break;
                case ClubType.Hybrid3:
                    club = new Club(Club.Hybrid3);
                    break;
                case ClubType.Putter:
                    club = new Club(Club.Putter);
                    break;
                case ClubType.Sand:
                    club = new Club(Club.SandWedge);
                    break;
                case ClubType.Pitch:
                    club = new Club(Club.PitchingWedge);
                    break;
                case ClubType.Lob:
                    club = new Club(Club.LobWedge);
                    break;
                case ClubType.Gap:
                    club = new Club(Club.GapWedge);
                    break;
                case ClubType.Iron3:
                    club = new Club(Club.Iron3);
                    break;
                case ClubType.Iron4:
                    club = new Club(Club.Iron4);
                    break;
                case ClubType.Iron5:
                    club = new Club(Club.Iron5);
                    break;
                case ClubType.Iron6:
                    club = new Club(Club.Iron6);
                    break;
                case ClubType.Iron7:
                    club = new Club(Club.Iron7);
                    break;
                case ClubType.Iron8:
                    club = new Club(Club.Iron8);
                    break;
                case ClubType.Iron9:
                    club = new Club(Club.Iron9);
                    break;
                case ClubType.Wood2:
                    club = new Club(Club.Wood2);
                    break;
                default:
                    club = new Club();
                    break;
            }

            club.SSN = server.clubSSN;
            club.handType = (HandType)server.hand;
            club.sharftType = (SharftType)server.sharft;

            // A repeated SSN keeps the club registered first, yet defaultClub below still takes
            // the new club's values.
            if (!clubs.ContainsKey(server.clubSSN))
            {
                clubs.Add(club.SSN, club);
            }

            // Attack and certification come from the template, since only SSN, hand and shaft were
            // taken from the server.
            defaultClub.SSN = club.SSN;
            defaultClub.clubType = club.clubType;
            defaultClub.handType = club.handType;
            defaultClub.sharftType = club.sharftType;
            defaultClub.attack = club.attack;
            defaultClub.certification = club.certification;
        }
    }
}
