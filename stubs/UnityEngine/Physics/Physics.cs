// Stand-in for Unity's Physics: settings, the collision matrix, the queries (Raycast, RaycastAll, RaycastNonAlloc, SphereCast,
// Linecast, OverlapSphere, CheckSphere) against the live colliders, and the fixed-step simulation of the rigidbodies.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static partial class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        public const int AllLayers = ~0;

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        public static bool queriesHitTriggers { get; set; } = true;
        public static bool queriesHitBackfaces { get; set; }
        public static float defaultContactOffset { get; set; } = 0.01f;
        public static float bounceThreshold { get; set; } = 2f;
        public static float sleepThreshold { get; set; } = 0.005f;
        public static float defaultMaxAngularSpeed { get; set; } = 50f;
        public static float defaultMaxDepenetrationVelocity { get; set; } = 10f;
        public static SimulationMode simulationMode { get; set; } = SimulationMode.FixedUpdate;
        public static bool autoSimulation { get => simulationMode != SimulationMode.Script; set => simulationMode = value ? SimulationMode.FixedUpdate : SimulationMode.Script; }
        public static bool autoSyncTransforms { get; set; }
        /// <summary>
        /// This stub leaves the body empty, because the colliders here read their Transform afresh
        /// on every query; in Unity this call pushes pending Transform changes into the physics
        /// scene.
        /// </summary>
        public static void SyncTransforms() { }

        // ---- simulation ----
        internal static int s_Stamp;
        static bool s_Hooked;
        internal static readonly List<Action> s_TriggerEvents = new List<Action>(), s_CollisionEvents = new List<Action>();

        internal static void Hook()
        {
            if (s_Hooked) return;
            s_Hooked = true;
            Engine.PhysicsStep += () => { if (simulationMode == SimulationMode.FixedUpdate) Step(Time.fixedDeltaTime); };
            Engine.FrameEnded += () => { s_Stamp++; if (simulationMode == SimulationMode.Update) Step(Time.deltaTime); };
        }
        public static void Simulate(float step) => Step(step);

        static void Step(float dt)
        {
            if (dt <= 0f) return;
            s_Stamp++;
            Rigidbody.s_All.RemoveAll(rb => !Object.IsAlive(rb) || rb.gameObject == null || rb.gameObject.m_Destroyed);
            foreach (Rigidbody rb in Rigidbody.s_All.ToArray())
                if (Object.IsAlive(rb) && rb.gameObject.activeInHierarchy) rb.Simulate(dt);
            // Unity sends the trigger messages, then the collision messages, after the whole step.
            Action[] triggers = s_TriggerEvents.ToArray(), collisions = s_CollisionEvents.ToArray();
            s_TriggerEvents.Clear(); s_CollisionEvents.Clear();
            foreach (Action a in triggers) a();
            foreach (Action a in collisions) a();
        }

        internal static void Send(GameObject go, string message, object arg)
        {
            if (!Object.IsAlive(go) || !go.activeInHierarchy) return;
            foreach (Component c in go.m_Components.ToArray())
                if (c is MonoBehaviour mb && Object.IsAlive(mb)) Engine.InvokeMessage(mb, message, arg);
        }

        // ---- collision matrix ----
        static readonly uint[] s_LayerIgnore = new uint[32];
        static readonly HashSet<(Collider, Collider)> s_IgnorePairs = new HashSet<(Collider, Collider)>();
        public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore = true)
        {
            if (layer1 < 0 || layer1 > 31 || layer2 < 0 || layer2 > 31) throw new ArgumentException("layer numbers must be between 0 and 31");
            if (ignore) { s_LayerIgnore[layer1] |= 1u << layer2; s_LayerIgnore[layer2] |= 1u << layer1; }
            else { s_LayerIgnore[layer1] &= ~(1u << layer2); s_LayerIgnore[layer2] &= ~(1u << layer1); }
        }
        public static bool GetIgnoreLayerCollision(int layer1, int layer2) => (s_LayerIgnore[layer1] & (1u << layer2)) != 0;
        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (ignore) { s_IgnorePairs.Add((collider1, collider2)); s_IgnorePairs.Add((collider2, collider1)); }
            else { s_IgnorePairs.Remove((collider1, collider2)); s_IgnorePairs.Remove((collider2, collider1)); }
        }
        public static bool GetIgnoreCollision(Collider collider1, Collider collider2) => s_IgnorePairs.Contains((collider1, collider2));
        internal static bool Ignored(Collider a, Collider b) =>
            GetIgnoreLayerCollision(a.gameObject.layer, b.gameObject.layer) || (s_IgnorePairs.Count > 0 && s_IgnorePairs.Contains((a, b)));

        // ---- collider sets ----
        internal static List<Collider> Live()
        {
            Collider.s_All.RemoveAll(c => !Object.IsAlive(c) || c.gameObject == null || c.gameObject.m_Destroyed);
            return Collider.s_All.Where(c => c.IsLive).ToList();
        }
        static bool HitsTriggers(QueryTriggerInteraction q) => q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
        static IEnumerable<Collider> Queryable(int layerMask, QueryTriggerInteraction q)
        {
            bool triggers = HitsTriggers(q);
            foreach (Collider c in Live())
                if ((layerMask & (1 << c.gameObject.layer)) != 0 && (triggers || !c.isTrigger)) yield return c;
        }
        // Colliders a moving shape (self, on body) may touch inside the box min..max.
        internal static List<Collider> Candidates(Collider self, Rigidbody body, Vector3 min, Vector3 max)
        {
            var list = new List<Collider>();
            foreach (Collider c in Live())
            {
                if (c == self || (body != null && c.attachedRigidbody == body)) continue;
                if (self != null && Ignored(self, c)) continue;
                if (!PhysicsGeometry.Overlaps(c.WorldBounds(), min, max)) continue;
                c.PrepareRegion(min, max);
                list.Add(c);
            }
            return list;
        }

        // ---- raycasts ----
        static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            var hits = new List<RaycastHit>();
            if (direction.sqrMagnitude < 1e-12f || float.IsNaN(maxDistance) || maxDistance < 0f) return hits;
            Vector3 d = direction.normalized;
            foreach (Collider c in Queryable(layerMask, q))
            {
                Bounds b = c.WorldBounds();
                Vector3 pad = Vector3.one * 1e-3f;
                if (!PhysicsGeometry.RayBox(origin, d, b.min - pad, b.max + pad, out float t0, out float t1, out _, out _) || t1 < 0f || t0 > maxDistance) continue;
                c.ClearRegion();
                RaycastHit h = default;
                if (c.RaycastShape(origin, d, maxDistance, ref h)) { h.m_Collider = c; hits.Add(h); }
            }
            hits.Sort((a, b) => a.m_Distance.CompareTo(b.m_Distance));
            return hits;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction).Count > 0;
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            List<RaycastHit> hits = Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }
        public static bool Raycast(Ray ray, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        /// <summary>
        /// This stub returns hits nearest first, because Cast sorts them by distance; Unity gives
        /// RaycastAll results in no guaranteed order.
        /// </summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);
        /// <summary>
        /// This stub keeps the sorted order of Cast, so a results array that is too short holds the
        /// nearest hits; Unity does not order RaycastNonAlloc results, so which hits fit there is
        /// not fixed.
        /// </summary>
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            List<RaycastHit> hits = Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            int n = Math.Min(hits.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = hits[i];
            return n;
        }
        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => RaycastNonAlloc(ray.origin, ray.direction, results, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Linecast(start, end, out _, layerMask, queryTriggerInteraction);
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, queryTriggerInteraction);

        // Colliders the sphere overlaps at the start are left out, as in Unity.
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            if (direction.sqrMagnitude < 1e-12f) return false;
            Vector3 d = direction.normalized;
            float reach = float.IsInfinity(maxDistance) ? 1e6f : maxDistance;
            Vector3 min = PhysicsGeometry.Min(origin, origin + d * reach) - Vector3.one * radius, max = PhysicsGeometry.Max(origin, origin + d * reach) + Vector3.one * radius;
            bool any = false;
            foreach (Collider c in Queryable(layerMask, queryTriggerInteraction))
            {
                if (!PhysicsGeometry.Overlaps(c.WorldBounds(), min, max)) continue;
                c.PrepareRegion(min, max);
                bool hit = c.SweepSphere(origin, d, maxDistance, radius, out float s, out Vector3 n, out bool overlap);
                c.ClearRegion();
                if (!hit || overlap || s > maxDistance || (any && s >= hitInfo.m_Distance)) continue;
                Vector3 center = origin + d * s;
                c.Distance(center, out Vector3 cp, out _);
                hitInfo = new RaycastHit { m_Collider = c, m_Distance = s, m_Normal = n, m_Point = cp, m_Face = -1 };
                any = true;
            }
            return any;
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var list = new List<Collider>();
            Vector3 min = position - Vector3.one * radius, max = position + Vector3.one * radius;
            foreach (Collider c in Queryable(layerMask, queryTriggerInteraction))
            {
                if (!PhysicsGeometry.Overlaps(c.WorldBounds(), min, max)) continue;
                c.PrepareRegion(min, max);
                if (c.Distance(position, out _, out _) <= radius) list.Add(c);
                c.ClearRegion();
            }
            return list.ToArray();
        }
        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => OverlapSphere(position, radius, layerMask, queryTriggerInteraction).Length > 0;
    }
}
