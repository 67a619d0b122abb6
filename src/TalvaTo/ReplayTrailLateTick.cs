using UnityEngine;

namespace TalvaTo
{
    /// <summary>
    /// Takes the swing-trail samples at the very end of the frame, after every replay fix has
    /// re-posed the club: trails ticked during the frame (<see cref="ReplaySwingTrail.Tick"/>) read
    /// the club head here. Ensure makes the one hidden holder.
    /// </summary>
    [DefaultExecutionOrder(32000)]
    public sealed class ReplayTrailLateTick : MonoBehaviour
    {
        static ReplayTrailLateTick _inst;

        public static void Ensure()
        {
            if (_inst != null) return;
            var go = new GameObject("ReplayTrailLateTick");
            DontDestroyOnLoad(go);
            go.hideFlags = HideFlags.HideInHierarchy;
            _inst = go.AddComponent<ReplayTrailLateTick>();
        }

        void LateUpdate()
        {
            ReplaySwingTrail.SampleAll();
        }
    }
}
