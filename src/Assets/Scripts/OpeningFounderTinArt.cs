/*
 * Builds and animates the procedural tin models. Initialize loads the lit and unlit base
 * materials, makes two shared metal surfaces, and bakes one revolved four-submesh shell mesh and
 * one small faceted marker mesh. CreateTin depends on those, so it must run after Initialize. Each
 * tin gets a root, a bobbing shell carrying its stem's top and side prints, and a two-layer marker
 * floating above it. LateUpdate re-poses each active tin every frame, and every mesh and material
 * created here is destroyed in OnDestroy.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

// Print-pressed Founder containers. The convex sealed shell and its flush
// lids are shared, while each of the four stems bears its authentic B/L/H/S
// print on the exposed lids. Runtime assets stay inside OpeningFounderTins'
// floor-level subtree, so entering a room removes these silhouettes instantly.
[DefaultExecutionOrder(65)]
public sealed class OpeningFounderTinArt : MonoBehaviour
{
    const string Art = "Opening/FounderTins/";
    /// <summary>
    /// Holds only assets created at runtime; textures loaded from Resources are never added, so
    /// OnDestroy does not destroy them.
    /// </summary>
    readonly List<UnityEngine.Object> owned = new List<UnityEngine.Object>();
    /// <summary>
    /// These three arrays run parallel and are indexed by stem slot, and CreateTin fills them;
    /// LateUpdate skips a slot whose root is missing or inactive.
    /// </summary>
    readonly Transform[] roots = new Transform[Stems.Length];
    readonly Transform[] shells = new Transform[Stems.Length];
    readonly Transform[] markers = new Transform[Stems.Length];
    /// <summary>
    /// The order sets each tin's index i, and the length sizes the arrays above, so CreateTin
    /// accepts i from 0 to 3.
    /// </summary>
    static readonly string[] Stems =
    {
        "01_bar", "02_berri", "03_basilisk", "04_goblet"
    };

    Camera viewer; Material lit, signal, lacquer, pewter; Mesh shared, lozenge;
    /// <summary>
    /// This is the marker's base height above the tin root; OpeningFounderTins.MarkerPoint adds the
    /// same value to a site center.
    /// </summary>
    internal const float MarkerLift = 1.04f;
    /// <summary>
    /// Tilt is the shell's pitch in degrees, and Bob is its vertical swing amplitude in world
    /// units.
    /// </summary>
    const float Tilt = 28f, Bob = 0.065f;

    internal void Initialize(Camera camera)
    {
        viewer = camera;
        lit = Resources.Load<Material>("Opening/Tone_Standard");
        signal = Resources.Load<Material>("Opening/Tone_Unlit_Color");
        // The shader-support check is skipped when the graphics device type is Null, so without a
        // GPU only a missing material throws.
        if (!lit || !signal ||
            (SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null &&
             (!lit.shader.isSupported || !signal.shader.isSupported)))
            throw new InvalidOperationException(
                "Founder tins require the campaign's Built-in lit and unlit materials.");

        lacquer = Surface("Чёрная эмаль", new Color(0.084f, 0.079f, 0.078f), 0.38f, 0.5f);
        pewter = Surface("Катаный стальной край", new Color(0.28f, 0.265f, 0.25f), 0.72f, 0.66f);

        Buffers geometry = BuildGeometry();
        shared = Own(new Mesh { name = "Founder tin • pressed steel" });
        shared.SetVertices(geometry.p);
        shared.SetNormals(geometry.n);
        shared.SetUVs(0, geometry.uv);
        // The submesh slots follow BuildGeometry: 0 is the top disc print, 1 the side wrapper
        // band, 2 lacquer and 3 pewter. UploadMeshData(true) then discards the CPU copy.
        shared.subMeshCount = 4;
        for (int i = 0; i < 4; i++) shared.SetTriangles(geometry.faces[i], i, false);
        shared.RecalculateBounds(); shared.UploadMeshData(true);
        lozenge = BuildMarker();
    }

    internal Transform CreateTin(int i, string name, Vector3 center, Color color)
    {
        Transform root = Child("Банка Основателей • " + name, transform); root.position = center;
        Transform shell = Child("Печатная банка", root);
        // Texture throws if either print is absent, so a missing file stops tin creation before
        // any renderer is attached.
        Texture2D top = Texture(Stems[i] + "_top"), side = Texture(Stems[i] + "_side");
        // The material order must match submesh slots 0 to 3; lacquer and pewter are shared by all
        // tins, while the two print materials are made per tin.
        Attach(shell, shared,
               Surface(name + " • крышка", Color.white, 0.03f, 0.31f, top),
               Surface(name + " • обёртка", Color.white, 0.03f, 0.34f, side),
               lacquer, pewter);

        Transform marker = Child("Цветной огонёк • проверка глубины", root);
        // Both marker layers are owned copies of the unlit material, so each tin can hold its own
        // dark contour and signal colour.
        Material contour = Own(new Material(signal) { name = name + " • контур" });
        contour.color = new Color(0.08f, 0.07f, 0.085f);
        Material glow = Own(new Material(signal) { name = name + " • огонёк" });
        glow.color = color;
        Attach(marker, lozenge, contour);
        Transform facet = Child("Цветная грань", marker);
        facet.localScale = new Vector3(0.69f, 0.76f, 0.69f);
        // The marker's forward points away from the viewer, so moving the shrunken facet 0.145
        // along local back places the coloured layer in front of the dark outline.
        facet.localPosition = Vector3.back * 0.145f;
        Attach(facet, lozenge, glow);
        // Posing at t = 0 sets the first frame's layout before LateUpdate runs.
        roots[i] = root; shells[i] = shell; markers[i] = marker; Pose(i, 0f); return root;
    }

    static Transform Child(string name, Transform parent)
    {
        var t = new GameObject(name).transform; t.SetParent(parent, false); return t;
    }

    static void Attach(Transform node, Mesh mesh, params Material[] materials)
    {
        node.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
        var r = node.gameObject.AddComponent<MeshRenderer>();
        r.sharedMaterials = materials;
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        r.receiveShadows = false;
        r.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
        r.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
    }

    T Own<T>(T asset) where T : UnityEngine.Object { owned.Add(asset); return asset; }

    static Texture2D Texture(string name)
    {
        Texture2D image = Resources.Load<Texture2D>(Art + name);
        if (!image) throw new InvalidOperationException(
            "Missing authentic tin print: " + Art + name);
        return image;
    }

    /// <summary>
    /// With a texture, the same print also drives emission at a fixed 0.37 grey, and the None flag
    /// keeps that glow out of global illumination.
    /// </summary>
    Material Surface(string name, Color tint, float metal, float smooth, Texture2D tex = null)
    {
        Material m = Own(new Material(lit) { name = name }); m.color = tint;
        m.SetFloat("_Metallic", metal); m.SetFloat("_Glossiness", smooth);
        if (tex)
        {
            m.mainTexture = tex;
            // Illuminate the authored prints without tinting them: the luminous
            // white print becomes the tin's own clean emblem even in shadowed corners.
            m.SetTexture("_EmissionMap", tex); m.SetColor("_EmissionColor", new Color(0.37f, 0.37f, 0.37f));
            m.EnableKeyword("_EMISSION"); m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None;
        }
        return m;
    }

    Mesh BuildMarker()
    {
        Mesh m = Own(new Mesh { name = "Founder tins • faceted signal" });
        // This is a bipyramid: apexes at ±0.28 in y and four equator points at ±0.18 in x and ±0.1
        // in z, which makes it flat front to back; 24 indices form 8 triangles.
        m.vertices = new[] { new Vector3(0, 0.28f, 0), new Vector3(-0.18f, 0, 0), new Vector3(0, 0, -0.1f),
            new Vector3(0.18f, 0, 0),
            new Vector3(0, 0, 0.1f), new Vector3(0, -0.28f, 0) };
        m.triangles = new[] { 0, 1, 2, 0, 2, 3, 0, 3, 4, 0, 4, 1, 5, 2, 1, 5,
            3, 2, 5, 4, 3, 5, 1, 4 };
        m.RecalculateBounds(); m.UploadMeshData(true); return m;
    }

    void LateUpdate()
    {
        float t = Time.time;
        // Tins hidden by Sync after collection are inactive in the hierarchy and stop animating.
        for (int i = 0; i < roots.Length; i++)
            if (roots[i] && roots[i].gameObject.activeInHierarchy) Pose(i, t);
    }

    void Pose(int i, float t)
    {
        // Preserve the generated tin's authored silhouette: only the inner decorative shell
        // breathes, while the parent's scene position and rotation remain untouched.
        float phase = t * 2.1f + i * 1.37f;
        Transform shell = shells[i];
        // Each tin's phase is offset by i·1.37 rad so the four do not bob in step; at t = 0, tin 1
        // has sin(1.37) ≈ 0.98, which lifts its shell about 0.064.
        shell.localPosition = Vector3.up * (Bob * Mathf.Sin(phase));
        Vector3 facetDir = viewer ? shell.position - viewer.transform.position : Vector3.forward;
        // The direction is flattened so the shell only yaws toward the view before the fixed −28°
        // pitch; with no camera, or one straight above, it falls back to world forward.
        facetDir.y = 0f; if (facetDir.sqrMagnitude < 0.0001f) facetDir = Vector3.forward;
        shell.rotation = Quaternion.LookRotation(facetDir, Vector3.up) *
                         Quaternion.Euler(-Tilt, 0f, 0f);
        Transform marker = markers[i];
        // The marker swings ±0.075 around 1.04 with a 0.75 rad lag behind the shell.
        marker.localPosition = Vector3.up * (MarkerLift + 0.075f * Mathf.Sin(phase + 0.75f));
        Vector3 dir = viewer ? marker.position - viewer.transform.position : Vector3.forward;
        if (dir.sqrMagnitude > 0.0001f)
        {
            // When the view is within about 5.7° of vertical (|dot| > 0.995), a world-up
            // LookRotation is ill-defined, so the camera's up is used instead.
            Vector3 up = viewer && Mathf.Abs(Vector3.Dot(dir.normalized, Vector3.up)) > 0.995f
                ? viewer.transform.up : Vector3.up;
            marker.rotation = Quaternion.LookRotation(dir, up);
        }
    }

    void OnDestroy()
    {
        foreach (var asset in owned) if (asset) Destroy(asset);
    }

    // 80 steps keeps the faceted canonical silhouette of the source stems while
    // preventing its narrow ribs from reading as a separate torus per segment.
    const int Steps = 80;
    static Vector3 Radial(int i)
    {
        // i % Steps maps i = Steps back onto i = 0, so each ring closes exactly; the duplicate
        // seam vertex still gets u = 1. The angle starts at −z, so i = 20 gives a = π/2 and the
        // point (1, 0, 0).
        double a = 2 * Math.PI * (i % Steps) / Steps;
        return new Vector3((float)Math.Sin(a), 0f, -(float)Math.Cos(a));
    }

    internal sealed class Buffers
    {
        internal readonly List<Vector3> p = new List<Vector3>(), n = new List<Vector3>();
        internal readonly List<Vector2> uv = new List<Vector2>();
        internal readonly List<int>[] faces = { new List<int>(), new List<int>(),
            new List<int>(), new List<int>() };
        /// <summary>
        /// Returns the new vertex's index, which Disc uses to find its rim neighbours.
        /// </summary>
        internal int Add(Vector3 pos, Vector3 norm, Vector2 tex)
        { int i = p.Count; p.Add(pos); n.Add(norm); uv.Add(tex); return i; }
        internal void Tri(int slot, int a, int b, int c)
        { faces[slot].Add(a); faces[slot].Add(b); faces[slot].Add(c); }
    }

    static void Band(Buffers b, float r0, float y0, float r1, float y1, int slot)
    {
        int seg = b.p.Count;
        // The endpoints must differ; the profile in BuildGeometry never repeats a point, so the
        // length is never zero. Revolving (dy, −dr) gives a vertical wall outward normals and
        // gives a band running outward along the base downward normals.
        float dr = r1 - r0, dy = y1 - y0, inv = 1f / (float)Math.Sqrt(dr * dr + dy * dy);
        for (int i = 0; i <= Steps; i++)
        {
            Vector3 o = Radial(i);
            // Curved tin walls inherit their Bezier curve's outward normal by
            // revolving (dy, -dr).
            Vector3 nrm = (o * dy - Vector3.up * dr) * inv; float u = i / (float)Steps;
            b.Add(o * r0 + Vector3.up * y0, nrm, new Vector2(u, 0f));
            b.Add(o * r1 + Vector3.up * y1, nrm, new Vector2(u, 1f));
            if (i == 0) continue;
            // k is the previous ring's bottom vertex, and each step adds a quad of two triangles,
            // for Steps·2 triangles per band.
            int k = seg + 2 * (i - 1); b.Tri(slot, k, k + 1, k + 2); b.Tri(slot, k + 2, k + 1, k + 3);
        }
    }

    /// <summary>
    /// This builds a fan of one center and Steps+1 rim vertices. The winding flips with up so the
    /// visible side faces n, and the UV maps the circle into the unit square.
    /// </summary>
    static void Disc(Buffers b, float r, float y, bool up, int slot)
    {
        Vector3 n = up ? Vector3.up : Vector3.down;
        int center = b.Add(Vector3.up * y, n, new Vector2(0.5f, 0.5f));
        for (int i = 0; i <= Steps; i++)
        {
            Vector3 o = Radial(i);
            int rim = b.Add(o * r + Vector3.up * y, n, new Vector2(0.5f + 0.5f * o.x, 0.5f + 0.5f * o.z));
            if (i == 0) continue;
            if (up) b.Tri(slot, center, rim, rim - 1); else b.Tri(slot, center, rim - 1, rim);
        }
    }

    /// <summary>
    /// The lambda captures r and y. Each call joins the last profile point to a new one and then
    /// advances, so call order defines the silhouette, from the bottom disc at (0.474, −0.204) to
    /// the top disc at the final point.
    /// </summary>
    internal static Buffers BuildGeometry()
    {
        var b = new Buffers();
        // Interior center avoids Bézier cusps and keeps one seamless closed base.
        float r = 0.474f, y = -0.204f;
        Disc(b, r, y, false, 2);
        Action<float, float, int> a = (rr, yy, slot) =>
        {
            Band(b, r, y, rr, yy, slot);
            r = rr; y = yy;
        };
        a(0.484f, -0.208f, 2); a(0.503f, -0.224f, 2); a(0.541f, -0.23f, 2);
        a(0.555f, -0.229f,3); a(0.564f, -0.221f,3); a(0.568f, -0.210f, 2); a(0.566f, -0.199f, 2);
        // The single slot-1 band, from (0.563, −0.192) to (0.598, 0.170), is the entire printed
        // wrapper.
        a(0.563f, -0.192f, 2);
        // Double lid: tiny inset, seam gap, cap transition and inset top lip.
        a(0.598f, 0.170f, 1); a(0.599f, 0.177f, 2); a(0.608f, 0.180f, 2); a(0.615f, 0.186f, 2);
        a(0.620f, 0.193f, 3); a(0.621f, 0.200f, 3); a(0.619f, 0.212f, 2); a(0.613f, 0.223f, 2);
        a(0.608f, 0.227f, 3); a(0.603f, 0.226f, 2); a(0.598f, 0.221f, 2); a(0.595f, 0.219f, 2); Disc(b, r, y, true, 0);
        return b;
    }
}
