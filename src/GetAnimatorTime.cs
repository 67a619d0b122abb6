using UnityEngine;

/// <summary>
/// Reads where the avatar's animator is on its current state, in seconds of the clip
/// (playbackTime). SwingCurve calls Update right after posing to read the top's animation time.
/// </summary>
public class GetAnimatorTime : MonoBehaviour
{
    public Animator animator;
    public int layer = 0;
    public float playbackTime;

    public void Update()
    {
        if (animator == null)
            animator = GetComponent<Animator>();
        if (animator == null)
            return;
        AnimatorStateInfo info = animator.GetCurrentAnimatorStateInfo(layer);
        playbackTime = info.normalizedTime * info.length;
    }
}
