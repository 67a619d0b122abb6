/*
 * Per-case scratch record of avatar points projected into the figure's 2D space. ReleaseTimingAnim
 * hands one to a demo's Project each frame, appends Head to Trail, copies Wrist into Stamp once
 * per loop, and passes the record to the case view.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TalvaTo.Coaching
{
    /// <summary>
    /// 아바타를 투영한 점들을 릴리스 그림 위에 얹기 위해 모아 둔다.
    /// </summary>
    public sealed class ReleaseOverlay
    {
        public const int RING_N = 48;

        public bool Ok;
        public bool Stamped;
        public Vector2 Hands;
        public Vector2 Head;
        public Vector2 Ball;
        public Vector2 NeckC;
        public Vector2 StampHands;
        public float GroundY;
        public Vector2 GhostGrip;
        public Vector2 GhostHead;
        public Vector2 Grip;
        public float HandMiss;
        public bool Lefty;

        public readonly Vector2[] Wrist = new Vector2[RING_N];
        public readonly Vector2[] Neck = new Vector2[RING_N];
        public readonly Vector2[] Stamp = new Vector2[RING_N];
        public float GapDeg = float.NaN;
        public readonly List<Vector2> Trail = new List<Vector2>(256);
    }
}
