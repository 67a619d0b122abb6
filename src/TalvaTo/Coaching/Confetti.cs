/*
 * Falling confetti drawn as one mesh of rotated quads. Burst seeds 150 pieces above the rect and
 * marks the mesh dirty. Update moves each piece by its velocity and spin, drops any that pass
 * below the floor, and asks for a rebuild every frame while pieces remain. OnPopulateMesh then
 * builds each quad from that state. The shared clock time drives the sideways sway and the flip,
 * and Burst resets it to zero. Nothing moves until Burst is called, and Update does nothing once
 * the list is empty.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace TalvaTo.Coaching
{
    /// <summary>
    /// 폭죽 — 위에서 떨어지며 좌우로 흔들리고 도는 색종이 조각들을 그리는 MaskableGraphic. 조각의 세로 폭이
    /// 시간에 따라 줄었다 늘어 뒤집히는 것처럼 보이고, 가장 얇을 때도 최소 두께는 남긴다.
    /// </summary>
    public sealed class Confetti : MaskableGraphic
    {
        readonly List<Piece>  pieces = new List<Piece>(160);
        /// <summary>
        /// The seed is fixed and the generator is never reset, so the first burst of every instance
        /// is identical and later bursts continue the same sequence.
        /// </summary>
        readonly System.Random rng   = new System.Random(930);
        float time;

        public void Burst()
        {
            pieces.Clear();
            time = 0;
            Rect r = rectTransform.rect;
            // Colours are assigned by i % 5, so each of the five colours gets exactly 30 of the
            // 150 pieces.
            Color[] colors = { CoachUi.Primary, CoachUi.Gold, CoachUi.Sky, CoachUi.Warn, CoachUi.Body };
            const int N = 150;
            for (int i = 0; i < N; i++)
            {
                Piece p;
                // x is spread across the full width, and y starts between the top edge and 45% of
                // the height above it, so pieces enter from above.
                p.p     = new Vector2(Mathf.Lerp(r.xMin, r.xMax, R()), r.yMax + R() * r.height * 0.45f);
                // Drift is −60..60 units per second sideways and 260..620 downward.
                p.v     = new Vector2(Mathf.Lerp(-60f, 60f, R()), -Mathf.Lerp(260f, 620f, R()));
                p.rot   = R() * 360f;
                p.spin  = Mathf.Lerp(-360f, 360f, R());
                p.w     = Mathf.Lerp(10f, 16f, R());
                p.h     = Mathf.Lerp(16f, 26f, R());
                p.sway  = Mathf.Lerp(12f, 36f, R());
                p.phase = R() * 6.283f;
                p.c     = colors[i % colors.Length];
                pieces.Add(p);
            }
            SetVerticesDirty();
        }

        float R() { return (float)rng.NextDouble(); }

        void Update()
        {
            if (pieces.Count == 0) return;
            // Unscaled time keeps the confetti falling even when timeScale is 0.
            float dt = Time.unscaledDeltaTime;
            time += dt;
            // The floor sits 40 units below the bottom so a piece is fully out of view before it
            // is removed.
            float floor = rectTransform.rect.yMin - 40f;

            // The loop runs backwards so RemoveAt does not skip the next element.
            for (int i = pieces.Count - 1; i >= 0; i--)
            {
                Piece p = pieces[i];
                p.p   += p.v * dt;
                p.rot += p.spin * dt;
                if (p.p.y < floor) { pieces.RemoveAt(i); continue; }
                // Piece is a struct, so the changed copy has to be written back.
                pieces[i] = p;
            }
            SetVerticesDirty();
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            foreach (Piece pp in pieces)
            {
                Piece p = pp;
                // Sway is only applied when drawing, so the stored position stays a straight fall.
                Vector2 pos = new Vector2(p.p.x + Mathf.Sin(time * 2.4f + p.phase) * p.sway, p.p.y);
                float a  = p.rot * Mathf.Deg2Rad;
                float ca = Mathf.Cos(a), sa = Mathf.Sin(a);
                Vector2 ux = new Vector2(ca, sa) * (p.w * 0.5f);
                // The half-height follows |cos| to fake a flip, and +1 keeps a minimum thickness.
                // For h = 20 it ranges from 1 to 11.
                Vector2 uy = new Vector2(-sa, ca) * (p.h * 0.5f * Mathf.Abs(Mathf.Cos(time * 5f + p.phase)) + 1f);
                int b = vh.currentVertCount;
                vh.AddVert(pos - ux - uy, p.c, Vector2.zero);
                vh.AddVert(pos - ux + uy, p.c, Vector2.zero);
                vh.AddVert(pos + ux + uy, p.c, Vector2.zero);
                vh.AddVert(pos + ux - uy, p.c, Vector2.zero);
                // The two triangles split the quad along the diagonal from corner b to corner b+2.
                vh.AddTriangle(b, b + 1, b + 2);
                vh.AddTriangle(b, b + 2, b + 3);
            }
        }

        struct Piece { public Vector2 p, v; public float rot, spin, w, h, sway, phase; public Color c; }
    }
}
