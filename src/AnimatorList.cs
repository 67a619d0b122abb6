/*
 * Exposes an Inspector-set array of SwingAnimator components for other scripts.
 */
using UnityEngine;
using TalvaTo;

public class AnimatorList : MonoBehaviour
{
    public SwingAnimator[] largeAnimators;
}
