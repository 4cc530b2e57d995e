/*
 * Builds and animates a loading-dock boss encounter out of code-made objects: a troll boss
 * swinging a pallet as a club, spell and cargo pallets, a truck with box colliders, a two-leaf
 * dock gate with a lever, three glowing ring markers and an optional cameo figure. The constructor
 * parents everything under one Root through Node and the primitive helpers. All parts share one
 * loaded material and one emissive copy, and each part gets its colour from a reused
 * MaterialPropertyBlock. The caller drives BossPose each frame while the boss stands, and Fall
 * once it goes down; Fall snapshots the pose on its first call, and the next BossPose undoes that.
 * Dispose destroys the emissive copy, the cameo's meshes and materials, and Root.
 */
using UnityEngine;
using UnityEngine.Rendering;

internal sealed class OpeningDispatch106Art {
    private static readonly Color Ink = new Color(.102f, .135f, .140f);
    private static readonly Color Iron = new Color(.212f, .250f, .245f);
    private static readonly Color Brass = new Color(.69f, .49f, .24f);
    private static readonly Color Gold = new Color(.99f, .72f, .28f);
    private static readonly Color Wood = new Color(.40f, .25f, .132f);
    private static readonly Color Stave = new Color(.56f, .38f, .227f);
    private static readonly Color Linen = new Color(.76f, .689f, .54f);
    private static readonly Color Petrol = new Color(.23f, .405f, .367f);
    private static readonly Color Glass = new Color(.34f, .51f, .49f);
    private static readonly Color Ruby = new Color(.9f, .275f, .147f);
    private static readonly Color Spell = new Color(.67f, .42f, 1f);
    private static readonly Color Azure = new Color(.36f, .81f, .99f);
    /// <summary>
    /// End points for Fall. Fall then shifts the body vertically onto the floor, so the y given
    /// here is only a starting value for the body.
    /// </summary>
    private static readonly Vector3 CorpseAt = OpeningDispatch106.At(104.65f, 0f, 108.02f);
    private static readonly Vector3 DroppedClubAt = OpeningDispatch106.At(103.40f, 0f, 108.65f);
    private static readonly Quaternion CorpseRotation = Quaternion.Euler(-91f, -90f, -10f);
    /// <summary>
    /// Passed with StepRise to every LowestWorldY call, so the leg and body floor probes use the
    /// same step area.
    /// </summary>
    private static readonly Rect ShippingStep = Rect.MinMaxRect(102.25f, 100.30f, 109.75f, 105.20f);
    /// <summary>
    /// BossPose resets the legs to these hips every frame before adding a world-space lift, so the
    /// lift never builds up from frame to frame.
    /// </summary>
    private static readonly Vector3 LeftHip = new Vector3(-.30f, 1.28f, -.04f);
    private static readonly Vector3 RightHip = new Vector3(.30f, 1.28f, -.04f);
    // Поза трупа: плечи, голова, руки, ноги; левый бок лежит к грузовику, левая рука и нога прижаты.
    private static readonly Quaternion[] LimbRest = {
        Quaternion.identity, Quaternion.Euler(-10f, 35f, 0f), Quaternion.Euler(-6f, 0f, 10f),
        Quaternion.Euler(-10f, 0f, 70f), Quaternion.Euler(-8f, 0f, 2f), Quaternion.Euler(-6f, 0f, 36f) };
    internal readonly Transform Root, Boss, Truck;
    private readonly Transform visual, club, trunk, head, armR, armL, legR, legL;
    /// <summary>
    /// Filled from spells[i] and loads[i] for i = 0..2, so both constructor arrays need at least
    /// three entries.
    /// </summary>
    internal readonly Transform[] SpellPallets = new Transform[3], Cargo = new Transform[3];
    private readonly Transform[] wheels = new Transform[4];
    private readonly Transform gate, gateL, gateR, danger, lift, shield;
    private readonly WorkshopControls014.Control loadingLever;
    private readonly Material standard, glow;
    private readonly Troll013Geometry bodyGeo;
    private readonly Renderer[] clubRenderers;
    /// <summary>
    /// Snapshot taken by Fall in the order trunk, head, armL, armR, legL, legR, which is the same
    /// order as LimbRest.
    /// </summary>
    private readonly Quaternion[] limbFrom = new Quaternion[6];
    private Vector3 fallFrom, clubFrom, fallRest, clubRest;
    private Quaternion fallRotation, clubRotation, fallFacing;
    /// <summary>
    /// True from the first Fall call until the next BossPose restores the standing setup.
    /// </summary>
    private bool falling;
    private const float StepRise = .07f;
    private readonly BoxCollider dockBlocker;
    internal readonly SphereCollider Receiver;
    /// <summary>
    /// The capacity of seven matches the seven TruckSolid calls in BuildTruck.
    /// </summary>
    private readonly System.Collections.Generic.List<BoxCollider> truckSolids = new System.Collections.Generic.List<BoxCollider>(7);
    private readonly System.Collections.Generic.List<Transform> closedLids = new System.Collections.Generic.List<Transform>(2);
    private readonly System.Collections.Generic.List<GameObject> openEyes = new System.Collections.Generic.List<GameObject>(8);
    private readonly MaterialPropertyBlock block = new MaterialPropertyBlock();
    private Transform sasha;
    /// <summary>
    /// Root is created at the world origin and reparented with worldPositionStays, so the positions
    /// given to its children act as world coordinates as long as the parent stays put.
    /// </summary>
    internal OpeningDispatch106Art(Transform parent, Vector3 boss, Vector3 gateAt, Vector3 leverAt, Vector3[] spells, Vector3[] loads) {
        standard = Resources.Load<Material>("Opening/Tone_Standard");
        // Emissive copy owned by this instance and destroyed in Dispose. The loaded standard
        // material is shared and is left alone.
        glow = new Material(standard);
        glow.name = "Отгрузка • магическое свечение";
        glow.EnableKeyword("_EMISSION");
        Root = Node(null, "Отгрузка • Паллетник и первая партия", Vector3.zero);
        Root.SetParent(parent, true);
        Boss = Node(Root, "Тролль Паллетник", boss);
        visual = Node(Boss, "Модель Паллетника", Vector3.zero);
        trunk = Node(visual, "Плечи", Vector3.up * 1.72f);
        head = Node(trunk, "Голова", new Vector3(0, 1.38f, .28f));
        armL = Node(trunk, "Левая рука", new Vector3(-.49f, .93f, 0));
        armR = Node(trunk, "Правая рука", new Vector3(.49f, .93f, 0));
        legL = Node(visual, "Левая нога", LeftHip);
        legR = Node(visual, "Правая нога", RightHip);
        // legL and legR sit at positions 5 and 6 of this list, the same numbers BossPose passes to
        // LowestWorldY for the left and right legs, so keep this order.
        bodyGeo = Troll013Geometry.Mount("Opening/Troll013/Troll013", visual, new[] { visual, trunk, head, armL, armR, legL, legR }, standard, true);
        // Enumerating a Transform visits only its direct children. Upper eyelids go to closedLids
        // and eye parts go to openEyes for the blinking-out in Fall.
        foreach (Transform part in head) {
            if (part.name.StartsWith("upper eyelid", System.StringComparison.Ordinal)) closedLids.Add(part);
            else if (part.name.StartsWith("large eye ivory", System.StringComparison.Ordinal) || part.name.StartsWith("iris green", System.StringComparison.Ordinal) || part.name.StartsWith("dark pupil", System.StringComparison.Ordinal) || part.name.StartsWith("eye glint", System.StringComparison.Ordinal)) openEyes.Add(part.gameObject);
        }
        // BossPose repeats this local pose exactly when it reattaches the club after a fall.
        club = Node(armR, "Паллета вместо дубины", new Vector3(.53f, -1.59f, .43f));
        club.localRotation = Quaternion.Euler(90f, 0f, -11f);
        Pallet(club, .84f, .78f, false);
        clubRenderers = club.GetComponentsInChildren<Renderer>(true);
        // A trigger sphere on Boss, 1.8 up with radius .83, exposed for hit detection.
        Receiver = Boss.gameObject.AddComponent<SphereCollider>();
        Receiver.center = Vector3.up * 1.8f;
        Receiver.radius = .83f;
        Receiver.isTrigger = true;
        for (int i = 0; i < 3; i++) {
            SpellPallets[i] = Node(Root, "Боевая паллета · Левиоса " + (i + 1), spells[i]);
            Pallet(SpellPallets[i], 1.15f, .94f, true, Spell);
            Cargo[i] = Node(Root, "Грузовая паллета · место " + (i + 1), loads[i]);
            Pallet(Cargo[i], .9f, .8f, true, Petrol);
        }
        Truck = Node(Root, "Грузовик • Первая партия", Vector3.zero);
        BuildTruck();
        gate = Node(Root, "Створки отгрузочной рампы", gateAt);
        gateL = Leaf(gate, "Левая створка");
        gateR = Leaf(gate, "Правая створка");
        foreach (int side in new[] { -1, 1 }) Box(gate, "Рельс створки", new Vector3(side * 2.28f, 2.50f, 0), new Vector3(1.77f, .1f, .2f), Iron);
        // A solid wall across the gate. SetDock turns it off once the gate is almost fully open.
        dockBlocker = gate.gameObject.AddComponent<BoxCollider>();
        dockBlocker.center = Vector3.up * 1.24f;
        dockBlocker.size = new Vector3(2.84f, 2.48f, .18f);
        loadingLever = WorkshopControls014.Lever(Root, "Рычаг отгрузочной рампы", leverAt, .9f, .4f, 0, false);
        danger = Ring(Root, "Зона удара Паллетника", Ruby, 32, .1f);
        lift = Ring(Root, "Тень поднятой паллеты", Spell, 28, .083f);
        shield = Ring(Root, "Щит Гарри", Azure, 30, .076f);
        // All three rings start hidden, and callers show them on demand.
        ShowDanger(false);
        ShowLift(false);
        ShowShield(false);
    }
    private void BuildTruck() {
        foreach (int side in new[] { -1, 1 })
            for (int axle = 0; axle < 2; axle++) {
                // The left side fills slots 0 and 1 and the right side fills slots 2 and 3. Axle 0
                // is the rear one (z -1.02). For example, side 1 with axle 1 gives slot 3, the
                // front right wheel.
                int wheel = side == 1 ? 2 : 0;
                wheels[axle + wheel] = Node(Truck, axle == 0 ? "Заднее сдвоенное колесо" : "Переднее колесо", new Vector3(side * .83f, .34f, axle == 0 ? -1.02f : 1.02f));
            }
        Troll013Geometry.Mount("Opening/Gazelle014/Gazelle014", Truck, new[] { Truck, wheels[0], wheels[1], wheels[2], wheels[3] }, standard, false);
        TruckSolid("Кузов и задний борт", new Vector3(0, .84f, -.53f), new Vector3(2.04f, 1.24f, 2.9f));
        TruckSolid("Кабина", new Vector3(0, 1.24f, 1.35f), new Vector3(1.7f, 2.02f, .86f));
        TruckSolid("Капот и бампер", new Vector3(0, .76f, 1.98f), new Vector3(1.8f, 1.06f, .54f));
        TruckSolid("Задние колёса", new Vector3(0, .35f, -1.02f), new Vector3(2.24f, .68f, .65f));
        TruckSolid("Передние колёса", new Vector3(0, .34f, 1.02f), new Vector3(1.9f, .64f, .65f));
        TruckSolid("Левое зеркало", new Vector3(-.96f, 1.79f, 1.50f), new Vector3(.30f, .28f, .22f));
        TruckSolid("Правое зеркало", new Vector3(.96f, 1.79f, 1.50f), new Vector3(.30f, .28f, .22f));
    }
    /// <summary>
    /// Each box sits on its own child at the truck origin, so centre is in truck space.
    /// ClipTruckCamera picks these colliders out by their parent being Truck.
    /// </summary>
    private void TruckSolid(string name, Vector3 centre, Vector3 size) {
        var part = Node(Truck, "ГАЗель • " + name, Vector3.zero).gameObject.AddComponent<BoxCollider>();
        part.center = centre;
        part.size = size;
        truckSolids.Add(part);
    }
    /// <summary>
    /// Tests whether the truck solids, placed at the given pose, overlap the hero's collider at its
    /// current position. When the hero is more than 4 units from that pose (sqrMagnitude over 16),
    /// the pose counts as fitting without a test. Penetrations of .005 or less are tolerated.
    /// </summary>
    internal bool TruckFits(Vector3 position, Quaternion rotation, OpeningMotor hero) {
        if ((hero.Pos - position).sqrMagnitude > 16f) return true;
        foreach (var wall in truckSolids) {
            if (Physics.ComputePenetration(wall, position, rotation, hero.Control, hero.Pos, hero.Root.rotation, out var dir, out var dist) && dist > .005f) return false;
        }
        return true;
    }
    internal void ClipTruckCamera(Camera camera, Vector3 feet) {
        // Runs only while the truck is active and the camera is within 7 units of it.
        if (!Truck.gameObject.activeInHierarchy || (camera.transform.position - Truck.position).sqrMagnitude > 49f) return;
        Vector3 eye = feet + Vector3.up * 1.52f, delta = camera.transform.position - eye;
        // A near-zero offset would make the normalisation below divide by almost nothing.
        float wanted = delta.magnitude; if (wanted < .03f) return;
        Vector3 back = delta / wanted;
        float allowed = wanted;
        // Sphere cast of radius .18 from eye height toward the camera, ignoring triggers and
        // keeping only colliders directly under Truck. Example: with the camera 3 units back and a
        // hit at 1.2, allowed becomes 1.165, never less than .02.
        foreach (var hit in Physics.SphereCastAll(eye, .18f, back, wanted, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
            if (hit.collider.transform.parent == Truck) allowed = Mathf.Min(allowed, Mathf.Max(.02f, hit.distance - .035f));
        if (allowed < wanted) camera.transform.position = eye + back * allowed;
    }
    private Transform Leaf(Transform t, string name) {
        Transform gateLeaf = Node(t, name, Vector3.zero);
        // Seven staves from x -.6 to .6 in steps of .2, alternating Wood and Stave, with iron
        // bands set .079 in front of them.
        for (int i = 0; i < 7; i++) Box(gateLeaf, "Клёпка створки", new Vector3(-.6f + i * .2f, 1.248f, 0), new Vector3(.187f, 2.45f, .123f), i % 2 == 0 ? Wood : Stave);
        foreach (float y in new[] { .16f, 1.02f, 2.34f }) Box(gateLeaf, "Кованая полоса", new Vector3(0, y, -.079f), new Vector3(1.39f, .105f, .077f), Iron);
        return gateLeaf;
    }
    /// <summary>
    /// w is the width along x and l the length along z. With boxes, two crates are stacked .375
    /// apart, each with a strap and a label on the -z face, plus a strap across the lid.
    /// </summary>
    private void Pallet(Transform t, float w, float l, bool boxes, Color straps = default) {
        for (int i = -2; i <= 2; i++) Box(t, "Лаги", new Vector3(i * w * .194f, .143f, 0), new Vector3(w * .18f, .076f, l), i % 2 == 0 ? Stave : Wood);
        for (int i = -1; i <= 1; i++) Box(t, "Полозы", new Vector3(0, .064f, i * l * .385f), new Vector3(w, .11f, .093f), Wood);
        if (!boxes) return;
        for (int level = 0; level < 2; level++) {
            Box(t, "Ящик", new Vector3(0, .36f + level * .375f, 0), new Vector3(w * .92f, .35f, l * .87f), level == 0 ? Stave : Linen);
            Box(t, "Перевязь", new Vector3(0, .36f + level * .375f, -l * .439f), new Vector3(w * .23f, .35f, .018f), straps);
            Box(t, "Марка", new Vector3(w * .245f, .39f + level * .375f, -l * .443f), new Vector3(w * .23f, .095f, .021f), Linen);
        }
        Box(t, "Перевязь на крышке", new Vector3(0, .916f, 0), new Vector3(w * .23f, .023f, l * .89f), straps);
    }
    /// <summary>
    /// count boxes evenly spaced on a unit circle, each turned so its local z points outward. For
    /// example, 32 boxes sit 11.25° apart.
    /// </summary>
    private Transform Ring(Transform p, string name, Color c, int count, float size) {
        Transform ring = Node(p, name, Vector3.zero);
        for (int i = 0; i < count; i++) {
            float yaw = i * 360f / count;
            Box(ring, "Частица", Quaternion.Euler(0, yaw, 0) * Vector3.forward, new Vector3(size * 1.17f, .027f, size * .51f), c, true).localRotation = Quaternion.Euler(0, yaw, 0);
        }
        return ring;
    }
    internal void BossPose(float time, float stride, float wind, bool sleep) {
        // First pose after a fall: reattach the club with its hand pose, show the eyes and lift
        // the lids back.
        if (falling) {
            falling = false;
            club.SetParent(armR, false);
            club.localPosition = new Vector3(.53f, -1.59f, .43f);
            club.localRotation = Quaternion.Euler(90f, 0f, -11f);
            foreach (var eye in openEyes) Show(eye.transform, true);
            foreach (var lid in closedLids) lid.localPosition = Vector3.zero;
        }
        // Asleep, the boss faces a fixed 162°. Awake, its facing is left to the caller.
        if (sleep) Boss.localRotation = Quaternion.Euler(0, 162, 0);
        visual.localPosition = Vector3.zero; visual.localRotation = Quaternion.identity;
        trunk.localPosition = new Vector3(0, 1.72f + (sleep ? -.075f : .034f * stride * Mathf.Sin(time * 14)), 0);
        // stride scales the gait and wind raises the arms. With wind 1 the right arm pitches to
        // -100 and rolls to -17.
        float st = Mathf.Sin(time * 9.5f) * stride;
        legL.localPosition = LeftHip; legR.localPosition = RightHip;
        legL.localRotation = Quaternion.Euler(st * 20, 0, -3); legR.localRotation = Quaternion.Euler(-st * 20, 0, 3);
        head.localRotation = Quaternion.Euler(sleep ? 23 : -16 * wind, Mathf.Sin(time * 2.1f) * 3.3f, 0);
        armR.localRotation = Quaternion.Euler(sleep ? 12 : -100 * wind - st * 16, 0, -5 - 12 * Mathf.Max(0, wind));
        armL.localRotation = Quaternion.Euler(sleep ? 20 : -23 * wind + st * 17, 0, 6);
        // The cosine lift is a quarter cycle off the sine swing. Its positive half raises the left
        // leg (r) and its negative half raises the right leg (l).
        float lift = Mathf.Cos(time * 9.5f) * stride * .105f, r = Mathf.Max(0, lift), l = Mathf.Max(0, -lift);
        // Moves each leg in world y by the difference between 15.72 and what LowestWorldY returns
        // for that leg, plus the leg's lift.
        legL.position += Vector3.up * (15.72f - bodyGeo.LowestWorldY(5, ShippingStep, StepRise) + r);
        legR.position += Vector3.up * (15.72f - bodyGeo.LowestWorldY(6, ShippingStep, StepRise) + l);
    }
    // Паллетник валится на спину у стены: t — доля падения, instant — сразу лечь (загрузка сохранения).
    internal void Fall(float t, bool instant) {
        Transform[] limbs = { trunk, head, armL, armR, legL, legR };
        // The first call snapshots visual, club and limb poses and detaches the club to Root,
        // keeping its world pose.
        if (!falling) {
            falling = true;
            fallFrom = visual.position; fallRotation = visual.rotation; fallFacing = Boss.rotation;
            clubFrom = club.position; clubRotation = club.rotation;
            for (int i = 0; i < limbs.Length; i++) limbFrom[i] = limbs[i].localRotation;
            club.SetParent(Root, true);
            fallRest = CorpseAt; clubRest = DroppedClubAt;
        }
        // topple = u² makes the body's tipping and the club's drop lag at first. shut goes from 0
        // at u ≤ .55 to 1 at u = 1. For example, u = .775 gives shut .5 and lowers the lids by
        // .0675.
        float u = instant ? 1f : Mathf.Clamp01(t), topple = u * u, shut = Mathf.Clamp01((u - .55f) / .45f);
        for (int i = 0; i < limbs.Length; i++) limbs[i].localRotation = Quaternion.Slerp(limbFrom[i], LimbRest[i], u);
        visual.SetPositionAndRotation(Vector3.Lerp(fallFrom, fallRest, u), Quaternion.Slerp(fallRotation, CorpseRotation, topple));
        // Тело опирается на пол самой низкой точкой на всём пути падения.
        visual.position += Vector3.up * (OpeningDispatch106.Floor - bodyGeo.LowestWorldY(-1, ShippingStep, StepRise));
        // The club ends turned to match the boss's facing at the moment the fall began.
        club.SetPositionAndRotation(Vector3.Lerp(clubFrom, clubRest, topple), Quaternion.Slerp(clubRotation, fallFacing, u));
        foreach (var lid in closedLids) lid.localPosition = Vector3.down * (.135f * shut);
        // Eye parts hide only when shut reaches 1, which is at u = 1.
        foreach (var eye in openEyes) Show(eye.transform, shut < 1f);
    }
    /// <summary>
    /// open runs from 0 to 1. The leaves slide from ±.71 to ±2.12, the lever swings from -32 to 54,
    /// and the lever is powered once open exceeds .001.
    /// </summary>
    internal void SetDock(float open) {
        gateL.localPosition = Vector3.left * (.71f + open * 1.41f);
        gateR.localPosition = Vector3.right * (.71f + open * 1.41f);
        loadingLever.SetPower(open > .001f, Mathf.Lerp(-32f, 54f, open));
        dockBlocker.enabled = open < .98f;
    }
    /// <summary>
    /// Sets an absolute angle, so the caller keeps the running total.
    /// </summary>
    internal void RollWheels(float degrees) {
        foreach (var wheel in wheels) wheel.localRotation = Quaternion.Euler(degrees, 0, 0);
    }
    internal void ShowRoot(bool on) => Show(Root, on);
    internal void ShowDanger(bool on) => Show(danger, on);
    internal void ShowLift(bool on) => Show(lift, on);
    internal void ShowShield(bool on) => Show(shield, on);
    /// <summary>
    /// Sits .034 above p and is scaled 1.73 from the unit-radius ring.
    /// </summary>
    internal void PlaceDanger(Vector3 p) { danger.position = p + Vector3.up * .034f; danger.localScale = new Vector3(1.73f, 1, 1.73f); }
    /// <summary>
    /// Also shows the ring. It spins 86° per unit of time.
    /// </summary>
    internal void PlaceLift(Vector3 p, float time) {
        ShowLift(true);
        lift.position = p + Vector3.up * .028f;
        lift.localRotation = Quaternion.Euler(0, time * 86f, 0);
        lift.localScale = new Vector3(1.18f, 1, 1.18f);
    }
    internal void PlaceShield(Vector3 feet, Vector3 toward, float time) {
        // Uses the flattened direction from the feet toward the target and falls back to world
        // forward when the target is straight above or on the feet.
        Vector3 outward = OpeningPlay.Flat(toward - feet).normalized;
        if (outward.sqrMagnitude < .01f) outward = Vector3.forward;
        shield.position = feet + Vector3.up * 1.12f + outward * .56f;
        // The 90° x tilt stands the flat ring upright facing outward, and it spins 61° per unit of
        // time. This method does not show the ring, so callers use ShowShield.
        shield.rotation = Quaternion.LookRotation(outward) * Quaternion.Euler(90f, time * 61f, 0);
        shield.localScale = Vector3.one * .73f;
    }
    internal void ShowCameo(bool on, Vector3 p = default) {
        // Built lazily on first show, and only if both resources load. Otherwise the call returns
        // and nothing appears.
        if (on && !sasha) {
            if (!Resources.Load<TextAsset>("Opening/Vera/Vera") || !Resources.Load<Shader>("Opening/Vera/VeraLook")) return;
            sasha = Node(Root, "Александра • приёмка отгрузки", p);
            OpeningSashaArt.Mount(sasha);
        }
        if (!sasha) return;
        if (on) sasha.position = p + Vector3.up * .008f;
        Show(sasha, on);
    }
    /// <summary>
    /// Turns at most 210° per second toward dir.
    /// </summary>
    internal void FaceCameo(Vector3 dir, float dt) { if (sasha) sasha.rotation = Quaternion.RotateTowards(sasha.rotation, Quaternion.LookRotation(dir), dt * 210f); }
    internal void Dispose() {
        // Destroys the cameo's per-renderer materials and meshes, then the emissive copy, then the
        // whole hierarchy.
        if (sasha) foreach (var r in sasha.GetComponentsInChildren<MeshRenderer>(true)) { Object.Destroy(r.sharedMaterial); Object.Destroy(r.GetComponent<MeshFilter>().sharedMesh); }
        if (glow) Object.Destroy(glow);
        if (Root) Object.Destroy(Root.gameObject);
    }
    /// <summary>
    /// Position is set after parenting, so it is local to p, or world when p is null.
    /// </summary>
    private static Transform Node(Transform p, string n, Vector3 local) { var t = new GameObject(n).transform; t.SetParent(p, false); t.localPosition = local; return t; }
    /// <summary>
    /// Calls SetActive only when the state actually changes.
    /// </summary>
    private static void Show(Transform t, bool on) { if (t.gameObject.activeSelf != on) t.gameObject.SetActive(on); }
    private Transform Box(Transform p, string n, Vector3 at, Vector3 size, Color c, bool emit = false) => Part(p, n, PrimitiveType.Cube, at, size, c, emit);
    private Transform Ball(Transform p, string n, Vector3 at, Vector3 size, Color c, bool emit = false) => Part(p, n, PrimitiveType.Sphere, at, size, c, emit);
    /// <summary>
    /// Unity's cylinder primitive is two units tall, so halving y makes size.y the real height.
    /// </summary>
    private Transform Cylinder(Transform p, string n, Vector3 at, Vector3 size, Color c) => Part(p, n, PrimitiveType.Cylinder, at, new Vector3(size.x, size.y * .5f, size.z), c, false);
    private Transform Part(Transform p, string n, PrimitiveType type, Vector3 at, Vector3 size, Color c, bool emit) {
        var o = GameObject.CreatePrimitive(type); o.name = n; var t = o.transform; t.SetParent(p, false); t.localPosition = at; t.localScale = size;
        // Object.Destroy is deferred to the end of the frame, so the collider is disabled first to
        // keep it out of this frame's physics.
        var collider = o.GetComponent<Collider>(); collider.enabled = false; Object.Destroy(collider);
        var r = o.GetComponent<Renderer>(); r.sharedMaterial = emit ? glow : standard;
        block.Clear(); block.SetColor("_Color", c);
        // Emissive parts glow at 63% of their colour and neither cast nor receive shadows.
        if (emit) { block.SetColor("_EmissionColor", c * .63f); r.shadowCastingMode = ShadowCastingMode.Off; r.receiveShadows = false; }
        r.SetPropertyBlock(block); return t;
    }
}
