/*
 * Drives a crowd of hooded extras that advances from StartDistance to StopDistance in front of the
 * origin and later scatters sideways and away, all drawn from one mesh assembled at construction.
 * Layout fixes every member's formation slot and timing from the seed. SetFrame samples each
 * member for the given clocks, grounds and orients it, and packs the visible members into fixed
 * 32-slot batches. Draw then submits those batches with one shared mesh and material, unless
 * MountRenderedCrowd has created per-member renderers. In that case SetFrame moves those renderers
 * instead and Draw does nothing. Floor heights come from the optional floor callback, which is
 * sampled on a grid and cached for the object's lifetime.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>Shared GPU crowd for the final Presnomort battle. Static CPU geometry is never owned by the caller.</summary>
internal sealed class PresnomortPlainHorde : IDisposable
{
    /// <summary>
    /// Shader property ids shared by the instanced path and the mounted renderers. The pose vector
    /// packs phase, run, visibility and tone, and the time float carries the combined visual clock.
    /// </summary>
    private static readonly int PoseKey = Shader.PropertyToID("_HordePose");
    private static readonly int TimeKey = Shader.PropertyToID("_HordeTime");
    /// <summary>
    /// Instances per batch. The batch arrays are sized to this, so each batch holds at most 32
    /// matrices and pose vectors.
    /// </summary>
    private const int BatchSize = 32;
    private const string MaterialPath = "Opening/PresnomortPlainHorde";
    /// <summary>
    /// Upper bound on dispersal time. The last member starts breaking by about 3.24 s and needs at
    /// most 5.25 s more, so it finishes just under 8.5 s.
    /// </summary>
    internal const float DispersalDuration = 8.5f;

    private readonly Layout layout;
    private readonly Func<Vector3, Vector3> floor;
    /// <summary>
    /// Floor samples keyed by grid corner. Height fills this lazily and it is never cleared, so
    /// each corner is sampled once and later changes in the floor are not seen.
    /// </summary>
    private readonly Dictionary<Vector2Int, float> heights = new Dictionary<Vector2Int, float>(256);
    private readonly float floorCell;
    private readonly int layer;
    private readonly Batch[] batches;
    private readonly List<MeshRenderer> sceneCrowd = new List<MeshRenderer>();
    private readonly MaterialPropertyBlock scenePose = new MaterialPropertyBlock();
    private readonly Mesh mesh;
    private readonly Material material;
    private bool disposed;
    private float visualSeconds;

    /// <summary>
    /// Creates one child renderer per member, sharing the built mesh and material with shadows off.
    /// Once any exist, Draw stops issuing its own draws and SetFrame moves these objects, matching
    /// renderer i to member i.
    /// </summary>
    internal void MountRenderedCrowd(Transform parent)
    {
        for (var i = 0; i < layout.Count; i++)
        {
            var go = new GameObject("Безвкусник • дальний строй " + i) { layer = layer };
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var scene = go.AddComponent<MeshRenderer>();
            scene.sharedMaterial = material;
            scene.shadowCastingMode = ShadowCastingMode.Off;
            scene.receiveShadows = false;
            sceneCrowd.Add(scene);
        }
    }

    /// <summary>
    /// Tuning values checked by Layout and the horde constructor. The default 22 by 12 grid gives
    /// 264 members, above the 220 minimum that Layout requires.
    /// </summary>
    internal sealed class Settings
    {
        internal int Layer;
        internal int Columns = 22;
        internal int Rows = 12;
        internal int Seed = 8647;
        internal float StartDistance = 17f;
        internal float StopDistance = 5.2f;
        internal float ColumnSpacing = 1.28f;
        internal float RowSpacing = 1.3f;
        internal float RushSeconds = 6.4f;
        /// <summary>The sampled floor grid pitch.</summary>
        internal float FloorCell = 2.4f;
    }

    /// <summary>
    /// Builds the layout first, so its range checks run before the floor-cell and layer checks. It
    /// then loads the instancing material and builds the mesh, and any failure throws before the
    /// batches exist.
    /// </summary>
    internal PresnomortPlainHorde(Vector3 origin, Vector3 towardHorde, Func<Vector3, Vector3> floor = null, Settings settings = null)
    {
        settings = settings ?? new Settings();
        layout = new Layout(origin, towardHorde, settings);
        // Written as a negated comparison so that a NaN cell size is rejected too. The layer must
        // lie in Unity's 0 to 31 range.
        if (!(settings.FloorCell >= 0.6f) || settings.Layer < 0 || settings.Layer > 31)
        {
            throw new ArgumentOutOfRangeException("settings");
        }
        this.floor = floor;
        this.floorCell = settings.FloorCell;
        this.layer = settings.Layer;
        var asset = Resources.Load<Material>(MaterialPath);
        if (asset == null || !asset.enableInstancing)
        {
            throw new InvalidOperationException("Plain horde instanced material is missing.");
        }
        material = asset;
        mesh = BuildMesh();
        // Ceiling division: 264 members need (264 + 31) / 32 = 9 batches, and the last one holds
        // 8.
        batches = new Batch[(layout.Count + BatchSize - 1) / BatchSize];
        for (var i = 0; i < batches.Length; i++)
        {
            batches[i] = new Batch();
        }
    }

    /// <summary>
    /// One member's sampled state. Position is on the layout plane before grounding,
    /// EscapeDirection is the unnormalized dispersal heading, and Visibility, Run and Turn are
    /// weights from 0 to 1.
    /// </summary>
    internal readonly struct Pose
    {
        internal readonly Vector3 Position, EscapeDirection;
        internal readonly float Visibility, Run, Turn, Phase, Size, Width, Tone;
        internal Pose(
            Vector3 position, Vector3 escapeDirection,
            float visibility, float run, float turn, float phase, float size, float width, float tone)
        {
            Position = position;
            EscapeDirection = escapeDirection;
            Visibility = visibility;
            Run = run;
            Turn = turn;
            Phase = phase;
            Size = size;
            Width = width;
            Tone = tone;
        }
    }

    /// <summary>
    /// Deterministic formation. Each member's slot offsets, start delay, look values and dispersal
    /// parameters are fixed from the seed and index at construction, and Sample turns them into a
    /// pose for any pair of clocks.
    /// </summary>
    internal sealed class Layout
    {
        internal const float DispersalDuration = 8.5f;
        internal readonly Vector3 Origin, Forward, Right;
        internal readonly float AdvanceDuration;
        private readonly float rush;
        private readonly float start;
        private readonly float stop;
        private readonly float rowSpace;
        private readonly Member[] members;
        internal int Count { get { return members.Length; } }

        internal Layout(Vector3 origin, Vector3 towardHorde, Settings settings)
        {
            // Each spacing and time check is a negated comparison, so NaN also fails.
            // StartDistance must exceed StopDistance by more than 2, and the grid must hold at
            // least 220 members.
            if (settings.Columns < 4 || settings.Columns > 48
                || settings.Rows < 3 || settings.Rows > 32
                || settings.Columns * settings.Rows < 220
                || !(settings.RushSeconds > 0f)
                || !(settings.StartDistance > settings.StopDistance + 2f)
                || !(settings.StopDistance >= 3f)
                || !(settings.RowSpacing >= 0.6f) || !(settings.ColumnSpacing >= 0.6f))
            {
                throw new ArgumentOutOfRangeException("settings", "Plain horde needs at least 220 extras and spaced ranks.");
            }
            Origin = origin;
            // Only the horizontal direction counts. A near-zero or vertical input falls back to
            // world forward, and Right lies perpendicular to it on the ground plane.
            towardHorde.y = 0f;
            Forward = towardHorde.sqrMagnitude > 0.0001f ? towardHorde.normalized : Vector3.forward;
            Right = Vector3.Cross(Vector3.up, Forward);
            rush = settings.RushSeconds;
            start = settings.StartDistance;
            stop = settings.StopDistance;
            rowSpace = settings.RowSpacing;
            // The largest possible lag is 0.07 + 0.62 + 0.27 + 0.36 = 1.32 s, so by rush + 1.35 s
            // every member has finished its advance.
            AdvanceDuration = rush + 1.35f;
            members = new Member[settings.Columns * settings.Rows];
            var columns = settings.Columns;
            var rows = settings.Rows;
            for (var index = 0; index < members.Length; index++)
            {
                // Members fill row by row: with 22 columns, index 25 is row 1, column 3.
                var row = index / columns;
                var column = index % columns;
                // Per-member hash state. Each Noise call below advances it, so the initializer
                // order decides which random value goes to which field, and reordering the fields
                // changes the crowd.
                var state = (uint)(settings.Seed + index * 19990303);
                // span runs from -1 at the first column to 1 at the last, and side splits the
                // crowd into left and right halves. zone splits the rows into thirds: with 12
                // rows, rows 0-3, 4-7 and 8-11 give zones 0, 1 and 2.
                var span = 2f * column / (columns - 1) - 1f;
                var side = span < 0f ? -1f : 1f;
                var zone = 3 * row / rows;
                // x centers the columns, staggers alternate rows by 0.21 and jitters each member
                // up to about 0.21 either way. z sets the wings back by 2.3 times span squared.
                // lag delays the rear rows and the center more. Later zones and the right side
                // break later and run farther.
                members[index] = new Member
                {
                    x = ((column - (columns - 1) * 0.5f) + ((row & 1) == 0 ? -0.21f : 0.21f)
                        + (Noise(ref state) - 0.5f) * 0.43f) * settings.ColumnSpacing,
                    z = row * rowSpace + span * span * 2.3f + (Noise(ref state) - 0.5f) * rowSpace * 0.43f,
                    lag = 0.07f + 0.62f * row / (rows - 1f) + 0.27f * (1f - span * span) + 0.36f * Noise(ref state),
                    phase = Noise(ref state) * 6.28318530718f,
                    size = 0.86f + Noise(ref state) * 0.30f,
                    width = 0.80f + Noise(ref state) * 0.43f,
                    tone = 0.80f + Noise(ref state) * 0.34f,
                    side = side,
                    exitX = 7f + zone * 2.3f + 3.8f * Noise(ref state),
                    exitZ = 11f + zone * 1.25f + 6.0f * Noise(ref state),
                    breakAt = 0.26f + zone * 1.03f + (side < 0f ? 0f : 0.51f) + 0.41f * Noise(ref state),
                    breakDuration = 4.4f + 0.85f * Noise(ref state)
                };
            }
        }

        /// <summary>
        /// Hashes an incremented counter; the top 24 bits of the mixed value, scaled by 1/2^24,
        /// give a float in [0, 1).
        /// </summary>
        private static float Noise(ref uint s)
        {
            s += 0x9e3779b9u;
            var v = s;
            v = (v ^ (v >> 16)) * 569420461u;
            v = (v ^ (v >> 15)) * 1935289751u;
            return ((v ^ (v >> 15)) >> 8) * (1f / 16777216f);
        }

        /// <summary>
        /// Clamped smoothstep, so callers may pass values outside 0..1; the scaled arguments in
        /// Sample rely on this.
        /// </summary>
        private static float Smooth(float t) { t = Mathf.Clamp01(t); return t * t * (3f - 2f * t); }

        internal Pose Sample(int index, float advanceSeconds, float disperseSeconds)
        {
            var m = members[index];
            // Advance progress for this member: 0 until its lag has passed, then rising to 1 after
            // RushSeconds more.
            float local = Mathf.Clamp01((advanceSeconds - m.lag) / rush), eased = Smooth(local);
            // As the member closes from StartDistance to StopDistance, the formation narrows by 20
            // percent and its depth offsets shrink by 18 percent.
            float x = m.x * (1f - 0.2f * eased), z = Mathf.Lerp(start, stop, eased) + m.z * (1f - 0.18f * eased);
            // The running weight ramps in over the first sixth of the advance and out over the
            // last. At local 0.05 it is Smooth(0.3) = 0.216, and anywhere from 1/6 to 5/6 it is 1.
            float run = Smooth(local * 6f) * Smooth((1f - local) * 6f);
            x += 0.23f * Mathf.Sin(local * 9f + m.phase) * run;
            // A negative disperseSeconds means no dispersal yet. Otherwise each member starts
            // breaking at breakAt and finishes breakDuration later.
            var breakT = disperseSeconds < 0f ? 0f : Mathf.Clamp01((disperseSeconds - m.breakAt) / m.breakDuration);
            var scatter = Smooth(breakT);
            x += m.side * m.exitX * scatter;
            // The forward escape starts after 6 percent of the break, so members first step
            // sideways.
            z += m.exitZ * Smooth((breakT - 0.06f) / 0.94f);
            // During dispersal a new run curve replaces the advance run weight, taking over fully
            // once breakT reaches about 0.11.
            run = Mathf.Lerp(run, Smooth(breakT * 6f) * Smooth((1f - breakT) * 7f), Smooth(breakT * 9f));
            // Visibility stays 1 until breakT reaches 0.46 and fades to 0 at 1. Turn reaches 1 by
            // breakT 0.25.
            return new Pose(Origin + Right * x + Forward * z,
                Right * (m.side * m.exitX) + Forward * m.exitZ,
                1f - Smooth((breakT - 0.46f) / 0.54f), run, Smooth(breakT * 4f), m.phase,
                m.size, m.width, m.tone);
        }

        private struct Member { internal float x, z, lag, phase, size, width, tone, side, exitX, exitZ, breakAt, breakDuration; }
    }

    /// <summary>
    /// Maps a material or renderer name to the part id stored in UV0.x: 3 for void; 1 for eye, glow
    /// or iris; 2 for bone, skin, face, skull or hand; otherwise 0. Earlier tests win, so a name
    /// containing both void and eye gets 3.
    /// </summary>
    private static int Part(string name)
    {
        name = name.ToLowerInvariant();
        return name.Contains("void") ? 3 : (name.Contains("eye") || name.Contains("glow") || name.Contains("iris")) ? 1
            : (name.Contains("bone") || name.Contains("skin") || name.Contains("face") || name.Contains("skull")
                || name.Contains("hand")) ? 2 : 0;
    }

    /// <summary>
    /// Merges every readable child mesh of the prefab into one mesh in prefab-root space and tags
    /// each vertex with a part id. It then turns, pivots and scales the result so the face points
    /// to +Z, the base stands on y = 0 and the height is 1.48.
    /// </summary>
    private static Mesh BuildMesh()
    {
        var prefab = Resources.Load<GameObject>("Opening/Shade06/Shade");
        if (!prefab) { throw new InvalidOperationException("Plain horde: legacy Shade mesh is missing."); }
        var vertices = new List<Vector3>();
        var normals = new List<Vector3>();
        var part = new List<Vector2>();
        var triangles = new List<int>();
        foreach (var filter in prefab.GetComponentsInChildren<MeshFilter>(true))
        {
            var source = filter.sharedMesh;
            var meshRenderer = filter.GetComponent<MeshRenderer>();
            // Meshes without a renderer or without CPU-readable data are skipped. If none remain,
            // the vertex-count check below throws.
            if (!meshRenderer || source == null || !source.isReadable) { continue; }
            var sourceVertices = source.vertices;
            var sourceNormals = source.normals;
            var materials = meshRenderer.sharedMaterials;
            var local = prefab.transform.worldToLocalMatrix * filter.transform.localToWorldMatrix;
            // Normals use the inverse-transpose so that non-uniform scale keeps them
            // perpendicular. A negative determinant means a mirror, and those triangles get their
            // winding swapped below so faces do not turn inside out.
            var normal = local.inverse.transpose;
            var mirrored = local.determinant < 0f;
            for (var sub = 0; sub < source.subMeshCount; sub++)
            {
                var id = Part(sub < materials.Length && materials[sub] ? materials[sub].name : meshRenderer.name);
                // The index map is per submesh, so a vertex shared by two submeshes is copied and
                // each copy keeps its own part id.
                var map = new Dictionary<int, int>();
                var first = triangles.Count;
                var indices = source.GetIndices(sub);
                for (var i = 0; i < indices.Length; i++)
                {
                    var sourceIndex = indices[i];
                    var built = 0;
                    if (!map.TryGetValue(sourceIndex, out built))
                    {
                        built = vertices.Count;
                        map.Add(sourceIndex, built);
                        vertices.Add(local.MultiplyPoint3x4(sourceVertices[sourceIndex]));
                        // A mesh whose normal count doesn't match its vertex count gets up-facing
                        // normals.
                        normals.Add(sourceNormals.Length == sourceVertices.Length
                            ? normal.MultiplyVector(sourceNormals[sourceIndex]).normalized : Vector3.up);
                        part.Add(new Vector2(id, 0f));
                    }
                    triangles.Add(built);
                }
                if (mirrored)
                {
                    for (var i = first; i + 2 < triangles.Count; i += 3)
                    {
                        var second = triangles[i + 1]; triangles[i + 1] = triangles[i + 2]; triangles[i + 2] = second;
                    }
                }
            }
        }
        if (vertices.Count == 0) { throw new InvalidOperationException("Plain horde: legacy Shade has no readable renderer geometry."); }
        var bounds = new Bounds(vertices[0], Vector3.zero);
        var eye = Vector3.zero; var eyes = 0;
        for (var i = 0; i < vertices.Count; i++)
        {
            bounds.Encapsulate(vertices[i]);
            // Eye vertices are averaged to find the eye center, and the forward test below needs
            // at least one.
            if (part[i].x == 1f) { eye += vertices[i]; eyes++; }
        }
        if (eyes == 0) { throw new InvalidOperationException("Plain horde: legacy Shade eye material was not found."); }
        eye /= eyes;
        var minZ = float.PositiveInfinity; var maxZ = float.NegativeInfinity;
        for (var i = 0; i < vertices.Count; i++)
        {
            // Collects the depth extent of plain cloth vertices within 0.2 of eye height. If none
            // qualify, the two infinities sum to NaN and the check below throws.
            if (part[i].x == 0f && Mathf.Abs(vertices[i].y - eye.y) < 0.2f)
            {
                minZ = Mathf.Min(minZ, vertices[i].z); maxZ = Mathf.Max(maxZ, vertices[i].z);
            }
        }
        // Positive when the eyes sit on the +Z side of the hood's middle. Otherwise the mesh is
        // turned 180 degrees so the face ends up toward +Z.
        float hoodForward = eye.z - (minZ + maxZ) * 0.5f;
        if (float.IsNaN(hoodForward) || Mathf.Abs(hoodForward) < 0.004f)
        {
            throw new InvalidOperationException("Plain horde: ambiguous forward direction in the imported hood.");
        }
        var rotation = Quaternion.Euler(0f, hoodForward < 0f ? 180f : 0f, 0f);
        // The pivot sits at the bottom center so that scaled vertices stand on y = 0. For example,
        // a 0.74-high import is scaled by 2 to reach 1.48.
        var pivot = new Vector3(bounds.center.x, bounds.min.y, bounds.center.z);
        const float HoodHeight = 1.48f; var scale = HoodHeight / Mathf.Max(0.01f, bounds.size.y);
        for (var i = 0; i < vertices.Count; i++)
        {
            vertices[i] = rotation * ((vertices[i] - pivot) * scale);
            normals[i] = rotation * normals[i];
        }
        var result = new Mesh
        {
            name = "Plain finale • cinematic Bezvkusniki cloak",
            hideFlags = HideFlags.DontSave
        };
        result.SetVertices(vertices);
        result.SetNormals(normals);
        result.SetUVs(0, part);
        result.SetTriangles(triangles, 0, true);
        // The bounds are recomputed from the triangles, then grown by 0.55 in total size per axis,
        // which leaves room around the rest pose.
        var finale = result.bounds;
        finale.Expand(0.55f);
        result.bounds = finale;
        // Releases the CPU copy, so the mesh can't be read or edited afterwards.
        result.UploadMeshData(true);
        return result;
    }

    internal float AdvanceDuration { get { return layout.AdvanceDuration; } }
    internal int Count { get { return layout.Count; } }
    internal int VisibleExtras { get; private set; }

    /// <summary>
    /// Samples every member for the given clocks, then writes the visible ones into batches and,
    /// when mounted, into their renderers. Call it before Draw each frame; after Dispose it does
    /// nothing.
    /// </summary>
    internal void SetFrame(float advanceSeconds, Vector3 harry, float disperseSeconds = -1f, float idleSeconds = 0f)
    {
        if (disposed) { return; }
        // One clock drives bob, sway and shader time, and it keeps running through advance,
        // dispersal and idle so motion doesn't jump between phases. A negative dispersal time adds
        // nothing.
        visualSeconds = advanceSeconds + Mathf.Max(0f, disperseSeconds) + idleSeconds;
        VisibleExtras = 0;
        for (var batchIndex = 0; batchIndex < batches.Length; batchIndex++)
        {
            var batch = batches[batchIndex];
            // Batches are packed, because invisible members are skipped, so slot i need not be
            // member batchIndex * 32 + i.
            batch.count = 0;
            for (var index = batchIndex * BatchSize; index < Mathf.Min(layout.Count, (batchIndex + 1) * BatchSize); index++)
            {
                var pose = layout.Sample(index, advanceSeconds, disperseSeconds);
                if (index < sceneCrowd.Count) { sceneCrowd[index].enabled = pose.Visibility > 0f; }
                if (pose.Visibility <= 0f) { continue; }
                var position = pose.Position;
                // Each member is grounded, lifted 0.045, and bobbed up to 0.09 higher while
                // running.
                position.y = GroundY(position) + 0.045f + pose.Run * (0.055f + 0.035f * Mathf.Sin(visualSeconds * 14f + pose.Phase));
                var facing = harry - position; facing.y = 0f;
                // Members face harry on the ground plane. A member standing on that point faces
                // back along -Forward instead.
                if (facing.sqrMagnitude < 0.0001f) { facing = -layout.Forward; }
                var rotation = Quaternion.LookRotation(facing, Vector3.up);
                if (pose.Turn > 0f)
                {
                    rotation = Quaternion.Slerp(rotation, Quaternion.LookRotation(pose.EscapeDirection, Vector3.up), pose.Turn);
                }
                // Leans forward up to 10 degrees with run and rolls in a sway of up to 4 degrees
                // at full run.
                rotation *= Quaternion.Euler(10f * pose.Run, 0f, Mathf.Sin(visualSeconds * 7f + pose.Phase) * (2f + 2f * pose.Run));
                var i = batch.count++;
                batch.matrices[i] = Matrix4x4.TRS(position, rotation,
                    new Vector3(pose.Size * pose.Width, pose.Size, pose.Size));
                batch.poses[i] = new Vector4(pose.Phase, pose.Run, pose.Visibility, pose.Tone);
                if (index < sceneCrowd.Count)
                {
                    var scene = sceneCrowd[index];
                    scene.transform.SetPositionAndRotation(position, rotation);
                    scene.transform.localScale = new Vector3(pose.Size * pose.Width, pose.Size, pose.Size);
                    // One property block is reused for all renderers, because SetPropertyBlock
                    // takes the values the block holds at the time of the call.
                    scenePose.SetVector(PoseKey, batch.poses[i]);
                    scenePose.SetFloat(TimeKey, visualSeconds);
                    scene.SetPropertyBlock(scenePose);
                }
            }
            VisibleExtras += batch.count;
        }
    }

    internal void Draw(Camera camera = null)
    {
        // Mounted renderers draw themselves, so this path only runs when none were mounted.
        // Graphics draws last one frame, so Draw must be called every frame after SetFrame.
        if (disposed || VisibleExtras == 0 || sceneCrowd.Count > 0) { return; }
        foreach (var batch in batches)
        {
            if (batch.count == 0) { continue; }
            batch.block.SetFloat(TimeKey, visualSeconds);
            if (SystemInfo.supportsInstancing)
            {
                // The whole 32-entry array is sent, but only the first count entries match drawn
                // instances.
                batch.block.SetVectorArray(PoseKey, batch.poses);
                Graphics.DrawMeshInstanced(mesh, 0, material, batch.matrices, batch.count, batch.block,
                    ShadowCastingMode.Off, false, layer, camera, LightProbeUsage.Off);
            }
            else
            {
                // Without instancing, each instance is drawn separately, with its own pose vector
                // set on the batch block.
                for (var i = 0; i < batch.count; i++)
                {
                    batch.block.SetVector(PoseKey, batch.poses[i]);
                    Graphics.DrawMesh(mesh, batch.matrices[i], material, layer, camera, 0,
                        batch.block, ShadowCastingMode.Off, false, null, LightProbeUsage.Off);
                }
            }
        }
    }

    /// <summary>
    /// Returns the bilinear height from the four cached corners around p. With floorCell 2.4 and p
    /// 3.0 east of the origin, gridX is 1.25, so corners 1 and 2 are weighted 0.75 and 0.25.
    /// Without a floor callback the ground is flat at the origin height.
    /// </summary>
    private float GroundY(Vector3 p)
    {
        if (floor == null) { return layout.Origin.y; }
        var gridX = (p.x - layout.Origin.x) / floorCell;
        var gridZ = (p.z - layout.Origin.z) / floorCell;
        var x = Mathf.FloorToInt(gridX);
        var z = Mathf.FloorToInt(gridZ);
        return Mathf.Lerp(Mathf.Lerp(Height(x, z), Height(x + 1, z), gridX - x),
            Mathf.Lerp(Height(x, z + 1), Height(x + 1, z + 1), gridX - x), gridZ - z);
    }

    private float Height(int x, int z)
    {
        var key = new Vector2Int(x, z);
        float height;
        if (heights.TryGetValue(key, out height)) { return height; }
        var point = layout.Origin + new Vector3(x * floorCell, 0f, z * floorCell);
        height = floor(point).y;
        // A non-finite floor result falls back to the corner's own y, which is the origin height.
        if (float.IsNaN(height) || float.IsInfinity(height)) { height = point.y; }
        heights.Add(key, height);
        return height;
    }

    /// <summary>
    /// Destroys only the mesh built here; the loaded material and any mounted renderer objects are
    /// left to their owners. SetFrame and Draw do nothing afterwards.
    /// </summary>
    public void Dispose()
    {
        if (disposed) { return; }
        disposed = true;
        VisibleExtras = 0;
        if (mesh) { UnityEngine.Object.Destroy(mesh); }
    }

    /// <summary>
    /// Per-batch storage that is reused each frame. count says how many leading slots SetFrame
    /// filled this frame.
    /// </summary>
    private sealed class Batch
    {
        internal int count;
        internal readonly Matrix4x4[] matrices = new Matrix4x4[BatchSize];
        internal readonly Vector4[] poses = new Vector4[BatchSize];
        internal readonly MaterialPropertyBlock block = new MaterialPropertyBlock();
    }
}
