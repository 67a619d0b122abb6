// Stand-in for Final IK (RootMotion, asset-store package): BipedReferences (bone detection from a humanoid
// Animator), FullBodyBipedIK with its solver's effectors, arm chains and update hooks, and GrounderFBBIK with its
// grounding solver. Plain: no limb chain is solved; each LateUpdate the solver raises OnPreRead and OnPreUpdate, moves
// each hand/foot bone toward its effector by the effector's weights, then raises OnPostUpdate.
using System;
using UnityEngine;

namespace RootMotion
{
    [Serializable]
    public class BipedReferences
    {
        public Transform root, pelvis;
        public Transform leftThigh, leftCalf, leftFoot, rightThigh, rightCalf, rightFoot;
        public Transform leftUpperArm, leftForearm, leftHand, rightUpperArm, rightForearm, rightHand;
        public Transform head;
        public Transform[] spine = new Transform[0];
        public Transform[] eyes = new Transform[0];

        public struct AutoDetectParams
        {
            public bool legsParentInSpine;
            public bool includeEyes;

            public AutoDetectParams(bool legsParentInSpine, bool includeEyes)
            {
                this.legsParentInSpine = legsParentInSpine;
                this.includeEyes = includeEyes;
            }

            public static AutoDetectParams Default => new AutoDetectParams(false, true);
        }

        public bool isFilled =>
            root != null && pelvis != null && leftThigh != null && leftCalf != null && leftFoot != null
            && rightThigh != null && rightCalf != null && rightFoot != null && leftUpperArm != null
            && leftForearm != null && leftHand != null && rightUpperArm != null && rightForearm != null
            && rightHand != null;

        // Fills the references from the humanoid Animator under root. Returns whether every limb bone was found.
        public static bool AutoDetectReferences(ref BipedReferences references, Transform root, AutoDetectParams autoDetectParams)
        {
            if (references == null) references = new BipedReferences();
            references.root = root;
            Animator anim = root != null ? root.GetComponentInChildren<Animator>() : null;
            // Without a humanoid Animator this stub stops and returns false, whereas Final IK
            // falls back to finding the bones by their names.
            if (anim == null || !anim.isHuman) return false;
            references.pelvis = anim.GetBoneTransform(HumanBodyBones.Hips);
            references.leftThigh = anim.GetBoneTransform(HumanBodyBones.LeftUpperLeg);
            references.leftCalf = anim.GetBoneTransform(HumanBodyBones.LeftLowerLeg);
            references.leftFoot = anim.GetBoneTransform(HumanBodyBones.LeftFoot);
            references.rightThigh = anim.GetBoneTransform(HumanBodyBones.RightUpperLeg);
            references.rightCalf = anim.GetBoneTransform(HumanBodyBones.RightLowerLeg);
            references.rightFoot = anim.GetBoneTransform(HumanBodyBones.RightFoot);
            references.leftUpperArm = anim.GetBoneTransform(HumanBodyBones.LeftUpperArm);
            references.leftForearm = anim.GetBoneTransform(HumanBodyBones.LeftLowerArm);
            references.leftHand = anim.GetBoneTransform(HumanBodyBones.LeftHand);
            references.rightUpperArm = anim.GetBoneTransform(HumanBodyBones.RightUpperArm);
            references.rightForearm = anim.GetBoneTransform(HumanBodyBones.RightLowerArm);
            references.rightHand = anim.GetBoneTransform(HumanBodyBones.RightHand);
            references.head = anim.GetBoneTransform(HumanBodyBones.Head);
            var spine = new System.Collections.Generic.List<Transform>();
            foreach (var b in new[] { HumanBodyBones.Spine, HumanBodyBones.Chest, HumanBodyBones.UpperChest })
            {
                Transform t = anim.GetBoneTransform(b);
                if (t != null) spine.Add(t);
            }
            references.spine = spine.ToArray();
            if (autoDetectParams.includeEyes)
            {
                var eyes = new System.Collections.Generic.List<Transform>();
                foreach (var b in new[] { HumanBodyBones.LeftEye, HumanBodyBones.RightEye })
                {
                    Transform t = anim.GetBoneTransform(b);
                    if (t != null) eyes.Add(t);
                }
                references.eyes = eyes.ToArray();
            }
            return references.isFilled;
        }
    }
}

namespace RootMotion.FinalIK
{
    public class IKSolver
    {
        public delegate void UpdateDelegate();

        public UpdateDelegate OnPreUpdate, OnPostUpdate;

        protected virtual void OnUpdate() { }

        public void Update()
        {
            OnPreUpdate?.Invoke();
            OnUpdate();
            OnPostUpdate?.Invoke();
        }
    }

    [Serializable]
    public class IKEffector
    {
        public Transform bone;
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
        public float positionWeight;
        public float rotationWeight;
    }

    [Serializable]
    public class IKConstraintBend
    {
        public Transform bendGoal;
        public float weight;
    }

    [Serializable]
    public class FBIKChain
    {
        /// <summary>
        /// pull and bendConstraint have no effect in this stub; in Final IK, pull sets how strongly
        /// the limb drags the body and the bend goal turns the limb's bend plane.
        /// </summary>
        public float pull = 1f;
        public IKConstraintBend bendConstraint = new IKConstraintBend();
    }

    public class IKSolverFullBodyBiped : IKSolver
    {
        public Transform rootNode;
        /// <summary>
        /// iterations is never read in this stub; in Final IK it sets how many solver passes run
        /// each update.
        /// </summary>
        public int iterations = 4;
        /// <summary>
        /// The body, shoulder and thigh effectors only get their bones here, and their targets and
        /// weights are never applied; in Final IK they move the body.
        /// </summary>
        public IKEffector bodyEffector = new IKEffector();
        public IKEffector leftShoulderEffector = new IKEffector();
        public IKEffector rightShoulderEffector = new IKEffector();
        public IKEffector leftThighEffector = new IKEffector();
        public IKEffector rightThighEffector = new IKEffector();
        public IKEffector leftHandEffector = new IKEffector();
        public IKEffector rightHandEffector = new IKEffector();
        public IKEffector leftFootEffector = new IKEffector();
        public IKEffector rightFootEffector = new IKEffector();
        public FBIKChain leftArmChain = new FBIKChain();
        public FBIKChain rightArmChain = new FBIKChain();
        public FBIKChain leftLegChain = new FBIKChain();
        public FBIKChain rightLegChain = new FBIKChain();

        // Raised before the solver reads the animated pose.
        public UpdateDelegate OnPreRead;

        // The first spine bone is the root node (the bone the body effector moves).
        public static Transform DetectRootNodeBone(BipedReferences references)
        {
            if (references == null) return null;
            if (references.spine != null && references.spine.Length > 0) return references.spine[0];
            return references.pelvis;
        }

        public void SetToReferences(BipedReferences references, Transform rootNode)
        {
            this.rootNode = rootNode;
            bodyEffector.bone = references.pelvis;
            leftShoulderEffector.bone = references.leftUpperArm;
            rightShoulderEffector.bone = references.rightUpperArm;
            leftThighEffector.bone = references.leftThigh;
            rightThighEffector.bone = references.rightThigh;
            leftHandEffector.bone = references.leftHand;
            rightHandEffector.bone = references.rightHand;
            leftFootEffector.bone = references.leftFoot;
            rightFootEffector.bone = references.rightFoot;
        }

        protected override void OnUpdate()
        {
            foreach (IKEffector e in new[] { leftHandEffector, rightHandEffector, leftFootEffector, rightFootEffector })
            {
                if (e.bone == null) continue;
                if (e.positionWeight > 0f) e.bone.position = Vector3.Lerp(e.bone.position, e.position, Mathf.Clamp01(e.positionWeight));
                if (e.rotationWeight > 0f) e.bone.rotation = Quaternion.Slerp(e.bone.rotation, e.rotation, Mathf.Clamp01(e.rotationWeight));
            }
        }

        public void Read()
        {
            OnPreRead?.Invoke();
        }
    }

    public class FullBodyBipedIK : MonoBehaviour
    {
        public BipedReferences references = new BipedReferences();
        public IKSolverFullBodyBiped solver = new IKSolverFullBodyBiped();

        public void SetReferences(BipedReferences references, Transform rootBone)
        {
            this.references = references;
            solver.SetToReferences(references, rootBone);
        }

        void LateUpdate()
        {
            solver.Read();
            solver.Update();
        }
    }

    public class Grounding
    {
        public class Leg
        {
            public Transform transform;
            public Vector3 IKPosition;

            public void Reset()
            {
                if (transform != null) IKPosition = transform.position;
            }
        }

        public LayerMask layers;
        public float maxStep = 0.5f;
        public float heightOffset;
        public Leg[] legs = new Leg[0];

        // Puts every leg's IK position back on its animated foot.
        public void Reset()
        {
            foreach (var leg in legs) leg?.Reset();
        }
    }

    /// <summary>
    /// This stub component does nothing: it casts no rays and moves no foot or pelvis, while Final
    /// IK's grounder raises or lowers them to meet the ground on the chosen layers.
    /// </summary>
    public class GrounderFBBIK : MonoBehaviour
    {
        public float weight = 1f;
        public Grounding solver = new Grounding();
    }
}
