/*
 * All instances share one set of meshes and materials built from the first standard material
 * passed in. A users count tracks them, so the last Dispose destroys the set and a later
 * constructor builds it again. Create assembles a tub hierarchy from these shared assets and
 * returns a View. The View then moves, shows or hides the pieces from a fill level, cap flag,
 * label flag and lid lift.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

// Production tub: a rounded plastic body with a closed floor, a fill that scales with the
// fill level, a topping surface, a snap lid that can be lifted, and an optional label sleeve.
// Meshes and materials are shared by all instances and freed when the last one is disposed.
internal sealed class ProductionJar013 : IDisposable
{
    /// <summary>
    /// Holds handles to one tub's pieces, all of which belong to the hierarchy built by Create.
    /// </summary>
    internal sealed class View
    {
        internal readonly Transform Root;
        internal float FillLevel { get; private set; }
        internal readonly Transform Mix, Topping, Cap, Label;
        internal readonly MeshRenderer Shell;

        internal View(Transform root, MeshRenderer shell, Transform mix, Transform topping,
            Transform cap, Transform label)
        {
            Root = root; Shell = shell; Mix = mix; Topping = topping; Cap = cap; Label = label;
        }

        internal void State(float fill, bool cap, bool labelled = false, float lift = 0f)
        {
            FillLevel = Mathf.Clamp01(fill);
            // Fill maps to a height of at most 0.077: fill 0.5 gives top 0.0385, so the mix is
            // scaled to that height from y 0.02 and the topping sits at 0.0585.
            float top = FillLevel * 0.077f;
            // Below a height of 0.003, which is a fill under about 0.039, both mix and topping are
            // hidden and keep their last scale and position.
            Show(Mix, top > 0.003f); Show(Topping, top > 0.003f);
            if (top > 0.003f)
            {
                Mix.localScale = new(1f, top, 1f);
                Topping.localPosition = new(0f, 0.02f + top, 0f);
            }
            // The lid rests at 0.116 and lift raises it from there; the position is set even when
            // the lid is hidden.
            Cap.localPosition = new(0f, 0.116f + lift, 0f);
            Show(Cap, cap);
            SetLabelled(labelled);
        }

        // Only views created with a label sleeve can show one.
        internal void SetLabelled(bool labelled)
        {
            if (Label) Show(Label, labelled);
        }
    }

    /// <summary>
    /// Meshes come from ProductionJar013Spec packets, and materials are copies of the standard
    /// material with their own colour and glossiness.
    /// </summary>
    private sealed class Assets
    {
        internal readonly Mesh Body, Floor, Lid, Fill, Label;
        internal readonly Material Plastic, LidPlastic, Amber, Honey, Paper;

        internal Assets(Material standard)
        {
            Body = Mesh("Rounded rectangular 200 g tub", ProductionJar013Spec.Body());
            Floor = Mesh("Closed tub floor", ProductionJar013Spec.Floor());
            Lid = Mesh("Rounded snap lid", ProductionJar013Spec.Lid());
            Fill = Mesh("Broad shallow portion", ProductionJar013Spec.Fill());
            Label = Mesh("Production label sleeve", ProductionJar013Spec.Label());
            Plastic = Pigment(standard, "Warm white tub plastic", new(0.75f, 0.83f, 0.80f), 0.33f);
            LidPlastic = Pigment(standard, "Lighter snap lid", new(0.59f, 0.69f, 0.66f), 0.36f);
            Amber = Pigment(standard, "Amber batch", new(0.66f, 0.36f, 0.095f), 0.63f);
            Honey = Pigment(standard, "Amber meniscus", new(0.83f, 0.48f, 0.145f), 0.67f);
            Paper = Pigment(standard, "Ochre marking paper", new(0.62f, 0.35f, 0.10f), 0.16f);
        }

        private static Mesh Mesh(string name, ProductionJar013Spec.Packet packet)
        {
            var v = new Vector3[packet.Vertices.Length];
            for (int i = 0; i < v.Length; i++)
            {
                (float x, float y, float z) = packet.Vertices[i];
                v[i] = new(x, y, z);
            }
            // Object-initializer order sets vertices before triangles, and Unity checks triangle
            // indices against the vertex count.
            var mesh = new Mesh { name = name, vertices = v, triangles = packet.Triangles };
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        private static Material Pigment(Material standard, string name, Color color,
            float smooth)
        {
            var material = new Material(standard) { name = name, color = color };
            material.SetFloat("_Glossiness", smooth);
            return material;
        }

        internal void Dispose()
        {
            // Skips anything already destroyed elsewhere.
            foreach (UnityEngine.Object o in new UnityEngine.Object[]
                { Body, Floor, Lid, Fill, Label, Plastic, LidPlastic, Amber, Honey, Paper })
                if (o) UnityEngine.Object.Destroy(o);
        }
    }

    private static Assets shared;
    /// <summary>
    /// Counts the live, undisposed ProductionJar013 instances using shared.
    /// </summary>
    private static int users;
    private bool disposed;

    internal ProductionJar013(Material standard)
    {
        // Unity's null check also rejects a destroyed material.
        if (!standard) throw new ArgumentNullException(nameof(standard));
        // Only the first instance's material is used; later instances count as users, but their
        // material is ignored while shared exists.
        shared ??= new(standard);
        users++;
    }

    internal View Create(Transform parent, string name, bool withLabel = true)
    {
        if (disposed) throw new ObjectDisposedException(nameof(ProductionJar013));
        Transform root = Node(parent, name, Vector3.zero);
        Assets a = shared;
        MeshRenderer shell = Piece(root, "Jar shell", a.Body, a.Plastic, Vector3.zero, Vector3.one);
        Piece(root, "Interior floor", a.Floor, a.Plastic, Vector3.zero, Vector3.one);
        // The mix starts at y 0.02 with zero height until State gives it one; neither the mix nor
        // the topping casts shadows.
        Transform mix = Piece(root, "Filling mix", a.Fill, a.Amber, new(0f, 0.020f, 0f),
            new(1f, 0f, 1f), false).transform;
        Transform topping = Piece(root, "Topping", a.Fill, a.Honey, Vector3.zero,
            new(1f, 0.002f, 1f), false).transform;
        Transform cap = Piece(root, "Snap lid", a.Lid, a.LidPlastic, Vector3.zero, Vector3.one).transform;
        Transform label = withLabel ? Piece(root, "Identification sleeve", a.Label, a.Paper,
            Vector3.zero, Vector3.one).transform : null;
        var view = new View(root, shell, mix, topping, cap, label);
        // Every new tub starts empty, with its lid hidden and unlabelled.
        view.State(0f, false);
        return view;
    }

    private static Transform Node(Transform parent, string name, Vector3 p)
    {
        var t = new GameObject(name).transform;
        t.SetParent(parent, false); t.localPosition = p; return t;
    }

    private static void Show(Transform t, bool on)
    {
        // Toggles only on a real change, avoiding redundant SetActive calls.
        if (t.gameObject.activeSelf != on) t.gameObject.SetActive(on);
    }

    private static MeshRenderer Piece(Transform parent, string name, Mesh mesh, Material mat,
        Vector3 at, Vector3 scale, bool shadow = true)
    {
        Transform t = Node(parent, name, at);
        t.localScale = scale;
        t.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
        var r = t.gameObject.AddComponent<MeshRenderer>();
        r.sharedMaterial = mat;
        r.shadowCastingMode = shadow ? ShadowCastingMode.On : ShadowCastingMode.Off;
        r.receiveShadows = true;
        return r;
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        // The last user destroys the assets and clears shared so the next constructor rebuilds
        // them; the disposed flag keeps one instance from decrementing twice.
        if (--users == 0) { shared.Dispose(); shared = null; }
    }
}
