/*
 * Holds the specification of one golf club: identity, type, dimensions and masses, address angle
 * limits, avatar and IK tuning, rendering assets, impact sound and per-club swing scaling factors.
 * Because the class is serializable, its public fields can be edited in the Unity inspector, and
 * the Header, Range and Tooltip attributes only shape that editing view. Four constructors build
 * instances: a blank default, two that set a subset of fields, and a copy constructor. Static
 * presets built with the nine-argument constructor are exposed through static read-write
 * properties, so every caller that reads a preset shares the same mutable instance.
 */
using UnityEngine;

[System.Serializable]
public class Club
{
    //클럽 기본 사양
    [Header("Club Spec")]
    public string SSN;
    public string UIname;
    public string EventName;

    public ClubType clubType;
    public HandType handType;
    public SharftType sharftType;
    public float length;
    /// <summary>
    /// Total mass as stored. getTotalMass returns this value and never sums headMass, shaftMass and
    /// greepMass, so the two can disagree when fields are edited separately.
    /// </summary>
    public float weight;
    /// <summary>
    /// Only the nine-argument and copy constructors assign this. ClubChange passes it to the IMU
    /// component as its attack angle.
    /// </summary>
    public float attack;
    public float lieAngle;
    public float faceAngle;
    public bool certification;
    public float SweetSpot;
    [Tooltip("최소 백스윙 각도 설정")]
    public float MinimumBackSwingAngle;
    
    [Tooltip("클럽마다 임팩트 지점이 다르다는 결과가 있어 TestImpact에서 클럽에 따른 임팩트 계산 범위를 나눔")]
    public int AttackRollAngle;
    [Tooltip("클럽마다 임팩트 지점이 다르다는 결과가 있어 TestImpact에서 클럽에 따른 임팩트 계산 범위를 나눔")]
    public int StartImpactAngle;
    /// <summary>
    /// Paired with StartImpactAngle as the other end of the impact range. Only the copy constructor
    /// sets either of them from code.
    /// </summary>
    public int EndImpactAngle;
    [Header("Address")]
    [Range(-100, 100)]
    public float XZAngle_Min;
    [Range(-100, 100)]
    public float XZAngle_Max;
    [Range(0, 100)]
    public float YZAngleSlider_Min;
    [Range(0, 100)]
    public float YZAngleSlider_Max;
    [Range(0, 100)]
    public float YZAngle_Min;
    [Range(0, 100)]
    public float YZAngle_Max;

    [Header("Transform")]
    public GameObject AvatarPos_left;
    public GameObject ClubPos_left;
    [Space(10)]
    public GameObject AvatarPos_right;
    public GameObject ClubPos_right;


    [Header("IK")]
    public float IKPositionWeight;
    public float IKPullbodyHorizontal;
    public int IKIterations;
    [Space(10)]
    public float IKRightarmchainReach_right;
    public float IKLeftarmchainReach_right;
    public Vector3 IKLeftBendGoal_right;
    public Vector3 IKRightBendGoal_right;
    [Space(10)]
    public float IKRightarmchainReach_left;
    public float IKLeftarmchainReach_left;
    public Vector3 IKLeftBendGoal_left;
    public Vector3 IKRightBendGoal_left;
    [Space(5)]
    public Vector3 IKBendpose;

    [Header("Rendering")]
    public Mesh ClubMeshRight;
    public Mesh ClubMeshLeft;
    /// <summary>
    /// This is an array reference. A club made by the copy constructor points to the same array, so
    /// changing an element affects both clubs.
    /// </summary>
    public Material[] ClubMaterial;
    public Sprite ClubImage;
    
    [Header("Sound")]
    public AudioClip ImapactSound;

    //이 클럽 고정
    public float headMass = (float)124f;

    public float shaftMass = (float)62f;
    public float greepMass = (float)62f;

    /// <summary>
    /// This field is private and has no SerializeField, so Unity neither serializes nor shows it.
    /// It is reached only through setLoftAngle and getLoftAngle. The copy constructor does not
    /// carry it over, so a copy starts back at 21.
    /// </summary>
    private double loftAngle = 21;
    public const double COR = 0.83;
    public const int MAX_COUNT = 65535;
    /// <summary>
    /// Static and not const, so this value and MAX_SWING_COUNT are shared by every Club and can be
    /// changed at run time, unlike the constants around them.
    /// </summary>
    public static int TOTAL_COUNT = 0;
    public static int MAX_SWING_COUNT = 1024;

    public const double MAX_MASS = 600;
    public const double MIN_MASS = 1;

    [Header("Swing Parameter")]
    [Tooltip("클럽에 따른 거리 파라미터")]
    public float distanceParameter = 1.000f;

    [Tooltip("클럽에 따른 속도 파라미터 ")]
    public float ballspeedParameter = 1.000f;

    [Tooltip("클럽에 따른 속도 파라미터 ")]
    public float GyroSaturationParameter = 1.000f;

    /// <summary>
    /// Builds a blank club. Type, hand and shaft are none, length is zero, and weight is the sum of
    /// the three mass defaults, 248. Attack, angles and the remaining fields keep their type
    /// defaults.
    /// </summary>
    public Club()
    {
        SSN = "none";
        this.clubType = ClubType.none;
        this.handType = HandType.none;
        this.sharftType = SharftType.none;
        this.length = (float)0.0;
        this.weight = (float)(headMass + shaftMass + greepMass);
    }
    /// <summary>
    /// Takes identity, type, dimensions and certification from the arguments and zeroes the lie and
    /// face angles. The three masses stay at their initializer defaults, and weight is stored as
    /// given rather than recomputed from them.
    /// </summary>
    public Club(string ssn, ClubType club, HandType hand, SharftType sharft, float l, float w, float a, bool cert)
    {
        this.SSN = ssn;
        this.clubType = club;
        this.handType = hand;
        this.sharftType = sharft;
        this.length = l;
        this.weight = w;
        this.lieAngle = (float)0.0;
        this.faceAngle = (float)0.0;
        this.certification = cert;
    }
    /// <summary>
    /// Used for the static presets. It takes the total weight and the head, shaft and grip masses
    /// separately and stores them all without checking that they add up. It marks the club
    /// certified, with shaft type max and no hand type.
    /// </summary>
    public Club(ClubType club, float l, float w, float hw, float sw, float gw,
                float a, float lie, float face)
    {
        this.SSN = "none";
        this.clubType = club;
        this.handType = HandType.none;
        this.sharftType = SharftType.max;
        this.length = l;
        this.weight = w;
        this.headMass = hw;
        this.shaftMass = sw;
        this.greepMass = gw;
        this.attack = a;
        this.lieAngle = lie;
        this.faceAngle = face;
        this.certification = true;
    }

    //클럽 복사 생성자
    public Club(Club target)
    {
        SSN = target.SSN;
        this.UIname = target.UIname;
        this.EventName = target.EventName;
        this.clubType = target.clubType;
        this.handType = target.handType;
        this.sharftType = target.sharftType;
        this.length = target.length;
        this.weight = target.weight;
        this.attack = target.attack;
        this.lieAngle = target.lieAngle;
        this.faceAngle = target.faceAngle;
        this.headMass = target.headMass;
        this.shaftMass = target.shaftMass;
        this.greepMass = target.greepMass;
        this.certification = target.certification;
        this.SweetSpot = target.SweetSpot;
        this.distanceParameter = target.distanceParameter;
        this.ballspeedParameter = target.ballspeedParameter;
        this.GyroSaturationParameter = target.GyroSaturationParameter;
        this.MinimumBackSwingAngle = target.MinimumBackSwingAngle;
        this.AttackRollAngle = target.AttackRollAngle;
        this.StartImpactAngle = target.StartImpactAngle;
        this.EndImpactAngle = target.EndImpactAngle;
        this.XZAngle_Max = target.XZAngle_Max;
        this.XZAngle_Min = target.XZAngle_Min; 
        this.YZAngleSlider_Max = target.YZAngleSlider_Max;
        this.YZAngleSlider_Min = target.YZAngleSlider_Min;
        this.YZAngle_Max = target.YZAngle_Max;
        this.YZAngle_Min = target.YZAngle_Min;
        
        this.AvatarPos_right = target.AvatarPos_right;
        this.ClubPos_right = target.ClubPos_right;
        this.AvatarPos_left = target.AvatarPos_left;
        this.ClubPos_left = target.ClubPos_left;
        this.IKPositionWeight = target.IKPositionWeight;
        this.IKPullbodyHorizontal = target.IKPullbodyHorizontal;
        this.IKIterations = target.IKIterations;
        this.IKRightarmchainReach_right = target.IKRightarmchainReach_right;
        this.IKLeftarmchainReach_right = target.IKLeftarmchainReach_right;
        this.IKLeftBendGoal_right = target.IKLeftBendGoal_right;
        this.IKRightBendGoal_right = target.IKRightBendGoal_right;
        this.IKRightarmchainReach_left = target.IKRightarmchainReach_left;
        this.IKLeftarmchainReach_left = target.IKLeftarmchainReach_left;
        this.IKLeftBendGoal_left = target.IKLeftBendGoal_left;
        this.IKRightBendGoal_left = target.IKRightBendGoal_left;
        this.IKBendpose = target.IKBendpose;
        this.ClubMeshLeft = target.ClubMeshLeft;
        this.ClubMeshRight = target.ClubMeshRight;
        this.ClubMaterial = target.ClubMaterial;
        this.ClubImage = target.ClubImage;
        this.ImapactSound = target.ImapactSound;
    }

    public float HeadMass
    {
        get
        {
            return headMass;
        }

        set
        {
            headMass = value;
        }
    }

    /// <summary>
    /// These getters return the float mass fields widened to double.
    /// </summary>
    public double getShaftMass()
    {
        return this.shaftMass;
    }

    public double getGreepMass()
    {
        return this.greepMass;
    }

    public double getTotalMass()
    {
        return this.weight;
    }


    public void setLoftAngle(double loftAngle)
    {
        this.loftAngle = loftAngle;
    }

    public void setLieAngle(float lieAngle)
    {
        this.lieAngle = lieAngle;
    }

    public void setFaceAngle(float faceAngle)
    {
        this.faceAngle = faceAngle;
    }
    public double getLoftAngle()
    {
        return this.loftAngle;
    }
    public float getLieAngle()
    {
        return this.lieAngle;
    }
    public float getFaceAngle()
    {
        return this.faceAngle;
    }

    /// <summary>
    /// Presets are built once, when the class is first used. After the type, the arguments are
    /// length, weight, head, shaft, grip, attack, lie and face. In every preset the weight argument
    /// equals head + shaft + grip, e.g. driver 198 + 125 + 52 = 375 and putter 384 + 136 + 85 =
    /// 605, though the constructor stores each value as passed.
    /// </summary>
    private static Club driver = new Club(ClubType.Driver, 114.3f, 375f, 198f, 125f, 52f, 10.5f, 58f, 0f);
    private static Club wood2 = new Club(ClubType.Wood2, 107.95f, 380f, 203f, 125f, 52f, 13.5f, 60f, 0f);
    private static Club iron3 = new Club(ClubType.Iron3, 99.57f, 421f, 244f, 125f, 52f, 22.5f, 60f, 0f);
    private static Club iron4 = new Club(ClubType.Iron4, 98.30f, 428f, 251f, 125f, 52f, 26.5f, 60.5f, 0f);
    private static Club iron5 = new Club(ClubType.Iron5, 96.52f, 435f, 258f, 125f, 52f, 30f, 62f, 0f);
    private static Club iron6 = new Club(ClubType.Iron6, 95.25f, 442f, 265f, 125f, 52f, 34f, 62.5f, 0f);
    private static Club iron7 = new Club(ClubType.Iron7, 93.98f, 449f, 272f, 125f, 52f, 38f, 63f, 0f);
    private static Club iron8 = new Club(ClubType.Iron8, 92.71f, 456f, 279f, 125f, 52f, 42f, 64f, 0f);
    private static Club iron9 = new Club(ClubType.Iron9, 91.44f, 463f, 286f, 125f, 52f, 46.5f, 64f, 0f);
    private static Club pitchingWedge = new Club(ClubType.Pitch, 91.95f, 469f, 292f, 125f, 52f, 50, 63.5f, 0f);
    private static Club gapWedge = new Club(ClubType.Gap, 91.95f, 493f, 316f, 125f, 52f, 52, 64f, 0f);
    private static Club sandWedge = new Club(ClubType.Sand, 91.95f, 477f, 300f, 125f, 52f, 56, 64.5f, 0f);
    private static Club lobWedge = new Club(ClubType.Lob, 91.95f, 485f, 308f, 125f, 52f, 60, 64.5f, 0f);
    private static Club putter = new Club(ClubType.Putter, 91.9f, 605f, 384f, 136, 85f, 5f, 10f, 0f);
    private static Club hybrid3 = new Club(ClubType.Hybrid3, 91.9f, 498, 321, 125f, 52, 21, 59f, 0f);

    /// <summary>
    /// Returns the shared preset instance itself, so any change made through it is seen by every
    /// later reader, such as ClubChange. The setter replaces the preset for all callers, and a null
    /// assigned here is later returned as null.
    /// </summary>
    public static Club Driver
    {
        get
        {
            return driver;
        }

        set
        {
            driver = value;
        }
    }

    public static Club Wood2
    {
        get
        {
            return wood2;
        }

        set
        {
            wood2 = value;
        }
    }

    public static Club Iron3
    {
        get
        {
            return iron3;
        }

        set
        {
            iron3 = value;
        }
    }

    public static Club Iron4
    {
        get
        {
            return iron4;
        }

        set
        {
            iron4 = value;
        }
    }

    public static Club Iron5
    {
        get
        {
            return iron5;
        }

        set
        {
            iron5 = value;
        }
    }

    public static Club Iron6
    {
        get
        {
            return iron6;
        }

        set
        {
            iron6 = value;
        }
    }

    public static Club Iron7
    {
        get
        {
            return iron7;
        }

        set
        {
            iron7 = value;
        }
    }

    public static Club Iron8
    {
        get
        {
            return iron8;
        }

        set
        {
            iron8 = value;
        }
    }

    public static Club Iron9
    {
        get
        {
            return iron9;
        }

        set
        {
            iron9 = value;
        }
    }

    public static Club PitchingWedge
    {
        get
        {
            return pitchingWedge;
        }

        set
        {
            pitchingWedge = value;
        }
    }

    public static Club GapWedge
    {
        get
        {
            return gapWedge;
        }

        set
        {
            gapWedge = value;
        }
    }

    public static Club SandWedge
    {
        get
        {
            return sandWedge;
        }

        set
        {
            sandWedge = value;
        }
    }

    public static Club LobWedge
    {
        get
        {
            return lobWedge;
        }

        set
        {
            lobWedge = value;
        }
    }

    public static Club Putter
    {
        get
        {
            return putter;
        }

        set
        {
            putter = value;
        }
    }

    /// <summary>
    /// Follows the same pattern as the other preset properties. ClubChange also falls back to this
    /// preset for club types its switch does not list.
    /// </summary>
    public static Club Hybrid3
    {
        get
        {
            return hybrid3;
        }

        set
        {
            hybrid3 = value;
        }
    }
}
