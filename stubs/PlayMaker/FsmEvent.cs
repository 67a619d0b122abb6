// Stand-in for PlayMaker's events: HutongGames.PlayMaker.FsmEvent (one shared instance per name) and FsmEventTarget.
using System;
using System.Collections.Generic;

namespace HutongGames.PlayMaker
{
    public partial class FsmEvent
    {
        static readonly Dictionary<string, FsmEvent> s_Events = new Dictionary<string, FsmEvent>();
        public string Name { get; set; }

        public FsmEvent(string name) { Name = name ?? ""; lock (s_Events) if (!s_Events.ContainsKey(Name)) s_Events[Name] = this; }

        public static FsmEvent GetFsmEvent(string eventName)
        {
            if (eventName == null) return null;
            lock (s_Events) return s_Events.TryGetValue(eventName, out FsmEvent e) ? e : new FsmEvent(eventName);
        }

        public static FsmEvent Finished { get; } = GetFsmEvent("FINISHED");

        public override string ToString() => Name;
    }

    [Serializable]
    public partial class FsmEventTarget
    {
        public enum EventTarget { Self, GameObject, GameObjectFSM, FSMComponent, BroadcastAll, HostFSM, SubFSMs }

        public EventTarget target;
        public FsmBool excludeSelf = new FsmBool();
        public FsmOwnerDefault gameObject = new FsmOwnerDefault();
        public FsmString fsmName = new FsmString();
        public FsmBool sendToChildren = new FsmBool();
        public PlayMakerFSM fsmComponent;

        public FsmEventTarget() { }
        public FsmEventTarget(FsmEventTarget source)
        {
            if (source == null) return;
            target = source.target;
            excludeSelf = source.excludeSelf == null ? new FsmBool() : new FsmBool(source.excludeSelf);
            gameObject = new FsmOwnerDefault(source.gameObject);
            fsmName = source.fsmName == null ? new FsmString() : new FsmString(source.fsmName);
            sendToChildren = source.sendToChildren == null ? new FsmBool() : new FsmBool(source.sendToChildren);
            fsmComponent = source.fsmComponent;
        }
    }
}
