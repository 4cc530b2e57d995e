/*
 * Finds the nearest surface a wand shot meets. It first checks an overlap sphere at the origin,
 * then a sphere cast along the direction, then, when backface hits are off, reverse rays that find
 * inside faces of concave meshes. Classify sorts colliders into a practice dial index, world
 * geometry or skipped. The query buffers are shared across calls and double when full. Any query
 * that reaches MaxBuffer is treated as a world hit at distance 0.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Belnora.Opening.Wandcraft
{
    internal sealed class WandQueries
    {
        /// <summary>
        /// Skip and World are negative so they can never clash with the dial indexes 0 and up that
        /// Classify returns.
        /// </summary>
        private const int Skip = -2;
        private const int World = -1;
        private const int MaxBuffer = 2048;
        private readonly PracticeDial[] targets;
        private readonly List<Transform> registered = new List<Transform>(8);
        private RaycastHit[] sweeps = new RaycastHit[32];
        private Collider[] overlaps = new Collider[16];
        internal WandQueries(PracticeDial[] dials) { targets = dials; }
        /// <summary>
        /// Drops destroyed entries, which compare equal to null, while it scans, and adds a root
        /// only if it is not already listed.
        /// </summary>
        internal void IgnoreActor(Transform root)
        {
            if (root == null) return;
            for (int a = registered.Count - 1; a >= 0; a--)
                if (registered[a] == null) registered.RemoveAt(a);
                else if (registered[a] == root) return;
            registered.Add(root);
        }
        /// <summary>
        /// Treats a transform as an actor if it has a character controller, a nav agent, a humanoid
        /// animator, or the Player or NPC tag.
        /// </summary>
        private static bool Actor(Transform t)
        {
            Animator animator; string tag;
            if (t.TryGetComponent(out CharacterController _) || t.TryGetComponent(out UnityEngine.AI.NavMeshAgent _))
                return true;
            if (t.TryGetComponent(out animator) && animator.isHuman) return true;
            tag = t.gameObject.tag; return tag == "Player" || tag == "NPC";
        }
        /// <summary>
        /// Walks up from the tip and returns the first actor ancestor. Failing that, it returns the
        /// lowest ancestor with a Rigidbody, or null.
        /// </summary>
        internal static Transform ReleaseBody(Transform tip)
        {
            Transform fallback = null;
            for (Transform t = tip; t != null; t = t.parent)
            {
                if (Actor(t)) return t;
                if (fallback == null && t.TryGetComponent<Rigidbody>(out _)) fallback = t;
            }
            return fallback;
        }
        /// <summary>
        /// Dial faces and stands are checked before the trigger test, so trigger colliders on dials
        /// still count. After that, triggers and anything under the caster, a registered root or an
        /// actor are skipped.
        /// </summary>
        private int Classify(Collider c, Transform caster)
        {
            if (c == null) return Skip;
            for (int a = 0; a < targets.Length; a++) if (targets[a] != null)
            {
                if (targets[a].FaceCollider == c) return a;
                if (targets[a].IsStand(c)) return World;
            }
            if (c.isTrigger) return Skip;
            for (Transform t = c.transform; t != null; t = t.parent)
                if (t == caster || registered.Contains(t) || Actor(t)) return Skip;
            return World;
        }
        internal bool Trace(PhysicsScene scene, Vector3 from, Vector3 dir, float length, Transform caster,
            out WandSurface best)
        {
            // Uses a sentinel with infinite distance and id int.MaxValue, so any real hit wins
            // under Order.
            best = new WandSurface(int.MaxValue, float.PositiveInfinity, from, -dir);
            int n;
            // A full buffer may mean truncated results, so the query reruns with twice the size.
            // The mask -5 clears only bit 2, which excludes Unity's Ignore Raycast layer.
            while ((n = scene.OverlapSphere(from, WandPath.Radius, overlaps, -5, QueryTriggerInteraction.Collide)) == overlaps.Length)
            {
                if (n >= MaxBuffer) { best = new WandSurface(World, 0, from, -dir); return true; }
                Array.Resize(ref overlaps, n * 2);
            }
            for (int k = 0; k < n; k++)
            {
                int id = Classify(overlaps[k], caster);
                // Clears the slot so the reused buffer holds no stale collider reference.
                overlaps[k] = null;
                if (id != Skip && WandContact.Order(0, id, best.Distance, best.Id))
                    best = new WandSurface(id, 0, from, -dir);
            }
            // Any overlap at the origin sits at distance 0, so it wins and the sweep is skipped.
            if (!float.IsPositiveInfinity(best.Distance)) return true;
            if (length <= 0f) return false;
            while ((n = scene.SphereCast(from, WandPath.Radius, dir, sweeps, length, -5, QueryTriggerInteraction.Collide)) == sweeps.Length)
            {
                if (n >= MaxBuffer) { best = new WandSurface(World, 0, from, -dir); return true; }
                Array.Resize(ref sweeps, n * 2);
            }
            for (int k = 0; k < n; k++)
            {
                RaycastHit h = sweeps[k];
                int id = Classify(h.collider, caster);
                if (id != Skip && WandContact.Order(h.distance, id, best.Distance, best.Id))
                    best = new WandSurface(id, h.distance, h.distance <= 0f ? from : h.point,
                        h.normal.sqrMagnitude > 0.001f ? h.normal : -dir);
            }
            // Without backface hits, a sweep that starts inside a concave mesh misses its walls,
            // so a reverse pass looks for them.
            if (!Physics.queriesHitBackfaces) BackfaceGuard(scene, from, dir, length, caster, ref best);
            return !float.IsPositiveInfinity(best.Distance);
        }
        /// <summary>
        /// Casts rays from a point ahead back toward the origin. A non-convex world mesh face whose
        /// normal points along dir is the inside of a mesh the shot starts within. Example: with
        /// span 2.052 and a hit 1.5 from the far end, the forward distance is 2.052 - 1.5 - 0.052 =
        /// 0.5. The next span is 0.552 - 0.0005, which shortens the ray to look for nearer faces.
        /// </summary>
        private void BackfaceGuard(PhysicsScene scene, Vector3 from, Vector3 dir, float length,
            Transform caster, ref WandSurface best)
        {
            // Adds Radius so the reverse ray starts beyond the sphere's reach.
            float span = Mathf.Min(length, best.Distance) + WandPath.Radius;
            for (int pass = 0; pass < 8 && span > 1e-4f; pass++)
            {
                int n; Vector3 reverse = from + dir * span;
                while ((n = scene.Raycast(reverse, -dir, sweeps, span, -5, QueryTriggerInteraction.Ignore)) == sweeps.Length)
                {
                    if (n >= MaxBuffer) { best = new WandSurface(World, 0, from, -dir); return; }
                    Array.Resize(ref sweeps, n * 2);
                }
                float next = float.PositiveInfinity;
                for (int k = 0; k < n; k++)
                {
                    RaycastHit h = sweeps[k];
                    if (!(h.collider is MeshCollider mesh) || mesh.convex || Vector3.Dot(h.normal, dir) <= 0f ||
                        Classify(mesh, caster) != World) continue;
                    float passage = span - h.distance, distance = WandContact.BackDistance(span, h.distance);
                    next = Mathf.Min(next, passage);
                    if (distance <= length && WandContact.Order(distance, World, best.Distance, best.Id))
                        best = new WandSurface(World, distance, h.point, -h.normal);
                }
                // No inside face on this pass means nothing nearer remains.
                if (float.IsPositiveInfinity(next)) return;
                span = next - 0.0005f;
            }
            // Eight passes that still leave span treat the shot as blocked at the origin.
            if (span > 1e-4f) best = new WandSurface(World, 0, from, -dir);
        }
    }
}
