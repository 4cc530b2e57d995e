/*
 * Draws the faceless figure as one procedural mesh with four submeshes and keeps each copy on a
 * gameplay anchor. Set builds the mesh and four materials once per scene and shares them between
 * all copies. Add makes a view object per anchor, attaches this component with the anchor and
 * renderer, and hands dissolvable figures to PresnomortShadeDissolve. Each LateUpdate copies the
 * anchor's pose and shows the body only while the anchor exists and is active in the hierarchy.
 */
using System.Collections.Generic;
using UnityEngine;

// Живой силуэт Безвкусника: одна сетка из четырёх частей (плащ, пустота под капюшоном, глаза, кости)
// на шейдере Shade06. Силуэт лежит рядом со своим игровым якорем, идёт за ним и виден, пока якорь активен.
internal sealed class FacultyShade06 : MonoBehaviour
{
    private Transform anchor;
    private MeshRenderer body;

    /// <summary>
    /// This hide holds only until the next LateUpdate, which sets the renderer again from the
    /// anchor's state.
    /// </summary>
    internal void HideImmediately()
    {
        body.enabled = false;
    }

    private void LateUpdate()
    {
        // A destroyed anchor tests false, so the figure hides and stays at its last pose.
        bool live = anchor && anchor.gameObject.activeInHierarchy;
        if (live) transform.SetPositionAndRotation(anchor.position, anchor.rotation);
        body.enabled = live;
    }

    // Набор силуэтов одной сцены: общая сетка и четыре материала на всех.
    internal sealed class Set
    {
        private readonly Mesh mesh;
        /// <summary>
        /// Material order matches the submesh index: 0 cloak, 1 void, 2 eyes, 3 bone.
        /// </summary>
        private readonly Material[] finishes;

        internal Set(Transform root)
        {
            Shader shader = Resources.Load<Shader>("Opening/Shade06/Shade06");
            finishes = new[]
            {
                new Material(shader) { name = "Cloak", color = new Color(0.16f, 0.15f, 0.14f) },
                new Material(shader) { name = "Void", color = Color.black },
                new Material(shader) { name = "ShadeEye", color = new Color(0.93f, 0.86f, 0.55f) },
                new Material(shader) { name = "Bone", color = new Color(0.78f, 0.74f, 0.64f) },
            };
            mesh = Build();
        }

        internal void Add(Transform anchor, Transform parent, int index, bool dissolvable)
        {
            var view = new GameObject("Силуэт Безвкусника • " + (index + 1));
            view.transform.SetParent(parent, false);
            view.transform.SetPositionAndRotation(anchor.position, anchor.rotation);
            view.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = view.AddComponent<MeshRenderer>();
            renderer.sharedMaterials = finishes;
            // The renderer starts in the anchor's state, so the first frame is right before any
            // LateUpdate runs.
            renderer.enabled = anchor.gameObject.activeInHierarchy;
            var shade = view.AddComponent<FacultyShade06>();
            shade.anchor = anchor;
            shade.body = renderer;
            if (dissolvable) PresnomortShadeDissolve.Bind(anchor, shade, new Renderer[] { renderer });
        }

        // Якорь — середина фигуры; лицо смотрит вдоль +Z якоря.
        private static Mesh Build()
        {
            var v = new List<Vector3>();
            var parts = new[] { new List<int>(), new List<int>(), new List<int>(), new List<int>() };
            // Плащ: кольца от рваного подола до макушки капюшона.
            float[] h = { -0.62f, -0.2f, 0.18f, 0.36f, 0.55f, 0.64f }, r = { 0.36f, 0.3f, 0.24f, 0.2f, 0.14f, 0.02f };
            const int sides = 10;
            for (int ring = 0; ring < h.Length; ring++)
                for (int side = 0; side < sides; side++)
                {
                    float a = side * 2f * Mathf.PI / sides;
                    // Odd sides of the bottom ring are raised by 0.07, which makes the zigzag hem.
                    v.Add(new Vector3(Mathf.Sin(a) * r[ring], h[ring] + (ring == 0 && side % 2 == 1 ? 0.07f : 0f), Mathf.Cos(a) * r[ring]));
                    if (ring == 0) continue;
                    // lower and upper are neighbouring vertices on the previous ring, and adding
                    // sides reaches the same columns on this ring; the modulo closes the seam.
                    // Example: ring 1, side 9 gives lower 9 and upper 0, so the triangles are
                    // 9,0,10 and 9,10,19.
                    int lower = (ring - 1) * sides + side, upper = (ring - 1) * sides + (side + 1) % sides;
                    parts[0].AddRange(new[] { lower, upper, upper + sides, lower, upper + sides, lower + sides });
                }
            // Adds a centre vertex and n rim vertices on an ellipse in the plane at depth z, then
            // fans triangles from the centre into the given submesh.
            void Fan(int part, float x, float y, float z, float rx, float ry, int n)
            {
                int c = v.Count;
                v.Add(new Vector3(x, y, z));
                for (int i = 0; i < n; i++)
                {
                    float a = i * 2f * Mathf.PI / n;
                    v.Add(new Vector3(x + Mathf.Sin(a) * rx, y + Mathf.Cos(a) * ry, z));
                    parts[part].AddRange(new[] { c, c + 1 + i, c + 1 + (i + 1) % n });
                }
            }
            // The dark oval sits just in front of the hood; the loop then mirrors two eyes and two
            // bones with s = -1 and +1.
            Fan(1, 0f, 0.42f, 0.165f, 0.1f, 0.12f, 10);
            for (int s = -1; s <= 1; s += 2)
            {
                Fan(2, s * 0.045f, 0.44f, 0.175f, 0.02f, 0.012f, 4);
                Fan(3, s * 0.23f, -0.06f, 0.17f, 0.045f, 0.07f, 5);
            }
            var m = new Mesh { name = "Shade06 • cloak, void, eyes, bone", subMeshCount = 4 };
            m.SetVertices(v);
            // Bounds are left out here because RecalculateBounds runs once all the triangles are
            // set.
            for (int i = 0; i < 4; i++) m.SetTriangles(parts[i], i, false);
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }
    }
}
