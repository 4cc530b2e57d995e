/*
 * Builds and drives the visuals, sound and camera for a finale fight. It covers a rigged boss
 * whose right arm is posed by a two-bone solve, beams and a spiral drawn with line renderers, one
 * shared particle system, a horde of shades, and a five-rider cavalry charge that cuts the shades
 * down. The caller constructs it and then calls the per-frame methods (AimBoss, Beam, Shield,
 * MoveHorde, MoveCavalry, FrameCavalry) as the scene advances. PrepareCavalry builds the horde
 * itself if PrepareHorde has not run. The charge follows a clock that MoveCavalry only moves
 * forward, with blade contacts simulated at a fixed step and the outcome reported through
 * MountedContacts, RemainingChargeShades and CavalrySettled. Dispose resets ambient lighting, any
 * silenced score and the hero's wand, then destroys the objects and materials it created.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

// Art and look for the defense of Sebero: Presnomort, his ward, Alexandra, Yuri and
// the company riders. It dresses the flow and reports what the player did.
internal sealed class PresnomortFinaleArt : IDisposable
{
    /// <summary>
    /// Prefix for every asset loaded by Need and Cue. Need throws when a load under it returns
    /// nothing, while Cue simply plays nothing for a missing clip.
    /// </summary>
    const string Res = "Opening/PresnomortFinale/";
    /// <summary>
    /// Gold colours the hero beam, the collision light and the wand's metal, whose emission uses it
    /// at 0.65 strength. Green colours only the boss beam.
    /// </summary>
    static readonly Color Gold = new(1f, 0.76f, 0.38f);
    static readonly Color Green = new(0.39f, 1f, 0.56f);
    /// <summary>
    /// Both ash colours have alpha below 0.85, so Burst treats them as slow ash puffs. Impact
    /// blends between them per particle by the particle's random height.
    /// </summary>
    static readonly Color Ash = new(0.39f, 0.39f, 0.42f, 0.77f);
    static readonly Color ColdAsh = new(0.28f, 0.29f, 0.31f, 0.7f);
    readonly OpeningPlay play;
    /// <summary>
    /// root parents everything created here except the banquet. hostiles holds the boss and every
    /// shade, so hiding it removes all enemies at once. decor holds the beams, lights, dragon and
    /// dust.
    /// </summary>
    readonly Transform root, hostiles, decor;
    readonly GameObject actor;
    readonly Transform arm, elbow, hand;
    /// <summary>
    /// Node under hostiles that holds the prefab instance, the wand, the rim light and
    /// BossReceiver.
    /// </summary>
    internal readonly Transform Boss;
    /// <summary>
    /// Local rotations of the upper arm and forearm, captured at construction. AimBoss resets to
    /// them before every solve.
    /// </summary>
    readonly Quaternion armRest, elbowRest;
    readonly Material standard, ink, cloth, lightMetal;
    /// <summary>
    /// Three coat materials, one chosen per rider as (r + 1) % 3 when no chestnut texture loads.
    /// </summary>
    readonly Material[] horseMats;
    /// <summary>
    /// Each beam has 17 points, refilled every call by Arc.
    /// </summary>
    readonly LineRenderer heroBeam, bossBeam;
    readonly PresnomortWard ward;
    readonly ParticleSystem dust;
    readonly Light point, rim;
    readonly AudioSource music, cues;
    /// <summary>
    /// The score component that the first successful Music lookup disabled. Dispose re-enables it,
    /// and it stays null when no score was running.
    /// </summary>
    OpeningScore previousScore;
    readonly GameObject sword;
    /// <summary>
    /// dragon stays hidden until Aromantum shows it.
    /// </summary>
    readonly Transform wandVisual, dragon;
    /// <summary>
    /// The hero wand grip's scale at construction, put back when the sword is put away.
    /// </summary>
    readonly Vector3 wandScale;
    internal readonly Transform Tip;
    internal readonly SphereCollider BossReceiver;
    /// <summary>
    /// Name of the track last started. Music returns early when asked for it again.
    /// </summary>
    string track;

    /// <summary>
    /// The 38 shades split 8, 8, 8, 7 and 7 across the five riders by i % RiderCount.
    /// ChargeComplete requires every one of them to be hit.
    /// </summary>
    const int HordeCount = 38;
    const int RiderCount = 5;
    /// <summary>
    /// Rows of shades along the charge path. Wave(w) puts them at x −3.2, 1.45 and 6.1 from the
    /// yard.
    /// </summary>
    const int WaveCount = 3;
    /// <summary>
    /// Top speed in metres per second. With GallopRamp, a rider reaches it 1.95 s after launch,
    /// having covered 7.41 m, half of what a flat-out rider would in that time.
    /// </summary>
    const float GallopMps = 7.6f;
    const float GallopRamp = 1.95f;
    /// <summary>
    /// Straight-line x where the route hands over to the rider's sweep; each sweep shifts it by its
    /// runout.
    /// </summary>
    const float ExitX = 9.4f;
    /// <summary>
    /// Lateral gap between a rider's lane and the row of shades it cuts. SetChargeMarks and the aim
    /// target both subtract it from the lane.
    /// </summary>
    const float TargetLateral = 0.83f;
    /// <summary>
    /// A contact counts when the blade segment comes within this radius of a shade's chest point.
    /// </summary>
    const float CloakRadius = 0.34f;
    const float ChestHeight = 0.303f;
    /// <summary>
    /// MoveCavalry clamps the charge clock to this value, and ChargeComplete checks that the clock
    /// has reached it.
    /// </summary>
    internal const float ChargeDuration = 22.15f;
    /// <summary>
    /// Earliest clock time at which CavalrySettled can report true.
    /// </summary>
    internal const float ChargeParkedAt = 20.949999f;
    /// <summary>
    /// Point the parked riders face: each sweep's rest facing is the direction from its rest mark
    /// to this offset.
    /// </summary>
    internal static readonly Vector3 ChargeHeroOffset = new(0, 0, -3.3f);
    /// <summary>
    /// One sweep per rider, indexed by rider. The fields are runout shift, return lane, turn
    /// radius, turn seconds, bow and rest mark.
    /// </summary>
    static readonly ChargeSweep[] Sweeps = {
        new ChargeSweep(0, -1.065f, -3.733f, 2.8f, 1.927f, 0.278f, new Vector3(2.51f, 0f, -3.15f)),
        new ChargeSweep(1, 0.716f, -3.349f, 3.813f, 1.789f, 0.555f, new Vector3(4.13f, 0f, -1.47f)),
        new ChargeSweep(2, 1.157f, -2.153f, 3.743f, 1.952f, 0.181f, new Vector3(4.98f, 0f, 0.3f)),
        new ChargeSweep(3, 0.937f, -0.228f, 3.322f, 1.983f, 0.342f, new Vector3(3.79f, 0f, 1.96f)),
        new ChargeSweep(4, 1.64f, 1.639f, 2.817f, 2.109f, 0.317f, new Vector3(1.82f, 0f, 3.37f))
    };
    /// <summary>
    /// Clock window for the lead-rider close-up in FrameCavalry; InLeadCloseup tests it.
    /// </summary>
    const float LeadCloseupStart = 2.2f;
    const float LeadCloseupEnd = 4.9f;
    /// <summary>
    /// Each sweep's ease onto its rest mark lasts ReturnSeconds, starting at ReturnMps and ending
    /// at rest.
    /// </summary>
    const float ReturnSeconds = 5.25f;
    const float ReturnMps = 3.45f;
    /// <summary>
    /// Blade contacts are simulated only up to this clock time. Later MoveCavalry calls pose the
    /// riders without testing hits, and the tally is logged once.
    /// </summary>
    const float ContactSimEnd = 13.45f;

    /// <summary>
    /// Unscaled time of the next horde ground sample.
    /// </summary>
    float nextGroundSample;
    /// <summary>
    /// Clock of the fixed-step contact simulation. It trails cavalryTime by at most one step and
    /// stops at ContactSimEnd.
    /// </summary>
    float chargeSim;
    int mountedHits;
    /// <summary>
    /// chargeReady is set once the cavalry exists and freezes MoveHorde. reared lets the lead
    /// horse's rear fire only once, quietReplay mutes effects during RestoreCavalry, and
    /// chargeReported gates the single contact log.
    /// </summary>
    bool chargeReady, reared, quietReplay, chargeReported;
    /// <summary>
    /// Current charge clock; MoveCavalry never moves it backward.
    /// </summary>
    float cavalryTime;
    /// <summary>
    /// Ground query and origin, taken from PrepareHorde or PrepareCavalry. Shade marks, rider
    /// positions and camera heights all go through ground(yard + offset).
    /// </summary>
    Func<Vector3, Vector3> ground;
    Vector3 yard;
    readonly List<ChargeShade> horde = new();
    readonly List<Rider> riders = new();
    readonly List<Material> mountedMaterials = new();
    /// <summary>
    /// Cached ground height per shade; a value of zero counts as not yet sampled.
    /// </summary>
    readonly float[] hordeFloor = new float[HordeCount];

    internal Transform SwordProp => sword.transform;
    /// <summary>
    /// Lead is the first rider. It is null until PrepareCavalry has built the riders, and
    /// FrameCavalry does nothing while it is null.
    /// </summary>
    internal Transform Lead => riders.Count > 0 ? riders[0].root : null;
    /// <summary>
    /// Eye point of the first rider's pose, or zero before any riders exist.
    /// </summary>
    internal Vector3 AlexandraEye => riders.Count > 0 ? riders[0].pose.EyePoint : Vector3.zero;
    internal AudioSource Score => music;
    /// <summary>
    /// Counts tracks actually started by Music, not repeated requests for the running track.
    /// </summary>
    internal int ScoreStarts { get; private set; }
    internal int MountedContacts => mountedHits;
    /// <summary>
    /// Counts shades that are still active. Impact deactivates each shade it hits, so this falls as
    /// MountedContacts rises.
    /// </summary>
    internal int RemainingChargeShades
    {
        get
        {
            var count = 0;
            foreach (var shade in horde)
                if (shade.body.gameObject.activeSelf) count++;
            return count;
        }
    }

    /// <summary>
    /// Creates an empty child kept at its local origin, because worldPositionStays is false.
    /// </summary>
    static Transform Node(string name, Transform p) { var t = new GameObject(name).transform; t.SetParent(p, false); return t; }
    /// <summary>
    /// Case-insensitive name search over the parent and all descendants, inactive ones included. It
    /// returns the first match in hierarchy order, or null.
    /// </summary>
    static Transform Find(Transform parent, string name)
    {
        foreach (var t in parent.GetComponentsInChildren<Transform>(true))
            if (string.Equals(t.name, name, StringComparison.OrdinalIgnoreCase)) return t;
        return null;
    }
    /// <summary>
    /// Loads Res + path and throws on a missing asset, so required art fails at construction rather
    /// than later in the flow.
    /// </summary>
    static T Need<T>(string path) where T : UnityEngine.Object
    {
        var value = Resources.Load<T>(Res + path);
        if (!value) throw new InvalidOperationException("Finale resource missing: " + path);
        return value;
    }
    /// <summary>
    /// Builds every persistent piece up front; the boss prefab and its three right-arm bones are
    /// required, and their absence throws. The order matters: rest rotations are captured before
    /// any aim, and the ward, beams and light all exist before HideBeam and HideShield run.
    /// </summary>
    internal PresnomortFinaleArt(OpeningPlay game, Transform env)
    {
        play = game;
        root = Node("Финал · Пресноморт и рассвет", play.transform);
        hostiles = Node("Безвкусники", root); decor = Node("Свет и пыль", root);
        var shader = Shader.Find("Standard");
        // Materials created with new here belong to this object and are destroyed one by one in
        // Dispose, since they are not children of root.
        standard = new Material(shader) { color = new Color(0.115f, 0.079f, 0.047f) };
        standard.SetFloat("_Glossiness", 0.24f);
        cloth = new Material(shader) { color = new Color(0.17f, 0.29f, 0.22f) };
        lightMetal = new Material(shader) { color = Gold };
        lightMetal.EnableKeyword("_EMISSION");
        lightMetal.SetColor("_EmissionColor", Gold * 0.65f);
        horseMats = new Material[3];
        var coats = new[] { new Color(0.53f, 0.52f, 0.49f), new Color(0.27f, 0.14f, 0.11f), new Color(0.11f, 0.13f, 0.13f) };
        for (var i = 0; i < horseMats.Length; i++)
        {
            horseMats[i] = new Material(shader) { color = coats[i] };
            horseMats[i].SetFloat("_Glossiness", 0.25f);
        }
        // Uses the additive particle material if present and otherwise a sprite shader. ink is
        // used by every line renderer and as the fallback dust material.
        var additive = Resources.Load<Material>("Opening/Tone_Legacy_Shaders_Particles_Additive");
        ink = additive ? new Material(additive) : new Material(Shader.Find("Sprites/Default"));

        Boss = Node("Лорд Пресноморт", hostiles);
        actor = UnityEngine.Object.Instantiate(Need<GameObject>("Presnomort"), Boss, false);
        // The prefab's own colliders and animators are switched off. The arm is posed by hand in
        // AimBoss, and hits register only through BossReceiver. Skinned renderers keep updating
        // offscreen so the hand-posed mesh keeps current bounds.
        foreach (var collider in actor.GetComponentsInChildren<Collider>(true)) collider.enabled = false;
        foreach (var animator in actor.GetComponentsInChildren<Animator>(true)) animator.enabled = false;
        foreach (var renderer in actor.GetComponentsInChildren<SkinnedMeshRenderer>(true)) renderer.updateWhenOffscreen = true;
        arm = Find(actor.transform, "upperarm_r"); elbow = Find(actor.transform, "lowerarm_r"); hand = Find(actor.transform, "hand_r");
        if (!arm || !elbow || !hand) throw new InvalidOperationException("Legacy Presnomort's right arm rig not found");
        // Captured once, before any AimBoss call, as the fixed starting pose for every solve.
        armRest = arm.localRotation; elbowRest = elbow.localRotation;
        // Trigger sphere at the boss's chest height. It is registered with the spark system but
        // disabled until the caller enables it, and Dispose unregisters it.
        BossReceiver = Boss.gameObject.AddComponent<SphereCollider>();
        BossReceiver.center = new Vector3(0, 1.3f, 0); BossReceiver.radius = 0.64f;
        BossReceiver.isTrigger = true; BossReceiver.enabled = false;
        play.Magic.AddSparkReceiver(BossReceiver);

        // Tip is created under the boss and then reparented under the wand, so AimBoss can place
        // the whole wand through Tip.parent.
        Tip = Node("Кончик палочки", Boss);
        var wand = Node("Костяная палочка", Boss);
        Wedge(wand, "Рукоять", Vector3.zero, new Vector3(0.055f, 0.09f, 0.055f), standard);
        Wedge(wand, "Острие", Vector3.up * 0.218f, new Vector3(0.021f, 0.139f, 0.021f), lightMetal);
        // Tip sits 0.37 above the wand's origin, beyond the point piece at 0.218.
        Tip.SetParent(wand, false); Tip.localPosition = Vector3.up * 0.37f;
        heroBeam = Line("Золотой луч", Gold, 0.105f, 17);
        bossBeam = Line("Зелёный луч", Green, 0.11f, 17);
        ward = new PresnomortWard(decor, Resources.Load<Shader>("Opening/PresnomortWard"));
        // Starts dark. Beam and Aromantum set its intensity, and HideBeam returns it to zero.
        point = Lamp("Столкновение лучей", decor, Gold, 9f, 0f);
        rim = Lamp("Боковой свет Пресноморта", Boss, new Color(0.56f, 0.76f, 1f), 7f, 1.45f);
        rim.transform.localPosition = new Vector3(0.75f, 2.1f, 1.6f);
        dragon = Node("Аромантум · дымный дракон", decor);
        dragon.gameObject.SetActive(false);
        // Beams, dragon and ward start hidden until the flow shows them.
        HideBeam(); HideShield();

        dust = Node("Дым и искры", decor).gameObject.AddComponent<ParticleSystem>();
        // World-space simulation leaves emitted particles where they spawned. Emission is off, so
        // particles come only from the explicit Emit calls in Burst and Impact.
        var main = dust.main; main.loop = true; main.maxParticles = 1100; main.simulationSpace = ParticleSystemSimulationSpace.World; main.playOnAwake = false;
        var emission = dust.emission; emission.enabled = false;
        var colorOverLifetime = dust.colorOverLifetime; colorOverLifetime.enabled = true;
        var gradient = new Gradient();
        // Alpha falls from 0.6 to 0.3 by 42% of a particle's life, then to 0. Size eases from 27%
        // to full over the same life.
        gradient.SetKeys(new[] { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) },
            new[] { new GradientAlphaKey(0.6f, 0), new GradientAlphaKey(0.3f, 0.42f), new GradientAlphaKey(0, 1) });
        colorOverLifetime.color = gradient;
        var sizeLifetime = dust.sizeOverLifetime; sizeLifetime.enabled = true;
        sizeLifetime.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0f, 0.27f, 1f, 1f));
        var particleRenderer = dust.GetComponent<ParticleSystemRenderer>();
        var soft = Resources.Load<Material>("Opening/Tone_Legacy_Shaders_Particles_Alpha_Blended");
        particleRenderer.sharedMaterial = soft ? soft : ink;
        // Playing with emission disabled adds no particles by itself.
        dust.Play();
        music = Node("Музыка финала", root).gameObject.AddComponent<AudioSource>();
        // Looping music at reduced volume; Music assigns the clip.
        music.loop = true; music.playOnAwake = false; music.volume = 0.45f; music.ignoreListenerPause = false;
        cues = Node("Звуки финала", root).gameObject.AddComponent<AudioSource>();
        cues.playOnAwake = false;

        sword = Node("Меч Себерина", root).gameObject;
        PresnomortSwordVisual.Mount(sword.transform);
        // If the hero's wand grip is found, it is shrunk rather than hidden when the sword is
        // drawn. Its scale is read here as the value to restore.
        wandVisual = Find(play.Harry.transform, "WandGrip");
        wandScale = wandVisual ? wandVisual.localScale : Vector3.one;
        sword.SetActive(false);
        // Builds the smoke-dragon head from primitives under the hidden dragon node: a muzzle
        // sphere, then one horn and one eye for each of side = −1 and side = 1.
        var muzzle = Wedge(dragon, "Дымная морда", new Vector3(0, 0, 0.15f), new Vector3(0.26f, 0.2f, 0.62f), lightMetal, PrimitiveType.Sphere);
        for (var side = -1; side <= 1; side += 2)
        {
            var horn = Wedge(dragon, "Рог", new Vector3(side * 0.11f, 0.17f, -0.08f), new Vector3(0.043f, 0.19f, 0.054f), lightMetal);
            horn.localRotation = Quaternion.Euler(-33, 0, side * -34);
            Wedge(muzzle, "Искра-глаз", new Vector3(side * 0.49f, 0.31f, 0.09f), Vector3.one * 0.27f, standard, PrimitiveType.Sphere);
        }
    }

    /// <summary>
    /// Point light without shadows, placed at the parent's origin.
    /// </summary>
    static Light Lamp(string name, Transform parent, Color color, float range, float power)
    {
        var light = Node(name, parent).gameObject.AddComponent<Light>();
        light.type = LightType.Point; light.color = color; light.range = range;
        light.intensity = power; light.shadows = LightShadows.None;
        return light;
    }
    /// <summary>
    /// Makes a primitive child with its collider disabled and destroyed, so the prop cannot stop
    /// rays or the camera's sphere cast. It gets the shared material given as finish, and the
    /// transform is returned for further posing.
    /// </summary>
    static Transform Wedge(Transform parent, string name, Vector3 p, Vector3 size, Material finish, PrimitiveType type = PrimitiveType.Cylinder)
    {
        var go = GameObject.CreatePrimitive(type); go.name = name;
        var c = go.GetComponent<Collider>(); c.enabled = false; UnityEngine.Object.Destroy(c);
        go.transform.SetParent(parent, false); go.transform.localPosition = p; go.transform.localScale = size;
        go.GetComponent<Renderer>().sharedMaterial = finish;
        return go.transform;
    }
    /// <summary>
    /// Toggles the whole boss, including the wand, the rim light and BossReceiver, since they are
    /// all children of Boss.
    /// </summary>
    internal void ShowBoss(bool on) => Boss.gameObject.SetActive(on);
    /// <summary>
    /// Last mood applied. Dispose uses it to decide whether lighting must be reset.
    /// </summary>
    float darkness;
    // The world's lights are captured once and mixed from that capture, so no
    // state can shut the capital's sun off for good.
    Color sky0, eq0, ground0, fog0;
    /// <summary>
    /// Set once a baseline is captured. It is cleared when the mood returns to near zero, so the
    /// next non-zero call recaptures the scene's current lights.
    /// </summary>
    bool moodCaptured;
    /// <summary>
    /// Blends ambient sky, equator, ground and fog from the captured baseline toward a tint chosen
    /// by the sign of value, using strength = |value|. For example, value 0.5 moves the sky 0.5 ×
    /// 0.67 = 0.335 of the way to the night tint, and value −1 moves it 0.67 toward the dawn tint.
    /// </summary>
    internal void SetMood(float value)
    {
        if (!moodCaptured && Mathf.Abs(value) > 0.001f)
        {
            sky0 = RenderSettings.ambientSkyColor;
            eq0 = RenderSettings.ambientEquatorColor;
            ground0 = RenderSettings.ambientGroundColor;
            fog0 = RenderSettings.fogColor;
            moodCaptured = true;
        }
        // A near-zero value with nothing captured leaves the scene unchanged.
        if (!moodCaptured) return;
        darkness = value;
        var strength = Mathf.Abs(value);
        // +: Pryde's sickly night. -: dawn over Sebero.
        var tint = value >= 0f ? new Color(0.3f, 0.4f, 0.38f) : new Color(0.99f, 0.63f, 0.35f);
        RenderSettings.ambientSkyColor = Color.Lerp(sky0, tint, strength * 0.67f);
        RenderSettings.ambientEquatorColor = Color.Lerp(eq0, tint * 0.46f, strength * 0.69f);
        RenderSettings.ambientGroundColor = Color.Lerp(ground0, tint * 0.27f, strength * 0.6f);
        RenderSettings.fogColor = Color.Lerp(fog0, tint, strength * 0.62f);
        // At zero strength every Lerp above returned the captured colour exactly, so the scene is
        // fully restored before the capture is released.
        if (Mathf.Abs(value) < 0.001f) moodCaptured = false;
    }

    /// <summary>
    /// Turns the boss toward target, solves a two-bone arm so the hand reaches a point ahead of the
    /// shoulder, and points the wand from the hand at target. strength lifts and extends the reach.
    /// At 0 the hand goes 0.67 forward and 0.30 below the shoulder; at 1 it goes 0.88 forward and
    /// 0.02 below, both 0.12 to the right.
    /// </summary>
    internal void AimBoss(Vector3 target, float strength)
    {
        var flat = OpeningPlay.Flat(target - Boss.position);
        // When the flattened offset is under 0.2 m, the heading is left as it was.
        if (flat.sqrMagnitude > 0.04f) Boss.rotation = Quaternion.LookRotation(flat);
        // Solve from the rest pose, so each solve starts from the same reach.
        arm.localRotation = armRest; elbow.localRotation = elbowRest;
        var handTarget = arm.position + Boss.forward * (0.67f + 0.21f * strength) + Boss.right * 0.12f - Vector3.up * (0.30f - 0.28f * strength);
        var upper = Vector3.Distance(arm.position, elbow.position);
        var lower = Vector3.Distance(elbow.position, hand.position);
        var toTarget = handTarget - arm.position;
        // Clamped so that a triangle with sides upper, lower and reach always exists. A target
        // beyond reach is approached along the same axis.
        var reach = Mathf.Clamp(toTarget.magnitude, Mathf.Abs(upper - lower) + 0.01f, upper + lower - 0.01f);
        var axis = toTarget.normalized;
        // The elbow bends toward the boss's right and downward, perpendicular to the
        // shoulder-to-target axis.
        var bendDir = Vector3.ProjectOnPlane(Boss.right - Vector3.up * 0.7f, axis).normalized;
        // Law of cosines gives the cosine of the angle at the shoulder. For example, upper 0.30,
        // lower 0.25 and reach 0.40 give (0.09 + 0.16 − 0.0625) / 0.24 ≈ 0.78, so the elbow lands
        // 0.23 along the axis and 0.19 off it.
        var along = (upper * upper + reach * reach - lower * lower) / Mathf.Max(0.001f, 2 * upper * reach);
        along = Mathf.Clamp(along, -1, 1);
        var targetBend = arm.position + axis * (upper * along) + bendDir * (upper * Mathf.Sqrt(1 - along * along));
        // First the upper arm turns so the elbow lands on the solved bend point, then the forearm
        // turns so the hand lands reach along the axis. This order is needed because the second
        // rotation reads the elbow's new position.
        arm.rotation = Quaternion.FromToRotation(elbow.position - arm.position, targetBend - arm.position) * arm.rotation;
        elbow.rotation = Quaternion.FromToRotation(hand.position - elbow.position, arm.position + axis * reach - elbow.position) * elbow.rotation;
        var heading = (target - hand.position).normalized;
        // The wand, Tip's parent, is placed 6 cm past the hand with its up axis aimed at target,
        // the same axis the tip is offset along.
        Tip.parent.SetPositionAndRotation(hand.position + heading * 0.06f, Quaternion.FromToRotation(Vector3.up, heading));
    }
    /// <summary>
    /// World-space line under decor with n points and the shared ink material. Callers must fill
    /// all n positions.
    /// </summary>
    internal LineRenderer Line(string name, Color color, float width, int n, bool loop = false)
    {
        var l = Node(name, decor).gameObject.AddComponent<LineRenderer>();
        l.useWorldSpace = true; l.sharedMaterial = ink;
        l.positionCount = n; l.loop = loop; l.widthMultiplier = width;
        l.startColor = l.endColor = color; l.numCornerVertices = 2; l.numCapVertices = 2;
        l.shadowCastingMode = ShadowCastingMode.Off; l.receiveShadows = false;
        return l;
    }
    /// <summary>
    /// Places n points evenly on a horizontal circle; the line must already hold at least n
    /// positions. With loop set, the last point joins the first.
    /// </summary>
    internal void Ring(LineRenderer line, Vector3 p, float radius, Color color, int n)
    {
        line.startColor = line.endColor = color;
        for (var i = 0; i < n; i++)
        {
            var t = i * Mathf.PI * 2 / n;
            line.SetPosition(i, p + new Vector3(Mathf.Cos(t) * radius, 0, Mathf.Sin(t) * radius));
        }
    }
    /// <summary>
    /// Fills every position from a to b with a wobble scaled by sin(πk), so both ends stay pinned
    /// and the middle moves most; t animates the phase. The line needs at least two positions,
    /// since k divides by n − 1.
    /// </summary>
    void Arc(LineRenderer line, Vector3 a, Vector3 b, float t, float scale)
    {
        var axis = (b - a).normalized;
        var side = Vector3.Cross(axis, Vector3.up);
        var n = line.positionCount;
        for (var i = 0; i < n; i++)
        {
            var k = (float)i / (n - 1);
            var envelope = Mathf.Sin(Mathf.PI * k) * scale;
            var point = Vector3.Lerp(a, b, k);
            point += side * (envelope * Mathf.Sin(t * 38 + i * 2.7f))
                + Vector3.up * (envelope * Mathf.Cos(i * 2.23f - t * 42));
            line.SetPosition(i, point);
        }
    }
    /// <summary>
    /// Draws both beams meeting at Lerp(a, b, balance). At balance 0 the meeting point sits on a
    /// and the boss beam spans the whole gap; at 1 it sits on b. The collision light follows the
    /// meeting point, flickering between 2.3 and 3.7, with three gold sparks every fourth frame.
    /// </summary>
    internal void Beam(Vector3 a, Vector3 b, float balance, float age)
    {
        heroBeam.enabled = bossBeam.enabled = true;
        var joined = Vector3.Lerp(a, b, balance);
        heroBeam.startColor = heroBeam.endColor = Gold;
        bossBeam.startColor = bossBeam.endColor = Green;
        Arc(heroBeam, a, joined, age, 0.10f);
        Arc(bossBeam, b, joined, age, 0.13f);
        point.transform.position = joined;
        point.intensity = 3 + Mathf.Sin(age * 40) * 0.7f;
        point.color = Gold;
        if (Time.frameCount % 4 == 0) Burst(joined, Gold, 3);
    }

    // Picture, not a label: one golden dragon spiral between the two lords.
    internal void Aromantum(Vector3 origin, Vector3 target, float k)
    {
        // The head travels from origin to target while swaying sideways through 1.5 sine periods
        // of amplitude 1.13, over a vertical hump that peaks at 2.1 when k = 0.5.
        var along = target - origin; var side = Vector3.Cross(along.normalized, Vector3.up);
        var head = Vector3.Lerp(origin, target, k) + side * (Mathf.Sin(k * Mathf.PI * 3) * 1.13f)
            + Vector3.up * (Mathf.Sin(k * Mathf.PI) * 2.1f);
        // Only the hero beam shows here, arcing from origin to the moving head.
        heroBeam.enabled = true; bossBeam.enabled = false;
        Arc(heroBeam, origin, head, k * 4f, 0.14f);
        point.transform.position = head; point.intensity = 5.7f; point.color = Gold;
        dragon.gameObject.SetActive(true);
        if (along.sqrMagnitude > 0.01f) dragon.SetPositionAndRotation(head, Quaternion.LookRotation(along));
        // Scale eases from 0.35 at k = 0 to 1.42 at k = 1.
        dragon.localScale = Vector3.one * Mathf.SmoothStep(0.35f, 1.42f, k);
        // Every second frame emits a puff at the head and a wing puff on each side behind it,
        // their spread pulsing with k. With alpha 0.6 to 0.7, Burst treats these as ash puffs
        // rather than sparks.
        if (Time.frameCount % 2 == 0)
        {
            Burst(head, new Color(1f, 0.87f, 0.62f, 0.7f), 10);
            var wing = side * (0.36f + Mathf.Abs(Mathf.Sin(k * 30)) * 0.51f);
            Burst(head + wing - along.normalized * 0.3f, new Color(1f, 0.87f, 0.62f, 0.6f), 3);
            Burst(head - wing - along.normalized * 0.3f, new Color(1f, 0.87f, 0.62f, 0.6f), 3);
        }
    }
    /// <summary>
    /// Hides both beams and the dragon and darkens the collision light. The constructor calls it so
    /// everything starts hidden.
    /// </summary>
    internal void HideBeam() { heroBeam.enabled = bossBeam.enabled = false; dragon.gameObject.SetActive(false); point.intensity = 0; }
    /// <summary>
    /// Shield drawing and timing belong to the ward; these three methods only forward to it.
    /// </summary>
    internal void Shield(Vector3 p, Vector3 f, float amount, float dt) => ward.Update(p, f, amount, dt);
    internal void ShieldImpact(Vector3 p, bool reflected) => ward.Impact(p, reflected);
    internal void HideShield() => ward.Hide();

    /// <summary>
    /// Emits n particles around at through the shared dust system, with size, speed and life chosen
    /// by the colour rule below.
    /// </summary>
    internal void Burst(Vector3 at, Color color, int n)
    {
        // Dark or translucent colours are ash: large, slow-dying puffs; bright ones are small sparks.
        var cold = color.r < 0.55f && color.g < 0.6f || color.a < 0.85f;
        // For example, Ash has alpha 0.77, so it counts as cold, while opaque Gold fails both
        // tests and makes sparks. Because && binds before ||, any translucent colour is cold
        // whatever its hue.
        for (var i = 0; i < n; i++)
        {
            var v = UnityEngine.Random.insideUnitSphere;
            var emit = new ParticleSystem.EmitParams
            {
                position = at + v * (cold ? 0.45f : 0.12f),
                velocity = v * (cold ? 0.63f : 2.2f) + Vector3.up * 0.4f,
                startColor = color,
                startSize = cold ? UnityEngine.Random.Range(0.33f, 0.92f) : UnityEngine.Random.Range(0.024f, 0.11f),
                startLifetime = cold ? UnityEngine.Random.Range(0.72f, 1.55f) : UnityEngine.Random.Range(0.20f, 0.57f)
            };
            dust.Emit(emit, 1);
        }
    }
    /// <summary>
    /// Loads the clip from the Cues folder on every call; a missing clip plays nothing.
    /// </summary>
    internal void Cue(string cue, float volume = 0.85f)
    {
        var clip = Resources.Load<AudioClip>(Res + "Cues/" + cue);
        if (clip) cues.PlayOneShot(clip, volume);
    }
    /// <summary>
    /// Switches the looping finale track and ignores a repeat of the current name.
    /// </summary>
    internal void Music(string name)
    {
        if (track == name) return;
        // Only silence a score that was actually running, and re-enable it on Dispose.
        if (!previousScore)
        {
            // Searched again on each new track until a running score is found. Once one is
            // remembered, it is not looked up again.
            var previous = play.GetComponentInChildren<OpeningScore>();
            if (previous && previous.enabled) { previousScore = previous; previous.enabled = false; }
        }
        track = name;
        // "battle" loads from the legacy score folder with a plain Load. Any other name must exist
        // under the finale's Music folder, or Need throws.
        music.clip = name == "battle" ? Resources.Load<AudioClip>("Opening/LegacyScore/battle") : Need<AudioClip>("Music/" + name);
        music.loop = true; music.Play();
        ScoreStarts++;
    }
    /// <summary>
    /// Shows or hides the sword prop. The wand grip is shrunk to 0.001 instead of being disabled,
    /// and its captured scale comes back when the sword is put away.
    /// </summary>
    internal void EquipSword(bool on)
    {
        sword.SetActive(on);
        if (wandVisual) wandVisual.localScale = on ? Vector3.one * 0.001f : wandScale;
        if (on) AttachHeroSword();
    }
    /// <summary>
    /// Snaps the prop to the hero's hand grip, oriented along the hero's sword direction. It does
    /// nothing while the sword is hidden, so it can be called every frame.
    /// </summary>
    internal void AttachHeroSword()
    {
        if (!sword.activeSelf) return;
        var harry = play.Harry; var hand = harry.HandGrip;
        // Pose the prop itself at the hand grip, along the sword direction.
        sword.transform.SetPositionAndRotation(hand.position, Quaternion.LookRotation(harry.SwordDirection, Vector3.up));
    }
    /// <summary>
    /// Created lazily by whichever of Shade or PrepareHorde runs first, then shared by both.
    /// </summary>
    FacultyShade06.Set shadeSet;
    /// <summary>
    /// Creates a battle shade under hostiles with the given id; horde shades use ids from 100 up.
    /// </summary>
    internal Transform Shade(int id)
    {
        if (shadeSet == null) shadeSet = new FacultyShade06.Set(hostiles);
        var stage = Node("Боевой безвкусник " + id, hostiles);
        shadeSet.Add(stage, hostiles, id, true);
        return stage;
    }

    /// <summary>
    /// mobRoot and cavalry mark that PrepareHorde and PrepareCavalry have already run; banquet
    /// marks PrepareFeast.
    /// </summary>
    Transform mobRoot, cavalry, banquet;

    /// <summary>
    /// mark is the shade's parked charge position. hit is the clock time of its contact, or −1
    /// while unhit.
    /// </summary>
    sealed class ChargeShade
    {
        internal Transform body; internal Vector3 mark;
        internal float hit = -1f;
    }
    // Each rider's turn past the runout line and return to his rest mark, paced by arc length.
    sealed class ChargeSweep
    {
        /// <summary>
        /// Each arc-length table holds Samples + 1 cumulative distances, one table for the turn and
        /// one for the return.
        /// </summary>
        const int Samples = 64;
        readonly float lane, returnLane, radius, turnSeconds, turnBow;
        /// <summary>
        /// a ends the turn at the runout line on the return lane. b lies 2.35 to the left of a, so
        /// the return leaves along the turn's final leftward heading. c sits 1.72 behind the rest
        /// mark d, so the rider arrives facing restFacing.
        /// </summary>
        readonly Vector3 a, b, c, d, restFacing;
        readonly float[] turn = new float[Samples + 1], home = new float[Samples + 1];
        internal readonly float Runout;
        /// <summary>
        /// Builds both curves and their cumulative length tables by summing 64 chord lengths each.
        /// The tables let Param map a travelled distance back to a curve parameter.
        /// </summary>
        internal ChargeSweep(int rider, float runout, float returnLane, float radius,
                             float turnSeconds, float turnBow, Vector3 rest)
        {
            this.lane = PresnomortFinaleArt.Lane(rider); this.returnLane = returnLane;
            this.radius = radius; this.turnSeconds = turnSeconds; this.turnBow = turnBow;
            this.d = rest;
            Runout = ExitX + runout; a = new Vector3(Runout, 0, returnLane);
            b = a + Vector3.left * 2.35f;
            // At rest each rider faces back toward the hero's charge offset.
            var offset = PresnomortFinaleArt.ChargeHeroOffset - d;
            restFacing = offset.normalized;
            c = d - restFacing * 1.72f;
            var u = Turn(0, out var unused); var h = Home(0, out unused);
            for (var i = 1; i <= Samples; i++)
            {
                var nextTurn = Turn(i / (float)Samples, out unused);
                var nextHome = Home(i / (float)Samples, out unused);
                turn[i] = turn[i - 1] + Vector3.Distance(nextTurn, u);
                home[i] = home[i - 1] + Vector3.Distance(nextHome, h);
                u = nextTurn; h = nextHome;
            }
        }
        /// <summary>
        /// Half-loop from (Runout, lane) heading +x to a = (Runout, returnLane) heading −x. With x
        /// = sin(πf), the rider swings out to Runout + radius at f = 0.5. z moves from lane to
        /// returnLane by (1 − cos)/2, plus a bow term that is zero at both ends. dir is the
        /// normalised derivative of the position.
        /// </summary>
        Vector3 Turn(float f, out Vector3 dir)
        {
            if (f <= 0) { dir = Vector3.right; return new Vector3(Runout, 0, lane); }
            if (f >= 1) { dir = Vector3.left; return a; }
            var angle = Mathf.PI * f;
            var x = Mathf.Sin(angle);
            var toward = Mathf.Cos(angle);
            var bow = 2f * turnBow;
            var z = Mathf.Lerp(lane, returnLane, (1 - toward) * 0.5f) + bow * x * x * toward;
            dir = new Vector3(radius * toward, 0,
                x * ((returnLane - lane) * 0.5f + bow * (2 - 3 * x * x))).normalized;
            return new Vector3(Runout + radius * x, 0, z);
        }
        // Cubic Bezier from the end of the turn onto the rest mark.
        Vector3 Home(float f, out Vector3 dir)
        {
            // At f = 1 the rider is exactly on the rest mark with the rest facing, which is what
            // CavalrySettled checks for.
            if (f >= 1) { dir = restFacing; return d; }
            // De Casteljau evaluation of the cubic; dir is the tangent through the two
            // second-level points.
            var ab = Vector3.Lerp(a, b, f); var bc = Vector3.Lerp(b, c, f); var cd = Vector3.Lerp(c, d, f);
            var near = Vector3.Lerp(ab, bc, f); var far = Vector3.Lerp(bc, cd, f);
            dir = (far - near).normalized;
            return Vector3.Lerp(near, far, f);
        }
        /// <summary>
        /// Binary-searches the sample interval that contains distance, then interpolates linearly
        /// inside it, returning a parameter in 0..1. Distances beyond either end clamp through
        /// InverseLerp. For example, a distance halfway between lengths[10] and lengths[11] returns
        /// 10.5 / 64.
        /// </summary>
        static float Param(float[] lengths, float distance)
        {
            int lo = 0, hi = Samples;
            while (hi - lo > 1) { int m = (lo + hi) / 2; if (distance < lengths[m]) hi = m; else lo = m; }
            return (lo + Mathf.InverseLerp(lengths[lo], lengths[hi], distance)) / Samples;
        }
        // Cubic Hermite over arc length with the given start and end speeds.
        static float Travel(float total, float seconds, float f, float v0, float v1, out float speed)
        {
            // Position runs from 0 to total, using start speed v0 and end speed v1 (scaled by
            // seconds) as Hermite tangents, and speed is its time derivative. The turn starts at
            // GallopMps and ends at ReturnMps, and the return starts at ReturnMps and ends at 0,
            // so speed stays continuous across both joins.
            float y0 = v0 * seconds, y1 = v1 * seconds, f2 = f * f;
            speed = (6 * f * (1 - f) * total + (3 * f2 - 4 * f + 1) * y0 +
                     (3 * f2 - 2 * f) * y1) / seconds;
            return total * f2 * (3 - 2 * f) + y0 * f * (1 - f) * (1 - f) + y1 * f2 * (f - 1);
        }
        /// <summary>
        /// Maps the time since the rider reached its runout line to a position, heading and gait:
        /// the turn for turnSeconds, the return for ReturnSeconds, then parked. gait is speed
        /// divided by GallopMps and clamped, so it is 1 entering the turn and 0 once parked.
        /// </summary>
        internal Vector3 At(float elapsed, out Vector3 dir, out float gait)
        {
            Vector3 position;
            float speed;
            if (elapsed < turnSeconds)
            {
                var distance = Travel(turn[Samples], turnSeconds, elapsed / turnSeconds,
                                      GallopMps, ReturnMps, out speed);
                position = Turn(Param(turn, distance), out dir);
            }
            else if (elapsed < turnSeconds + ReturnSeconds)
            {
                var distance = Travel(home[Samples], ReturnSeconds, (elapsed - turnSeconds) / ReturnSeconds,
                                      ReturnMps, 0, out speed);
                position = Home(Param(home, distance), out dir);
            }
            else { speed = 0; position = d; dir = restFacing; }
            gait = Mathf.Clamp01(speed / GallopMps);
            return position;
        }
    }

    /// <summary>
    /// Per-rider parts, plus the contact state that AdvanceCharge reads and writes.
    /// </summary>
    sealed class Rider
    {
        internal Transform root, horse, passenger, grip, blade;
        internal PresnomortBanner banner;
        internal PresnomortMountedRig.Tack tack;
        internal PresnomortMountedRig pose;
        internal Animator motion;
        internal LineRenderer trail;
        /// <summary>
        /// Clock time of the rider's last blade contact. The −100 start keeps the blend-out in
        /// AdvanceCharge inactive until a first hit.
        /// </summary>
        internal float contactTime = -100f;
        internal Vector3 contactDirection;
        /// <summary>
        /// Holds the blade edge's last 10 positions, newest first. The history shifts each contact
        /// step and feeds the trail.
        /// </summary>
        internal readonly Vector3[] streak = new Vector3[10]; // tip, then down the edge
    }
    /// <summary>
    /// Creates the horde once: HordeCount shades at origin under their own node, registered with
    /// ids 100 + i, then placed by MoveHorde at time 0. Later calls do nothing, even with a
    /// different origin.
    /// </summary>
    internal void PrepareHorde(Vector3 origin, Func<Vector3, Vector3> floor)
    {
        if (mobRoot) return;
        yard = origin; ground = floor;
        mobRoot = Node("Орда • пыль Пресноморта", hostiles);
        if (shadeSet == null) shadeSet = new FacultyShade06.Set(hostiles);
        for (var i = 0; i < HordeCount; i++)
        {
            var body = Node("Тень " + i, mobRoot);
            body.position = yard;
            horde.Add(new ChargeShade { body = body });
            shadeSet.Add(body, mobRoot, 100 + i, true);
        }
        MoveHorde(origin, 0, 0);
    }
    /// <summary>
    /// Places the horde approaching the origin in three waves of up to 13 shades spread on an arc.
    /// sec drives arrival: each wave starts 4.5 s after the previous one and closes from far to
    /// near over 44 s, with a small sway.
    /// </summary>
    internal void MoveHorde(Vector3 origin, float sec, float unusedScatter)
    {
        // Once the charge owns the horde, nothing may retarget it.
        if (chargeReady) return;
        // A first call only builds the horde, which PrepareHorde places at time 0; this call's sec
        // is not applied.
        if (!mobRoot) { PrepareHorde(origin, play.FloorAt); return; }
        var sampleGround = Time.unscaledTime >= nextGroundSample;
        if (sampleGround) nextGroundSample = Time.unscaledTime + 0.22f;
        for (var i = 0; i < horde.Count; i++)
        {
            var t = horde[i].body;
            // For example, shade 14 is in wave 1 at place 1. Its lane angle is Lerp(−1.88, 1.74,
            // 1.31 / 12.6) ≈ −1.50 rad, which puts it almost straight out on the −x side.
            var wave = i / 13; var place = i % 13;
            var lane = Mathf.Lerp(-1.88f, 1.74f, (place + wave * 0.31f) / 12.6f);
            // Wave 1 starts arriving at sec 4.5 and is fully in at 48.5; before its start, arrive
            // stays at 0.
            var arrive = Mathf.Clamp01((sec - wave * 4.5f) / 44);
            var depth = Mathf.Lerp(10.7f + wave * 2.35f, 4.2f + wave * 1.7f, arrive)
                        + Mathf.Sin(sec * 0.53f + i * 0.79f) * 0.48f;
            // Polar placement: the angle lane turns from +z toward +x, and z is compressed to 81%.
            // Shades face back toward the origin.
            var offset = new Vector3(Mathf.Sin(lane) * depth, 0, Mathf.Cos(lane) * depth * 0.81f);
            var position = origin + offset;
            // Clamped to a box around the origin that reaches further toward −x.
            position.x = Mathf.Clamp(position.x, origin.x - 14f, origin.x + 9.8f);
            position.z = Mathf.Clamp(position.z, origin.z - 4.6f, origin.z + 5.9f);
            // The ground is sampled on a timer, not every frame.
            if (sampleGround || hordeFloor[i] == 0) hordeFloor[i] = ground(position).y;
            // Shades hover 0.85 above the ground with a 0.14 bob.
            position.y = hordeFloor[i] + 0.85f + 0.14f * Mathf.Sin(sec * 2.6f + i * 1.83f);
            t.position = position;
            t.rotation = Quaternion.LookRotation(-offset)
                         * Quaternion.Euler(5f * Mathf.Sin(sec * 1.7f + i), 0,
                                            4f * Mathf.Sin(i - sec * 1.8f));
        }
    }

    /// <summary>
    /// Builds the five riders once, each from the required horse prefab and animator controller,
    /// with seated art and a sword under the grip. It then parks the horde on charge marks and
    /// starts the clock at 0. The horde is built first if missing, and yard and ground are taken
    /// from this call.
    /// </summary>
    internal void PrepareCavalry(Vector3 origin, Func<Vector3,Vector3> floor)
    {
        if (cavalry) return;
        if (!mobRoot) PrepareHorde(origin, floor);
        yard = origin; ground = floor;
        cavalry = Node("Конница SEBERO", root);
        // The playback component's callback re-poses the riders at the current clock without
        // contacts. Before the charge is ready, the callback does nothing.
        cavalry.gameObject.AddComponent<PresnomortMountPlayback>().Refresh = () =>
        {
            if (chargeReady) AdvanceCharge(cavalryTime, false);
        };
        var horseSource = Need<GameObject>("Riders/Horse");
        var motionSource = Need<RuntimeAnimatorController>("Riders/HorseMotion");
        var chestnut = Resources.Load<Texture2D>("Opening/PresnomortFinale/Riders/ChestnutHorse");
        Material chestnutMaterial = null;
        // If the chestnut texture loads, one shared material carrying it replaces every horse
        // material slot below. Dispose destroys it along with the other mounted materials.
        if (chestnut)
        {
            chestnutMaterial = new Material(Shader.Find("Standard")) { name = "ChestnutHorse · authored coat and tack", color = Color.white, mainTexture = chestnut };
            chestnutMaterial.SetFloat("_Glossiness", 0.29f);
            mountedMaterials.Add(chestnutMaterial);
        }
        for (var r = 0; r < RiderCount; r++)
        {
            var rider = new Rider { root = Node(r == 0 ? "Александра · ведущая" : "Всадник SEBERO " + r, cavalry) };
            riders.Add(rider);
            rider.horse = UnityEngine.Object.Instantiate(horseSource, rider.root, false).transform;
            rider.motion = rider.horse.GetComponentInChildren<Animator>();
            // A horse without an animator gets one, so motion is never null. Root motion is off
            // because positions come from ChargeRoute.
            if (!rider.motion) rider.motion = rider.horse.gameObject.AddComponent<Animator>();
            rider.motion.runtimeAnimatorController = motionSource; rider.motion.applyRootMotion = false;
            rider.motion.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            var head = Find(rider.horse, "Head"); var hips = Find(rider.horse, "Hips");
            if (head && hips)
            {
                // Rotates the horse model so the Flat of its hips-to-head vector points along the
                // root's forward, whatever axis the prefab was built on. This is skipped when that
                // vector is under 0.1 m.
                var nose = OpeningPlay.Flat(head.position - hips.position);
                if (nose.sqrMagnitude > 0.01f) rider.horse.rotation = Quaternion.FromToRotation(nose.normalized, rider.root.forward) * rider.horse.rotation;
            }
            rider.tack = PresnomortMountedRig.BindTack(rider.horse, rider.root, standard, lightMetal, chestnut);
            foreach (var renderer in rider.horse.GetComponentsInChildren<Renderer>(true))
            {
                var materials = renderer.sharedMaterials;
                // Without the chestnut material, RecolorCoat decides which slots get a coat. Rider
                // r gets coat (r + 1) % 3, so rider 0 gets the second coat.
                for (var i = 0; i < materials.Length; i++)
                {
                    if (chestnutMaterial) materials[i] = chestnutMaterial;
                    else if (PresnomortMountedRig.RecolorCoat(materials[i], renderer)) materials[i] = horseMats[(r + 1) % horseMats.Length];
                }
                renderer.sharedMaterials = materials;
            }
            foreach (var collider in rider.horse.GetComponentsInChildren<Collider>(true)) collider.enabled = false;
            Transform passenger, seat;
            rider.passenger = passenger = seat = Node("Седло · всадник", rider.root);
            rider.grip = Node("Правая кисть · хват", seat);
            // Riders 0 and 1 get their own seated art with required shaders, and rider 1 throws if
            // its art cannot be built. The remaining riders share the company rig in cloth and
            // standard materials.
            if (r == 0) rider.pose = PresnomortMountedRig.Alexandra(seat, rider.grip, Need<Shader>("Riders/SeatedAlexandra"), mountedMaterials);
            else if (r == 1)
            {
                if (!OpeningYuri091.TryCreate(seat, out passenger, out _, out var eyes, out var mouth, out var lids, out _)) throw new InvalidOperationException("Mounted Yuri art missing");
                rider.pose = PresnomortMountedRig.Yuri(seat, rider.grip, eyes, mouth, lids, Need<Shader>("Riders/SeatedYuri"), mountedMaterials);
            }
            else rider.pose = PresnomortMountedRig.Company(seat, rider.grip, cloth, standard);
            // Held forward by the grip, not baked into the art.
            rider.blade = Node("Меч в правой руке", rider.grip); rider.blade.localScale = Vector3.one;
            PresnomortSwordVisual.Mount(rider.blade);
            // The trail starts off; AdvanceCharge enables it only while the rider is inside a
            // cutting window.
            rider.trail = Line("След клинка " + r, new Color(1f, 0.88f, 0.6f, 0.84f), 0.085f, rider.streak.Length);
            rider.trail.enabled = false;
            // Banners go on riders 0, 2 and 4. Elsewhere banner stays null, hence the ?. in
            // AdvanceCharge.
            if (r % 2 == 0) rider.banner = PresnomortBanner.Mount(rider.root, r, standard, lightMetal);
        }
        // Order matters here. Marks must exist before chargeReady is set, and chargeReady must be
        // true before MoveCavalry(0), which otherwise returns early.
        SetChargeMarks();
        chargeReady = true;
        MoveCavalry(0);
    }
    // Each shade parks on its rider's lane, one row per wave.
    void SetChargeMarks()
    {
        // For example, shade 23 belongs to rider 3, row 23 / 5 % 3 = 1 and ripple 1. It parks at x
        // = Wave(1) + 0.08 = 1.53 and z = Lane(3) − 0.83 = 1.77 from the yard, 0.94 above the
        // ground.
        for (var i = 0; i < horde.Count; i++)
        {
            var shade = horde[i];
            var rider = i % RiderCount; var place = i / RiderCount % WaveCount; var ripple = i / 15;
            var lane = Lane(rider) - TargetLateral + (ripple - 1) * 0.16f;
            var local = new Vector3(Wave(place) + (ripple - 1) * 0.65f + rider % 2 * 0.08f, 0, lane);
            shade.mark = ground(yard + local) + Vector3.up * (0.84f + ripple % 2 * 0.10f);
            shade.body.position = shade.mark;
        }
    }
    /// <summary>
    /// True only when the clock is at least ChargeParkedAt and all five riders exist. In addition,
    /// each rider's root must sit within 1 cm of its route end, face within about 2.6° of the route
    /// direction, and have zero gait.
    /// </summary>
    internal bool CavalrySettled
    {
        get
        {
            if (!chargeReady || cavalryTime < ChargeParkedAt || riders.Count != RiderCount) return false;
            for (var i = 0; i < riders.Count; i++)
            {
                ChargeRoute(i, PresnomortChargeClock.RouteTime(cavalryTime), out var position, out var direction, out var gait);
                var probe = riders[i].root;
                if (gait > 0f || OpeningPlay.Flat(probe.position - yard - position).sqrMagnitude > 0.0001f || Vector3.Dot(probe.forward, direction) < 0.999f) return false;
            }
            return true;
        }
    }
    /// <summary>
    /// Requires the clock at its end, all riders parked, all 38 shades hit and none still active.
    /// </summary>
    internal bool ChargeComplete => cavalryTime >= ChargeDuration && CavalrySettled
        && MountedContacts == HordeCount && RemainingChargeShades == 0;
    internal float CavalryTime => cavalryTime;
    internal int MountedRiderCount => riders.Count;
    internal Transform CavalryRider(int index) => riders[index].root;
    /// <summary>
    /// Gait from the route at the current clock, using the same RouteTime mapping as AdvanceCharge.
    /// </summary>
    internal float CavalryGait(int index)
    {
        ChargeRoute(index, PresnomortChargeClock.RouteTime(cavalryTime), out _, out _, out var gait);
        return gait;
    }
    // Jump the charge to its end without particles or sound.
    internal void RestoreCavalry()
    {
        // Runs MoveCavalry to the end with quietReplay set. Contacts are still counted, but shades
        // go through Hide instead of Play and no particles or sound are made. The finally clears
        // the flag even if a step throws.
        if (!chargeReady || cavalryTime >= ChargeDuration) return;
        quietReplay = true;
        try { MoveCavalry(ChargeDuration); } finally { quietReplay = false; }
    }
    /// <summary>
    /// Advances the charge to time, clamped between the current clock and ChargeDuration, so an
    /// earlier time adds nothing. Contacts are simulated in fixed steps, then one non-contact pass
    /// poses riders, animators, banners and trails at the exact time.
    /// </summary>
    internal void MoveCavalry(float time)
    {
        if (!chargeReady) return;
        time = Mathf.Clamp(time, cavalryTime, ChargeDuration);
        // The lead horse rears once, on the first call that lands between 0.72 and 1.6. A jump
        // past that window skips it, and quiet replays never trigger it.
        if (!quietReplay && !reared && time >= 0.72f && time < 1.6f)
        {
            reared = true;
            riders[0].motion.SetTrigger("Rear");
        }
        // At gallop a rider covers 7.6 / 120 ≈ 0.063 m per step, small next to the 0.34 m contact
        // radius.
        const float step = 1f / 120f;
        var simulateTo = Mathf.Min(time, ContactSimEnd);
        // Contacts are simulated at a fixed 120 Hz step up to the end of the contact window.
        while (chargeSim + step < simulateTo)
        { chargeSim += step; AdvanceCharge(chargeSim, true); }
        // This pass also runs once time is past ContactSimEnd, so riders keep moving after
        // contacts stop.
        AdvanceCharge(time, false);
        cavalryTime = time;
        // Logs once, the first time the clock reaches the end of the contact window.
        if (!chargeReported && time >= ContactSimEnd)
        {
            chargeReported = true;
            Debug.Log($"FINALE_MOUNTED_CONTACTS {MountedContacts}/{horde.Count} remaining={RemainingChargeShades}");
        }
    }

    /// <summary>
    /// Riders 0 to 4 ride at z −1.9, −0.4, 1.1, 2.6 and 4.1 from the yard. Each later rider starts
    /// 0.56 further back and launches 0.28 s later.
    /// </summary>
    static float Lane(int rider) => -1.9f + rider * 1.5f;
    static float Wave(int wave) => -3.2f + wave * 4.65f;
    static float StartX(int rider) => -21.2f - rider * 0.56f;
    static float Launch(int rider) => 2.85f + rider * 0.28f;

    // Distance covered by an eased ramp up to the gallop speed, then flat-out.
    static float AdvanceX(int rider, float t, float exitX = ExitX)
    {
        // During the ramp, speed is GallopMps × smoothstep(r), which matches GallopBlend, and the
        // ramp covers GallopMps × GallopRamp / 2 = 7.41 m. For example, rider 0 launches at 2.85
        // and is at x = −21.2 + 7.41 = −13.79 at 4.8. It then gains 7.6 m each second until
        // clamped at exitX.
        var sinceLaunch = Mathf.Max(0f, t - Launch(rider));
        var r = Mathf.Clamp01(sinceLaunch / GallopRamp);
        var distance = GallopMps * (GallopRamp * r * r * r * (1f - 0.5f * r)
            + Mathf.Max(0f, sinceLaunch - GallopRamp));
        return Mathf.Min(exitX, StartX(rider) + distance);
    }
    static float GallopBlend(int rider, float t) =>
        Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((t - Launch(rider)) / GallopRamp));
    internal static bool InLeadCloseup(float t) => t >= LeadCloseupStart && t < LeadCloseupEnd;
    /// <summary>
    /// Time at which the straight gallop reaches ExitX, since the ramp costs GallopRamp / 2 seconds
    /// against flat-out travel. For rider 0 this is 2.85 + 0.975 + 30.6 / 7.6 ≈ 7.85.
    /// </summary>
    static float PassEnd(int rider) => Launch(rider) + GallopRamp / 2f + (ExitX - StartX(rider)) / GallopMps;
    // One route per rider: the straight gallop up to the runout line, then the
    // authored turn and return onto the rest mark.
    static void ChargeRoute(int rider, float t, out Vector3 p, out Vector3 dir, out float gait)
    {
        // local is the time since the rider reached its own runout line, which is ExitX shifted by
        // the sweep's runout. Before that, the rider gallops straight along its lane, clamped at
        // the runout. For example, rider 0's runout is 8.335, so its sweep starts about 0.14 s
        // before PassEnd(0).
        var sweep = Sweeps[rider];
        var local = t - PassEnd(rider) - (sweep.Runout - ExitX) / GallopMps;
        if (local > 0)
        {
            p = sweep.At(local, out dir, out gait);
            return;
        }
        p = new Vector3(AdvanceX(rider, t, sweep.Runout), 0, Lane(rider));
        dir = Vector3.right;
        gait = GallopBlend(rider, t);
    }
    /// <summary>
    /// Poses one moment of the charge. Active shades bob on their marks, and each rider is placed
    /// on its route, posed, and has its sword aimed. With contacts, the blade trail advances and
    /// hits are tested; without them, animators, banners and trail visibility update instead.
    /// </summary>
    void AdvanceCharge(float t, bool contacts)
    {
        var route = PresnomortChargeClock.RouteTime(t);
        for (var i = 0; i < horde.Count; i++)
        {
            var shade = horde[i];
            if (!shade.body.gameObject.activeSelf) continue;
            shade.body.position = shade.mark + Vector3.up * (0.032f * Mathf.Sin(route * 4.3f + i));
            shade.body.rotation = Quaternion.LookRotation(Vector3.left);
        }
        for (var r = 0; r < riders.Count; r++)
        {
            var rider = riders[r];
            // Straight-gallop x, clamped at ExitX, which decides the wave window below.
            var x = AdvanceX(r, route);
            var lane = Lane(r);
            ChargeRoute(r, route, out var local, out var horizontal, out var gait);
            rider.root.SetPositionAndRotation(ground(yard + local), Quaternion.LookRotation(horizontal));
            if (!contacts)
            {
                rider.motion.SetFloat("Speed", gait);
                rider.motion.speed = Mathf.Lerp(0.70f, 1f, PresnomortChargeClock.RouteRate(t));
            }

            var wave = -1; var age = 0f;
            // A wave window spans from 2.15 before its row's x to 1.62 past it, and age is the
            // 0..1 progress through it. For wave 1, whose row is at 1.45, the window runs from
            // −0.70 to 3.07, and x = 1.19 gives age ≈ 0.5.
            for (var i = 0; i < WaveCount; i++)
                if (x > Wave(i) - 2.15f && x < Wave(i) + 1.62f && route <= PassEnd(r)) { wave = i; age = Mathf.InverseLerp(Wave(i) - 2.15f, Wave(i) + 1.62f, x); break; }
            // Blades cut only in the middle of the window, where 0.2 < age < 0.86.
            var inSweep = wave >= 0 && age > 0.2f && age < 0.86f;
            // Resting sword direction: mostly up, tipped slightly forward and to the right.
            var guard = (rider.root.up * 0.97f + rider.root.forward * 0.24f + rider.root.right * 0.16f).normalized;
            // rear rises from 0 to 1 and back across the window, peaking at mid-window; outside
            // any window it is 0.
            var rear = wave < 0 ? 0 : Mathf.Sin(Mathf.PI * Mathf.SmoothStep(0, 1, age));
            rider.pose.Pose(rider.tack, gait, rear, !contacts);
            var direction = guard;
            if (wave >= 0)
            {
                // Aim at the nearest unhit shade of this wave, or ease toward the wave's line.
                var target = new Vector3(yard.x + Wave(wave) + Mathf.Lerp(TargetLateral * 2, -1.57f, age),
                    horde[r + wave * RiderCount].mark.y + ChestHeight, yard.z + lane - TargetLateral);
                // Index r + wave × RiderCount is this rider's first shade in the row and supplies
                // the target height. Only unhit shades of this rider and row within 1.2 m of the
                // grip become targets. Without one, the sword eases toward the row's line as rear
                // grows, reaching it fully at rear ≈ 0.61.
                var closest = 1.2f; bool active = false;
                if (inSweep) for (var i = r; i < horde.Count; i += RiderCount)
                    {
                        var shade = horde[i];
                        if (i / RiderCount % WaveCount != wave || shade.hit >= 0f) continue;
                        var candidate = CloakChest(shade);
                        var awayFromGrip = Vector3.Distance(rider.grip.position, candidate);
                        if (awayFromGrip < closest) { closest = awayFromGrip; target = candidate; active = true; }
                    }
                // A Slerp weight of 1 locks onto a found shade; otherwise the weight grows with
                // rear.
                direction = Vector3.Slerp(guard, (target - rider.grip.position).normalized,
                    active ? 1f : Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(rear * 1.65f)));
            }
            // Blend out of the last contact's direction over 0.095 s.
            var aftereffect = t - rider.contactTime;
            // For example, 0.05 s after a hit the smoothstep weight is about 0.54, so the sword
            // sits a little past halfway from the hit direction to the new aim.
            if (!contacts && aftereffect < 0.095f) direction = Vector3.Slerp(rider.contactDirection, direction, Mathf.SmoothStep(0, 1, aftereffect / 0.095f));
            rider.pose.AimSword(direction, !contacts);
            if (!contacts)
            {
                rider.banner?.Tick(t, gait, rear);
                rider.trail.enabled = inSweep;
                continue;
            }
            // The contact segment runs from ContactBase to ContactTip along the blade's forward.
            // Outside a cutting window the history collapses onto the tip, so the next trail
            // starts from one point.
            var edge = rider.blade.TransformPoint(Vector3.forward * PresnomortSwordVisual.ContactTip);
            if (!inSweep) { for (var i = 0; i < rider.streak.Length; i++) rider.streak[i] = edge; continue; }
            for (var i = rider.streak.Length - 1; i > 0; i--) rider.streak[i] = rider.streak[i - 1];
            rider.streak[0] = edge; rider.trail.SetPositions(rider.streak);
            var heel = rider.blade.TransformPoint(Vector3.forward * PresnomortSwordVisual.ContactBase);
            // Tests this rider's unhit, active shades in the current row against the blade
            // segment; several can be hit in one step.
            for (var i = r; i < horde.Count; i += RiderCount)
            {
                var shade = horde[i];
                if (i / RiderCount % WaveCount != wave || shade.hit >= 0f) continue;
                if (!shade.body.gameObject.activeSelf) continue;
                if (!BladeContact(heel, edge, CloakChest(shade), CloakRadius, out var point)) continue;
                rider.contactTime = t; rider.contactDirection = direction;
                Impact(shade, t, point, rider.root.right, r);
            }
        }
    }
    /// <summary>
    /// Point 0.303 above the shade's body, used both for blade tests and for aiming.
    /// </summary>
    static Vector3 CloakChest(ChargeShade shade) =>
        shade.body.position + Vector3.up * ChestHeight;
    // The nearest point of the blade segment to the body.
    internal static bool BladeContact(Vector3 edge, Vector3 tip, Vector3 body, float radius, out Vector3 touch)
    {
        // Projects body onto the segment, clamped to its ends, with the Max keeping the division
        // finite for a zero-length segment. For example, a segment from (0,0,0) to (0,0,1) and
        // body (0.2,0,0.5) give touch (0,0,0.5). That is 0.2 away, a contact for radius 0.34.
        var span = tip - edge;
        touch = edge + span * Mathf.Clamp01(Vector3.Dot(body - edge, span)
            / Mathf.Max(1e-6f, span.sqrMagnitude));
        return (touch - body).sqrMagnitude <= radius * radius;
    }
    /// <summary>
    /// Records the hit, counts it and hides the shade. Unless replaying quietly, it also bursts
    /// sparks at the touch point, ash behind the shade and a spray of ash motes, and stores the hit
    /// for camera framing.
    /// </summary>
    void Impact(ChargeShade shade, float time, Vector3 touch, Vector3 away, int rider)
    {
        shade.hit = time; mountedHits++;
        if (quietReplay) PresnomortShadeDissolve.Hide(shade.body);
        if (!quietReplay) PresnomortShadeDissolve.Play(shade.body);
        shade.body.gameObject.SetActive(false);
        // Quiet replays skip particles and sound.
        if (quietReplay) return;
        // The spray drifts along away, which is the rider's right, and toward +x.
        var rearward = (away * TargetLateral + Vector3.right * 0.29f).normalized;
        Burst(touch, new Color(1f, 0.91f, 0.69f), 13);
        Burst(shade.body.position + rearward * 0.19f, Ash, 16);
        for (var i = 0; i < 15; i++)
        {
            var v = UnityEngine.Random.insideUnitSphere;
            dust.Emit(new ParticleSystem.EmitParams
            {
                position = shade.body.position + v * 0.37f,
                velocity = rearward * (0.75f + v.z * 0.5f) + v * 1.7f + Vector3.up * 0.53f,
                startColor = Color.Lerp(ColdAsh, Ash, (v.y + 1f) * 0.5f),
                startSize = 0.047f + v.sqrMagnitude * 0.08f,
                startLifetime = 0.42f + v.sqrMagnitude * 0.68f
            }, 1);
        }
        // For under a second after impactAt, FrameCavalry eases its target toward impactPoint.
        impactAt = time; impactPoint = touch; impactRider = rider; // aftermath framing
        // Only the lead rider's contacts are heard.
        if (rider == 0) Cue("duel_push", 0.36f);
    }
    /// <summary>
    /// The −100 start keeps the camera push inactive until the first hit.
    /// </summary>
    float impactAt = -100f; Vector3 impactPoint; int impactRider;

    // One continuous camera: wide for the rush, riders up close, then a slow pull beside them.
    internal void FrameCavalry(Camera cam, Vector3 harry, float t)
    {
        // Two clocks are mixed here: raw t picks the wide and close-up shots, and route time picks
        // the later ones.
        if (!Lead) return;
        var route = PresnomortChargeClock.RouteTime(t);
        var subject = Lead.position; Vector3 eye, target;
        float fov;
        // Four shots by time. Wide until LeadCloseupStart, then the lead close-up until
        // LeadCloseupEnd, then a follow shot until route 7.76. Last comes a group shot on riders 2
        // and 4 that blends into FrameSweep between route 8.35 and 8.92.
        if (t < LeadCloseupStart)
        {
            // Wide shot of the rush across the yard.
            var start = yard + new Vector3(-7.2f, 0, 0.7f);
            // Aimed at a fixed yard point ahead of the start line, seen from high up and far back
            // on −z.
            target = ground(start) + Vector3.up * 1.05f;
            eye = target + new Vector3(-1.2f, 8.4f, -23.9f); fov = 64;
        }
        else if (InLeadCloseup(t))
        {
            // Over the close-up the camera eases from a nearer forward offset to a wider side one.
            // It targets a point between the rider's eye and 0.36 along the blade.
            var f = Mathf.SmoothStep(0f, 1f,
                Mathf.InverseLerp(LeadCloseupStart, LeadCloseupEnd, t));
            var blade = riders[0].blade;
            var eyes = AlexandraEye;
            var tip = blade.TransformPoint(Vector3.forward * 0.36f);
            target = Vector3.Lerp(eyes, tip, 0.24f) - Vector3.up * 0.21f + Lead.forward * 0.08f;
            eye = target + Lead.forward * Mathf.Lerp(2.8f, 2.48f, f)
                + Lead.right * Mathf.Lerp(2.57f, 2.88f, f) + Vector3.up * 0.42f;
            fov = 36;
        }
        else if (route < 7.76f)
        {
            // Follow the lead rider, leaning toward her latest contact.
            var push = Mathf.Clamp01((t - impactAt) / 0.76f);
            // A lead-rider hit within 0.76 s pulls the target up to 42% of the way to the impact
            // point, fading linearly.
            eye = subject + new Vector3(1.62f, 2.24f, -4.65f);
            target = subject + new Vector3(0.38f, 1.22f, -0.45f);
            if (push < 1f && impactRider == 0) target = Vector3.Lerp(target, impactPoint, 0.42f * (1 - push));
            fov = 47;
        }
        else
        {
            // Frames the point between riders 2 and 4. Here a hit by any rider within 0.74 s pulls
            // the target toward it.
            var midpoint = Vector3.Lerp(riders[2].root.position, riders[4].root.position, 0.52f);
            eye = midpoint + new Vector3(-2.65f, 3.7f, -7.2f);
            target = midpoint + new Vector3(0.3f, 1.27f, -0.5f);
            fov = 53;
            var push = Mathf.Clamp01((t - impactAt) / 0.74f);
            if (push < 1f) target = Vector3.Lerp(target, impactPoint, 0.4f * (1 - push));
            // Then blend into the wide sweep framing.
            var scan = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(8.35f, 8.92f, route));
            if (scan > 0f) { FrameSweep(harry, route, out var scanEye, out var scanTarget, out var scanFov); eye = Vector3.Lerp(eye, scanEye, scan); target = Vector3.Lerp(target, scanTarget, scan); fov = Mathf.Lerp(fov, scanFov, scan); }
        }
        // Keeps the eye at least 1.65 above the ground beneath it. A 0.15-radius sphere cast from
        // the target then pulls the eye in front of any non-trigger collider, but no closer than
        // 0.6.
        eye.y = Mathf.Max(ground(eye).y + 1.65f, eye.y);
        var distance = Vector3.Distance(target, eye);
        var direction = (eye - target).normalized;
        if (Physics.SphereCast(target, 0.15f, direction, out var hit, distance, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
            eye = target + direction * Mathf.Max(0.6f, hit.distance - 0.19f);
        cam.transform.SetPositionAndRotation(eye, Quaternion.LookRotation(target - eye));
        cam.fieldOfView = fov;
    }
    /// <summary>
    /// Frames the box spanning all riders, shifting toward the hero between route 10.3 and 12.85.
    /// Between 12.05 and 16.75 the camera then moves from a high rear-right offset to a lower left
    /// one, and fov narrows from 58 to 43.
    /// </summary>
    void FrameSweep(Vector3 harry, float t, out Vector3 eye, out Vector3 subject, out float fov)
    {
        var center = Lead.position; var front = center; var back = center;
        foreach (var rider in riders)
        {
            // Component-wise min and max give an axis-aligned box, not the nearest and farthest
            // rider.
            front = Vector3.Min(front, rider.root.position); back = Vector3.Max(back, rider.root.position);
        }
        var lineCenter = (front + back) * 0.5f;
        // Shift from the riders' line toward the hero.
        var recovery = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(10.3f, 12.85f, t));
        var bothLords = Vector3.Lerp(lineCenter, harry, recovery);
        var focus = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(12.05f, 16.75f, t));
        // Centre of the box that contains both the riders and the blended focus point, raised by a
        // height that eases from 1.46 to 1.
        subject = (Vector3.Min(front, bothLords) + Vector3.Max(back, bothLords)) * 0.5f + Vector3.up * Mathf.Lerp(1.46f, 1f, focus);
        eye = subject + Vector3.Lerp(new Vector3(3.2f, 6.6f, -13.1f), new Vector3(-6.5f, 5.25f, -9.6f), focus);
        fov = Mathf.Lerp(58, 43, focus);
    }

    /// <summary>
    /// Hides the hostiles and riders without destroying them; Dispose destroys them with root.
    /// </summary>
    internal void ClearHostiles()
    {
        hostiles.gameObject.SetActive(false);
        if (cavalry) cavalry.gameObject.SetActive(false);
        foreach (var r in riders) r.trail.enabled = false;
    }
    /// <summary>
    /// Builds once, and only while the play reports being inside. The banquet hangs under the
    /// interior, not root, so Dispose destroys it separately.
    /// </summary>
    internal void PrepareFeast()
    {
        if (banquet || !play.IsInside) return;
        banquet = Node("Пир · Кубок Себерина", play.Interior);
        // A chalice raised just in front of the hall's director spot.
        var chalice = Node("Кубок факультетов", banquet);
        // Placed 0.62 in front of the hall's director spot and 0.85 up.
        chalice.position = play.Hall.DirectorSpot.position + play.Hall.DirectorSpot.forward * 0.62f + Vector3.up * 0.85f;
        Wedge(chalice, "Ножка", Vector3.up * 0.11f, new Vector3(0.091f, 0.13f, 0.091f), lightMetal, PrimitiveType.Cylinder);
        Wedge(chalice, "Кубок", Vector3.up * 0.27f, new Vector3(0.29f, 0.22f, 0.29f), lightMetal, PrimitiveType.Sphere);
        var lamp = Lamp("Тёплый свет пира", banquet, new Color(1f, 0.66f, 0.3f), 13, 2.7f);
        lamp.transform.position = chalice.position + Vector3.up * 2.3f;
    }

    /// <summary>
    /// Order matters here. The sword is put away while the wand's scale is still known, lighting is
    /// reset only if a mood was left applied, and the earlier score is re-enabled. Destroying root
    /// removes all created objects, while materials made with new are destroyed one by one.
    /// </summary>
    public void Dispose()
    {
        ward.Dispose(); play.Magic?.RemoveSparkReceiver(BossReceiver);
        EquipSword(false);
        if (Mathf.Abs(darkness) > 0.001f) SetMood(0f);
        if (banquet) UnityEngine.Object.Destroy(banquet.gameObject);
        if (previousScore) previousScore.enabled = true;
        music.Stop(); cues.Stop();
        UnityEngine.Object.Destroy(root.gameObject);
        foreach (var material in horseMats) UnityEngine.Object.Destroy(material);
        foreach (var material in mountedMaterials) UnityEngine.Object.Destroy(material);
        UnityEngine.Object.Destroy(standard); UnityEngine.Object.Destroy(ink); UnityEngine.Object.Destroy(cloth);
        UnityEngine.Object.Destroy(lightMetal);
    }
}
