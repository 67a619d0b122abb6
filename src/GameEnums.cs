/// <summary>
/// Game-wide enums for camera state, club type, difficulty, gender, hand and shaft. Several of them
/// end in a max member.
/// </summary>
public enum CameraState
{
    MainMenu,
    Customize,
    SwingInfo,
    TargetHitMove,
    Front,
    FrontView2,
    BackView,
    ReverseView,
    AnalysisSimple,
    AnalysisDrag,
    Drag,
    FieldPlayReset,
    TopView,
    Analysis,
    PutterFollow,
    STOP,
    Follow,
    Pose,
    None,
}

/// <summary>
/// max is 20, the number of members before it; in Gender, HandType and SharftType, max likewise
/// equals that count.
/// </summary>
public enum ClubType
{
    none,
    Driver,
    Wood2,
    Iron3,
    Iron4,
    Iron5,
    Iron6,
    Iron7,
    Iron8,
    Iron9,
    Pitch,
    Gap,
    Sand,
    Lob,
    Putter,
    Hybrid3,
    n8,
    Iron,
    Address,
    Wood1,
    max,
}

public enum DIFFICULTY
{
    Biginner,
    Intermediate,
    Pro,
    Coach,
}

public enum Gender
{
    Male,
    Female,
    max,
}

public enum HandType
{
    none,
    Right,
    Left,
    max,
}

public enum SharftType
{
    none,
    Stiff,
    Regular,
    max,
}
