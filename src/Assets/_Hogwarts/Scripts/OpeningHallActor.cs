/*
 * Builds one hall character as a procedural skeleton and skinned mesh and animates it every frame.
 * The constructor takes rest joint positions, hard-coded for the "albus" mark and read from the
 * rig file otherwise, and creates one transform per joint in parent-before-child order. It then
 * concatenates the mesh parts into one mesh whose two-bone weights come from vertex colour alpha.
 * Pose turns body, head and eyes toward the player, scaled by distance and by whether this actor
 * is speaking, and layers sampled lean, sway, nod, reach, speech and blink values onto the bones.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>Live skeletal Dumbledore, Ron and Hermione in the actual independent hall.</summary>
internal sealed class OpeningHallActor
{
    private readonly string id;
    private readonly bool director;
    private readonly float baseYaw;
    private readonly Vector3 basePosition;
    private readonly Transform root;
    private Transform body, chest, head, neck, eyes, mouth;
    private Transform upperR, foreR, handR, upperL, foreL, handL;
    /// <summary>
    /// ids, bones and inverseRest are parallel: a joint's index in ids is its bone slot and
    /// bindpose index, and the root is slot 0.
    /// </summary>
    private readonly Dictionary<string, int> ids = new Dictionary<string, int>(StringComparer.Ordinal);
    private readonly List<Transform> bones = new List<Transform>(16);
    private readonly List<Matrix4x4> inverseRest = new List<Matrix4x4>(16);
    /// <summary>
    /// Rest positions of joints in actor space, keyed by joint name; Add turns them into
    /// parent-relative offsets.
    /// </summary>
    private readonly Dictionary<string, Vector3> points = new Dictionary<string, Vector3>(StringComparer.Ordinal);
    /// <summary>
    /// clock drives idle motion, talk eases between 0 and 1 as speech starts and stops, phrase is
    /// time since the current speech began, and yaw, look and pitch are damped body turn, eye turn
    /// and head tilt in degrees.
    /// </summary>
    private float clock, talk, phrase, yaw, look, pitch;
    private bool wasSpeaking;
    public Transform Face { get; private set; }
    /// <summary>
    /// Throws KeyNotFoundException for a joint never added, such as "staff" on an actor other than
    /// "albus".
    /// </summary>
    public Transform Bone(string name) { return bones[ids[name]]; }

    public OpeningHallActor(OpeningHallView hall, Transform parent, OpeningHallView.Mark mark, OpeningHallView.Rig file, Material pigment)
    {
        id = mark.name;
        // The "albus" mark selects the hard-coded skeleton, the larger collider and the tighter
        // turning limits in Pose.
        director = id == "albus";
        basePosition = OpeningHallView.V(mark.p);
        baseYaw = mark.yaw;
        root = OpeningHallView.Node(parent, director ? "Альбус Дымблдор • approved master" :
            id == "ron" ? "Рон Дымсли" : "Герми Кальянджер", basePosition);
        // Pose later rewrites this rotation as base yaw plus the damped turn.
        root.localRotation = Quaternion.Euler(0f, baseYaw, 0f);
        Vector3 eye;
        if (director)
        {
            // Actor-space rest joints; the character faces -z, so the mouth and hands sit at
            // negative z.
            Set("root", 0f, 0f, 0f);
            Set("body", 0f, .94f, .020f);
            Set("chest", 0f, 1.300f, .009f);
            Set("neck", 0f, 1.550f, .007f);
            Set("head", 0f, 1.665f, -.002f);
            Set("mouth", 0f, 1.726f, -.094f);
            Set("upperR", -.214f, 1.555f, .010f);
            Set("foreR", -.307f, 1.166f, .034f);
            Set("handR", -.124f, 1.088f, -.173f);
            Set("upperL", .214f, 1.555f, .010f);
            Set("foreL", .314f, 1.170f, .013f);
            Set("handL", .327f, 1.121f, -.161f);
            Set("staff", .407f, 1.139f, -.209f);
            eye = new Vector3(0f, 1.812f, -.095f);
        }
        else
        {
            // Dictionary.Add throws on duplicate joint names, and every joint added below must be
            // present in the file or the lookup throws.
            foreach (OpeningHallView.RigPoint p in file.bones) points.Add(p.name, OpeningHallView.V(p.p));
            eye = OpeningHallView.V(file.eye);
        }
        // Uses the indexer, so an "eyes" entry from the rig file is replaced rather than
        // duplicated.
        points["eyes"] = eye;
        // Each parent must exist before its child, because Add finds the parent through Bone.
        Add("root", null);
        body = Add("body", "root");
        chest = Add("chest", "body");
        neck = Add("neck", "chest");
        head = Add("head", "neck");
        mouth = Add("mouth", "head");
        eyes = Add("eyes", "head");
        upperR = Add("upperR", "chest"); foreR = Add("foreR", "upperR"); handR = Add("handR", "foreR");
        upperL = Add("upperL", "chest"); foreL = Add("foreL", "upperL"); handL = Add("handL", "foreL");
        if (director) Add("staff", "handL");
        // The Face node sits at the eye point under the head and is turned 180 degrees so its
        // forward points along the head's -z, out of the face.
        Face = OpeningHallView.Node(head, "Face • eye line / outward", eye - points["head"]);
        Face.localRotation = Quaternion.Euler(0f, 180f, 0f);
        Bind(hall, OpeningHallView.ReadMesh(director ? "Director" : id == "ron" ? "Ron" : "Hermi"), pigment);
        CapsuleCollider c = root.gameObject.AddComponent<CapsuleCollider>();
        c.radius = director ? .235f : .200f;
        c.height = director ? 1.960f : 1.620f;
        // Centering at half height puts the capsule's bottom on the root.
        c.center = new Vector3(0f, c.height * .5f, 0f);
        // Different start times keep the three actors' idle beats out of step.
        clock = id == "albus" ? .28f : id == "ron" ? .89f : 1.18f;
    }

    private void Set(string name, float x, float y, float z) { points.Add(name, new Vector3(x, y, z)); }

    private Transform Add(string name, string parent)
    {
        // Local offset is joint point minus parent point, so with no rotations each bone lands on
        // its actor-space rest point.
        Transform transform = OpeningHallView.Node(parent == null ? root : Bone(parent), name,
            points[name] - (parent == null ? Vector3.zero : points[parent]));
        ids.Add(name, bones.Count);
        bones.Add(transform);
        // Rest bones carry no rotation, so the inverse bind pose is only a translation back to the
        // origin.
        inverseRest.Add(Matrix4x4.Translate(-points[name]));
        return transform;
    }

    /// <summary>
    /// Maps a mesh part to the two bones it blends between; unlisted parts use the bone of the same
    /// name, and a bone missing from the skeleton throws.
    /// </summary>
    private void Assignment(string part, out int primary, out int secondary)
    {
        string one, two;
        switch (part)
        {
            case "body": one = "body"; two = "chest"; break;
            case "upperR": case "foreR": one = "upperR"; two = "foreR"; break;
            case "upperL": case "foreL": one = "upperL"; two = "foreL"; break;
            case "feet": one = two = "root"; break;
            case "fringe": case "curls": case "freckles": one = two = "head"; break;
            case "book": case "pie": one = two = "handL"; break;
            default: one = two = part; break;
        }
        if (!ids.TryGetValue(one, out primary) || !ids.TryGetValue(two, out secondary))
            throw new InvalidOperationException("Unmapped Great Hall skin segment " + part);
    }

    private void Bind(OpeningHallView hall, OpeningHallArchive.Part[] data, Material mat)
    {
        // First pass sizes the combined arrays.
        int count = 0, triangles = 0;
        foreach (OpeningHallArchive.Part p in data)
        {
            count += p.pos.Length;
            triangles += p.tri.Length;
        }
        Vector3[] positions = new Vector3[count];
        Vector3[] normals = new Vector3[count];
        Color32[] colors = new Color32[count];
        Vector2[] uvs = new Vector2[count];
        BoneWeight[] weights = new BoneWeight[count];
        int[] triangle = new int[triangles];
        int vertex = 0, index = 0;
        foreach (OpeningHallArchive.Part part in data)
        {
            int first, second;
            Assignment(part.name, out first, out second);
            Array.Copy(part.pos, 0, positions, vertex, part.pos.Length);
            Array.Copy(part.norm, 0, normals, vertex, part.pos.Length);
            Array.Copy(part.wash, 0, uvs, vertex, part.pos.Length);
            for (int p = 0; p < part.pos.Length; p++)
            {
                Color32 c = part.ink[p];
                // Alpha above 127 is real alpha and binds wholly to the first bone; 127 or less is
                // a blend toward the second bone and is cleared to 0. For a one-bone part the
                // blend stays 0.
                float blend = first == second || c.a > 127 ? 0f : c.a / 127f; c.a = c.a > 127 ? c.a : (byte)0;
                colors[vertex + p] = c;
                // The heavier bone goes in slot 0: alpha 64 gives blend 0.504, so the second bone
                // takes 0.504 in slot 0 and the first 0.496.
                weights[vertex + p] = blend > .5f ? new BoneWeight { boneIndex0 = second, weight0 = blend, boneIndex1 = first, weight1 = 1f - blend }
                    : new BoneWeight { boneIndex0 = first, weight0 = 1f - blend, boneIndex1 = second, weight1 = blend };
            }
            // Part triangle indices are local, so they are shifted by the count of vertices
            // already placed.
            for (int t = 0; t < part.tri.Length; t++) triangle[index + t] = vertex + part.tri[t];
            vertex += part.pos.Length;
            index += part.tri.Length;
        }
        Mesh mesh = hall.Own(new Mesh { name = id + " • game skin" });
        // 16-bit indices cannot address more vertices, so larger meshes switch to 32-bit.
        if (count > 65534) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
        // The wash coordinates go into the second UV channel.
        mesh.vertices = positions; mesh.normals = normals; mesh.colors32 = colors; mesh.uv2 = uvs; mesh.triangles = triangle;
        mesh.boneWeights = weights; mesh.bindposes = inverseRest.ToArray(); mesh.RecalculateBounds();
        SkinnedMeshRenderer r = root.gameObject.AddComponent<SkinnedMeshRenderer>();
        r.bones = bones.ToArray(); r.rootBone = bones[0]; r.sharedMesh = mesh; r.sharedMaterial = mat;
        // Two-bone skinning matches the two weights written per vertex; with off-screen updates
        // disabled, the fixed local bounds below decide culling.
        r.quality = SkinQuality.Bone2; r.updateWhenOffscreen = false;
        r.localBounds = new Bounds(new Vector3(0, director ? 1.15f : .93f, -.04f), new Vector3(2.02f, director ? 2.62f : 2.11f, 1.65f));
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; r.receiveShadows = false;
        r.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
        r.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
    }

    public void Pose(string speaker, Vector3 player, float dt)
    {
        // A zero or negative step, such as paused time, leaves the pose untouched.
        if (dt <= 0f) return;
        bool speaking = string.Equals(id, speaker, StringComparison.Ordinal);
        // phrase restarts when speech begins and keeps counting while talk fades out above 0.01.
        clock += dt; if (speaking && !wasSpeaking) phrase = 0f;
        if (speaking || talk > .01f) phrase += dt;
        wasSpeaking = speaking;
        talk = OpeningHallMotion.Damp(talk, speaking ? 1f : 0f, speaking ? 6.5f : 4.5f, dt);
        Vector3 to = player - basePosition;
        float distance = Mathf.Sqrt(to.x * to.x + to.z * to.z);
        // Attention is full while speaking; otherwise it rises from 0 at 7.5 units to 1 at 3.9
        // units, so 5.7 units gives 0.5.
        float care = speaking ? 1f : Mathf.Clamp01((7.5f - distance) / 3.6f);
        // Heading to the player relative to base yaw, using -x and -z because the front is -z;
        // under 0.16 units the direction is ill-defined and counts as straight ahead.
        float wanted = distance > .16f ? Mathf.DeltaAngle(baseYaw, Mathf.Atan2(-to.x, -to.z) * Mathf.Rad2Deg) : 0f;
        float limit = director ? 44f : 83f;
        // The body takes part of the turn and the eyes the rest: a player 90 degrees off gives a
        // non-director body turn of 60.3 and an eye target of 29.7, within the 34 degree limit.
        float turn = Mathf.Clamp(wanted * (director ? .57f : .67f), -limit, limit) * care;
        yaw = OpeningHallMotion.Damp(yaw, turn, director ? 2.1f : 3f, dt);
        float eyeLimit = director ? 22f : 34f;
        look = OpeningHallMotion.Damp(look, Mathf.Clamp(wanted - yaw, -eyeLimit, eyeLimit) * care, director ? 3.9f : 5.8f, dt);
        float eyeHeight = player.y + 1.54f - (basePosition.y + points["eyes"].y);
        // Horizontal distance is floored at 0.85 so a close player does not tip the head steeply;
        // pitch is held between -9 and 7 degrees.
        pitch = OpeningHallMotion.Damp(pitch, Mathf.Clamp(Mathf.Atan2(eyeHeight, Mathf.Max(.85f, distance)) * Mathf.Rad2Deg, -9f, 7f) * care, 3.1f, dt);
        OpeningHallMotion.Beat b = OpeningHallMotion.Sample(id, clock, talk, phrase);

        root.localRotation = Quaternion.Euler(0f, baseYaw + yaw, 0f);
        body.localRotation = Quaternion.Euler(-b.lean * .37f, 0f, b.sway * .41f);
        // look is spread over chest, neck and head as 0.15, 0.25 and 0.6, which sum to the whole
        // eye angle.
        chest.localRotation = Quaternion.Euler(-b.lean * .62f, look * .15f, b.sway * .58f - talk * .7f);
        neck.localRotation = Quaternion.Euler(pitch * .31f + b.nod * .35f, look * .25f, 0f);
        head.localRotation = Quaternion.Euler(pitch * .64f + b.nod * .65f, look * .6f, b.sway * .67f);
        float r = b.reach;
        upperR.localRotation = Quaternion.Euler(r * (director ? .68f : .9f), -b.open * .33f, -b.open * (director ? .77f : .8f));
        foreR.localRotation = Quaternion.Euler(r * (director ? 1.03f : .83f), -b.open * .39f, b.open * (director ? .08f : .24f));
        handR.localRotation = Quaternion.Euler(r * .16f, b.open * .57f, Mathf.Sin(phrase * 2f) * talk * 4f);
        // Strength of the left-arm talking gesture: 0.26 for the director, 0.6 for "hermi", full
        // for others.
        float freedom = director ? .26f : id == "hermi" ? .6f : 1f;
        upperL.localRotation = Quaternion.Euler(-b.sway * .76f + talk * freedom * 2f, 0f, b.sway * .62f);
        foreL.localRotation = Quaternion.Euler((b.lean + talk * 2.6f) * freedom, 0f, -talk * .8f * freedom);
        handL.localRotation = Quaternion.Euler(0f, b.sway * .56f, 0f);
        // The mouth opens by stretching vertically and dropping slightly with the speech value.
        mouth.localScale = new Vector3(1f, 1f + b.speech * .46f, 1f);
        mouth.localPosition = points["mouth"] - points["head"] + Vector3.down * (b.speech * (director ? .0025f : .0038f));
        // A blink flattens the eyes to as little as 10% of their height.
        eyes.localScale = new Vector3(1f, 1f - b.blink * .9f, 1f);
    }
}
