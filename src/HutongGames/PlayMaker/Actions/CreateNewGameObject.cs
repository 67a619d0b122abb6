/*
 * Builds an empty GameObject when the state is entered. It places the object either at absolute
 * coordinates or relative to a spawn point, optionally parents it, and stores it in a variable.
 * OnEnter reads the None state that Reset gives position and rotation to decide which inputs
 * apply. The placement is computed completely before the object exists, and the action finishes in
 * the same frame.
 */
using UnityEngine;

namespace HutongGames.PlayMaker.Actions
{
    [ActionCategory(ActionCategory.GameObject)]
    [Tooltip("Creates a new GameObject.\nUse a GameObject and/or Position/Rotation for the Spawn Point. If you specify a Game Object, Position is used as a local offset, and Rotation will override the object's rotation.")]
    public class CreateNewGameObject : FsmStateAction
    {
        [Tooltip("Name of the new GameObject")]
        public FsmString name;

        [Tooltip("Optional Parent.")]
        public FsmGameObject parent;

        [Tooltip("Optional Spawn Point.")]
        public FsmGameObject spawnPoint;

        [Tooltip("Position. If a Spawn Point is defined, this is used as a local offset from the Spawn Point position.")]
        public FsmVector3 position;

        [Tooltip("Rotation. NOTE: Overrides the rotation of the Spawn Point.")]
        public FsmVector3 rotation;

        [UIHint(UIHint.Variable)]
        [Tooltip("Optionally store the created object.")]
        public FsmGameObject storeObject;

        public override void Reset()
        {
            name = new FsmString { Value = "GameObject" };
            parent = null;
            spawnPoint = null;
            // UseVariable with no variable name leaves these as None, which OnEnter treats as "not
            // given" rather than as a zero vector.
            position = new FsmVector3 { UseVariable = true };
            rotation = new FsmVector3 { UseVariable = true };
            storeObject = null;
        }

        public override void OnEnter()
        {
            Vector3 pos = Vector3.zero;
            Vector3 rot = Vector3.zero;

            if (spawnPoint.Value != null)
            {
                // we have a spawn object, so position and rotation are relative to it

                pos = spawnPoint.Value.transform.position;
                if (!this.position.IsNone)
                {
                    // The offset is added along world axes and is not rotated by the spawn point:
                    // a spawn point at (10,0,5) with Position (0,2,0) gives (10,2,5).
                    pos += position.Value;
                }

                if (!this.rotation.IsNone)
                {
                    rot = rotation.Value;
                }
                else
                {
                    // With no Rotation given, the spawn point's world Euler angles are copied, so
                    // the new object faces the same way.
                    rot = spawnPoint.Value.transform.eulerAngles;
                }
            }
            else
            {
                // no spawn object, so position and rotation are absolute
                if (!position.IsNone)
                {
                    pos = position.Value;
                }
                if (!rotation.IsNone)
                {
                    rot = rotation.Value;
                }
            }

            // make the object

            GameObject go = new GameObject(name.Value);

            if (parent.Value != null)
            {
                // Parenting happens before position and rotation are set, so the world-space
                // values below land as computed, whatever the parent's transform is.
                go.transform.parent = parent.Value.transform;
            }

            go.transform.position = pos;
            go.transform.eulerAngles = rot;

            // store it

            storeObject.Value = go;

            Finish();
        }

    }
}
