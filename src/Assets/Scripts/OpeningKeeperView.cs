/*
 * Builds and animates a skinned character from a bundled model, a bundled binary motion file and a
 * texture. Create adds the component and runs Build, which loads the assets, reorients and
 * rescales the model so its pivot, up and forward references land on this transform's origin and
 * axes, records each animated bone's bind frame, creates the gaze target exposed as Face and makes
 * one owned material. The parsed motion library is cached in a static field and shared by every
 * later instance. Pose is then called each frame: it samples four clips, blends them by smoothed
 * weights, adds head and eye aiming, and writes each bone's local rotation and position.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;
using Debug = UnityEngine.Debug;

// Keeper Hagrim. Orientation is derived from named skeleton bones; the gaze
// target is placed from those same bones.
[DisallowMultipleComponent]
public class OpeningKeeperView : MonoBehaviour
{
    /// <summary>
    /// One keyframe: a body-space offset and rotation; Rest is a zero offset with identity
    /// rotation, so blending it in at any weight leaves the bind pose unchanged.
    /// </summary>
    private struct Sample
    {
        public Vector3 d;

        public Quaternion q;

        public static Sample Rest
        {
            get
            {
                Sample result;
                result.d = default(Vector3);
                result.q = Quaternion.identity;
                return result;
            }
        }
    }

    /// <summary>
    /// Keyframes for one bone across a clip; index points into the library's shared name list,
    /// which is also the index into binds and the four pose arrays.
    /// </summary>
    private sealed class Track
    {
        public int index;

        public Sample[] samples;
    }

    /// <summary>
    /// Read guarantees frames is between 2 and 512 and that every track holds exactly frames
    /// samples, which ReadPose relies on when it reads frame a + 1.
    /// </summary>
    private sealed class Clip
    {
        public int frames;

        public Track[] tracks;
    }

    private sealed class Library
    {
        /// <summary>
        /// Bone names in order of first appearance across all clips, so a bone animated by several
        /// clips gets a single entry and a single index.
        /// </summary>
        public readonly List<string> names = new List<string>();

        public readonly Dictionary<string, Clip> clips =
            new Dictionary<string, Clip>(StringComparer.Ordinal);

        /// <summary>
        /// One length byte followed by that many ASCII bytes, so names run from 1 to 255
        /// characters; a zero length or a short read both throw.
        /// </summary>
        private static string Name(BinaryReader r)
        {
            int n = r.ReadByte();
            byte[] z = r.ReadBytes(n);
            if (z.Length != n || n == 0)
                throw new InvalidDataException("Keeper: truncated name");
            return Encoding.ASCII.GetString(z);
        }

        /// <summary>
        /// Layout: a four-byte signature, a clip count byte, then per clip a name, a UInt16 frame
        /// count and a UInt16 track count, and per track a bone name followed by frames samples.
        /// </summary>
        public static Library Read(byte[] packet)
        {
            Library library = new Library();
            using (BinaryReader r = new BinaryReader(new MemoryStream(packet, false)))
            {
                if (Encoding.ASCII.GetString(r.ReadBytes(4)) != "KPR3")
                    throw new InvalidDataException("Keeper: bad motion signature");
                int clips = r.ReadByte();
                for (int c = 0; c < clips; c++)
                {
                    string clipName = Name(r);
                    Clip clip = new Clip();
                    clip.frames = r.ReadUInt16();
                    int tracks = r.ReadUInt16();
                    // Rejecting fewer than 2 frames keeps interpolation in ReadPose valid; zero
                    // tracks is accepted and yields a clip that poses nothing.
                    if (clip.frames < 2 || clip.frames > 512 || tracks > 256)
                        throw new InvalidDataException("Keeper: invalid track dimensions");
                    clip.tracks = new Track[tracks];
                    for (int t = 0; t < tracks; t++)
                    {
                        string bone = Name(r);
                        int index = library.names.IndexOf(bone);
                        if (index < 0)
                        {
                            index = library.names.Count;
                            library.names.Add(bone);
                        }
                        Track track = new Track();
                        track.index = index;
                        track.samples = new Sample[clip.frames];
                        clip.tracks[t] = track;
                        // Each sample is seven floats, 28 bytes, so a track of 30 frames takes 840
                        // bytes after its name; running out of data throws from ReadSingle.
                        for (int f = 0; f < clip.frames; f++)
                        {
                            Sample s;
                            s.d = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                            s.q = new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                            track.samples[f] = s;
                        }
                    }
                    // Dictionary.Add throws on a duplicate clip name, so each name may appear
                    // once.
                    library.clips.Add(clipName, clip);
                }
                // Bytes left after the last clip count as a malformed file rather than being
                // ignored.
                if (r.BaseStream.Position != r.BaseStream.Length)
                    throw new InvalidDataException("Keeper: trailing motion data");
            }
            return library;
        }
    }

    /// <summary>
    /// Bind-time state of one animated bone: its local pose, its rotation relative to this
    /// transform (basis and inverse), and a matrix taking body-space vectors into its parent's
    /// local space.
    /// </summary>
    private struct Bind
    {
        public Transform joint;

        public Vector3 position;

        public Quaternion local;

        public Quaternion basis;

        public Quaternion inverse;

        public Matrix4x4 parentFromBody;

        public bool leg, rightArm;
    }

    private const string Folder = "Opening/Hagrim/";

    // Metres travelled per whole walk cycle.
    private const float Stride = 1.18f;

    /// <summary>
    /// Filled by the first Build and reused by every later instance, so the motion file is parsed
    /// at most once.
    /// </summary>
    private static Library sharedLibrary;

    private Library library;

    private Bind[] binds;

    private Sample[] idlePose, walkPose, greetingPose, talkPose;

    private Clip idle, walk, greet, speech;

    /// <summary>
    /// Indices into binds, or -1 when the library has no track for that bone, in which case Pose
    /// applies no aiming to it.
    /// </summary>
    private int head, leftEye, rightEye;

    /// <summary>
    /// Set when the right wrist sits on the negative x side, so Pose mirrors every blended delta
    /// across the body's x axis.
    /// </summary>
    private bool mirrored;

    /// <summary>
    /// clock accumulates clamped dt; walking, talking and greeting are 0 to 1 blend weights;
    /// lastPhase keeps the last non-negative greeting phase for the relax-out.
    /// </summary>
    private float clock, talking, walking, greeting, lastPhase;

    /// <summary>
    /// Smoothed aiming angles in degrees, carried from frame to frame.
    /// </summary>
    private float headYaw, headPitch, eyeYaw, eyePitch;

    private Material paint;

    public Transform Face { get; private set; }

    /// <summary>
    /// On any failure during Build the half-built object is destroyed and the exception rethrown,
    /// so callers never receive a partial character.
    /// </summary>
    public static OpeningKeeperView Create(Transform parent)
    {
        GameObject go = new GameObject("Хагрим — лесничий");
        go.transform.SetParent(parent, false);
        if (parent != null) go.layer = parent.gameObject.layer;
        try
        {
            OpeningKeeperView view = go.AddComponent<OpeningKeeperView>();
            view.Build();
            return view;
        }
        catch
        {
            // Destroy is deferred and only valid in play mode; edit mode needs DestroyImmediate.
            if (Application.isPlaying) Destroy(go);
            else DestroyImmediate(go);
            throw;
        }
    }

    // Hard contract: any missing bundled asset is a release error. Never create
    // an invisible participant that silently breaks the scripted conversation.
    private static T Asset<T>(string name) where T : UnityEngine.Object
    {
        T loaded = Resources.Load<T>(Folder + name);
        if (!loaded)
            throw new InvalidOperationException("Missing Resources/" + Folder + name + " (" +
                                                typeof(T).Name + ")");
        return loaded;
    }

    // Renaming or deleting a required bone is a release-integrity error; never
    // coerce another limb.
    private static Transform Named(Dictionary<string, Transform> bones, string name)
    {
        Transform bone;
        if (!bones.TryGetValue(name, out bone))
            throw new InvalidDataException("Keeper FBX is missing " + name +
                ". Preserve the rig hierarchy; disable Optimize Game Objects.");
        return bone;
    }

    // Estimates the rig pivot, a one-metre up axis and a forward axis from the
    // ankles, skull and eyes when the model carries no reference markers.
    private static void FrameFromSkin(Vector3 ankles, Vector3 skull, Vector3 eyes,
        out Vector3 pivot, out Vector3 up, out Vector3 front)
    {
        Vector3 spinal = skull - ankles;
        Vector3 face = eyes - skull;
        const float K = 0.22917698f;
        up = (spinal * 0.144f - face * 0.011f) / K;
        front = (face * 1.609f - spinal * 0.229f) / K;
        pivot = ankles - 0.155f * up + 0.075f * front;
    }

    private void Build()
    {
        GameObject source = Asset<GameObject>("Keeper");
        GameObject go = Instantiate(source, transform, false);
        // Animators would overwrite the bone transforms that Pose writes each frame.
        foreach (Animator machine in go.GetComponentsInChildren<Animator>(true)) machine.enabled = false;

        Dictionary<string, Transform> bones = new Dictionary<string, Transform>(StringComparer.Ordinal);
        foreach (Transform item in go.GetComponentsInChildren<Transform>(true))
        {
            // Duplicate transform names keep the last one returned by GetComponentsInChildren.
            bones[item.name] = item;
            item.gameObject.layer = gameObject.layer;
        }
        Transform skull = Named(bones, "Skull");
        Transform leftEyeBone = Named(bones, "Eye_L");
        Transform rightEyeBone = Named(bones, "Eye_R");

        // Reference markers, when present, give the pivot, one metre up and one
        // metre forward; otherwise they are estimated from the skeleton.
        Transform origin, reference, forwardReference;
        Vector3 canonicalPivot, oneMetre, forwardMetre;
        if (bones.TryGetValue("RigOrigin", out origin) &&
            bones.TryGetValue("OneMetre", out reference) &&
            bones.TryGetValue("ForwardRef", out forwardReference))
        {
            canonicalPivot = transform.InverseTransformPoint(origin.position);
            oneMetre = transform.InverseTransformPoint(reference.position) - canonicalPivot;
            forwardMetre = transform.InverseTransformPoint(forwardReference.position) - canonicalPivot;
        }
        else
        {
            FrameFromSkin(
                transform.InverseTransformPoint((Named(bones, "Ankle_L").position +
                    Named(bones, "Ankle_R").position) * 0.5f),
                transform.InverseTransformPoint(skull.position),
                transform.InverseTransformPoint((leftEyeBone.position + rightEyeBone.position) * 0.5f),
                out canonicalPivot, out oneMetre, out forwardMetre);
        }
        // A zero-length axis would make LookRotation and the scale division below meaningless.
        if (oneMetre.sqrMagnitude < 1e-9f || forwardMetre.sqrMagnitude < 1e-9f)
            throw new InvalidDataException("Keeper FBX: collapsed reference axes");

        Transform model = go.transform;
        // The pivot is captured in the model's own space before rotation and scale change, so it
        // can be located again afterwards.
        Vector3 localPivot = model.InverseTransformPoint(transform.TransformPoint(canonicalPivot));
        // Rotating by the inverse of the reference frame turns forwardMetre into +z and oneMetre
        // into +y.
        model.localRotation = Quaternion.Inverse(Quaternion.LookRotation(forwardMetre, oneMetre)) *
            model.localRotation;
        // Dividing by the reference length makes that length one unit; a model whose marker sits
        // 100 units up is scaled by 0.01.
        model.localScale /= oneMetre.magnitude;
        // Shifts the model so the captured pivot lands exactly on this transform's origin.
        model.localPosition -= transform.InverseTransformPoint(model.TransformPoint(localPivot));

        // Measured after reorientation, so x is the body's lateral axis.
        mirrored = transform.InverseTransformPoint(Named(bones, "Wrist_R").position).x < 0f;

        Transform face;
        bool hasFace = bones.TryGetValue("Face", out face);
        // Without a Face bone the target sits just below and in front of the eyes' midpoint, the
        // offset scaled by this transform.
        Vector3 gaze = hasFace ? face.position :
            (leftEyeBone.position + rightEyeBone.position) * 0.5f +
            transform.TransformVector(new Vector3(0f, -0.008f, 0.042f));
        GameObject target = new GameObject("Keeper | gaze target");
        Face = target.transform;
        target.layer = gameObject.layer;
        // Parenting to the face or skull makes the target follow head motion; the world position
        // and rotation are then set explicitly.
        Face.SetParent(hasFace ? face : skull, false);
        Face.SetPositionAndRotation(gaze, transform.rotation);
        library = sharedLibrary ?? (sharedLibrary = Library.Read(Asset<TextAsset>("KeeperMotion").bytes));
        idle = library.clips["Idle"];
        walk = library.clips["Walk"];
        greet = library.clips["Greet"];
        speech = library.clips["Speak"];

        // Binds and all pose arrays share the library's name indexing; every library bone must
        // exist in the rig or Named throws.
        binds = new Bind[library.names.Count];
        idlePose = new Sample[binds.Length];
        walkPose = new Sample[binds.Length];
        greetingPose = new Sample[binds.Length];
        talkPose = new Sample[binds.Length];
        for (int i = 0; i < binds.Length; i++)
        {
            string name = library.names[i];
            Transform bone = Named(bones, name);
            // Stored relative to this transform's rotation so that body-space deltas can later be
            // conjugated into the bone's frame.
            Quaternion world = Quaternion.Inverse(transform.rotation) * bone.rotation;
            bool leg = name.StartsWith("Thigh_", StringComparison.Ordinal) ||
                       name.StartsWith("Shin_", StringComparison.Ordinal) ||
                       name.StartsWith("Ankle_", StringComparison.Ordinal);
            bool rightArm = name == "Collar_R" || name == "Arm_R" ||
                            name == "Elbow_R" || name == "Wrist_R";
            binds[i] = new Bind
            {
                joint = bone, position = bone.localPosition, local = bone.localRotation,
                basis = world, inverse = Quaternion.Inverse(world),
                parentFromBody = bone.parent.worldToLocalMatrix * transform.localToWorldMatrix,
                leg = leg, rightArm = rightArm
            };
            // Rest keeps bones untouched by a clip at their bind pose.
            idlePose[i] = walkPose[i] = greetingPose[i] = talkPose[i] = Sample.Rest;
        }
        head = library.names.IndexOf("Skull");
        leftEye = library.names.IndexOf("Eye_L");
        rightEye = library.names.IndexOf("Eye_R");

        // A copy of the pipeline's default material is used when a render pipeline is active,
        // otherwise the bundled shader; either way this component owns the copy and releases it in
        // OnDestroy.
        RenderPipelineAsset pipeline = GraphicsSettings.currentRenderPipeline;
        if (pipeline != null && pipeline.defaultMaterial != null)
            paint = new Material(pipeline.defaultMaterial);
        else
            paint = new Material(Asset<Shader>("KeeperBrush"));
        paint.name = "Hagrim | russet wool, rose silk and espresso hair";
        Texture2D art = Asset<Texture2D>("KeeperPaint");
        // Property presence is probed before assignment so the same code serves
        // the built-in, URP and HDRP property names.
        if (paint.HasProperty("_BaseMap")) paint.SetTexture("_BaseMap", art);
        if (paint.HasProperty("_MainTex")) paint.SetTexture("_MainTex", art);
        if (paint.HasProperty("_BaseColorMap")) paint.SetTexture("_BaseColorMap", art);
        if (paint.HasProperty("_BaseColor")) paint.SetColor("_BaseColor", Color.white);
        if (paint.HasProperty("_Color")) paint.SetColor("_Color", Color.white);
        if (paint.HasProperty("_Smoothness")) paint.SetFloat("_Smoothness", 0.18f);
        if (paint.HasProperty("_Metallic")) paint.SetFloat("_Metallic", 0f);

        SkinnedMeshRenderer[] renderers = go.GetComponentsInChildren<SkinnedMeshRenderer>(true);
        if (renderers.Length == 0)
            throw new InvalidDataException("Keeper FBX has no skinned renderer");
        foreach (SkinnedMeshRenderer skin in renderers)
        {
            skin.sharedMaterial = paint;
            skin.quality = SkinQuality.Bone4;
            skin.shadowCastingMode = ShadowCastingMode.On;
            skin.receiveShadows = true;
            // A fixed body-sized box, eight corners plus a centre point in this transform's space,
            // converted into each skin's root-bone space so culling does not depend on the current
            // pose.
            Matrix4x4 ownSkeleton = ((skin.rootBone != null) ? skin.rootBone : skin.transform).worldToLocalMatrix *
                transform.localToWorldMatrix;
            Bounds over = new Bounds(ownSkeleton.MultiplyPoint3x4(new Vector3(0f, 1.13f, 0f)), Vector3.zero);
            for (int x = -1; x <= 1; x += 2)
                for (int y = 0; y <= 1; y++)
                    for (int z = -1; z <= 1; z += 2)
                        over.Encapsulate(ownSkeleton.MultiplyPoint3x4(
                            new Vector3(0.95f * x, -0.08f + 2.46f * y, 0.75f * z)));
            skin.localBounds = over;
            // With fixed bounds the renderer skips recomputing them while off screen.
            skin.updateWhenOffscreen = false;
        }
    }

    private void OnDestroy()
    {
        // Only the material created in Build is destroyed; the loaded texture and shader are left
        // to Resources.
        if (paint != null)
        {
            if (Application.isPlaying) Destroy(paint);
            else DestroyImmediate(paint);
        }
    }

    /// <summary>
    /// Frame-rate-independent exponential approach; with rate 13 and dt 0.1 the value covers 1 -
    /// e^-1.3, about 73 percent, of the remaining distance.
    /// </summary>
    private static float Follow(float a, float b, float rate, float dt)
    {
        return Mathf.LerpUnclamped(a, b, 1f - Mathf.Exp(-rate * dt));
    }

    /// <summary>
    /// Smoothstep of t between a and b; Ease(0.03, 0.6, 0.315) maps to the midpoint 0.5, then to
    /// 0.5.
    /// </summary>
    private static float Ease(float a, float b, float t)
    {
        t = Mathf.Clamp01((t - a) / (b - a));
        return t * t * (3f - 2f * t);
    }

    /// <summary>
    /// With 9 frames, t 0.5 gives at 4, a 4, f 0; t 1 gives at 8, a clamped to 7, f 1, so the last
    /// frame is reached without indexing past the end.
    /// </summary>
    private static void ReadPose(Clip c, float t, Sample[] into)
    {
        float at = Mathf.Clamp01(t) * (c.frames - 1);
        int a = Mathf.Min((int)at, c.frames - 2);
        float f = at - a;
        for (int i = 0; i < c.tracks.Length; i++)
        {
            Track s = c.tracks[i];
            Sample x = s.samples[a], y = s.samples[a + 1];
            into[s.index] = new Sample
            {
                d = Vector3.LerpUnclamped(x.d, y.d, f),
                q = Quaternion.SlerpUnclamped(x.q, y.q, f)
            };
        }
    }

    /// <summary>
    /// Does nothing until Build has filled binds; Face must exist because the gaze vector starts
    /// from it.
    /// </summary>
    public void Pose(Vector3 lookAtWorld, float greetingPhase, bool speaking,
                     float travelledMetres, float speedMetresPerSec, float dt)
    {
        if (binds == null) return;
        // Clamping dt keeps a long frame from jumping the smoothed weights and angles.
        dt = Mathf.Clamp(dt, 0f, 0.12f);
        clock += dt;
        // Speed is eased into a 0 to 1 walk weight; below 0.03 m/s it contributes nothing, and
        // from 0.6 m/s it is full.
        walking = Follow(walking, Ease(0.03f, 0.6f, Mathf.Abs(speedMetresPerSec)), 13f, dt);
        talking = Follow(talking, speaking ? 1f : 0f, speaking ? 17f : 12f, dt);
        // A negative greetingPhase relaxes from the last held greeting pose
        // rather than replaying the greeting.
        if (greetingPhase >= 0f)
        {
            lastPhase = Mathf.Clamp01(greetingPhase);
            // The greeting snaps fully on; only its fade-out is smoothed.
            greeting = 1f;
        }
        else greeting = Follow(greeting, 0f, 12f, dt);
        ReadPose(idle, Mathf.Repeat(clock / 4.30f, 1f), idlePose);
        // Walk phase follows distance travelled, not time: 0.59 m at a 1.18 m stride is half a
        // cycle, so feet stay in step with ground speed.
        ReadPose(walk, Mathf.Repeat(travelledMetres / Stride, 1f), walkPose);
        // Below this weight the clip is not resampled; the stale pose is multiplied by a near-zero
        // weight anyway.
        if (greeting > 0.0001f) ReadPose(greet, lastPhase, greetingPose);
        if (talking > 0.0001f) ReadPose(speech, Mathf.Repeat(clock / 0.96f, 1f), talkPose);

        // Converted into body space so yaw and pitch are measured against the character's own
        // facing.
        Vector3 toward = transform.InverseTransformVector(lookAtWorld - Face.position);
        float wantedYaw = headYaw, wantedPitch = headPitch;
        if (toward.sqrMagnitude > 1e-5f)
        {
            wantedYaw = Mathf.Clamp(Mathf.Atan2(toward.x, toward.z) * Mathf.Rad2Deg, -56f, 56f);
            // Negated so looking upward gives a negative pitch, matching Quaternion.Euler's
            // rotation about x.
            wantedPitch = Mathf.Clamp(-Mathf.Atan2(toward.y, Mathf.Sqrt(toward.x * toward.x + toward.z * toward.z)) *
                Mathf.Rad2Deg, -24f, 25f);
        }
        // The head turns only about 80 percent of the way; the eyes take the remainder, clamped to
        // ±8 degrees yaw: a 40 degree target settles the head at 32.8 and the eyes at 7.2.
        headYaw = Follow(headYaw, wantedYaw * 0.82f, 4.3f, dt);
        headPitch = Follow(headPitch, wantedPitch * 0.79f, 4f, dt);
        eyeYaw = Follow(eyeYaw, Mathf.Clamp(wantedYaw - headYaw, -8f, 8f), 22f, dt);
        eyePitch = Follow(eyePitch, Mathf.Clamp(wantedPitch - headPitch, -5f, 5f), 20f, dt);

        // Peaks in the middle of the greeting: at phase 0.5 both eases give full release, so the
        // right arm drops the walk swing entirely.
        float release = greeting * Ease(0.15f, 0.44f, lastPhase) * (1f - Ease(0.75f, 1f, lastPhase));
        for (int i = 0; i < binds.Length; i++)
        {
            Bind b = binds[i];
            // Greeting is an arm gesture and wins over the travel swing;
            // locomotion continues through the body and legs.
            float locoArms = walking * (b.rightArm ? (1f - release) : 1f);
            // Legs blend the greeting out as walking rises, so steps are not disturbed.
            float hello = greeting * (b.leg ? (1f - walking) : 1f);
            Vector3 deltaBody = Vector3.LerpUnclamped(idlePose[i].d, walkPose[i].d, locoArms) +
                                greetingPose[i].d * hello + talkPose[i].d * talking;
            Quaternion deltaWorld =
                Quaternion.SlerpUnclamped(idlePose[i].q, walkPose[i].q, locoArms) *
                Quaternion.SlerpUnclamped(Quaternion.identity, greetingPose[i].q, hello) *
                Quaternion.SlerpUnclamped(Quaternion.identity, talkPose[i].q, talking);
            // Negating x of the offset and y and z of the rotation reflects both across the body's
            // x axis.
            if (mirrored)
            {
                deltaBody.x = -deltaBody.x;
                deltaWorld.y = -deltaWorld.y;
                deltaWorld.z = -deltaWorld.z;
            }
            // Aiming is applied in body space on top of the animated rotation, so it adds to
            // rather than replaces the clip.
            if (i == head) deltaWorld = Quaternion.Euler(headPitch, headYaw, 0f) * deltaWorld;
            else if (i == leftEye || i == rightEye) deltaWorld = Quaternion.Euler(eyePitch, eyeYaw, 0f) * deltaWorld;
            // Conjugating by the bind basis turns the body-space rotation into the bone's own
            // frame before applying it to the bind local rotation.
            b.joint.localRotation = b.local * (b.inverse * deltaWorld * b.basis);
            // Body-space offsets are mapped through the bind-time parent matrix, so they act along
            // body axes regardless of the bone's parent orientation.
            b.joint.localPosition = b.position + b.parentFromBody.MultiplyVector(deltaBody);
        }
    }
}
