/*
 * Builds the two airborne landmarks and the refitted entrance plaques for the opening scene, then
 * animates the landmarks every frame. Create is the only entry point. It checks the campaign and
 * scene, reuses any existing instance, and loads the glyph archive, plaque archive and shader. It
 * then runs Build before RefitPlaques on a new child root. Build turns each Design entry into a
 * mesh under an anchored, scaled pivot, and LateUpdate feeds the accumulated time into ApplyPose
 * to move those pivots. Every mesh and material made here goes into owned, and OnDestroy frees
 * them after putting back the plaque renderer's saved state.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

// Replaces the flat exterior monuments with free-floating three-dimensional glyphs.
// Each landmark gets its own mesh on a bobbing/tilting assembly, and the entrance plaques
// are refitted onto the original renderer, which is restored when this component is destroyed.
[DefaultExecutionOrder(60)]
public sealed class OpeningFloatingSigns : MonoBehaviour {
    /// <summary>
    /// Anchor is a world position and Yaw is degrees about Y. Height becomes the pivot's uniform
    /// scale, and Bob is the vertical sway amplitude used in ApplyPose.
    /// </summary>
    private struct SignSpec {
        public readonly string Name;
        public readonly Vector3 Anchor;
        public readonly float Yaw;
        public readonly float Height;
        public readonly float Bob;
        public SignSpec(string name, float x, float y, float z, float yaw, float height, float bob) {
            Name = name; Anchor = new Vector3(x, y, z); Yaw = yaw; Height = height; Bob = bob;
        }
    }
    /// <summary>
    /// Order matters here. Index 0 gets brass front and rear faces, later entries get one amber
    /// face, and the index also sets speed and phase in ApplyPose. Names must match archive part
    /// names exactly.
    /// </summary>
    private static readonly SignSpec[] Design = new[] {
        new SignSpec("SEBERO", 80.5f, 40.55f, 104f, 22f, 4.35f, .46f),
        new SignSpec("S", -19.18f, 67.1f, 41.02f, 22f, 7f, .53f),
    };
    private const string Art = "Opening/WorldSigns/";
    /// <summary>
    /// Holds every Mesh and Material created by this component, so OnDestroy can release them.
    /// </summary>
    private readonly List<UnityEngine.Object> owned = new List<UnityEngine.Object>();
    /// <summary>
    /// Maps each Design name to its animated pivot, not to the static anchored parent.
    /// </summary>
    private readonly Dictionary<string, Transform> signs = new Dictionary<string, Transform>(StringComparer.Ordinal);
    /// <summary>
    /// Per plaque name, the bounds of its front slab in the plaque mesh's local space.
    /// </summary>
    private readonly Dictionary<string, Bounds> plaques = new Dictionary<string, Bounds>(StringComparer.Ordinal);
    private MeshFilter plaqueFilter;
    private MeshRenderer plaqueRenderer;
    private Mesh originalPlaques;
    private Material originalPlaqueMaterial;
    private bool originalPlaqueEnabled;
    private Transform[] pivots;

    /// <summary>
    /// Returns null when gated out or when loading or building fails. An instance already under
    /// env, even an inactive one, is returned instead of a second one being built.
    /// </summary>
    internal static OpeningFloatingSigns Create(OpeningPlay play, GameObject env) {
        if (!play.FullCampaign || play.gameObject.scene.name != "BelnoraOpening") return null;
        Transform district = env.transform.Find("OpeningDistrict");
        if (!district) return null;
        OpeningFloatingSigns existing = env.GetComponentInChildren<OpeningFloatingSigns>(true);
        if (existing) return existing;
        TextAsset letters = Resources.Load<TextAsset>(Art + "CastLetters");
        TextAsset plaqueAsset = Resources.Load<TextAsset>(Art + "EntrancePlaques");
        Shader shader = Resources.Load<Shader>(Art + "CastBrass");
        if (!letters || !plaqueAsset || !shader || !shader.isSupported) { Debug.LogWarning("World signs: the landmark/plaque archive or shader is unavailable."); return null; }
        Transform root = Child("Exterior • airborne landmarks", env.transform);
        OpeningFloatingSigns signs = root.gameObject.AddComponent<OpeningFloatingSigns>();
        // Any exception from either build step deactivates and destroys the new root, which leaves
        // the scene without a half-built assembly.
        try { signs.Build(letters, shader); signs.RefitPlaques(district.Find("ART_BaySigns"), plaqueAsset, shader); return signs; }
        catch (Exception exception) { Debug.LogWarning("World signs: " + exception); root.gameObject.SetActive(false); UnityEngine.Object.Destroy(root.gameObject); return null; }
    }
    /// <summary>
    /// SetParent with worldPositionStays false leaves the new child at identity relative to its
    /// parent.
    /// </summary>
    private static Transform Child(string name, Transform parent) { Transform t = new GameObject(name).transform; t.SetParent(parent, false); return t; }
    private T Own<T>(T asset) where T : UnityEngine.Object { owned.Add(asset); return asset; }
    /// <summary>
    /// The _Finish value is what tells the three materials built from one shader apart: 0, 1 and 2.
    /// </summary>
    private Material Finish(Shader shader, string name, float mode) { Material material = Own(new Material(shader) { name = name }); material.SetFloat("_Finish", mode); return material; }
    private void Build(TextAsset data, Shader shader) {
        Dictionary<string, OpeningHallArchive.Part> parts = new Dictionary<string, OpeningHallArchive.Part>(StringComparer.Ordinal);
        // Add throws on a duplicate part name, and a Design name missing from the archive throws
        // at parts[...]. Create catches both.
        foreach (OpeningHallArchive.Part part in OpeningHallArchive.Decode(data.bytes)) parts.Add(part.name, part);
        if (parts.Count != Design.Length) throw new InvalidOperationException("Unexpected number of airborne landmarks.");
        Material brass = Finish(shader, "SEBERO / cast brass", 0f), amber = Finish(shader, "Director's staff / amber and enamel", 1f);
        pivots = new Transform[Design.Length];
        for (int i = 0; i < Design.Length; i++) {
            SignSpec design = Design[i]; OpeningHallArchive.Part part = parts[design.Name];
            // Vertices are assigned before triangles so the indices are checked against an
            // existing vertex array.
            Mesh mesh = Own(new Mesh { name = design.Name }); mesh.vertices = part.pos; mesh.normals = part.norm; mesh.colors32 = part.ink; mesh.triangles = part.tri;
            // Passing true frees the CPU-side copy, so these meshes can't be read back afterwards.
            mesh.RecalculateBounds(); mesh.UploadMeshData(true);
            Transform anchored = Child(design.Name, transform); anchored.position = design.Anchor; anchored.rotation = Quaternion.Euler(0, design.Yaw, 0);
            // Height scales only the pivot. The anchor keeps the fixed position and yaw, and the
            // pivot takes the animated offset and tilt.
            Transform pivot = Child("Floating assembly", anchored); pivot.localScale = Vector3.one * design.Height; pivots[i] = pivot; signs.Add(design.Name, pivot);
            // Both brass faces share one mesh, and the rear one is turned 180° so the glyph reads
            // from behind too.
            if (i == 0) { MakeFace(pivot, mesh, brass, "Front casting", false); MakeFace(pivot, mesh, brass, "Rear casting", true); }
            else MakeFace(pivot, mesh, amber, "Original staff crown", false);
        }
        // Posing at time zero keeps the first rendered frame consistent with the animation.
        ApplyPose(0);
    }
    private void RefitPlaques(Transform existing, TextAsset source, Shader shader) {
        // The six entrance plaques are merged into one new mesh and fitted to the
        // existing renderer, so they stay in their original exterior wall frames.
        if (!existing || !existing.TryGetComponent(out plaqueFilter) || !existing.TryGetComponent(out plaqueRenderer))
            throw new InvalidOperationException("Original ART_BaySigns renderer not found.");
        OpeningHallArchive.Part[] parts = OpeningHallArchive.Decode(source.bytes);
        if (parts.Length != 6) throw new InvalidOperationException("Expected six entrance plaques.");
        List<Vector3> pos = new List<Vector3>(), norm = new List<Vector3>(); List<Color32> ink = new List<Color32>(); List<int> tri = new List<int>();
        foreach (OpeningHallArchive.Part part in parts) {
            float nearest = float.PositiveInfinity; foreach (Vector3 point in part.pos) nearest = Mathf.Min(nearest, point.z);
            // The bounds span only vertices within .13 of the smallest z, the front face. For
            // example, nearest -0.05 keeps z up to 0.08. Seeding with a qualifying vertex keeps
            // the origin out of the box.
            Bounds bounds = new Bounds(Array.Find(part.pos, point => point.z <= nearest + .13f), Vector3.zero); foreach (Vector3 point in part.pos) if (point.z <= nearest + .13f) bounds.Encapsulate(point);
            plaques.Add(part.name, bounds);
            // Indices are shifted by the vertex count merged so far. If the first plaque has 100
            // vertices, the second plaque's index 0 becomes 100.
            foreach (int index in part.tri) tri.Add(index + pos.Count);
            pos.AddRange(part.pos); norm.AddRange(part.norm); ink.AddRange(part.ink);
        }
        // Larger merged meshes switch to 32-bit indices, since 16-bit indices can't address them.
        Mesh mesh = Own(new Mesh { name = "ART_BaySigns / six refitted entrance plaques" }); if (pos.Count > 65534) mesh.indexFormat = IndexFormat.UInt32;
        mesh.SetVertices(pos); mesh.SetNormals(norm); mesh.SetColors(ink); mesh.SetTriangles(tri, 0); mesh.RecalculateBounds(); mesh.UploadMeshData(true);
        Material material = Finish(shader, "Entrance plaques / brass and enamel", 2f);
        // The original mesh, material and enabled flag are captured right before the swap, and
        // OnDestroy puts them back.
        originalPlaques = plaqueFilter.sharedMesh; originalPlaqueMaterial = plaqueRenderer.sharedMaterial; originalPlaqueEnabled = plaqueRenderer.enabled;
        plaqueFilter.sharedMesh = mesh; plaqueRenderer.sharedMaterial = material; plaqueRenderer.enabled = true;
    }
    private static void MakeFace(Transform pivot, Mesh mesh, Material mat, string name, bool rear) {
        Transform face = Child(name, pivot); if (rear) face.localRotation = Quaternion.Euler(0, 180, 0);
        face.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
        MeshRenderer r = face.gameObject.AddComponent<MeshRenderer>(); r.sharedMaterial = mat;
        // Shadows, probes and motion vectors are all turned off for these faces.
        r.shadowCastingMode = ShadowCastingMode.Off; r.receiveShadows = false; r.lightProbeUsage = LightProbeUsage.Off; r.reflectionProbeUsage = ReflectionProbeUsage.Off; r.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
    }
    private float elapsed;
    /// <summary>
    /// Time.deltaTime follows timeScale, so pausing the game freezes the motion.
    /// </summary>
    private void LateUpdate() { elapsed += Time.deltaTime; ApplyPose(elapsed); }
    private void ApplyPose(float seconds) {
        if (pivots == null) return;
        for (int i = 0; i < pivots.Length; i++) {
            // Different speeds and phase offsets keep the two signs out of step. At 2 seconds,
            // sign 0 has t=1.86 and sign 1 has t=2.24+.81=3.05.
            SignSpec d = Design[i]; Transform p = pivots[i]; float t = seconds * (i == 0 ? .93f : 1.12f) + i * .81f;
            // Sways sideways by ±.11 and bobs vertically by ±Bob, in the anchored parent's space.
            p.localPosition = new Vector3(.11f * Mathf.Sin(t * .72f), d.Bob * Mathf.Sin(t), 0);
            // Tilt amplitudes are in degrees: 2.1 about X, 4.7 about Y and 2.65 about Z.
            p.localRotation = Quaternion.Euler(2.1f * Mathf.Sin(t * .83f), 4.7f * Mathf.Sin(t * .67f), 2.65f * Mathf.Sin(t + .51f));
        }
    }
    /// <summary>
    /// Returns null for an unknown name, whereas FindPlaque throws KeyNotFoundException.
    /// </summary>
    internal Transform FindSign(string name) { Transform pivot; return signs.TryGetValue(name, out pivot) ? pivot : null; }
    internal Bounds FindPlaque(string name) { return plaques[name]; }
    internal int SignCount { get { return signs.Count; } }
    internal int PlaqueCount { get { return plaques.Count; } }
    internal MeshRenderer PlaqueRenderer { get { return plaqueRenderer; } }
    private void OnDestroy() {
        // Restoration happens only if RefitPlaques got as far as saving the original mesh.
        if (plaqueFilter && plaqueRenderer && originalPlaques) { plaqueFilter.sharedMesh = originalPlaques; plaqueRenderer.sharedMaterial = originalPlaqueMaterial; plaqueRenderer.enabled = originalPlaqueEnabled; }
        // The null-style check skips assets that Unity has already destroyed.
        foreach (UnityEngine.Object asset in owned) if (asset) Destroy(asset);
    }
}
