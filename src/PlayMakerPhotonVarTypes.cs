/// <summary>
/// Variable value kinds, implicitly numbered from 0 (Bool) to 9 (Enum).
/// </summary>
public enum PlayMakerPhotonVarTypes
{
    Bool,
    Int,
    Float,
    String,
    Vector2,
    Vector3,
    Quaternion,
    Rect,
    Color,
    Enum,
}
