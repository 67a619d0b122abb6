/*
 * Scans the map's direct children once: any child tagged Green gets the GreenPhysics material on
 * its MeshCollider, and GISFlag ends true only if some child's name contains buildings.
 */
using UnityEngine;
using HutongGames.PlayMaker;

namespace HutongGames.PlayMaker.Actions
{
    [ActionCategory("Terrain")]
    public class TerrainCheck : FsmStateAction
    {
        public FsmObject GreenPhysics;

        [RequiredField]
        [UIHint(UIHint.Variable)]
        public FsmArray MeshArr;

        public FsmGameObject MapObject;

        public FsmBool GISFlag;

        public override void OnEnter()
        {
            Transform _Child;

			Transform Map = MapObject.Value.transform;

            GISFlag.Value = false;

            for (int i = 0; i < Map.childCount; i++)
            {
                _Child = Map.GetChild(i);
                
                if (_Child.CompareTag("Green"))
                {
                    // GreenPhysics must hold a PhysicsMaterial; a non-null object of another type
                    // makes the cast throw.
                    _Child.GetComponent<MeshCollider>().material = (PhysicsMaterial)GreenPhysics.Value;
                }

                // Contains is case-sensitive, so a child named Buildings does not set the flag.
                if(_Child.name.Contains("buildings")) {
                    GISFlag.Value = true;
                }

            }
            
            Finish();
        }

    }
}
