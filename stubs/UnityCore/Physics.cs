// A stand-in for the host, not the host: the engine's physics queries over a flat world. Only the members the plug-in calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public struct LayerMask
    {
        int m_Mask;
        public int value { get => m_Mask; set => m_Mask = value; }
        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };
        // The stand-in's fixed layer table: the layers the game's layer index looks up, the world layer the ground sits on among them.
        static readonly string[] s_Names = new string[32];
        static LayerMask()
        {
            s_Names[0] = "Default"; s_Names[9] = "Projectile"; s_Names[11] = "World"; s_Names[13] = "Pickups"; s_Names[15] = "Interactable"; s_Names[17] = "EntityPrecise";
        }
        public static int NameToLayer(string layerName) => Array.IndexOf(s_Names, layerName);
        public override string ToString() => m_Mask.ToString();
    }

    public struct RaycastHit
    {
        internal Collider m_Collider;
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider => m_Collider;
    }

    public class Collider : Component
    {
        internal static readonly List<Collider> s_All = new List<Collider>();
        public Collider() { s_All.Add(this); }
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Bounds bounds => WorldBounds();
        internal virtual Bounds WorldBounds() => new Bounds(transform.position, Vector3.zero);
        internal static Bounds BoxBounds(Transform t, Vector3 center, Vector3 size)
        {
            var m = t.localToWorldMatrix;
            var h = size * 0.5f;
            var b = new Bounds(m.MultiplyPoint3x4(center), Vector3.zero);
            for (int i = 0; i < 8; i++)
                b.Encapsulate(m.MultiplyPoint3x4(center + new Vector3((i & 1) == 0 ? -h.x : h.x, (i & 2) == 0 ? -h.y : h.y, (i & 4) == 0 ? -h.z : h.z)));
            return b;
        }
        /// <summary>
        /// This returns the closest point on the world axis-aligned bounds, not on the collider's
        /// real shape as in Unity, so results differ for a rotated box or a capsule.
        /// </summary>
        public Vector3 ClosestPoint(Vector3 position) => WorldBounds().ClosestPoint(position);
    }
    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds WorldBounds() => BoxBounds(transform, center, size);
    }
    // An upright capsule.
    public class CapsuleCollider : Collider
    {
        public float radius { get; set; }
        public float height { get; set; }
        /// <summary>
        /// The capsule's bounds are the axis-aligned box around a box of the capsule's width and
        /// height, so every query here treats it as that box and not as a rounded shape.
        /// </summary>
        internal override Bounds WorldBounds() => BoxBounds(transform, Vector3.zero, new Vector3(2f * radius, Math.Max(height, 2f * radius), 2f * radius));
    }

    public class Rigidbody : Component
    {
        internal static readonly List<Rigidbody> s_All = new List<Rigidbody>();
        public Rigidbody() { s_All.Add(this); }
        Vector3 m_Velocity;
        public Vector3 velocity { get => m_Velocity; set => m_Velocity = value; }
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public Vector3 position { get => transform.position; set => transform.position = value; }

        // Integrates one fixed step: gravity and movement; the ground stops the fall.
        internal void Step(float dt)
        {
            if (isKinematic || !gameObject.activeInHierarchy) return;
            if (useGravity) m_Velocity += Physics.gravity * dt;
            var p = transform.position + m_Velocity * dt;
            // Only a body crossing y = 0 from above during this step is stopped. Other colliders
            // never block a body, and a body already below y = 0 keeps falling.
            if (p.y < 0f && transform.position.y >= 0f) { p.y = 0f; if (m_Velocity.y < 0f) m_Velocity.y = 0f; }
            transform.position = p;
        }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;
        public const int AllLayers = -1;
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        static GameObject s_Ground;

        /// <summary>
        /// This is empty here because queries read transforms directly on each call, whereas Unity
        /// pushes pending transform changes to the physics scene.
        /// </summary>
        public static void SyncTransforms() { }
        internal static void Step(float dt)
        {
            Rigidbody.s_All.RemoveAll(x => x.m_Destroyed);
            foreach (var o in Rigidbody.s_All.ToArray()) if (Object.Alive(o)) o.Step(dt);
        }

        // The flat world: a wide box whose top face is the plane y = 0, on the world layer. Made again when a reset destroyed it.
        internal static GameObject Ground
        {
            get
            {
                if (!s_Ground)
                {
                    s_Ground = new GameObject("StandInGround") { layer = LayerMask.NameToLayer("World"), hideFlags = HideFlags.HideAndDontSave };
                    var box = s_Ground.AddComponent<BoxCollider>();
                    box.size = new Vector3(200000f, 20f, 200000f); box.center = new Vector3(0f, -10f, 0f);
                    Object.DontDestroyOnLoad(s_Ground);
                }
                return s_Ground;
            }
        }

        static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction q)
        {
            _ = Ground;
            // UseGlobal counts as Collide here. Unity reads Physics.queriesHitTriggers for it,
            // which is true by default.
            bool triggers = q != QueryTriggerInteraction.Ignore;
            Collider.s_All.RemoveAll(x => x.m_Destroyed);
            foreach (var c in Collider.s_All.ToArray())
                if (Object.Alive(c) && c.enabled && c.gameObject.activeInHierarchy && (layerMask & (1 << c.gameObject.layer)) != 0 && (triggers || !c.isTrigger))
                    yield return c;
        }

        // Sweeps a sphere of the given radius (0 for a ray) against one collider; a start inside the collider does not hit.
        internal static bool CastOne(Collider c, Vector3 origin, Vector3 direction, float radius, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            var dir = direction.normalized;
            if (dir.sqrMagnitude < 1e-12f) return false;
            // The test runs against the collider's world axis-aligned bounds grown by the radius
            // on every side, so hits on rotated boxes, on capsules and near corners differ from
            // Unity's exact shapes.
            var bounds = c.WorldBounds();
            bounds.Expand(radius * 2f);
            if (bounds.Contains(origin)) return false;
            if (!bounds.IntersectRay(new Ray(origin, dir), out float t)) return false;
            var p = origin + dir * t - bounds.center; var e = bounds.extents;
            int axis = 0; float best = -1f;
            for (int i = 0; i < 3; i++) { float k = e[i] > 0f ? Math.Abs(p[i]) / e[i] : 1f; if (k > best) { best = k; axis = i; } }
            var normal = Vector3.zero; normal[axis] = Math.Sign(p[axis]) == 0 ? 1f : Math.Sign(p[axis]);
            if (t > maxDistance) return false;
            hit = new RaycastHit { m_Collider = c, distance = t, normal = normal, point = origin + dir * t - normal * radius };
            return true;
        }
        static List<RaycastHit> Cast(Vector3[] origins, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            var hits = new List<RaycastHit>();
            foreach (var c in Candidates(layerMask, q))
            {
                RaycastHit best = default; bool any = false;
                foreach (var o in origins)
                    if (CastOne(c, o, direction, radius, maxDistance, out var h) && (!any || h.distance < best.distance)) { best = h; any = true; }
                if (any) hits.Add(best);
            }
            // Hits come back nearest first, one per collider; Unity leaves the order of RaycastAll
            // results undefined.
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }
        static bool First(List<RaycastHit> hits, out RaycastHit hit) { hit = hits.Count > 0 ? hits[0] : default; return hits.Count > 0; }
        /// <summary>
        /// A capsule sweep is approximated by five sphere sweeps from the points at 0, 0.25, 0.5,
        /// 0.75 and 1 along the segment, keeping the nearest hit per collider.
        /// </summary>
        static Vector3[] Segment(Vector3 a, Vector3 b) => Enumerable.Range(0, 5).Select(i => Vector3.Lerp(a, b, i / 4f)).ToArray();

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => First(Cast(new[] { origin }, 0f, direction, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(new[] { ray.origin }, 0f, ray.direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(start, end - start, out _, (end - start).magnitude, layerMask, queryTriggerInteraction);
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => First(Cast(new[] { origin }, radius, direction, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);
        public static bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => First(Cast(Segment(point1, point2), radius, direction, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);
        static int Fill<T>(T[] found, T[] results) { int n = Math.Min(found.Length, results.Length); Array.Copy(found, results, n); return n; }

        // Overlaps: colliders by their world bounds.
        static float SqrDistance(Collider c, Vector3 p) => c.WorldBounds().SqrDistance(p);
        /// <summary>
        /// Capsule overlap is approximated here. A ternary search along the segment finds the point
        /// nearest the collider's bounds, which works because that distance is convex along a line,
        /// and 40 rounds narrow it to about 1e-7 of the length; that distance is then compared with
        /// the radius.
        /// </summary>
        static bool Touches(Collider c, Vector3 a, Vector3 b, float radius)
        {
            float lo = 0f, hi = 1f;
            for (int i = 0; i < 40; i++)
            {
                float m1 = lo + (hi - lo) / 3f, m2 = hi - (hi - lo) / 3f;
                if (SqrDistance(c, Vector3.LerpUnclamped(a, b, m1)) <= SqrDistance(c, Vector3.LerpUnclamped(a, b, m2))) hi = m2; else lo = m1;
            }
            return SqrDistance(c, Vector3.LerpUnclamped(a, b, (lo + hi) * 0.5f)) <= radius * radius;
        }
        /// <summary>
        /// An oriented query box becomes the axis-aligned box around its eight corners, so a
        /// rotated box overlaps more colliders here than in Unity.
        /// </summary>
        static Bounds BoxQuery(Vector3 center, Vector3 halfExtents, Quaternion orientation)
        {
            var b = new Bounds(center, Vector3.zero);
            for (int i = 0; i < 8; i++)
                b.Encapsulate(center + orientation * new Vector3((i & 1) == 0 ? -halfExtents.x : halfExtents.x, (i & 2) == 0 ? -halfExtents.y : halfExtents.y, (i & 4) == 0 ? -halfExtents.z : halfExtents.z));
            return b;
        }
        static bool BoxTouches(Collider c, Bounds q) => c.WorldBounds().Intersects(q);

        /// <summary>
        /// Distances are measured to each collider's axis-aligned bounds, not to its shape.
        /// </summary>
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Candidates(layerMask, queryTriggerInteraction).Where(c => SqrDistance(c, position) <= radius * radius).ToArray();
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(OverlapSphere(position, radius, layerMask, queryTriggerInteraction), results);
        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Candidates(layerMask, queryTriggerInteraction).Where(c => Touches(c, point0, point1, radius)).ToArray();
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation = default, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var q = BoxQuery(center, halfExtents, orientation.w == 0f && orientation.x == 0f && orientation.y == 0f && orientation.z == 0f ? Quaternion.identity : orientation);
            return Candidates(layerMask, queryTriggerInteraction).Where(c => BoxTouches(c, q)).ToArray();
        }
        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => OverlapSphere(position, radius, layerMask, queryTriggerInteraction).Length > 0;
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => OverlapCapsule(start, end, radius, layerMask, queryTriggerInteraction).Length > 0;
        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation = default, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => OverlapBox(center, halfExtents, orientation, layerMask, queryTriggerInteraction).Length > 0;
    }
}
