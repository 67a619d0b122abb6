// Stand-in for Unity's Rigidbody: each physics step integrates forces, gravity and damping, sweeps the body's sphere against the
// colliders, stops at the contact and bounces/rubs by the combined PhysicsMaterial, sleeps when at rest, and raises the
// OnCollision*/OnTrigger* messages. One body against static shapes; no stacking solver.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public partial class Rigidbody : Component
    {
        internal static readonly List<Rigidbody> s_All = new List<Rigidbody>();
        public Rigidbody() { s_All.Add(this); Physics.Hook(); }

        Vector3 m_Velocity, m_AngularVelocity;
        float m_Mass = 1f;
        [EngineState] Vector3 m_Accel, m_DeltaV, m_AngAccel, m_DeltaW;
        [EngineState] bool m_Sleeping;
        [EngineState] float m_LowEnergy;
        [EngineState] Vector3? m_MovePos;
        [EngineState] Quaternion? m_MoveRot;
        [EngineState] Vector3? m_LastPos;
        [EngineState] Dictionary<Collider, Collision> m_Touching = new Dictionary<Collider, Collision>();
        [EngineState] HashSet<Collider> m_Triggers = new HashSet<Collider>();

        public float mass { get => m_Mass; set => m_Mass = Math.Max(1e-7f, value); }
        public float linearDamping { get; set; }
        public float angularDamping { get; set; } = 0.05f;
        public float drag { get => linearDamping; set => linearDamping = value; }
        public float angularDrag { get => angularDamping; set => angularDamping = value; }
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        public bool detectCollisions { get; set; } = true;
        public RigidbodyConstraints constraints { get; set; }
        /// <summary>
        /// Stored but never read by Simulate, unlike Unity, where Interpolate and Extrapolate
        /// smooth the rendered transform between physics steps.
        /// </summary>
        public RigidbodyInterpolation interpolation { get; set; }
        /// <summary>
        /// Only stored: Simulate always sweeps the body's sphere along its motion whatever the
        /// mode, whereas Unity's Discrete mode tests for contacts at the new pose of each step.
        /// </summary>
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public float maxAngularVelocity { get; set; } = Physics.defaultMaxAngularSpeed;
        public float maxDepenetrationVelocity { get; set; } = Physics.defaultMaxDepenetrationVelocity;
        public float sleepThreshold { get; set; } = Physics.sleepThreshold;
        /// <summary>
        /// Defaults to zero and is never derived from the colliders, unlike Unity, which computes
        /// it from the attached colliders until it is set; Simulate and AddTorque do not read it,
        /// and the body turns about its transform position.
        /// </summary>
        public Vector3 centerOfMass { get; set; }
        public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);

        public Vector3 linearVelocity { get => m_Velocity; set { m_Velocity = value; if (value != Vector3.zero) WakeUp(); } }
        public Vector3 velocity { get => linearVelocity; set => linearVelocity = value; }
        public Vector3 angularVelocity { get => m_AngularVelocity; set { m_AngularVelocity = value; if (value != Vector3.zero) WakeUp(); } }
        /// <summary>
        /// Writes the transform at once, unlike Unity, where setting Rigidbody.position moves the
        /// body and the transform follows after the next physics step.
        /// </summary>
        public Vector3 position { get => transform.position; set { transform.position = value; WakeUp(); } }
        public Quaternion rotation { get => transform.rotation; set { transform.rotation = value; WakeUp(); } }

        /// <summary>
        /// The stored pose is applied as a jump at the start of the next Simulate, with no sweep
        /// and no velocity derived from it, unlike Unity, which moves a kinematic body there over
        /// the step so that dynamic bodies in its way are pushed.
        /// </summary>
        public void MovePosition(Vector3 position) { m_MovePos = position; WakeUp(); }
        public void MoveRotation(Quaternion rot) { m_MoveRot = rot; WakeUp(); }
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            switch (mode)
            {
                case ForceMode.Force: m_Accel += force / m_Mass; break;
                case ForceMode.Acceleration: m_Accel += force; break;
                case ForceMode.Impulse: m_DeltaV += force / m_Mass; break;
                default: m_DeltaV += force; break;
            }
            WakeUp();
        }
        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
        {
            float inertia = Inertia();
            switch (mode)
            {
                case ForceMode.Force: m_AngAccel += torque / inertia; break;
                case ForceMode.Acceleration: m_AngAccel += torque; break;
                case ForceMode.Impulse: m_DeltaW += torque / inertia; break;
                default: m_DeltaW += torque; break;
            }
            WakeUp();
        }
        public void Sleep() { m_Sleeping = true; m_Velocity = m_AngularVelocity = Vector3.zero; m_Accel = m_DeltaV = m_AngAccel = m_DeltaW = Vector3.zero; }
        public void WakeUp() { m_Sleeping = false; m_LowEnergy = 0f; }
        public bool IsSleeping() => m_Sleeping;

        // ---- shape: the body's sphere (a SphereCollider, else a sphere inside its first collider) ----
        Collider Shape(out Vector3 center, out float radius)
        {
            Collider own = null;
            // A single collider stands for the whole body, unlike Unity, where every collider on
            // the body and its children forms one compound shape.
            foreach (Collider c in gameObject.GetComponentsInChildren<Collider>())
                if (c.IsLive && c.attachedRigidbody == this && (own == null || (c is SphereCollider && !(own is SphereCollider)))) own = c;
            center = transform.position; radius = 0f;
            switch (own)
            {
                case null: break;
                case SphereCollider s: center = s.WorldCenter; radius = s.WorldRadius; break;
                case CapsuleCollider cap: cap.Segment(out Vector3 a, out Vector3 b, out radius); center = (a + b) * 0.5f; break;
                // Boxes, meshes and other shapes collide as a sphere whose radius is the smallest
                // half-extent of their world bounds, and a capsule as a sphere of its radius at
                // its middle, so corners and capsule ends do not collide, unlike Unity, which uses
                // the exact shape.
                default: Bounds bb = own.WorldBounds(); center = bb.center; radius = Math.Min(bb.extents.x, Math.Min(bb.extents.y, bb.extents.z)); break;
            }
            return own;
        }
        // Mass-normalised moment of inertia of the body's shape (solid sphere 2/5 r^2, else the box of its bounds).
        float InertiaPerMass(Collider own, float radius)
        {
            // One scalar serves every axis, unlike Unity, which uses a per-axis inertia tensor
            // computed from the colliders.
            if (own is SphereCollider || own is CapsuleCollider) return Math.Max(1e-6f, 0.4f * radius * radius);
            if (own == null) return 1f;
            Vector3 s = own.WorldBounds().size;
            return Math.Max(1e-6f, (s.x * s.x + s.y * s.y + s.z * s.z) / 18f);
        }
        float Inertia() { Collider own = Shape(out _, out float r); return m_Mass * InertiaPerMass(own, r); }

        void Constrain(ref Vector3 v, ref Vector3 w)
        {
            RigidbodyConstraints c = constraints;
            if (c == RigidbodyConstraints.None) return;
            if ((c & RigidbodyConstraints.FreezePositionX) != 0) v.x = 0f;
            if ((c & RigidbodyConstraints.FreezePositionY) != 0) v.y = 0f;
            if ((c & RigidbodyConstraints.FreezePositionZ) != 0) v.z = 0f;
            if ((c & RigidbodyConstraints.FreezeRotationX) != 0) w.x = 0f;
            if ((c & RigidbodyConstraints.FreezeRotationY) != 0) w.y = 0f;
            if ((c & RigidbodyConstraints.FreezeRotationZ) != 0) w.z = 0f;
        }

        // Contact response: restitution above Physics.bounceThreshold, then Coulomb friction at the contact point of a sphere
        // (a sliding ball is brought towards rolling, as PhysX does). Returns the normal impulse per unit mass.
        float Resolve(ref Vector3 v, ref Vector3 w, Vector3 n, Collider own, Collider other, float r, float inertia, Vector3 otherVel)
        {
            Vector3 rel = v - otherVel;
            float vn = Vector3.Dot(rel, n);
            if (vn >= 0f) return 0f;
            PhysicsMaterial a = own.EffectiveMaterial, b = other.EffectiveMaterial;
            float e = PhysicsMaterial.Combine(a.bounciness, b.bounciness, a.bounceCombine, b.bounceCombine);
            float jn = -vn * (1f + (-vn > Physics.bounceThreshold ? e : 0f));
            v += n * jn;
            bool spin = r > 0f && (constraints & RigidbodyConstraints.FreezeRotation) == 0;
            Vector3 rc = -n * r;
            Vector3 u = v - otherVel + (spin ? Vector3.Cross(w, rc) : Vector3.zero);
            u -= n * Vector3.Dot(u, n);
            float ul = u.magnitude;
            if (ul > 1e-6f)
            {
                float k = spin ? 1f + r * r / inertia : 1f;
                float need = ul / k;
                float mu = need * k < 0.01f ? PhysicsMaterial.Combine(a.staticFriction, b.staticFriction, a.frictionCombine, b.frictionCombine)
                                            : PhysicsMaterial.Combine(a.dynamicFriction, b.dynamicFriction, a.frictionCombine, b.frictionCombine);
                Vector3 j = -u / ul * Math.Min(need, mu * jn);
                v += j;
                if (spin) w += Vector3.Cross(rc, j) / inertia;
            }
            return jn;
        }

        static Vector3 VelocityOf(Collider c) { Rigidbody rb = c.attachedRigidbody; return rb != null && !rb.isKinematic ? rb.m_Velocity : Vector3.zero; }

        internal void Simulate(float dt)
        {
            Transform tr = transform;
            if (m_MovePos.HasValue) { tr.position = m_MovePos.Value; m_MovePos = null; }
            if (m_MoveRot.HasValue) { tr.rotation = m_MoveRot.Value; m_MoveRot = null; }
            if (m_Sleeping && m_LastPos.HasValue && tr.position != m_LastPos.Value) WakeUp();   // moved by its transform
            m_LastPos = tr.position;
            Collider own = Shape(out Vector3 c0, out float r);
            Vector3 offset = tr.position - c0;

            if (isKinematic) { Overlaps(own, c0, c0, r); return; }
            if (m_Sleeping)
            {
                if (m_Touching.Keys.All(c => c.IsLive)) return;
                WakeUp();
            }

            float inertia = InertiaPerMass(own, r);
            Vector3 v = m_Velocity + (m_Accel + (useGravity ? Physics.gravity : Vector3.zero)) * dt + m_DeltaV;
            Vector3 w = m_AngularVelocity + m_AngAccel * dt + m_DeltaW;
            m_Accel = m_DeltaV = m_AngAccel = m_DeltaW = Vector3.zero;
            v *= 1f / (1f + linearDamping * dt);
            w *= 1f / (1f + angularDamping * dt);
            if (w.magnitude > maxAngularVelocity) w = w.normalized * maxAngularVelocity;
            Constrain(ref v, ref w);
            Vector3 vIn = v;

            var touching = new Dictionary<Collider, Collision>();
            Vector3 c = c0;
            bool solid = own != null && detectCollisions && !own.isTrigger;
            List<Collider> cands = null;
            if (own != null && detectCollisions)
            {
                float reach = r + 2f * Physics.defaultContactOffset + 1e-3f;
                Vector3 end = c0 + v * dt;
                cands = Physics.Candidates(own, this, PhysicsGeometry.Min(c0, end) - Vector3.one * reach, PhysicsGeometry.Max(c0, end) + Vector3.one * reach);
            }
            if (solid)
            {
                float remaining = dt;
                bool stuck = false;
                for (int iter = 0; iter < 4 && remaining > 0f; iter++)
                {
                    Vector3 D = v * remaining;
                    float len = D.magnitude;
                    if (len < 1e-9f) break;
                    Vector3 dir = D / len;
                    float best = float.PositiveInfinity; Vector3 bn = Vector3.up; Collider bc = null;
                    foreach (Collider col in cands)
                    {
                        if (col.isTrigger || !col.SweepSphere(c, dir, len, r, out float s, out Vector3 n, out bool overlap)) continue;
                        if (overlap && Vector3.Dot(dir, n) >= 0f) continue;
                        if (s < best) { best = s; bn = n; bc = col; }
                    }
                    // A second contact at the very start (rolling into a curved surface) moves on; the push-out below keeps it on top.
                    if (bc == null || (stuck && best <= 1e-5f)) { c += D; break; }
                    stuck = best <= 1e-5f;
                    best = Math.Min(best, len);
                    c += dir * best;
                    remaining *= 1f - best / len;
                    float jn = Resolve(ref v, ref w, bn, own, bc, r, inertia, VelocityOf(bc));
                    Constrain(ref v, ref w);
                    Collision hit = Contact(touching, bc, own, c, bn, r);
                    hit.m_Impulse += bn * (jn * m_Mass);
                }
                // Push out of anything still overlapped (shapes that moved into the body, rounding).
                for (int pass = 0; pass < 2; pass++)
                    foreach (Collider col in cands)
                    {
                        if (col.isTrigger) continue;
                        float d = col.Distance(c, out _, out Vector3 n) - r;
                        if (float.IsInfinity(d) || d >= -PhysicsGeometry.Eps) continue;
                        c += n * Math.Min(-d, Math.Max(maxDepenetrationVelocity * dt, 1e-3f));
                        float vn = Vector3.Dot(v - VelocityOf(col), n);
                        if (vn < 0f) v -= n * vn;
                    }
                foreach (Collider col in cands)
                {
                    if (col.isTrigger) continue;
                    float d = col.Distance(c, out _, out Vector3 n) - r;
                    if (d <= own.contactOffset + col.contactOffset) Contact(touching, col, own, c, n, r).m_Contacts[0].m_Separation = d;
                }
            }
            else c += v * dt;

            Vector3 newPos = c + offset;
            if (newPos != tr.position) tr.position = newPos;
            float wm = w.magnitude;
            if (wm > 1e-9f) tr.rotation = Quaternion.AngleAxis(wm * dt * Mathf.Rad2Deg, w / wm) * tr.rotation;
            m_LastPos = tr.position;
            m_Velocity = v; m_AngularVelocity = w;

            if (own != null && detectCollisions) Overlaps(own, c0, c, r, cands);
            foreach (KeyValuePair<Collider, Collision> kv in touching) kv.Value.m_RelativeVelocity = VelocityOf(kv.Key) - vIn;
            Report(own, touching);

            float energy = 0.5f * (v.sqrMagnitude + inertia * w.sqrMagnitude);
            if (energy < sleepThreshold) { m_LowEnergy += dt; if (m_LowEnergy >= 0.4f - 1e-4f) Sleep(); }
            else m_LowEnergy = 0f;
        }

        Collision Contact(Dictionary<Collider, Collision> touching, Collider other, Collider own, Vector3 center, Vector3 n, float r)
        {
            if (!touching.TryGetValue(other, out Collision col))
            {
                col = new Collision { m_Body = other.attachedRigidbody, m_Collider = other };
                // One ContactPoint per collider, overwritten by each later contact in the step,
                // unlike Unity, which can report several points for one collision, such as a box's
                // corners resting on a plane.
                col.m_Contacts = new[] { new ContactPoint { m_This = own, m_Other = other } };
                touching[other] = col;
            }
            col.m_Contacts[0].m_Point = center - n * r;
            col.m_Contacts[0].m_Normal = n;
            return col;
        }

        // Trigger overlaps along the path c0 -> c1 (a trigger crossed within the step counts as entered).
        void Overlaps(Collider own, Vector3 c0, Vector3 c1, float r, List<Collider> cands = null)
        {
            if (own == null || !detectCollisions) { m_Triggers.Clear(); return; }
            if (cands == null)
            {
                float reach = r + 1e-3f;
                cands = Physics.Candidates(own, this, PhysicsGeometry.Min(c0, c1) - Vector3.one * reach, PhysicsGeometry.Max(c0, c1) + Vector3.one * reach);
            }
            var now = new HashSet<Collider>();
            Vector3 path = c1 - c0;
            float len = path.magnitude;
            foreach (Collider col in cands)
            {
                if (!col.isTrigger && !own.isTrigger) continue;
                bool inside = col.Distance(c1, out _, out _) <= r;
                if (!inside && len > 1e-7f) inside = col.SweepSphere(c0, path / len, len, r, out _, out _, out _);
                if (!inside) inside = col.Distance(c0, out _, out _) <= r && m_Triggers.Contains(col);
                if (inside) now.Add(col);
            }
            foreach (Collider col in now)
            {
                string msg = m_Triggers.Contains(col) ? "OnTriggerStay" : "OnTriggerEnter";
                Collider other = col;
                Physics.s_TriggerEvents.Add(() => { SendBoth(own, other, msg, other, own); });
            }
            foreach (Collider col in m_Triggers)
                if (!now.Contains(col)) { Collider other = col; Physics.s_TriggerEvents.Add(() => SendBoth(own, other, "OnTriggerExit", other, own)); }
            m_Triggers = now;
        }

        // This body's object (and its collider's object) gets argToSelf; the other collider's object (and its body's) gets argToOther.
        void SendBoth(Collider own, Collider other, string msg, object argToSelf, object argToOther)
        {
            if (!IsAlive(this)) return;
            Physics.Send(gameObject, msg, argToSelf);
            if (own != null && IsAlive(own) && own.gameObject != gameObject) Physics.Send(own.gameObject, msg, argToSelf);
            if (!IsAlive(other)) return;
            Physics.Send(other.gameObject, msg, argToOther);
            Rigidbody ob = other.attachedRigidbody;
            if (ob != null && ob.gameObject != other.gameObject) Physics.Send(ob.gameObject, msg, argToOther);
        }

        static Collision Mirror(Collision c, Rigidbody self, Collider own)
        {
            var m = new Collision { m_Body = self, m_Collider = own, m_RelativeVelocity = -c.m_RelativeVelocity, m_Impulse = -c.m_Impulse };
            m.m_Contacts = c.m_Contacts.Select(p => new ContactPoint { m_Point = p.m_Point, m_Normal = -p.m_Normal, m_This = p.m_Other, m_Other = p.m_This, m_Separation = p.m_Separation, m_Impulse = -p.m_Impulse }).ToArray();
            return m;
        }

        void Report(Collider own, Dictionary<Collider, Collision> touching)
        {
            foreach (KeyValuePair<Collider, Collision> kv in touching)
            {
                string msg = m_Touching.ContainsKey(kv.Key) ? "OnCollisionStay" : "OnCollisionEnter";
                Collision mine = kv.Value, theirs = Mirror(kv.Value, this, own);
                Collider other = kv.Key;
                Physics.s_CollisionEvents.Add(() => SendBoth(own, other, msg, mine, theirs));
            }
            foreach (KeyValuePair<Collider, Collision> kv in m_Touching)
            {
                if (touching.ContainsKey(kv.Key)) continue;
                Collider other = kv.Key;
                var mine = new Collision { m_Body = other.attachedRigidbody, m_Collider = other };
                var theirs = new Collision { m_Body = this, m_Collider = own };
                Physics.s_CollisionEvents.Add(() => SendBoth(own, other, "OnCollisionExit", mine, theirs));
            }
            m_Touching = touching;
        }
    }
}
