/*
 * Builds the hall figures from a JSON plan in Resources. Create adds this component on a new child
 * at the hall's origin. Build reads the plan and makes one actor per mark with its rig and a
 * shared tempera material. It also places the director spot from the "albus" mark and the exit
 * from the plan's exit entry. Pose converts the hero's position into the rig's local space and
 * passes it to every actor. Assets passed through Own are destroyed with this component.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>The director's rig in the hall: Albus, Ron and Hermi placed from the hall plan, the dais spot and the exit.</summary>
[DisallowMultipleComponent]
public sealed class OpeningHallView : MonoBehaviour
{
    [Serializable] public sealed class Mark { public string name; public float[] p; public float yaw; }
    [Serializable] public sealed class RigPoint { public string name; public float[] p; }
    [Serializable] public sealed class Rig { public string name; public RigPoint[] bones; public float[] eye; }
    [Serializable] private sealed class Plan { public Mark[] marks; public Mark exit; public Rig[] rigs; }

    private const string Art = "Opening/Hall/";
    private readonly List<UnityEngine.Object> owned = new List<UnityEngine.Object>();
    /// <summary>
    /// Keyed by mark name: a repeated name makes Build throw, and the face properties below throw
    /// when their id is absent.
    /// </summary>
    private readonly Dictionary<string, OpeningHallActor> cast = new Dictionary<string, OpeningHallActor>(StringComparer.Ordinal);
    private Plan plan;
    private Material pigment;

    public Transform DirectorFace => cast["albus"].Face;
    public Transform RonFace => cast["ron"].Face;
    public Transform HermiFace => cast["hermi"].Face;
    public Transform DirectorSpot { get; private set; }
    public Transform Exit { get; private set; }

    /// <summary>Adds the rig under the hall model, at the hall's origin, and builds the figures.</summary>
    public static OpeningHallView Create(Transform hall)
    {
        OpeningHallView view = Node(hall, "Director rig", Vector3.zero).gameObject.AddComponent<OpeningHallView>();
        view.Build();
        return view;
    }

    private void Build()
    {
        plan = JsonUtility.FromJson<Plan>(Load<TextAsset>("Layout").text);
        pigment = Own(new Material(Shader.Find("Opening/Hall/Tempera")) { name = "Hall figures • tempera" });
        foreach (Mark mark in plan.marks)
        {
            cast.Add(mark.name, new OpeningHallActor(this, transform, mark, RigOf(mark.name), pigment));
            if (mark.name != "albus") continue;
            DirectorSpot = Node(transform, "Director spot", V(mark.p));
            // The spot is turned 180 degrees from the mark's yaw.
            DirectorSpot.localRotation = Quaternion.Euler(0f, mark.yaw + 180f, 0f);
        }
        Exit = Node(transform, "Exit", V(plan.exit.p));
        Exit.localRotation = Quaternion.Euler(0f, plan.exit.yaw, 0f);
    }

    internal OpeningHallActor CreateWorkshopStudent(Transform parent, string id, Vector3 feet, float yaw)
    {
        // Mark positions are local to their parent, so the world feet position is converted first.
        // The actor is not put in cast, so Pose here does not move it.
        Vector3 p = parent.InverseTransformPoint(feet);
        return new OpeningHallActor(this, parent, new Mark { name = id, p = new[] { p.x, p.y, p.z }, yaw = yaw }, RigOf(id), pigment);
    }

    /// <summary>Poses the hall figures toward the hero (world position); <paramref name="who"/> is the speaker.</summary>
    public void Pose(string who, Vector3 heroPos, float dt)
    {
        // Actors receive the hero in the same local space as their marks.
        Vector3 local = transform.InverseTransformPoint(heroPos);
        foreach (OpeningHallActor actor in cast.Values) actor.Pose(who, local, dt);
    }

    public T Own<T>(T asset) where T : UnityEngine.Object { owned.Add(asset); return asset; }
    public static Vector3 V(float[] p) { return new Vector3(p[0], p[1], p[2]); }

    public static Transform Node(Transform parent, string name, Vector3 local)
    {
        Transform t = new GameObject(name).transform;
        t.SetParent(parent, false);
        t.localPosition = local;
        return t;
    }

    internal static OpeningHallArchive.Part[] ReadMesh(string name) { return OpeningHallArchive.Decode(Load<TextAsset>(name).bytes); }

    /// <summary>
    /// Null when the plan has no rig with this name.
    /// </summary>
    private Rig RigOf(string id) { return Array.Find(plan.rigs, r => r.name == id); }

    private static T Load<T>(string name) where T : UnityEngine.Object
    {
        T asset = Resources.Load<T>(Art + name);
        // Throws with the full Resources path instead of returning null.
        if (!asset) throw new InvalidOperationException("Missing Resources/" + Art + name);
        return asset;
    }

    /// <summary>
    /// The Unity bool test skips assets that were already destroyed elsewhere.
    /// </summary>
    private void OnDestroy() { foreach (UnityEngine.Object asset in owned) if (asset) Destroy(asset); }
}
