// Stand-in for PlayMaker's state machine: HutongGames.PlayMaker.Fsm, FsmState and FsmTransition (enter/update/exit, events, transitions).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace HutongGames.PlayMaker
{
    public partial class FsmTransition
    {
        public FsmEvent FsmEvent { get; set; }
        public string ToState { get; set; }
        public FsmState ToFsmState { get; set; }
        public string EventName => FsmEvent?.Name ?? "";
        public FsmTransition() { }
        public FsmTransition(FsmTransition source) { if (source != null) { FsmEvent = source.FsmEvent; ToState = source.ToState; } }
    }

    public partial class FsmState
    {
        public string Name { get; set; }
        public Fsm Fsm { get; set; }
        public FsmStateAction[] Actions { get; set; } = new FsmStateAction[0];
        public FsmTransition[] Transitions { get; set; } = new FsmTransition[0];
        public bool Active { get; internal set; }
        public bool Finished { get; internal set; }

        public FsmState(Fsm fsm) { Fsm = fsm; }
        public FsmState(FsmState source)
        {
            Name = source.Name;
            Fsm = source.Fsm;
            Transitions = source.Transitions.Select(t => new FsmTransition(t)).ToArray();
            Actions = source.Actions.Select(a => a.CloneAction()).ToArray();
        }

        // Enters the state: each action's OnEnter in order, stopping when an action has left the state.
        internal void OnEnter()
        {
            Active = true; Finished = false;
            foreach (FsmStateAction a in Actions) { a.Finished = false; a.Entered = false; }
            foreach (FsmStateAction a in Actions)
            {
                if (!a.Enabled) continue;
                Fsm.BindAction(a, this);
                a.Entered = true;
                a.OnEnter();
                if (Fsm.ActiveState != this) return;
            }
            CheckAllFinished();
        }
        internal void OnExit()
        {
            Active = false;
            foreach (FsmStateAction a in Actions) if (a.Enabled && a.Entered) a.OnExit();
        }
        internal void Each(Action<FsmStateAction> call, bool checkFinished)
        {
            foreach (FsmStateAction a in Actions)
            {
                if (!a.Enabled || a.Finished || !a.Entered) continue;
                call(a);
                if (Fsm.ActiveState != this) return;
            }
            if (checkFinished) CheckAllFinished();
        }
        void CheckAllFinished()
        {
            if (Finished || Fsm.ActiveState != this) return;
            if (Actions.All(a => !a.Enabled || a.Finished)) { Finished = true; Fsm.Event(FsmEvent.Finished); }
        }
        public override string ToString() => Name;
    }

    public partial class Fsm
    {
        /// <summary>
        /// The limit is fixed at 1000 in this stub, while PlayMaker lets each FSM override its
        /// maximum loop count in its settings.
        /// </summary>
        const int MaxLoopCount = 1000;
        readonly List<FsmState> states = new List<FsmState>();
        readonly List<FsmTransition> globalTransitions = new List<FsmTransition>();
        int loopFrame = -1, loopCount;
        bool exiting, Initialized;

        public string Name { get; set; } = "FSM";
        public MonoBehaviour Owner { get; set; }
        public GameObject GameObject => Owner != null ? Owner.gameObject : null;
        public string GameObjectName => Owner != null ? Owner.gameObject.name : "[missing Owner]";
        public FsmVariables Variables { get; set; } = new FsmVariables();
        public FsmState[] States => states.ToArray();
        public FsmTransition[] GlobalTransitions => globalTransitions.ToArray();
        public string StartState { get; set; }
        public bool RestartOnEnable { get; set; } = true;
        public FsmState ActiveState { get; private set; }
        public string ActiveStateName => ActiveState != null ? ActiveState.Name : "";
        public bool Started { get; private set; }
        public bool Active => Started && ActiveState != null && ((object)Owner == null || (Owner != null && Owner.isActiveAndEnabled));
        public bool HandleCollisionEnter { get; set; }
        public bool HandleCollisionStay { get; set; }
        public bool HandleCollisionExit { get; set; }
        public bool HandleControllerColliderHit { get; set; }

        public event Action<FsmState> StateChanged;

        public Fsm() { }
        // A copy for a cloned owner (Instantiate): states, actions, transitions and variables, no run-time state.
        public Fsm(Fsm source, MonoBehaviour owner)
        {
            Owner = owner;
            Name = source.Name; StartState = source.StartState; RestartOnEnable = source.RestartOnEnable;
            HandleCollisionEnter = source.HandleCollisionEnter; HandleCollisionStay = source.HandleCollisionStay;
            HandleCollisionExit = source.HandleCollisionExit; HandleControllerColliderHit = source.HandleControllerColliderHit;
            Variables = new FsmVariables(source.Variables);
            foreach (FsmState s in source.states) states.Add(new FsmState(s) { Fsm = this });
            globalTransitions.AddRange(source.globalTransitions.Select(t => new FsmTransition(t)));
        }

        // ---- code-facing set-up (the FSMs lived in scenes; tests and runs build them here) ----
        public FsmState AddState(string name, params FsmStateAction[] actions)
        {
            var s = new FsmState(this) { Name = name, Actions = actions ?? new FsmStateAction[0] };
            states.Add(s);
            if (string.IsNullOrEmpty(StartState)) StartState = name;
            if (Initialized) foreach (FsmStateAction a in s.Actions) InitAction(a, s);
            return s;
        }
        public FsmTransition AddTransition(string fromState, string eventName, string toState)
        {
            FsmState s = GetState(fromState) ?? throw new ArgumentException("No state " + fromState + " in " + Name);
            var t = new FsmTransition { FsmEvent = FsmEvent.GetFsmEvent(eventName), ToState = toState };
            s.Transitions = s.Transitions.Append(t).ToArray();
            return t;
        }
        public FsmTransition AddGlobalTransition(string eventName, string toState)
        {
            var t = new FsmTransition { FsmEvent = FsmEvent.GetFsmEvent(eventName), ToState = toState };
            globalTransitions.Add(t);
            return t;
        }

        public FsmState GetState(string stateName) => states.FirstOrDefault(s => s.Name == stateName);

        // ---- life cycle (driven by PlayMakerFSM) ----
        public void Init(MonoBehaviour owner)
        {
            Owner = owner;
            if (Initialized) return;
            Initialized = true;
            foreach (FsmState s in states.ToArray()) { s.Fsm = this; foreach (FsmStateAction a in s.Actions) InitAction(a, s); }
        }
        void InitAction(FsmStateAction a, FsmState s)
        {
            BindAction(a, s);
            a.Awake();
        }
        public void Start()
        {
            if (Started) return;
            Started = true;
            FsmState start = GetState(StartState) ?? states.FirstOrDefault();
            if (start != null) SwitchState(start);
        }
        public void Stop()
        {
            FsmState s = ActiveState;
            Started = false;
            if (s != null) { s.OnExit(); ActiveState = null; }
        }
        public void Update() { if (Active) ActiveState.Each(a => a.OnUpdate(), true); }
        public void LateUpdate() { if (Active) ActiveState.Each(a => a.OnLateUpdate(), true); }
        public void FixedUpdate() { if (Active) ActiveState.Each(a => a.OnFixedUpdate(), true); }
        internal void ForActiveActions(Action<FsmStateAction> call) { if (Active) ActiveState.Each(call, false); }

        // ---- events ----
        public void Event(string fsmEventName) { if (!string.IsNullOrEmpty(fsmEventName)) Event(FsmEvent.GetFsmEvent(fsmEventName)); }
        public void Event(FsmEvent fsmEvent)
        {
            if (fsmEvent == null || !Active || exiting) return;
            FsmTransition t = globalTransitions.FirstOrDefault(g => g.EventName == fsmEvent.Name)
                              ?? ActiveState.Transitions.FirstOrDefault(g => g.EventName == fsmEvent.Name);
            if (t == null) return;
            FsmState to = t.ToFsmState ?? GetState(t.ToState);
            if (to == null) { Debug.LogError($"{GameObjectName} : {Name} : Missing state: {t.ToState}"); return; }
            SwitchState(to);
        }
        public void Event(FsmEventTarget eventTarget, string fsmEventName) { if (!string.IsNullOrEmpty(fsmEventName)) Event(eventTarget, FsmEvent.GetFsmEvent(fsmEventName)); }
        public void Event(FsmEventTarget eventTarget, FsmEvent fsmEvent)
        {
            if (fsmEvent == null) return;
            if (eventTarget == null) { Event(fsmEvent); return; }
            bool excludeSelf = eventTarget.excludeSelf != null && eventTarget.excludeSelf.Value;
            switch (eventTarget.target)
            {
                case FsmEventTarget.EventTarget.Self: Event(fsmEvent); break;
                case FsmEventTarget.EventTarget.GameObject:
                    BroadcastEventToGameObject(GetOwnerDefaultTarget(eventTarget.gameObject), fsmEvent,
                        eventTarget.sendToChildren != null && eventTarget.sendToChildren.Value, excludeSelf);
                    break;
                case FsmEventTarget.EventTarget.GameObjectFSM:
                    SendEventToFsmOnGameObject(GetOwnerDefaultTarget(eventTarget.gameObject), eventTarget.fsmName?.Value, fsmEvent);
                    break;
                case FsmEventTarget.EventTarget.FSMComponent:
                    if (eventTarget.fsmComponent != null) eventTarget.fsmComponent.Fsm.Event(fsmEvent);
                    break;
                case FsmEventTarget.EventTarget.BroadcastAll: BroadcastEvent(fsmEvent, excludeSelf); break;
            }
        }
        public void BroadcastEvent(FsmEvent fsmEvent, bool excludeSelf = false)
        {
            foreach (PlayMakerFSM f in PlayMakerFSM.FsmList.ToArray())
                if (f != null && f.Fsm != null && !(excludeSelf && f.Fsm == this)) f.Fsm.Event(fsmEvent);
        }
        public void BroadcastEventToGameObject(GameObject go, FsmEvent fsmEvent, bool sendToChildren, bool excludeSelf)
        {
            if (go == null) return;
            PlayMakerFSM[] fsms = sendToChildren ? go.GetComponentsInChildren<PlayMakerFSM>() : go.GetComponents<PlayMakerFSM>();
            foreach (PlayMakerFSM f in fsms) if (f.Fsm != null && !(excludeSelf && f.Fsm == this)) f.Fsm.Event(fsmEvent);
        }
        public void SendEventToFsmOnGameObject(GameObject gameObject, string fsmName, FsmEvent fsmEvent)
        {
            if (gameObject == null) return;
            foreach (PlayMakerFSM f in gameObject.GetComponents<PlayMakerFSM>())
                if (f.FsmName == fsmName) { f.Fsm.Event(fsmEvent); return; }
        }

        public void SetState(string stateName)
        {
            FsmState s = GetState(stateName);
            if (s == null) { Debug.LogError($"{GameObjectName} : {Name} : State not found: {stateName}"); return; }
            Started = true;
            SwitchState(s);
        }

        void SwitchState(FsmState to)
        {
            if (Time.frameCount != loopFrame) { loopFrame = Time.frameCount; loopCount = 0; }
            if (++loopCount > MaxLoopCount)
            {
                Debug.LogError($"{GameObjectName} : {Name} : Loop count exceeded maximum: {MaxLoopCount} (at state {to.Name})");
                return;
            }
            FsmState from = ActiveState;
            if (from != null) { exiting = true; try { from.OnExit(); } finally { exiting = false; } }
            ActiveState = to;
            StateChanged?.Invoke(to);
            if (ActiveState == to) to.OnEnter();
        }

        public GameObject GetOwnerDefaultTarget(FsmOwnerDefault ownerDefault)
        {
            if (ownerDefault == null) return null;
            return ownerDefault.OwnerOption == OwnerDefaultOption.UseOwner ? GameObject : ownerDefault.GameObject?.Value;
        }

        // ---- action set-up: what PlayMaker's action data does on load ----
        // Public Fsm variable fields left null become None variables; named ones refer to the FSM's (or the global) variable.
        static readonly Dictionary<Type, FieldInfo[]> s_ActionFields = new Dictionary<Type, FieldInfo[]>();

        internal void BindAction(FsmStateAction a, FsmState s)
        {
            a.Fsm = this; a.State = s;
            Type type = a.GetType();
            if (!s_ActionFields.TryGetValue(type, out FieldInfo[] fields))
                s_ActionFields[type] = fields = type.GetFields(BindingFlags.Instance | BindingFlags.Public)
                    .Where(f => !f.IsInitOnly && (typeof(NamedVariable).IsAssignableFrom(f.FieldType) || f.FieldType == typeof(FsmOwnerDefault)
                                || f.FieldType == typeof(FsmEventTarget) || (f.FieldType.IsArray && typeof(NamedVariable).IsAssignableFrom(f.FieldType.GetElementType()))))
                    .ToArray();
            foreach (FieldInfo f in fields)
            {
                object v = f.GetValue(a);
                if (f.FieldType == typeof(FsmOwnerDefault))
                {
                    var od = (FsmOwnerDefault)v ?? new FsmOwnerDefault();
                    od.GameObject = (FsmGameObject)Bind(od.GameObject, typeof(FsmGameObject));
                    f.SetValue(a, od);
                }
                else if (f.FieldType == typeof(FsmEventTarget))
                {
                    var et = (FsmEventTarget)v ?? new FsmEventTarget();
                    et.excludeSelf = (FsmBool)Bind(et.excludeSelf, typeof(FsmBool));
                    et.sendToChildren = (FsmBool)Bind(et.sendToChildren, typeof(FsmBool));
                    et.fsmName = (FsmString)Bind(et.fsmName, typeof(FsmString));
                    et.gameObject ??= new FsmOwnerDefault();
                    et.gameObject.GameObject = (FsmGameObject)Bind(et.gameObject.GameObject, typeof(FsmGameObject));
                    f.SetValue(a, et);
                }
                else if (f.FieldType.IsArray)
                {
                    Type et = f.FieldType.GetElementType();
                    var arr = (Array)v ?? Array.CreateInstance(et, 0);
                    for (int i = 0; i < arr.Length; i++) arr.SetValue(Bind((NamedVariable)arr.GetValue(i), et), i);
                    f.SetValue(a, arr);
                }
                else if (!f.FieldType.IsAbstract) f.SetValue(a, Bind((NamedVariable)v, f.FieldType));
            }
        }
        NamedVariable Bind(NamedVariable v, Type type)
        {
            if (v == null)
            {
                if (type.IsAbstract) return null;
                var none = (NamedVariable)Activator.CreateInstance(type);
                none.UseVariable = true;
                return none;
            }
            if (string.IsNullOrEmpty(v.Name)) return v;
            NamedVariable found = Variables.GetVariable(v.Name, type) ?? PlayMakerGlobals.Instance.Variables.GetVariable(v.Name, type);
            return found ?? v;
        }

        public override string ToString() => Name;
    }
}
