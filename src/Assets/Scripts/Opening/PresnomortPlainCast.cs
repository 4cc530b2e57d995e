/*
 * Builds a separate copy of one returning character's render hierarchy so it can be seated on a
 * mount, and separately a radial heightfield with height lookup. Create finds the character's
 * source transform and face in the running opening scene, clones the nodes, rebuilds skinned and
 * rigid renderers on the clones, and swaps recognized shaders for finish shaders loaded from
 * Resources. Each swapped renderer keeps a MaterialPropertyBlock holding the entry's leg shape and
 * the transform into the cast root. Pose, which needs a finished Create and can be called
 * repeatedly, moves the cast onto the tack's seat and rewrites the knee and boot points in every
 * such block. PresnomortPlainGeometry fills a 165 by 165 grid, whose spacing widens outward, from
 * an analytic relief and answers height queries on the same triangles it emits.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[DisallowMultipleComponent]
internal sealed class PresnomortPlainCast : MonoBehaviour
{
    /// <summary>
    /// Per-character leg layout in cast-local units: Seat is the hip height Pose puts on the
    /// saddle, Knee and Boot are starting heights, FootX is the half spacing of the legs, and Robe
    /// goes straight into the block; a default Entry has a null Id, which Create treats as not
    /// found.
    /// </summary>
    internal readonly struct Entry
    {
        internal readonly string Id, Name;
        internal readonly float Seat, Knee, Boot, FootX, Robe;

        internal Entry(string id, string name, float seat, float knee, float boot,
                float footX, float robe = 0)
        {
            Id = id;
            Name = name;
            Seat = seat;
            Knee = knee;
            Boot = boot;
            FootX = footX;
            Robe = robe;
        }
    }

    /// <summary>
    /// Create accepts only these ids, and FindSource has a branch for each of them.
    /// </summary>
    internal static IReadOnlyList<Entry> Returnees { get; } = Array.AsReadOnly(new[]
    {
        new Entry("hagrim", "Хагрим", .87f, .52f, .14f, .22f, .35f),
        new Entry("albus", "Альбус Дымблдор", .88f, .50f, .11f, .12f, .9f),
        new Entry("hermi", "Герми Кальянджер", .69f, .39f, .09f, .12f, .4f),
        new Entry("ron", "Рон Дымсли", .74f, .43f, .10f, .12f),
        new Entry("victoria", "Профессор Виктория Макваргалл", .67f, .38f, .085f, .10f, .84f),
        new Entry("severin", "Северин Снайп", .84f, .47f, .11f, .13f, .82f),
        new Entry("worker_kodov", "Мракоборец Сержио", .79f, .45f, .10f, .14f)
    });

    private const string ResourcePath = "Opening/PresnomortPlainCast/";
    /// <summary>
    /// Cached ids for the properties Register and Pose write into each surface's block.
    /// </summary>
    private static readonly int ToRider = Shader.PropertyToID("_PlainCastToRider");
    private static readonly int FromRider = Shader.PropertyToID("_PlainCastFromRider");
    private static readonly int Shape = Shader.PropertyToID("_PlainCastShape");
    private static readonly int KneeL = Shader.PropertyToID("_PlainCastKneeL");
    private static readonly int KneeR = Shader.PropertyToID("_PlainCastKneeR");
    private static readonly int BootL = Shader.PropertyToID("_PlainCastBootL");
    private static readonly int BootR = Shader.PropertyToID("_PlainCastBootR");
    private static readonly int Robe = Shader.PropertyToID("_PlainCastRobe");
    private static readonly int HallInv = Shader.PropertyToID("_HallInv");
    private readonly List<Surface> surfaces = new List<Surface>();
    /// <summary>
    /// Each source material maps to the one finish made from it, so renderers sharing a material
    /// share the finish; OnDestroy destroys these because this component created them.
    /// </summary>
    private readonly Dictionary<Material, Material> finishes =
            new Dictionary<Material, Material>();
    private Entry entry;

    /// <summary>
    /// Clone of the source face, set only once CopyLook has found it in the copy.
    /// </summary>
    internal Transform Face { get; private set; }
    internal Transform Root => transform;
    internal string SpeakerId => entry.Id;

    /// <summary>
    /// Looks up the entry by exact id, locates its live source, then builds the cast under parent
    /// on parent's layer. The entry is assigned before CopyLook because Register reads it. If
    /// copying throws, the partial object is deactivated at once, since Destroy only takes effect
    /// later, and the exception is rethrown.
    /// </summary>
    internal static PresnomortPlainCast Create(OpeningPlay play, Transform parent,
            string speakerId)
    {
        // The implicit bool check also rejects destroyed Unity objects, not only null references.
        if (!play || !parent)
            throw new ArgumentNullException(!play ? nameof(play) : nameof(parent));
        var given = default(Entry);
        foreach (var item in Returnees)
            if (item.Id == speakerId)
            {
                given = item;
                break;
            }
        if (given.Id == null)
            throw new ArgumentOutOfRangeException(nameof(speakerId), speakerId,
                    "Not a named plain returnee");
        Transform source = FindSource(play, given.Id, out Transform face,
                out Transform onlyFigure, out bool reverse);
        if (!source || !face)
            throw new InvalidOperationException("Plain cast has no active-game visual registration: "
                    + given.Id);
        var result = new GameObject(given.Name + " · возвращение").transform;
        result.SetParent(parent, false);
        result.gameObject.layer = parent.gameObject.layer;
        var cast = result.gameObject.AddComponent<PresnomortPlainCast>();
        cast.entry = given;
        try
        {
            cast.CopyLook(source, face, onlyFigure, reverse);
            return cast;
        }
        catch
        {
            result.gameObject.SetActive(false);
            Destroy(result.gameObject);
            throw;
        }
    }

    /// <summary>
    /// Returns the transform whose subtree is cloned plus the face to find in the clone; onlyFigure
    /// limits which root children are copied and reverse makes CopyLook turn the copy 180 degrees.
    /// A null source or face makes Create throw.
    /// </summary>
    private static Transform FindSource(OpeningPlay play, string id,
            out Transform face, out Transform onlyFigure, out bool reverse)
    {
        onlyFigure = null;
        reverse = false;
        switch (id)
        {
            case "hagrim":
                face = play.Keeper ? play.Keeper.Face : null;
                return play.KeeperRoot ? play.Keeper.transform : null;
            case "albus":
            case "hermi":
            case "ron":
                // These characters have no separate root: the walk starts at the face itself and
                // returns the first node with a SkinnedMeshRenderer, stopping at the hall
                // transform; a null face skips the loop and yields null.
                face = id == "albus" ? play.Hall ? play.Hall.DirectorFace : null
                    : id == "hermi" ? play.Hall ? play.Hall.HermiFace : null
                    : play.Hall ? play.Hall.RonFace : null;
                reverse = true;
                for (Transform item = face; item && item != play.Hall.transform;
                        item = item.parent)
                    if (item.GetComponent<SkinnedMeshRenderer>()) return item;
                return null;
            case "worker_kodov":
                // The clone source is the face's direct parent.
                face = play.Marking != null ? play.Marking.Face : null;
                return face ? face.parent : null;
            case "victoria":
            case "severin":
                // Inactive objects are searched too, but only a faculty in play's scene with a
                // matching npcId counts; the first match decides, and without a direct child named
                // Figure it yields null.
                foreach (OpeningFaculty05 faculty in FindObjectsByType<OpeningFaculty05>(
                            FindObjectsInactive.Include))
                {
                    if (faculty.gameObject.scene != play.gameObject.scene ||
                            faculty.npcId != id) continue;
                    face = faculty.Eyes;
                    onlyFigure = faculty.transform.Find("Figure");
                    return onlyFigure ? faculty.transform : null;
                }
                break;
        }
        face = null;
        return null;
    }

    private void CopyLook(Transform source, Transform face, Transform onlyFigure,
            bool reverse)
    {
        // Every bone and root bone must lie inside the copied subtree, otherwise the lookups below
        // throw and Create removes the cast.
        var mapped = new Dictionary<Transform, Transform>();
        Transform rider = CopyNodes(source, transform, mapped, true, onlyFigure, face);
        // The root clone sits at identity under this transform, so this turn is the only rotation
        // between cast and copy.
        if (reverse) rider.localRotation = Quaternion.Euler(0, 180, 0);
        foreach (var pair in mapped)
        {
            Transform original = pair.Key, copy = pair.Value;
            foreach (SkinnedMeshRenderer skinned in original
                    .GetComponents<SkinnedMeshRenderer>())
            {
                if (!skinned.enabled || !skinned.sharedMesh) continue;
                var visual = copy.gameObject.AddComponent<SkinnedMeshRenderer>();
                Transform[] bones = skinned.bones;
                for (int i = 0; i < bones.Length; i++)
                    if (bones[i]) bones[i] = mapped[bones[i]];
                Transform root = skinned.rootBone;
                visual.rootBone = root ? mapped[root] : null;
                visual.bones = bones;
                visual.sharedMesh = skinned.sharedMesh;
                visual.quality = skinned.quality;
                // Blend shape weights are copied once here; later changes on the source do not
                // reach the copy.
                visual.updateWhenOffscreen = true;
                for (int i = 0; i < skinned.sharedMesh.blendShapeCount; i++)
                    visual.SetBlendShapeWeight(i, skinned.GetBlendShapeWeight(i));
                Bounds bounds = skinned.localBounds;
                // Bounds.Expand adds 1.2 to the size on each axis, 0.6 beyond each face of the
                // box.
                bounds.Expand(1.2f);
                visual.localBounds = bounds;
                Register(skinned, visual);
            }
            // One MeshFilter per node supplies the mesh for every enabled MeshRenderer on that
            // node.
            MeshFilter filter = original.GetComponent<MeshFilter>();
            foreach (MeshRenderer rigid in original.GetComponents<MeshRenderer>())
                if (rigid.enabled && filter && filter.sharedMesh)
                    CopyRigid(rigid, filter, copy);
        }
        // The copy is rejected unless the face was cloned and at least one renderer had a
        // recognized shader, since Pose acts only on those.
        if (!mapped.TryGetValue(face, out Transform copiedFace) || surfaces.Count == 0)
            throw new InvalidOperationException("Plain cast has incomplete render geometry: "
                    + entry.Id);
        Face = copiedFace;
    }

    /// <summary>
    /// Clones source and its descendants depth-first, adding each pair to mapped before recursing.
    /// The root clone keeps an identity local transform; other clones copy local position, rotation
    /// and scale. At the root with onlyFigure set, only that child and a face child are copied;
    /// deeper calls pass null, so whole subtrees below are kept.
    /// </summary>
    private static Transform CopyNodes(Transform source, Transform parent,
            Dictionary<Transform, Transform> mapped, bool isRoot, Transform onlyFigure,
            Transform face)
    {
        var result = new GameObject(source.name).transform;
        result.gameObject.layer = parent.gameObject.layer;
        result.SetParent(parent, false);
        mapped.Add(source, result);
        if (!isRoot)
        {
            result.localPosition = source.localPosition;
            result.localRotation = source.localRotation;
            result.localScale = source.localScale;
        }
        for (int i = 0; i < source.childCount; i++)
        {
            Transform child = source.GetChild(i);
            if (!isRoot || !onlyFigure || child == onlyFigure || child == face)
                CopyNodes(child, result, mapped, false, null, face);
        }
        // Inactive sources give inactive clones except for the root and the face; because deeper
        // calls get a null onlyFigure, the figure clone can be turned off here and is switched
        // back on by the root call below.
        if (!isRoot && source != onlyFigure && source != face && !source.gameObject.activeSelf)
            result.gameObject.SetActive(false);
        if (onlyFigure) mapped[onlyFigure].gameObject.SetActive(true);
        return result;
    }

    /// <summary>
    /// Gives the clone the same shared mesh and a renderer with bounds grown as in the skinned
    /// case, then lets Register set its materials.
    /// </summary>
    private void CopyRigid(MeshRenderer r, MeshFilter source, Transform to)
    {
        to.gameObject.AddComponent<MeshFilter>().sharedMesh = source.sharedMesh;
        MeshRenderer visual = to.gameObject.AddComponent<MeshRenderer>();
        Bounds bounds = r.localBounds;
        bounds.Expand(1.2f);
        visual.localBounds = bounds;
        Register(r, visual);
    }

    /// <summary>
    /// Replaces each material whose shader name is one of five known ones with a cached finish;
    /// other slots keep the original material. Renderers with no replaced slot get no property
    /// block and are not tracked, so Pose leaves them alone.
    /// </summary>
    private void Register(Renderer source, Renderer visual)
    {
        Material[] mats = source.sharedMaterials;
        bool anyCast = false, anyHall = false;
        for (int i = 0; i < mats.Length; i++)
        {
            Material mat = mats[i];
            if (!mat || !mat.shader) continue;
            string cast;
            switch (mat.shader.name)
            {
                case "Opening/Hall/Tempera":
                    cast = "Hall";
                    break;
                case "Opening/Hagrim/BrushDiffuse":
                    cast = "Keeper";
                    break;
                case "Belnora/Cast05/ClothAndSkin":
                    cast = "Faculty";
                    break;
                case "Belnora/Opening/Sergio08 Finish":
                    cast = "SergioFinish";
                    break;
                case "Belnora/Opening/Sergio08 Glaze":
                    cast = "SergioGlaze";
                    break;
                default:
                    continue;
            }
            anyCast = true;
            anyHall |= cast == "Hall";
            // A finish is built once per source material: its properties are copied, its shader
            // swapped, and the source queue set again after the swap.
            if (!finishes.TryGetValue(mat, out Material finish))
            {
                // A Hall material, for example, loads Opening/PresnomortPlainCast/Hall; a missing
                // shader aborts the whole Create.
                Shader shader = Resources.Load<Shader>(ResourcePath + cast);
                if (!shader) throw new InvalidOperationException("Missing plain cast finish " + cast);
                finish = new Material(mat) { shader = shader };
                finish.name = mat.name + " · plain seat";
                finish.renderQueue = mat.renderQueue;
                finishes.Add(mat, finish);
            }
            mats[i] = finish;
        }
        visual.sharedMaterials = mats;
        visual.shadowCastingMode = source.shadowCastingMode;
        visual.receiveShadows = source.receiveShadows;
        visual.lightProbeUsage = source.lightProbeUsage;
        visual.reflectionProbeUsage = source.reflectionProbeUsage;
        if (!anyCast) return;
        var block = new MaterialPropertyBlock();
        // Starts from the source renderer's own block so its per-renderer overrides carry over.
        source.GetPropertyBlock(block);
        // Maps the renderer's local space into the cast root's space. It is taken once and stays
        // valid because Pose moves only the root, never the clones.
        Matrix4x4 toRider = transform.worldToLocalMatrix * visual.localToWorldMatrix;
        block.SetMatrix(ToRider, toRider);
        block.SetMatrix(FromRider, toRider.inverse);
        block.SetVector(Shape, new Vector4(entry.Seat, entry.Knee, entry.Boot, entry.FootX));
        block.SetFloat(Robe, entry.Robe);
        // Knee and boot points start under each hip at ±FootX; Pose overwrites them.
        block.SetVector(KneeL, new Vector3(-entry.FootX, entry.Knee));
        block.SetVector(KneeR, new Vector3(entry.FootX, entry.Knee));
        block.SetVector(BootL, new Vector3(-entry.FootX, entry.Boot));
        block.SetVector(BootR, new Vector3(entry.FootX, entry.Boot));
        // Only Hall-shaded surfaces get the world-to-cast matrix, which Pose refreshes because the
        // root moves.
        if (anyHall) block.SetMatrix(HallInv, transform.worldToLocalMatrix);
        visual.SetPropertyBlock(block);
        surfaces.Add(new Surface { Renderer = visual, Block = block, Hall = anyHall });
    }

    /// <summary>
    /// gait is clamped to 0..1 and drives forward lean and knee reach.
    /// </summary>
    internal void Pose(PresnomortMountedRig.Tack tack, float gait)
    {
        tack.Sync();
        gait = Mathf.Clamp01(gait);
        if (tack.reinTail && tack.reinTail.gameObject.activeSelf)
            tack.reinTail.gameObject.SetActive(false);
        Vector3 up = tack.root.up;
        Vector3 bodyCenter = (tack.left.position + tack.right.position) * .5f;
        // Otherwise forward is the normal of the plane through both stirrups and the seat, from
        // the cross of right-minus-left with the direction toward the seat.
        Vector3 forwardHint = tack.legacy ? tack.frame.forward
                : Vector3.Cross(tack.right.position - tack.left.position,
                    tack.seat.position - bodyCenter).normalized;
        // Yaw turns 40 percent from the root's forward toward that hint about the root's up; pitch
        // then leans 4 degrees at gait 0, 13 at gait 1 and 8.5 at 0.5.
        Quaternion y = Quaternion.LookRotation(Vector3.Slerp(tack.root.forward,
                forwardHint, .4f), up);
        Quaternion rotation = y * Quaternion.Euler(Mathf.Lerp(4, 13, gait), 0, 0);
        Vector3 origin = tack.seat.position + up * .012f;
        transform.SetPositionAndRotation(origin, rotation);
        // Shifts the root so its local point (0, Seat, 0) lands 0.012 above the seat; for hagrim
        // that point is 0.87 up the cast.
        transform.position += origin - transform.TransformPoint(Vector3.up * entry.Seat);
        Vector3 l = transform.InverseTransformPoint(tack.left.position);
        Vector3 r = transform.InverseTransformPoint(tack.right.position);
        // Ordering by local x sends the negative-x stirrup to the left leg, matching side -1 for
        // kneeL.
        if (l.x > r.x) (l, r) = (r, l);
        Vector3 footL = Foot(l), footR = Foot(r);
        Vector3 kneeL = Knee(footL, -1, gait), kneeR = Knee(footR, 1, gait);
        foreach (Surface fabric in surfaces)
        {
            MaterialPropertyBlock block = fabric.Block;
            block.SetVector(BootL, footL);
            block.SetVector(BootR, footR);
            block.SetVector(KneeL, kneeL);
            block.SetVector(KneeR, kneeR);
            if (fabric.Hall)
                block.SetMatrix(HallInv, transform.worldToLocalMatrix);
            fabric.Renderer.SetPropertyBlock(block);
        }
    }

    /// <summary>
    /// Ankle point: the tread raised by Boot plus 0.008 and moved 0.044 toward negative z.
    /// </summary>
    private Vector3 Foot(Vector3 tread) =>
            tread + new Vector3(0, entry.Boot + .008f, -.044f);

    /// <summary>
    /// Takes the point 46 percent of the way from the hip (side·FootX, Seat, 0) to the ankle, then
    /// moves it 0.053 outward, 0.019 up and 0.193 to 0.243 forward by gait. For ron's left leg, an
    /// ankle at (-0.2, 0.3, 0.1) and gait 0, the lerp gives (-0.1568, 0.5376, 0.046) and the knee
    /// (-0.2098, 0.5566, 0.239).
    /// </summary>
    private Vector3 Knee(Vector3 ankle, float side, float gait)
    {
        Vector3 thigh = Vector3.Lerp(new Vector3(side * entry.FootX, entry.Seat, 0),
                ankle, .46f);
        return thigh + new Vector3(side * .053f, .019f,
                Mathf.Lerp(.193f, .243f, gait));
    }

    /// <summary>
    /// Only finishes this cast created are destroyed; source materials stay.
    /// </summary>
    private void OnDestroy()
    {
        foreach (Material material in finishes.Values)
            if (material) Destroy(material);
    }

    /// <summary>
    /// One tracked renderer, the block Pose rewrites, and whether it needs HallInv.
    /// </summary>
    private sealed class Surface
    {
        internal Renderer Renderer;
        internal MaterialPropertyBlock Block;
        internal bool Hall;
    }
}

internal sealed class PresnomortPlainGeometry
{
    internal PresnomortPlainGeometry()
    {
        const int n = 165;
        Axis = new float[n];
        Heights = new float[n * n];
        Triangles = new int[6 * (n - 1) * (n - 1)];
        // Index 82 stays at 0 and the axis is mirrored. Steps are 3 for the first 36 samples out,
        // then 6 for 20, 14 for 12 and 26 for 14, reaching 108, 228, 396 and finally ±760.
        for (int i = 1; i <= 82; i++)
        {
            float step = i <= 36 ? 3 : i <= 56 ? 6 : i <= 68 ? 14 : 26;
            Axis[82 + i] = Axis[82 + i - 1] + step;
            Axis[82 - i] = -Axis[82 + i];
        }
        // Heights is row-major with z as the row.
        for (int z = 0; z < n; z++)
            for (int x = 0; x < n; x++)
                Heights[z * n + x] = Relief(Axis[x], Axis[z]);
        int p = 0;
        for (int z = 0; z < n - 1; z++)
            for (int x = 0; x < n - 1; x++)
            {
                // Each cell's corners are split along the b–c diagonal into triangles a,c,b and
                // b,c,d; TryHeight uses the same split.
                int a = z * n + x, b = a + 1, c = a + n, d = c + 1;
                Triangles[p++] = a;
                Triangles[p++] = c;
                Triangles[p++] = b;
                Triangles[p++] = b;
                Triangles[p++] = c;
                Triangles[p++] = d;
            }
    }

    /// <summary>
    /// Returns false outside [-760, 760] on either axis, leaving y at 0. Inside, u + v ≤ 1
    /// interpolates on triangle a, b, c and otherwise on d, c, b, so heights match the emitted
    /// mesh; at a cell center, u = v = 0.5, the result is the mean of b and c.
    /// </summary>
    internal bool TryHeight(float x, float z, out float y)
    {
        y = 0;
        int last = Axis.Length - 1;
        if (x < Axis[0] || x > Axis[last] || z < Axis[0] || z > Axis[last]) return false;
        int i = Cell(x), j = Cell(z);
        int a = j * Axis.Length + i, c = a + Axis.Length;
        float u = (x - Axis[i]) / (Axis[i + 1] - Axis[i]);
        float v = (z - Axis[j]) / (Axis[j + 1] - Axis[j]);
        y = u + v <= 1 ? Heights[a] + u * (Heights[a + 1] - Heights[a]) +
                v * (Heights[c] - Heights[a])
                : Heights[c + 1] + (1 - u) * (Heights[c] - Heights[c + 1]) +
                (1 - v) * (Heights[a + 1] - Heights[c + 1]);
        return true;
    }

    /// <summary>
    /// Binary search for the largest index with Axis[low] ≤ p, never the last index: p equal to the
    /// top value gives last - 1, so i + 1 stays in range.
    /// </summary>
    private int Cell(float p)
    {
        int low = 0, high = Axis.Length - 1;
        while (high - low > 1)
        {
            int mid = (low + high) >> 1;
            if (Axis[mid] <= p) low = mid;
            else high = mid;
        }
        return low;
    }

    internal readonly float[] Axis;
    internal readonly float[] Heights;
    internal readonly int[] Triangles;

    /// <summary>
    /// Smoothstep: 0 at or below a, 1 at or above b, 3t² - 2t³ between.
    /// </summary>
    private static double Smooth(double a, double b, double x)
    {
        double t = Math.Max(0, Math.Min(1, (x - a) / (b - a)));
        return t * t * (3 - 2 * t);
    }

    /// <summary>
    /// Gaussian bump equal to 1 at center and about 0.37 one spread away.
    /// </summary>
    private static double Fold(double radius, double center, double spread)
    {
        double value = (radius - center) / spread;
        return Math.Exp(-value * value);
    }

    /// <summary>
    /// Adds a two-sine undulation, at most 0.21 in size, to three rings centered near radii 201,
    /// 319 and 458 whose radius, width and height vary with bearing. Smooth(130, 168, r) fades the
    /// rings in, so inside radius 130 only the undulation remains.
    /// </summary>
    private static float Relief(double x, double z)
    {
        double r = Math.Sqrt(x * x + z * z);
        double bearing = Math.Atan2(z, x);
        double rise = .130 * Math.Sin((x + .48 * z) * .064) +
                .080 * Math.Sin((z - .27 * x) * .083);
        double terrace = Fold(r, 201 + 28 * Math.Sin(2 * bearing + .7) +
                17 * Math.Cos(4 * bearing - 1.6), 35 + 8 * Math.Cos(3 * bearing)) *
                (7.6 + 4.1 * Math.Sin(3 * bearing + .9) + 2 * Math.Cos(5 * bearing));
        double ledge = Fold(r, 319 + 43 * Math.Sin(2 * bearing - 1.7) +
                24 * Math.Sin(5 * bearing + .1), 48 + 9 * Math.Sin(2 * bearing)) *
                (18 + 7.7 * Math.Sin(3 * bearing - 1.8) + 4 * Math.Cos(7 * bearing + .5));
        double plateau = Fold(r, 458 + 46 * Math.Sin(3 * bearing + 1.6) +
                21 * Math.Cos(6 * bearing), 77 + 13 * Math.Cos(4 * bearing + .8)) *
                (26 + 8 * Math.Sin(4 * bearing + .8) + 3.5 * Math.Sin(9 * bearing));
        return (float)(rise + Smooth(130, 168, r) * (terrace + ledge + plateau));
    }
}
