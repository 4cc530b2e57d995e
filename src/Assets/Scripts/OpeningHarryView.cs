/*
 * Loads a skinned character from a binary resource on first use, shares the resulting mesh and
 * materials between views through a static owner count, and gives each view its own joint
 * hierarchy over them. SharedAsset.Load parses bones, vertices, submeshes and blend shapes in a
 * fixed order, then wraps them with two materials; Create binds a new GameObject to that shared
 * asset. Each Pose call pushes gaze, ground frame and playback values into an OpeningHarryMotion,
 * then copies its joint locals, broom placement and face weights onto the transforms and the
 * SkinnedMeshRenderer. PoseSword reuses the same joint copy, so both paths drive one skeleton.
 */
using System;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;
using Vec3 = System.Numerics.Vector3;
using Quat = System.Numerics.Quaternion;

[DisallowMultipleComponent]
public sealed class OpeningHarryView : MonoBehaviour
{
    /// <summary>
    /// Holds the parsed rig and the render resources built from it; one instance is shared by every
    /// view made through Create, and Dispose destroys its mesh and materials.
    /// </summary>
    sealed class SharedAsset
    {
        internal string[] Names;
        internal int[] Parents;
        internal Vec3[] Pivots;
        internal Mesh Mesh;
        internal Material[] Materials;

        /// <summary>
        /// Strings carry a one-byte length prefix, so a name can be at most 255 UTF-8 bytes.
        /// </summary>
        static string ReadString(BinaryReader b) => Encoding.UTF8.GetString(b.ReadBytes(b.ReadByte()));
        static Vector3 Vec(BinaryReader b) => new(b.ReadSingle(), b.ReadSingle(), b.ReadSingle());

        static T Res<T>(string key) where T : UnityEngine.Object
        {
            // Resources.Load returns null for a missing asset; the check below turns that into an
            // exception naming the expected path and type.
            T value = Resources.Load<T>("Opening/" + key);
            if (!value) throw new InvalidOperationException("Missing Resources/Opening/" + key + " (" + typeof(T).Name + ")");
            return value;
        }

        internal static SharedAsset Load()
        {
            TextAsset bytes = Res<TextAsset>("HarryRig");
            Shader ink = Res<Shader>("HarryInk");
            Shader lenses = Res<Shader>("HarryLenses");
            Texture2D print = Res<Texture2D>("HarryPrint");

            var shared = new SharedAsset();
            try
            {
                using var b = new BinaryReader(new MemoryStream(bytes.bytes, false));
                // The stream must open with this exact four-byte value, or parsing stops before
                // anything is allocated.
                if (b.ReadUInt32() != 0x32525348u) throw new InvalidDataException("Harry mesh header is not HSR2.");

                int bones = b.ReadInt32();
                shared.Names = new string[bones];
                shared.Parents = new int[bones];
                shared.Pivots = new Vec3[bones];
                Matrix4x4[] binds = new Matrix4x4[bones];
                // A joint's parent index must point at an earlier entry, because Bind parents each
                // node to joints[p] while building them in this order.
                for (int i = 0; i < bones; i++)
                {
                    shared.Names[i] = ReadString(b);
                    shared.Parents[i] = b.ReadInt32();
                    Vector3 p = Vec(b);
                    shared.Pivots[i] = new Vec3(p.x, p.y, p.z);
                    // Pivots are absolute model-space points and every bind pose is a pure
                    // translation, e.g. pivot (0,1,0) maps a vertex at (0,1.2,0) to bone-local
                    // (0,0.2,0).
                    binds[i] = Matrix4x4.Translate(-p);
                }

                int vertices = b.ReadInt32();
                var positions = new Vector3[vertices];
                var normals = new Vector3[vertices];
                var uv = new Vector2[vertices];
                var colours = new Color32[vertices];
                var influences = new BoneWeight[vertices];
                for (int i = 0; i < vertices; i++)
                {
                    positions[i] = Vec(b);
                    // Normals are signed 16-bit values scaled by 1/32767 into about −1..1, e.g.
                    // 16384 becomes about 0.5.
                    normals[i] = new Vector3(b.ReadInt16() * (1f / 32767f), b.ReadInt16() * (1f / 32767f), b.ReadInt16() * (1f / 32767f));
                    uv[i] = new Vector2(b.ReadSingle(), b.ReadSingle());
                    colours[i] = new Color32(b.ReadByte(), b.ReadByte(), b.ReadByte(), b.ReadByte());
                    // Four bone slots per vertex, each weight a byte over 255, so 255 gives 1.0
                    // and 128 gives about 0.502.
                    influences[i] = new BoneWeight
                    {
                        boneIndex0 = b.ReadByte(),
                        boneIndex1 = b.ReadByte(),
                        boneIndex2 = b.ReadByte(),
                        boneIndex3 = b.ReadByte(),
                        weight0 = b.ReadByte() / 255f,
                        weight1 = b.ReadByte() / 255f,
                        weight2 = b.ReadByte() / 255f,
                        weight3 = b.ReadByte() / 255f
                    };
                }

                shared.Mesh = new Mesh { name = "Harry Sebero · source skin" };
                Mesh mesh = shared.Mesh;
                // 16-bit indices address up to 65535 vertices; a model with 70000 vertices
                // switches to 32-bit indices.
                mesh.indexFormat = vertices <= 65535 ? IndexFormat.UInt16 : IndexFormat.UInt32;
                mesh.vertices = positions;
                mesh.normals = normals;
                mesh.uv = uv;
                mesh.colors32 = colours;
                mesh.bindposes = binds;
                mesh.boneWeights = influences;

                int submeshes = b.ReadInt32();
                mesh.subMeshCount = submeshes;
                for (int s = 0; s < submeshes; s++)
                {
                    // Each submesh stores its index count and then that many 32-bit indices, which
                    // become triangles for submesh s without recalculating bounds.
                    int n = b.ReadInt32();
                    int[] triangles = new int[n];
                    for (int i = 0; i < n; i++) triangles[i] = b.ReadInt32();
                    mesh.SetTriangles(triangles, s, false);
                }

                int shapes = b.ReadInt32();
                for (int q = 0; q < shapes; q++)
                {
                    string name = ReadString(b);
                    int changed = b.ReadInt32();
                    // Only listed vertices have deltas; the rest stay zero. If a vertex index
                    // appears twice, the later entry overwrites the earlier one.
                    Vector3[] dp = new Vector3[vertices], dn = new Vector3[vertices];
                    for (int i = 0; i < changed; i++)
                    {
                        int vi = b.ReadInt32();
                        dp[vi] = Vec(b);
                        // Normal deltas are scaled by 2/32767, giving a range of about −2..2, e.g.
                        // 16384 becomes about 1.0.
                        dn[vi] = new Vector3(b.ReadInt16() * 2f * (1f / 32767f), b.ReadInt16() * 2f * (1f / 32767f), b.ReadInt16() * 2f * (1f / 32767f));
                    }
                    // The single frame sits at weight 100, so SetBlendShapeWeight(…, 100) applies
                    // the full stored delta.
                    mesh.AddBlendShapeFrame(name, 100f, dp, dn, null);
                }
                // The file must end exactly where the last blend shape ends; leftover bytes count
                // as a format error.
                if (b.BaseStream.Position != b.BaseStream.Length) throw new InvalidDataException("Unexpected trailing bytes in Harry model.");
                mesh.RecalculateBounds();

                shared.Materials = new[]
                {
                    new Material(ink) { name = "Harry · silk screen and source vertex ink", mainTexture = print },
                    new Material(lenses) { name = "Harry · almost-clear spectacles" }
                };
                return shared;
            }
            catch
            {
                // Whatever mesh and materials were created before the failure are destroyed before
                // the exception propagates.
                shared.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Destroys the materials and mesh; the null and truthiness checks let it run safely on a
        /// half-built asset.
        /// </summary>
        internal void Dispose()
        {
            if (Materials != null)
                foreach (Material m in Materials)
                    if (m) Destroy(m);
            if (Mesh) Destroy(Mesh);
        }
    }

    Transform[] joints;
    Transform broom;
    SkinnedMeshRenderer skin;
    OpeningHarryMotion motion;
    /// <summary>
    /// Blend shape indices looked up once in Bind and reused by every Pose call.
    /// </summary>
    int blink, smile, mouth, gazeLeft, gazeRight, gazeUp, gazeDown;
    Vector3 worldGazeTarget;
    float gazeWeight;
    bool holdsAsset;

    public Transform WandTip { get; private set; }
    internal Transform HandGrip { get; private set; }

    /// <summary>
    /// The blade's pointing direction in world space.
    /// </summary>
    internal Vector3 SwordDirection => transform.TransformDirection(U(motion.BladeDirection));

    /// <summary>
    /// The drawn arm's elbow joint and the chest above it, for IK reach checks.
    /// </summary>
    internal Transform SwordElbow => joints[motion.SwordElbowIndex];
    internal Transform SwordChest => joints[motion.ChestIndex];

    // which pelvis/ankle/sole triple to measure
    public int ContactFoot => motion != null ? motion.ContactFoot : -1;
    internal Vector3 GaitHips => joints[motion.HipsIndex].position;
    internal Vector3 GaitAnkle(int k) => joints[motion.FootIndex(k)].position;
    internal float GaitSoleClearance(int k) => motion.SoleClearance(k);

    internal void AttachBroom(Transform prop) => broom = prop;

    /// <summary>
    /// The asset all views bind to, plus a count of bound views; the last view's OnDestroy disposes
    /// the asset.
    /// </summary>
    static SharedAsset shared;
    static int owners;

    public static OpeningHarryView Create(Transform parent)
    {
        // Loads again when nothing is cached or the cached mesh has been destroyed.
        if (shared == null || !shared.Mesh) shared = SharedAsset.Load();
        var root = new GameObject("Harry Sebero · opening view");
        // The root takes the parent's layer, and Bind copies it onto every joint node.
        if (parent != null) root.layer = parent.gameObject.layer;
        root.transform.SetParent(parent, false);
        var view = root.AddComponent<OpeningHarryView>();
        try
        {
            view.Bind(shared);
            return view;
        }
        catch
        {
            // a throw here otherwise leaks the GameObject above into the scene;
            // destroy the half-built view and let it surface
            Destroy(root);
            throw;
        }
    }

    static Vector3 U(Vec3 v) => new(v.X, v.Y, v.Z);
    static Quaternion U(Quat q) => new(q.X, q.Y, q.Z, q.W);

    void Bind(SharedAsset a)
    {
        holdsAsset = true;
        // Counted here rather than in Create, so a view that never binds is not counted.
        owners++;

        joints = new Transform[a.Names.Length];
        for (int i = 0; i < joints.Length; i++)
        {
            var node = new GameObject(a.Names[i]) { layer = gameObject.layer }.transform;
            int p = a.Parents[i];
            node.SetParent(p < 0 ? transform : joints[p], false);
            // Root joints use their absolute pivot; children use the offset from the parent's
            // pivot, e.g. pivot (0,1.5,0) under parent (0,1,0) gets local (0,0.5,0).
            node.localPosition = U(p < 0 ? a.Pivots[i] : a.Pivots[i] - a.Pivots[p]);
            joints[i] = node;
        }

        skin = gameObject.AddComponent<SkinnedMeshRenderer>();
        skin.sharedMesh = a.Mesh;
        skin.sharedMaterials = a.Materials;
        skin.bones = joints;
        skin.rootBone = joints[0];
        skin.quality = SkinQuality.Bone4;
        skin.updateWhenOffscreen = false;
        // With updateWhenOffscreen off, culling relies on these fixed local bounds instead of the
        // animated skin.
        skin.localBounds = new Bounds(new Vector3(0f, 1f, 0.13f), new Vector3(2.08f, 2.22f, 2.05f));
        skin.shadowCastingMode = ShadowCastingMode.On;
        skin.receiveShadows = true;
        skin.lightProbeUsage = LightProbeUsage.BlendProbes;
        // The wand-holding shape is set to full once and never changed by Pose.
        skin.SetBlendShapeWeight(a.Mesh.GetBlendShapeIndex("HoldWand"), 100f);
        WandTip = joints[Array.IndexOf(a.Names, "WandTip")];
        HandGrip = joints[Array.IndexOf(a.Names, "WandGrip")];

        motion = new OpeningHarryMotion(a.Names, a.Parents, a.Pivots);
        blink = a.Mesh.GetBlendShapeIndex("Blink");
        smile = a.Mesh.GetBlendShapeIndex("Smile");
        mouth = a.Mesh.GetBlendShapeIndex("MouthOpen");
        gazeLeft = a.Mesh.GetBlendShapeIndex("GazeLeft");
        gazeRight = a.Mesh.GetBlendShapeIndex("GazeRight");
        gazeUp = a.Mesh.GetBlendShapeIndex("GazeUp");
        gazeDown = a.Mesh.GetBlendShapeIndex("GazeDown");
        // Runs one zero-time pose so joints and face weights are set before the first frame.
        Pose(0f, 0f, 0f, false, -1f, 0f, false, 0f);
    }

    public void LookAtCue(Vector3 worldPoint, float weight)
    {
        worldGazeTarget = worldPoint;
        // Weight is clamped to 0..1; at 0, Pose ignores the stored target.
        gazeWeight = Mathf.Clamp01(weight);
    }

    /// <summary>World-relative extras the playback has no stream for:
    /// a roll, whether the character is flying, and the vertical speed.</summary>
    public void Extras(float roll01, bool flying, float verticalSpeed)
    {
        if (motion != null) motion.SetExtras(roll01, flying, verticalSpeed);
    }

    /// <summary>
    /// Pose the drawn arm toward a sword position. stroke ∈ −1..1 lays the
    /// blade across the body; amount scales how far from the line.
    /// </summary>
    internal void PoseSword(float stroke, float amount = 1f)
    {
        motion.PoseSword(stroke, amount);
        ApplyJointPose();
    }

    /// <summary>Apply the joint locals the motion module holds
    /// — shared by Pose and the sword pose so the two
    /// roles meet on one skeleton.</summary>
    void ApplyJointPose()
    {
        for (int i = 0; i < joints.Length; i++)
            joints[i].SetLocalPositionAndRotation(U(motion.LocalPosition[i]), U(motion.LocalRotation[i]));
    }

    public void Pose(float distanceMetres, float speedMetresPerSec, float turnSigned,
                     bool airborne, float castPhase, float brake, bool talking, float dt)
    {
        if (motion == null) return;
        // eyes are selected every frame
        Vector3 localTarget = gazeWeight > 0f
            ? transform.InverseTransformPoint(worldGazeTarget)
            : Vector3.forward;
        motion.SetLookTarget(new Vec3(localTarget.x, localTarget.y, localTarget.z), gazeWeight);
        // ground-relative position/heading for the steps
        Vector3 p = transform.position;
        // Only the horizontal position and yaw in radians are passed on; height, pitch and roll
        // are left out.
        motion.SetGroundFrame(p.x, p.z, transform.eulerAngles.y * Mathf.Deg2Rad);
        motion.Sample(distanceMetres, speedMetresPerSec, turnSigned, airborne, castPhase, brake, talking, dt);
        // Joint locals must be copied after Sample, which computes them.
        ApplyJointPose();
        // The broom moves only while it is assigned and active.
        if (broom && broom.gameObject.activeSelf)
        {
            broom.SetLocalPositionAndRotation(U(motion.BroomPosition), U(motion.BroomRotation));
        }
        skin.SetBlendShapeWeight(blink, motion.Blink);
        skin.SetBlendShapeWeight(smile, motion.Smile);
        skin.SetBlendShapeWeight(mouth, motion.Mouth);
        // The signed horizontal gaze is split across two shapes, e.g. GazeX −40 gives GazeLeft 40
        // and GazeRight 0.
        skin.SetBlendShapeWeight(gazeLeft, Mathf.Max(0f, -motion.GazeX));
        skin.SetBlendShapeWeight(gazeRight, Mathf.Max(0f, motion.GazeX));
        // The vertical gaze is split the same way between GazeDown and GazeUp.
        skin.SetBlendShapeWeight(gazeDown, Mathf.Max(0f, -motion.GazeY));
        skin.SetBlendShapeWeight(gazeUp, Mathf.Max(0f, motion.GazeY));
    }

    void OnDestroy()
    {
        // only releases what this view bound
        if (!holdsAsset) return;
        // Clearing the flag keeps a second call from decrementing the count again.
        holdsAsset = false;
        if (--owners <= 0)
        {
            // The count is floored at zero before the shared asset is released, so a later Create
            // loads it afresh.
            owners = 0;
            if (shared != null) { shared.Dispose(); shared = null; }
        }
    }
}
