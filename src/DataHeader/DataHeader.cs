/*
 * Shared definitions for a golf game: club kinds, distance thresholds, emotion, grass, effect,
 * sound and grid kinds, numbered application and UI event codes, and physics parameter structs for
 * ball, club and grass. Six of the nine enums give explicit numbers, so a member's value stays
 * fixed when members are added or reordered. eGrassKind, eInGameEffect and eLineGridKind instead
 * number their members from 0 in declaration order. The structs are mutable value types with
 * public fields, so assigning one copies every field, and editing the copy leaves the source
 * unchanged.
 */
namespace DataHeader
{
    public enum eClubKind
    {
        CBTYPE_NONE = 0,
        /// <summary>
        /// Extended scheme: non-iron clubs use multiples of 10 from 100 to 170, while irons use 130
        /// plus the iron number, so 7I is 137. No value here collides with the compact scheme
        /// below.
        /// </summary>
        CBTYPE_N_DRIVER = 100,
        CBTYPE_N_3W = 110,
        CBTYPE_N_5W = 120,
        CBTYPE_N_3I = 133,
        CBTYPE_N_4I = 134,
        CBTYPE_N_5I = 135,
        CBTYPE_N_6I = 136,
        CBTYPE_N_7I = 137,
        CBTYPE_N_8I = 138,
        CBTYPE_N_9I = 139,
        CBTYPE_N_PW = 140,
        CBTYPE_N_AW = 150,
        CBTYPE_N_SW = 160,
        CBTYPE_N_PUTTER = 170,
        /// <summary>
        /// The compact scheme numbers the same clubs 1 to 14 in the same order. CBTYPE_DRIVER (1)
        /// pairs with CBTYPE_N_DRIVER (100), and CBTYPE_PUTTER (14) pairs with CBTYPE_N_PUTTER
        /// (170).
        /// </summary>
        CBTYPE_DRIVER = 1,
        CBTYPE_3W = 2,
        CBTYPE_5W = 3,
        CBTYPE_3I = 4,
        CBTYPE_4I = 5,
        CBTYPE_5I = 6,
        CBTYPE_6I = 7,
        CBTYPE_7I = 8,
        CBTYPE_8I = 9,
        CBTYPE_9I = 10,
        CBTYPE_PW = 11,
        CBTYPE_AW = 12,
        CBTYPE_SW = 13,
        CBTYPE_PUTTER = 14,
        /// <summary>
        /// Equals CBTYPE_PUTTER + 1, so an array of this length indexed by a compact value has
        /// slots 0 (CBTYPE_NONE) to 14.
        /// </summary>
        CBTYPE_COUNT = 15,
    }

    public enum eDistanceDef
    {
        DIST_DEFINE_FAR = 2000,
        DIST_DEFINE_NEAR = 225,
        /// <summary>
        /// DIST_DEFINE_NEAR and DIST_DEFINE_SHORT are the same value, 225. A switch cannot list
        /// both as case labels, and Enum.ToString on 225 gives only one of the two names.
        /// </summary>
        DIST_DEFINE_SHORT = 225,
    }

    /// <summary>
    /// Internal, so only this assembly can use it. The non-NONE values run one after another from
    /// 1001 to 1010.
    /// </summary>
    internal enum eEmotionType
    {
        ETYPE_NONE = 0,
        ETYPE_PUTT_SUCC = 1001,
        ETYPE_PUTT_LOOK = 1002,
        ETYPE_PUTT_FAIL = 1003,
        ETYPE_HOLE_ONE = 1004,
        ETYPE_ALBATROSS = 1005,
        ETYPE_EAGLE = 1006,
        ETYPE_BIRDIE = 1007,
        ETYPE_PAR = 1008,
        ETYPE_BOGEY = 1009,
        ETYPE_RANK_UP = 1010,
    }

    /// <summary>
    /// Members are numbered implicitly, from GRASS_TZONE = 0 to GRASS_FLAG = 13, so inserting or
    /// reordering a member shifts every later value.
    /// </summary>
    public enum eGrassKind
    {
        GRASS_TZONE,
        GRASS_FAIRWAY,
        GRASS_GREEN,
        GRASS_HOLECUP,
        GRASS_ROUGH,
        GRASS_HARD_ROUGH,
        GRASS_BUNKER,
        GRASS_GREEN_EDGE,
        GRASS_WATER,
        GRASS_OB,
        GRASS_ROCK,
        GRASS_TREE,
        GRASS_LEAVES,
        GRASS_FLAG,
    }

    /// <summary>
    /// Codes are explicit, with 11 and 39 unused. C# accepts a duplicate number without complaint,
    /// which would make two events indistinguishable, so a new event needs a number not already
    /// taken.
    /// </summary>
    public enum eInGameAppEvent
    {
        APP_EVENT_NONE = 0,
        APP_EVENT_SEND_SHOT = 1,
        APP_EVENT_CHANGE_CLUB = 2,
        APP_EVENT_TOGGLE_GUESS_SHOT = 3,
        APP_EVENT_SET_GUESS_HITPOINT = 4,
        APP_EVENT_CREATE_GOLF_PLAYERS = 5,
        APP_EVENT_SET_TIME_OVER = 6,
        APP_EVENT_SET_PUTTING_MODE = 7,
        APP_EVENT_SET_PLAYER_MODE = 8,
        APP_EVENT_SET_ZOOM_RATE = 9,
        APP_EVENT_SET_START_POS = 10,
        APP_EVENT_PLAY_SOUND = 12,
        APP_EVENT_CHANGE_VIEW = 13,
        APP_EVENT_PACKET_CLUB_CHANGE = 14,
        APP_EVENT_SEND_MYRESULT = 15,
        APP_EVENT_ENABLE_TOUCH_CONTROL = 16,
        APP_EVENT_ENABLE_KEY_BOARD_CONTROL = 17,
        APP_EVENT_SHOT_RESULT_EMOTION = 18,
        APP_EVENT_YES_REGAME = 19,
        APP_EVENT_NO_REGAME = 20,
        APP_EVENT_SEND_INPUT = 21,
        APP_EVENT_START_SHOT = 22,
        APP_EVENT_PLAY_SOUND_ENV = 23,
        APP_EVENT_CHANGE_FLAG_ALPHA = 24,
        APP_EVENT_PLAY_EFFECT = 25,
        APP_EVENT_END_STATIONARY = 26,
        /// <summary>
        /// Simulator transfers come in pairs where each FROM code is its TO code plus 4: club 27
        /// and 31, nature 28 and 32, ball 29 and 33, magunus 30 and 34.
        /// </summary>
        APP_EVENT_SET_CLUB_TO_SIMULATOR = 27,
        APP_EVENT_SET_NATURE_TO_SIMULATOR = 28,
        APP_EVENT_SET_BALL_TO_SIMULATOR = 29,
        APP_EVENT_SET_MAGUNUS_TO_SIMULATOR = 30,
        APP_EVENT_SET_CLUB_FROM_SIMULATOR = 31,
        APP_EVENT_SET_NATURE_FROM_SIMULATOR = 32,
        APP_EVENT_SET_BALL_FROM_SIMULATOR = 33,
        APP_EVENT_SET_MAGUNUS_FROM_SIMULATOR = 34,
        APP_EVENT_SHOT_FROM_SIMULATOR = 35,
        APP_EVENT_MAKE_SIMUL_GUIDELINE = 36,
        APP_EVENT_SET_HEIGHTCARRY_SIMULATOR = 37,
        APP_EVENT_VIEW_SIMULATOR = 38,
        APP_EVENT_SET_FIRST_START = 40,
        APP_EVENT_SKIP_VIEW_HOLE = 41,
        APP_EVENT_SHOT = 42,
        APP_EVENT_GAME_HOLE_OUT_RESULT = 43,
    }

    public enum eInGameEffect
    {
        EFFECT_DEFAULT,
        EFFECT_COL_WATER,
        EFFECT_COL_GRASS,
        EFFECT_COL_SAND,
        EFFECT_ON_SAND,
        EFFECT_ON_GRASS,
    }

    public enum eInGameSound
    {
        /// <summary>
        /// Swing sounds form three blocks of five, for wood, iron and wedge, each ordered tee,
        /// fairway, rough, bunker, green. A value is block × 5 + lie index, so iron bunker is 1 × 5
        /// + 3 = 8.
        /// </summary>
        SOUND_WOOD_TEE = 0,
        SOUND_WOOD_FAIRWAY = 1,
        SOUND_WOOD_ROUGH = 2,
        SOUND_WOOD_BUNKER = 3,
        SOUND_WOOD_GREEN = 4,
        SOUND_IRON_TEE = 5,
        SOUND_IRON_FAIRWAY = 6,
        SOUND_IRON_ROUGH = 7,
        SOUND_IRON_BUNKER = 8,
        SOUND_IRON_GREEN = 9,
        SOUND_WEDGE_TEE = 10,
        SOUND_WEDGE_FAIRWAY = 11,
        SOUND_WEDGE_ROUGH = 12,
        SOUND_WEDGE_BUNKER = 13,
        SOUND_WEDGE_GREEN = 14,
        /// <summary>
        /// Putter sounds 15 to 17 follow directly, then collision sounds 18 to 27.
        /// </summary>
        SOUND_PUTTER_LONG = 15,
        SOUND_PUTTER_MIDDLE = 16,
        SOUND_PUTTER_SMALL = 17,
        SOUND_COL_FAIRWAY = 18,
        SOUND_COL_ROUGH = 19,
        SOUND_COL_BUNKER = 20,
        SOUND_COL_GREEN = 21,
        SOUND_COL_WATER = 22,
        SOUND_COL_TREE = 23,
        SOUND_COL_HOLECUP1 = 24,
        SOUND_COL_HOLECUP2 = 25,
        SOUND_COL_LEAF = 26,
        SOUND_COL_STONE = 27,
        /// <summary>
        /// Here SOUND_ENV_n equals n + 30, so ENV_1 is 31 and ENV_15 is 45. Values 28 to 30 are
        /// unused.
        /// </summary>
        SOUND_ENV_1 = 31,
        SOUND_ENV_2 = 32,
        SOUND_ENV_3 = 33,
        SOUND_ENV_4 = 34,
        SOUND_ENV_5 = 35,
        SOUND_ENV_6 = 36,
        SOUND_ENV_7 = 37,
        SOUND_ENV_8 = 38,
        SOUND_ENV_9 = 39,
        SOUND_ENV_10 = 40,
        SOUND_ENV_11 = 41,
        SOUND_ENV_12 = 42,
        SOUND_ENV_13 = 43,
        SOUND_ENV_14 = 44,
        SOUND_ENV_15 = 45,
        /// <summary>
        /// This second range maps ENV_n to n − 50, so ENV_104 is 54 and ENV_115 is 65. Values 46 to
        /// 53 are unused, and so are 67 to 69 after SOUND_ENV_WIND.
        /// </summary>
        SOUND_ENV_104 = 54,
        SOUND_ENV_105 = 55,
        SOUND_ENV_106 = 56,
        SOUND_ENV_107 = 57,
        SOUND_ENV_108 = 58,
        SOUND_ENV_109 = 59,
        SOUND_ENV_110 = 60,
        SOUND_ENV_111 = 61,
        SOUND_ENV_112 = 62,
        SOUND_ENV_113 = 63,
        SOUND_ENV_114 = 64,
        SOUND_ENV_115 = 65,
        SOUND_ENV_WIND = 66,
        SOUND_ENV_TURN = 70,
        SOUND_ENV_PASS = 71,
        SOUND_ENV_BUTTON = 72,
        SOUND_ENV_BUTTON_CLICK = 73,
        SOUND_ENV_BUTTON_OVER = 74,
        SOUND_ENV_TIMER = 75,
        SOUND_ENV_OPP_IN = 76,
        SOUND_ENV_OPP_OUT = 77,
        SOUND_ENV_LEVEL_UP = 78,
        SOUND_ENV_COIN = 79,
        SOUND_ENV_RESULT_COIN = 80,
        /// <summary>
        /// One past the last sound, SOUND_ENV_RESULT_COIN (80). Every sound is below it, but not
        /// every value below it is a member.
        /// </summary>
        SOUND_END = 81,
    }

    /// <summary>
    /// Explicit codes with many unused numbers, such as 10, 12 and 13. A value says nothing about
    /// its position, so use Enum.IsDefined to test whether an int names an event.
    /// </summary>
    public enum eInGameUIEvent
    {
        UI_EVENT_NONE = 0,
        UI_EVENT_SET_CURRENT_UID = 1,
        UI_EVENT_SET_HOLE_POS = 2,
        UI_EVENT_CHANGE_CLUB = 3,
        UI_EVENT_SET_BAR_SPEED = 4,
        UI_EVENT_USER_TURN_CHANGE = 5,
        UI_EVENT_SHOW_SHOT_RESULT = 6,
        UI_EVENT_HIDE_SHOT_RESULT = 7,
        UI_EVENT_SET_CLUB_MOTION = 8,
        UI_EVENT_HIDE_INGAME_UI = 9,
        UI_EVENT_GO_TO_MAIN = 11,
        UI_EVENT_MINIMAP_GUESS_POS = 14,
        UI_EVENT_SET_HOLE_LANDING = 16,
        UI_EVENT_SET_LAST_PLAYER_LANDING = 17,
        UI_EVENT_SET_PUTTING_MODE = 18,
        UI_EVENT_SET_OTHERBALL_POS = 21,
        UI_EVENT_SET_MYBALL_POS = 22,
        UI_EVENT_SET_HOLE_INFO = 23,
        UI_EVENT_REMATCH_YES = 24,
        UI_EVENT_REMATCH_NO = 25,
        UI_EVENT_CHANGE_WIND_DIRECTION = 26,
        UI_EVENT_SET_BAR_UNDERLINE = 27,
        UI_EVENT_GAGEBTN_TOUCH = 28,
        UI_EVENT_TIMEOVER = 39,
        UI_EVENT_STAT_GUESS_HIT = 42,
        UI_EVENT_SET_SELECT_GC = 48,
        UI_EVENT_SET_HITPOINT_VAL = 49,
        UI_EVENT_SET_POWER_VAL = 50,
        UI_EVENT_SET_ACCURACY_VAL = 51,
        UI_EVENT_SET_TOUCH_ENABLE = 52,
        UI_EVENT_DETACH_MATCH = 53,
        UI_EVENT_SET_MY_INFO_PRIZE = 54,
        UI_EVENT_SET_OTHER_INFO_PRIZE = 55,
        UI_EVENT_SIGNAL_MOUSE_INPUT = 56,
        UI_EVENT_REMATCH_NO_RESPOND = 57,
        UI_EVENT_GET_OTHER_CHAT = 58,
        UI_EVENT_SEND_MY_CHAT = 59,
        UI_EVENT_SHOT_BTN_ENABLE = 60,
        UI_EVENT_SET_MINIMAP_INFO = 61,
        UI_EVENT_SET_MINIMAP_HOLENUM = 62,
        UI_EVENT_CLUB_BTN_LEFT = 63,
        UI_EVENT_CLUB_BTN_RIGHT = 64,
        UI_EVENT_STAT_BTN_MY = 65,
        UI_EVENT_STAT_BTN_OTHER = 66,
        UI_EVENT_MATCH_LOADING_END = 67,
        UI_EVENT_SHOW_CURRENT_YARD = 68,
        UI_EVENT_SET_MESSAGE = 69,
        UI_EVENT_PRESS_MSG_VIEW_OK_BTN = 70,
        UI_EVENT_CHARCUST_CREATE_SUCCESS = 71,
        UI_EVENT_MAIN_RANK_LIST_UP = 72,
        UI_EVENT_MAIN_RANK_LIST_DOWN = 73,
        UI_EVENT_CHARCUST_FIND_RESOURCE = 74,
        UI_EVENT_CHARCUST_CHANGE_CHAR = 75,
        UI_EVENT_CHARCUST_SAVE_CHAR = 76,
        UI_EVENT_CHARCUST_DELETE_CHAR = 78,
        UI_EVENT_BTN_GOTO_INGAME = 95,
        UI_EVENT_BTN_GOTO_SHOP = 96,
        UI_EVENT_BTN_GOTO_CAREER = 97,
        UI_EVENT_BTN_BACK = 98,
        UI_EVENT_BTN_GUIDE = 102,
        UI_EVENT_BTN_OK = 107,
        UI_EVENT_BTN_CANCEL = 108,
        UI_EVENT_BTN_SAVE_JOIN = 111,
        UI_EVENT_BTN_SAVE_NICKCHANGE = 112,
        UI_EVENT_BTN_SAVE_PWMODIFY = 113,
        UI_EVENT_SET_TURN_TIME = 114,
        UI_EVENT_SIGNAL_MOUSE_INPUT_DOWN = 115,
        UI_EVENT_CAREER_BTN_CAREER = 116,
        UI_EVENT_CAREER_BTN_RANK = 117,
        UI_EVENT_SHOP_BTN_SKIN_SHOP = 118,
        UI_EVENT_SHOP_BTN_UPGRADE = 119,
        UI_EVENT_SHOT_BTN_OVER = 120,
        UI_EVENT_PRESS_BET_BTN = 121,
        UI_EVENT_TURN_BET_END = 122,
        UI_EVENT_PLAY_SPEED_X2 = 124,
        UI_EVENT_SET_INPUT_STATE = 125,
        UI_EVENT_SHOT_ACCURACY = 126,
        UI_EVENT_PERFECT_SHOT_ANI_ORIGIN = 127,
        UI_EVENT_SET_PERFECT_SHOT_INFO = 128,
        UI_EVENT_SET_PERFECT_SHOT_CAM = 129,
        UI_EVENT_BETTING_END = 130,
        UI_EVENT_SHOT_ACCURACY_ANI = 131,
        UI_EVENT_GAME_RESULT_MONEY_EFF = 133,
        UI_EVENT_GAME_RESULT_MONEY_EFF_END = 134,
        UI_EVENT_LANDMARK_DRAG = 135,
    }

    public enum eLineGridKind
    {
        GRID_PUTTING,
        GRID_BIRD_EYE,
        GRID_HIT_POINT,
    }

    /// <summary>
    /// A default instance leaves every field at 0, so a zero fMass or friction looks the same as an
    /// unset one.
    /// </summary>
    public struct sBallPhys
    {
        public int iID;
        public float fAirFriction;
        public float fMass;
        public float fMultiMass;
        public float fCoeffiFrictionWithClub;
        public float fCoeffiOpp;
        public float fRotFriction;
        public float fAirFriction2;
    }

    /// <summary>
    /// iClubType and iClubCType are plain ints. Nothing ties them to eClubKind, and any int is
    /// accepted.
    /// </summary>
    public struct sClubPhys
    {
        public int iID;
        public int iClubType;
        public int iClubCType;
        public float fLength;
        public float fLoftAngle;
        public float fMass;
        public float fCoeffiFrictionWithBall;
        public float fRepulsion;
        public float fErrAiming;
        public float fErrHookSlice;
        public float fErrPower;
        public float fBarSpeed;
        public float fErrWAiming;
        public float fErrWHookSlice;
    }

    /// <summary>
    /// strName is the only reference field in these structs. It is null in a default instance, and
    /// copying the struct shares the same immutable string.
    /// </summary>
    public struct sGrassPhys
    {
        public int iID;
        public string strName;
        public float fNormalImpact;
        public float fBoundImpactMin;
        public float fMu_k;
        public float fInitMin;
        public float fInitMax;
        public float fTangentialFriction;
        public float fImpactTime;
        public float fTranslateRate;
        public float fCriticalImpactTan;
        public float fCriticalImpactNor;
        public float fCriticalIncidentAngleWeight;
    }
}
