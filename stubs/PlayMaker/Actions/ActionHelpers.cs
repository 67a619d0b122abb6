// Stand-in for PlayMaker's HutongGames.PlayMaker.ActionHelpers (the members the game's actions call).
using UnityEngine;

namespace HutongGames.PlayMaker
{
    public static partial class ActionHelpers
    {
        public static string CheckOwnerPhysicsSetup(GameObject gameObject) => CheckPhysicsSetup(gameObject);
        public static string CheckPhysicsSetup(GameObject gameObject)
        {
            if (gameObject != null && gameObject.GetComponent<Collider>() == null && gameObject.GetComponent<Rigidbody>() == null)
                return "GameObject requires RigidBody/Collider!\n";
            return string.Empty;
        }
    }
}
