/*
 * Moves an object from its own position toward a destination object's position, dropping it onto
 * whatever surface a ray finds below each eased point. OnEnter seeds the inherited from, to and
 * result float arrays. Each OnUpdate turns resultFloats into a point, raycasts from 100 units
 * above it along the direction vector, and places the object at the hit. When finishAction is set,
 * the object is put at its end position and the action finishes on the following update.
 */
using UnityEngine;

namespace HutongGames.PlayMaker.Actions
{
    [ActionCategory(ActionCategory.Transform)]
    [Tooltip("Move a GameObject to another GameObject that use to raycast. Gameobject will tracking terrain.")]
    public class MoveWithRaycast : EaseFsmAction
    {
        [RequiredField]
        public FsmOwnerDefault objectToMove;

        [RequiredField]
        public FsmGameObject destination;

        public FsmVector3 direction;

        /// <summary>
        /// Start position kept for the reverse case.
        /// </summary>
        private FsmVector3 fromValue;

        private FsmVector3 toVector;

        private FsmVector3 fromVector;

        /// <summary>
        /// Set in the update that places the object at its end position, so the next update calls
        /// Finish and sends the finish event.
        /// </summary>
        private bool finishInNextStep;

        public override void Reset()
        {
            base.Reset();
            fromValue = null;
            toVector = null;
            finishInNextStep = false;
            fromVector = null;
            direction = null;
        }

        public override void OnEnter()
        {
            base.OnEnter();

            GameObject go = base.Fsm.GetOwnerDefaultTarget(this.objectToMove);

            fromVector = go.transform.position;
            toVector = destination.Value.transform.position;
            fromValue = fromVector;

            fromFloats = new float[3];
            fromFloats[0] = fromVector.Value.x;
            fromFloats[1] = fromVector.Value.y;
            fromFloats[2] = fromVector.Value.z;

            toFloats = new float[3];
            toFloats[0] = toVector.Value.x;
            toFloats[1] = toVector.Value.y;
            toFloats[2] = toVector.Value.z;

            // resultFloats starts at the start position, so the first snapped point is where the
            // object already stands.
            resultFloats = new float[3];
            resultFloats[0] = fromVector.Value.x;
            resultFloats[1] = fromVector.Value.y;
            resultFloats[2] = fromVector.Value.z;

            finishInNextStep = false;
        }

        public override void OnUpdate()
        {
            base.OnUpdate();
            GameObject go = base.Fsm.GetOwnerDefaultTarget(this.objectToMove);
            // Current interpolated point, read from resultFloats.
            Vector3 result = new Vector3(resultFloats[0], resultFloats[1], resultFloats[2]);

            Vector3 hitPoint = result;
            RaycastHit hit;
            Vector3 maxRaycast = hitPoint;
            // The ray starts 100 units above the point, so a surface above it can still be hit.
            // For example, a point at y = 5 casts from y = 105, up to 1000 units along direction.
            maxRaycast.y += 100.0f;

            Collider collider = go.transform.GetComponent<Collider>();
            if (collider == null)
                collider = go.transform.GetComponentInChildren<Collider>();

            // The object's own collider is switched off for the raycast so the ray cannot hit the
            // object itself. It is switched back on once the object is placed.
            if (collider != null)
                collider.enabled = false;
            if (Physics.Raycast(maxRaycast, direction.Value, out hit, 1000.0f))
            {
                hitPoint = hit.point;
            }
            // With no hit, the object stays at the unsnapped interpolated point.
            go.transform.position = hitPoint;
            if (collider != null)
                collider.enabled = true;

            if (finishInNextStep)
            {
                base.Finish();
                if (finishEvent != null)
                {
                    Fsm.Event(finishEvent);
                }
            }

            if (finishAction && !finishInNextStep)
            {
                // End position is toVector unless reverse is set and true, in which case it is the
                // start position. It is not snapped to the ground in this frame.
                go.transform.position = new Vector3(reverse.IsNone ? toVector.Value.x : ((bool)reverse.Value ? fromValue.Value.x : toVector.Value.x), reverse.IsNone ? toVector.Value.y : ((bool)reverse.Value ? fromValue.Value.y : toVector.Value.y), reverse.IsNone ? toVector.Value.z : ((bool)reverse.Value ? fromValue.Value.z : toVector.Value.z));
                finishInNextStep = true;
            }
        }
    }
}
