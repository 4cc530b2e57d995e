/*
 * Builds procedural cast-iron instrument props, a pedestal knife-switch lever and a turning router
 * column, out of generated meshes, and hands back a Control that moves the handle and lights the
 * lamp. Lever and Router stack small helpers into a GameObject tree. Part gives every piece a
 * MeshFilter and MeshRenderer, using a mesh that Geometry caches per Shape, one of two shared
 * materials and its own property block for color. The meshes and materials live in static fields
 * and are filled on first use, so all props share them. After building, the caller drives SetPower
 * or SetDirection, and the lens is repainted only when its on/off state changes.
 */
using UnityEngine;
using System.Collections.Generic;

/// <summary>Поворотные ручки и индикатор на Верстаке.</summary>
internal static class WorkshopControls014
{
    /// <summary>Подвижная часть и индикатор одного прибора.</summary>
    internal sealed class Control
    {
        /// <summary>
        /// Transform that SetPower and SetDirection rotate; each call sets its whole local
        /// rotation, so only one axis is ever non-zero.
        /// </summary>
        internal readonly Transform Handle;
        private readonly Renderer lens;
        /// <summary>
        /// One block is reused for the lens; Clear drops earlier values so only the two colors
        /// below are written.
        /// </summary>
        private readonly MaterialPropertyBlock paint = new MaterialPropertyBlock();
        /// <summary>
        /// -1 means nothing has been painted yet, so the first SetPilot call always paints,
        /// whichever value it gets; after that it holds 0 (off) or 1 (on).
        /// </summary>
        private int last = -1;

        internal Control(Transform handle, Renderer lens)
        {
            Handle = handle;
            this.lens = lens;
        }

        internal void SetPilot(bool on)
        {
            int state = on ? 1 : 0;
            // Skipping an unchanged state lets callers invoke this every frame without rewriting
            // the renderer's block.
            if (last == state)
            {
                return;
            }

            last = state;
            paint.Clear();
            paint.SetColor("_Color", on ? new Color(0.60f, 0.80f, 0.37f) : new Color(0.22f, 0.33f, 0.35f));
            paint.SetColor("_EmissionColor", on
                ? new Color(0.40f, 0.69f, 0.16f)
                : new Color(0.032f, 0.07f, 0.09f));
            // This replaces the block Part set on the lens, including its white _Color.
            lens.SetPropertyBlock(paint);
        }

        internal void SetPower(bool on, float pitch)
        {
            // Pitch is in degrees about local X; any earlier yaw on the handle is dropped.
            Handle.localRotation = Quaternion.Euler(pitch, 0f, 0f);
            SetPilot(on);
        }

        internal void SetDirection(float yaw, bool routed)
        {
            // Yaw is in degrees about local Y; any pitch on the handle is dropped.
            Handle.localRotation = Quaternion.Euler(0f, yaw, 0f);
            SetPilot(routed);
        }
    }

    /// <summary>Рубильник на колонне: литая коробка, рукоять и индикатор.</summary>
    internal static Control Lever(Transform parent, string name, Vector3 anchor, float pivotHeight,
        float throwLength, float faceYaw = 0f, bool atPivot = false)
    {
        // If atPivot is false the root sits at floor level and the box is pivotHeight above it; if
        // true the root is the pivot itself and an extra floor node goes pivotHeight down.
        // Example: pivotHeight 1.2 with atPivot true puts the floor node at y = -1.2 and the box
        // at the root origin.
        Transform root = Node(parent, name, anchor);
        Transform floor = atPivot ? Node(root, "Отметка пола", Vector3.down * pivotHeight) : root;
        Vector3 pivot = atPivot ? Vector3.zero : Vector3.up * pivotHeight;
        // The pedestal is built on the floor node, so its column top reaches pivotHeight in either
        // layout.
        Pedestal(floor, pivotHeight, 0.43f, 0.43f);

        Transform box = Node(root, "Литая коробка рубильника", pivot);
        Part(box, "Корпус", Shape.Case, new Vector3(0f, -0.096f, 0f), new Vector3(0.44f, 0.239f, 0.422f), Iron);
        Part(box, "Латунный стык крышки", Shape.Case, new Vector3(0f, -0.023f, 0f), new Vector3(0.447f, 0.033f, 0.427f), Bronze);
        Part(box, "Крышка", Shape.Case, new Vector3(0f, -0.006f, 0f), new Vector3(0.422f, 0.066f, 0.403f), Enamel);
        Part(box, "Колодец хода рукояти", Shape.Case, new Vector3(0f, 0.026f, 0f), new Vector3(0.128f, 0.021f, 0.317f), Shadow);
        // Each side value (-1 and +1) gives a bearing, an axle end, two screws and one stop; the
        // -1 side gets a block stop and the +1 side a ring stop.
        foreach (int side in new int[] { -1, 1 })
        {
            Part(box, "Подшипник цапфы", Shape.Case, new Vector3(side * 0.105f, 0.031f, 0f),
                new Vector3(0.08f, 0.092f, 0.141f), Iron);
            Across(box, "Торец оси", new Vector3(side * 0.15f, 0.026f, 0f), 0.074f, 0.024f, Brass);
            foreach (int end in new int[] { -1, 1 })
            {
                Screw(box, new Vector3(side * 0.158f, 0.029f, end * 0.140f));
            }

            Part(box, side < 0 ? "Рабочий упор" : "Холодный упор",
                side < 0 ? Shape.Case : Shape.Ring,
                new Vector3(0f, 0.034f, side * 0.166f),
                new Vector3(side < 0 ? 0.018f : 0.041f, 0.009f, 0.041f), Ivory);
        }
        // The lever is a child of root, not of the box, at the same pivot, so turning it swings
        // the rod and grip while the box stays still. The rod is centered at half of throwLength,
        // so it runs from the pivot up to the grip at throwLength.
        Transform lever = Node(root, "Рукоять", pivot);
        Part(lever, "Кованая тяга", Shape.Case, new Vector3(0f, throwLength * 0.5f, 0f),
            new Vector3(0.065f, throwLength, 0.060f), Brass);
        Across(lever, "Стальная сердцевина хватки", Vector3.up * throwLength,
            0.096f, 0.283f, Steel);
        Across(lever, "Бакелитовая поперечная хватка", Vector3.up * throwLength,
            0.106f, 0.226f, Grip);
        // Rings sit at x = ±0.121 on the grip, and each side gets three ridges at 0.027, 0.054 and
        // 0.081.
        foreach (int tip in new int[] { -1, 1 })
        {
            Across(lever, "Латунное кольцо хватки", new Vector3(tip * 0.121f, throwLength, 0f),
                0.108f, 0.026f, Brass);
            for (int ridge = 1; ridge <= 3; ridge++)
            {
                Across(lever, "Рифление бакелита", new Vector3(tip * ridge * 0.027f, throwLength, 0f),
                    0.110f, 0.007f, Grip);
            }
        }

        Transform panel = Node(box, "Лицевая панель", Vector3.zero);
        // Turning the panel by faceYaw lets the badge and lamp sit on any side of the box.
        panel.localRotation = Quaternion.Euler(0f, faceYaw, 0f);
        float yaw = faceYaw * Mathf.Deg2Rad;
        float across = Mathf.Abs(Mathf.Sin(yaw));
        float away = Mathf.Abs(Mathf.Cos(yaw));
        // face is the distance from the box center to its surface along the rotated front. At yaw
        // 0: sin = 0, so the first term is 0.218/0.001 = 218, and cos = 1 gives 0.209; result
        // 0.209. At 90° the result is 0.218. At 45° the terms are about 0.308 and 0.296, so the
        // 0.252 cap applies. Max(..., 0.001) prevents division by zero.
        float face = Mathf.Min(0.218f / Mathf.Max(across, 0.001f), 0.209f / Mathf.Max(away, 0.001f),
            0.252f);
        // |sin·cos| passes 0.1 once the yaw is about 6° off an axis. At such diagonal yaws the
        // lamp stays centered and no badge is made. Near the axes the lamp moves to x = -0.098 to
        // leave room for the badge at +0.071.
        float medal = Mathf.Abs(across * away) > 0.1f ? 0f : -0.098f;
        if (medal < 0f)
        {
            // The badge sits 3 mm in front of the face and the lamp 10 mm, so neither sinks into
            // the lid.
            Badge(panel, new Vector3(0.071f, -0.090f, -face - 0.003f));
        }

        Control result = new Control(lever,
            Pilot(panel, new Vector3(medal, -0.074f, -face - 0.010f), 19f, 0.117f));
        // Paints the lens in the off colors at once and moves last from -1 to 0.
        result.SetPilot(false);
        return result;
    }

    /// <summary>Поворотная колонка маршрутизатора.</summary>
    internal static Control Router(Transform parent, string name, Vector3 at, float coldYaw, float routedYaw)
    {
        // The root is at the top of the drum. The pedestal node sits 1.340 below, the same as its
        // height, so the column flange ends just under the drum.
        Transform root = Node(parent, name, at);
        Pedestal(Node(root, "Станина маршрутизатора", Vector3.down * 1.340f), 1.340f, 0.39f, 0.38f);

        Part(root, "Чугунный барабан", Shape.Round, new Vector3(0f, -0.055f, 0f),
            new Vector3(0.591f, 0.204f, 0.591f), Iron);
        Part(root, "Латунное кольцо", Shape.Round, new Vector3(0f, 0.018f, 0f),
            new Vector3(0.603f, 0.042f, 0.603f), Brass);
        Part(root, "Шкала направления", Shape.Round, new Vector3(0f, 0.041f, 0f),
            new Vector3(0.556f, 0.026f, 0.556f), Enamel);
        // Four screws at 45°, 135°, 225° and 315°, each on its own rotated node, 0.210 out from
        // the center.
        for (int i = 0; i < 4; i++)
        {
            Transform dial = Node(root, "Крепление шкалы", Vector3.zero);
            dial.localRotation = Quaternion.Euler(0f, 45f + i * 90f, 0f);
            Screw(dial, new Vector3(0f, 0.053f, 0.210f));
        }
        // The two marks show the pointer's end positions at coldYaw and routedYaw.
        Detent(root, coldYaw, Ivory);
        Detent(root, routedYaw, Ivory);

        // nose becomes the Control handle; SetDirection turns it about Y and carries the arrow and
        // knob with it.
        Transform nose = Node(root, "Ход стрелки", Vector3.up * 0.074f);
        Part(nose, "Литая стрелка", Shape.Arrow, new Vector3(0f, 0.003f, 0f),
            new Vector3(0.245f, 0.057f, 0.445f), Bronze);
        Part(nose, "Шлифованная плоскость стрелки", Shape.Arrow, new Vector3(0f, 0.033f, 0f),
            new Vector3(0.216f, 0.014f, 0.408f), Brass);
        Part(nose, "Рифлёная поворотная ручка", Shape.Round, new Vector3(0f, 0.052f, -0.096f),
            new Vector3(0.092f, 0.084f, 0.092f), Grip);
        Part(nose, "Торец поворотной ручки", Shape.Round, new Vector3(0f, 0.095f, -0.096f),
            new Vector3(0.075f, 0.013f, 0.075f), Brass);

        // The lamp hangs on root, not nose, so it stays still while the pointer turns.
        Control result = new Control(nose,
            Pilot(root, new Vector3(0f, -0.072f, -0.293f), 26f, 0.110f));
        result.SetDirection(coldYaw, false);
        return result;
    }

    private static readonly Color Iron = new Color(0.14f, 0.19f, 0.19f);
    private static readonly Color Enamel = new Color(0.24f, 0.37f, 0.33f);
    private static readonly Color Shadow = new Color(0.075f, 0.097f, 0.093f);
    private static readonly Color Brass = new Color(0.67f, 0.48f, 0.24f);
    private static readonly Color Bronze = new Color(0.39f, 0.28f, 0.159f);
    private static readonly Color Steel = new Color(0.49f, 0.55f, 0.52f);
    private static readonly Color Grip = new Color(0.27f, 0.117f, 0.084f);
    private static readonly Color Ivory = new Color(0.86f, 0.77f, 0.54f);
    /// <summary>
    /// Shared materials, loaded lazily by Part and left null until first needed.
    /// </summary>
    private static Material metal;
    private static Material glass;

    /// <summary>
    /// Builds a column from y = 0 up to height. The shaft runs from 0.148 to height - 0.152, and
    /// the flange covers height - 0.224 to height - 0.148. Example: height 1.340 gives a shaft 1.04
    /// long. height must be above 0.3 for the shaft length to be positive.
    /// </summary>
    private static void Pedestal(Transform root, float height, float width, float depth)
    {
        Part(root, "Башмак станины", Shape.Case, new Vector3(0f, 0.060f, 0f),
            new Vector3(width, 0.12f, depth), Iron);
        Part(root, "Пятка колонны", Shape.Case, new Vector3(0f, 0.131f, 0f),
            new Vector3(0.263f, 0.069f, 0.239f), Bronze);

        float shaftTop = height - 0.300f;
        Part(root, "Профиль колонны", Shape.Case, new Vector3(0f, 0.148f + shaftTop * 0.5f, 0f),
            new Vector3(0.205f, shaftTop, 0.199f), Enamel);
        Part(root, "Фланец колонны", Shape.Case, new Vector3(0f, height - 0.186f, 0f),
            new Vector3(0.264f, 0.076f, 0.238f), Iron);
        foreach (int x in new int[] { -1, 1 })
        {
            foreach (int z in new int[] { -1, 1 })
            {
                // The four foot screws scale with width and depth: 34% and 33% of each from the
                // center.
                Screw(root, new Vector3(x * width * 0.34f, 0.119f, z * depth * 0.33f));
            }
        }
    }

    private static void Badge(Transform parent, Vector3 at)
    {
        Transform root = Node(parent, "Заводская табличка", at);
        // -90° about X turns local up toward -Z, so the plate faces out of the front panel.
        root.localRotation = Quaternion.Euler(-90f, 0f, 0f);
        Part(root, "Латунная плашка", Shape.Case, Vector3.up * 0.009f, new Vector3(0.140f, 0.020f, 0.089f), Bronze);
        Part(root, "Чёрная эмаль", Shape.Case, Vector3.up * 0.019f, new Vector3(0.117f, 0.008f, 0.066f), Shadow);
        Part(root, "Клеймо • ноль", Shape.Ring, new Vector3(0.025f, 0.024f, 0f), new Vector3(0.027f, 0.006f, 0.034f), Ivory);
        Part(root, "Клеймо • единица", Shape.Case, new Vector3(-0.024f, 0.024f, 0f), new Vector3(0.009f, 0.006f, 0.033f), Ivory);
    }

    /// <summary>
    /// The mark sits 0.25 out along the rotated Z, on the dial ring, at the given yaw.
    /// </summary>
    private static void Detent(Transform root, float yaw, Color ink)
    {
        Transform mark = Node(root, "Метка фиксированного положения", Vector3.zero);
        mark.localRotation = Quaternion.Euler(0f, yaw, 0f);
        Part(mark, "Эмалевая риска", Shape.Case, new Vector3(0f, 0.055f, 0.25f),
            new Vector3(0.024f, 0.011f, 0.039f), ink);
    }

    /// <summary>
    /// A tilt of 0 turns the lamp's up axis toward -Z (the front), and each degree of tilt leans it
    /// upward; tilt 19 gives -71° about X. Only the diffuser renderer is returned, and Control
    /// recolors it.
    /// </summary>
    private static Renderer Pilot(Transform parent, Vector3 at, float tilt, float diameter)
    {
        Transform pilot = Node(parent, "Индикатор • латунь и опаловое стекло", at);
        pilot.localRotation = Quaternion.Euler(tilt - 90f, 0f, 0f);
        Part(pilot, "Корпус индикатора", Shape.Round, Vector3.zero,
            new Vector3(diameter, 0.041f, diameter), Bronze);
        Part(pilot, "Ободок индикатора", Shape.Round, Vector3.up * 0.021f,
            new Vector3(diameter * 0.88f, 0.022f, diameter * 0.88f), Brass);
        Part(pilot, "Кромка уплотнителя", Shape.Round, Vector3.up * 0.034f,
            new Vector3(diameter * 0.73f, 0.010f, diameter * 0.73f), Shadow);
        return Part(pilot, "Опаловый рассеиватель", Shape.Round, Vector3.up * 0.041f,
            new Vector3(diameter * 0.62f, 0.019f, diameter * 0.62f), Color.white, true);
    }

    private static void Across(Transform parent, string name, Vector3 at, float diameter, float width, Color color)
    {
        // Turning the Round mesh 90° about Z lays its axis along X, so width becomes length across
        // X and diameter holds in Y and Z.
        Part(parent, name, Shape.Round, at, new Vector3(diameter, width, diameter), color).transform
            .localRotation = Quaternion.Euler(0f, 0f, 90f);
    }

    /// <summary>Видимый шестигранный винт: стальная головка и бронзовая шайба.</summary>
    private static void Screw(Transform parent, Vector3 at)
    {
        Part(parent, "Стальная шайба", Shape.Round, at + Vector3.up * 0.006f,
            new Vector3(0.057f, 0.012f, 0.057f), Bronze);
        Part(parent, "Шестигранная головка", Shape.Hex, at + Vector3.up * 0.016f,
            new Vector3(0.036f, 0.020f, 0.036f), Steel);
    }

    private static Transform Node(Transform parent, string name, Vector3 at)
    {
        Transform result = new GameObject(name).transform;
        // worldPositionStays false keeps at and the later scale local to the parent.
        result.SetParent(parent, false);
        result.localPosition = at;
        return result;
    }

    /// <summary>
    /// size is the local scale of a unit mesh, since Geometry keeps each shape inside -0.5..0.5 on
    /// every axis.
    /// </summary>
    private static Renderer Part(Transform parent, string name, Shape form, Vector3 at,
        Vector3 size, Color color, bool lamp = false)
    {
        Transform result = Node(parent, name, at);
        result.localScale = size;
        result.gameObject.AddComponent<MeshFilter>().sharedMesh = Geometry(form);
        MeshRenderer paint = result.gameObject.AddComponent<MeshRenderer>();
        // Unity's overloaded bool test treats a missing or destroyed material as false, so the
        // load runs again only then.
        if (!metal)
        {
            metal = Resources.Load<Material>("Opening/Tone_Standard");
        }
        if (lamp && !glass)
        {
            glass = Resources.Load<Material>("Opening/FillingLit07");
        }

        // All non-lamp parts share one material and all lamps share another; color comes only from
        // the block, so no material copies are made.
        paint.sharedMaterial = lamp ? glass : metal;
        MaterialPropertyBlock finish = new MaterialPropertyBlock();
        finish.SetColor("_Color", color);
        if (lamp)
        {
            // Lamp lenses neither cast nor receive shadows.
            paint.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            paint.receiveShadows = false;
        }
        else
        {
            // The match is on color value, so any part given Enamel, Grip or Ivory, or a color
            // equal to one of them, comes out non-metallic.
            finish.SetFloat("_Metallic", color == Enamel || color == Grip || color == Ivory ? 0f : 0.32f);
            finish.SetFloat("_Glossiness", color == Grip ? 0.24f : 0.31f);
        }

        paint.SetPropertyBlock(finish);
        return paint;
    }

    private enum Shape
    {
        Case,
        Round,
        Hex,
        Ring,
        Arrow
    }

    /// <summary>
    /// One slot per Shape value, indexed by its int value and filled on first request.
    /// </summary>
    private static readonly Mesh[] meshes = new Mesh[5];
    private static Mesh Geometry(Shape form)
    {
        int key = (int)form;
        if (meshes[key]) return meshes[key];
        // Outline of the cross-section in the XZ plane, inside the unit square centered on the
        // origin.
        Vector2[] outline;
        if (form == Shape.Case)
        {
            // Case is a square with corners cut at 0.39, so each chamfer is 0.11 on a side.
            outline = new Vector2[] {
                new Vector2(-0.39f, -0.50f), new Vector2(0.39f, -0.50f), new Vector2(0.50f, -0.39f),
                new Vector2(0.50f, 0.39f), new Vector2(0.39f, 0.50f), new Vector2(-0.39f, 0.50f),
                new Vector2(-0.50f, 0.39f), new Vector2(-0.50f, -0.39f) };
        }
        else if (form == Shape.Arrow)
        {
            outline = new Vector2[] {
                new Vector2(-0.18f, -0.50f), new Vector2(0.18f, -0.50f), new Vector2(0.18f, -0.085f),
                new Vector2(0.50f, -0.085f), new Vector2(0f, 0.50f), new Vector2(-0.50f, -0.085f),
                new Vector2(-0.18f, -0.085f) };
        }
        else
        {
            // Round uses 20 sides, Hex 6, and the remaining Ring case 16.
            int sides = form == Shape.Round ? 20 : form == Shape.Hex ? 6 : 16;
            outline = new Vector2[sides];
            for (int i = 0; i < outline.Length; i++)
            {
                float angle = i * 2f * Mathf.PI / outline.Length;
                outline[i] = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * 0.5f;
            }
        }

        bool ring = form == Shape.Ring;
        var v = new List<Vector3>();
        var indices = new List<int>();
        Vector3 Point(int i, float y, float inset)
        {
            // inset shrinks the outline toward the center: 0.88 for bevel edges and caps, 0.54 for
            // the ring's hole.
            Vector2 p = outline[i] * inset;
            return new Vector3(p.x, y, p.y);
        }

        // Every triangle gets its own three vertices, so RecalculateNormals gives flat, faceted
        // shading.
        void Face(Vector3 a, Vector3 b, Vector3 c)
        {
            int o = v.Count;
            v.Add(a);
            v.Add(b);
            v.Add(c);
            indices.Add(o);
            indices.Add(o + 1);
            indices.Add(o + 2);
        }

        void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d)
        {
            Face(a, b, c);
            Face(a, c, d);
        }

        void Side(int from, int to, float y0, float s0, float y1, float s1)
        {
            Quad(Point(from, y0, s0), Point(from, y1, s1), Point(to, y1, s1), Point(to, y0, s0));
        }

        // Each outline edge gets three bands: a lower bevel from y = -0.5 at 0.88 scale to -0.34
        // at full size, a wall up to 0.34, and an upper bevel to 0.5 at 0.88.
        for (int i = 0; i < outline.Length; i++)
        {
            int next = (i + 1) % outline.Length;
            Side(i, next, -0.5f, 0.88f, -0.34f, 1.0f);
            Side(i, next, -0.34f, 1.0f, 0.34f, 1.0f);
            Side(i, next, 0.34f, 1.0f, 0.5f, 0.88f);

            if (ring)
            {
                // For the ring, the reversed edge order makes the inner wall face inward, and the
                // two quads close the bottom and top between scale 0.88 and 0.54.
                Side(next, i, -0.5f, 0.54f, 0.5f, 0.54f);
                Quad(Point(i, -0.5f, 0.88f), Point(next, -0.5f, 0.88f), Point(next, -0.5f, 0.54f),
                    Point(i, -0.5f, 0.54f));
                Quad(Point(next, 0.5f, 0.88f), Point(i, 0.5f, 0.88f), Point(i, 0.5f, 0.54f), Point(next, 0.5f, 0.54f));
            }
            else
            {
                // Solid shapes close each end with a fan from the axis to the bevel rim; the
                // vertex order is reversed between bottom and top so both face outward.
                Face(new Vector3(0f, -0.5f, 0f), Point(i, -0.5f, 0.88f), Point(next, -0.5f, 0.88f));
                Face(new Vector3(0f, 0.5f, 0f), Point(next, 0.5f, 0.88f), Point(i, 0.5f, 0.88f));
            }
        }

        Mesh mesh = new Mesh
        {
            name = "Controls014 • " + form
        };
        mesh.SetVertices(v);
        mesh.SetTriangles(indices, 0);
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        // The mesh is cached before it is returned, so later calls for this Shape skip the build.
        return meshes[key] = mesh;
    }
}
