// Stand-in for PlayMaker's HutongGames.PlayMaker.FsmStateAction, the base of every action a state runs.
using System;
using System.Collections;
using System.Reflection;
using UnityEngine;

namespace HutongGames.PlayMaker
{
    public enum CollisionType { CollisionEnter, CollisionStay, CollisionExit, ControllerColliderHit }

    public abstract partial class FsmStateAction
    {
        string name;
        public string Name { get => name ?? GetType().Name; set => name = value; }
        public Fsm Fsm { get; set; }
        public FsmState State { get; set; }
        public GameObject Owner => Fsm?.GameObject;
        public bool Enabled { get; set; } = true;
        public bool Finished { get; set; }
        internal bool Entered;

        public virtual void Reset() { }
        public virtual void Awake() { }
        public virtual void OnEnter() { }
        public virtual void OnUpdate() { }
        public virtual void OnLateUpdate() { }
        public virtual void OnFixedUpdate() { }
        public virtual void OnExit() { }
        /// <summary>
        /// Only collision and character-controller callbacks exist in this stub, while PlayMaker's
        /// real FsmStateAction also has trigger and GUI callbacks such as DoTriggerEnter and OnGUI.
        /// </summary>
        public virtual void DoCollisionEnter(Collision collisionInfo) { }
        public virtual void DoCollisionStay(Collision collisionInfo) { }
        public virtual void DoCollisionExit(Collision collisionInfo) { }
        public virtual void DoControllerColliderHit(ControllerColliderHit collider) { }
        public virtual string ErrorCheck() => string.Empty;

        public void Finish() { Finished = true; }

        public Coroutine StartCoroutine(IEnumerator routine) => Fsm.Owner.StartCoroutine(routine);

        // A copy for a cloned FSM: the same settings, with its own (unbound) variable objects.
        internal FsmStateAction CloneAction()
        {
            var c = (FsmStateAction)MemberwiseClone();
            c.Finished = false; c.Entered = false;
            foreach (FieldInfo f in GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
            {
                object v = f.GetValue(this);
                if (v is NamedVariable nv) f.SetValue(c, nv.Clone());
                else if (v is FsmOwnerDefault od) f.SetValue(c, new FsmOwnerDefault(od));
                else if (v is FsmEventTarget et) f.SetValue(c, new FsmEventTarget(et));
            }
            return c;
        }
    }
}
