/*
 * Manages the spell bolts of the opening wandcraft scene: `Fire` traces a first contact along a
 * `WandPath` and stores a `WandBolt` in a fixed pool, and `LateUpdate` advances every active bolt
 * by retracing only the stretch it covers that frame. A contact with a placed practice dial tries
 * to spend that dial's seal and raises `TargetHit` when accepted. A contact with a registered
 * trigger sphere raises `SparkContact`. A bolt that reaches its range limit is counted as a miss.
 * `Ensure` lazily builds the shared workshop, queries, effects and audio, so entry points call it
 * first. Disabling drops every bolt, and destroying disposes the workshop tree.
 */
using System.Collections.Generic;
using Belnora.Opening.Wandcraft;
using UnityEngine;

/// <summary>Owns the duel-session VFX tree and Unity queries.  It does not load
/// an asset; the imported hierarchy is a disposable scene child and all the
/// shaders/materials/mesh/lights created here are destroyed with it.</summary>
[DisallowMultipleComponent]
public sealed class OpeningMagicView : MonoBehaviour
{
    private WandSeals seals;
    /// <summary>
    /// Trigger spheres that `TraceSpark` tests analytically rather than through physics queries. 12
    /// is only the initial capacity.
    /// </summary>
    private readonly List<SphereCollider> receivers = new(12);
    /// <summary>
    /// Dials are indexed by target id and created lazily by `PlaceTarget`, so any slot may still be
    /// null.
    /// </summary>
    private readonly PracticeDial[] dials = new PracticeDial[4];
    /// <summary>
    /// Fixed bolt pool. A slot is free while its bolt is not `Active`, and `Advance` frees it by
    /// resetting it to `default`; `Fire` drops the shot when all 24 are busy.
    /// </summary>
    private readonly WandBolt[] bolts = new WandBolt[24];
    private WandWorkshop workshop;
    private WandQueries queries;
    private WandEffects effects;
    private WandAudio sounds;
    /// <summary>
    /// Most recent wand tip from `SetLumos` or `BeginCast`. `Fire` derives the caster body from it
    /// so traces can exclude that body.
    /// </summary>
    private Transform lastTip;
    /// <summary>
    /// Counts occupied slots, including finished bolts still in their aftertime, so `LateUpdate`
    /// can skip physics work when it is zero.
    /// </summary>
    private int activeBolts;

    public event System.Action<int> TargetHit;

    /// <summary>Raised when a Spark reaches the bounds of a registered passive
    /// trigger.  Unity's ownership remains with the receiver.</summary>
    public event System.Action<SphereCollider> SparkContact;

    public void AddSparkReceiver(SphereCollider c)
    {
        // Only live trigger colliders are kept, and each is kept at most once.
        if (c && c.isTrigger && !receivers.Contains(c)) receivers.Add(c);
    }

    public void RemoveSparkReceiver(SphereCollider c) => receivers.Remove(c);
    /// <summary>
    /// `FiredCount` also serves as each bolt's serial for audio.
    /// </summary>
    public int FiredCount { get; private set; }
    public int ImpactCount { get; private set; }
    public int TargetImpactCount { get; private set; }
    public int MissCount { get; private set; }

    /// <summary>
    /// The owner is registered as ignored at creation, so the caster's own colliders do not stop
    /// its bolts.
    /// </summary>
    public static OpeningMagicView Create(Transform owner)
    {
        var go = new GameObject("SHOpening · Wandcraft");
        var view = go.AddComponent<OpeningMagicView>();
        view.IgnoreActor(owner);
        return view;
    }

    private void Awake() => Ensure();

    /// <summary>
    /// Idempotent: the workshop null check makes every later call a no-op, whichever entry point
    /// runs first.
    /// </summary>
    private void Ensure()
    {
        if (workshop != null) return;
        workshop = new WandWorkshop(gameObject.scene);
        queries = new WandQueries(dials);
        effects = new WandEffects(workshop);
        sounds = new WandAudio(workshop.Root.transform);
        // The tree starts hidden if the component is created disabled; `OnEnable` shows it later.
        workshop.Root.SetActive(isActiveAndEnabled);
    }

    public void PlaceTarget(int id, Vector3 groundWorld, Vector3 faceTowardsWorld)
    {
        // Invalid ids or non-finite positions are ignored silently.
        if (!WandSeals.IsId(id) || !WandWorkshop.Finite(groundWorld)
            || !WandWorkshop.Finite(faceTowardsWorld)) return;
        Ensure();
        // Each id gets one dial; later calls only move it. Its spent look follows the current seal
        // state.
        dials[id] ??= new PracticeDial(workshop, id);
        dials[id].Place(groundWorld, faceTowardsWorld, seals.Has(id));
    }

    /// <summary>
    /// Returns `Vector3.zero` for an unknown or unplaced id.
    /// </summary>
    public Vector3 TargetCentre(int id) =>
        WandSeals.IsId(id) && dials[id] != null ? dials[id].Centre : Vector3.zero;

    public void SetMask(int bitmask)
    {
        // Dials placed after this call take their spent state from the seals in `PlaceTarget`.
        seals.Restore(bitmask);
        for (int i = 0; i < dials.Length; ++i) if (dials[i] != null) dials[i].SetSpent(seals.Has(i));
    }

    public void IgnoreActor(Transform actorRoot)
    {
        Ensure();
        queries.IgnoreActor(actorRoot);
    }

    public void SetLumos(Transform wandTip, bool on)
    {
        Ensure();
        // A null tip keeps the previous `lastTip`, but it is still passed to the effects.
        if (wandTip != null) lastTip = wandTip;
        effects.SetLumos(wandTip, on);
    }

    /// <summary>Pose answers for the Wingardium/Entangle first beat.</summary>
    public void BeginCast(Transform wandTip)
    {
        if (!isActiveAndEnabled || wandTip == null || !WandWorkshop.Finite(wandTip.position))
            return;
        Ensure();
        lastTip = wandTip;
        effects.Begin(wandTip);
        sounds.Play(WandCue.Swish, wandTip.position, false, FiredCount);
    }

    public void Fire(Vector3 origin, Vector3 aimWorld, bool indoors)
    {
        // Each early return below leaves `FiredCount` untouched, so a rejected shot is never
        // counted.
        if (!isActiveAndEnabled || !WandWorkshop.Finite(origin)) return;
        if (!WandPath.TryMake(origin.x, origin.y, origin.z, aimWorld.x, aimWorld.y,
                              aimWorld.z, out WandPath path)) return;
        Ensure();
        int slot = System.Array.FindIndex(bolts, b => !b.Active);
        if (slot < 0) return;
        PhysicsScene physics = workshop.Root.scene.GetPhysicsScene();
        if (!physics.IsValid()) return;

        // Collider transforms moved since the last physics step must be pushed before the
        // predictive trace.
        Physics.SyncTransforms();
        Vector3 dir = new(path.X, path.Y, path.Z);
        Transform body = WandQueries.ReleaseBody(lastTip);
        // `predicted` is the distance to the first contact at fire time, or the full range when
        // nothing is hit. It is stored on the bolt and later passed to `WandPath.Travel`.
        float predicted = TraceSpark(physics, origin, dir, path.Range, body, out WandSurface first,
                                     out SphereCollider hitByReceiver)
            ? first.Distance : path.Range;
        // Pre-increment makes the first serial 1.
        int serial = ++FiredCount;
        ++activeBolts;
        // The style is chosen once per shot and kept on the bolt, so its contact and evaporation
        // effects match its release.
        bool duelStyle = PresnomortMonochrome.UsesDuelSpark(gameObject.scene);
        bolts[slot] = new WandBolt(origin, dir, path.Range, predicted, serial, indoors, body) {
            DuelStyle = duelStyle
        };
        effects.Release(origin, dir, duelStyle);
        sounds.Play(WandCue.Launch, origin, indoors, serial);
    }

    private void LateUpdate()
    {
        // Nothing runs until `Ensure` has built the workshop.
        if (workshop == null) return;
        float dt = Time.deltaTime;
        for (int i = 0; i < dials.Length; ++i) if (dials[i] != null) dials[i].Tick(dt);
        // A zero `dt`, as when time is paused, freezes bolts but still ticks dials and effects.
        if (activeBolts > 0 && dt > 0f)
        {
            PhysicsScene physics = workshop.Root.scene.GetPhysicsScene();
            Physics.SyncTransforms();
            for (int i = 0; i < bolts.Length; ++i)
                if (bolts[i].Active)
                {
                    Advance(ref bolts[i], physics, dt);
                    // An event handler raised by `Advance` may disable this view. `OnDisable` has
                    // then cleared the pool, so the loop must stop.
                    if (!isActiveAndEnabled) return;
                }
        }
        effects.Frame(bolts, dt);
    }

    /// <summary>Extends the consumed ray until either a trigger or scene collider
    /// remains closer.  One query owns Lumos-pole filtering; kinematic targets
    /// still consume the Spark.  Passive triggers describe their own Bounds, and
    /// the expanded window keeps a thick bolt from passing through a thin trigger
    /// between frame samples.</summary>
    private bool TraceSpark(PhysicsScene physics, Vector3 from, Vector3 dir, float length,
                            Transform caster, out WandSurface best, out SphereCollider receiver)
    {
        // The scene query runs first. A receiver replaces its result only when it is nearer by
        // more than 0.0001.
        bool any = queries.Trace(physics, from, dir, length, caster, out best);
        receiver = null;
        for (int i = 0; i < receivers.Count; ++i)
        {
            var collider = receivers[i];
            // Destroyed, disabled, inactive or other-scene receivers are skipped.
            if (!collider || !collider.enabled || !collider.gameObject.activeInHierarchy
                || collider.gameObject.scene != gameObject.scene) continue;
            var tr = collider.transform;
            Vector3 scale = tr.lossyScale;
            // The radius is scaled by the largest absolute axis scale, so the sphere covers the
            // scaled collider.
            float maxScale = Mathf.Max(Mathf.Abs(scale.x),
                Mathf.Max(Mathf.Abs(scale.y), Mathf.Abs(scale.z)));
            float radius = collider.radius * maxScale;
            Vector3 centre = tr.TransformPoint(collider.center);
            Vector3 toCenter = from - centre;
            // Inflating by the bolt radius turns the thick bolt into a ray against a larger
            // sphere.
            float sphereRadius = radius + WandPath.Radius;
            // `c <= 0` means the origin is already inside the inflated sphere, so `hit` stays 0.
            float c = toCenter.sqrMagnitude - sphereRadius * sphereRadius;
            float hit = 0f;
            if (c > 0f)
            {
                // With unit `dir`, `b` is the distance along the ray to the closest approach.
                // Example: centre 5 ahead with an inflated radius of 1 gives c=24, b=5,
                // discriminant=1, hit=4.
                float b = -Vector3.Dot(toCenter, dir);
                float discriminant = b * b - c;
                // A centre behind the origin, or a ray that misses the sphere, is skipped.
                if (b <= 0f || discriminant < 0f) continue;
                hit = Mathf.Max(0f, b - Mathf.Sqrt(discriminant));
            }
            // `&&` binds tighter than `||`: a receiver is skipped when it lies beyond the segment,
            // or when a scene hit exists that is no farther.
            if (hit > length || any && hit >= best.Distance - 0.0001f) continue;

            Vector3 contact = from + dir * hit - centre;
            // The normal points from the centre to the contact. At the exact centre it falls back
            // to facing the bolt.
            Vector3 normal = contact.sqrMagnitude > 1e-6f ? contact.normalized : -dir;
            // Id -1 is not a seal id, so receiver contacts are treated as barriers. The point lies
            // on the unscaled-by-bolt collider surface.
            best = new WandSurface(-1, hit,
                                   centre + normal * radius, normal);
            receiver = collider;
            any = true;
        }
        return any;
    }

    /// <summary>Moves integration and terminal contact into LateUpdate, after the
    /// player has applied the frame's Lumos pose.  Dynamic review dials are
    /// synchronised once per frame in LateUpdate; a body that animates outside
    /// Update needs SyncTransforms at its own boundary.</summary>
    private void Advance(ref WandBolt bolt, PhysicsScene physics, float dt)
    {
        bolt.Age += dt;
        // A finished bolt lingers for `Aftertime` so its effects can fade, then its slot is freed.
        if (bolt.Finished)
        {
            if (bolt.Age - bolt.EndAge >= WandBolt.Aftertime) { bolt = default; --activeBolts; }
            return;
        }

        // Only the remainder between the distance already travelled and this frame's target is
        // traced, clamped to zero.
        float target = WandPath.Travel(bolt.Age, bolt.Predicted, bolt.Limit);
        if (TraceSpark(physics, bolt.Head, bolt.Dir,
                       Mathf.Max(0f, target - bolt.Distance),
                       bolt.Caster, out WandSurface surface, out SphereCollider receiver))
        {
            bolt.Distance += surface.Distance;
            bolt.Finish();
            ++ImpactCount;

            bool target_hit = WandSeals.IsId(surface.Id);
            // A seal is spent only for a dial hit. `accepted` is true only when `TrySpend`
            // succeeds.
            bool accepted = target_hit && seals.TrySpend(surface.Id);
            if (target_hit)
            {
                ++TargetImpactCount;
                dials[surface.Id].Strike(accepted);
            }

            // An accepted spend gives Seal, a dial hit that was refused gives TargetNoSeal, and
            // anything else gives Barrier.
            WandContactKind kind = accepted ? WandContactKind.Seal
                                 : target_hit ? WandContactKind.TargetNoSeal
                                 : WandContactKind.Barrier;
            effects.Contact(surface.Point, surface.Normal, kind, bolt.DuelStyle);
            sounds.Play(accepted ? WandCue.Seal : target_hit ? WandCue.Reject : WandCue.Barrier,
                        surface.Point, bolt.Indoors, bolt.Serial);
            // The two events are exclusive. Receiver contacts raise only `SparkContact`, and
            // `TargetHit` fires only for accepted dial hits.
            if (receiver != null) SparkContact?.Invoke(receiver);
            else if (accepted) TargetHit?.Invoke(surface.Id);
        }
        else
        {
            // With no contact the bolt moves to the target. Reaching `Limit` ends it as a miss.
            bolt.Distance = target;
            if (target >= bolt.Limit)
            {
                bolt.Finish();
                ++MissCount;
                effects.Evaporate(bolt.Head, bolt.Dir, bolt.DuelStyle);
            }
        }
    }

    private void OnEnable()
    {
        if (workshop != null && workshop.Root != null) workshop.Root.SetActive(true);
    }

    private void OnDisable()
    {
        if (workshop == null || workshop.Root == null) return;
        // In-flight bolts are dropped without counting as misses.
        System.Array.Clear(bolts, 0, bolts.Length);
        activeBolts = 0;
        effects.Clear();
        workshop.Root.SetActive(false);
    }

    private void OnDestroy()
    {
        // Clearing subscribers releases handlers held by this destroyed view.
        TargetHit = null;
        SparkContact = null;
        receivers.Clear();
        effects?.Dispose();
        if (workshop != null) { workshop.Dispose(); workshop = null; }
    }
}
