/*
 * Builds one low-poly short sword mesh and its four materials the first time Mount is called, then
 * attaches a renderer sharing them to each hand it is given. Create assembles the mesh face by
 * face. Face fan-triangulates a polygon into one of four submesh index lists, with winding chosen
 * by a hint normal. Extrude turns a flat XZ outline into a Y-extruded prism through Face. The
 * blade, guard, grip, grooves and pommel are all laid along the hand's Z axis.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

// Короткий меч -- не условный графитовый клин, а цельный кованый силуэт: сведение скоса,
// переходы лёзвия, гарда, витой хвостовик и навершие.
internal static class PresnomortSwordVisual
{
    // Начало клинка и острие вдоль оси Z руки.
    internal const float ContactBase = 0.085f;
    /// <summary>
    /// This is the blade tip; with the pommel bottom at z -0.147, the whole mesh spans 0.747 m, as
    /// in its name.
    /// </summary>
    internal const float ContactTip = 0.6f;
    /// <summary>
    /// Created once and shared by every mounted sword; nothing here destroys them.
    /// </summary>
    private static Mesh model;
    private static Material steel, edge, hilt, grip;

    internal static void Mount(Transform hand)
    {
        if (!model) Create();
        var sword = new GameObject("Короткий серебряный меч");
        sword.transform.SetParent(hand, false);
        // Parented with an identity local pose, so the mesh coordinates are the hand's local
        // coordinates.
        sword.AddComponent<MeshFilter>().sharedMesh = model;
        // Material order matches submesh indices: 0 for the blade flats, 1 for the bright edges, 2
        // for the guard, grooves and pommel, and 3 for the grip.
        sword.AddComponent<MeshRenderer>().sharedMaterials = new[] { steel, edge, hilt, grip };
    }

    private static Material Finish(string name, Color color, float metal, float smooth, Color emissive)
    {
        var material = new Material(Shader.Find("Standard")) { name = name, color = color };
        material.SetFloat("_Metallic", metal);
        material.SetFloat("_Glossiness", smooth);
        // Emission is switched on only for a nonblack emissive colour; the grip passes black and
        // gets none.
        if (emissive.maxColorComponent > 0f)
        {
            material.EnableKeyword("_EMISSION");
            material.SetColor("_EmissionColor", emissive);
        }
        return material;
    }

    private static void Create()
    {
        // Клинок ромбический в сечении; плоскости, светлые грани, гарда и обмотка лежат
        // в отдельных подсетках со своими материалами.
        Vector3[] Ring(float z, float w, float ridge) => new[]
        {
            new Vector3(-w, 0f, z), new Vector3(0f, ridge, z), new Vector3(w, 0f, z), new Vector3(0f, -ridge, z)
        };
        // Outline points are (x, z); Extrude lifts them into the XZ plane.
        Vector2 V(float x, float z) => new(x, z);
        steel = Finish("Серебро · плоскость клинка", new Color(0.58f, 0.64f, 0.7f), 0.67f, 0.55f, new Color(0.035f, 0.043f, 0.051f));
        edge = Finish("Серебро · светлая грань", new Color(0.84f, 0.88f, 0.93f), 0.61f, 0.66f, new Color(0.082f, 0.095f, 0.115f));
        hilt = Finish("Серебро · гарда и навершие", new Color(0.51f, 0.56f, 0.62f), 0.73f, 0.56f, new Color(0.045f, 0.055f, 0.065f));
        grip = Finish("Графитовая кожаная обмотка", new Color(0.13f, 0.138f, 0.151f), 0.12f, 0.29f, Color.black);
        var vertices = new List<Vector3>();
        var tri = new[]
        { new List<int>(), new List<int>(), new List<int>(), new List<int>() };
        void Face(int material, Vector3 normal, Vector3[] vv)
        {
            // Each face appends its own vertices, so no vertex is shared between faces and
            // RecalculateNormals later gives flat shading.
            int s = vertices.Count;
            vertices.AddRange(vv);
            for (int j = 1; j < vv.Length - 1; j++)
            {
                // Triangles fan out from vv[0]; when a triangle's cross product points away from
                // the hint normal, its last two indices are swapped so it faces outward.
                bool flip = Vector3.Dot(Vector3.Cross(vv[j] - vv[0], vv[j + 1] - vv[0]), normal) < 0f;
                tri[material].Add(s); tri[material].Add(s + j + (flip ? 1 : 0)); tri[material].Add(s + j + (flip ? 0 : 1));
            }
        }
        // Экструзия контура по Y; нормали боковых граней — от центра к середине грани.
        void Extrude(Vector2[] outline, float halfDepth, int mat)
        {
            var top = new Vector3[outline.Length]; var bottom = new Vector3[outline.Length];
            for (int j = 0; j < outline.Length; j++)
            { top[j] = new Vector3(outline[j].x, halfDepth, outline[j].y); bottom[j] = new Vector3(outline[j].x, -halfDepth, outline[j].y); }
            Face(mat, Vector3.up, top); Face(mat, Vector3.down, bottom);
            // Side normals point from the outline centroid to each edge midpoint, which faces
            // outward for convex outlines such as these.
            Vector3 c = Vector3.zero; foreach (var p in top) c += p; c /= top.Length;
            for (int j = 0; j < top.Length; j++)
            { int k = (j + 1) % top.Length; Face(mat, (top[j] + top[k]) * 0.5f - c, new[] { top[j], top[k], bottom[k], bottom[j] }); }
        }
        // Лезвие с быстрым скосом у острия.
        var ring = new[] { Ring(ContactBase, 0.031f, 0.011f), Ring(0.18f, 0.035f, 0.012f),
            Ring(0.46f, 0.028f, 0.009f), Ring(0.53f, 0.019f, 0.007f) };
        Vector3 tip = Vector3.forward * ContactTip;
        for (int i = 0; i < 4; i++)
        {
            int j = (i + 1) % 4;
            // The edge midpoint of the base ring, with z dropped, is the outward hint for this
            // whole strip of faces.
            Vector3 drift = (ring[0][i] + ring[0][j]) * 0.5f; drift.z = 0f;
            // Faces 0 and 2 run from left to top and from right to bottom, so the two bright faces
            // sit diagonally opposite each other.
            int mid = (i == 0 || i == 2) ? 1/*свет грани*/ : 0/*сталь*/;
            for (int r = 0; r < ring.Length - 1; r++)
                Face(mid, drift, new[] { ring[r][i], ring[r][j], ring[r + 1][j], ring[r + 1][i] });
            // The last ring at z 0.53 closes to the single tip point at 0.6 with triangles, which
            // gives the quick taper.
            Face(mid, drift, new[] { ring[3][i], ring[3][j], tip });
        }
        // The guard is 0.202 wide across x and runs from z 0.066 to 0.11, enclosing the blade base
        // at 0.085.
        Extrude(new[] { V(-0.101f, 0.096f), V(-0.094f, 0.069f), V(-0.032f, 0.066f), V(0.032f, 0.066f),
            V(0.094f, 0.069f), V(0.101f, 0.096f), V(0.077f, 0.11f), V(-0.077f, 0.11f) }, 0.014f, 2);
        // The grip runs from z -0.11 to 0.069 and is 0.017 half-thick.
        Extrude(new[] { V(-0.020f, -0.11f), V(0.020f, -0.11f), V(0.019f, 0.069f), V(-0.019f, 0.069f) }, 0.017f, 3);
        // Шесть косых желобков: благородная обмотка, а не ручка детской сабли.
        for (int i = 0; i < 6; i++)
        {
            float z = -0.098f + i * 0.026f;
            // Each groove is a slanted band slightly wider and thicker than the grip (0.021 and
            // 0.018 against 0.020 and 0.017), so it stands proud of it; the sixth starts at z
            // 0.032.
            Extrude(new[] { V(-0.021f, z), V(0.021f, z + 0.011f), V(0.021f, z + 0.017f), V(-0.021f, z + 0.006f) }, 0.018f, 2);
        }
        // The pommel runs from z -0.147 to -0.104, below the end of the grip.
        Extrude(new[] { V(-0.029f, -0.122f), V(-0.017f, -0.147f), V(0.017f, -0.147f), V(0.029f, -0.122f),
            V(0.014f, -0.104f), V(-0.014f, -0.104f) }, 0.022f, 2);
        // subMeshCount must be set before SetTriangles addresses submeshes 1 to 3.
        model = new Mesh { name = "Silver short sword · 0.747 m", subMeshCount = 4 };
        model.SetVertices(vertices);
        for (int i = 0; i < 4; i++)
            model.SetTriangles(tri[i], i, false);
        model.RecalculateNormals();
        model.RecalculateBounds();
    }
}
