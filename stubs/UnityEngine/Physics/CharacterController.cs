// Stand-in for Unity's CharacterController: an upright capsule that Move() slides along the colliders it meets,
// with isGrounded, velocity, collisionFlags, SimpleMove and the OnControllerColliderHit message.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class CharacterController : Collider
    {
        public float height { get; set; } = 2f;
        public float radius { get; set; } = 0.5f;
        public Vector3 center { get; set; }
        public float slopeLimit { get; set; } = 45f;
        public float stepOffset { get; set; } = 0.3f;
        public float skinWidth { get; set; } = 0.08f;
        public float minMoveDistance { get; set; } = 0.001f;
        public bool detectCollisions { get; set; } = true;
        public bool isGrounded { get; private set; }
        public Vector3 velocity { get; private set; }
        public CollisionFlags collisionFlags { get; private set; }
        [EngineState] float m_FallSpeed;

        internal void Segment(out Vector3 a, out Vector3 b, out float r)
        {
            Vector3 s = PhysicsGeometry.Abs(transform.lossyScale);
            r = Math.Abs(radius) * Math.Max(s.x, s.z);
            float half = Math.Max(0f, Math.Abs(height * s.y) * 0.5f - r);
            Vector3 c = transform.position + Vector3.Scale(center, transform.lossyScale);
            a = c - Vector3.up * half; b = c + Vector3.up * half;
        }
        internal override Bounds WorldBounds()
        {
            Segment(out Vector3 a, out Vector3 b, out float r);
            return PhysicsGeometry.CapsuleBounds(a, b, r);
        }
        internal override float Distance(Vector3 p, out Vector3 closest, out Vector3 normal)
        {
            Segment(out Vector3 a, out Vector3 b, out float r);
            return PhysicsGeometry.CapsuleDistance(p, a, b, r, out closest, out normal);
        }

        public bool SimpleMove(Vector3 speed)
        {
            m_FallSpeed = (isGrounded ? 0f : m_FallSpeed) + Physics.gravity.y * Time.deltaTime;
            Move(new Vector3(speed.x, m_FallSpeed, speed.z) * Time.deltaTime);
            return isGrounded;
        }

        // Collide and slide: sweep the capsule (as spheres at its ends and middle), stop at the first contact, slide along it.
        public CollisionFlags Move(Vector3 motion)
        {
            if (!IsLive) { Debug.LogError("CharacterController.Move called on inactive controller"); return CollisionFlags.None; }
            Vector3 start = transform.position;
            CollisionFlags flags = CollisionFlags.None;
            var hits = new List<ControllerColliderHit>();
            Vector3 rest = motion.magnitude < minMoveDistance ? Vector3.zero : motion;
            float cosSlope = Mathf.Cos(slopeLimit * Mathf.Deg2Rad);
            Rigidbody body = attachedRigidbody;
            // Unlike Unity's controller, this loop never steps up onto ledges by stepOffset and
            // keeps no skinWidth gap from what it touches; neither property is read here.
            for (int iter = 0; iter < 4; iter++)
            {
                float len = rest.magnitude;
                if (len < 1e-6f) break;
                Vector3 dir = rest / len;
                Segment(out Vector3 a, out Vector3 b, out float r);
                Vector3 reach = Vector3.one * (r + 1e-3f);
                List<Collider> cands = Physics.Candidates(this, body, PhysicsGeometry.Min(PhysicsGeometry.Min(a, b), PhysicsGeometry.Min(a + rest, b + rest)) - reach,
                    PhysicsGeometry.Max(PhysicsGeometry.Max(a, b), PhysicsGeometry.Max(a + rest, b + rest)) + reach);
                float best = float.PositiveInfinity; Vector3 bn = Vector3.up; Collider bc = null; Vector3 bp = Vector3.zero;
                foreach (Collider col in cands)
                {
                    if (col.isTrigger || col.gameObject == gameObject) continue;
                    foreach (Vector3 p in new[] { a, (a + b) * 0.5f, b })
                    {
                        if (!col.SweepSphere(p, dir, len, r, out float s, out Vector3 n, out bool overlap)) continue;
                        if (overlap && Vector3.Dot(dir, n) >= 0f) continue;
                        if (s < best) { best = s; bn = n; bc = col; bp = p + dir * s - n * r; }
                    }
                }
                if (bc == null) { transform.position += rest; break; }
                best = Math.Min(best, len);
                transform.position += dir * best;
                // Here slopeLimit only decides whether a contact counts as Below, and the slide
                // can still carry the capsule up a steeper slope; Unity treats slopes past the
                // limit as walls.
                flags |= bn.y >= cosSlope ? CollisionFlags.Below : bn.y < -0.7f ? CollisionFlags.Above : CollisionFlags.Sides;
                hits.Add(new ControllerColliderHit { m_Controller = this, m_Collider = bc, m_Point = bp, m_Normal = bn, m_MoveDirection = motion.normalized, m_MoveLength = motion.magnitude });
                rest = dir * (len - best);
                rest -= bn * Vector3.Dot(rest, bn);
            }
            isGrounded = (flags & CollisionFlags.Below) != 0;
            collisionFlags = flags;
            velocity = Time.deltaTime > 0f ? (transform.position - start) / Time.deltaTime : Vector3.zero;
            foreach (ControllerColliderHit h in hits) Physics.Send(gameObject, "OnControllerColliderHit", h);
            return flags;
        }
    }
}
