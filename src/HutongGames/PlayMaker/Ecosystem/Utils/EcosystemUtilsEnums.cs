/*
 * Enums that tell an action where to find a camera, owner, event or FSM target, or which variable
 * type it accepts.
 */
namespace HutongGames.PlayMaker.Ecosystem.Utils
{
    public enum CameraSelectionOptions
    {
        MainCamera,
        Owner,
        SpecifyGameObject,
    }

    public enum OwnerSelectionOptions
    {
        Owner,
        SpecifyGameObject,
    }

    /// <summary>
    /// BroadCastAll shifts the values after it, so FsmComponent is 3 here but 2 in ProxyFsmTarget.
    /// </summary>
    public enum ProxyEventTarget
    {
        Owner,
        GameObject,
        BroadCastAll,
        FsmComponent,
    }

    public enum ProxyFsmTarget
    {
        Owner,
        GameObject,
        FsmComponent,
    }

    public enum ProxyFsmVariableTarget
    {
        Owner,
        GameObject,
        GlobalVariable,
        FsmComponent,
    }

    public enum VariableSelectionChoice
    {
        Any,
        Float,
        Int,
        Bool,
        GameObject,
        String,
        Vector2,
        Vector3,
        Color,
        Rect,
        Material,
        Texture,
        Quaternion,
        Object,
    }
}
