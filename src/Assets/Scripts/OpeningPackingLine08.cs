/*
 * Builds and animates a packing-line scene. At construction it cuts triangles out of three
 * authored meshes listed in a JSON manifest. It then spawns rollers, route switches with guide
 * arrows, a lever, five cartons of four jars each, two end covers, two pulleys and a hidden aroma
 * cloud. Reset and Apply copy the running flag, each switch's correctness and the repaired flag
 * from a WorkshopPacking08. Tick advances a looping belt distance that drives carton positions,
 * flap folding, supply updates and pulley spin. Dispose puts the original meshes back and destroys
 * the cloned meshes and materials.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

internal sealed class OpeningPackingLine08
{
    private const float Deck = 1.145f;
    private const float DeckZ = 110.49f;
    /// <summary>
    /// A running carton sits at x = Inlet + offset, with offset in [0, 12.6), so x spans 69.18 to
    /// 81.78. Cartons past Outlet (80.67) are hidden while they wrap round the loop.
    /// </summary>
    private const float Inlet = 69.18f;
    private const float Outlet = 80.67f;
    /// <summary>
    /// These are the rest x positions of the five cartons when stopped. They double as each
    /// carton's phase on the loop, so at travel 0 the running and parked positions coincide.
    /// </summary>
    private static readonly float[] Parked = { 70.1f, 72.35f, 75.67f, 77.11f, 80.12f };
    private static readonly float[] RollerX = { 74.2348f, 74.4632f, 74.6916f };
    /// <summary>
    /// BrokenY and BrokenZ offset each roller in its broken pose. Rollers scales them by (1 - k),
    /// so they vanish once repair completes.
    /// </summary>
    private static readonly float[] BrokenY = { -.23f, .15f, -.19f };
    private static readonly float[] BrokenZ = { .24f, -.05f, -.22f };

    /// <summary>
    /// This is the shape JsonUtility reads. ranges holds (first triangle, triangle count) pairs,
    /// and vertices, triangles, removed and hash must all match the live mesh before it is changed.
    /// </summary>
    [Serializable] private sealed class CutSheet { public Cut[] groups; }
    [Serializable] private sealed class Cut
    {
        public string name;
        public int vertices, triangles, removed, hash;
        public int[] ranges;
    }
    /// <summary>
    /// Patch keeps the original mesh so Dispose can put it back.
    /// </summary>
    private sealed class Patch
    {
        public MeshFilter filter;
        public Mesh source, replacement;
    }

    private readonly Transform root, aroma;
    private readonly Transform[] rollers = new Transform[3], packages = new Transform[5], pulleys = new Transform[2];
    private readonly WorkshopControls014.Control lever;
    private readonly WorkshopControls014.Control[] switches = new WorkshopControls014.Control[3];
    private readonly Transform[,] wings = new Transform[5, 4];
    private readonly ProductionJar013 jars;
    private readonly ProductionJar013.View[,] contents = new ProductionJar013.View[5, 4];
    private readonly Material brass, teal, iron, kraft, tape, steel;
    internal readonly Material Light;
    private readonly ProductionJar013Spec.CartonSupply[] supply = new ProductionJar013Spec.CartonSupply[5];
    private readonly List<Material> pigments = new();
    private readonly List<Patch> trims = new();
    /// <summary>
    /// travel is belt distance modulo 12.6. fixAge and aromaAge are animation clocks in seconds,
    /// with -1 meaning idle.
    /// </summary>
    private float travel, fixAge = -1f, aromaAge = -1f;
    /// <summary>
    /// running holds the last seen s.Running so Apply can detect a change.
    /// </summary>
    private bool running;

    internal OpeningPackingLine08(Transform env, Transform parent)
    {
        root = Node(parent, "Упаковщик • лента и управление", Vector3.zero);
        Material vial = Resources.Load<Material>("Opening/Tone_Standard");
        Material lit = Resources.Load<Material>("Opening/FillingLit07");
        if (!vial || !lit) throw new InvalidOperationException("Missing workshop materials");
        // Trim runs before any material is cloned, so a manifest mismatch throws before pigments
        // are created.
        Trim(env);
        jars = new ProductionJar013(vial);
        iron = Pigment(vial, "Packing • graphite", new Color(.16f, .20f, .194f));
        teal = Pigment(vial, "Packing • verdigris", new Color(.18f, .36f, .32f));
        brass = Pigment(vial, "Packing • brass", new Color(.64f, .42f, .181f));
        steel = Pigment(vial, "Packing • roller steel", new Color(.45f, .50f, .47f));
        kraft = Pigment(vial, "Plain kraft fibre", new Color(.61f, .41f, .235f));
        tape = Pigment(vial, "Plain seam tape", new Color(.79f, .60f, .35f));
        Light = Pigment(lit, "Warm guide enamel", new Color(.92f, .75f, .33f), new Color(.68f, .43f, .081f));
        Material aromaMaterial = Pigment(lit, "Ароматус • шалфей", new Color(.57f, .68f, .42f), new Color(.21f, .28f, .13f));

        for (int i = 0; i < 3; i++)
        {
            Transform r = rollers[i] = Node(root, "Ролик секции Репаро " + (i + 1), OpeningPacking08.At(RollerX[i], 1.042f, DeckZ));
            Piece(r, "Ролик", PrimitiveType.Cylinder, Vector3.zero, new Vector3(.204f, .775f, .204f), steel).transform.localRotation = Quaternion.Euler(90, 0, 0);
            // The two Yaw values give the switch its wrong and correct headings, and the light's
            // arrow uses the correct one.
            switches[i] = WorkshopControls014.Router(root, "Стрелка-переключатель " + (i + 1), OpeningPacking08.SwitchAt[i], Yaw(i, false), Yaw(i, true));
            Transform light = Node(root, "Свет над правильной лентой " + (i + 1), OpeningPacking08.At(OpeningPacking08.SwitchAt[i].x, 1.378f, 109.86f));
            light.localRotation = Quaternion.Euler(0, Yaw(i, true), 0);
            Arrow(light, Light, .68f);
        }
        lever = WorkshopControls014.Lever(root, "Рычаг упаковщика", OpeningPacking08.LeverAt, 1.12f, .444f, 0, true);
        for (int i = 0; i < packages.Length; i++) BuildBox(i);
        // The -1 and 1 place each cover's end wall on the outer side: the inlet end at 69.06 and
        // the outlet end at 80.79.
        TransferCover(69.06f, -1);
        TransferCover(80.79f, 1);
        for (int i = 0; i < pulleys.Length; i++)
        {
            float x = i == 0 ? 69.46f : 80.39f;
            pulleys[i] = Node(root, "Шкив упаковщика " + (i + 1), OpeningPacking08.At(x, .86f, 109.567f));
            Piece(pulleys[i], "Чашка", PrimitiveType.Cylinder, Vector3.zero, new Vector3(.29f, .045f, .29f), iron).transform.localRotation = Quaternion.Euler(90, 0, 0);
            Box(pulleys[i], "Видимая спица", new Vector3(0, 0, -.053f), new Vector3(.04f, .25f, .021f), brass);
        }
        aroma = Node(root, "Облако Ароматуса", Vector3.zero);
        for (int i = 0; i < 9; i++)
        {
            // Stepping the angle by 2.4 radians scatters the nine puffs around an ellipsoid
            // instead of lining them up.
            float a = i * 2.4f;
            Piece(aroma, "Пыльца", PrimitiveType.Sphere, new Vector3(.42f * Mathf.Sin(a), .23f * Mathf.Cos(a * .7f), .34f * Mathf.Cos(a)), new Vector3(.39f, .32f, .43f), aromaMaterial);
        }
        aroma.gameObject.SetActive(false);
    }

    /// <summary>
    /// This is the 32-bit FNV-1a offset and prime, but each whole int is xored in one step rather
    /// than byte by byte. It therefore matches only a hash computed the same way.
    /// </summary>
    private static uint Hash(IEnumerable<int> ids)
    {
        uint h = 2166136261u;
        foreach (int id in ids) h = (h ^ (uint)id) * 16777619u;
        return h;
    }

    private void Trim(Transform env)
    {
        Transform group = env.Find("OpeningDistrict/Millwork");
        TextAsset text = Resources.Load<TextAsset>("Opening/PackingArt08");
        if (!group || !text) throw new InvalidOperationException("Packing08 needs its authored roller bed and stock manifest");
        CutSheet cuts = JsonUtility.FromJson<CutSheet>(text.text);
        if (cuts == null || cuts.groups == null || cuts.groups.Length != 3) throw new InvalidOperationException("Packing08 stock manifest is incomplete");
        List<int[]> patched = new();
        foreach (Cut cut in cuts.groups)
        {
            MeshFilter filter = null;
            // Only direct children of the group are searched, and the first name match wins.
            foreach (Transform child in group) if (child.name == cut.name) { filter = child.GetComponent<MeshFilter>(); break; }
            // Vertices are kept and only indices are dropped, so the vertex count must match the
            // manifest exactly.
            if (!filter || !filter.sharedMesh || !filter.sharedMesh.isReadable || filter.sharedMesh.subMeshCount != 1
                || filter.sharedMesh.vertexCount != cut.vertices)
                throw new InvalidOperationException("Packing08 packet mismatch: " + cut.name);
            Mesh source = filter.sharedMesh;
            int[] tri = source.GetTriangles(0);
            // The uint hash is compared as an int bit pattern, because the manifest stores it as a
            // signed int.
            if (tri.Length != cut.triangles * 3 || (int)Hash(tri) != cut.hash)
                throw new InvalidOperationException("Packing08 index signature changed: " + cut.name);
            bool[] marked = new bool[cut.triangles];
            int numberCut = 0;
            if (cut.ranges == null || cut.ranges.Length % 2 != 0)
                throw new InvalidOperationException("Packing08 invalid cut pairs " + cut.name);
            for (int i = 0; i < cut.ranges.Length; i += 2)
            {
                int offset = cut.ranges[i], count = cut.ranges[i + 1];
                // Writing the check as count > Length - offset avoids overflow in offset + count.
                // For example, with 100 triangles and offset 90, count 10 passes and 11 throws.
                if (offset < 0 || count <= 0 || count > marked.Length - offset)
                    throw new InvalidOperationException("Packing08 cut outside packet " + cut.name);
                for (int triIndex = offset; triIndex < offset + count; triIndex++)
                {
                    // Overlapping ranges throw, so numberCut counts each triangle at most once.
                    if (marked[triIndex]) throw new InvalidOperationException("Packing08 overlapping cut " + cut.name);
                    marked[triIndex] = true;
                    numberCut++;
                }
            }
            if (numberCut != cut.removed) throw new InvalidOperationException("Packing08 removal count changed: " + cut.name);
            // Surviving triangles are copied in their original order, three indices each. For
            // example, 10 triangles with 2 marked give a 24-index array.
            int[] kept = new int[tri.Length - numberCut * 3]; for (int i = 0, o = 0; i < marked.Length; i++) if (!marked[i]) { Array.Copy(tri, i * 3, kept, o, 3); o += 3; }
            patched.Add(kept);
            trims.Add(new Patch { filter = filter, source = source });
        }
        // Meshes are swapped only after every group has passed validation, so a throw leaves all
        // three meshes unchanged.
        for (int i = 0; i < trims.Count; i++)
        {
            Patch patch = trims[i];
            // A clone is edited so the shared source asset stays untouched. The true argument to
            // SetTriangles recalculates bounds for the trimmed geometry.
            Mesh render = patch.replacement = UnityEngine.Object.Instantiate(patch.source);
            render.name = patch.source.name + " • Packing08 render only";
            render.SetTriangles(patched[i], 0, true);
            patch.filter.sharedMesh = render;
        }
    }
    internal void Dispose()
    {
        if (root) root.gameObject.SetActive(false);
        jars.Dispose();
        foreach (Patch patch in trims)
        {
            // The source is restored only if the filter still shows our replacement, so a mesh
            // assigned elsewhere in the meantime is kept.
            if (patch.filter && patch.filter.sharedMesh == patch.replacement) patch.filter.sharedMesh = patch.source;
            if (patch.replacement) UnityEngine.Object.Destroy(patch.replacement);
        }
        foreach (Material material in pigments) if (material) UnityEngine.Object.Destroy(material);
    }

    /// <summary>
    /// Every clone is recorded in pigments so Dispose can destroy it.
    /// </summary>
    private Material Pigment(Material source, string name, Color c, Color emission = default)
    {
        Material m = new Material(source) { name = name, color = c }; m.SetFloat("_Glossiness", .27f);
        // A default Color is all zero, so emission is enabled only when a colour is passed.
        if (emission != default) { m.EnableKeyword("_EMISSION"); m.SetColor("_EmissionColor", emission); }
        pigments.Add(m); return m;
    }
    private static Transform Node(Transform parent, string name, Vector3 at)
    { Transform t = new GameObject(name).transform; t.SetParent(parent, false); t.localPosition = at; return t; }
    internal MeshRenderer Piece(Transform parent, string name, PrimitiveType geometry, Vector3 p, Vector3 s, Material mat)
    {
        GameObject gameObject = GameObject.CreatePrimitive(geometry); gameObject.name = name;
        Collider c = gameObject.GetComponent<Collider>();
        // Destroy is deferred to the end of the frame, so the collider is disabled first to keep
        // it out of physics until then.
        c.enabled = false;
        UnityEngine.Object.Destroy(c); Transform t = gameObject.transform; t.SetParent(parent, false); t.localPosition = p; t.localScale = s;
        MeshRenderer r = gameObject.GetComponent<MeshRenderer>(); r.sharedMaterial = mat;
        // Parts using the Light material neither cast nor receive shadows.
        if (mat == Light) { r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; r.receiveShadows = false; }
        return r;
    }
    private Transform Box(Transform t, string label, Vector3 p, Vector3 s, Material m) { return Piece(t, label, PrimitiveType.Cube, p, s, m).transform; }
    private void Arrow(Transform t, Material m, float scale)
    {
        Box(t, "Стрела", new Vector3(0, 0, -.048f) * scale, new Vector3(.055f, .029f, .244f) * scale, m);
        for (int s = -1; s <= 1; s += 2) Box(t, "Наконечник", new Vector3(s * .058f, 0, .088f) * scale, new Vector3(.052f, .029f, .16f) * scale, m).localRotation = Quaternion.Euler(0, -s * 45, 0);
    }
    /// <summary>
    /// Switch 1 turns from 90 to 180 degrees when correct, and the other switches turn from 0 to
    /// 90.
    /// </summary>
    private static float Yaw(int i, bool correct) { return i == 1 ? (correct ? 180 : 90) : (correct ? 90 : 0); }
    private void BuildBox(int i)
    {
        Transform p = packages[i] = Node(root, "Картонная коробка без маркировки " + (i + 1), Vector3.zero);
        Box(p, "Дно", new Vector3(0, .015f, 0), new Vector3(.56f, .03f, .44f), kraft);
        for (int j = 0; j < 4; j++)
        {
            ProductionJar013.View c = contents[i, j] = jars.Create(p, "Маркированная банка · " + j, true);
            (float x, float y, float z) = ProductionJar013Spec.CartonSlot(j);
            c.Root.localPosition = new Vector3(x, y, z);
            c.State(1, true, true, 0);
        }
        for (int s = -1; s <= 1; s += 2)
        {
            Box(p, "Стенка", new Vector3(s * .541f * .5f, .0995f, 0), new Vector3(.019f, .199f, .44f), kraft);
            Box(p, "Стенка", new Vector3(0, .0995f, s * .421f * .5f), new Vector3(.522f, .199f, .019f), kraft);
            Box(p, "Стык картона", new Vector3(s * .56f * .5f + .003f * s, .14328f, -.0792f), new Vector3(.005f, .197f, .035f), tape);
        }
        // Flaps 0 and 1 are the narrow ones on the ±x walls and carry tape. Flaps 2 and 3 sit on
        // the ±z walls with hinges lower (0.181 against 0.199), so when closed they lie under the
        // narrow flaps.
        for (int j = 0; j < 4; j++)
        {
            bool narrow = j < 2; int sign = j % 2 == 0 ? 1 : -1; float depth = narrow ? .269f : .1034f;
            Transform hinge = wings[i, j] = Node(p, "Сгиб клапана", narrow ? new Vector3(sign * .541f * .5f, .199f, 0) : new Vector3(0, .181f, sign * .421f * .5f));
            // The yaw points each hinge's local +z inward, so a flap rotation of 0 lays the flap
            // across the opening.
            hinge.localRotation = Quaternion.Euler(0, narrow ? -sign * 90 : (sign > 0 ? 180 : 0), 0);
            Transform flap = Node(hinge, "Клапан", Vector3.zero);
            Box(flap, "Картон", new Vector3(0, 0, depth * .5f), new Vector3(narrow ? .402f : .522f, .014f, depth), kraft);
            if (narrow) Box(flap, "Полоса крафт-ленты", new Vector3(0, .009f, depth - .022f), new Vector3(.402f, .004f, .045f), tape);
        }
    }
    private void TransferCover(float x, int direction)
    {
        Transform t = Node(root, direction < 0 ? "Карман загрузки коробок" : "Выдача закрытых коробок", OpeningPacking08.At(x, Deck, DeckZ));
        Box(t, "Крыша", new Vector3(0, .51f, 0), new Vector3(.94f, .066f, .89f), teal);
        foreach (int side in new[] { -1, 1 }) Box(t, "Боковина", new Vector3(0, .25f, side * .432f), new Vector3(.94f, .5f, .026f), iron);
        Box(t, "Торец", new Vector3(direction * .455f, .242f, 0), new Vector3(.03f, .484f, .846f), teal);
    }

    /// <summary>
    /// The running flag and markedOutput are passed to every carton's supply.
    /// </summary>
    private void RestoreSupply(bool markedOutput) { for (int i = 0; i < supply.Length; i++) supply[i].Restore(running, markedOutput); }
    /// <summary>
    /// The animation plays only while s.repaired is true, because Rollers ignores fixAge otherwise.
    /// </summary>
    internal void StartRepair() { fixAge = 0f; }
    internal void Aroma(Vector3 where)
    { aroma.position = where; aromaAge = 0f; aroma.localScale = Vector3.one * .2f; aroma.gameObject.SetActive(true); }
    internal Transform Package(int i) { return packages[i]; }
    internal Transform Product(int package, int slot) { return contents[package, slot].Root; }
    internal int PackageCount { get { return packages.Length; } }
    /// <summary>
    /// activeInHierarchy is used, so a hidden root or a carton past Outlet counts as not visible.
    /// </summary>
    internal int VisiblePackages
    {
        get
        {
            int n = 0; foreach (Transform p in packages) if (p.gameObject.activeInHierarchy) n++;
            return n;
        }
    }
    /// <summary>
    /// These names follow the same wrong and correct cases as Yaw, with switch 1 differing from the
    /// other two.
    /// </summary>
    internal static string Direction(int i, bool correct)
    {
        if (i == 1) return correct ? "направо" : "прямо";
        return correct ? "прямо" : "налево";
    }

    internal void Reset(WorkshopPacking08 s, bool markedOutput)
    {
        // running is set before Apply, so Apply sees no change and does not restore the supply a
        // second time with markedOutput false.
        travel = 0f; fixAge = aromaAge = -1f; aroma.gameObject.SetActive(false); running = s.Running; RestoreSupply(markedOutput); Apply(s); RenderPackages();
    }
    internal void Apply(WorkshopPacking08 s)
    {
        // Resetting travel to 0 keeps cartons in place when the belt starts or stops, since Inlet
        // + Offset(i, 0) equals Parked[i].
        if (running != s.Running) { running = s.Running; travel = 0; RestoreSupply(false); RenderPackages(); }
        // The lever takes an angle of 39 when running and -33 when stopped.
        lever.SetPower(running, running ? 39 : -33);
        for (int i = 0; i < 3; i++) { bool ok = s.Correct(i); switches[i].SetDirection(Yaw(i, ok), ok); }
        Rollers(s);
    }
    private void Rollers(WorkshopPacking08 s)
    {
        // k is 0 while broken and 1 when repaired and idle. During the 0.57 s repair it eases in;
        // for example, fixAge 0.285 gives k = 0.5, halving the broken offsets.
        float k = s.repaired ? (fixAge < 0 ? 1f : Mathf.SmoothStep(0, 1, fixAge / .57f)) : 0f;
        for (int i = 0; i < rollers.Length; i++)
        {
            rollers[i].localPosition = OpeningPacking08.At(RollerX[i], 1.042f + BrokenY[i] * (1 - k), DeckZ + BrokenZ[i] * (1 - k));
            // The broken tilt shrinks with k, and a running belt adds a sine wobble of up to 4
            // degrees on z.
            rollers[i].localRotation = Quaternion.Euler((i % 2 == 0 ? 24 : -18) * (1 - k), (i - 1) * 9 * (1 - k), running ? 4 * Mathf.Sin(travel * 4 + i) : 0);
        }
    }
    internal void Tick(WorkshopPacking08 s, float dt, bool markedOutput)
    {
        // When fixAge reaches 0.57 it returns to -1, which makes Rollers use k = 1.
        if (fixAge >= 0f) { fixAge += dt; if (fixAge >= .57f) fixAge = -1f; }
        if (aromaAge >= 0f)
        {
            // Scale grows from 4.6 × 0.08 toward 4.6 by 0.42 s, holds until 0.75 s, then fades to
            // 0 at 1 s. For example, at 0.875 s the fade factor is 0.5, giving 2.3.
            aromaAge += dt; aroma.localScale = Vector3.one * (4.6f * Mathf.SmoothStep(.08f, 1, aromaAge / .42f) * Mathf.Clamp01((1f - aromaAge) * 4f));
            aroma.position += Vector3.up * (dt * .31f); if (aromaAge >= 1f) { aromaAge = -1f; aroma.gameObject.SetActive(false); }
        }
        if (running)
        {
            float speed = .5f * dt;
            // The belt moves 0.5 units per second and wraps at 12.6, the loop length used by
            // Offset.
            float next = Mathf.Repeat(travel + speed, 12.6f);
            // Each supply receives its carton's loop offset both before and after this step.
            for (int i = 0; i < supply.Length; i++) supply[i].Advance(Offset(i, travel), Offset(i, next), markedOutput);
            travel = next; RenderPackages();
            // The pulleys make nine full turns per 12.6 loop, so the angle stays continuous when
            // travel wraps. For example, travel 1.4 gives -360 degrees.
            for (int i = 0; i < pulleys.Length; i++) pulleys[i].localRotation = Quaternion.Euler(0, 0, -travel * 9f * 360f / 12.6f);
        }
        Rollers(s);
    }
    /// <summary>
    /// Between x 73.28 and 74.52 the lane eases 0.21 toward lower z, and between 76.05 and 77.33 it
    /// eases back. For example, x = 75 gives DeckZ - 0.21, and x = 73.9 gives DeckZ - 0.105.
    /// </summary>
    private static float Lane(float x) { return DeckZ - .21f * (Mathf.SmoothStep(0, 1, (x - 73.28f) / 1.24f) - Mathf.SmoothStep(0, 1, (x - 76.05f) / 1.28f)); }
    /// <summary>
    /// Adding a carton's phase (Parked[i] - Inlet) to the belt distance and wrapping at 12.6 gives
    /// its position along the loop.
    /// </summary>
    private static float Offset(int i, float distance) { return Mathf.Repeat(Parked[i] - Inlet + distance, 12.6f); }
    private void RenderPackages()
    {
        for (int d = 0; d < packages.Length; d++)
        {
            Transform p = packages[d]; float x = running ? Inlet + Offset(d, travel) : Parked[d];
            for (int i = 0; i < 4; i++)
            {
                GameObject o = contents[d, i].Root.gameObject;
                // SetActive is called only on a change, so the jars follow the carton's Loaded
                // state without resetting active state every frame.
                if (o.activeSelf != supply[d].Loaded) o.SetActive(supply[d].Loaded);
            }
            // Cartons beyond Outlet are hidden and skipped until they wrap back to the inlet.
            bool active = x <= Outlet; if (p.gameObject.activeSelf != active) p.gameObject.SetActive(active);
            if (!active) continue;
            float z = running ? Lane(x) : DeckZ;
            // The carton faces along the lane tangent, estimated by a forward difference over 0.04
            // in x. When stopped, it faces straight along +x.
            p.localPosition = OpeningPacking08.At(x, Deck, z); p.localRotation = Quaternion.LookRotation(new Vector3(1f, 0f, running ? (Lane(x + .04f) - z) / .04f : 0));
            // Flaps swing closed as x goes from 76.38 to 78.08. The i * 4 term staggers their
            // start angles from -118 to -106 so they do not open in lockstep.
            float unfold = Mathf.SmoothStep(0, 1, (x - 76.38f) / 1.7f);
            for (int i = 0; i < 4; i++) wings[d, i].GetChild(0).localRotation = Quaternion.Euler(Mathf.Lerp(-118 + i * 4, 0, unfold), 0, 0);
        }
    }
}
