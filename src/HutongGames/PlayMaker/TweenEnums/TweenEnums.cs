/*
 * Tween option enums: loop mode, how the position, rotation, scale or value target is chosen,
 * rotation interpolation, and tween direction.
 */
namespace HutongGames.PlayMaker.TweenEnums
{
    public enum LoopType
    {
        None,
        Loop,
        PingPong,
    }

    public enum PositionOptions
    {
        CurrentPosition,
        WorldPosition,
        LocalPosition,
        WorldOffset,
        LocalOffset,
        TargetGameObject,
    }

    public enum RotationInterpolation
    {
        Spherical,
        Linear,
    }

    public enum RotationOptions
    {
        CurrentRotation,
        WorldRotation,
        LocalRotation,
        WorldOffsetRotation,
        LocalOffsetRotation,
        MatchGameObjectRotation,
    }

    public enum ScaleOptions
    {
        CurrentScale,
        LocalScale,
        MultiplyScale,
        AddToScale,
        MatchGameObject,
    }

    public enum TargetValueOptions
    {
        CurrentValue,
        Offset,
        Value,
    }

    /// <summary>
    /// To is 0 and From is 1, so a default-initialized field means To.
    /// </summary>
    public enum TweenDirection
    {
        To,
        From,
    }
}
