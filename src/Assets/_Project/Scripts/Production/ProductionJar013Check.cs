/*
 * Checks a jar production scene and supplies its shared geometry. ProductionJar013Spec holds the
 * tub dimensions, the marking-belt kinematics and the procedural tub meshes. Troll013Geometry
 * reads a binary mesh resource into child renderers under given pivots. ProductionJar013Check is
 * built once, and its constructor checks that every station's containers use the same meshes,
 * materials, scale, sleeve and lid. Sample is then called repeatedly and adds to bit masks and
 * counters. Finish compares those against each station's running flag, throws on a mismatch, and
 * otherwise returns a summary string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

// Jar 013 check: proves one container/content set through filling, pressing, and packing.
internal sealed class ProductionJar013Check
{
    /// <summary>
    /// Child name of the printed sleeve: downstream jars must have it, filling bottles must not.
    /// </summary>
    private const string Sleeve = "Identification sleeve";
    /// <summary>
    /// Parts that every checked container must share, by mesh and material reference, with the
    /// first filling bottle.
    /// </summary>
    private static readonly string[] SharedParts =
        { "Jar shell", "Interior floor", "Snap lid", "Filling mix", "Topping" };

    private readonly OpeningPlay play;
    private readonly Transform source;
    /// <summary>
    /// Packing cartons by index; previousX and previousLoaded hold the values from the last Sample
    /// for the same index.
    /// </summary>
    private readonly Transform[] cartons;
    private readonly float[] previousX;
    private readonly bool[] previousLoaded;
    /// <summary>
    /// Reference mesh and material taken from moving marking jar 0; every downstream sleeve must
    /// use these exact objects.
    /// </summary>
    private readonly Mesh sleeve;
    private readonly Material paper;
    /// <summary>
    /// first skips comparisons with the previous sample until one Sample has run; sawOutput latches
    /// once marking reports marked output.
    /// </summary>
    private bool first = true, sawOutput;
    /// <summary>
    /// fillingMask collects bits 1, 2 and 4 for the empty, filling and capped stages; the slot
    /// masks hold one bit per moving marking jar index.
    /// </summary>
    private int fillingMask, plainSlots, stampedSlots, stampedTransitions;
    /// <summary>
    /// Counts from Sample: cartons seen moving, those moving while loaded, and loaded cartons seen
    /// open or closed in their zones.
    /// </summary>
    private int movingCartons, movingLoaded, openLoaded, closedLoaded;

    internal ProductionJar013Check(OpeningPlay play)
    {
        this.play = play; source = play.Faculty.FillingLine.Bottles[0];
        cartons = new Transform[play.Packing.PackageCount];
        previousX = new float[cartons.Length]; previousLoaded = new bool[cartons.Length];
        for (int i = 0; i < cartons.Length; i++) cartons[i] = play.Packing.Package(i);
        Transform movingSleeve = play.Marking.LineJar(0).Find(Sleeve);
        sleeve = MeshOf(movingSleeve); paper = MaterialOf(movingSleeve);
        // The expected width is Body's widest ring: .108 × 2 × 1.02 = .22032; the height bound
        // rejects a shell taller than 65% of that, about .143.
        Vector3 shellBounds = MeshOf(source.Find("Jar shell")).bounds.size;
        Need(shellBounds.y < shellBounds.x * .65f
             && Mathf.Abs(shellBounds.x - ProductionJar013Spec.HalfWidth * 2 * 1.02f) < 1e-5f,
             "unexpected filling silhouette");
        // Filling bottles must be unlabelled; marking jars and all four slots of every carton must
        // carry the sleeve and a fitted lid.
        foreach (Transform bottle in play.Faculty.FillingLine.Bottles) SameTub(bottle, false);
        for (int i = 0; i < play.Marking.MovingJarCount; i++) SameTub(play.Marking.LineJar(i), true);
        for (int i = 0; i < cartons.Length; i++) for (int slot = 0; slot < 4; slot++)
            SameTub(play.Packing.Product(i, slot), true);
    }

    /// <summary>
    /// Every failure in the check surfaces as an InvalidOperationException whose message starts
    /// with "JARS013: ".
    /// </summary>
    internal static void Need(bool condition, string why)
    { if (!condition) throw new InvalidOperationException("JARS013: " + why); }
    private static Mesh MeshOf(Transform t) => t.GetComponent<MeshFilter>().sharedMesh;
    private static Material MaterialOf(Transform t) => t.GetComponent<Renderer>().sharedMaterial;
    /// <summary>
    /// Reads the part's own active flag, so a part under an inactive parent still counts as on.
    /// </summary>
    private static bool IsOn(Transform jar, string part) => jar.Find(part).gameObject.activeSelf;

    private void SameTub(Transform t, bool downstream)
    {
        // Compares world scale with one by squared distance; 1e-6 allows only about 0.001 of total
        // deviation.
        Need(Vector3.SqrMagnitude(t.lossyScale - Vector3.one) < 1e-6f, "scaled container: " + t.name);
        foreach (string partName in SharedParts)
        {
            Transform left = source.Find(partName), right = t.Find(partName);
            // Equality here is by reference on shared assets, so an identical-looking copy of a
            // mesh or material fails.
            Need(MeshOf(left) == MeshOf(right) && MaterialOf(left) == MaterialOf(right)
                 && MaterialOf(right).shader.isSupported, "changed geometry/material: " + t.name + "/" + partName);
        }
        Transform label = t.Find(Sleeve);
        if (downstream)
        {
            Need(label && MeshOf(label) == sleeve && MaterialOf(label) == paper && paper.shader.isSupported,
                 "different downstream label");
            // The lid must be active and sit at local y equal to Mouth (.116) within 1e-5.
            Need(IsOn(t, "Snap lid") && Mathf.Abs(t.Find("Snap lid").localPosition.y
                  - ProductionJar013Spec.Mouth) < 1e-5f, "missing fitted lid");
        }
        else Need(!label, "printed container in filling");
    }

    /// <summary>
    /// Slot 0 stands for the whole carton; Sample enforces that the other slots match it.
    /// </summary>
    internal bool AnyLoaded()
    { for (int i = 0; i < cartons.Length; i++) if (play.Packing.Product(i, 0).gameObject.activeSelf) return true; return false; }

    /// <summary>
    /// Each call only adds bits and counts and enforces per-frame rules; the overall verdict is
    /// left to Finish.
    /// </summary>
    internal void Sample()
    {
        FacultyFillingLine07 line = play.Faculty.FillingLine;
        // Only the first filling bottle is tracked, so all three stage bits must come from that
        // one container as it moves along x.
        if (source.gameObject.activeInHierarchy)
        {
            float x = source.position.x, level = line.FillLevel(0); bool lid = IsOn(source, "Snap lid");
            // For example, at x 55.0 with fill level 0 and no lid, bit 1 is set.
            if (x > 54.55f && x < 55.85f && level < .001f && !lid) fillingMask |= 1;
            // At x 58.0 with the level at .5, no lid and the fill part shown, bit 2 is set.
            if (x > 57.20f && x < 58.90f && level > .2f && level < .9f && !lid && IsOn(source, "Filling mix")) fillingMask |= 2;
            // At x 61.2 with the level above .999 and the lid on, bit 4 is set, completing mask 7.
            if (x > 61f && x < 61.5f && level > .999f && lid) fillingMask |= 4;
        }
        OpeningMarking08 marking = play.Marking; sawOutput |= marking.MarkedOutput;
        for (int i = 0; i < marking.MovingJarCount; i++)
        {
            Transform jar = marking.LineJar(i);
            if (!jar.gameObject.activeInHierarchy) continue;
            bool stamped = IsOn(jar, Sleeve);
            // While marking runs, a jar carries the sleeve exactly when x ≥ MarkPress (90.22);
            // while stopped, no moving jar may show one.
            Need(stamped == (marking.Running && ProductionJar013Spec.Marked(jar.position.x)),
                 "label did not follow the pressing point on the moving tub");
            // Bit i belongs to moving jar i; its transition bit needs that jar seen plain in an
            // earlier sample and stamped now.
            int bit = 1 << i;
            if (stamped) { stampedSlots |= bit; if ((plainSlots & bit) != 0) stampedTransitions |= bit; }
            else plainSlots |= bit;
        }
        for (int i = 0; i < cartons.Length; i++)
        {
            Transform c = cartons[i], product = play.Packing.Product(i, 0);
            float x = c.position.x;
            bool visible = c.gameObject.activeInHierarchy, loaded = product.gameObject.activeSelf;
            // A carton may be loaded only once marking has reported output.
            Need(!loaded || marking.MarkedOutput, "packer loaded before marked product reached output");
            // A newly loaded carton, found by comparing with the previous sample, must be visible
            // and upstream of x 69.24; the first sample has no previous state and is skipped.
            if (!first && loaded && !previousLoaded[i]) Need(visible && x < 69.24f,
                 "contents appeared mid-conveyor");
            if (visible && loaded)
            {
                // Angle between the first child of the named node and identity; over 75° within x
                // 70–76.2 counts as open, under 0.1° beyond x 78.2 counts as closed.
                float angle = Quaternion.Angle(c.Find("Сгиб клапана").GetChild(0).localRotation, Quaternion.identity);
                if (x > 70f && x < 76.2f
                    && angle > 75f) openLoaded++;
                if (x > 78.2f && angle < .1f) closedLoaded++;
            }
            for (int slot = 0; slot < 4; slot++)
            {
                Transform p = play.Packing.Product(i, slot);
                // Every slot must match slot 0's active flag and keep its sleeve flag on, whether
                // or not the carton is loaded.
                Need(p.gameObject.activeSelf == loaded && IsOn(p, Sleeve), "partly filled carton or unmarked contents");
            }
            // A per-sample step between 1e-4 and .03 counts as motion; standing still, moving
            // backwards or a large jump is not counted.
            if (!first && visible && x - previousX[i] > 1e-4f && x - previousX[i] < .03f)
            { movingCartons++; if (loaded) movingLoaded++; }
            // Stored after all checks so the next sample compares against this one.
            previousX[i] = x; previousLoaded[i] = loaded;
        }
        first = false;
    }

    /// <summary>
    /// mode appears only in the returned text; the verdict depends on the accumulated state and the
    /// stations' running flags.
    /// </summary>
    internal string Finish(string mode)
    {
        FacultyFillingLine07 line = play.Faculty.FillingLine; OpeningMarking08 marking = play.Marking;
        WorkshopPacking08 packing = play.Story.Faculty.packing;
        // With the filling line running all three stages must have been seen (1|2|4 = 7); when
        // stopped it must hold no active bottles or jets.
        if (line.Running) Need(fillingMask == 7, "did not see the same filling tub empty, under nozzles, and capped");
        else Need(line.ActiveBottleCount == 0 && line.ActiveJetCount == 0, "cold fill produced stock or jets");
        // Running marking needs output, at least one plain and one stamped jar, and one jar seen
        // changing from plain to stamped; when stopped, nothing may be stamped.
        if (marking.Running) Need(sawOutput && plainSlots != 0 && stampedSlots != 0 && stampedTransitions != 0,
            "did not follow the same tub through the press");
        else Need(!sawOutput && plainSlots != 0 && stampedSlots == 0, "cold marking did not retain only a plain queue");
        // The packing running flag is read through play.Story.Faculty.packing, and carton motion
        // must agree with it in both directions.
        Need((movingCartons != 0) == packing.Running, "carton belt running state differs from its lever checkpoint");
        // More than 120 loaded-motion samples are required, plus at least one open and one closed
        // loaded carton.
        if (marking.Running) Need(movingLoaded > 120 && openLoaded > 0 && closedLoaded > 0,
            "marked jars did not travel in both open and folded cartons");
        else Need(!AnyLoaded(), "empty commissioning run contains jars");
        return "JARS013 PASS mode=" + mode + "; filling-mask=" + fillingMask + "; mark-transition-mask="
               + stampedTransitions + "; carton-motion=" + movingCartons + "; loaded-motion=" + movingLoaded
               + "; open=" + openLoaded + "; closed=" + closedLoaded;
    }
}

// One tub geometry for all owned stations.
internal static class ProductionJar013Spec
{
    /// <summary>
    /// Mouth is the top height of Body and the local lid height that SameTub requires.
    /// </summary>
    internal const float Mouth = .116f, FillBottom = .02f, FillHeight = .077f;
    /// <summary>
    /// Half extents and corner radius of the rounded-rectangle footprint that Tub builds;
    /// LidMaxScale is the widest lid ring's scale.
    /// </summary>
    internal const float HalfWidth = .108f, HalfDepth = .076f, Corner = .017f, LidMaxScale = 1.06f;
    internal const float LabelLow = .030f, LabelHigh = .092f;
    /// <summary>
    /// Marking belt: positions start at MarkStart, are sleeved from MarkPress on, are spaced
    /// MarkPitch apart, wrap every MarkLoop and advance MarkSpeed per unit of dt.
    /// </summary>
    internal const float MarkStart = 87.32f, MarkPress = 90.22f, MarkPitch = .88f;
    internal const float MarkLoop = 5.28f, MarkSpeed = .78f;
    private const int ParkedOnMarking = 3;
    internal const float CartonWidth = .56f, CartonDepth = .44f, CartonWall = .019f, CartonFloor = .030f;
    internal const float CartonHeight = .199f;
    internal const int CartonSlots = 4;
    internal const float CartonLoop = 12.6f;
    internal const float CartonSpeed = .5f;

    /// <summary>
    /// Even slots sit at x -.132 and odd slots at +.132; slots 0 and 1 at z -.104, the rest at
    /// +.104; for example slot 3 → (.132, .030, .104).
    /// </summary>
    internal static (float, float, float) CartonSlot(int i)
        => (i % 2 == 0 ? -.132f : .132f, CartonFloor, i < 2 ? -.104f : .104f);

    internal static bool Marked(float x) => x >= MarkPress;
    /// <summary>
    /// Output begins once the belt has advanced four pitches, 3.52.
    /// </summary>
    internal static bool MarkHasOutput(float distance) => distance >= 4 * MarkPitch;
    internal static bool MarkPosition(float distance, int slot, out float x)
    { float d = distance + (2 - slot) * MarkPitch; x = MarkStart + Math.Max(0, d) % MarkLoop; return d >= 0; }
    internal static float MarkAdvance(float distance, float dt)
    { distance += dt * MarkSpeed; return distance >= 2 * MarkLoop ? MarkLoop + distance % MarkLoop : distance; }
    internal struct CartonSupply
    {
        internal bool Loaded { get; private set; }
        internal void Restore(bool running, bool markedOutput) => Loaded = running && markedOutput;
        /// <summary>
        /// Load state changes only when the position wraps (next &lt; previous), taking the marking
        /// output state at that moment.
        /// </summary>
        internal void Advance(float previous, float next, bool markedOutput)
        { if (next < previous) Loaded = markedOutput; }
    }

    internal sealed class Packet
    {
        internal readonly (float, float, float)[] Vertices;
        internal readonly int[] Triangles;
        /// <summary>
        /// ToArray copies, so later changes to the lists don't reach the packet.
        /// </summary>
        internal Packet(List<(float, float, float)> vertices, List<int> triangles)
        { Vertices = vertices.ToArray(); Triangles = triangles.ToArray(); }
    }

    /// <summary>
    /// The last two rings step inward at mouth height and then drop to .017 at scale .88, forming
    /// an inner wall; only the bottom is capped.
    /// </summary>
    internal static Packet Body() => Tub(new[] { 0f, .009f, .021f, .103f, HalfWidth, Mouth, Mouth, Corner },
        new[] { .86f, .94f, .98f, 1f, 1.02f, 1.02f, .94f, .88f }, true, false);
    internal static Packet Floor() => Tub(new[] { .015f, .019f }, new[] { .87f, .87f }, true, true);
    internal static Packet Lid() => Tub(new[] { -.006f, .002f, Corner, .023f },
        new[] { 1.03f, LidMaxScale, 1.055f, .998f }, true, true);
    /// <summary>
    /// A unit-height block with both caps, narrower than the shell at scale .88.
    /// </summary>
    internal static Packet Fill() => Tub(new[] { 0f, 1f }, new[] { .88f, .88f }, true, true);
    /// <summary>
    /// An open band between LabelLow and LabelHigh, just outside the shell at its upper edge.
    /// </summary>
    internal static Packet Label() => Tub(new[] { LabelLow, LabelHigh },
        new[] { .992f, 1.007f }, false, false);

    /// <summary>
    /// Builds one ring of 28 vertices per height, joins neighbouring rings with quads, and
    /// optionally fans caps onto the first and last rings.
    /// </summary>
    private static Packet Tub(float[] heights, float[] scale, bool bottom, bool top)
    {
        var v = new List<(float, float, float)>(); var t = new List<int>();
        for (int h = 0; h < heights.Length; h++) for (int corner = 0; corner < 4; corner++)
        for (int j = 0; j <= 6; j++)
        {
            // Each corner sweeps a quarter circle in seven points; corner c covers angles c·90° to
            // (c+1)·90°.
            float a = (corner + j / 6f) * Mathf.PI / 2;
            // Corner centres run (+,+), (-,+), (-,-), (+,-), so the gaps between consecutive
            // corner arcs form the straight sides.
            float cx = (corner == 0 || corner == 3 ? 1 : -1) * (HalfWidth - Corner);
            float cy = (corner <= 1 ? 1 : -1) * (HalfDepth - Corner);
            // scale widens the ring in x and z only; height is taken unchanged.
            v.Add(((cx + Corner * (float)Math.Cos(a)) * scale[h], heights[h], (cy + Corner * (float)Math.Sin(a)) * scale[h]));
            if (h <= 0) continue;
            // p is a vertex on the previous ring and q its neighbour, wrapping at 28; the two
            // triangles join them to the same points on ring h.
            int p = (h - 1) * 28 + corner * 7 + j, q = (h - 1) * 28 + (corner * 7 + j + 1) % 28;
            t.AddRange(new[] { p, p + 28, q, q, p + 28, q + 28 });
        }
        // The bottom centre vertex follows all rings, e.g. index 56 when there are two heights.
        if (bottom) { int center = v.Count; v.Add((0, heights[0], 0));
            for (int i = 0; i < 28; i++) t.AddRange(new[] { center, i, (i + 1) % 28 }); }
        // raw is the first index of the last ring; the winding is reversed relative to the bottom
        // cap so the two caps face opposite ways.
        if (top) { int center = v.Count, raw = (heights.Length - 1) * 28; v.Add((0, heights[^1], 0));
            for (int i = 0; i < 28; i++) t.AddRange(new[] { center, raw + (i + 1) % 28, raw + i }); }
        return new Packet(v, t);
    }
}

// Each part of a packet hangs under its own scene pivot.
internal sealed class Troll013Geometry : MonoBehaviour
{
    /// <summary>
    /// Meshes and materials created by Mount, released in OnDestroy.
    /// </summary>
    private readonly List<Mesh> meshes = new List<Mesh>();
    private readonly List<Material> materials = new List<Material>();
    /// <summary>
    /// Per-part world-height source for LowestWorldY: pivot index, pivot transform and a CPU copy
    /// of the vertices.
    /// </summary>
    private readonly List<(int Pivot, Transform Owner, Vector3[] Vertices)> support =
        new List<(int, Transform, Vector3[])>();

    /// <summary>
    /// Adds the component to owner, then creates one child renderer per part under pivots[pivot],
    /// reusing one material per distinct colour/metal/gloss.
    /// </summary>
    internal static Troll013Geometry Mount(string resource, Transform owner, Transform[] pivots,
                                           Material basis, bool keepSupport = false)
    {
        TextAsset bytes = Resources.Load<TextAsset>(resource);
        if (!bytes || !basis) throw new InvalidOperationException("Missing authored geometry/material: " + resource);
        Troll013Geometry geometry = owner.gameObject.AddComponent<Troll013Geometry>();
        Dictionary<string, Material> byStyle = new Dictionary<string, Material>();
        using (var stream = new MemoryStream(bytes.bytes, false))
        using (var reader = new BinaryReader(stream, System.Text.Encoding.UTF8))
        {
            // The stream must start with a fixed magic value and format version 1.
            if (reader.ReadInt32() != 0x3133_4754 || reader.ReadInt32() != 1)
                throw new InvalidDataException(resource + ": packet version");
            int count = reader.ReadInt32();
            // Count, name, size and index limits reject malformed data before arrays are allocated
            // or indices used.
            if (count < 1 || count > 160) throw new InvalidDataException(resource + ": part count");
            for (int part = 0; part < count; part++)
            {
                int nameBytes = reader.ReadInt32();
                if (nameBytes < 1 || nameBytes > 4096) throw new InvalidDataException(resource + ": part name");
                string name = System.Text.Encoding.UTF8.GetString(reader.ReadBytes(nameBytes));
                int pivot = reader.ReadInt32();
                // A pivot index must lie in range and name a non-null transform.
                if (pivot < 0 || pivot >= pivots.Length || !pivots[pivot]) throw new InvalidDataException(resource + ": pivot " + pivot);
                var color = new Color(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                float metal = reader.ReadSingle(), gloss = reader.ReadSingle();
                int vertexCount = reader.ReadInt32(), indexCount = reader.ReadInt32();
                if (vertexCount < 3 || vertexCount > 200000 || indexCount < 3 || indexCount > 600000 || indexCount % 3 != 0)
                    throw new InvalidDataException(resource + ": mesh sizes");
                var vertices = new Vector3[vertexCount]; var normals = new Vector3[vertexCount]; var indices = new int[indexCount];
                for (int i = 0; i < vertexCount; i++) vertices[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                for (int i = 0; i < vertexCount; i++) normals[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                // Each index is checked against vertexCount so the mesh never references a missing
                // vertex.
                for (int i = 0; i < indexCount; i++) { int value = reader.ReadInt32(); if (value < 0 || value >= vertexCount) throw new InvalidDataException(resource + ": index"); indices[i] = value; }

                // 16-bit indices cover at most 65535 vertices; larger parts switch to 32-bit.
                var mesh = new Mesh { name = name, indexFormat = vertexCount > 65535 ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16 };
                geometry.meshes.Add(mesh); mesh.vertices = vertices; mesh.normals = normals; mesh.triangles = indices;
                // Bounds are computed before UploadMeshData(true) drops the mesh's CPU-side data;
                // support keeps its own vertex array.
                mesh.RecalculateBounds(); mesh.UploadMeshData(true);
                // Round-trip invariant formatting makes the key exact, so only parts with
                // identical values share a material.
                string key = ColorUtility.ToHtmlStringRGBA(color) + ":" + metal.ToString("R", System.Globalization.CultureInfo.InvariantCulture) + ":" + gloss.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
                if (!byStyle.TryGetValue(key, out Material material))
                {
                    material = new Material(basis) { name = "013 • " + name };
                    material.SetColor("_Color", color); if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", metal);
                    // The stored gloss is written inverted (1 - gloss) into _Glossiness.
                    if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", 1 - gloss); material.DisableKeyword("_EMISSION");
                    byStyle.Add(key, material); geometry.materials.Add(material);
                }
                if (keepSupport) geometry.support.Add((pivot, pivots[pivot], vertices));
                // The child keeps an identity local transform, so the pivot's matrix maps these
                // vertices to world space, which LowestWorldY relies on.
                var child = new GameObject(name); child.transform.SetParent(pivots[pivot], false);
                child.AddComponent<MeshFilter>().sharedMesh = mesh;
                var renderer = child.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = material; renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                renderer.receiveShadows = true;
            }
            // Any unread bytes after the last part mark the resource as invalid.
            if (stream.Position != stream.Length) throw new InvalidDataException(resource + ": trailing bytes");
        }
        return geometry;
    }

    // Lowest world height over the kept support vertices; vertices whose world x/z lie
    // inside raisedFloor count as lowered by rise.
    internal float LowestWorldY(int onlyPivot = -1, Rect raisedFloor = default, float rise = 0)
    {
        // Stays +∞ when nothing was kept or onlyPivot matches no group.
        float lowest = float.PositiveInfinity;
        foreach (var group in support)
        {
            if (onlyPivot >= 0 && group.Pivot != onlyPivot) continue;
            Matrix4x4 world = group.Owner.localToWorldMatrix;
            foreach (Vector3 v in group.Vertices)
            {
                // Row 1 of the matrix gives the vertex's world y.
                float candidate = world.m10 * v.x + world.m11 * v.y + world.m12 * v.z + world.m13;
                // World x and z are computed only when rise is positive and the lowered value
                // could become the new minimum.
                if (rise > 0 && candidate - rise < lowest)
                {
                    float z = world.m20 * v.x + world.m21 * v.y + world.m22 * v.z + world.m23;
                    // The Rect's y range is tested against world z; with rise .05, a vertex at
                    // world y .30 inside the rect counts as .25.
                    if (z >= raisedFloor.yMin && z <= raisedFloor.yMax)
                    {
                        float x = world.m00 * v.x + world.m01 * v.y + world.m02 * v.z + world.m03;
                        if (x >= raisedFloor.xMin && x <= raisedFloor.xMax) candidate -= rise;
                    }
                }
                if (candidate < lowest) lowest = candidate;
            }
        }
        return lowest;
    }

    private void OnDestroy()
    {
        // Checks each entry before Destroy, since an asset may already be gone.
        foreach (Mesh mesh in meshes) if (mesh) Destroy(mesh);
        foreach (Material material in materials) if (material) Destroy(material);
    }
}
