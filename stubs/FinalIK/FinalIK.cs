// Stand-in for Final IK (RootMotion, asset-store package): biped references found from a humanoid Animator, and a
// full-body biped IK whose solver, after the animation each frame, runs its pre-update hooks, moves each hand/foot
// bone toward its effector by the effector's weights, and runs its post-update hooks. No limb chain is solved.
using System;
using UnityEngine;

namespace RootMotion
{
    public class BipedReferences
    {
        public Transform root, pelvis, leftThigh, leftCalf, leftFoot, rightThigh, rightCalf, rightFoot;
        public Transform leftUpperArm, leftForearm, leftHand, rightUpperArm, rightForearm, rightHand, head;
        public Transform[] spine = new Transform[0];

        public struct AutoDetectParams
        {
            public bool legsParentInSpine;
            public bool includeEyes;
            public static AutoDetectParams Default => new AutoDetectParams { legsParentInSpine = false, includeEyes = true };
        }

        /// <summary>Fills the references from the humanoid Animator under root; false when none is found.</summary>
        public static bool AutoDetectReferences(ref BipedReferences references, Transform root, AutoDetectParams autoDetectParams)
        {
            if (references == null) references = new BipedReferences();
            references.root = root;
            Animator a = root != null ? root.GetComponentInChildren<Animator>() : null;
            if (a == null || !a.isHuman) return false;
            references.pelvis = a.GetBoneTransform(HumanBodyBones.Hips);
            references.leftThigh = a.GetBoneTransform(HumanBodyBones.LeftUpperLeg);
            references.leftCalf = a.GetBoneTransform(HumanBodyBones.LeftLowerLeg);
            references.leftFoot = a.GetBoneTransform(HumanBodyBones.LeftFoot);
            references.rightThigh = a.GetBoneTransform(HumanBodyBones.RightUpperLeg);
            references.rightCalf = a.GetBoneTransform(HumanBodyBones.RightLowerLeg);
            references.rightFoot = a.GetBoneTransform(HumanBodyBones.RightFoot);
            references.leftUpperArm = a.GetBoneTransform(HumanBodyBones.LeftUpperArm);
            references.leftForearm = a.GetBoneTransform(HumanBodyBones.LeftLowerArm);
            references.leftHand = a.GetBoneTransform(HumanBodyBones.LeftHand);
            references.rightUpperArm = a.GetBoneTransform(HumanBodyBones.RightUpperArm);
            references.rightForearm = a.GetBoneTransform(HumanBodyBones.RightLowerArm);
            references.rightHand = a.GetBoneTransform(HumanBodyBones.RightHand);
            references.head = a.GetBoneTransform(HumanBodyBones.Head);
            var spine = new System.Collections.Generic.List<Transform>();
            foreach (HumanBodyBones b in new[] { HumanBodyBones.Spine, HumanBodyBones.Chest, HumanBodyBones.UpperChest, HumanBodyBones.Neck })
            {
                Transform t = a.GetBoneTransform(b);
                if (t != null) spine.Add(t);
            }
            references.spine = spine.ToArray();
            return references.pelvis != null;
        }
    }
}

namespace RootMotion.FinalIK
{
    public class IKEffector
    {
        public Transform bone;
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
        public float positionWeight;
        public float rotationWeight;
    }

    public class IKConstraintBend
    {
        public Transform bendGoal;
        public float weight;
    }

    public class FBIKChain
    {
        public float pull = 1f;
        public IKConstraintBend bendConstraint = new IKConstraintBend();
    }

    public class IKSolverFullBodyBiped
    {
        public delegate void UpdateDelegate();

        public UpdateDelegate OnPreUpdate;
        public UpdateDelegate OnPostUpdate;
        public int iterations = 4;
        public Transform rootNode;
        public readonly IKEffector leftHandEffector = new IKEffector(), rightHandEffector = new IKEffector();
        public readonly IKEffector leftFootEffector = new IKEffector(), rightFootEffector = new IKEffector();
        public readonly FBIKChain leftArmChain = new FBIKChain(), rightArmChain = new FBIKChain();
        public readonly FBIKChain leftLegChain = new FBIKChain(), rightLegChain = new FBIKChain();

        /// <summary>The first spine bone (the one the body bends around), else the pelvis.</summary>
        public static Transform DetectRootNodeBone(BipedReferences references)
        {
            if (references == null) return null;
            return references.spine != null && references.spine.Length > 0 ? references.spine[0] : references.pelvis;
        }

        public void SetToReferences(BipedReferences r, Transform root)
        {
            rootNode = root;
            leftHandEffector.bone = r.leftHand; rightHandEffector.bone = r.rightHand;
            leftFootEffector.bone = r.leftFoot; rightFootEffector.bone = r.rightFoot;
        }

        public void Update()
        {
            OnPreUpdate?.Invoke();
            foreach (IKEffector e in new[] { leftHandEffector, rightHandEffector, leftFootEffector, rightFootEffector })
            {
                if (e.bone == null) continue;
                if (e.positionWeight > 0f) e.bone.position = Vector3.Lerp(e.bone.position, e.position, Mathf.Clamp01(e.positionWeight));
                if (e.rotationWeight > 0f) e.bone.rotation = Quaternion.Slerp(e.bone.rotation, e.rotation, Mathf.Clamp01(e.rotationWeight));
            }
            OnPostUpdate?.Invoke();
        }
    }

    public class FullBodyBipedIK : MonoBehaviour
    {
        public BipedReferences references = new BipedReferences();
        public IKSolverFullBodyBiped solver = new IKSolverFullBodyBiped();

        public void SetReferences(BipedReferences references, Transform rootNode)
        {
            this.references = references;
            solver.SetToReferences(references, rootNode);
        }

        void LateUpdate() { solver.Update(); }
    }
}
