// Stand-in for the Unity engine API (not Unity): physics as plain geometry (colliders, queries, CharacterController); no rigid-body dynamics.
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;
using Shape = UnityEngine.Physics.Shape;
using Geo = UnityEngine.Physics.Geo;
using Tris = UnityEngine.Physics.Tris;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    [Flags] public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4 }

    public struct RaycastHit
    {
        internal Collider m_Collider; internal Vector3 m_Point, m_Normal; internal float m_Distance;
        public Vector3 point => m_Point;
        public Vector3 normal => m_Normal;
        public float distance => m_Distance;
        public Collider collider => m_Collider;
        /// <summary>
        /// This is always the collider's own transform here, while Unity's RaycastHit.transform
        /// gives the transform of the attached Rigidbody when the collider has one.
        /// </summary>
        public Transform transform => m_Collider ? m_Collider.transform : null;
    }

    public class Rigidbody : Component { }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        /// <summary>
        /// The box comes from the shape whether or not the collider is enabled or its object
        /// active, while Unity returns an empty bounding box in those cases.
        /// </summary>
        public Bounds bounds { get { var s = World(); var b = new Bounds(); b.SetMinMax(s.lo, s.hi); return b; } }
        public Vector3 ClosestPoint(Vector3 position)
        {
            var s = World();
            return Geo.Dist(s, position, position, float.PositiveInfinity, out _, out var on) <= 0 ? position : on;
        }
        // The collider's world shape for the given pose of its transform (scale from the transform).
        internal virtual Shape ShapeAt(Vector3 pos, Quaternion rot, Vector3 scale) => new Shape { kind = Shape.None };
        internal Shape World() { var t = transform; return ShapeAt(t.position, t.rotation, t.lossyScale); }
        internal bool Live => this && enabled && gameObject.activeInHierarchy;
        internal static float Max(Vector3 s) => Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z)));
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Shape ShapeAt(Vector3 pos, Quaternion rot, Vector3 scale)
        {
            var e = Vector3.Scale(size, scale) * .5f;
            return Shape.MakeBox(pos + rot * Vector3.Scale(center, scale), rot, new Vector3(Mathf.Abs(e.x), Mathf.Abs(e.y), Mathf.Abs(e.z)));
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = .5f;
        internal override Shape ShapeAt(Vector3 pos, Quaternion rot, Vector3 scale)
        {
            var c = pos + rot * Vector3.Scale(center, scale);
            return Shape.MakeCapsule(c, c, radius * Max(scale));
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = .5f;
        public float height { get; set; } = 2f;
        /// <summary>
        /// The capsule always runs along the transform's local y axis here, while Unity's
        /// CapsuleCollider can also lie along x or z.
        /// </summary>
        internal override Shape ShapeAt(Vector3 pos, Quaternion rot, Vector3 scale)
        {
            float r = radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z)), half = Mathf.Max(0, height * Mathf.Abs(scale.y) * .5f - r);
            Vector3 c = pos + rot * Vector3.Scale(center, scale), w = rot * Vector3.up * half;
            return Shape.MakeCapsule(c - w, c + w, r);
        }
    }

    public class MeshCollider : Collider
    {
        Mesh mesh; Vector3[] verts; int[] tris; bool given;
        Tris baked; Vector3 bakedPos, bakedScale; Quaternion bakedRot;
        public bool convex { get; set; }
        // The mesh is baked when assigned, as Unity does: later edits of the Mesh need a new assignment.
        public Mesh sharedMesh
        {
            get { Adopt(); return mesh; }
            set { given = true; mesh = value; verts = value ? value.vertices : null; tris = value ? value.triangles : null; baked = null; }
        }
        // A collider never given a mesh uses its MeshFilter's, as an added MeshCollider does in Unity.
        void Adopt() { if (!given && TryGetComponent(out MeshFilter f) && f.sharedMesh) sharedMesh = f.sharedMesh; }
        // World triangles are kept while the pose (and convex) stay the same.
        internal override Shape ShapeAt(Vector3 pos, Quaternion rot, Vector3 scale)
        {
            Adopt();
            if (verts == null || tris == null || tris.Length < 3) return new Shape { kind = Shape.None };
            if (baked == null || baked.convex != convex || !Same(pos, bakedPos) || !Same(scale, bakedScale) || rot.x != bakedRot.x || rot.y != bakedRot.y || rot.z != bakedRot.z || rot.w != bakedRot.w)
            { baked = new Tris(verts, tris, pos, rot, scale, convex); bakedPos = pos; bakedRot = rot; bakedScale = scale; }
            return new Shape { kind = Shape.Mesh, m = baked, lo = baked.lo, hi = baked.hi };
        }
        static bool Same(Vector3 a, Vector3 b) => a.x == b.x && a.y == b.y && a.z == b.z;
    }

    public class CharacterController : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = .5f;
        public float height { get; set; } = 2f;
        public float slopeLimit { get; set; } = 45f;
        public float stepOffset { get; set; } = .3f;
        public float skinWidth { get; set; } = .08f;
        public float minMoveDistance { get; set; } = .001f;
        public bool detectCollisions { get; set; } = true;
        public bool isGrounded => (flags & CollisionFlags.Below) != 0;
        CollisionFlags flags;

        internal override Shape ShapeAt(Vector3 pos, Quaternion rot, Vector3 scale) => Core(pos, scale);
        // The upright capsule (the controller ignores its rotation): it sweeps and rests as it is, unwidened by
        // skinWidth (which only widens the search for what it may touch), so it stands on the floor.
        Shape Core(Vector3 pos, Vector3 scale)
        {
            float r = radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z)), half = Mathf.Max(0, height * Mathf.Abs(scale.y) * .5f - r);
            Vector3 c = pos + Vector3.Scale(center, scale), w = Vector3.up * half;
            return Shape.MakeCapsule(c - w, c + w, r);
        }

        // Three passes as a character controller does: up (rise and step lift), sideways (collide and slide),
        // down (fall and step back down, reaching stepOffset further to stay on the ground when walking down from
        // it); a step that lands on a slope steeper than slopeLimit or higher than stepOffset is undone, and so is
        // one whose lifted capsule meets an obstacle above the step's height where staying low gets further.
        public CollisionFlags Move(Vector3 motion)
        {
            // Move runs here even when the controller is disabled or its object inactive, and it
            // sends no OnControllerColliderHit message for what it touches. In Unity, an inactive
            // controller only logs a warning and does not move, and each contact made during Move
            // is reported through that message.
            if (motion.magnitude < minMoveDistance) return flags = CollisionFlags.None;
            bool grounded = isGrounded;
            var t = transform; var scale = t.lossyScale; var pos = t.position;
            var me = Core(pos, scale); float reach = stepOffset + skinWidth + .1f;
            Vector3 lo = Vector3.Min(me.lo, me.lo + motion) - Vector3.one * reach, hi = Vector3.Max(me.hi, me.hi + motion) + Vector3.one * reach;
            var solids = new List<Shape>();
            foreach (var c in Physics.Colliders())
                if (c != this && !c.isTrigger && c.Live && (!(c is CharacterController cc) || cc.detectCollisions))
                {
                    var s = c.World();
                    if (s.kind != Shape.None && Geo.Overlap(s.lo, s.hi, lo, hi)) solids.Add(s);
                }
            pos = Depenetrate(solids, pos, scale);
            var side = new Vector3(motion.x, 0, motion.z);
            float lift = side.sqrMagnitude > 0 ? stepOffset : 0, snap = grounded && motion.y <= 0 ? lift : 0;
            var result = Passes(solids, pos, scale, motion, side, lift, snap, out bool steep, out bool high);
            if (steep && lift > 0) result = Passes(solids, pos, scale, motion, side, 0, snap, out steep, out _);
            else if (high)
            {
                var kept = flags; var low = Passes(solids, pos, scale, motion, side, 0, snap, out steep, out _);
                if (Vector3.Dot(low - result, side) > 0) result = low; else flags = kept;
            }
            t.position = result;
            return flags;
        }

        Vector3 Passes(List<Shape> solids, Vector3 pos, Vector3 scale, Vector3 motion, Vector3 side, float lift, float snap, out bool steep, out bool high)
        {
            flags = CollisionFlags.None; steep = high = false; var me = Core(pos, scale);
            float cosLimit = Mathf.Cos(slopeLimit * Mathf.Deg2Rad), up = Mathf.Max(0, motion.y), foot = me.a.y - me.r;
            if (up + lift > 0)
            {
                float got = Slide(solids, ref pos, scale, Vector3.up * (up + lift), 1, cosLimit, out bool hit, out _, out _);
                if (hit && up > 0) flags |= CollisionFlags.Above;
                lift = Mathf.Max(0, got - up);
            }
            if (side.sqrMagnitude > 0)
            {
                Slide(solids, ref pos, scale, side, 4, cosLimit, out bool hit, out _, out var at);
                if (hit) { flags |= CollisionFlags.Sides; high = lift > 0 && at.y > foot + up + stepOffset; }
            }
            float down = lift + Mathf.Max(0, -motion.y) + snap;
            if (down > 0)
            {
                Slide(solids, ref pos, scale, Vector3.down * down, 3, cosLimit, out bool hit, out var n, out var at);
                if (hit) { flags |= CollisionFlags.Below; steep = n.y < cosLimit || at.y > foot + up + stepOffset; }
                else pos.y += snap;
            }
            return pos;
        }

        // Sweeps the skinned capsule along `move`, stopping at contacts and sliding along them up to `turns` times;
        // returns the distance travelled along the first leg. Walkable slopes are slid along, steeper ones block
        // sideways motion horizontally; the down pass slides only off steep ground, judged by the face it stands on
        // (a step's top, not its rounded edge contact, while there is ground under the axis within stepOffset),
        // and gives the most level ground touched and where.
        float Slide(List<Shape> solids, ref Vector3 pos, Vector3 scale, Vector3 move, int turns, float cosLimit, out bool hit, out Vector3 normal, out Vector3 point)
        {
            hit = false; normal = point = Vector3.zero; float first = 0; var wanted = move;
            bool vertical = move.x == 0 && move.z == 0;
            for (int i = 0; i < turns && move.sqrMagnitude > 1e-12f; i++)
            {
                float len = move.magnitude; var dir = move / len; var me = Core(pos, scale);
                if (!Geo.SweepAll(solids, me.a, me.b, me.r, dir, len, out float at, out var n, out var p))
                {
                    pos += move; if (i == 0) first = len; break;
                }
                at = Mathf.Max(0, at - .002f);
                pos += dir * at; if (i == 0) first = at;
                var g = n;
                if (vertical)
                {
                    g = Under(solids, p - Geo.Unit(new Vector3(n.x, 0, n.z)) * .005f + Vector3.up * .05f, .1f, n);
                    if (g.y > n.y + .01f && Under(solids, me.a + dir * at, me.r + stepOffset, Vector3.zero) == Vector3.zero) g = n;
                }
                if (!hit || g.y > normal.y) { normal = g; point = p; }
                hit = true;
                var rest = move - dir * at;
                if (vertical && dir.y > 0) break;
                if (vertical && g.y >= cosLimit) break;
                if (!vertical && n.y < cosLimit)
                {
                    var h = new Vector3(n.x, 0, n.z);
                    rest = h.sqrMagnitude > 1e-8f ? rest - h * (Vector3.Dot(rest, h) / h.sqrMagnitude) : Vector3.ProjectOnPlane(rest, n);
                }
                else rest = Vector3.ProjectOnPlane(rest, n);
                if (Vector3.Dot(rest, wanted) <= 0) break;
                move = rest;
            }
            return first;
        }

        // The normal of the nearest face a ray down from `o` meets within `len` (`n` when none).
        static Vector3 Under(List<Shape> solids, Vector3 o, float len, Vector3 n)
        {
            foreach (var s in solids)
                if (Geo.Ray(s, o, Vector3.down, len, true, out float t, out var m)) { len = t; n = m; }
            return n;
        }

        Vector3 Depenetrate(List<Shape> solids, Vector3 pos, Vector3 scale)
        {
            for (int pass = 0; pass < 4; pass++)
            {
                var me = Core(pos, scale); float deepest = .001f; var push = Vector3.zero;
                foreach (var s in solids)
                    if (Geo.Overlap(s.lo, s.hi, me.lo, me.hi) && Geo.Pen(s, me.a, me.b, me.r, out var dir, out float depth) && depth > deepest)
                    { deepest = depth; push = dir * depth; }
                if (push == Vector3.zero) break;
                pos += push;
            }
            return pos;
        }
    }

    public struct PhysicsScene
    {
        internal Scene scene;
        public bool IsValid() => scene.IsValid();
        public int Raycast(Vector3 origin, Vector3 direction, RaycastHit[] raycastHits, float maxDistance = float.PositiveInfinity, int layerMask = Physics.DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Physics.Fill(Physics.Cast(origin, 0, direction, maxDistance, layerMask, queryTriggerInteraction, true, this), raycastHits);
        public int SphereCast(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = Physics.DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Physics.Fill(Physics.Cast(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction, true, this), results);
        public int OverlapSphere(Vector3 position, float radius, Collider[] results, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            int n = 0;
            foreach (var c in Physics.Overlap(position, position, radius, layerMask, queryTriggerInteraction, this))
                if (n < results.Length) results[n++] = c;
            return n;
        }
    }

    public static class PhysicsSceneExtensions
    {
        public static PhysicsScene GetPhysicsScene(this Scene scene) => new PhysicsScene { scene = scene };
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);
        public static bool queriesHitBackfaces { get; set; }
        // Queries read the transforms as they are now, so there is nothing to push.
        public static void SyncTransforms() { }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(origin, 0, direction, maxDistance, layerMask, queryTriggerInteraction, false, null).Count > 0;
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => First(Cast(origin, 0, direction, maxDistance, layerMask, queryTriggerInteraction, false, null), out hitInfo);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        /// <summary>
        /// Cast always sorts hits nearest first, so RaycastAll, SphereCastAll and the NonAlloc and
        /// PhysicsScene forms here return ordered results and keep the nearest when the array is
        /// too short. Unity leaves the order of these results undefined.
        /// </summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(origin, 0, direction, maxDistance, layerMask, queryTriggerInteraction, true, null).ToArray();
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(Cast(origin, 0, direction, maxDistance, layerMask, queryTriggerInteraction, true, null), results);
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(start, end - start, (end - start).magnitude, layerMask, queryTriggerInteraction);
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, queryTriggerInteraction);
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => First(Cast(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction, false, null), out hitInfo);
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction, true, null).ToArray();
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Overlap(start, end, radius, layerMask, queryTriggerInteraction, null).Count > 0;

        // Direction and distance to move colliderA out of colliderB, with each collider's transform at the given pose.
        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA, Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
        {
            // Only pairs in which at least one shape is a capsule, a sphere or a character
            // controller are measured here; box, mesh and other pairs give false. Unity also
            // computes them when one of the two is a box, sphere, capsule or convex mesh collider.
            direction = Vector3.zero; distance = 0;
            var a = colliderA.ShapeAt(positionA, rotationA, colliderA.transform.lossyScale);
            var b = colliderB.ShapeAt(positionB, rotationB, colliderB.transform.lossyScale);
            bool hit;
            if (b.kind == Shape.Capsule) { hit = Geo.Pen(a, b.a, b.b, b.r, out direction, out distance); direction = -direction; }
            else if (a.kind == Shape.Capsule) hit = Geo.Pen(b, a.a, a.b, a.r, out direction, out distance);
            else return false;
            if (!hit || distance <= 0) { direction = Vector3.zero; distance = 0; return false; }
            return true;
        }

        internal static IEnumerable<Collider> Colliders() => Object.Live<Collider>();

        /// <summary>
        /// UseGlobal always counts triggers here, like Collide, while in Unity it follows
        /// Physics.queriesHitTriggers, which is true by default.
        /// </summary>
        static bool Accepts(Collider c, int mask, QueryTriggerInteraction q, PhysicsScene? scene)
            => c.Live && (mask & (1 << c.gameObject.layer)) != 0 && (!c.isTrigger || q != QueryTriggerInteraction.Ignore)
               && (scene == null || c.gameObject.scene == scene.Value.scene);

        // One hit per collider, nearest first: a ray when radius is 0, else a swept sphere. Colliders the ray starts
        // inside are not hit; a sphere that starts overlapping reports distance 0 (only when `overlaps`).
        internal static List<RaycastHit> Cast(Vector3 origin, float radius, Vector3 direction, float maxDistance, int mask, QueryTriggerInteraction q, bool overlaps, PhysicsScene? scene)
        {
            var hits = new List<RaycastHit>();
            float len = Mathf.Min(maxDistance, 1e7f);
            if (direction.sqrMagnitude < 1e-12f || len < 0) return hits;
            var dir = Geo.Unit(direction);
            Vector3 lo = Vector3.Min(origin, origin + dir * len) - Vector3.one * radius, hi = Vector3.Max(origin, origin + dir * len) + Vector3.one * radius;
            bool cull = !queriesHitBackfaces;
            foreach (var c in Colliders())
            {
                if (!Accepts(c, mask, q, scene)) continue;
                var s = c.World();
                if (s.kind == Shape.None || !Geo.Overlap(s.lo, s.hi, lo, hi)) continue;
                float t; Vector3 p, n;
                if (radius <= 0)
                {
                    if (!Geo.Ray(s, origin, dir, len, cull, out t, out n)) continue;
                    p = origin + dir * t;
                }
                else if (!Geo.Sweep(s, origin, origin, radius, dir, len, cull, 0, out t, out p, out n, out bool start) || start && !overlaps) continue;
                else if (start) { t = 0; p = Vector3.zero; n = -dir; }
                hits.Add(new RaycastHit { m_Collider = c, m_Distance = t, m_Point = p, m_Normal = n });
            }
            hits.Sort((a, b) => a.m_Distance.CompareTo(b.m_Distance));
            return hits;
        }

        internal static List<Collider> Overlap(Vector3 a, Vector3 b, float radius, int mask, QueryTriggerInteraction q, PhysicsScene? scene)
        {
            var found = new List<Collider>();
            Vector3 lo = Vector3.Min(a, b) - Vector3.one * radius, hi = Vector3.Max(a, b) + Vector3.one * radius;
            foreach (var c in Colliders())
            {
                if (!Accepts(c, mask, q, scene)) continue;
                var s = c.World();
                if (s.kind != Shape.None && Geo.Overlap(s.lo, s.hi, lo, hi) && Geo.Dist(s, a, b, radius, out _, out _) <= radius) found.Add(c);
            }
            return found;
        }

        static bool First(List<RaycastHit> hits, out RaycastHit hit) { hit = hits.Count > 0 ? hits[0] : default; return hits.Count > 0; }
        internal static int Fill(List<RaycastHit> hits, RaycastHit[] results)
        {
            int n = Mathf.Min(hits.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = hits[i];
            return n;
        }

        // A collider in world space: a capsule (a sphere when a == b) with radius r, a box (centre a, rotation q,
        // half extents e), a triangle mesh, or one triangle (a, b, e; normal n); lo/hi is its world AABB.
        internal struct Shape
        {
            internal const int None = -1, Capsule = 0, Box = 1, Mesh = 2, Tri = 3;
            internal int kind; internal Vector3 a, b, e, n, lo, hi; internal float r; internal Quaternion q; internal Tris m;
            internal static Shape MakeCapsule(Vector3 a, Vector3 b, float r) => new Shape { kind = Capsule, a = a, b = b, r = r, lo = Vector3.Min(a, b) - Vector3.one * r, hi = Vector3.Max(a, b) + Vector3.one * r };
            internal static Shape MakeBox(Vector3 c, Quaternion q, Vector3 e)
            {
                Vector3 x = q * Vector3.right, y = q * Vector3.up, z = q * Vector3.forward;
                var w = new Vector3(Mathf.Abs(x.x) * e.x + Mathf.Abs(y.x) * e.y + Mathf.Abs(z.x) * e.z, Mathf.Abs(x.y) * e.x + Mathf.Abs(y.y) * e.y + Mathf.Abs(z.y) * e.z, Mathf.Abs(x.z) * e.x + Mathf.Abs(y.z) * e.y + Mathf.Abs(z.z) * e.z);
                return new Shape { kind = Box, a = c, q = q, e = e, lo = c - w, hi = c + w };
            }
            internal static Shape Triangle(Tris m, int i)
            {
                Vector3 a = m.p[3 * i], b = m.p[3 * i + 1], c = m.p[3 * i + 2];
                return new Shape { kind = Tri, a = a, b = b, e = c, n = m.n[i], lo = Vector3.Min(a, Vector3.Min(b, c)), hi = Vector3.Max(a, Vector3.Max(b, c)) };
            }
        }

        // World-space triangles of a mesh collider with a bounding-volume tree; a convex one also keeps outward planes.
        internal sealed class Tris
        {
            internal readonly Vector3[] p, n; internal readonly Vector3 lo, hi; internal readonly bool convex;
            readonly int[] order; readonly List<Node> nodes = new List<Node>();
            struct Node { public Vector3 lo, hi; public int start, count, skip; }

            internal Tris(Vector3[] v, int[] t, Vector3 pos, Quaternion rot, Vector3 scale, bool convex)
            {
                this.convex = convex;
                int count = t.Length / 3; p = new Vector3[count * 3]; n = new Vector3[count]; order = new int[count];
                bool flip = scale.x * scale.y * scale.z < 0;
                var w = new Vector3[v.Length];
                for (int i = 0; i < v.Length; i++) w[i] = pos + rot * Vector3.Scale(v[i], scale);
                lo = hi = count > 0 ? w[t[0]] : pos;
                for (int i = 0; i < count; i++)
                {
                    p[3 * i] = w[t[3 * i]]; p[3 * i + 1] = w[t[3 * i + (flip ? 2 : 1)]]; p[3 * i + 2] = w[t[3 * i + (flip ? 1 : 2)]];
                    n[i] = Geo.Unit(Vector3.Cross(p[3 * i + 1] - p[3 * i], p[3 * i + 2] - p[3 * i]));
                    for (int k = 0; k < 3; k++) { lo = Vector3.Min(lo, p[3 * i + k]); hi = Vector3.Max(hi, p[3 * i + k]); }
                    order[i] = i;
                }
                // A convex collider here keeps the mesh's own triangle planes, each turned to face
                // away from the average vertex, so a mesh that is not itself convex gives a shape
                // other than its hull. Unity instead builds a convex hull from the mesh's
                // vertices.
                if (convex)
                {
                    var mid = Vector3.zero;
                    foreach (var x in p) mid += x;
                    mid /= Mathf.Max(1, p.Length);
                    for (int i = 0; i < count; i++) if (Vector3.Dot(p[3 * i] - mid, n[i]) < 0) n[i] = -n[i];
                }
                if (count > 0) Build(0, count, new float[count]);
            }

            void Build(int start, int end, float[] keys)
            {
                int at = nodes.Count; nodes.Add(default);
                Vector3 lo = p[3 * order[start]], hi = lo;
                for (int i = start; i < end; i++) for (int k = 0; k < 3; k++) { lo = Vector3.Min(lo, p[3 * order[i] + k]); hi = Vector3.Max(hi, p[3 * order[i] + k]); }
                var node = new Node { lo = lo, hi = hi };
                if (end - start <= 4) { node.start = start; node.count = end - start; }
                else
                {
                    var size = hi - lo; int axis = size.x >= size.y && size.x >= size.z ? 0 : size.y >= size.z ? 1 : 2;
                    float cut = (lo[axis] + hi[axis]) * 1.5f; int m = start;
                    for (int i = start; i < end; i++)
                    {
                        int j = order[i]; keys[i] = p[3 * j][axis] + p[3 * j + 1][axis] + p[3 * j + 2][axis];
                        if (keys[i] < cut) { float k = keys[i]; order[i] = order[m]; order[m] = j; keys[i] = keys[m]; keys[m++] = k; }
                    }
                    if (m == start || m == end) { Array.Sort(keys, order, start, end - start); m = (start + end) / 2; }
                    Build(start, m, keys); Build(m, end, keys);
                }
                node.skip = nodes.Count; nodes[at] = node;
            }

            // Triangles whose boxes meet the box lo-hi (and, when dir is not zero, the segment from o along dir for len).
            internal void Near(Vector3 lo, Vector3 hi, List<int> into, Vector3 o = default, Vector3 dir = default, float len = 0)
            {
                into.Clear();
                for (int i = 0; i < nodes.Count;)
                {
                    var nd = nodes[i];
                    if (!Geo.Overlap(nd.lo, nd.hi, lo, hi) || dir != Vector3.zero && !Geo.SegmentMeetsBox(o, dir, len, nd.lo, nd.hi)) { i = nd.skip; continue; }
                    for (int k = nd.start; k < nd.start + nd.count; k++) into.Add(order[k]);
                    i++;
                }
            }
        }

        internal static class Geo
        {
            [ThreadStatic] static List<int> scratch;
            static List<int> Scratch => scratch ??= new List<int>();

            internal static Vector3 Unit(Vector3 v) { float m = v.magnitude; return m > 1e-12f ? v / m : Vector3.zero; }
            internal static bool Overlap(Vector3 alo, Vector3 ahi, Vector3 blo, Vector3 bhi)
                => alo.x <= bhi.x && blo.x <= ahi.x && alo.y <= bhi.y && blo.y <= ahi.y && alo.z <= bhi.z && blo.z <= ahi.z;

            internal static bool SegmentMeetsBox(Vector3 o, Vector3 d, float len, Vector3 lo, Vector3 hi)
            {
                float t0 = 0, t1 = len;
                for (int i = 0; i < 3; i++)
                {
                    if (Mathf.Abs(d[i]) < 1e-12f) { if (o[i] < lo[i] || o[i] > hi[i]) return false; continue; }
                    float a = (lo[i] - o[i]) / d[i], b = (hi[i] - o[i]) / d[i];
                    if (a > b) { var s = a; a = b; b = s; }
                    t0 = Mathf.Max(t0, a); t1 = Mathf.Min(t1, b);
                    if (t0 > t1) return false;
                }
                return true;
            }

            // ---- closest points ----
            static Vector3 OnSegment(Vector3 x, Vector3 a, Vector3 b)
            {
                var ab = b - a; float l = Vector3.Dot(ab, ab);
                return l < 1e-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(x - a, ab) / l);
            }

            static float SegSeg(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2, out Vector3 c1, out Vector3 c2)
            {
                Vector3 d1 = q1 - p1, d2 = q2 - p2, r = p1 - p2;
                float a = Vector3.Dot(d1, d1), e = Vector3.Dot(d2, d2), f = Vector3.Dot(d2, r), s, t;
                if (a < 1e-12f && e < 1e-12f) s = t = 0;
                else if (a < 1e-12f) { s = 0; t = Mathf.Clamp01(f / e); }
                else
                {
                    float c = Vector3.Dot(d1, r);
                    if (e < 1e-12f) { t = 0; s = Mathf.Clamp01(-c / a); }
                    else
                    {
                        float b = Vector3.Dot(d1, d2), den = a * e - b * b;
                        s = den > 1e-9f * a * e ? Mathf.Clamp01((b * f - c * e) / den) : 0;
                        t = (b * s + f) / e;
                        if (t < 0) { t = 0; s = Mathf.Clamp01(-c / a); }
                        else if (t > 1) { t = 1; s = Mathf.Clamp01((b - c) / a); }
                    }
                }
                c1 = p1 + d1 * s; c2 = p2 + d2 * t;
                return (c1 - c2).magnitude;
            }

            static Vector3 OnTriangle(Vector3 x, Vector3 a, Vector3 b, Vector3 c)
            {
                Vector3 ab = b - a, ac = c - a, ax = x - a;
                float d1 = Vector3.Dot(ab, ax), d2 = Vector3.Dot(ac, ax);
                if (d1 <= 0 && d2 <= 0) return a;
                var bx = x - b; float d3 = Vector3.Dot(ab, bx), d4 = Vector3.Dot(ac, bx);
                if (d3 >= 0 && d4 <= d3) return b;
                float vc = d1 * d4 - d3 * d2;
                if (vc <= 0 && d1 >= 0 && d3 <= 0) return a + ab * (d1 / (d1 - d3));
                var cx = x - c; float d5 = Vector3.Dot(ab, cx), d6 = Vector3.Dot(ac, cx);
                if (d6 >= 0 && d5 <= d6) return c;
                float vb = d5 * d2 - d1 * d6;
                if (vb <= 0 && d2 >= 0 && d6 <= 0) return a + ac * (d2 / (d2 - d6));
                float va = d3 * d6 - d5 * d4;
                if (va <= 0 && d4 - d3 >= 0 && d5 - d6 >= 0) return b + (c - b) * ((d4 - d3) / (d4 - d3 + d5 - d6));
                float den = 1 / (va + vb + vc);
                return a + ab * (vb * den) + ac * (vc * den);
            }

            static float SegTri(Vector3 p, Vector3 q, Vector3 a, Vector3 b, Vector3 c, Vector3 n, out Vector3 onSeg, out Vector3 onTri)
            {
                float dp = Vector3.Dot(p - a, n), dq = Vector3.Dot(q - a, n);
                if (dp * dq <= 0 && dp != dq)
                {
                    var x = p + (q - p) * (dp / (dp - dq));
                    if ((OnTriangle(x, a, b, c) - x).sqrMagnitude < 1e-12f) { onSeg = onTri = x; return 0; }
                }
                onTri = OnTriangle(p, a, b, c); onSeg = p; float best = (p - onTri).magnitude, d;
                var y = OnTriangle(q, a, b, c);
                if ((d = (q - y).magnitude) < best) { best = d; onSeg = q; onTri = y; }
                for (int i = 0; i < 3; i++)
                {
                    Vector3 u = i == 0 ? a : i == 1 ? b : c, v = i == 0 ? b : i == 1 ? c : a;
                    if ((d = SegSeg(p, q, u, v, out var s1, out var s2)) < best) { best = d; onSeg = s1; onTri = s2; }
                }
                return best;
            }

            static float SegBox(Vector3 p, Vector3 q, Shape s, out Vector3 onSeg, out Vector3 onBox)
            {
                var inv = Quaternion.Inverse(s.q); Vector3 lp = inv * (p - s.a), lq = inv * (q - s.a), e = s.e;
                var len = (lq - lp).magnitude;
                if (SegmentMeetsBox(lp, len > 1e-9f ? (lq - lp) / len : Vector3.zero, len, -e, e))
                {
                    float t0 = 0, t1 = len; var d = len > 1e-9f ? (lq - lp) / len : Vector3.zero;
                    for (int i = 0; i < 3; i++)
                        if (Mathf.Abs(d[i]) > 1e-12f)
                        {
                            float ta = (-e[i] - lp[i]) / d[i], tb = (e[i] - lp[i]) / d[i];
                            t0 = Mathf.Max(t0, Mathf.Min(ta, tb)); t1 = Mathf.Min(t1, Mathf.Max(ta, tb));
                        }
                    onSeg = onBox = s.a + s.q * (lp + d * t0); return 0;
                }
                Vector3 bestS = lp, bestB = Clamp(lp, e); float best = (lp - bestB).magnitude, dist;
                var cq = Clamp(lq, e);
                if ((dist = (lq - cq).magnitude) < best) { best = dist; bestS = lq; bestB = cq; }
                for (int axis = 0; axis < 3; axis++)
                    for (int k = 0; k < 4; k++)
                    {
                        Vector3 u = e, v;
                        u[(axis + 1) % 3] *= (k & 1) == 0 ? -1 : 1; u[(axis + 2) % 3] *= (k & 2) == 0 ? -1 : 1;
                        v = u; u[axis] = -e[axis]; v[axis] = e[axis];
                        if ((dist = SegSeg(lp, lq, u, v, out var c1, out var c2)) < best) { best = dist; bestS = c1; bestB = c2; }
                    }
                onSeg = s.a + s.q * bestS; onBox = s.a + s.q * bestB;
                return best;
            }
            static Vector3 Clamp(Vector3 x, Vector3 e) => new Vector3(Mathf.Clamp(x.x, -e.x, e.x), Mathf.Clamp(x.y, -e.y, e.y), Mathf.Clamp(x.z, -e.z, e.z));

            // Whether segment p-q enters the convex hull (all outward planes).
            static bool InHull(Tris m, Vector3 p, Vector3 q, out Vector3 at)
            {
                float t0 = 0, t1 = 1; var d = q - p; at = p;
                for (int i = 0; i < m.n.Length; i++)
                {
                    if (m.n[i] == Vector3.zero) continue;
                    float den = Vector3.Dot(m.n[i], d), dist = Vector3.Dot(m.n[i], p - m.p[3 * i]);
                    if (Mathf.Abs(den) < 1e-12f) { if (dist > 0) return false; continue; }
                    float t = -dist / den;
                    if (den < 0) t0 = Mathf.Max(t0, t); else t1 = Mathf.Min(t1, t);
                    if (t0 > t1) return false;
                }
                at = p + d * t0; return true;
            }

            // Distance from segment p-q to the shape (<= 0 when they meet; negative inside a capsule by the depth);
            // triangles farther than `bound` from the segment are not looked at.
            internal static float Dist(Shape s, Vector3 p, Vector3 q, float bound, out Vector3 onSeg, out Vector3 onShape)
            {
                switch (s.kind)
                {
                    case Shape.Capsule:
                    {
                        float d = SegSeg(p, q, s.a, s.b, out onSeg, out var c);
                        var dir = d > 1e-9f ? (onSeg - c) / d : Vector3.up;
                        onShape = c + dir * s.r; return d - s.r;
                    }
                    case Shape.Box: return SegBox(p, q, s, out onSeg, out onShape);
                    case Shape.Tri: return SegTri(p, q, s.a, s.b, s.e, s.n, out onSeg, out onShape);
                    case Shape.Mesh:
                    {
                        onSeg = onShape = p;
                        if (s.m.convex && InHull(s.m, p, q, out var inside)) { onSeg = onShape = inside; return 0; }
                        var near = Scratch;
                        if (float.IsInfinity(bound)) { near.Clear(); for (int i = 0; i < s.m.n.Length; i++) near.Add(i); }
                        else s.m.Near(Vector3.Min(p, q) - Vector3.one * bound, Vector3.Max(p, q) + Vector3.one * bound, near);
                        float best = float.PositiveInfinity;
                        foreach (int i in near)
                        {
                            var t = s.m.p; float d = SegTri(p, q, t[3 * i], t[3 * i + 1], t[3 * i + 2], s.m.n[i], out var a, out var b);
                            if (d < best) { best = d; onSeg = a; onShape = b; }
                        }
                        return best;
                    }
                }
                onSeg = onShape = p; return float.PositiveInfinity;
            }

            // ---- rays (colliders the ray starts inside are not hit; mesh back faces are culled when `cull`) ----
            internal static bool Ray(Shape s, Vector3 o, Vector3 d, float len, bool cull, out float t, out Vector3 n)
            {
                t = 0; n = Vector3.zero;
                switch (s.kind)
                {
                    case Shape.Capsule: return RayCapsule(o, d, len, s.a, s.b, s.r, out t, out n);
                    case Shape.Box:
                    {
                        var inv = Quaternion.Inverse(s.q); Vector3 lo = inv * (o - s.a), ld = inv * d;
                        float t0 = float.NegativeInfinity, t1 = float.PositiveInfinity; int face = -1; float sign = 0;
                        for (int i = 0; i < 3; i++)
                        {
                            if (Mathf.Abs(ld[i]) < 1e-12f) { if (Mathf.Abs(lo[i]) > s.e[i]) return false; continue; }
                            float a = (-s.e[i] - lo[i]) / ld[i], b = (s.e[i] - lo[i]) / ld[i];
                            float near = Mathf.Min(a, b);
                            if (near > t0) { t0 = near; face = i; sign = ld[i] > 0 ? -1 : 1; }
                            t1 = Mathf.Min(t1, Mathf.Max(a, b));
                        }
                        if (face < 0 || t0 > t1 || t0 < 0 || t0 > len) return false;
                        var ln = Vector3.zero; ln[face] = sign; n = s.q * ln; t = t0; return true;
                    }
                    case Shape.Mesh:
                    {
                        var m = s.m;
                        if (m.convex)
                        {
                            float t0 = 0, t1 = len; bool entered = false;
                            for (int i = 0; i < m.n.Length; i++)
                            {
                                if (m.n[i] == Vector3.zero) continue;
                                float den = Vector3.Dot(m.n[i], d), dist = Vector3.Dot(m.n[i], o - m.p[3 * i]);
                                if (Mathf.Abs(den) < 1e-12f) { if (dist > 0) return false; continue; }
                                float x = -dist / den;
                                if (den < 0) { if (x >= t0) { t0 = x; n = m.n[i]; entered = true; } }
                                else t1 = Mathf.Min(t1, x);
                                if (t0 > t1) return false;
                            }
                            t = t0; return entered;
                        }
                        var near = Scratch; bool any = false; t = len;
                        m.Near(Vector3.Min(o, o + d * len), Vector3.Max(o, o + d * len), near, o, d, len);
                        foreach (int i in near)
                            if (RayTri(o, d, m.p[3 * i], m.p[3 * i + 1], m.p[3 * i + 2], m.n[i], cull, out float x) && x <= t) { t = x; n = m.n[i]; any = true; }
                        return any;
                    }
                    case Shape.Tri:
                        if (!RayTri(o, d, s.a, s.b, s.e, s.n, cull, out t) || t > len) return false;
                        n = s.n; return true;
                }
                return false;
            }

            static bool RayTri(Vector3 o, Vector3 d, Vector3 a, Vector3 b, Vector3 c, Vector3 n, bool cull, out float t)
            {
                t = 0;
                float facing = Vector3.Dot(n, d);
                if (n == Vector3.zero || cull && facing >= 0) return false;
                Vector3 e1 = b - a, e2 = c - a, h = Vector3.Cross(d, e2); float det = Vector3.Dot(e1, h);
                if (Mathf.Abs(det) < 1e-14f) return false;
                float f = 1 / det; var sv = o - a; float u = f * Vector3.Dot(sv, h);
                if (u < 0 || u > 1) return false;
                var qv = Vector3.Cross(sv, e1); float v = f * Vector3.Dot(d, qv);
                if (v < 0 || u + v > 1) return false;
                t = f * Vector3.Dot(e2, qv); return t >= 0;
            }

            static bool RaySphere(Vector3 o, Vector3 d, Vector3 c, float r, out float t)
            {
                var oc = o - c; float b = Vector3.Dot(oc, d), k = Vector3.Dot(oc, oc) - r * r, h = b * b - k;
                t = h >= 0 ? -b - Mathf.Sqrt(h) : -1; return t >= 0;
            }

            static bool RayCapsule(Vector3 o, Vector3 d, float len, Vector3 a, Vector3 b, float r, out float t, out Vector3 n)
            {
                t = float.PositiveInfinity; n = Vector3.zero;
                if ((o - OnSegment(o, a, b)).sqrMagnitude < r * r) return false;
                if (RaySphere(o, d, a, r, out float x) && x < t) t = x;
                if (RaySphere(o, d, b, r, out x) && x < t) t = x;
                var ba = b - a; float l = ba.magnitude;
                if (l > 1e-9f)
                {
                    var w = ba / l; Vector3 oa = o - a, dp = d - w * Vector3.Dot(d, w), op = oa - w * Vector3.Dot(oa, w);
                    float A = Vector3.Dot(dp, dp), B = Vector3.Dot(dp, op), C = Vector3.Dot(op, op) - r * r, h = B * B - A * C;
                    if (A > 1e-12f && h >= 0)
                    {
                        x = (-B - Mathf.Sqrt(h)) / A; float y = Vector3.Dot(oa + d * x, w);
                        if (x >= 0 && y >= 0 && y <= l && x < t) t = x;
                    }
                }
                if (t > len) return false;
                var p = o + d * t; n = Unit(p - OnSegment(p, a, b)); return true;
            }

            // ---- sweeps ----
            // Sweeps the capsule p-q (radius r) along dir for up to len against one shape: the first distance at which
            // they touch, the point on the shape and the normal there. `start` marks an overlap before moving (distance 0).
            // `tol` ignores grazing contacts shallower than it (for sliding); a mesh is swept triangle by triangle.
            internal static bool Sweep(Shape s, Vector3 p, Vector3 q, float r, Vector3 dir, float len, bool cull, float tol, out float t, out Vector3 point, out Vector3 normal, out bool start)
            {
                t = float.PositiveInfinity; point = normal = Vector3.zero; start = false;
                if (s.kind == Shape.Mesh && !s.m.convex)
                {
                    var m = s.m; var near = new List<int>(); var move = dir * len;
                    m.Near(Vector3.Min(Vector3.Min(p, q), Vector3.Min(p, q) + move) - Vector3.one * r, Vector3.Max(Vector3.Max(p, q), Vector3.Max(p, q) + move) + Vector3.one * r, near);
                    bool any = false;
                    foreach (int i in near)
                    {
                        var tri = Shape.Triangle(m, i);
                        if (cull && Vector3.Dot(tri.n, dir) > 0) continue;
                        if (Sweep(tri, p, q, r, dir, len, false, tol, out float x, out var pt, out var nm, out bool st) && (st || x < t))
                        { t = x; point = pt; normal = nm; start |= st; any = true; }
                    }
                    return any;
                }
                Vector3 mid = (p + q) * .5f; float half = (q - p).magnitude * .5f;
            if (Dist(s, mid, mid + dir * len, r + half, out _, out _) > r + half) return false;
            float F(float x) => Dist(s, p + dir * x, q + dir * x, float.PositiveInfinity, out _, out _) - r;
            float f0 = F(0), lo = 0, hi = len, inside = -1;
            if (f0 <= 0)
            {
                // Touching at the start: a cast reports it; a slide is stopped only when moving further in.
                Dist(s, p, q, float.PositiveInfinity, out var a0, out var b0);
                t = 0; point = b0; normal = Unit(a0 - b0); if (normal == Vector3.zero) normal = -dir;
                start = tol <= 0;
                return tol <= 0 || Vector3.Dot(normal, dir) < -.02f;
            }
            if (F(len) <= -tol) inside = len;
            else for (int i = 0; i < 60 && hi - lo > 1e-6f; i++)
            {
                float m1 = lo + (hi - lo) / 3, m2 = hi - (hi - lo) / 3, f1 = F(m1);
                if (f1 <= -tol) { inside = m1; break; }
                float f2 = F(m2);
                if (f2 <= -tol) { inside = m2; break; }
                if (f1 < f2) hi = m2; else lo = m1;
            }
            if (inside < 0) return false;
            lo = 0; hi = inside;
            for (int i = 0; i < 40 && hi - lo > 1e-7f; i++) { float m = (lo + hi) * .5f; if (F(m) <= 0) hi = m; else lo = m; }
            t = lo;
            Dist(s, p + dir * t, q + dir * t, float.PositiveInfinity, out var a, out var b);
            point = b; normal = Unit(a - b); if (normal == Vector3.zero) normal = -dir;
            return true;
        }

            // The nearest contact of a capsule swept among solids (the character controller's sweep).
            internal static bool SweepAll(List<Shape> solids, Vector3 p, Vector3 q, float r, Vector3 dir, float len, out float t, out Vector3 normal, out Vector3 point)
            {
                t = float.PositiveInfinity; normal = point = Vector3.zero; var move = dir * len;
                Vector3 lo = Vector3.Min(Vector3.Min(p, q), Vector3.Min(p, q) + move) - Vector3.one * r, hi = Vector3.Max(Vector3.Max(p, q), Vector3.Max(p, q) + move) + Vector3.one * r;
                foreach (var s in solids)
                    if (Overlap(s.lo, s.hi, lo, hi) && Sweep(s, p, q, r, dir, len, false, 1e-3f, out float x, out var pt, out var n, out _) && x < t) { t = x; normal = n; point = pt; }
                return t <= len;
            }

            // ---- penetration of a capsule core (segment p-q, radius r) into a shape: direction to move the core out ----
            internal static bool Pen(Shape s, Vector3 p, Vector3 q, float r, out Vector3 dir, out float depth)
            {
                dir = Vector3.zero; depth = 0;
                switch (s.kind)
                {
                    case Shape.Capsule:
                    {
                        float d = SegSeg(p, q, s.a, s.b, out var c1, out var c2);
                        depth = r + s.r - d; dir = d > 1e-6f ? (c1 - c2) / d : Side(q - p, s.b - s.a);
                        return depth > 0;
                    }
                    case Shape.Tri:
                    {
                        float d = SegTri(p, q, s.a, s.b, s.e, s.n, out var c1, out var c2);
                        if (d > 1e-6f) { depth = r - d; dir = (c1 - c2) / d; return depth > 0; }
                        if (s.n == Vector3.zero) return false;
                        dir = Vector3.Dot((p + q) * .5f - s.a, s.n) >= 0 ? s.n : -s.n;
                        depth = r - Mathf.Min(Vector3.Dot(p - s.a, dir), Vector3.Dot(q - s.a, dir)); return depth > 0;
                    }
                    case Shape.Mesh:
                    {
                        var near = new List<int>();
                        s.m.Near(Vector3.Min(p, q) - Vector3.one * r, Vector3.Max(p, q) + Vector3.one * r, near);
                        foreach (int i in near)
                            if (Pen(Shape.Triangle(s.m, i), p, q, r, out var d1, out float x) && x > depth) { depth = x; dir = d1; }
                        return depth > 0;
                    }
                    case Shape.Box:
                    {
                        float d = SegBox(p, q, s, out var c1, out var c2);
                        if (d > 1e-6f) { depth = r - d; dir = (c1 - c2) / d; return depth > 0; }
                        Vector3 x = s.q * Vector3.right, y = s.q * Vector3.up, z = s.q * Vector3.forward, w = q - p;
                        depth = float.PositiveInfinity;
                        foreach (var axis in new[] { x, y, z, Vector3.Cross(x, w), Vector3.Cross(y, w), Vector3.Cross(z, w) })
                        {
                            var n = Unit(axis); if (n == Vector3.zero) continue;
                            float bc = Vector3.Dot(s.a, n), be = s.e.x * Mathf.Abs(Vector3.Dot(x, n)) + s.e.y * Mathf.Abs(Vector3.Dot(y, n)) + s.e.z * Mathf.Abs(Vector3.Dot(z, n));
                            float cmin = Mathf.Min(Vector3.Dot(p, n), Vector3.Dot(q, n)) - r, cmax = Mathf.Max(Vector3.Dot(p, n), Vector3.Dot(q, n)) + r;
                            float up = bc + be - cmin, down = cmax - (bc - be);
                            if (up <= 0 || down <= 0) { depth = 0; return false; }
                            if (up < depth) { depth = up; dir = n; }
                            if (down < depth) { depth = down; dir = -n; }
                        }
                        return depth > 0 && !float.IsInfinity(depth);
                    }
                }
                return false;
            }
            static Vector3 Side(Vector3 u, Vector3 v)
            {
                var w = Unit(Vector3.Cross(u.sqrMagnitude > 1e-12f ? u : v.sqrMagnitude > 1e-12f ? v : Vector3.right, Vector3.up));
                return w == Vector3.zero ? Vector3.right : w;
            }
        }
    }
}
