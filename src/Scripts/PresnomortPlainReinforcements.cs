/*
 * Spawns one mounted horse per entry in PresnomortPlainCast.Returnees under a new root attached to
 * the owner, and moves the mounts along scripted paths as time advances. The constructor loads the
 * horse prefab, controller and coat texture, makes three Standard materials, then builds each
 * mount with tack and an actor. Tick places every mount from Route, derives its gait from the
 * route speed and poses the rider. Dispose destroys the root and the three materials.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

internal sealed class PresnomortPlainReinforcements : IDisposable
{
    private readonly Transform root;
    private readonly Vector3 center;
    private readonly Func<Vector3, Vector3> floor;
    private readonly Material coat, leather, metal;

    private static Material Make(string name, Color color)
    {
        // Materials made here use the built-in Standard shader and belong to this object; Dispose
        // destroys them.
        var result = new Material(Shader.Find("Standard")) { name = name };
        result.color = color;
        return result;
    }

    /// <summary>
    /// Searches depth-first, including inactive objects and parent itself, and returns the first
    /// match.
    /// </summary>
    private static Transform Find(Transform parent, string name)
    {
        foreach (var item in parent.GetComponentsInChildren<Transform>(true))
        {
            if (item.name == name) { return item; }
        }
        return null;
    }

    internal int Count { get { return mounts.Count; } }
    private readonly List<Runner> mounts = new List<Runner>();

    internal PresnomortPlainReinforcements(OpeningPlay play, Transform owner, Vector3 center, Func<Vector3, Vector3> floor)
    {
        this.center = center; this.floor = floor;
        root = new GameObject("Союзники • конница Себерхогга").transform;
        root.SetParent(owner, true);
        var horse = Resources.Load<GameObject>("Opening/PresnomortFinale/Riders/Horse");
        var sourceController = Resources.Load<RuntimeAnimatorController>("Opening/PresnomortFinale/Riders/HorseMotion");
        var chestnut = Resources.Load<Texture2D>("Opening/PresnomortFinale/Riders/ChestnutHorse");
        // All three assets are required. If any is missing, the constructor throws after creating
        // the root but before building any mount.
        if (!horse || !sourceController || !chestnut) { throw new InvalidOperationException("Plain reinforcement horse assets are missing"); }
        coat = Make("Рыжая масть", Color.white);
        coat.mainTexture = chestnut; coat.SetFloat("_Glossiness", 0.29f);
        leather = Make("Сбруя", new Color(0.14f, 0.075f, 0.038f));
        metal = Make("Пряжка", new Color(0.57f, 0.44f, 0.24f));
        foreach (var entry in PresnomortPlainCast.Returnees)
        {
            var mount = new GameObject("Всадник • " + entry.Id).transform;
            mount.SetParent(root, false);
            var model = UnityEngine.Object.Instantiate(horse, mount, false).transform;
            var animator = model.GetComponentInChildren<Animator>()
                ?? model.gameObject.AddComponent<Animator>();
            animator.runtimeAnimatorController = sourceController;
            animator.applyRootMotion = false;
            animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            // Turns the model so its flattened hips-to-head direction lines up with the mount's
            // forward. This is skipped when either bone is missing or the two lie less than 0.1
            // apart horizontally.
            var skinnedHead = Find(model, "Head"); var skinnedHips = Find(model, "Hips");
            if (skinnedHead && skinnedHips)
            {
                var currentNose = OpeningPlay.Flat(skinnedHead.position - skinnedHips.position);
                if (currentNose.sqrMagnitude > 0.01f)
                {
                    model.rotation = Quaternion.FromToRotation(currentNose.normalized, mount.forward) * model.rotation;
                }
            }
            var tack = PresnomortMountedRig.BindTack(model, mount, leather, metal, chestnut);
            // Every material slot on renderers under the model becomes the coat material.
            foreach (var renderer in model.GetComponentsInChildren<Renderer>(true))
            {
                var materials = renderer.sharedMaterials;
                for (var i = 0; i < materials.Length; i++) { materials[i] = coat; }
                renderer.sharedMaterials = materials;
            }
            // Colliders are switched off so the models take no part in physics.
            foreach (var collider in model.GetComponentsInChildren<Collider>(true)) { collider.enabled = false; }
            mounts.Add(new Runner { root = mount, animator = animator, tack = tack,
                actor = PresnomortPlainCast.Create(play, mount, entry.Id) });
        }
        // The playback component can re-pose each rider from its last gait without advancing the
        // route.
        root.gameObject.AddComponent<PresnomortMountPlayback>().Refresh = () =>
        {
            foreach (var runner in mounts) { runner.actor.Pose(runner.tack, runner.gait); }
        };
        Debug.Log("PLAIN_REINFORCEMENTS " + string.Join(",", PlainCastRosterLog.SelectIds(PresnomortPlainCast.Returnees)));
        // Places and poses every mount at time 0 so it is in position before the first outside
        // Tick.
        Tick(0f);
    }

    private sealed class Runner { internal Transform root; internal Animator animator; internal PresnomortMountedRig.Tack tack; internal PresnomortPlainCast actor; internal float gait; }

    /// <summary>Gallop in from the west, then curve through the battle line and regroup.</summary>
    private static Vector3 Route(int i, float t)
    {
        // Even indices ride on the +z side and odd ones on -z, and each later mount starts later
        // and farther west. Mount 0 leaves (-30.8, 6.6) at 0.23 s and reaches (19.2, 6.6) at 8.4
        // s.
        var side = i % 2 == 0 ? 1f : -1f;
        var rank = i / 2f;
        var approachOffset = i * 0.17f;
        var west = new Vector3(-30.8f - approachOffset * 6f, 0f, i % 2 == 0
            ? 6.6f + rank * 0.87f : -5.5f - rank * 0.86f);
        var stop = new Vector3(19.2f + rank * 1.35f, 0f, west.z);
        var start = 0.23f + approachOffset;
        var stage = 8.4f + approachOffset;
        var dismount = 17.75f + approachOffset * 0.42f;
        // Before start, the clamp holds the mount at its western point. The ease p*p*(2-p) reaches
        // stop exactly at stage.
        if (t <= stage)
        {
            var p = Mathf.Clamp01((t - start) / (stage - start));
            return Vector3.Lerp(west, stop, p * p * (2f - p));
        }
        // After stage, a cubic Bezier runs from stop through turnAhead and battle to regroup. It
        // begins at stop, so the path joins the approach without a jump, and it holds at regroup
        // from the dismount time on.
        var turnAhead = new Vector3(stop.x + 7.6f, 0f, stop.z + side * 5.2f);
        var battle = new Vector3(9.7f + rank * 0.74f, 0f,
            side > 0f ? 13.5f + rank * 0.95f : -12.5f - rank * 0.95f);
        var regroup = new Vector3(-0.25f + i % 3 * 1.2f, 0f, side > 0f
            ? 7.1f + rank * 0.98f : -6.6f - rank * 0.95f);
        var p2 = Mathf.Clamp01((t - stage) / (dismount - stage));
        // Ease-out e = 1 - (1 - p2)^2, so the curve moves fastest just after stage.
        var e = 1f - (1f - p2) * (1f - p2);
        var on = 1f - e;
        return stop * (on * on * on) + turnAhead * (3f * on * on * e)
            + battle * (3f * on * e * e) + regroup * (e * e * e);
    }

    internal void Tick(float t)
    {
        for (var i = 0; i < mounts.Count; i++)
        {
            var item = mounts[i];
            var local = Route(i, t);
            // A central difference over 0.05 s gives the route's speed and heading. The gait
            // reaches 1 at 7.6 units per second.
            Vector3 ahead = Route(i, t + 0.025f), back = Route(i, t - 0.025f);
            var delta = OpeningPlay.Flat(ahead - back);
            var mountStep = delta.magnitude / 0.05f;
            var toKing = OpeningPlay.Flat(PresnomortFinaleArt.ChargeHeroOffset - local);
            Vector3 forward;
            // A stationary mount faces +x before 2 s and toward ChargeHeroOffset after that. From
            // 15.5 s to 18.3 s the heading blends from the travel direction toward that target.
            if (delta.sqrMagnitude < 0.000001f) { forward = t < 2f ? Vector3.right : toKing; }
            else if (t > 15.5f)
            {
                forward = Vector3.Slerp(delta.normalized, toKing.normalized,
                    Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(15.5f, 18.3f, t)));
            }
            else { forward = delta.normalized; }
            // floor is called without a null check, so it must be supplied. It maps the flat route
            // point to a ground position.
            item.root.SetPositionAndRotation(floor(center + local), Quaternion.LookRotation(forward));
            item.gait = Mathf.Clamp01(mountStep / 7.6f);
            item.animator.SetFloat("Speed", item.gait);
            item.actor.Pose(item.tack, item.gait);
        }
    }

    public void Dispose()
    {
        // Destroying the root removes every mount under it. The loaded prefab, controller and
        // texture remain.
        if (root) { UnityEngine.Object.Destroy(root.gameObject); }
        if (coat) { UnityEngine.Object.Destroy(coat); }
        if (leather) { UnityEngine.Object.Destroy(leather); }
        if (metal) { UnityEngine.Object.Destroy(metal); }
    }
}
/// <summary>
/// Lazy extension that yields each roster Id in list order; it feeds the constructor's log line.
/// </summary>
internal static class PlainCastRosterLog
{
    internal static System.Collections.Generic.IEnumerable<string> SelectIds(
        this System.Collections.Generic.IReadOnlyList<PresnomortPlainCast.Entry> roster)
    {
        foreach (var actor in roster) { yield return actor.Id; }
    }
}
