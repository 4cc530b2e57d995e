// Stand-in for the Unity engine API (not Unity): rendering that draws nothing. Meshes, materials, renderers, cameras, lights,
// particles and animators keep the values the game sets and give them back; camera projection is real maths; with a device
// the cameras render each frame (their callbacks run, they clear to their colour) but nothing is drawn.
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Holds the rendering state the game sets and hands it back. Meshes keep their own copies of
    /// their arrays and rebuild bounds and normals on request. Each renderer subclass reports local
    /// bounds, and Renderer.bounds maps them through BoundsSpace into an axis-aligned world box.
    /// Materials and property blocks store values in dictionaries keyed by Shader.PropertyToID ids.
    /// Camera.RenderAll goes through the live cameras and runs their callbacks and image-effect
    /// chains. Primitive meshes and shaders looked up by name are built once and then shared from
    /// static caches.
    /// </summary>
    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    public class Mesh : Object
    {
        Vector3[] verts = new Vector3[0], norms;
        Color[] cols;
        readonly Vector4[][] uvs = new Vector4[8][];
        List<int[]> subs = new List<int[]> { new int[0] };
        readonly List<(string name, float weight, Vector3[] dv, Vector3[] dn, Vector3[] dt)> shapes = new List<(string, float, Vector3[], Vector3[], Vector3[])>();
        Matrix4x4[] binds = new Matrix4x4[0];
        BoneWeight[] weights = new BoneWeight[0];

        public Bounds bounds { get; set; }
        public IndexFormat indexFormat { get; set; }
        public bool isReadable { get; private set; } = true;
        public int vertexCount => verts.Length;
        public int blendShapeCount => shapes.Count;
        public Vector3[] vertices { get => (Vector3[])verts.Clone(); set => verts = value == null ? new Vector3[0] : (Vector3[])value.Clone(); }
        public Vector3[] normals { get => norms == null ? new Vector3[0] : (Vector3[])norms.Clone(); set => norms = (Vector3[])value?.Clone(); }
        public Color32[] colors32
        {
            get => cols == null ? new Color32[0] : Array.ConvertAll(cols, c => (Color32)c);
            set => cols = value == null ? null : Array.ConvertAll(value, c => (Color)c);
        }
        public Vector2[] uv { get => UV2(0); set => SetUVs(0, value); }
        public Vector2[] uv2 { get => UV2(1); set => SetUVs(1, value); }
        public Matrix4x4[] bindposes { get => (Matrix4x4[])binds.Clone(); set => binds = value == null ? new Matrix4x4[0] : (Matrix4x4[])value.Clone(); }
        public BoneWeight[] boneWeights { get => (BoneWeight[])weights.Clone(); set => weights = value == null ? new BoneWeight[0] : (BoneWeight[])value.Clone(); }
        public int[] triangles
        {
            get { var all = new List<int>(); foreach (var s in subs) all.AddRange(s); return all.ToArray(); }
            set { subs = new List<int[]> { value == null ? new int[0] : (int[])value.Clone() }; RecalculateBounds(); }
        }
        public int subMeshCount
        {
            get => subs.Count;
            set { while (subs.Count < value) subs.Add(new int[0]); if (value < subs.Count) subs.RemoveRange(value, subs.Count - value); }
        }

        Vector2[] UV2(int channel) => uvs[channel] == null ? new Vector2[0] : Array.ConvertAll(uvs[channel], v => new Vector2(v.x, v.y));

        public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
        public void SetNormals(List<Vector3> n) => normals = n.ToArray();
        public void SetColors(List<Color> c) => cols = c.ToArray();
        public void SetColors(List<Color32> c) => colors32 = c.ToArray();
        public void SetUVs(int channel, List<Vector2> u) => SetUVs(channel, u.ToArray());
        public void SetUVs(int channel, List<Vector3> u) => uvs[channel] = u.ConvertAll(v => new Vector4(v.x, v.y, v.z, 0)).ToArray();
        public void SetUVs(int channel, Vector2[] u) => uvs[channel] = u == null ? null : Array.ConvertAll(u, v => new Vector4(v.x, v.y, 0, 0));
        public void SetUVs(int channel, Vector3[] u) => uvs[channel] = u == null ? null : Array.ConvertAll(u, v => new Vector4(v.x, v.y, v.z, 0));
        public bool HasVertexAttribute(VertexAttribute a) => a switch
        {
            VertexAttribute.Position => verts.Length > 0,
            VertexAttribute.Normal => norms != null,
            VertexAttribute.Color => cols != null,
            VertexAttribute.BlendWeight or VertexAttribute.BlendIndices => weights.Length > 0,
            >= VertexAttribute.TexCoord0 and <= VertexAttribute.TexCoord7 => uvs[a - VertexAttribute.TexCoord0] != null,
            _ => false
        };

        public void SetTriangles(int[] t, int submesh, bool calculateBounds = true)
        {
            if (submesh >= subs.Count) subMeshCount = submesh + 1;
            subs[submesh] = (int[])t.Clone();
            if (calculateBounds) RecalculateBounds();
        }
        public void SetTriangles(List<int> t, int submesh, bool calculateBounds = true) => SetTriangles(t.ToArray(), submesh, calculateBounds);
        public int[] GetTriangles(int submesh) => (int[])subs[submesh].Clone();
        public int[] GetIndices(int submesh) => GetTriangles(submesh);

        public void Clear(bool keepVertexLayout = true)
        {
            verts = new Vector3[0]; norms = null; cols = null; Array.Clear(uvs);
            subs = new List<int[]> { new int[0] }; weights = new BoneWeight[0]; bounds = default;
        }
        public void MarkDynamic() { }
        /// <summary>
        /// This only clears isReadable, and the getters keep returning the mesh data afterwards,
        /// whereas Unity frees its CPU-side copy and refuses reads from a mesh that is no longer
        /// readable.
        /// </summary>
        public void UploadMeshData(bool markNoLongerReadable) { if (markNoLongerReadable) isReadable = false; }

        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = default; return; }
            Vector3 min = verts[0], max = verts[0];
            foreach (var v in verts) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        public void RecalculateNormals()
        {
            var n = new Vector3[verts.Length];
            foreach (var s in subs)
                for (int i = 0; i + 2 < s.Length; i += 3)
                {
                    Vector3 a = verts[s[i]], b = verts[s[i + 1]], c = verts[s[i + 2]];
                    var face = Vector3.Cross(b - a, c - a); // area-weighted, clockwise front faces
                    n[s[i]] += face; n[s[i + 1]] += face; n[s[i + 2]] += face;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            norms = n;
        }

        public void AddBlendShapeFrame(string shapeName, float frameWeight, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents)
            => shapes.Add((shapeName, frameWeight, deltaVertices, deltaNormals, deltaTangents));
        public int GetBlendShapeIndex(string blendShapeName) => shapes.FindIndex(s => s.name == blendShapeName);

        static readonly Dictionary<PrimitiveType, Mesh> primitives = new Dictionary<PrimitiveType, Mesh>();

        // The built-in primitive meshes (shared, as Unity's are): cube 1, sphere d 1, capsule and cylinder 2 high d 1, plane 10x10, quad 1x1.
        internal static Mesh Primitive(PrimitiveType type)
        {
            if (primitives.TryGetValue(type, out var made)) return made;
            var v = new List<Vector3>(); var n = new List<Vector3>(); var uv = new List<Vector2>(); var t = new List<int>();
            void Quad(Vector3 c, Vector3 right, Vector3 up)
            {
                int b = v.Count; var normal = Vector3.Cross(up, right).normalized;
                v.Add(c - right - up); v.Add(c + right - up); v.Add(c + right + up); v.Add(c - right + up);
                for (int i = 0; i < 4; i++) n.Add(normal);
                uv.Add(new Vector2(0, 0)); uv.Add(new Vector2(1, 0)); uv.Add(new Vector2(1, 1)); uv.Add(new Vector2(0, 1));
                t.AddRange(new[] { b, b + 2, b + 1, b, b + 3, b + 2 });
            }
            void Lathe(Func<float, (float r, float y, Vector3 normal)> row, int rows, int sides)
            {
                int b = v.Count;
                for (int i = 0; i <= rows; i++)
                {
                    var (r, y, normal) = row(i / (float)rows);
                    for (int j = 0; j <= sides; j++)
                    {
                        float a = j * 2 * Mathf.PI / sides, cos = Mathf.Cos(a), sin = Mathf.Sin(a);
                        v.Add(new Vector3(r * cos, y, r * sin));
                        n.Add(new Vector3(normal.x * cos, normal.y, normal.x * sin).normalized);
                        uv.Add(new Vector2(j / (float)sides, i / (float)rows));
                    }
                }
                for (int i = 0; i < rows; i++)
                    for (int j = 0; j < sides; j++)
                    {
                        int p = b + i * (sides + 1) + j, q = p + sides + 1;
                        t.AddRange(new[] { p, q, p + 1, p + 1, q, q + 1 });
                    }
            }
            void Cap(float y, float sign, int sides)
            {
                int c = v.Count; v.Add(new Vector3(0, y, 0)); n.Add(new Vector3(0, sign, 0)); uv.Add(new Vector2(0.5f, 0.5f));
                for (int j = 0; j <= sides; j++)
                {
                    float a = j * 2 * Mathf.PI / sides;
                    v.Add(new Vector3(0.5f * Mathf.Cos(a), y, 0.5f * Mathf.Sin(a))); n.Add(new Vector3(0, sign, 0));
                    uv.Add(new Vector2(0.5f + 0.5f * Mathf.Cos(a), 0.5f + 0.5f * Mathf.Sin(a)));
                }
                for (int j = 0; j < sides; j++)
                    t.AddRange(sign > 0 ? new[] { c, c + j + 2, c + j + 1 } : new[] { c, c + j + 1, c + j + 2 });
            }
            Vector3 X = new Vector3(0.5f, 0, 0), Y = new Vector3(0, 0.5f, 0), Z = new Vector3(0, 0, 0.5f);
            switch (type)
            {
                case PrimitiveType.Cube:
                    Quad(-Z, X, Y); Quad(Z, -X, Y); Quad(X, Z, Y); Quad(-X, -Z, Y); Quad(Y, X, Z); Quad(-Y, X, -Z);
                    break;
                case PrimitiveType.Quad:
                    Quad(Vector3.zero, X, Y);
                    break;
                case PrimitiveType.Plane:
                    Quad(Vector3.zero, X * 10, Z * 10);
                    break;
                case PrimitiveType.Sphere:
                    Lathe(f => { float a = Mathf.PI * (f - 0.5f); var p = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0); return (0.5f * p.x, 0.5f * p.y, p); }, 16, 24);
                    break;
                case PrimitiveType.Cylinder:
                    Lathe(f => (0.5f, 2 * f - 1, Vector3.right), 1, 24); Cap(1, 1, 24); Cap(-1, -1, 24);
                    break;
                case PrimitiveType.Capsule:
                    Lathe(f =>
                    {
                        float a = Mathf.PI * (f - 0.5f); var p = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0);
                        return (0.5f * p.x, 0.5f * p.y + (f < 0.5f ? -0.5f : 0.5f), p);
                    }, 17, 24);
                    break;
            }
            made = new Mesh { name = type.ToString() };
            made.SetVertices(v); made.SetNormals(n); made.SetUVs(0, uv); made.SetTriangles(t, 0);
            return primitives[type] = made;
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        public Mesh mesh { set => sharedMesh = value; }
    }

    public class Renderer : Component
    {
        Material[] shared = new Material[0];
        Dictionary<int, object> block = new Dictionary<int, object>(); // replaced, never changed in place: copies may share it
        Bounds? ownLocalBounds;

        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public MotionVectorGenerationMode motionVectorGenerationMode { get; set; } = MotionVectorGenerationMode.Object;
        public Material sharedMaterial
        {
            get => shared.Length > 0 ? shared[0] : null;
            set { if (shared.Length == 0) shared = new Material[1]; shared[0] = value; }
        }
        public Material[] sharedMaterials { get => (Material[])shared.Clone(); set => shared = value == null ? new Material[0] : (Material[])value.Clone(); }
        public void GetSharedMaterials(List<Material> m) { m.Clear(); m.AddRange(shared); }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
            => block = properties == null ? new Dictionary<int, object>() : new Dictionary<int, object>(properties.values);
        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            dest.values.Clear();
            foreach (var p in block) dest.values[p.Key] = p.Value;
        }

        public Matrix4x4 localToWorldMatrix => transform.localToWorldMatrix;
        // Local bounds: what the renderer draws, in the space that BoundsSpace maps to the world.
        internal virtual Bounds DrawnBounds => new Bounds(Vector3.zero, Vector3.zero);
        internal virtual Matrix4x4 BoundsSpace => transform.localToWorldMatrix;
        public Bounds localBounds { get => ownLocalBounds ?? DrawnBounds; set => ownLocalBounds = value; }
        public Bounds bounds => Transformed(localBounds, BoundsSpace);

        static Bounds Transformed(Bounds b, Matrix4x4 m)
        {
            Vector3 e = b.extents;
            var size = new Vector3(Mathf.Abs(m.m00) * e.x + Mathf.Abs(m.m01) * e.y + Mathf.Abs(m.m02) * e.z,
                Mathf.Abs(m.m10) * e.x + Mathf.Abs(m.m11) * e.y + Mathf.Abs(m.m12) * e.z,
                Mathf.Abs(m.m20) * e.x + Mathf.Abs(m.m21) * e.y + Mathf.Abs(m.m22) * e.z) * 2f;
            return new Bounds(m.MultiplyPoint3x4(b.center), size);
        }
    }

    public class MeshRenderer : Renderer
    {
        internal override Bounds DrawnBounds => TryGetComponent(out MeshFilter f) && f.sharedMesh ? f.sharedMesh.bounds : base.DrawnBounds;
    }

    public class SkinnedMeshRenderer : Renderer
    {
        float[] shapeWeights = new float[0];
        Transform[] boneList = new Transform[0];
        public Mesh sharedMesh { get; set; }
        public Transform rootBone { get; set; }
        public Transform[] bones { get => (Transform[])boneList.Clone(); set => boneList = value == null ? new Transform[0] : (Transform[])value.Clone(); }
        public SkinQuality quality { get; set; }
        public bool updateWhenOffscreen { get; set; }
        public void SetBlendShapeWeight(int index, float value)
        {
            if (index < 0) return;
            if (index >= shapeWeights.Length) Array.Resize(ref shapeWeights, index + 1);
            shapeWeights[index] = value;
        }
        public float GetBlendShapeWeight(int index) => index >= 0 && index < shapeWeights.Length ? shapeWeights[index] : 0f;
        internal override Bounds DrawnBounds => sharedMesh ? sharedMesh.bounds : base.DrawnBounds;
        internal override Matrix4x4 BoundsSpace => (rootBone ? rootBone : transform).localToWorldMatrix;
    }

    public class LineRenderer : Renderer
    {
        Vector3[] points = new Vector3[2];
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public int numCornerVertices { get; set; }
        public int numCapVertices { get; set; }
        public int positionCount { get => points.Length; set => Array.Resize(ref points, Math.Max(0, value)); }
        public void SetPosition(int index, Vector3 position) => points[index] = position;
        public Vector3 GetPosition(int index) => points[index];
        public void SetPositions(Vector3[] positions) => Array.Copy(positions, points, Math.Min(positions.Length, points.Length));

        internal override Matrix4x4 BoundsSpace => useWorldSpace ? Matrix4x4.identity : transform.localToWorldMatrix;
        internal override Bounds DrawnBounds
        {
            get
            {
                if (points.Length == 0) return base.DrawnBounds;
                Vector3 min = points[0], max = points[0];
                foreach (var p in points) { min = Vector3.Min(min, p); max = Vector3.Max(max, p); }
                var b = new Bounds((min + max) * 0.5f, max - min);
                b.Expand(Mathf.Max(startWidth, endWidth) * widthMultiplier);
                return b;
            }
        }
    }

    public class ParticleSystemRenderer : Renderer { }

    public class Material : Object
    {
        internal readonly Dictionary<int, object> values = new Dictionary<int, object>();
        readonly HashSet<string> keywords = new HashSet<string>();
        static readonly int ColorId = Shader.PropertyToID("_Color"), MainTexId = Shader.PropertyToID("_MainTex");

        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name; renderQueue = source.renderQueue;
            globalIlluminationFlags = source.globalIlluminationFlags; enableInstancing = source.enableInstancing;
            foreach (var p in source.values) values[p.Key] = p.Value;
            keywords.UnionWith(source.keywords);
        }

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public bool enableInstancing { get; set; }
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; } = MaterialGlobalIlluminationFlags.EmissiveIsBlack;
        public Color color { get => ColorOf(values, ColorId); set => values[ColorId] = value; }
        public Texture mainTexture { get => values.TryGetValue(MainTexId, out var t) ? t as Texture : null; set => values[MainTexId] = value; }

        // A headless shader declares every property the game names.
        public bool HasProperty(string name) => true;
        public void SetFloat(string name, float value) => values[Shader.PropertyToID(name)] = value;
        public void SetFloat(int nameID, float value) => values[nameID] = value;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        /// <summary>
        /// An unset property reads 0 here, whereas Unity gives back the default value that the
        /// shader declares for it.
        /// </summary>
        public float GetFloat(int nameID) => values.TryGetValue(nameID, out var v) && v is float f ? f : 0f;
        public void SetColor(string name, Color value) => values[Shader.PropertyToID(name)] = value;
        public Color GetColor(string name) => ColorOf(values, Shader.PropertyToID(name));
        public void SetVector(string name, Vector4 value) => values[Shader.PropertyToID(name)] = value;
        public void SetVector(int nameID, Vector4 value) => values[nameID] = value;
        public Vector4 GetVector(string name) => values.TryGetValue(Shader.PropertyToID(name), out var v) && v is Color c ? c : v is Vector4 q ? q : default;
        public void SetMatrix(int nameID, Matrix4x4 value) => values[nameID] = value;
        public void SetTexture(string name, Texture value) => values[Shader.PropertyToID(name)] = value;
        public void SetTexture(int nameID, Texture value) => values[nameID] = value;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);

        // Colours are kept as colours or vectors; the main colour of a shader starts white, the others clear.
        internal static Color ColorOf(Dictionary<int, object> values, int id)
            => values.TryGetValue(id, out var v) ? v is Vector4 q ? q : (Color)v : id == ColorId ? Color.white : default;

        static Material standard;
        // The material that built-in primitives and text carry.
        internal static Material Default => standard ? standard : standard = new Material(Shader.Find("Standard")) { name = "Default-Material" };
    }

    public class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, object> values = new Dictionary<int, object>();
        public void Clear() => values.Clear();
        public void SetFloat(string name, float value) => values[Shader.PropertyToID(name)] = value;
        public void SetFloat(int nameID, float value) => values[nameID] = value;
        public float GetFloat(int nameID) => values.TryGetValue(nameID, out var v) && v is float f ? f : 0f;
        public void SetColor(string name, Color value) => values[Shader.PropertyToID(name)] = value;
        public Color GetColor(string name) => Material.ColorOf(values, Shader.PropertyToID(name));
        public void SetVector(int nameID, Vector4 value) => values[nameID] = value;
        public void SetMatrix(string name, Matrix4x4 value) => values[Shader.PropertyToID(name)] = value;
        public void SetMatrix(int nameID, Matrix4x4 value) => values[nameID] = value;
        public void SetVectorArray(int nameID, Vector4[] values) => this.values[nameID] = (Vector4[])values.Clone();
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();
        internal Shader(string name) { this.name = name; }
        /// <summary>
        /// Every shader reports itself supported here, whereas Unity returns false when the
        /// graphics device can't run it.
        /// </summary>
        public bool isSupported => true;
        public static int PropertyToID(string name)
        {
            lock (ids) { if (!ids.TryGetValue(name, out var id)) ids[name] = id = ids.Count + 1; return id; }
        }
        // The shaders by name, those the Resources .shader files declare and the built-in ones: one Shader each, kept.
        public static Shader Find(string name) => found.TryGetValue(name, out var s) && s ? s : found[name] = new Shader(name);
        // A .shader file is the shader its `Shader "Name" { ... }` declares (the one Find gives); a blank one is named after its file.
        internal static Shader FromFile(string file, byte[] data)
        {
            var declared = Regex.Match(Encoding.UTF8.GetString(data), "Shader\\s*\"([^\"]+)\"");
            return Find(declared.Success ? declared.Groups[1].Value : file);
        }
    }

    public class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);
        // Called before a camera culls: each frame for every enabled camera while there is a device, and by Render.
        public static CameraCallback onPreCull;
        // Unity's default background colour, opaque: what every camera clears to; the stand-in draws nothing over it.
        internal static readonly Color ClearColor = new Color(0.192f, 0.302f, 0.475f, 1f);
        // What the screen shows: the clear colour of the cameras that rendered to it (none, headless: blank).
        internal static Color Shown;
        static readonly Type[] ImageArgs = { typeof(RenderTexture), typeof(RenderTexture) };
        readonly List<(CameraEvent evt, CommandBuffer buffer)> buffers = new List<(CameraEvent, CommandBuffer)>();
        float? fixedAspect;
        RenderTexture frame;

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public Rect rect { get; set; } = new Rect(0, 0, 1, 1);
        public RenderTexture targetTexture { get; set; }
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public int cullingMask { get; set; } = -1;
        public DepthTextureMode depthTextureMode { get; set; }
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public bool forceIntoRenderTexture { get; set; }
        public bool useOcclusionCulling { get; set; } = true;
        public int pixelWidth => (int)(rect.width * (targetTexture ? targetTexture.width : Screen.width));
        public int pixelHeight => (int)(rect.height * (targetTexture ? targetTexture.height : Screen.height));
        public float aspect { get => fixedAspect ?? (pixelHeight > 0 ? pixelWidth / (float)pixelHeight : 1f); set => fixedAspect = value; }

        // View space is right-handed: the camera looks down -Z.
        public Matrix4x4 worldToCameraMatrix
        {
            get
            {
                var m = Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;
                m.m20 = -m.m20; m.m21 = -m.m21; m.m22 = -m.m22; m.m23 = -m.m23;
                return m;
            }
        }
        public Matrix4x4 projectionMatrix
        {
            get
            {
                float f = 1f / MathF.Tan(fieldOfView * Mathf.Deg2Rad * 0.5f), n = nearClipPlane, r = farClipPlane;
                var m = new Matrix4x4();
                m.m00 = f / aspect; m.m11 = f;
                m.m22 = -(r + n) / (r - n); m.m23 = -2f * r * n / (r - n); m.m32 = -1f;
                return m;
            }
        }

        // x, y in 0..1 across the camera's view, z the distance in front of the camera along its forward axis.
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float t = MathF.Tan(fieldOfView * Mathf.Deg2Rad * 0.5f);
            return new Vector3(0.5f + 0.5f * local.x / (local.z * t * aspect), 0.5f + 0.5f * local.y / (local.z * t), local.z);
        }
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var v = WorldToViewportPoint(position);
            float w = targetTexture ? targetTexture.width : Screen.width, h = targetTexture ? targetTexture.height : Screen.height;
            return new Vector3(rect.x * w + v.x * pixelWidth, rect.y * h + v.y * pixelHeight, v.z);
        }
        // The ray starts on the near clip plane.
        public Ray ViewportPointToRay(Vector3 position)
        {
            float t = MathF.Tan(fieldOfView * Mathf.Deg2Rad * 0.5f);
            var local = new Vector3((2 * position.x - 1) * t * aspect, (2 * position.y - 1) * t, 1f);
            var direction = transform.rotation * local;
            return new Ray(transform.position + direction * nearClipPlane, direction);
        }

        // The frame's render, after LateUpdate, while there is a device: every enabled camera in the scene, in creation order.
        internal static void RenderAll()
        {
            if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return;
            Shown = Color.black;
            foreach (var c in Live<Camera>()) if (c.isActiveAndEnabled) c.Render();
        }

        // onPreCull, OnPreCull on the camera's own scripts, the clear of its target (the screen when it has none), then
        // OnRenderImage on those scripts, each into the next, the last into the target. Nothing else is drawn.
        public void Render()
        {
            if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return;
            onPreCull?.Invoke(this);
            foreach (var m in GetComponents<MonoBehaviour>()) if (m.isActiveAndEnabled) World.Call(m, World.Message(m.GetType(), "OnPreCull"));
            if (targetTexture) targetTexture.Fill(ClearColor); else Shown = ClearColor;
            var effects = new List<(MonoBehaviour script, System.Reflection.MethodInfo call)>();
            foreach (var m in GetComponents<MonoBehaviour>())
                if (m.isActiveAndEnabled && World.Message(m.GetType(), "OnRenderImage", ImageArgs) is { } f) effects.Add((m, f));
            if (effects.Count == 0) return;
            int w = pixelWidth, h = pixelHeight;
            if (!frame || frame.width != w || frame.height != h) frame = new RenderTexture(w, h, 24, RenderTextureFormat.Default, RenderTextureReadWrite.Default);
            var source = frame;
            for (int i = 0; i < effects.Count; i++)
            {
                var destination = i == effects.Count - 1 ? targetTexture : new RenderTexture(w, h, 24, RenderTextureFormat.Default, RenderTextureReadWrite.Default);
                World.Call(effects[i].script, effects[i].call, source, destination);
                source = destination;
            }
        }
        /// <summary>
        /// The buffer is only listed and never executed here, whereas Unity runs a camera's command
        /// buffers at the chosen camera event.
        /// </summary>
        public void AddCommandBuffer(CameraEvent evt, CommandBuffer buffer) => buffers.Add((evt, buffer));
        public void RemoveCommandBuffer(CameraEvent evt, CommandBuffer buffer) => buffers.Remove((evt, buffer));

        // Copies the other camera's settings, its transform's place and its layer.
        public void CopyFrom(Camera other)
        {
            fieldOfView = other.fieldOfView; nearClipPlane = other.nearClipPlane; farClipPlane = other.farClipPlane;
            rect = other.rect; targetTexture = other.targetTexture; clearFlags = other.clearFlags; cullingMask = other.cullingMask;
            depthTextureMode = other.depthTextureMode; allowHDR = other.allowHDR; allowMSAA = other.allowMSAA;
            forceIntoRenderTexture = other.forceIntoRenderTexture; useOcclusionCulling = other.useOcclusionCulling;
            fixedAspect = other.fixedAspect;
            transform.SetPositionAndRotation(other.transform.position, other.transform.rotation);
            gameObject.layer = other.gameObject.layer;
        }
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
        public float shadowStrength { get; set; } = 1f;
        public float shadowBias { get; set; } = 0.05f;
        public float shadowNormalBias { get; set; } = 0.4f;
        public LightRenderMode renderMode { get; set; }
    }

    public class Gradient
    {
        GradientColorKey[] colors = new GradientColorKey[0];
        GradientAlphaKey[] alphas = new GradientAlphaKey[0];
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            colors = (GradientColorKey[])colorKeys.Clone(); alphas = (GradientAlphaKey[])alphaKeys.Clone();
        }
    }
    public struct GradientColorKey { public Color color; public float time; public GradientColorKey(Color col, float time) { color = col; this.time = time; } }
    public struct GradientAlphaKey { public float alpha; public float time; public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; } }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public class ParticleSystem : Component
    {
        bool loop = true, playOnAwake = true, emissionOn = true, colorOn, sizeOn, playing;
        int maxParticles = 1000;
        ParticleSystemSimulationSpace space;
        MinMaxGradient lifeColor;
        MinMaxCurve lifeSize;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public void Play() => playing = true;
        // Headless, no particle is simulated or drawn.
        public void Emit(EmitParams emitParams, int count) { }

        public struct MainModule
        {
            readonly ParticleSystem s;
            internal MainModule(ParticleSystem s) { this.s = s; }
            public bool loop { get => s.loop; set => s.loop = value; }
            public bool playOnAwake { get => s.playOnAwake; set => s.playOnAwake = value; }
            public int maxParticles { get => s.maxParticles; set => s.maxParticles = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => s.space; set => s.space = value; }
        }
        public struct EmissionModule
        {
            readonly ParticleSystem s;
            internal EmissionModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.emissionOn; set => s.emissionOn = value; }
        }
        public struct ColorOverLifetimeModule
        {
            readonly ParticleSystem s;
            internal ColorOverLifetimeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.colorOn; set => s.colorOn = value; }
            public MinMaxGradient color { get => s.lifeColor; set => s.lifeColor = value; }
        }
        public struct SizeOverLifetimeModule
        {
            readonly ParticleSystem s;
            internal SizeOverLifetimeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.sizeOn; set => s.sizeOn = value; }
            public MinMaxCurve size { get => s.lifeSize; set => s.lifeSize = value; }
        }
        public struct MinMaxCurve
        {
            readonly float multiplier; readonly AnimationCurve curve;
            public MinMaxCurve(float multiplier, AnimationCurve curve) { this.multiplier = multiplier; this.curve = curve; }
        }
        public struct MinMaxGradient
        {
            readonly Gradient gradient;
            MinMaxGradient(Gradient gradient) { this.gradient = gradient; }
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }
        public struct EmitParams
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public Color32 startColor { get; set; }
            public float startSize { get; set; }
            public float startLifetime { get; set; }
        }
    }

    [RequireComponent(typeof(MeshRenderer))]
    public class TextMesh : Component
    {
        public string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; }
        public float characterSize { get; set; } = 1f;
        public TextAnchor anchor { get; set; }
        public TextAlignment alignment { get; set; }
        public Color color { get; set; } = Color.white;
    }

    public class Font : Object
    {
        Material face;
        internal Font(string name) { this.name = name; }
        // The font's own text material.
        public Material material => face ? face : face = new Material(Shader.Find("GUI/Text Shader")) { name = "Font Material" };
    }

    public class RuntimeAnimatorController : Object
    {
        internal RuntimeAnimatorController(string name) { this.name = name; }
    }

    public class Animator : Behaviour
    {
        readonly List<(string name, float value)> floats = new List<(string, float)>();
        readonly List<string> triggers = new List<string>();
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public bool applyRootMotion { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }
        public float speed { get; set; } = 1f;
        // No avatar is loaded, so no animator here is humanoid.
        public bool isHuman => false;
        public void SetFloat(string name, float value)
        {
            int i = floats.FindIndex(p => p.name == name);
            if (i < 0) floats.Add((name, value)); else floats[i] = (name, value);
        }
        /// <summary>
        /// Floats and triggers are only recorded here, and no controller runs, so nothing reads
        /// them and a trigger is never consumed or reset the way Unity's state machine does it.
        /// </summary>
        public void SetTrigger(string name) { if (!triggers.Contains(name)) triggers.Add(name); }
    }

    public static class RenderSettings
    {
        public static Material skybox { get; set; }
        public static Light sun { get; set; }
        public static AmbientMode ambientMode { get; set; }
        public static Color ambientSkyColor { get; set; } = new Color(0.212f, 0.227f, 0.259f, 1f);
        public static Color ambientEquatorColor { get; set; } = new Color(0.114f, 0.125f, 0.133f, 1f);
        public static Color ambientGroundColor { get; set; } = new Color(0.047f, 0.043f, 0.035f, 1f);
        public static bool fog { get; set; }
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
        public static Color fogColor { get; set; } = new Color(0.5f, 0.5f, 0.5f, 1f);
        public static float fogStartDistance { get; set; } = 0f;
        public static float fogEndDistance { get; set; } = 300f;
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
    }

    public static class SystemInfo
    {
        // A window's device, or Null when the player was started with Unity's -nographics flag.
        public static GraphicsDeviceType graphicsDeviceType { get; } =
            Array.IndexOf(Environment.GetCommandLineArgs(), "-nographics") >= 0 ? GraphicsDeviceType.Null : GraphicsDeviceType.OpenGLCore;
        public static string graphicsDeviceName => graphicsDeviceType == GraphicsDeviceType.Null ? "Null Device" : "Stand-in OpenGL device (draws nothing)";
        /// <summary>
        /// This is fixed at false here, whatever the machine, whereas Unity reports what the
        /// graphics device supports.
        /// </summary>
        public static bool supportsInstancing => false;
        /// <summary>
        /// Every format is reported as supported here, whereas Unity asks the graphics device.
        /// </summary>
        public static bool SupportsRenderTextureFormat(RenderTextureFormat format) => true;
    }

    public enum LightType { Directional = 1, Point }
    public enum LightShadows { None, Soft = 2 }
    public enum LightRenderMode { Auto }
    public enum FogMode { Linear = 1, ExponentialSquared = 3 }
    public enum SkinQuality { Auto, Bone2 = 2, Bone4 = 4 }
    public enum AnimatorCullingMode { AlwaysAnimate }
    [Flags] public enum MaterialGlobalIlluminationFlags { None, EmissiveIsBlack = 4 }
    public enum MotionVectorGenerationMode { Object = 1, ForceNoMotion }
    [Flags] public enum DepthTextureMode { None, Depth }
    public enum CameraClearFlags { Skybox = 1 }
    public enum TextAlignment { Left, Center }
    public enum ParticleSystemSimulationSpace { Local, World }
}
