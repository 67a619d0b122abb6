using RootMotion.FinalIK;
using UnityEngine;

/// <summary>
/// Keeps the avatar's hands on the club grip: just before the full-body solver runs each frame,
/// the hand effectors take the grip targets (objects under the club) at the set weights.
/// Replay fixes that move the club afterwards copy the targets onto the effectors again themselves.
/// </summary>
public class HandIK : MonoBehaviour
{
    public FullBodyBipedIK ik;
    public Transform leftHandTarget;
    public Transform rightHandTarget;

    [Range(0f, 1f)] public float positionWeight = 1f;
    [Range(0f, 1f)] public float rotationWeight = 1f;

    IKSolver.UpdateDelegate _hook;
    FullBodyBipedIK _hooked;

    void OnEnable()
    {
        if (ik == null) ik = GetComponent<FullBodyBipedIK>();
        Hook();
    }

    void OnDisable()
    {
        Unhook();
        if (ik != null)
        {
            // 꺼지면 손은 애니메이션 자세로 돌아간다
            ik.solver.leftHandEffector.positionWeight = 0f;
            ik.solver.leftHandEffector.rotationWeight = 0f;
            ik.solver.rightHandEffector.positionWeight = 0f;
            ik.solver.rightHandEffector.rotationWeight = 0f;
        }
    }

    void Update()
    {
        // ik 가 나중에 지정되거나 바뀌어도 따라간다
        if (ik != _hooked) { Unhook(); Hook(); }
    }

    void Hook()
    {
        if (ik == null) return;
        _hook = OnPreSolve;
        ik.solver.OnPreUpdate += _hook;
        _hooked = ik;
    }

    void Unhook()
    {
        if (_hooked != null && _hook != null) _hooked.solver.OnPreUpdate -= _hook;
        _hooked = null;
    }

    void OnPreSolve()
    {
        if (ik == null) return;
        if (leftHandTarget != null)
        {
            ik.solver.leftHandEffector.position = leftHandTarget.position;
            ik.solver.leftHandEffector.rotation = leftHandTarget.rotation;
            ik.solver.leftHandEffector.positionWeight = positionWeight;
            ik.solver.leftHandEffector.rotationWeight = rotationWeight;
        }
        if (rightHandTarget != null)
        {
            ik.solver.rightHandEffector.position = rightHandTarget.position;
            ik.solver.rightHandEffector.rotation = rightHandTarget.rotation;
            ik.solver.rightHandEffector.positionWeight = positionWeight;
            ik.solver.rightHandEffector.rotationWeight = rotationWeight;
        }
    }
}
