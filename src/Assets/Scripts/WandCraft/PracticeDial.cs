/*
 * Builds one practice seal from generated meshes and animates it when struck. The constructor
 * carves a stand, a drum on a movable pivot, and two inlay faces (open and closed) that sit on the
 * pivot, then adds trigger colliders for the stand parts and a convex disk for the face.
 * WandCarver collects flat-shaded vertices, normals, colours and indices from primitive calls, and
 * Finish turns them into a mesh under a new node with the workshop's Stone material. At runtime,
 * Place resets the pose and state, Strike starts a recoil, and Tick moves the pivot through a
 * damped wobble while it pushes shader floats to whichever inlay is visible, through one reused
 * property block.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Belnora.Opening.Wandcraft
{
    /// One practice seal: a sculpted plinth, yoke, bronze spindle and a struck drum.
    /// Ready and spent faces stay pre-created; strikes replace float scalars in a
    /// reused material property block rather than allocating.
    sealed class PracticeDial
    {
        /// <summary>
        /// Height is the pivot's local height above the root; the pivot returns there in Place and
        /// at the end of each recoil. Tau is 2π as a float.
        /// </summary>
        const float Height = 1.36f, Tau = 6.2831855f;
        /// <summary>
        /// Indexed by the seal number, so the constructor only accepts numbers 0 to 3; any other
        /// number throws here.
        /// </summary>
        static readonly string[] Names = { "Seed", "Tide", "Quill", "Compass" };
        /// <summary>
        /// The cached shader property ids let ApplyPigment set floats by int id each frame rather
        /// than by string name.
        /// </summary>
        private readonly int id, Flash = Shader.PropertyToID("_Flash"), Pulse = Shader.PropertyToID("_Pulse");
        private readonly Transform root, pivot;
        private readonly MeshRenderer ready, spent;
        /// <summary>
        /// Holds the plinth, spindle and two yoke-arm trigger boxes in that order; IsStand matches
        /// a collider against exactly these four.
        /// </summary>
        private readonly Collider[] stand = new Collider[4];
        private readonly MaterialPropertyBlock props = new MaterialPropertyBlock();
        /// <summary>
        /// recoil counts seconds since the last strike, and any value of 1.1 or more means at rest;
        /// starting it at 2 means a new seal does not animate. strength scales both the wobble and
        /// the flash.
        /// </summary>
        private float clock, strength, recoil = 2f;
        private bool isSpent;
        internal Collider FaceCollider { get; }
        /// <summary>
        /// The world position follows the pivot, so it moves with the drum during a recoil.
        /// </summary>
        internal Vector3 Centre => pivot.TransformPoint(new Vector3(0, 0, 0.069f));
        internal bool IsStand(Collider c) { return c == stand[0] || c == stand[1] || c == stand[2] || c == stand[3]; }

        /// <summary>
        /// Order matters: root must exist before StandBox parents colliders under it, the pivot
        /// before the drum and inlays, and SetSpent runs last because it touches both inlay
        /// renderers.
        /// </summary>
        internal PracticeDial(WandWorkshop workshop, int number)
        {
            // Offsetting clock by number gives each seal a different starting phase of the idle
            // pulse; seal 2 starts at 3.06.
            id = number; clock = number * 1.53f;
            root = WandWorkshop.Node("Practice seal · " + Names[id], workshop.Root.transform).transform;
            CarveStand().Finish(workshop, root, "Hewn plinth & bronze yoke", true);
            stand[0] = StandBox("Plinth surface", new Vector3(0, 0.105f, 0), new Vector3(0.48f, 0.200f, 0.35f), Quaternion.identity);
            stand[1] = StandBox("Spindle surface", new Vector3(0, 0.52f, -0.11f), new Vector3(0.14f, 0.68f, 0.12f), Quaternion.identity);
            for (int i = 0; i < 2; i++)
            {
                // a is the yoke's foot near the spindle and b an arm tip at x = ±0.34. The box is
                // centred midway and rotated so its local up runs along b − a. For i = 0, b − a =
                // (−0.34, 0.56, 0), which gives a length of about 0.655.
                Vector3 a = new Vector3(0, 0.560f, -0.140f), b = new Vector3((i == 0 ? -1 : 1) * 0.340f, 1.120f, -0.140f);
                stand[2 + i] = StandBox("Yoke surface", (a + b) * 0.5f, new Vector3(0.073f, (b - a).magnitude, 0.073f),
                    Quaternion.FromToRotation(Vector3.up, b - a));
            }
            pivot = WandWorkshop.Node("Struck drum", root).transform;
            pivot.localPosition = Vector3.up * Height;
            CarveDrum(id).Finish(workshop, pivot, "Weathered bronze & slate", true);
            // Both inlays are built once; switching between ready and spent only enables one
            // renderer, so nothing is rebuilt. Neither casts shadows.
            ready = CarveInlay(id, false).Finish(workshop, pivot, "Open gilded seal", false);
            spent = CarveInlay(id, true).Finish(workshop, pivot, "Closed verdigris seal", false);
            // Convex is set because Unity supports triggers on mesh colliders only when they are
            // convex.
            var col = pivot.gameObject.AddComponent<MeshCollider>(); col.convex = true;
            col.sharedMesh = WandCarver.ColliderDisk(workshop); col.isTrigger = true; FaceCollider = col;
            SetSpent(false);
        }
        /// <summary>
        /// Creates a child of root at the given local pose and gives it a trigger box of the given
        /// size.
        /// </summary>
        BoxCollider StandBox(string name, Vector3 p, Vector3 size, Quaternion rotation)
        {
            var t = WandWorkshop.Node(name, root).transform; t.localPosition = p; t.localRotation = rotation;
            var c = t.gameObject.AddComponent<BoxCollider>(); c.size = size; c.isTrigger = true; return c;
        }
        /// <summary>
        /// Yaws the seal to face towards on the horizontal plane only. If the flattened direction
        /// is shorter than 0.001 (squared below 1e-6), the seal keeps identity rotation. Any
        /// running recoil is cancelled and the pivot snapped home before spent state is applied.
        /// </summary>
        internal void Place(Vector3 ground, Vector3 towards, bool done)
        {
            Vector3 d = towards - ground; d.y = 0;
            root.SetPositionAndRotation(ground, d.sqrMagnitude > 0.000001f ? Quaternion.LookRotation(d, Vector3.up) : Quaternion.identity);
            recoil = 2f; strength = 0; pivot.SetLocalPositionAndRotation(Vector3.up * Height, Quaternion.identity); SetSpent(done);
        }
        /// <summary>
        /// After the renderers are switched, the pigment is re-applied so the newly visible inlay
        /// gets current values at once.
        /// </summary>
        internal void SetSpent(bool value) { isSpent = value; ready.enabled = !value; spent.enabled = value; ApplyPigment(); }
        /// <summary>
        /// Only a first strike marks the seal spent and uses full strength 1. Later strikes ring at
        /// 0.39. Setting recoil to 0 restarts the animation in Tick.
        /// </summary>
        internal void Strike(bool first) { if (first) SetSpent(true); recoil = 0; strength = first ? 1f : 0.39f; ApplyPigment(); }
        internal void Tick(float dt)
        {
            // clock stays bounded in [0, 400) however long the seal runs.
            clock = Mathf.Repeat(clock + dt, 400);
            // Animation runs for the first 1.1 seconds after a strike only.
            if (recoil < 1.1f)
            {
                recoil = Mathf.Min(1.1f, recoil + dt);
                // The wobble decays as e^(−6.1·t)·strength and oscillates at 24 rad/s. For a first
                // strike at t = 0.5, the envelope is about 0.047. The ring value pushes the drum
                // back along z and tilts it about x and z.
                float envelope = Mathf.Exp(-6.1f * recoil) * strength;
                float ring = Mathf.Sin(24f * recoil) * envelope;
                pivot.SetLocalPositionAndRotation(new Vector3(0, Height, -0.067f * ring), Quaternion.Euler(-14.5f * ring, 0, 3.6f * ring));
                // On the last step, the pivot snaps exactly home so the final nonzero ring offset
                // is not left behind.
                if (recoil >= 1.1f) pivot.SetLocalPositionAndRotation(Vector3.up * Height, Quaternion.identity);
            }
            // A spent seal at rest has constant pulse and zero flash, so updates are skipped; a
            // ready seal needs them every frame for its pulse.
            if (!isSpent || recoil < 1.1f) ApplyPigment();
        }
        void ApplyPigment()
        {
            // Spent seals hold 0.045. Ready seals pulse between 0.075 and 0.205 (0.14 ± 0.065).
            props.SetFloat(Pulse, isSpent ? 0.045f : 0.14f + 0.065f * Mathf.Sin(clock * 2.1f));
            // Flash starts at strength and decays as e^(−8.8·t): a first strike gives 1 at t = 0
            // and about 0.11 at t = 0.25. It is forced to 0 from 0.8 s on.
            props.SetFloat(Flash, recoil < 0.8f ? strength * Mathf.Exp(-8.8f * recoil) : 0);
            (isSpent ? spent : ready).SetPropertyBlock(props);
        }

        // ===================================================================
        //  Sculpted practice seals
        // ===================================================================
        static readonly UnityEngine.Color Stone = WandCarver.Dye(0xab805e), StoneEdge = WandCarver.Dye(0xcfad80),
            Soot = WandCarver.Dye(0x493a36), Bronze = WandCarver.Dye(0x976341), Brass = WandCarver.Dye(0xcf9660),
            Gold = WandCarver.Dye(0xf4c476), Pale = WandCarver.Dye(0xffe0a0), Bark = WandCarver.Dye(0x674837),
            Patina = WandCarver.Dye(0x36675f), Enamel = WandCarver.Dye(0x294544), Dry = WandCarver.Dye(0x8aab94),
            Jade = WandCarver.Dye(0x74ccae);
        /// <summary>
        /// Shorthand for a point on the x = 0 centre plane.
        /// </summary>
        private static Vector3 P(float y, float z = 0) { return new Vector3(0, y, z); }
        /// <summary>
        /// Stacks beams for the footing, body, bevelled top, bronze collar, sloping spindle and a
        /// brass band. Then, for i = −1 and 1, it mirrors an arm made of two segments, with a brass
        /// band between 68% and 75% of the lower segment.
        /// </summary>
        internal static WandCarver CarveStand()
        {
            var c = new WandCarver();
            // Beam takes its two end points, then the radii along its right and down axes at each
            // end, the number of sides and a colour.
            c.Beam(P(0.012f), P(0.055f), 0.285f, 0.213f, 0.296f, 0.220f, 8, Soot);
            c.Beam(P(0.055f), P(0.160f), 0.297f, 0.221f, 0.270f, 0.200f, 8, Stone);
            c.Beam(P(0.160f), P(0.215f), 0.270f, 0.200f, 0.210f, 0.146f, 8, StoneEdge);
            c.Beam(P(0.210f, -0.042f), P(0.286f,-0.060f), 0.132f, 0.104f, 0.116f, 0.093f, 8, Bronze);
            c.Beam(P(0.280f, -0.060f), P(0.990f, -0.160f), 0.098f, 0.088f, 0.073f, 0.068f, 6, Bark);
            c.Beam(P(0.460f, -0.086f), P(0.495f, -0.090f), 0.106f, 0.096f, 0.104f, 0.096f, 8, Brass);
            for (int i = -1; i <= 1; i += 2)
            {
                var foot = new Vector3(i * 0.036f, 0.565f, -0.120f); var shoulder = new Vector3(i * 0.310f, 0.975f, -0.158f);
                var top = new Vector3(i * 0.350f, 1.220f, -0.150f);
                c.Beam(foot, shoulder, 0.054f, 0.058f, 0.047f, 0.056f, 6, Patina);
                c.Beam(shoulder, top, 0.049f, 0.059f, 0.040f, 0.054f, 6, Bronze);
                c.Beam(Vector3.Lerp(foot, shoulder, 0.68f), Vector3.Lerp(foot, shoulder, 0.75f), 0.054f, 0.061f, 0.055f, 0.061f, 6, Brass);
            }
            return c;
        }
        /// <summary>
        /// The drum faces +z in pivot space: a back cap at z −0.133, banded Drum sections out to
        /// 0.057, and an enamel front cap at 0.056. Rings sit at z 0.059 to 0.063, so they lie just
        /// proud of the face.
        /// </summary>
        internal static WandCarver CarveDrum(int number)
        {
            var c = new WandCarver();
            c.Cap(0.456f, -0.133f, 48, false, Bark);
            c.Drum(0.456f, -0.133f, 0.527f, -0.100f, 48, Bronze);
            c.Drum(0.527f, -0.100f, 0.545f, -0.055f, 48, StoneEdge);
            c.Drum(0.545f, -0.055f, 0.545f, 0.017f, 48, Bronze);
            c.Drum(0.545f, 0.017f, 0.514f, 0.057f, 48, Brass);
            c.Cap(0.515f, 0.056f, 48, true, Enamel);
            c.Ring(0.487f, 0.508f, 0.059f, Soot); c.Ring(0.478f, 0.487f, 0.061f, Gold); c.Ring(0.422f, 0.446f, 0.061f, Bronze);
            c.Ring(0.418f, 0.424f, 0.063f, BlackTeal()); c.Ring(0.255f, 0.271f, 0.061f, BlackTeal()); c.Ring(0.250f, 0.257f, 0.063f, Patina);
            // Places 24 ticks on half-step angles; every third one (i % 3 == 0) starts further in
            // and is brass.
            for (int i = 0; i < 24; i++)
            {
                float a = (i + 0.5f) * Tau / 24f;
                c.Arc(i % 3 == 0 ? 0.445f : 0.458f, 0.474f, 0.064f, a - 0.014f, a + 0.014f, 1, i % 3 == 0 ? Brass : Patina);
            }
            for (int i = 0; i < 4; i++)
            {
                // Four larger jewels at 0, ¼, ½ and ¾ of a turn.
                float a = i * Tau / 4f; c.Jewel(a, 0.467f, 0.525f, 0.018f, 0.064f, Gold, Bronze);
            }
            // A small jewel cluster, one more per seal number, tells the seals apart.
            for (int i = 0; i <= number; i++)
            {
                // Centres the number + 1 jewels on 1.5π, straight down in Polar's x–y plane,
                // spaced 0.085 rad apart. Number 2 gives 1.5π − 0.085, 1.5π and 1.5π + 0.085.
                float a = (Mathf.PI * 1.5f) + ((i - number * 0.5f) * 0.085f);
                c.Jewel(a, 0.435f, 0.474f, 0.009f, 0.068f, Pale, Brass);
            }
            return c;
        }
        private static Color BlackTeal() { return WandCarver.Dye(0x182c2d); }
        /// <summary>
        /// Uses count = 4 + number spokes starting at π/2 (straight up). The closed face gets
        /// rings, dry jewels, a central jade jewel and a two-stroke mark. The open face gets
        /// per-spoke arcs and jewels plus a centre motif; any number other than 0, 1 or 2 gets the
        /// compass motif. z 0.071 sits in front of the drum's rings.
        /// </summary>
        internal static WandCarver CarveInlay(int number, bool closed)
        {
            var c = new WandCarver(); int count = 4 + number;
            if (closed)
            {
                c.Ring(0.359f, 0.373f, 0.071f, Patina); c.Ring(0.174f, 0.185f, 0.071f, Dry);
                for (int i = 0; i < count; i++) { float angle = i * Tau / count + Mathf.PI * 0.5f; c.Jewel(angle, 0.302f, 0.357f, 0.018f, 0.071f, Dry, Patina); }
                // An inner radius of −0.117 puts the start below centre, so this jewel runs
                // vertically through the middle.
                c.Jewel(Mathf.PI * 0.5f, -0.117f, 0.117f, 0.099f, 0.071f, Jade, Patina);
                var a = new Vector3(0.049f, 0.006f, 0.085f); var center = new Vector3(0.012f, -0.041f, 0.085f);
                var b = new Vector3(-0.068f, 0.049f, 0.085f);
                c.Stroke(a, center, 0.018f, Pale);
                c.Stroke(center, b, 0.018f, Pale);
                return c;
            }
            for (int i = 0; i < count; i++)
            {
                // gap is half the angle between spokes, and each arc is trimmed by a fixed angle
                // from both sides. With count 4, gap ≈ 0.785, so the gold arc spans a ± 0.718.
                float a = i * Tau / count + Mathf.PI * 0.5f, gap = Tau / (count * 2f);
                c.Arc(0.377f, 0.407f, 0.071f, a - gap + 0.067f, a + gap - 0.067f, 8, Gold);
                c.Arc(0.351f, 0.362f, 0.071f, a - gap + 0.14f, a + gap - 0.14f, 6, Jade);
                c.Jewel(a, 0.248f, 0.377f, 0.027f, 0.071f, Brass, Pale);
                // The small jewel at a + gap falls midway between two spokes.
                c.Jewel(a + gap, 0.277f, 0.320f, 0.012f, 0.071f, Patina, Jade);
            }
            if (number == 0)
            {
                c.Jewel(Mathf.PI * 0.5f, -0.169f, 0.180f, 0.083f, 0.071f, Pale, Brass);
                c.Stroke(P(-0.102f, 0.084f), new Vector3(0, 0.116f, 0.084f), 0.014f, Patina);
            }
            else if (number == 1)
            {   // two wave rows
                // Each row draws one sine period as 10 segments across x −0.16 to 0.16; the second
                // row is 0.12 lower and jade.
                for (int row = 0; row < 2; row++) for (int i = 0; i < 10; i++)
                    {
                        float a = i / 10f, b = (i + 1) / 10f;
                        c.Stroke(new Vector3(-0.160f + a * 0.32f, 0.075f - row * 0.12f + 0.037f * Mathf.Sin(a * Tau), 0.071f),
                            new Vector3(-0.160f + b * 0.32f, 0.075f - row * 0.12f + 0.037f * Mathf.Sin(b * Tau), 0.071f), 0.028f, row == 0 ? Pale : Jade);
                    }
            }
            else if (number == 2)
            {
                float a = 1.1f; c.Jewel(a, -0.157f, 0.190f, 0.067f, 0.071f, Gold, Pale);
                // Three short parallel strokes start along the line at angle 1.1. A negative
                // radius puts the first start point on the opposite side of centre.
                for (int i = 0; i < 3; i++) { var p = WandCarver.Polar(-0.055f + i * 0.046f, a, 0.083f); c.Stroke(p, p + new Vector3(-0.068f, 0.015f, 0), 0.014f, Patina); }
            }
            else
            {   // compass: four cardinal points
                for (int i = 0; i < 4; i++) c.Jewel(i * Tau / 4f, 0, 0.183f, 0.039f, 0.071f, Gold, Pale);
                c.Ring(0.064f, 0.081f, 0.082f, Jade);
            }
            return c;
        }
    }

    /// <summary>
    /// Each primitive adds its own vertices with none shared, so every face keeps a flat normal and
    /// its own colour. A carver's lists are never cleared, so each instance feeds exactly one
    /// Finish.
    /// </summary>
    sealed class WandCarver
    {
        /// <summary>
        /// Scales rgb by 1 ± 0.032, using a sine of the facet index, so neighbouring facets differ
        /// slightly in brightness; alpha is forced to 1.
        /// </summary>
        static Color Facet(Color col, int i) { float v = 1f + 0.032f * Mathf.Sin(i * 8.17f + 1.2f); return new Color(col.r * v, col.g * v, col.b * v, 1); }
        static readonly Vector3 F = Vector3.forward;
        /// <summary>
        /// Unpacks 0xRRGGBB into an opaque colour.
        /// </summary>
        internal static Color Dye(int rgb) { return new Color32((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb, 255); }
        /// <summary>
        /// Point at radius r and angle a from +x in the x–y plane, at depth z.
        /// </summary>
        internal static Vector3 Polar(float r, float a, float z) { return new Vector3(r * Mathf.Cos(a), r * Mathf.Sin(a), z); }
        readonly List<Vector3> v = new List<Vector3>(1400), n = new List<Vector3>(1400);
        readonly List<Color32> c = new List<Color32>(1400);
        readonly List<int> ix = new List<int>(2000);
        int Add(Vector3 p, Vector3 normal, Color col) { int i = v.Count; v.Add(p); n.Add(normal); c.Add(col); return i; }
        /// <summary>
        /// If the cross-product normal points away from toward, b and d swap, so the winding and
        /// the stored normal both face the toward side.
        /// </summary>
        internal void Tri(Vector3 a, Vector3 b, Vector3 d, Vector3 toward, Color color)
        {
            var normal = Vector3.Cross(b - a, d - a);
            if (Vector3.Dot(normal, toward) < 0) { var swap = b; b = d; d = swap; normal = -normal; }
            normal = normal.normalized;
            int i = Add(a, normal, color);
            Add(b, normal, color); Add(d, normal, color);
            ix.Add(i); ix.Add(i + 1); ix.Add(i + 2);
        }
        /// <summary>
        /// The normal comes from the first three corners, so the four are taken as coplanar. When
        /// flipped, the index order is reversed instead of swapping vertices.
        /// </summary>
        void Quad(Vector3 a, Vector3 b, Vector3 d, Vector3 e, Vector3 toward, Color col)
        {
            Vector3 n = Vector3.Cross(b - a, d - a).normalized;
            bool flipped = Vector3.Dot(n, toward) < 0; if (flipped) n = -n;
            int i = Add(a, n, col); Add(b, n, col); Add(d, n, col); Add(e, n, col);
            if (flipped) { ix.Add(i); ix.Add(i + 2); ix.Add(i + 1); ix.Add(i); ix.Add(i + 3); ix.Add(i + 2); }
            else { ix.Add(i); ix.Add(i + 1); ix.Add(i + 2); ix.Add(i); ix.Add(i + 2); ix.Add(i + 3); }
        }
        /// <summary>
        /// A ring sector from angle a0 to a1 in steps quads, all facing +z, each with a slightly
        /// varied facet shade.
        /// </summary>
        internal void Arc(float ri, float ro, float z, float a0, float a1, int steps, Color color)
        {
            for (int k = 0; k < steps; k++)
            {
                float p = Mathf.Lerp(a0, a1, (float)k / steps), q = Mathf.Lerp(a0, a1, (k + 1f) / steps);
                Quad(Polar(ri, p, z), Polar(ro, p, z), Polar(ro, q, z), Polar(ri, q, z), F, Facet(color, k));
            }
        }
        internal void Ring(float ri, float ro, float z, Color color) { Arc(ri, ro, z, 0, Mathf.PI * 2f, 48, color); }
        /// <summary>
        /// Builds a cone band from radius r0 at z0 to r1 at z1. toward is the profile's outward
        /// normal: radial part z1 − z0, z part r0 − r1. The 0.545 → 0.545 band faces straight out,
        /// while 0.456 → 0.527 tilts backward (z part −0.071).
        /// </summary>
        internal void Drum(float r0, float z0, float r1, float z1, int sides, Color color)
        {
            for (int k = 0; k < sides; k++)
            {
                float a = k * Mathf.PI * 2f / sides, b = (k + 1) * Mathf.PI * 2f / sides;
                Vector3 toward = Polar(z1 - z0, (a + b) * 0.5f, r0 - r1);
                Quad(Polar(r0, a, z0), Polar(r0, b, z0), Polar(r1, b, z1), Polar(r1, a, z1), toward, Facet(color, k));
            }
        }
        /// <summary>
        /// A triangle fan around the centre. k/4 makes the facet shade change only every four
        /// triangles.
        /// </summary>
        internal void Cap(float r, float z, int sides, bool front, Color color)
        {
            for (int k = 0; k < sides; k++)
            {
                float a = k * Mathf.PI * 2f / sides, b = (k + 1) * Mathf.PI * 2f / sides;
                Tri(new Vector3(0, 0, z), Polar(r, a, z), Polar(r, b, z), front ? F : -F, Facet(color, k / 4));
            }
        }
        /// <summary>
        /// A flat bar of the given width facing +z. side is the direction rotated 90° in x–y.
        /// </summary>
        internal void Stroke(Vector3 a, Vector3 b, float width, Color color)
        {
            var d = b - a; var side = new Vector3(-d.y, d.x, 0).normalized * width * 0.5f;
            Quad(a - side, b - side, b + side, a + side, F, color);
        }
        /// <summary>
        /// Two triangles make a lozenge from inner to outer radius along angle. The ridge point at
        /// 48% is lifted 0.009 in z so each half tilts like a cut gem, and each half gets its own
        /// colour.
        /// </summary>
        internal void Jewel(float angle, float inner, float outer, float halfWidth, float z, Color left, Color right)
        {
            var a = Polar(inner, angle, z); var b = Polar(outer, angle, z); var p = Vector3.Lerp(a, b, .48f);
            var tip = Polar(halfWidth, angle + Mathf.PI * .5f, 0); p.z += 0.009f;
            Tri(a, p - tip, b, F, left); Tri(a, b, p + tip, F, right);
        }
        /// <summary>
        /// Builds an elliptical frustum from a to b with end caps. right is taken against +z, or
        /// against +x when the axis is within about 20° of z, so the cross product never
        /// degenerates. down completes the frame.
        /// </summary>
        internal void Beam(Vector3 a, Vector3 b, float rx0, float rz0, float rx1, float rz1, int sides, Color color)
        {
            var along = (b - a).normalized;
            var right = Vector3.Cross(along, Mathf.Abs(along.z) > 0.94f ? Vector3.right : Vector3.forward).normalized;
            var down = Vector3.Cross(right, along).normalized;
            for (int i = 0; i < sides; i++)
            {
                float x = (i + .5f) * Mathf.PI * 2 / sides, x2 = (i + 1.5f) * Mathf.PI * 2 / sides;
                var face = right * Mathf.Cos(x) + down * Mathf.Sin(x);
                // Adding both edge directions gives an outward vector at the face's middle, used
                // only to orient the side quad.
                var smooth = face + right * Mathf.Cos(x2) + down * Mathf.Sin(x2);
                var p = a + right * (rx0 * Mathf.Cos(x)) + down * (rz0 * Mathf.Sin(x));
                var o = a + right * (rx0 * Mathf.Cos(x2)) + down * (rz0 * Mathf.Sin(x2));
                var w = b + right * (rx1 * Mathf.Cos(x)) + down * (rz1 * Mathf.Sin(x));
                var z = b + right * (rx1 * Mathf.Cos(x2)) + down * (rz1 * Mathf.Sin(x2));
                Quad(p, o, z, w, smooth, Facet(color, i));
                // End-cap fans take the unshaded colour and face −along at a and along at b.
                Tri(a, o, p, -along, color); Tri(b, w, z, along, color);
            }
        }
        /// <summary>
        /// UploadMeshData(true) marks the mesh no longer readable, so its data cannot be read back
        /// or changed after this. Renderers always receive shadows; casting is optional.
        /// </summary>
        internal MeshRenderer Finish(WandWorkshop w, Transform root, string name, bool shadow)
        {
            var go = WandWorkshop.Node(name, root); var m = w.Mesh(name);
            m.SetVertices(v); m.SetNormals(n); m.SetColors(c); m.SetTriangles(ix, 0); m.UploadMeshData(true);
            go.AddComponent<MeshFilter>().sharedMesh = m;
            var r = go.AddComponent<MeshRenderer>(); r.sharedMaterial = w.Stone;
            r.shadowCastingMode = shadow ? UnityEngine.Rendering.ShadowCastingMode.On : UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = true; return r;
        }
        /// <summary>
        /// Builds a 24-sided prism, radius 0.537, from z −0.125 to 0.064, in the drum's frame.
        /// Back-ring vertices take indices 0–23, front-ring 24–47, and the two centres 48 and 49.
        /// </summary>
        internal static Mesh ColliderDisk(WandWorkshop w)
        {
            int sides = 24; var pts = new Vector3[sides * 2 + 2];
            for (int i = 0; i < sides; i++)
            {
                float a = i * Mathf.PI * 2f / sides;
                pts[i] = Polar(0.537f, a, -0.125f);
                pts[sides + i] = Polar(0.537f, a, 0.064f);
            }
            pts[sides * 2] = new Vector3(0, 0, -0.125f);
            pts[sides * 2 + 1] = new Vector3(0, 0, 0.064f);
            var tri = new List<int>(sides * 12);
            for (int i = 0; i < sides; i++)
            {
                // j wraps the last side to 0. Each side adds a back-cap triangle, a front-cap
                // triangle and two side triangles, 12 indices in all.
                int j = (i + 1) % sides;
                tri.AddRange(new[] {
                    sides*2, j, i, sides*2+1, sides+i, sides+j,
                    i, j, sides+j, i, sides+j, sides+i });
            }
            // Only positions and triangles are set, since the mesh serves the collider alone.
            var m = w.Mesh("Practice drum · convex hit surface");
            m.vertices = pts; m.SetTriangles(tri, 0); return m;
        }
    }
}
