/*
 * Builds animated cloud banks and bird flocks under a new child of the environment and hides the
 * named artwork renderers they stand in for. Create loads shaders and data from Resources. It
 * builds the birds only if their shader is supported, and the clouds only if their shader is
 * supported and the data asset exists. It then calls Place once. While play is ready, outdoors,
 * unpaused and not in the journal, LateUpdate advances a private clock and calls Place. Place uses
 * that shared clock to wrap every cloud copy onto a tile grid around the camera and to pose every
 * bird along its Route. OnDestroy re-enables the hidden renderers and destroys everything
 * registered through Own.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// Opening exterior living sky.  Replaces the two flat artwork cards at their existing
/// locations with reusable cumulus sculptures and grouped birds whose wing strokes, folded
/// glides, and circuits are placed by closed Catmull-Rom flight routes.  It owns all
/// renderers, materials, and meshes it creates; destroying it restores the replaced card renderers.
/// </summary>
[DefaultExecutionOrder(65)]
public sealed class OpeningLivingSky : MonoBehaviour
{
    /// <summary>
    /// Retire compares these names exactly against MeshRenderer names, so only renderers with
    /// exactly these names are hidden.
    /// </summary>
    const string BankArt = "ART_Cloud_1180_Sky_broken_cloud_banks_wit";
    const string SwiftArt = "ART_Water_0017_Lake_swifts_above_the_head";
    /// <summary>
    /// Period, in local units, over which cloud drift wraps; each bank also gets a 3×3 grid of
    /// copies spaced one Tile apart.
    /// </summary>
    const float Tile = 530;
    const float Tau = Mathf.PI * 2;
    static readonly int Stroke = Shader.PropertyToID("_Stroke"), Fold = Shader.PropertyToID("_Fold");
    /// <summary>
    /// One block is reused for every bird; Pose sets both properties before each SetPropertyBlock
    /// call.
    /// </summary>
    MaterialPropertyBlock strokeBlock;
    OpeningPlay play;
    readonly List<UnityEngine.Object> owned = new List<UnityEngine.Object>();
    /// <summary>
    /// Only the renderers that Retire itself disabled, so OnDestroy never turns on artwork that was
    /// already off.
    /// </summary>
    readonly List<Renderer> replaced = new List<Renderer>();
    readonly List<Bank> banks = new List<Bank>();
    readonly List<Bird> birds = new List<Bird>();
    Material feather;
    Mesh rook, martin;
    /// <summary>
    /// Kept as a double and reduced by Mod before it becomes a float, so phases keep their
    /// precision as the clock grows.
    /// </summary>
    double clock;

    sealed class Bank
    {
        public Transform t;
        public MeshRenderer draw;
        public Vector3 basePos;
        public Vector2 wind;
        /// <summary>
        /// Which neighbouring tile this copy occupies; each ranges from -1 to 1.
        /// </summary>
        public int tx, tz;
    }

    // Closed Catmull–Rom route by equal arc length, sampled at the constant flight speed.
    sealed class Route
    {
        readonly Vector3[] points;
        readonly float[] arc;
        public readonly float length;
        const int Steps = 16;
        public Route(params Vector3[] pts)
        {
            points = pts;
            // Steps samples per segment plus one closing sample at u = n. For example, 8 points
            // give 129 entries, where arc[0] = 0 and arc[128] is the whole loop length.
            arc = new float[pts.Length * Steps + 1];
            // Curve(0) equals pts[0] because the spline passes through p1 when f is 0.
            Vector3 prev = pts[0];
            for (int i = 1; i < arc.Length; i++)
            {
                Vector3 p = Curve(i / (float)Steps);
                arc[i] = arc[i - 1] + Vector3.Distance(prev, p);
                prev = p;
            }
            length = arc[arc.Length - 1];
        }
        Vector3 Curve(float u)
        {
            // The integer part of u picks the segment, and indices wrap modulo n to close the
            // loop; at u = n, i % n is 0, so the curve returns to the first point.
            int i = Mathf.FloorToInt(u), n = points.Length;
            float f = u - i;
            Vector3 p0 = points[(i - 1 + n) % n], p1 = points[i % n], p2 = points[(i + 1) % n], p3 = points[(i + 2) % n];
            return 0.5f * (2 * p1 + (-p0 + p2) * f + (2 * p0 - 5 * p1 + 4 * p2 - p3) * (f * f) + (-p0 + 3 * p1 - 3 * p2 + p3) * (f * f * f));
        }
        public Vector3 At(float distance)
        {
            // Repeat wraps any distance into [0, length), including the negative values Pose
            // passes.
            float d = Mathf.Repeat(distance, length);
            int lo = 0, hi = arc.Length - 1;
            // Binary search for the last sample whose arc is at most d; it stops when hi = lo + 1.
            while (hi - lo > 1) { int m = (lo + hi) / 2; if (arc[m] <= d) lo = m; else hi = m; }
            // Interpolates linearly within the bracketing sample, then converts the sample index
            // back to a curve parameter. For example, lo = 20 and halfway gives u = 20.5 / 16 ≈
            // 1.28, which is in segment 1.
            return Curve((lo + Mathf.InverseLerp(arc[lo], arc[hi], d)) / Steps);
        }
    }

    sealed class Bird
    {
        public Route path;
        public Transform t;
        public MeshRenderer renderer;
        /// <summary>
        /// speed is in units per second along the route and delay is a distance offset; side and
        /// rise offset the bird from the route, and beat counts wing cycles per second.
        /// </summary>
        public float speed, delay, side, rise, size, beat, seed;
        public bool swift;
    }

    public static void Create(OpeningPlay play, GameObject env)
    {
        // Also returns if any sky already exists under env, including inactive ones, so repeated
        // calls do not build it twice.
        if (!play || !env || env.GetComponentInChildren<OpeningLivingSky>(true)) return;
        var root = new GameObject("Exterior • rookeries and cloud lanes");
        root.transform.SetParent(env.transform, false);
        var life = root.AddComponent<OpeningLivingSky>();
        life.play = play; life.strokeBlock = new MaterialPropertyBlock();
        var bird = Resources.Load<Shader>("LivingSky/FlightPlumage");
        var cloud = Resources.Load<Shader>("LivingSky/GouacheBanks");
        var data = Resources.Load<TextAsset>("LivingSky/WeatherBanks");
        if (bird && bird.isSupported)
        {
            life.feather = life.Own(new Material(bird) { name = "Rook charcoal / martin ink" });
            life.rook = life.Own(OpeningBirdSculpt.Build(false));
            life.martin = life.Own(OpeningBirdSculpt.Build(true));
            life.MakeFlights();
            // Hides the artwork only after the flights exist, so the artwork stays visible if the
            // shader is missing.
            life.Retire(env, SwiftArt);
        }
        else Debug.LogWarning("OpeningLivingSky: FlightPlumage resource unavailable; retaining lake artwork.");
        if (cloud && cloud.isSupported && data)
        {
            var shapes = life.Unpack(data);
            life.MakeWeather(cloud, shapes);
            life.Retire(env, BankArt);
        }
        else Debug.LogWarning("OpeningLivingSky: cloud resources unavailable; retaining old horizon artwork.");
        // Positions everything before the first LateUpdate; this also enables the in-range clouds,
        // whose renderers start disabled.
        life.Place();
    }

    T Own<T>(T obj) where T : UnityEngine.Object { owned.Add(obj); return obj; }

    void Retire(GameObject env, string exactName)
    {
        // The search includes inactive children.
        foreach (var renderer in env.GetComponentsInChildren<MeshRenderer>(true))
            if (renderer.name == exactName && renderer.enabled) { replaced.Add(renderer); renderer.enabled = false; }
    }

    void OnDestroy()
    {
        // Unity's null check skips renderers that have since been destroyed.
        foreach (var renderer in replaced) if (renderer) renderer.enabled = true;
        foreach (var disposable in owned) if (disposable) Destroy(disposable);
    }

    static Transform Child(string name, Transform parent)
    { var t = new GameObject(name).transform; t.SetParent(parent, false); return t; }

    static MeshRenderer Draw(Transform t, Mesh mesh, Material mat)
    {
        t.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
        var renderer = t.gameObject.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = mat;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false; renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
        renderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
        renderer.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
        return renderer;
    }

    Mesh[] Unpack(TextAsset data)
    {
        // Layout: a uint32 tag and an int32 mesh count, then for each mesh an int32 vertex count
        // and int32 index count, a position and a normal per vertex as three floats each, and
        // uint16 indices.
        using (var r = new BinaryReader(new MemoryStream(data.bytes, false)))
        {
            // The exception propagates out of Create.
            if (r.ReadUInt32() != 0x3143534CU) throw new InvalidDataException("Expected LivingSky cloud sculpture");
            int count = r.ReadInt32(); var meshes = new Mesh[count];
            for (int i = 0; i < count; i++)
            {
                int vc = r.ReadInt32(), ic = r.ReadInt32();
                var vertices = new Vector3[vc]; var normals = new Vector3[vc]; var triangles = new int[ic];
                for (int v = 0; v < vc; v++) { vertices[v] = ReadVector(r); normals[v] = ReadVector(r); }
                for (int k = 0; k < ic; k++) triangles[k] = r.ReadUInt16();
                // Bounds are recalculated because vertices are assigned directly;
                // UploadMeshData(true) frees the CPU-side copy, so the mesh is no longer readable.
                var mesh = Own(new Mesh { name = "Cloud sculpture " + i, vertices = vertices, normals = normals, triangles = triangles }); mesh.RecalculateBounds(); mesh.UploadMeshData(true); meshes[i] = mesh;
            }
            return meshes;
        }
    }

    static Vector3 ReadVector(BinaryReader r) { return new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()); }

    void MakeWeather(Shader shader, Mesh[] shape)
    {
        var under = Own(new Material(shader) { name = "Lower cumulus • apricot and dove" });
        // Copies the skybox colours and sun direction wherever the skybox has them.
        var source = RenderSettings.skybox;
        if (source)
        {
            foreach (string p in new[] { "_Zenith", "_Horizon", "_Lower" })
                if (source.HasProperty(p)) under.SetColor(p, source.GetColor(p));
            if (source.HasProperty("_SunDir")) under.SetVector("_SunDir", source.GetVector("_SunDir"));
        }
        // Cloned after the skybox copy, so it inherits those values and then overrides two
        // colours.
        var high = Own(new Material(under) { name = "High wind-streaked pearl" });
        high.SetColor("_Shade", new Color(0.73f, 0.74f, 0.79f)); high.SetColor("_HalfTone", new Color(0.90f, 0.87f, 0.84f));
        Transform lower = Child("Lower cloud street", transform), upper = Child("High mares' tails", transform);
        // Arguments are shape index, base position, scale, yaw and whether the bank is high. Each
        // call makes nine copies that share basePos and differ only by tile.
        Action<int, float, float, float, float, float, float, float, bool> create = (id, x, y, z, sx, sy, sz, yaw, aloft) =>
        {
            for (int tx = -1; tx <= 1; tx++) for (int tz = -1; tz <= 1; tz++)
            {
                var t = Child("Bank " + banks.Count, aloft ? upper : lower);
                t.localRotation = Quaternion.Euler(0, yaw, 0); t.localScale = new Vector3(sx, sy, sz);
                var renderer = Draw(t, shape[id], aloft ? high : under); renderer.enabled = false;
                banks.Add(new Bank { t = t, draw = renderer, tx = tx, tz = tz, basePos = new Vector3(x, y, z),
                    wind = aloft ? new Vector2(.62f, .16f) : new Vector2(.34f, .065f) });
            }
        };
        // Fourteen calls create 126 banks. Shape indices reach 5, so the data must hold at least
        // six meshes.
        create(1, -54, 96, 68, 10, 10, 11, -17, false); create(0, 8, 111, 86, 9, 8, 11, 4, false);
        create(3, 85, 97, 178, 13, 12, 13, 9, false); create(1, -73, 89, 154, 15, 15, 17, -17, false);
        create(3, 88, 83, 132, 17, 16, 16, 13, false); create(0, -175, 70, 43, 16, 11, 15, 54, false);
        create(2, 205, 76, -45, 19, 12, 16, -52, false); create(3, -110, 76, -180, 17, 15, 17, 32, false);
        create(0, 33, 66, -150, 13, 10, 13, -15, false); create(2, 211, 87, 238, 14, 13, 14, 46, false);
        create(5, 11, 121, 215, 15, 7, 16, -22, true); create(4, 183, 134, 33, 19, 8, 13, -49, true);
        create(4, -175, 119, -56, 20, 6, 13, 21, true); create(5, 92, 141, -220, 20, 9, 17, -18, true);
    }

    /// <summary>
    /// Floored modulo that stays in [0, period) for negative v; for example, Mod(-1, 530) = 529.
    /// </summary>
    static float Mod(double v, float period) { return (float)(v - System.Math.Floor(v / period) * period); }

    void LateUpdate()
    {
        if (!play || !play.Ready || play.IsInside || play.Paused || play.Journal) return;
        // A long frame advances the clock by at most 0.1 s.
        clock += Mathf.Min(Time.deltaTime, .1f); Place();
    }

    void Place()
    {
        // All placement is in this object's local space; without a Lens the camera is taken as the
        // origin.
        Vector3 camera = play.Lens != null ? transform.InverseTransformPoint(play.Lens.Cam.transform.position) : Vector3.zero;
        foreach (var b in banks)
        {
            // Drift is wrapped to one Tile, so ox stays within [basePos.x, basePos.x + Tile).
            float ox = b.basePos.x + Mod(clock * b.wind.x, Tile), oz = b.basePos.z + Mod(clock * b.wind.y, Tile);
            // Rounding picks the tile nearest the camera and tx/tz add a neighbour. For example,
            // ox = 46 and camera.x = 600 give round(1.045) = 1, so tx -1, 0 and 1 land at 46, 576
            // and 1106.
            var p = new Vector3(ox + (Mathf.RoundToInt((camera.x - ox) / Tile) + b.tx) * Tile, b.basePos.y,
                oz + (Mathf.RoundToInt((camera.z - oz) / Tile) + b.tz) * Tile);
            // Squared distance avoids a square root; copies outside the radius keep their old
            // position and are disabled.
            bool inRadius = (p - camera).sqrMagnitude < 396900f;
            if (inRadius) b.t.localPosition = p;
            if (b.draw.enabled != inRadius) b.draw.enabled = inRadius;
        }
        foreach (var bird in birds) Pose(bird);
    }

    static Vector3 P(float x, float y, float z) { return new Vector3(x, y, z); }

    void MakeFlights()
    {
        var south = new Route(P(-25, 22, 7), P(-13, 21.4f, 11.2f), P(2, 21.2f, 12.3f), P(16, 23.1f, 9.3f), P(28, 25, -4), P(18, 21, -16), P(0, 18.5f, -19), P(-18, 21, -12));
        Flock("South gate martins", south, true, 7.7f, 0, 3, .62f);
        var court = new Route(P(20, 38, 29), P(7, 40, 29), P(-12, 40, 28), P(-29, 38, 21), P(-37, 38, 8), P(-25, 36, 1), P(-3, 36, 2), P(19, 36, 9), P(30, 38, 20));
        Flock("Court jackdaws", court, false, 7.1f, 1, 3, .80f);
        var forest = new Route(P(-37, 31, 43), P(-25, 35, 56), P(-7, 34, 65), P(15, 32, 64), P(27, 34, 56), P(25, 36, 51), P(17, 38, 55), P(4, 38, 60), P(-12, 39, 59), P(-32, 35, 56), P(-43, 32, 47));
        Flock("Rooks on the western forest ride", forest, false, 8.3f, 11, 4, .78f);
        var north = new Route(P(34, 32, 70), P(46, 29, 74), P(62, 33, 81), P(70, 34, 90), P(65, 33, 97), P(50, 32, 91), P(38, 32, 83), P(29, 33, 76));
        Flock("Martins on the northern clearing", north, true, 8.1f, 10, 3, .66f);
        var foundry = new Route(P(41, 31, 88), P(52, 31, 93), P(72, 32, 96), P(96, 34, 96), P(119, 35, 91), P(132, 38, 84), P(126, 37, 76), P(104, 36, 76), P(77, 35, 81), P(52, 33, 79));
        Flock("Foundry roof jackdaws", foundry, false, 8.9f, 4, 4, .80f);
        var headland = new Route(P(-43, 31, 17), P(-57, 26, 8), P(-65, 22, -9), P(-53, 20, -19), P(-38, 23, -12), P(-34, 28, 4));
        Flock("Living headland swifts", headland, true, 8.5f, 0, 3, .59f);
    }

    void Flock(string name, Route path, bool swift, float speed, float headStart, int count, float scale)
    {
        var parent = Child(name, transform);
        for (int i = 0; i < count; i++)
        {
            int serial = birds.Count;
            float phase = (serial * 1.737f + .30f) % Tau;
            var t = Child((swift ? "Martin " : "Jackdaw ") + (i + 1), parent);
            // The leader (i = 0) flies on the route and followers trail by 3.7 or 4.6 units each.
            // i = 1 gets side 1.36 and rise 1.1; i = 2 gets side -1.82 and rise 0.2. Size varies
            // by ±10%.
            var bird = new Bird { path = path, t = t, renderer = Draw(t, swift ? martin : rook, feather),
                speed = speed, delay = headStart - i * (swift ? 3.7f : 4.6f),
                side = i == 0 ? 0 : ((i % 2 == 0 ? -1 : 1) * (.9f + .46f * i)),
                rise = i == 0 ? 0 : (i % 2 == 0 ? -.4f : .8f) + .3f * i,
                size = scale * (1 + .10f * Mathf.Sin(serial * 2.1f)), beat = (swift ? 3.7f : 2.46f) + .18f * Mathf.Cos(serial * 2.43f),
                seed = phase, swift = swift };
            t.localScale = Vector3.one * bird.size;
            birds.Add(bird);
        }
    }

    // One procedural impulse: the sine span between displayed downstrokes becomes
    // a bounded lift, bank, fold, and sustained extension of the wings.
    void Pose(Bird b)
    {
        float seed = b.seed;
        // Distance along the loop; delay shifts each bird and Mod wraps the result.
        float progress = Mod(clock * b.speed + b.delay, b.path.length);
        Vector3 p = b.path.At(progress);
        // Central difference 1.5 units each way; At wraps, so this also works at the loop seam.
        Vector3 tangent = (b.path.At(progress + 1.5f) - b.path.At(progress - 1.5f)).normalized;
        // Horizontal and to the bird's right, so a positive b.side puts the bird to the right of
        // the route.
        Vector3 side = Vector3.Cross(Vector3.up, tangent).normalized;
        // Direction is a real local bearing change of the velocity, not the noisy chord.
        Vector3 before = (p - b.path.At(progress - 1.5f)).normalized, after = (b.path.At(progress + 1.5f) - p).normalized;
        // The turn angle over 3 units, negated, scaled by speed and clamped to ±49 degrees,
        // becomes the roll.
        float heading = Mathf.Clamp(-Vector3.SignedAngle(before, after, Vector3.up) * b.speed * .94f, -49, 49);
        float body = Mod(clock * (b.swift ? .95f : 1.12f) + seed, Tau), wingClock = Mathf.Sin(body);
        // weight is 0 (glide) while wingClock ≤ -0.57 and 1 (flapping) from 0.28, with a smooth
        // blend between.
        float weight = Mathf.SmoothStep(0, 1, Mathf.InverseLerp(-.57f, .28f, wingClock));
        // Adding 0.16·sin skews the cycle so the stroke is not a pure sine.
        float beat = Mod(clock * b.beat, 1) * Tau + seed; beat += .16f * Mathf.Sin(beat);
        // Blends a glide angle of 4–10° with a flap angle of -45–53°; extension is blended the
        // same way.
        float drive = Mathf.Lerp(7 + 3 * wingClock, 4 + 49 * Mathf.Sin(beat), weight) * Mathf.Deg2Rad;
        float extension = Mathf.Lerp(-3 + 2 * wingClock, 4 + 60 * Mathf.Sin(beat - .7f), weight) * Mathf.Deg2Rad;
        // Ranges from 0 to 1 and falls to 0 while gliding.
        float fold = (.5f + .5f * Mathf.Cos(beat - .38f)) * weight;
        float sway = Mod(clock * .88f + seed, Tau);
        p += side * (b.side + .38f * Mathf.Sin(sway)) + Vector3.up * (b.rise + .24f * Mathf.Sin(body + seed) + .07f * weight * Mathf.Sin(beat - 1.55f));
        b.t.localPosition = p;
        // Faces along the tangent, adds a small pitch with the beat, and rolls by heading plus
        // sway.
        b.t.localRotation = Quaternion.LookRotation(tangent, Vector3.up) * Quaternion.Euler(1.5f * Mathf.Cos(beat) * weight, 0, heading + 2.2f * Mathf.Sin(sway));
        // Each angle is sent as a sine/cosine pair.
        strokeBlock.SetVector(Stroke, new Vector4(Mathf.Sin(drive), Mathf.Cos(drive), Mathf.Sin(extension), Mathf.Cos(extension)));
        strokeBlock.SetFloat(Fold, fold); b.renderer.SetPropertyBlock(strokeBlock);
    }
}
