// Stand-in for Unity's animation runtime: Animator (parameters stored, the current state's time advancing by speed each
// frame, humanoid bones found in the hierarchy), AnimatorStateInfo, AnimatorClipInfo, RuntimeAnimatorController,
// AnimationClip, AnimationEvent, legacy Animation/AnimationState, Avatar, AvatarBuilder, HumanDescription and HumanBodyBones.
// No pose is computed. A controller's states are named after its clips (a scene's controller asset would say more).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Play and CrossFade on an Animator, and Play on a legacy Animation, find a state by clip name
    /// or hash and add the component to a static list. The first such registration subscribes one
    /// static handler to Engine.FrameEnded. From then on, each frame that handler advances every
    /// live, active and enabled animator by scaled or unscaled delta time, and steps each legacy
    /// Animation by scaled delta time. Parameters live only in per-instance dictionaries keyed by
    /// hash.
    /// </summary>
    public enum HumanBodyBones
    {
        Hips = 0, LeftUpperLeg = 1, RightUpperLeg = 2, LeftLowerLeg = 3, RightLowerLeg = 4, LeftFoot = 5, RightFoot = 6, Spine = 7, Chest = 8,
        Neck = 9, Head = 10, LeftShoulder = 11, RightShoulder = 12, LeftUpperArm = 13, RightUpperArm = 14, LeftLowerArm = 15, RightLowerArm = 16,
        LeftHand = 17, RightHand = 18, LeftToes = 19, RightToes = 20, LeftEye = 21, RightEye = 22, Jaw = 23,
        LeftThumbProximal = 24, LeftThumbIntermediate = 25, LeftThumbDistal = 26, LeftIndexProximal = 27, LeftIndexIntermediate = 28, LeftIndexDistal = 29,
        LeftMiddleProximal = 30, LeftMiddleIntermediate = 31, LeftMiddleDistal = 32, LeftRingProximal = 33, LeftRingIntermediate = 34, LeftRingDistal = 35,
        LeftLittleProximal = 36, LeftLittleIntermediate = 37, LeftLittleDistal = 38,
        RightThumbProximal = 39, RightThumbIntermediate = 40, RightThumbDistal = 41, RightIndexProximal = 42, RightIndexIntermediate = 43, RightIndexDistal = 44,
        RightMiddleProximal = 45, RightMiddleIntermediate = 46, RightMiddleDistal = 47, RightRingProximal = 48, RightRingIntermediate = 49, RightRingDistal = 50,
        RightLittleProximal = 51, RightLittleIntermediate = 52, RightLittleDistal = 53, UpperChest = 54, LastBone = 55,
    }
    public enum AnimatorCullingMode { AlwaysAnimate = 0, CullUpdateTransforms = 1, CullCompletely = 2 }
    public enum AnimatorUpdateMode { Normal = 0, AnimatePhysics = 1, UnscaledTime = 2 }
    public enum AnimatorRecorderMode { Offline = 0, Playback = 1, Record = 2 }
    public enum AvatarIKGoal { LeftFoot = 0, RightFoot = 1, LeftHand = 2, RightHand = 3 }

    public struct AnimatorStateInfo
    {
        internal int m_Name, m_Path, m_Tag; internal float m_Time, m_Length, m_Speed, m_SpeedMul; internal bool m_Loop;
        public int fullPathHash => m_Path;
        public int shortNameHash => m_Name;
        public int nameHash => m_Path;
        public int tagHash => m_Tag;
        public float normalizedTime => m_Time;
        public float length => m_Length;
        public float speed => m_Speed;
        public float speedMultiplier => m_SpeedMul;
        public bool loop => m_Loop;
        public bool IsName(string name) { int h = Animator.StringToHash(name); return h == m_Name || h == m_Path; }
        public bool IsTag(string tag) => Animator.StringToHash(tag) == m_Tag;
    }

    public struct AnimatorClipInfo
    {
        internal AnimationClip m_Clip; internal float m_Weight;
        public AnimationClip clip => m_Clip;
        public float weight => m_Weight;
    }

    public partial class RuntimeAnimatorController : Object
    {
        public RuntimeAnimatorController() { s_Loose.Add(this); }
        // Set by whoever builds the controller (a test, or code standing for a scene's asset).
        public AnimationClip[] animationClips { get; set; } = new AnimationClip[0];
    }

    public class AnimationEvent
    {
        public float time;
        public string functionName = "";
        public string stringParameter = "";
        public float floatParameter;
        public int intParameter;
        public Object objectReferenceParameter;
    }

    public sealed partial class AnimationClip : Object
    {
        readonly List<AnimationEvent> m_Events = new List<AnimationEvent>();
        float m_CurveLength;
        public AnimationClip() { s_Loose.Add(this); }
        public float length => m_CurveLength;
        public float frameRate { get; set; } = 60f;
        public WrapMode wrapMode { get; set; }
        public bool legacy { get; set; }
        public bool isLooping => wrapMode == WrapMode.Loop || wrapMode == WrapMode.PingPong;
        public bool empty => m_CurveLength <= 0f;
        public Bounds localBounds { get; set; }
        public AnimationEvent[] events { get => m_Events.ToArray(); set { m_Events.Clear(); if (value != null) m_Events.AddRange(value); } }
        public void AddEvent(AnimationEvent evt) { if (evt != null) m_Events.Add(evt); }
        // The clip is as long as its longest curve.
        public void SetCurve(string relativePath, Type type, string propertyName, AnimationCurve curve)
        {
            if (curve != null && curve.length > 0) m_CurveLength = Math.Max(m_CurveLength, curve[curve.length - 1].time);
        }
        public void ClearCurves() => m_CurveLength = 0f;
        /// <summary>
        /// Empty body: Unity poses the GameObject at the given time, but this stub changes nothing.
        /// </summary>
        public void SampleAnimation(GameObject go, float time) { }
    }

    public partial class Avatar : Object
    {
        internal readonly Dictionary<string, string> m_Bones = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        internal bool m_Human, m_Valid = true;
        internal Avatar() { s_Loose.Add(this); }
        public bool isHuman => m_Human;
        public bool isValid => m_Valid;
        public HumanDescription humanDescription { get; internal set; }
    }

    public struct HumanBone { public string humanName; public string boneName; public HumanLimit limit; }
    public struct HumanLimit { public Vector3 min, max, center; public float axisLength; public bool useDefaultValues; }
    public struct SkeletonBone { public string name; public Vector3 position; public Quaternion rotation; public Vector3 scale; }
    public struct HumanDescription
    {
        public HumanBone[] human;
        public SkeletonBone[] skeleton;
        public float upperArmTwist, lowerArmTwist, upperLegTwist, lowerLegTwist, armStretch, legStretch, feetSpacing;
        public bool hasTranslationDoF;
    }

    public static class AvatarBuilder
    {
        public static Avatar BuildHumanAvatar(GameObject go, HumanDescription humanDescription)
        {
            var a = new Avatar { m_Human = true, humanDescription = humanDescription, name = go != null ? go.name : "" };
            foreach (HumanBone b in humanDescription.human ?? new HumanBone[0])
                if (!string.IsNullOrEmpty(b.humanName)) a.m_Bones[b.humanName.Replace(" ", "")] = b.boneName;
            return a;
        }
        public static Avatar BuildGenericAvatar(GameObject go, string rootMotionTransformName) => new Avatar { name = go != null ? go.name : "" };
    }

    public partial class Animator : Behaviour
    {
        static readonly Dictionary<int, string> s_Names = new Dictionary<int, string>();
        static readonly List<Animator> s_Playing = new List<Animator>();
        static readonly List<Animation> s_Legacy = new List<Animation>();
        static bool s_Hooked;

        readonly Dictionary<int, float> m_Floats = new Dictionary<int, float>();
        readonly Dictionary<int, int> m_Ints = new Dictionary<int, int>();
        readonly Dictionary<int, bool> m_Bools = new Dictionary<int, bool>();
        readonly HashSet<int> m_Triggers = new HashSet<int>();
        readonly Dictionary<int, float> m_LayerWeights = new Dictionary<int, float>();
        [EngineState] string m_State;
        [EngineState] float m_StateTime, m_TransitionLeft;

        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public Avatar avatar { get; set; }
        public float speed { get; set; } = 1f;
        public bool applyRootMotion { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }
        public AnimatorUpdateMode updateMode { get; set; }
        public bool fireEvents { get; set; } = true;
        public bool keepAnimatorStateOnDisable { get; set; }
        public bool writeDefaultValuesOnDisable { get; set; }
        public bool logWarnings { get; set; } = true;
        public float playbackTime { get; set; } = -1f;
        public AnimatorRecorderMode recorderMode { get; private set; }
        public bool isHuman => avatar != null && avatar.isHuman;
        public bool hasBoundPlayables => false;
        public bool isInitialized => runtimeAnimatorController != null && isActiveAndEnabled;
        /// <summary>
        /// humanScale is fixed at 1 and the root motion deltas below at zero, where Unity derives
        /// them from the avatar and the evaluated animation.
        /// </summary>
        public float humanScale => 1f;
        public int layerCount => runtimeAnimatorController != null ? 1 : 0;
        public Vector3 deltaPosition => Vector3.zero;
        public Quaternion deltaRotation => Quaternion.identity;

        // Animator.StringToHash is the CRC-32 of the name.
        static readonly uint[] s_Crc = Enumerable.Range(0, 256).Select(n =>
        {
            uint c = (uint)n;
            for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            return c;
        }).ToArray();
        public static int StringToHash(string name)
        {
            name ??= "";
            uint crc = 0xFFFFFFFFu;
            foreach (byte b in System.Text.Encoding.UTF8.GetBytes(name)) crc = s_Crc[(crc ^ b) & 0xFF] ^ (crc >> 8);
            int h = (int)(crc ^ 0xFFFFFFFFu);
            s_Names[h] = name;
            return h;
        }
        static string NameOf(int hash) => s_Names.TryGetValue(hash, out string n) ? n : null;

        // ---- parameters ----
        public void SetFloat(string name, float value) => SetFloat(StringToHash(name), value);
        public void SetFloat(int id, float value) => m_Floats[id] = value;
        /// <summary>
        /// dampTime and deltaTime are ignored, so the value is set at once, whereas Unity moves the
        /// parameter toward it over dampTime.
        /// </summary>
        public void SetFloat(string name, float value, float dampTime, float deltaTime) => SetFloat(name, value);
        public float GetFloat(string name) => GetFloat(StringToHash(name));
        public float GetFloat(int id) => m_Floats.TryGetValue(id, out float v) ? v : 0f;
        public void SetInteger(string name, int value) => SetInteger(StringToHash(name), value);
        public void SetInteger(int id, int value) => m_Ints[id] = value;
        public int GetInteger(string name) => GetInteger(StringToHash(name));
        public int GetInteger(int id) => m_Ints.TryGetValue(id, out int v) ? v : 0;
        public void SetBool(string name, bool value) => SetBool(StringToHash(name), value);
        public void SetBool(int id, bool value) => m_Bools[id] = value;
        public bool GetBool(string name) => GetBool(StringToHash(name));
        public bool GetBool(int id) => m_Bools.TryGetValue(id, out bool v) && v;
        public void SetTrigger(string name) => SetTrigger(StringToHash(name));
        /// <summary>
        /// Triggers stay set until ResetTrigger or Rebind, because nothing here consumes them the
        /// way a transition does in Unity.
        /// </summary>
        public void SetTrigger(int id) => m_Triggers.Add(id);
        public void ResetTrigger(string name) => ResetTrigger(StringToHash(name));
        public void ResetTrigger(int id) => m_Triggers.Remove(id);
        public bool IsParameterControlledByCurve(string name) => false;
        public float GetLayerWeight(int layerIndex) => m_LayerWeights.TryGetValue(layerIndex, out float w) ? w : layerIndex == 0 ? 1f : 0f;
        public void SetLayerWeight(int layerIndex, float weight) => m_LayerWeights[layerIndex] = weight;
        public string GetLayerName(int layerIndex) => layerIndex == 0 ? "Base Layer" : null;
        public int GetLayerIndex(string layerName) => layerName == "Base Layer" ? 0 : -1;

        // ---- states ----
        AnimationClip ClipOf(string state) => runtimeAnimatorController?.animationClips?.FirstOrDefault(c => c != null && c.name == state);
        string CurrentState => m_State ?? runtimeAnimatorController?.animationClips?.FirstOrDefault(c => c != null)?.name;
        public bool HasState(int layerIndex, int stateID) => runtimeAnimatorController?.animationClips?.Any(c => c != null && (StringToHash(c.name) == stateID || StringToHash("Base Layer." + c.name) == stateID)) == true;
        string StateFromHash(int hash)
        {
            AnimationClip c = runtimeAnimatorController?.animationClips?.FirstOrDefault(x => x != null && (StringToHash(x.name) == hash || StringToHash("Base Layer." + x.name) == hash));
            if (c != null) return c.name;
            string n = NameOf(hash);
            return n != null && n.StartsWith("Base Layer.") ? n.Substring("Base Layer.".Length) : n;
        }
        public void Play(string stateName) => Play(stateName, -1, float.NegativeInfinity);
        public void Play(string stateName, int layer) => Play(stateName, layer, float.NegativeInfinity);
        public void Play(string stateName, int layer, float normalizedTime)
        {
            if (stateName != null && stateName.StartsWith("Base Layer.")) stateName = stateName.Substring("Base Layer.".Length);
            Enter(stateName, normalizedTime, 0f);
        }
        public void Play(int stateNameHash) => Play(stateNameHash, -1, float.NegativeInfinity);
        public void Play(int stateNameHash, int layer) => Play(stateNameHash, layer, float.NegativeInfinity);
        public void Play(int stateNameHash, int layer, float normalizedTime) => Enter(StateFromHash(stateNameHash), normalizedTime, 0f);
        public void CrossFade(string stateName, float normalizedTransitionDuration) => CrossFade(stateName, normalizedTransitionDuration, -1, float.NegativeInfinity);
        public void CrossFade(string stateName, float normalizedTransitionDuration, int layer) => CrossFade(stateName, normalizedTransitionDuration, layer, float.NegativeInfinity);
        public void CrossFade(string stateName, float normalizedTransitionDuration, int layer, float normalizedTimeOffset)
        {
            float len = ClipOf(stateName)?.length ?? 1f;
            Enter(stateName, normalizedTimeOffset, normalizedTransitionDuration * (len > 0f ? len : 1f));
        }
        public void CrossFade(int stateHashName, float normalizedTransitionDuration, int layer = -1, float normalizedTimeOffset = float.NegativeInfinity)
            => CrossFade(StateFromHash(stateHashName), normalizedTransitionDuration, layer, normalizedTimeOffset);
        void Enter(string state, float normalizedTime, float transition)
        {
            if (state == null) { if (logWarnings) Debug.LogWarning("Animator.Play: state could not be found"); return; }
            bool same = state == m_State;
            m_State = state;
            float len = StateLength;
            if (!float.IsNegativeInfinity(normalizedTime)) m_StateTime = normalizedTime * len;
            else if (!same) m_StateTime = 0f;
            m_TransitionLeft = transition;
            Hook();
        }
        float StateLength { get { float l = ClipOf(CurrentState)?.length ?? 0f; return l > 0f ? l : 1f; } }

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            string s = CurrentState;
            if (s == null) return default;
            AnimationClip c = ClipOf(s);
            float len = StateLength;
            return new AnimatorStateInfo
            {
                m_Name = StringToHash(s), m_Path = StringToHash("Base Layer." + s), m_Time = m_StateTime / len, m_Length = len,
                m_Speed = 1f, m_SpeedMul = 1f, m_Loop = c != null && c.isLooping,
            };
        }
        /// <summary>
        /// Always returns default, even while IsInTransition is true, whereas Unity reports the
        /// destination state during a transition.
        /// </summary>
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) => default;
        public AnimatorClipInfo[] GetCurrentAnimatorClipInfo(int layerIndex)
        {
            AnimationClip c = ClipOf(CurrentState);
            return c == null ? new AnimatorClipInfo[0] : new[] { new AnimatorClipInfo { m_Clip = c, m_Weight = 1f } };
        }
        public int GetCurrentAnimatorClipInfoCount(int layerIndex) => GetCurrentAnimatorClipInfo(layerIndex).Length;
        public bool IsInTransition(int layerIndex) => m_TransitionLeft > 0f;

        public void Update(float deltaTime)
        {
            if (runtimeAnimatorController == null) return;
            float dt = deltaTime * speed;
            m_StateTime += dt;
            if (m_TransitionLeft > 0f) m_TransitionLeft = Math.Max(0f, m_TransitionLeft - Math.Abs(dt));
        }
        public void Rebind() { m_State = null; m_StateTime = 0f; m_TransitionLeft = 0f; m_Floats.Clear(); m_Ints.Clear(); m_Bools.Clear(); m_Triggers.Clear(); }
        public void StartPlayback() => recorderMode = AnimatorRecorderMode.Playback;
        public void StopPlayback() => recorderMode = AnimatorRecorderMode.Offline;
        public void StartRecording(int frameCount) => recorderMode = AnimatorRecorderMode.Record;
        public void StopRecording() => recorderMode = AnimatorRecorderMode.Offline;
        /// <summary>
        /// The IK and look-at setters have empty bodies, so goals and weights are dropped, whereas
        /// Unity applies them during the IK pass.
        /// </summary>
        public void SetIKPosition(AvatarIKGoal goal, Vector3 goalPosition) { }
        public void SetIKPositionWeight(AvatarIKGoal goal, float value) { }
        public void SetIKRotation(AvatarIKGoal goal, Quaternion goalRotation) { }
        public void SetIKRotationWeight(AvatarIKGoal goal, float value) { }
        public void SetLookAtPosition(Vector3 lookAtPosition) { }
        public void SetLookAtWeight(float weight) { }

        // ---- the frame hook: every enabled animator advances by Time.deltaTime ----
        void Hook()
        {
            if (!s_Playing.Contains(this)) s_Playing.Add(this);
            HookFrame();
        }
        internal override void OnEnabledByEngine() { if (!s_Playing.Contains(this)) s_Playing.Add(this); HookFrame(); }
        internal static void HookFrame()
        {
            if (s_Hooked) return;
            s_Hooked = true;
            Engine.FrameEnded += Advance;
        }
        internal static void AddLegacy(Animation a) { if (!s_Legacy.Contains(a)) s_Legacy.Add(a); HookFrame(); }
        static void Advance()
        {
            s_Playing.RemoveAll(a => !IsAlive(a));
            foreach (Animator a in s_Playing.ToArray())
                if (a.isActiveAndEnabled && (a.updateMode != AnimatorUpdateMode.UnscaledTime)) a.Update(Time.deltaTime);
                else if (a.isActiveAndEnabled) a.Update(Time.unscaledDeltaTime);
            s_Legacy.RemoveAll(a => !IsAlive(a));
            foreach (Animation a in s_Legacy.ToArray()) if (a.isActiveAndEnabled) a.Step(Time.deltaTime);
        }

        // ---- humanoid bones ----
        public Transform GetBoneTransform(HumanBodyBones humanBoneId)
        {
            if (!isHuman || humanBoneId < 0 || humanBoneId >= HumanBodyBones.LastBone) return null;
            string key = humanBoneId.ToString();
            if (avatar.m_Bones.Count > 0)
                return avatar.m_Bones.TryGetValue(key, out string bone) && !string.IsNullOrEmpty(bone) ? Find(transform, n => n == bone) : null;
            // When the avatar holds no bone mapping, this stub searches the hierarchy
            // breadth-first by normalized name and aliases, whereas Unity resolves bones through
            // the avatar alone.
            foreach (string alias in Aliases(humanBoneId))
            {
                string a = Norm(alias);
                Transform t = Find(transform, n => { string m = Norm(n); int c = m.LastIndexOf(':'); return m == a || (c >= 0 && m.Substring(c + 1) == a); });
                if (t != null) return t;
            }
            return null;
        }
        static string Norm(string s) => s.Replace(" ", "").Replace("_", "").ToLowerInvariant();
        static Transform Find(Transform t, Func<string, bool> match)
        {
            var queue = new Queue<Transform>();
            queue.Enqueue(t);
            while (queue.Count > 0)
            {
                Transform c = queue.Dequeue();
                if (match(c.name)) return c;
                for (int i = 0; i < c.childCount; i++) queue.Enqueue(c.GetChild(i));
            }
            return null;
        }
        // Unity's own bone name first, then the names common rigs (Mixamo, UMA) give it.
        static IEnumerable<string> Aliases(HumanBodyBones b)
        {
            string n = b.ToString();
            yield return n;
            switch (b)
            {
                case HumanBodyBones.LeftUpperLeg: case HumanBodyBones.RightUpperLeg: yield return n.Replace("UpperLeg", "UpLeg"); break;
                case HumanBodyBones.LeftLowerLeg: case HumanBodyBones.RightLowerLeg: yield return n.Replace("LowerLeg", "Leg"); break;
                case HumanBodyBones.LeftUpperArm: case HumanBodyBones.RightUpperArm: yield return n.Replace("UpperArm", "Arm"); break;
                case HumanBodyBones.LeftLowerArm: case HumanBodyBones.RightLowerArm: yield return n.Replace("LowerArm", "ForeArm"); break;
                case HumanBodyBones.LeftToes: case HumanBodyBones.RightToes: yield return n.Replace("Toes", "ToeBase"); break;
                case HumanBodyBones.Chest: yield return "Spine1"; break;
                case HumanBodyBones.UpperChest: yield return "Spine2"; break;
                case HumanBodyBones.Spine: yield return "LowerBack"; break;
            }
        }
    }

    public enum PlayMode { StopSameLayer = 0, StopAll = 4 }
    public enum QueueMode { CompleteOthers = 0, PlayNow = 2 }
    public enum AnimationBlendMode { Blend = 0, Additive = 1 }

    public sealed class AnimationState
    {
        internal bool m_Playing;
        public AnimationClip clip { get; internal set; }
        public string name { get; set; }
        public bool enabled { get => m_Playing; set => m_Playing = value; }
        public float weight { get; set; } = 1f;
        public WrapMode wrapMode { get; set; }
        public float time { get; set; }
        public float speed { get; set; } = 1f;
        public float length => clip != null ? clip.length : 0f;
        public float normalizedTime { get => length > 0f ? time / length : 0f; set => time = value * length; }
        public float normalizedSpeed { get => length > 0f ? speed / length : 0f; set => speed = value * length; }
        public int layer { get; set; }
        public AnimationBlendMode blendMode { get; set; }
    }

    // Legacy Animation: each playing state's time advances by its speed each frame; a Once/Default state stops at its end.
    public sealed partial class Animation : Behaviour, IEnumerable
    {
        readonly List<AnimationState> m_States = new List<AnimationState>();
        public AnimationClip clip { get; set; }
        public bool playAutomatically { get; set; } = true;
        public WrapMode wrapMode { get; set; }
        public bool animatePhysics { get; set; }
        public AnimatorCullingMode cullingType { get; set; }
        public Bounds localBounds { get; set; }

        List<AnimationState> States
        {
            get
            {
                if (clip != null && !m_States.Any(s => s.clip == clip)) m_States.Insert(0, new AnimationState { clip = clip, name = clip.name, wrapMode = wrapMode });
                return m_States;
            }
        }
        public AnimationState this[string name] => States.FirstOrDefault(s => s.name == name);
        public IEnumerator GetEnumerator() => States.ToList().GetEnumerator();
        public bool isPlaying => States.Any(s => s.m_Playing);
        public bool IsPlaying(string name) => this[name]?.m_Playing == true;
        public bool Play() => Play(PlayMode.StopSameLayer);
        public bool Play(PlayMode mode) => clip != null && Play(clip.name, mode);
        public bool Play(string animation) => Play(animation, PlayMode.StopSameLayer);
        public bool Play(string animation, PlayMode mode)
        {
            AnimationState st = this[animation];
            if (st == null) { Debug.LogWarning($"The animation state {animation} could not be played because it couldn't be found!"); return false; }
            foreach (AnimationState s in States) if (s != st && (mode == PlayMode.StopAll || s.layer == st.layer)) { s.m_Playing = false; s.time = 0f; }
            st.m_Playing = true;
            Animator.AddLegacy(this);
            return true;
        }
        public void CrossFade(string animation) => Play(animation);
        /// <summary>
        /// fadeLength is ignored and the state starts at once with no blend, whereas Unity fades
        /// the weights over fadeLength.
        /// </summary>
        public void CrossFade(string animation, float fadeLength) => Play(animation);
        public void CrossFade(string animation, float fadeLength, PlayMode mode) => Play(animation, mode);
        public void Stop() { foreach (AnimationState s in States) { s.m_Playing = false; s.time = 0f; } }
        public void Stop(string name) { AnimationState s = this[name]; if (s != null) { s.m_Playing = false; s.time = 0f; } }
        /// <summary>
        /// Empty body, unlike Unity, which samples the playing states onto the object.
        /// </summary>
        public void Sample() { }

        internal void Step(float dt)
        {
            foreach (AnimationState s in States)
            {
                if (!s.m_Playing) continue;
                s.time += dt * s.speed;
                WrapMode w = s.wrapMode != WrapMode.Default ? s.wrapMode : wrapMode;
                if (s.length > 0f && s.time >= s.length && (w == WrapMode.Once || w == WrapMode.Default)) { s.m_Playing = false; s.time = 0f; }
            }
        }
        internal override void OnEnabledByEngine() { if (playAutomatically && clip != null && !isPlaying) Play(); }
    }
}
