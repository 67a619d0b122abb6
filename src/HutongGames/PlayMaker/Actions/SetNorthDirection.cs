/*
 * Computes a compass offset for the hole: using two temporary objects, it measures the yaw of
 * world -Z relative to the tee-to-hole heading and stores its negation in Direction.
 */
using UnityEngine;
using HutongGames.PlayMaker;

namespace HutongGames.PlayMaker.Actions
{
    [ActionCategory("Terrain")]
    public class SetNorthDirection : FsmStateAction
    {
        public FsmGameObject Tee;
        public FsmGameObject Hole;

        public FsmFloat Direction;

        GameObject player_;
        GameObject direction_;

        public override void OnEnter()
        {
            player_ = new GameObject("player");
            direction_ = new GameObject("direction");

            direction_.transform.SetParent(player_.transform);
            direction_.transform.rotation = Quaternion.identity;

            player_.transform.position = Tee.Value.transform.position;
            player_.transform.LookAt(Hole.Value.transform);
            direction_.transform.LookAt(direction_.transform.position + new Vector3(0, 0, -1000));

            // Example: with the hole due east of the tee at the same height, the parent yaws 90
            // and the child's world yaw is 180, so the local yaw is 90 and Direction is -90.
            Direction.Value = direction_.transform.localRotation.eulerAngles.y * -1;

            GameObject.Destroy(player_);
            GameObject.Destroy(direction_);


            Finish();
        }
    }
}
