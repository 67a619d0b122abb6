// Stand-in for Unity's LODGroup and LOD: the levels and their renderers are kept; size is the group's world size,
// recomputed from its renderers' bounds (nothing is drawn, so no level is ever chosen).
using System.Linq;

namespace UnityEngine
{
    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public float fadeTransitionWidth;
        public Renderer[] renderers;
        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
            this.fadeTransitionWidth = 0f;
            this.renderers = renderers ?? new Renderer[0];
        }
    }

    public partial class LODGroup : Component
    {
        LOD[] m_Lods = new LOD[0];
        public float size { get; set; } = 1f;
        public int lodCount => m_Lods.Length;
        public bool enabled { get; set; } = true;
        public LOD[] GetLODs() => m_Lods.Select(l => new LOD(l.screenRelativeTransitionHeight, l.renderers?.ToArray()) { fadeTransitionWidth = l.fadeTransitionWidth }).ToArray();
        public void SetLODs(LOD[] lods) => m_Lods = (lods ?? new LOD[0]).Select(l => new LOD(l.screenRelativeTransitionHeight, l.renderers?.ToArray()) { fadeTransitionWidth = l.fadeTransitionWidth }).ToArray();
        public void RecalculateBounds()
        {
            Renderer[] all = m_Lods.Where(l => l.renderers != null).SelectMany(l => l.renderers).Where(r => r != null).ToArray();
            if (all.Length == 0) return;
            Vector3 lo = all[0].bounds.min, hi = all[0].bounds.max;
            foreach (Renderer r in all)
            {
                Vector3 a = r.bounds.min, c = r.bounds.max;
                lo = new Vector3(Mathf.Min(lo.x, a.x), Mathf.Min(lo.y, a.y), Mathf.Min(lo.z, a.z));
                hi = new Vector3(Mathf.Max(hi.x, c.x), Mathf.Max(hi.y, c.y), Mathf.Max(hi.z, c.z));
            }
            Vector3 s = hi - lo;
            // This is the world-space extent of the renderers' bounds; Unity keeps size in the
            // group's local space, so the two differ under a scaled or rotated transform.
            size = Mathf.Max(s.x, Mathf.Max(s.y, s.z));
        }
    }
}
