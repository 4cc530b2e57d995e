/*
 * Builds one warehouse stage of the scene out of primitives and drives it each frame: the fake
 * pallets that turn out to be mimics, the box picking, the forklift repair, the pallet lift and
 * the lever drive. Progress is stored in the shared story state, reached through State; this class
 * mostly mirrors that state on screen. Reset re-derives every pose from it, while input entry
 * points (Act, Spell, ContextCast, Spark) call a State method and then start a local timer such as
 * boxAge or liftAge, which TickProps plays out. Once State.Done is true, most members forward to
 * the dispatch object.
 */
using System;
using UnityEngine;

/* Этап 9 Волшебной комплектации, последний у Юрия: притворившиеся паллетами мимики в
   накопителе, ремонт «Репаро» и подъём паллеты на вилы «Левиосой». */
internal sealed class OpeningWarehouse09 {
    /// <summary>
    /// Every scene point is built with W, which adds Floor to y, so the heights written here are
    /// measured from the warehouse floor.
    /// </summary>
    internal static readonly Vector3 Entry = W(114.65f, 0f, 106f), YuriAt = W(115.55f, 0f, 106.96f);
    internal static readonly Vector3 Center = W(122f, 0f, 107f), ForkAt = W(127.6f, 0f, 104.3f);
    internal static readonly Vector3 PalletAt = W(124.2f, 0f, 104.3f), LeverAt = W(126.95f, 0f, 102.9f);
    /// <summary>
    /// Shelf positions of the six boxes; the index matches Flavors, FlavorInk and the boxes array.
    /// The invoice text lists the first three flavours, and TickProps treats any index of 3 or more
    /// as a wrong pick.
    /// </summary>
    internal static readonly Vector3[] BoxHomes = { W(116.65f, 2.30f, 108.08f), W(117.66f, 2.30f, 108.08f), W(119.03f, 2.30f, 108.08f), W(124.32f, 2.30f, 108.08f),
        W(125.42f, 2.30f, 108.08f), W(126.72f, 2.30f, 108.08f) };
    /// <summary>
    /// Each index hosts three objects at the same spot: a fake loaded pallet shown before the
    /// reveal, the live mimic, and its debris burst. All the length-3 mimic arrays below share this
    /// index.
    /// </summary>
    internal static readonly Vector3[] MimicHomes = { W(118f, 0f, 107.28f), W(121.6f, 0f, 107.36f), W(125.2f, 0f, 107.36f) };
    static readonly Vector3 Desk = W(117.93f, 0f, 103.62f), DeskTurn = W(117.93f, 0f, 106.96f), ForkEnd = W(120.6f, 0f, 104.3f);
    /// <summary>
    /// Local offsets on the pallet where a correctly taken box lands, indexed by box index: two
    /// side by side and one stacked on top.
    /// </summary>
    static readonly Vector3[] Slots = { new Vector3(-0.32f, 0.36f, 0f), new Vector3(0.32f, 0.36f, 0f), new Vector3(0f, 0.73f, 0f) };
    static readonly string[] Flavors = { "Мята", "Дыня", "Груша", "Вишня", "Кокос", "Черника" };
    static readonly Vector3 LiftCowl = new Vector3(0f, 0.75f, -0.53f);
    static readonly Vector3 LiftRams = new Vector3(0f, 0.88f, 0.646f);
    static readonly Vector3 LiftRearWheel = new Vector3(0.444f, 0.203f, -0.938f), LiftFrontWheel = new Vector3(0.464f, 0.268f, 0.417f);
    static readonly Color Iron = new Color(0.19f, 0.24f, 0.23f), Slate = new Color(0.09f, 0.13f, 0.14f), Brass = new Color(0.57f, 0.43f, 0.22f);
    static readonly Color Wood = new Color(0.35f, 0.233f, 0.141f), Timber = new Color(0.46f, 0.32f, 0.213f), Carton = new Color(0.62f, 0.46f, 0.27f), Paper = new Color(0.78f, 0.72f, 0.55f);
    static readonly Color Violet = new Color(0.68f, 0.34f, 0.86f), Cyan = new Color(0.36f, 0.82f, 0.89f), Gold = new Color(0.95f, 0.72f, 0.37f);
    static readonly Color[] FlavorInk = { new Color(0.29f, 0.56f, 0.46f), new Color(0.74f, 0.49f, 0.26f), new Color(0.52f, 0.59f, 0.33f), new Color(0.63f, 0.3f, 0.36f), new Color(0.64f, 0.6f, 0.52f), new Color(0.4f, 0.38f, 0.64f) };
    /// <summary>
    /// Floor is the absolute floor height; the durations are in seconds and are the lengths of the
    /// box flight, repair, lift and drive animations.
    /// </summary>
    const float Floor = 15.72f, BoxDuration = 0.94f, RepairDuration = 1.1f, LiftDuration = 1.6f, DriveDuration = 3.2f;
    readonly OpeningPlay play; readonly OpeningDispatch106 dispatch; readonly Transform root, yuri, head, mouth, hand, legA, legB;
    readonly Transform forklift, forks, pallet, lever, wave, pulse, lightKey; readonly WorkshopControls014.Control leverControl;
    /// <summary>
    /// barks holds seven voiced lines loaded from JSON and indexed by line id minus 1020.
    /// </summary>
    readonly Collider forkBody; readonly Material material, glow; readonly string[] barks = new string[7];
    /// <summary>
    /// Per-mimic objects: falsePallet is the disguise, live is the moving body, jaw its hinged lid,
    /// crack the wound marker, debris the burst shown on defeat.
    /// </summary>
    readonly Transform[] falsePallet = new Transform[3], live = new Transform[3], jaw = new Transform[3], crack = new Transform[3], debris = new Transform[3];
    readonly Transform[] boxes = new Transform[BoxHomes.Length], repairParts = new Transform[3], wheels = new Transform[4];
    readonly SphereCollider[] receivers = new SphereCollider[3];
    /// <summary>
    /// Local start and end poses of the three forklift parts that SetRepair moves back into place;
    /// burstAt is the world point where each mimic's debris bursts.
    /// </summary>
    readonly Vector3[] brokenAt = new Vector3[3], fixedAt = new Vector3[3], burstAt = new Vector3[3];
    readonly Quaternion[] brokenRot = new Quaternion[3], fixedRot = new Quaternion[3];
    /// <summary>
    /// burstAge of -1 means no burst is playing. recoil is the seconds of knockback left; while it
    /// is positive the mimic stops chasing and is lifted higher.
    /// </summary>
    readonly float[] burstAge = new float[3], recoil = new float[3];
    readonly MaterialPropertyBlock colorBlock = new MaterialPropertyBlock();
    /// <summary>
    /// Every *Age timer uses -1 for idle and counts up from 0 in TickProps once started.
    /// warehouseHealth is the hero's health inside this stage until State.Done hands health over to
    /// dispatch.
    /// </summary>
    float clock, sceneDelay, biteCooldown, reminder, boxAge = -1f, revealAge = -1f, repairAge = -1f, liftAge = -1f, driveAge = -1f, pulseAge = -1f, keyAge = -1f, warehouseHealth = 100f;
    /// <summary>
    /// movingBox is -1 when no box is in flight. sortJoke only grows, so wrong picks cycle through
    /// three joke lines.
    /// </summary>
    int movingBox = -1, sortJoke; bool seenIntro;
    /// <summary>
    /// boxVia is the point in front of the hero that a pulled box flies through; pulseAt is where
    /// the current pulse effect started.
    /// </summary>
    Transform forkArt; Vector3 boxVia, pulseAt; Color pulseColor;

    /// <summary>
    /// The build order matters: Face is set before anything reads it, dispatch is created before
    /// Reset, and Reset, which calls dispatch.Reset, runs last once every transform exists.
    /// </summary>
    internal OpeningWarehouse09(OpeningPlay game, Transform parent) {
        play = game;
        var data = JsonUtility.FromJson<FacultyBook05>(Resources.Load<TextAsset>("Opening/Warehouse09").text);
        // Maps each line id onto the array by subtracting 1020, so id 1024 fills barks[4]. An id
        // outside 1020 to 1026 throws.
        foreach (var line in data.barks) barks[line.id - 1020] = line.text;
        // root is created at the origin and reparented with world position kept, so it stays at
        // world zero and the W coordinates of its children are world coordinates.
        root = Node(null, "Склад «Себерготтс» · Юрий и комплектация", Vector3.zero); root.SetParent(parent, true);
        material = Resources.Load<Material>("Opening/Tone_Standard");
        // Every primitive shares this material; without it nothing can be built, so construction
        // stops here.
        if (!material) throw new InvalidOperationException("Missing Opening/Tone_Standard");
        // glow is a copy with emission enabled, used for glowing parts. This class owns it and
        // destroys it in Dispose.
        glow = new Material(material) { name = "Warehouse09 • spell pigment" }; glow.EnableKeyword("_EMISSION");
        yuri = Node(root, "Юрий • хранитель склада", YuriAt);
        // A prebuilt character rig is used when TryCreate succeeds. Otherwise BuildYuri makes a
        // primitive figure and an eye node is added at the front of the head to serve as Face.
        if (OpeningYuri091.TryCreate(yuri, out head, out mouth, out hand, out legA, out legB, out var face)) Face = face;
        else { BuildYuri(out head, out mouth, out hand, out legA, out legB); Face = Node(head, "Глаза Юрия", new Vector3(0f, 0.006f, 0.125f)); }
        // For each mimic spot, builds the disguise, the live body with its jaw, two crossed
        // glowing strips for the crack, a trigger sphere for spark hits, and eight debris pieces.
        for (int i = 0; i < 3; i++) {
            falsePallet[i] = Node(root, "Паллета с коробками", MimicHomes[i]);
            LoadedDummy(falsePallet[i]);
            live[i] = Node(root, "Паллета-мимик " + (i + 1), MimicHomes[i]); jaw[i] = BuildMimic(live[i]);
            crack[i] = Node(live[i], "Трещина после Искры", new Vector3(0f, 0.39f, 0.385f));
            Box(crack[i], new Vector3(-0.024f, -0.075f, 0f), new Vector3(0.024f, 0.19f, 0.01f), Violet, true).localRotation = Quaternion.Euler(0f, 0f, 38f);
            Box(crack[i], new Vector3(0.002f, 0.06f, 0f), new Vector3(0.024f, 0.18f, 0.01f), Violet, true).localRotation = Quaternion.Euler(0f, 0f, -29f);
            var hit = live[i].gameObject.AddComponent<SphereCollider>();
            // The trigger is registered with the magic system, which reports hits through
            // SparkContact; Spark maps the collider back to its index with Array.IndexOf.
            hit.isTrigger = true; hit.radius = 0.55f; hit.center = Vector3.up * 0.59f; receivers[i] = hit; game.Magic.AddSparkReceiver(hit);
            debris[i] = Node(root, "Осколки мимика", MimicHomes[i]);
            // Every third piece (p = 0, 3, 6) is violet and glowing; the rest are plain timber.
            for (int p = 0; p < 8; p++) Box(debris[i], Vector3.zero, new Vector3(0.13f, 0.1f, 0.18f), p % 3 == 0 ? Violet : Timber, p % 3 == 0);
        }
        // Two decorative front shelves, one under each group of three boxes, each with a board, a
        // front rail and two uprights.
        for (int rack = 0; rack < 2; rack++) {
            var shelf = Node(root, "Передняя полка стеллажа", W(rack == 0 ? 117.88f : 125.52f, 0f, 108.26f));
            Box(shelf, new Vector3(0f, 2.08f, 0f), new Vector3(3.48f, 0.12f, 0.87f), Timber, false);
            Box(shelf, new Vector3(0f, 2.075f, -0.42f), new Vector3(3.5f, 0.125f, 0.058f), Iron, false);
            for (int side = -1; side <= 1; side += 2) Box(shelf, new Vector3(side * 1.7f, 1.1f, 0.28f), new Vector3(0.1f, 2.23f, 0.12f), Iron, false);
        }
        // Each box gets a crate body in its flavour colour and a text label naming the flavour.
        for (int i = 0; i < boxes.Length; i++) {
            var box = boxes[i] = Node(root, "Коробка «" + Flavors[i] + "»", BoxHomes[i]);
            Crate(box, new Vector3(0.57f, 0.35f, 0.54f), FlavorInk[i]);
            var label = Node(box, "Адресная плашка", new Vector3(0f, 0.015f, -0.294f)); Text(label, Flavors[i], 0.029f, Slate);
        }
        // The picking pallet. Boxes land on it through Slots, and it is later lifted onto the
        // forks.
        pallet = Node(root, "Паллета комплектации", PalletAt);
        Deck(pallet, 1.29f, 1.0f);
        for (int s = -1; s <= 1; s += 2) {
            // Gold strips on the floor outline the pallet area: s = -1 and 1 give the left and
            // right strips and the front and back strips.
            Box(root, PalletAt + new Vector3(s * 0.82f, 0.009f, 0f), new Vector3(0.069f, 0.016f, 1.5f), Gold, false);
            Box(root, PalletAt + new Vector3(0f, 0.009f, s * 0.72f), new Vector3(1.69f, 0.016f, 0.069f), Gold, false);
        }
        // The body is turned -90 degrees in yaw. The forks are its child, so later fork poses are
        // in body space.
        forklift = Node(root, "Погрузчик · корпус", ForkAt); forklift.rotation = Quaternion.Euler(0f, -90f, 0f);
        forks = Node(forklift, "Вилы", new Vector3(0f, 0.23f, 1.35f));
        forkBody = BuildForklift();
        // Only the lever handle is kept; TickProps rotates it toward the on or off angle.
        leverControl = WorkshopControls014.Lever(root, "Пусковой рычаг погрузчика", LeverAt, 0.88f, 0.4f, 135f, false); lever = leverControl.Handle;
        // wave and pulse are single reusable effect rings, shown and scaled by timers in
        // TickProps.
        wave = Ring("Ревелио · волна по камню", Violet, 46, 0.11f); pulse = Ring("Чары склада · искры", Cyan, 18, 0.095f);
        lightKey = Node(root, "Реликвия · Ключ Хранилища", Vector3.zero); BuildKey(lightKey);
        // These handlers are removed in Dispose.
        play.Magic.SparkContact += Spark; play.Story.Spoken += OnSpoken;
        dispatch = new OpeningDispatch106(game, parent, data.nodes);
        // Sets every visual to match the saved stage state, including progress restored from a
        // save.
        Reset();
    }

    internal Transform Face { get; }
    /// <summary>
    /// Before the stage is done the hero's health comes from the local warehouseHealth; afterwards
    /// it comes from dispatch.
    /// </summary>
    internal float CombatHealth => State.Done ? dispatch.Health : warehouseHealth;
    WorkshopWarehouse09 State => play.Story.Faculty.warehouse;
    /// <summary>
    /// The stage runs only in normal play outside menus, interiors and broom flight, with the
    /// curtain fully open, after the faculty phase is complete and its marking stage is done.
    /// </summary>
    bool Available => play.Ready && !play.IsInside && !play.Paused && !play.Journal && !play.Hero.Broom && play.Curtain < 0.001f && play.Story.Faculty.phase == FacultyPhase05.Complete && play.Story.Faculty.marking.Done;
    bool Idle => Available && !play.Story.Talking;
    /// <summary>
    /// The warehouse room is an axis-aligned box in x and z, plus a height band of 1.18 around
    /// Floor so floors above or below don't count.
    /// </summary>
    bool Room { get { var p = play.Hero.Pos; return p.x >= 114.41f && p.x <= 129.6f && p.z >= 102.13f && p.z <= 115.76f && Mathf.Abs(p.y - Floor) < 1.18f; } }
    /// <summary>
    /// The combat area is the part of the room with z below 110.3.
    /// </summary>
    bool CombatFloor => Room && play.Hero.Pos.z < 110.3f;
    /// <summary>
    /// Before Done, combat lasts while the hero is on the combat floor, the mimics are revealed and
    /// some are left.
    /// </summary>
    internal bool InCombat => Available && (State.Done ? dispatch.InCombat : CombatFloor && State.revealed && State.Left > 0);
    bool Near(Vector3 p, float r) => OpeningPlay.Dist(play.Hero.Pos, p) <= r;
    bool NearYuri {
        get {
            // Besides the room, a narrow strip at the door (x from 113.55, z within 0.72 of 106)
            // also counts, so the hero can talk from the doorway.
            var p = play.Hero.Pos; bool doorway = p.x >= 113.55f && Mathf.Abs(p.z - 106f) < 0.72f && Mathf.Abs(p.y - Floor) < 0.65f;
            // Needs the hero within 2.28 of the keeper and a clear line from about head height to
            // the face.
            return (Room || doorway) && Near(yuri.position, 2.28f) && Clear(p + Vector3.up * 1.38f, Face.position);
        }
    }
    /// <summary>
    /// A new pull is blocked while a box is still flying, because movingBox tracks only one box.
    /// </summary>
    bool BoxPhase => Idle && Room && State.invoice && State.Picked < WorkshopWarehouse09.Boxes && movingBox < 0;
    /// <summary>
    /// The lever works once the pallet sits on the forks, the lift animation has finished and the
    /// forklift hasn't driven yet; the hero must be close and see the lever handle.
    /// </summary>
    bool CanLever => Idle && Room && State.onForks && liftAge < 0f && !State.drove && Near(LeverAt, 1.82f) && Clear(play.Hero.Pos + Vector3.up * 1.26f, LeverAt + Vector3.up * 0.93f);

    /// <summary>
    /// Checks the stage steps in story order and returns the text of the first one not finished.
    /// The animation checks (repairAge, liftAge) keep a step shown while its effect is still
    /// playing.
    /// </summary>
    internal string Objective {
        get {
            var w = State;
            if (w.Done) return dispatch.Objective;
            if (!w.briefed) return "Склад «Себерготтс»\n• Поговорить с Юрием у двери склада готовой продукции\nтихо: в отгрузке спит тролль";
            if (w.Left > 0) return "Склад «Себерготтс»" + (w.revealed ? "\n• Победить паллеты-мимики: " + w.Left : "\n• Войти на склад\n• Найти подделки среди паллет «Ревелио» (3)");
            if (!w.invoice) return "Склад «Себерготтс»\n• Поговорить с Юрием";
            if (w.Picked < WorkshopWarehouse09.Boxes) return "Склад «Себерготтс»\n• Собрать заказ «Акцио»: " + w.Picked + "/3\n" + InvoiceText(w.Picked);
            if (!w.forkliftBriefed) return "Склад «Себерготтс»\n• Поговорить с Юрием";
            if (!w.repaired) return "Склад «Себерготтс»\n• Починить погрузчик «Репаро» (2)";
            if (repairAge >= 0f) return "Склад «Себерготтс»\n• «Репаро»: детали возвращаются на места";
            if (!w.onForks) return "Склад «Себерготтс»\n✓ Погрузчик починен\n• Поставить паллету на вилы «Левиосой» (4)";
            if (liftAge >= 0f) return "Склад «Себерготтс»\n• Паллета поднимается на вилы";
            if (!w.drove) return "Склад «Себерготтс»\n✓ Паллета на вилах\n• Дать ход погрузчику рычагом";
            return "Склад «Себерготтс»\n• Поговорить с Юрием";
        }
    }
    /// <summary>
    /// Ticks off invoice lines by count: with count 1 it gives "✓ «Мята»   • «Дыня»   • «Груша»".
    /// </summary>
    static string InvoiceText(int count) => (count > 0 ? "✓" : "•") + " «Мята»   " + (count > 1 ? "✓" : "•") + " «Дыня»   " + (count > 2 ? "✓" : "•") + " «Груша»";
    internal Vector3 ObjectivePoint {
        get {
            var w = State;
            if (w.Done) return dispatch.ObjectivePoint;
            // Outside the room the marker points either to a spot south of the room (hero below z
            // 102.13 and east of x 114.4) or to the entrance.
            if (!Room) { var p = play.Hero.Pos; return p.z < 102.13f && p.x >= 114.4f ? W(125f, 1.34f, 102.4f) : Entry + Vector3.up * 1.34f; }
            // Whenever a talk is due, the marker points to the keeper's face.
            if (!w.briefed || (!w.invoice && w.Left == 0) || w.CanBegin(WorkshopWarehouse09.Forklift) || w.drove) return Face.position;
            if (!w.revealed) return Center + Vector3.up * 0.82f;
            // Points at the trigger centre of the nearest live mimic, falling back to Center if
            // none is found.
            if (w.Left > 0) { int near = NearestMimic(); return near >= 0 ? live[near].TransformPoint(receivers[near].center) : Center; }
            // Boxes are taken in index order, so the next invoiced box is the one at index Picked.
            if (w.Picked < WorkshopWarehouse09.Boxes) return BoxHomes[w.Picked];
            if (!w.repaired || repairAge >= 0f) return ForkAt + Vector3.up * 1.13f;
            if (!w.onForks) return PalletAt + Vector3.up * 0.40f;
            return LeverAt + Vector3.up * 1.05f;
        }
    }
    /// <summary>
    /// Compares squared distances, which skips a square root and keeps the same order. Returns -1
    /// when every mimic is defeated.
    /// </summary>
    int NearestMimic() {
        int found = -1; float best = float.MaxValue;
        for (int i = 0; i < 3; i++) {
            if (State.Defeated(i)) continue;
            float d = (live[i].position - play.Hero.Pos).sqrMagnitude; if (d < best) { found = i; best = d; }
        }
        return found;
    }
    /// <summary>
    /// Picks the first talk that State allows, in the order invoice, forklift, finish; 0 means none
    /// is due.
    /// </summary>
    int AutoTalk() => State.CanBegin(WorkshopWarehouse09.Invoice) ? WorkshopWarehouse09.Invoice : State.CanBegin(WorkshopWarehouse09.Forklift) ? WorkshopWarehouse09.Forklift : State.CanBegin(WorkshopWarehouse09.Finish) ? WorkshopWarehouse09.Finish : 0;
    /// <summary>
    /// Auto talks wait until the scene delay has run out, no box is flying and the forklift isn't
    /// driving, so a dialogue never cuts into an animation.
    /// </summary>
    bool ReadyTalk => sceneDelay <= 0f && movingBox < 0 && driveAge < 0f;

    internal string Hint {
        get {
            // Returns an empty hint whenever input is blocked.
            if (!Idle) return ""; if (State.Done) return dispatch.Hint;
            if (State.CanBegin(WorkshopWarehouse09.Intro) && NearYuri) return TalkHint;
            if (CanLever) return "Потянуть рычаг";
            int box = FocusedBox(); return box >= 0 ? "Акцио — «" + Flavors[box] + "»" : "";
        }
    }
    const string TalkHint = "Поговорить с Юрием";
    /// <summary>
    /// Tries, in order, the first talk, the lever, then a box pull. Returns whether the input was
    /// used.
    /// </summary>
    internal bool Act() {
        if (!Idle) return false; if (State.Done) return dispatch.Act();
        if (State.CanBegin(WorkshopWarehouse09.Intro) && NearYuri) return play.BeginFaculty(WorkshopWarehouse09.Intro);
        // Starts the drive animation only if State accepts the lever pull, then saves the story.
        if (CanLever && State.PullLever()) { driveAge = 0f; Pulse(LeverAt + Vector3.up, Gold); play.Sound.Note(false); play.Story.Store(); return true; }
        int pick = FocusedBox(); return pick >= 0 && PullBox(pick);
    }
    /// <summary>
    /// The int pattern always matches and only names the result; the check on pick rejects -1.
    /// </summary>
    internal bool ContextCast() => !State.Done && FocusedBox() is int pick && pick >= 0 && PullBox(pick);
    /// <summary>
    /// True when nothing solid lies between the points. Triggers are ignored, and a hit on the
    /// target or its children also counts as clear, so an object's own collider doesn't block
    /// aiming at it.
    /// </summary>
    bool Clear(Vector3 from, Vector3 to, Transform target = null) => !Physics.Linecast(from, to, out var hit, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore) || (target && hit.transform.IsChildOf(target));
    /// <summary>
    /// Scores how close a point is to the centre of the screen: the squared offset in viewport
    /// space with x scaled by the aspect ratio. Returns infinity if the point is out of range,
    /// blocked from the hero or the camera, behind the camera, or outside radius. With aspect 16/9
    /// and the point at viewport (0.6, 0.5), the score is (0.1 × 1.78)² ≈ 0.032, more than 0.118² ≈
    /// 0.014, so a box there is rejected.
    /// </summary>
    float Focus(Vector3 at, float range, float radius, Transform target = null) {
        if (!Near(at, range) || !Clear(play.Hero.Pos + Vector3.up * 1.4f, at, target)) return float.PositiveInfinity;
        var cam = play.Lens.Cam; var v = cam.WorldToViewportPoint(at); if (v.z <= 0) return float.PositiveInfinity;
        float score = new Vector2((v.x - 0.5f) * cam.aspect, v.y - 0.5f).sqrMagnitude;
        return score > radius * radius || !Clear(cam.transform.position, at, target) ? float.PositiveInfinity : score;
    }
    int FocusedBox() {
        if (!BoxPhase) return -1;
        int best = -1; float score = float.PositiveInfinity;
        // Starts at Picked because the boxes below it are already on the pallet; wrong boxes
        // beyond index 2 stay in the search, so they can be pulled by mistake.
        for (int i = State.Picked; i < boxes.Length; i++) {
            float f = Focus(BoxHomes[i], 9f, 0.118f); if (f < score) { best = i; score = f; }
        }
        return best;
    }
    bool PullBox(int idx) {
        // If there isn't enough mana the call still reports the input as used, so nothing else
        // takes it.
        if (!play.SpendFacultyMana(5f)) return true; movingBox = idx; boxAge = 0f;
        boxVia = play.Hero.Pos + Vector3.up * 1.45f;
        // TryBox decides whether this pick is the right one; the flight in TickProps reads
        // State.Picked to send the box to the pallet or back to its shelf.
        bool correct = State.TryBox(idx); play.Sound.Note(false);
        if (correct) {
            // The toast is skipped on the last box, since that pick ends the step.
            if (State.Picked < WorkshopWarehouse09.Boxes) play.Toast("На паллете: «" + Flavors[idx] + "»  ·  По накладной: " + State.Picked + "/3", 2.5f);
            play.Story.Store();
        }
        return true;
    }
    /// <summary>
    /// Spell 3 reveals the mimics, spell 2 repairs the forklift and spell 4 lifts the pallet. Each
    /// spends mana first and returns true when mana is short, so the cast counts as handled.
    /// </summary>
    internal bool Spell(int number) {
        if (State.Done) return Idle && dispatch.Spell(number);
        if (!Idle || !Room || !State.briefed) return false;
        // The reveal works only within 4.2 of the room centre and only once.
        if (number == 3 && !State.revealed && Near(Center, 4.2f)) {
            if (!play.SpendFacultyMana(10f)) return true;
            if (!State.Reveal()) return false;
            // The wave ring starts at the hero, just above the floor, and TickProps grows it.
            var at = play.Hero.Pos; wave.position = W(at.x, 0.07f, at.z); revealAge = 0f; play.Sound.Note(true);
            // Every mimic gets a 0.45 s recoil, so none chases at once after the reveal.
            for (int i = 0; i < 3; i++) recoil[i] = 0.45f; SyncMimics(); Bark(1, 4f); play.Story.Store();
            return true;
        }
        if (number == 2 && State.forkliftBriefed && !State.repaired) {
            // Needs the forklift in focus; passing forklift as target keeps its own collider from
            // blocking the sight line.
            if (float.IsPositiveInfinity(Focus(ForkAt + Vector3.up * 1.13f, 8.7f, 0.215f, forklift))) return false;
            if (!play.SpendFacultyMana(15f)) return true;
            if (!State.Repair()) return false; repairAge = 0f; Pulse(ForkAt + Vector3.up, Gold); play.Sound.Note(false); play.Story.Store();
            return true;
        }
        if (number == 4 && State.repaired && repairAge < 0f && !State.onForks) {
            // The pallet must be in focus within 7.8 units.
            if (float.IsPositiveInfinity(Focus(PalletAt + Vector3.up * 0.43f, 7.8f, 0.17f))) return false;
            if (!play.SpendFacultyMana(20f)) return true;
            if (!State.LoadPallet()) return false; liftAge = 0f; Pulse(PalletAt + Vector3.up * 0.5f, Violet); play.Sound.Note(true); play.Story.Store();
            return true;
        }
        return false;
    }
    void Spark(SphereCollider hit) {
        // Hits count only during combat and while input is free.
        if (State.Done || !Idle || !InCombat) return;
        int i = Array.IndexOf(receivers, hit); if (i < 0 || !State.Contact(i)) return;
        // A hit gives a short recoil. A defeat starts the debris burst just above the mimic, and
        // the last defeat sets a 0.8 s delay before the auto talk can start.
        recoil[i] = 0.31f; if (State.Defeated(i)) { burstAt[i] = live[i].position + Vector3.up * 0.52f; burstAge[i] = 0f; if (State.Left == 0) sceneDelay = 0.8f; }
        SyncMimics(); play.Story.Store();
    }
    void Bark(int i, float duration) => Bark(barks[i], duration);
    /// <summary>
    /// Each bark is shown as a toast and also voiced.
    /// </summary>
    void Bark(string text, float duration) { play.Toast("Юрий  ·  " + text, duration); play.Sound.Say("yuri", text); }
    void OnSpoken(int id) {
        // Reacts to two particular spoken lines: one announces the lift spell, the other starts
        // the key animation and saves the story.
        if (id == 997) { play.Sound.Note(false); play.Toast("Левиоса [4]", 3.5f); }
        if (id == 1007) { keyAge = 0f; play.Sound.Note(false); play.Toast("Реликвия: Ключ Хранилища  ·  Шестая реликвия Основателей — от хранителя склада «Себерготтс»", 4.5f); play.Story.Store(); }
    }

    /// <summary>
    /// Clears every local timer and then rebuilds all poses from State, so it can run after a load
    /// as well as at construction.
    /// </summary>
    internal void Reset() {
        dispatch.Reset();
        clock = 0f; sceneDelay = 0f; reminder = 20f; biteCooldown = 0f; sortJoke = 0; warehouseHealth = 100f; movingBox = -1;
        boxAge = revealAge = repairAge = liftAge = driveAge = pulseAge = keyAge = -1f; seenIntro = State.briefed;
        // A briefed keeper stands at the desk; otherwise he waits at the door, facing another way.
        yuri.position = State.briefed ? Desk : YuriAt; yuri.rotation = Quaternion.Euler(0f, State.briefed ? 42f : -130f, 0f);
        for (int i = 0; i < 3; i++) { live[i].position = MimicHomes[i]; live[i].rotation = Quaternion.Euler(0f, 180f, 0f); recoil[i] = 0f; burstAge[i] = -1f; Show(debris[i], false); }
        // The whole stage is hidden until the marking stage is done; Tick shows it once Available.
        Show(root, play.Story.Faculty.marking.Done); SyncMimics(); forklift.position = State.drove ? ForkEnd : ForkAt;
        // After a drive, the wheels are posed as if they had rolled the full seven metres.
        SetRepair(State.repaired ? 1f : 0f); if (State.drove) PoseForkliftWheels(7f, true);
        forkBody.enabled = State.repaired; SetPallet(State.onForks ? 1f : 0f);
        // Boxes below Picked are placed on the pallet; the rest go back to their shelves.
        for (int i = 0; i < boxes.Length; i++) SetBox(i, i < State.Picked);
        // The lever stands at 49 degrees when the drive is done and at -35 otherwise, the same
        // angles TickProps turns it toward.
        leverControl.SetPower(State.drove, State.drove ? 49 : -35);
        Show(wave, false); Show(pulse, false); Show(lightKey, false);
    }
    /// <summary>
    /// A mimic is live only after the reveal and before its defeat; disguises show only before the
    /// reveal. Its trigger is enabled only while it is live, which also decides which mimics
    /// TickMimics moves.
    /// </summary>
    void SyncMimics() { for (int i = 0; i < 3; i++) { bool real = State.revealed && !State.Defeated(i); Show(falsePallet[i], !State.revealed); Show(live[i], real); Show(crack[i], real && State.Wounded(i)); receivers[i].enabled = real; } }
    /// <summary>
    /// Each frame: show the stage, advance the clocks, animate the keeper, start any due dialogue,
    /// then run either dispatch or the mimics, then the props.
    /// </summary>
    internal void Tick(float dt) {
        if (!Available) return;
        Show(root, true); clock += dt; sceneDelay = Mathf.Max(0f, sceneDelay - dt);
        // The greeting bark plays once, when the hero first comes within 6.3 of the door spot
        // inside a z band in front of it.
        if (!seenIntro && Near(YuriAt, 6.3f)) { var p = play.Hero.Pos; if (p.z >= 103.9f && p.z <= 108.3f) { seenIntro = true; Bark(0, 6f); } }
        TickYuri(dt);
        if (Idle && CombatFloor && State.briefed && !State.revealed) {
            // While the briefed hero stands in the combat area before the reveal, a reminder plays
            // after 20 s and then every 25 s.
            reminder -= dt; if (reminder <= 0f) { reminder = 25f; Bark(2, 5f); }
        }
        if (Idle && Room && ReadyTalk) {
            int next = AutoTalk();
            // Returning here skips the mimic and prop updates for this frame, since a dialogue has
            // just started.
            if (next != 0) { play.BeginFaculty(next); return; }
        }
        if (State.Done) dispatch.Tick(dt); else TickMimics(dt);
        TickProps(dt);
    }
    void TickYuri(float dt) {
        bool speaking = play.Story.Talking && play.Story.Line.who == "yuri";
        // Once briefed, the keeper walks an L-shaped path: from the door spot (x 115.55) his x is
        // below 117.875, so he first heads for DeskTurn, and once he reaches x 117.93 he heads to
        // Desk.
        var target = yuri.position; if (State.briefed && !speaking) target = yuri.position.x < DeskTurn.x - 0.055f ? DeskTurn : Desk;
        // He counts as walking while more than 0.06 units (0.0036 squared) from the target; when
        // standing he turns to face the hero.
        var to = OpeningPlay.Flat(target - yuri.position); bool walking = to.sqrMagnitude > 0.0036f;
        if (walking) yuri.position = Vector3.MoveTowards(yuri.position, target, dt * 1.75f);
        else to = OpeningPlay.Flat(play.Hero.Pos - yuri.position);
        // He turns only when the flat direction is longer than about 0.15, which avoids spinning
        // when the hero stands right next to him.
        if (to.sqrMagnitude > 0.022f) yuri.rotation = Quaternion.RotateTowards(yuri.rotation, Quaternion.LookRotation(to), dt * (walking ? 360f : 160f));
        float wave = Mathf.Sin(clock * 2.05f), leg = walking ? Mathf.Sin(clock * 9.8f) * 23f : 0f;
        legA.localRotation = Quaternion.Euler(leg, 0f, 0f); legB.localRotation = Quaternion.Euler(-leg, 0f, 0f);
        // Head sway is stronger while he speaks.
        head.localRotation = Quaternion.Euler(speaking ? wave * 4f : wave * 1.4f, 0f, wave * 0.86f);
        hand.localRotation = Quaternion.Euler(speaking ? -13f + Mathf.Sin(clock * 4f) * 8f : -leg * 0.55f, 0f, 4f);
        // While he speaks, the mouth height swings between 0.016 and 0.031; at rest it is 0.013.
        mouth.localScale = new Vector3(0.075f, speaking ? 0.016f + 0.015f * Mathf.Abs(Mathf.Sin(clock * 18f)) : 0.013f, 0.013f);
    }
    void TickMimics(float dt) {
        // Health regenerates 1 per second in combat and 14 outside, capped at 100.
        bool combat = Idle && InCombat; biteCooldown = Mathf.Max(0f, biteCooldown - dt); warehouseHealth = Mathf.Min(100f, warehouseHealth + dt * (combat ? 1f : 14f));
        for (int i = 0; i < 3; i++) {
            if (burstAge[i] >= 0f) FrameDebris(i, dt);
            // Mimics with a disabled trigger (hidden or defeated) still finish their debris burst
            // but don't move.
            if (!receivers[i].enabled) continue;
            recoil[i] = Mathf.Max(0f, recoil[i] - dt);
            var p = live[i].position; var to = OpeningPlay.Flat(play.Hero.Pos - p); float sq = to.sqrMagnitude;
            // A mimic chases when the flat distance is between about 1.22 and 7 units (squared 1.5
            // to 49) and it has no recoil left, faster when wounded. It stays within 1.03 of its
            // home in x and between z 105.12 and home z + 0.46.
            if (combat && recoil[i] <= 0f && sq > 1.5f && sq < 49f) { p += to.normalized * (State.Wounded(i) ? 1.4f : 1.04f) * dt; p.x = Mathf.Clamp(p.x, MimicHomes[i].x - 1.03f, MimicHomes[i].x + 1.03f); p.z = Mathf.Clamp(p.z, 105.12f, MimicHomes[i].z + 0.46f); }
            // A bite lands within about 1.45 units (2.1 squared) unless the hero is rolling. One
            // shared cooldown of 0.75 s lets only one mimic bite at a time.
            if (combat && sq < 2.1f && biteCooldown <= 0f && play.Hero.RollPhase <= 0f) {
                warehouseHealth -= 15f; biteCooldown = 0.75f; play.Lens.Kinetic = Mathf.Max(play.Lens.Kinetic, 0.17f);
                // At zero health the hero respawns at the entrance with full health. Starting from
                // 100, seven bites 0.75 s apart (105 damage against about 4.5 regenerated) bring
                // it to zero. The return skips the remaining mimics this frame.
                if (warehouseHealth <= 0f) { warehouseHealth = 100f; play.Hero.Spawn(play.FloorAt(Entry), Vector3.right); play.Lens.Orient(Vector3.right, 2.5f); play.Toast("Снова у входа на склад", 2.5f); return; }
            }
            // Height is a bounce of up to 0.19 plus 0.36 per second of recoil left; the index
            // offset keeps the three mimics out of step.
            float phase = clock * (State.Wounded(i) ? 8f : 5.1f) + i * 2.2f; p.y = Floor + 0.19f * Mathf.Abs(Mathf.Sin(phase)) + 0.36f * recoil[i];
            live[i].position = p; if (sq > 0.04f) live[i].rotation = Quaternion.LookRotation(to);
            // The jaw opens between 12 and 39 degrees in time with the bounce.
            jaw[i].localRotation = Quaternion.Euler(-12f - 27f * Mathf.Abs(Mathf.Sin(phase)), 0f, 6f * Mathf.Sin(phase));
        }
    }
    void TickProps(float dt) {
        if (movingBox >= 0) {
            // A box is taken if State.Picked already counts past its index; otherwise it was the
            // wrong pick and goes back to its shelf.
            int idx = movingBox; boxAge += dt; bool taken = idx < State.Picked;
            // Fires once, on the frame boxAge crosses BoxDuration. A wrong box of index 3 or more
            // gets one of barks 4 to 6 in turn, with its flavour inserted; a wrong-order invoiced
            // box gets a toast naming the expected flavour.
            if (!taken && boxAge >= BoxDuration && boxAge - dt < BoxDuration) { Pulse(boxVia, Carton); if (idx >= 3) Bark(string.Format(barks[4 + sortJoke++ % 3], Flavors[idx]), 4f); else play.Toast("По накладной следующая: «" + Flavors[State.Picked] + "»", 3f); }
            float carry = Mathf.Clamp01(boxAge / BoxDuration), trash = Mathf.Clamp01((boxAge - BoxDuration) / BoxDuration);
            // A wrong box's slot is its shelf home, so its return leg ends where it started.
            var home = BoxHomes[idx]; var slot = taken ? pallet.TransformPoint(Slots[idx]) : home;
            // A taken box flies in one arc from the shelf past boxVia onto its slot. A wrong box
            // first flies to boxVia, then, once trash starts, arcs back down to the shelf.
            boxes[idx].position = taken ? Arc(home, boxVia, slot, Smooth(carry), 0.58f) : trash > 0f ? Arc(boxVia, Vector3.Lerp(boxVia, slot, 0.44f), slot, Smooth(trash), 0.56f) : Arc(home, Vector3.Lerp(home, boxVia, 0.5f), boxVia, Smooth(carry), 0.54f);
            boxes[idx].rotation = Quaternion.Euler(Mathf.Sin(carry * Mathf.PI) * 22f, 360f * (taken ? carry : carry + trash), Mathf.Sin((carry + trash) * Mathf.PI) * 18f);
            // When the flight ends the box is snapped and reparented by SetBox. A landed final box
            // sets a 1.2 s delay before the next auto talk.
            if (taken ? carry >= 1f : trash >= 1f) { movingBox = -1; boxAge = -1f; SetBox(idx, taken); if (taken) { Pulse(slot, Gold); play.Sound.Note(false); if (State.Picked == WorkshopWarehouse09.Boxes) sceneDelay = 1.2f; } }
        }
        // The forklift collider is enabled only once the repair animation finishes.
        if (repairAge >= 0f) { repairAge += dt; SetRepair(repairAge / RepairDuration); if (repairAge >= RepairDuration) { repairAge = -1f; forkBody.enabled = true; Bark(3, 4f); } }
        // At the end of the lift, SetPallet has parented the pallet to the forks, so it rides with
        // them during the drive.
        if (liftAge >= 0f) { liftAge += dt; SetPallet(liftAge / LiftDuration); if (liftAge >= LiftDuration) { liftAge = -1f; Pulse(pallet.position + Vector3.up * 0.3f, Violet); play.Sound.Note(false); } }
        // The forklift slides from ForkAt to ForkEnd while the wheels roll up to 7 m. A short
        // delay then lets the auto talk start.
        if (driveAge >= 0f) { driveAge += dt; float t = Smooth(driveAge / DriveDuration); forklift.position = Vector3.Lerp(ForkAt, ForkEnd, t); PoseForkliftWheels(t * 7f, true); if (driveAge >= DriveDuration) { driveAge = -1f; sceneDelay = 0.46f; } }
        lever.localRotation = Quaternion.RotateTowards(lever.localRotation, Quaternion.Euler(State.drove ? 49f : -35f, 0f, 0f), dt * 380f); leverControl.SetPilot(State.drove);
        // The wave grows from 0.36 to about 6.87 over 0.88 s, then hides.
        if (revealAge >= 0f) { revealAge += dt; Show(wave, revealAge < 0.88f); float w = 0.36f + revealAge * 7.4f; wave.localScale = new Vector3(w, 1f, w); if (revealAge >= 0.88f) revealAge = -1f; }
        // The pulse rises, widens, flattens and spins for 0.72 s.
        if (pulseAge >= 0f) { pulseAge += dt; Show(pulse, pulseAge < 0.72f); pulse.position = pulseAt + Vector3.up * pulseAge * 0.58f; float w = 0.18f + pulseAge * 1.7f; pulse.localScale = new Vector3(w, 1f - Mathf.Clamp01(pulseAge / 0.74f) * 0.9f, w); pulse.localRotation = Quaternion.Euler(0f, pulseAge * 118f, 0f); if (pulseAge >= 0.72f) pulseAge = -1f; }
        // The key floats beside the keeper for 5 s. Its scale reaches 1 after 0.25 s and shrinks
        // back to 0 over the last third of a second.
        if (keyAge >= 0f) { keyAge += dt; Show(lightKey, keyAge < 5f); lightKey.position = Face.position + yuri.forward * 0.45f + yuri.right * 0.36f + Vector3.up * (0.18f + 0.05f * Mathf.Sin(keyAge * 3f)); lightKey.rotation = Quaternion.Euler(13f, keyAge * 82f, 27f); lightKey.localScale = Vector3.one * Mathf.Min(1f, Mathf.Min(keyAge * 4f, (5f - keyAge) * 3f)); if (keyAge >= 5f) keyAge = -1f; }
    }
    /// <summary>
    /// Only one pulse exists, so a new call restarts it and recolours every segment.
    /// </summary>
    void Pulse(Vector3 p, Color c) { pulseAge = 0f; pulseAt = p; pulseColor = c; pulse.position = p; for (int i = 0; i < pulse.childCount; i++) Paint(pulse.GetChild(i).GetComponent<Renderer>(), pulseColor, true); }
    static float Smooth(float t) => Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t));
    /// <summary>
    /// A quadratic Bezier from a through via to b, plus a sine hop of height h. At t = 0.5 it gives
    /// 0.25a + 0.5via + 0.25b plus the full h.
    /// </summary>
    static Vector3 Arc(Vector3 a, Vector3 via, Vector3 b, float t, float h) => Vector3.Lerp(Vector3.Lerp(a, via, t), Vector3.Lerp(via, b, t), t) + Vector3.up * (h * Mathf.Sin(t * Mathf.PI));
    /// <summary>
    /// A landed box is parented to the pallet so it follows the lift and drive, and is turned 90
    /// degrees; otherwise it goes back to root at its shelf pose.
    /// </summary>
    void SetBox(int i, bool landed) { var b = boxes[i]; b.SetParent(landed ? pallet : root, true); b.SetPositionAndRotation(landed ? pallet.TransformPoint(Slots[i]) : BoxHomes[i], Quaternion.identity); if (landed) b.localRotation = Quaternion.Euler(0f, 90f, 0f); }
    void SetRepair(float t) {
        float p = Smooth(t);
        // Each part slides from its broken to its fixed pose with an arc whose peak grows with
        // index: 0.45, 0.64 and 0.83.
        for (int i = 0; i < repairParts.Length; i++) { var part = repairParts[i]; part.localPosition = Vector3.Lerp(brokenAt[i], fixedAt[i], p) + Vector3.up * (Mathf.Sin(p * Mathf.PI) * (0.45f + i * 0.19f)); part.localRotation = Quaternion.Slerp(brokenRot[i], fixedRot[i], p); }
        // The forks slide back and up, and the carriage drops its tilt and lift as p goes from 0
        // to 1.
        forks.localPosition = Vector3.Lerp(new Vector3(0f, 0.06f, 1.64f), new Vector3(0f, 0.23f, 1.35f), p); forkArt.localPosition = Vector3.up * (0.157f * (1f - p)); forkArt.localRotation = Quaternion.Euler(0f, 0f, -9f * (1f - p));
        // The loose wheel (wheels[3], which is also repairParts[2]) is grounded only once t
        // reaches 1, so it isn't snapped to the floor mid-flight.
        PoseForkliftWheels(0f, t >= 1f);
    }
    void SetPallet(float t) {
        // When done, the pallet is parented to the forks with a zero local pose, so it rides with
        // them.
        if (t >= 1f) { pallet.SetParent(forks, false); pallet.localPosition = Vector3.zero; pallet.localRotation = Quaternion.identity; return; }
        pallet.SetParent(root, true);
        float p = Smooth(t); var target = forks.position + Vector3.up * 1.4f;
        // For the first 60% of the eased time the pallet arcs toward a point 1.4 above the forks
        // with a 0.52 hop; for the rest it drops straight down onto them.
        var point = p < 0.6f ? Vector3.Lerp(PalletAt, target, p / 0.6f) + Vector3.up * 0.52f * Mathf.Sin(p / 0.6f * Mathf.PI) : Vector3.Lerp(target, forks.position, (p - 0.6f) / 0.4f);
        pallet.SetPositionAndRotation(point, Quaternion.Slerp(Quaternion.identity, forks.rotation, p));
    }
    void FrameDebris(int i, float dt) {
        // Pieces are shown for 0.57 s, then the burst ends.
        float age = burstAge[i] += dt; var d = debris[i]; Show(d, age < 0.57f);
        if (age >= 0.57f) { burstAge[i] = -1f; return; }
        d.position = burstAt[i];
        // Pieces fan out at a fixed angle step, move outward at 2.1 per second and follow y = age
        // × (2.35 − 4.8·age), which peaks near 0.29 at age 0.245; they shrink to zero at 0.57 s.
        for (int p = 0; p < d.childCount; p++) { var piece = d.GetChild(p); float a = p * 2.39996f; piece.localPosition = new Vector3(Mathf.Cos(a) * age * 2.1f, age * (2.35f - age * 4.8f), Mathf.Sin(a) * age * 2.1f); piece.localScale = new Vector3(0.13f, 0.1f, 0.18f) * (1f - age / 0.57f); piece.localRotation = Quaternion.Euler(p * 37 + age * 420f, p * 23 + age * 310f, 0f); }
    }
    internal void Dispose() {
        // The check on play.Magic skips unhooking when the magic object is already gone; the
        // events, the stage root and the glow material are released here.
        dispatch.Dispose(); if (play.Magic) { play.Magic.SparkContact -= Spark; foreach (var c in receivers) play.Magic.RemoveSparkReceiver(c); }
        play.Story.Spoken -= OnSpoken; if (root) UnityEngine.Object.Destroy(root.gameObject); if (glow) UnityEngine.Object.Destroy(glow);
    }

    /// <summary>
    /// Builds the fallback primitive figure and returns the head, mouth, gesture arm and both legs
    /// that TickYuri animates; the legs pivot at hip height.
    /// </summary>
    void BuildYuri(out Transform h, out Transform lips, out Transform arm, out Transform a, out Transform b) {
        var uniform = new Color(0.23f, 0.32f, 0.34f); var wool = new Color(0.49f, 0.36f, 0.23f); var skin = new Color(0.66f, 0.49f, 0.37f);
        var scarf = new Color(0.27f, 0.223f, 0.171f); var bag = new Color(0.37f, 0.313f, 0.271f); var paper = new Color(0.63f, 0.61f, 0.49f);
        a = Node(yuri, "Левая нога", new Vector3(-0.13f, 0.82f, 0f)); b = Node(yuri, "Правая нога", new Vector3(0.13f, 0.82f, 0f));
        foreach (var leg in new[] { a, b }) {
            Ball(leg, new Vector3(0f, -0.34f, 0f), new Vector3(0.211f, 0.77f, 0.216f), Slate, false);
            Ball(leg, new Vector3(0f, -0.735f, 0.065f), new Vector3(0.235f, 0.16f, 0.36f), Iron, false);
            Box(leg, new Vector3(0f, -0.785f, 0.064f), new Vector3(0.205f, 0.062f, 0.31f), Slate, false);
        }
        Ball(yuri, new Vector3(0f, 1.090f, 0f), new Vector3(0.670f, 0.730f, 0.392f), uniform, false);
        Ball(yuri, new Vector3(0f, 0.92f, 0.028f), new Vector3(0.55f, 0.44f, 0.385f), uniform, false);
        Box(yuri, new Vector3(0f, 1.166f, 0.197f), new Vector3(0.104f, 0.44f, 0.058f), paper, false);
        for (int s = -1; s <= 1; s += 2) {
            Box(yuri, new Vector3(s * 0.111f, 1.290f, 0.202f), new Vector3(0.110f, 0.27f, 0.047f), wool, false).localRotation = Quaternion.Euler(0f, 0f, s * 24f);
            Box(yuri, new Vector3(s * 0.179f, 1.01f, 0.194f), new Vector3(0.157f, 0.144f, 0.043f), wool, false);
            Box(yuri, new Vector3(s * 0.179f, 1.085f, 0.204f), new Vector3(0.162f, 0.035f, 0.046f), Brass, false);
        }
        Box(yuri, new Vector3(0f, 0.857f, 0.184f), new Vector3(0.46f, 0.082f, 0.075f), scarf, false);
        Box(yuri, new Vector3(0.026f, 0.861f, 0.228f), new Vector3(0.105f, 0.084f, 0.025f), Brass, false);
        Box(yuri, new Vector3(-0.187f, 1.223f, 0.209f), new Vector3(0.105f, 0.046f, 0.016f), Brass, false);
        h = Node(yuri, "Голова", new Vector3(0f, 1.632f, 0f));
        Ball(yuri, new Vector3(0f, 1.436f, 0.009f), new Vector3(0.19f, 0.22f, 0.182f), skin, false);
        Ball(h, new Vector3(0f, -0.010f, 0f), new Vector3(0.343f, 0.398f, 0.303f), skin, false);
        Ball(h, new Vector3(0f, -0.121f, 0.019f), new Vector3(0.283f, 0.212f, 0.269f), skin, false);
        Ball(h, new Vector3(0f, -0.142f, 0.087f), new Vector3(0.253f, 0.141f, 0.169f), scarf, false);
        Ball(h, new Vector3(0f, -0.031f, 0.157f), new Vector3(0.083f, 0.103f, 0.102f), skin, false);
        lips = Ball(h, new Vector3(0f, -0.103f, 0.173f), new Vector3(0.075f, 0.013f, 0.013f), Slate, false);
        for (int s = -1; s <= 1; s += 2) {
            Ball(h, new Vector3(s * 0.163f, -0.038f, 0.003f), new Vector3(0.060f, 0.105f, 0.07f), skin, false);
            Ball(h, new Vector3(s * 0.083f, 0.017f, 0.131f), new Vector3(0.081f, 0.043f, 0.035f), Paper, false);
            Ball(h, new Vector3(s * 0.081f, 0.016f, 0.153f), new Vector3(0.037f, 0.041f, 0.014f), Slate, false);
            Box(h, new Vector3(s * 0.086f, 0.058f, 0.137f), new Vector3(0.088f, 0.019f, 0.025f), scarf, false).localRotation = Quaternion.Euler(0f, 0f, s * -7f);
            Ball(h, new Vector3(s * 0.062f, -0.073f, 0.158f), new Vector3(0.129f, 0.035f, 0.045f), scarf, false).localRotation = Quaternion.Euler(0f, 0f, s * 13f);
            Ball(h, new Vector3(s * 0.144f, 0.066f, -0.015f), new Vector3(0.050f, 0.148f, 0.150f), bag, false);
        }
        Ball(h, new Vector3(0f, 0.157f, -0.023f), new Vector3(0.394f, 0.169f, 0.384f), uniform, false);
        Ball(h, new Vector3(0f, 0.113f, 0.104f), new Vector3(0.343f, 0.054f, 0.326f), uniform, false).localRotation = Quaternion.Euler(10f, 0f, 0f);
        Box(h, new Vector3(0f, 0.135f, 0.253f), new Vector3(0.078f, 0.027f, 0.018f), Brass, false);
        arm = Node(yuri, "Рука · жест", new Vector3(-0.303f, 1.33f, 0.015f)); var books = Node(yuri, "Рука · накладная", new Vector3(0.303f, 1.33f, 0.015f));
        Ball(arm, new Vector3(-0.046f, -0.235f, 0.033f), new Vector3(0.19f, 0.56f, 0.197f), uniform, false);
        Ball(arm, new Vector3(-0.044f, -0.504f, 0.069f), new Vector3(0.148f, 0.151f, 0.123f), skin, false);
        Ball(books, new Vector3(0.037f, -0.2f, 0.055f), new Vector3(0.189f, 0.48f, 0.191f), uniform, false);
        Ball(books, new Vector3(0.006f, -0.33f, 0.196f), new Vector3(0.164f, 0.128f, 0.261f), uniform, false);
        Ball(books, new Vector3(-0.035f, -0.33f, 0.335f), new Vector3(0.128f, 0.099f, 0.103f), skin, false);
        var register = Node(books, "Учётная книга", new Vector3(0.014f, -0.295f, 0.295f));
        register.localRotation = Quaternion.Euler(23f, 0f, -12f);
        Box(register, Vector3.zero, new Vector3(0.239f, 0.315f, 0.068f), Wood, false);
        Box(register, new Vector3(0f, 0f, -0.033f), new Vector3(0.209f, 0.268f, 0.012f), Paper, false);
        for (int i = 0; i < 5; i++) Box(register, new Vector3(0f, 0.061f - i * 0.033f, -0.041f), new Vector3(0.153f, 0.009f, 0.004f), Timber, false);
        Box(register, new Vector3(0f, 0.104f, -0.041f), new Vector3(0.077f, 0.042f, 0.024f), Brass, false);
    }
    /// <summary>
    /// Five top boards in alternating wood colours and three cross stringers under them, scaled to
    /// width w and length l.
    /// </summary>
    void Deck(Transform t, float w, float l) { for (int i = -2; i <= 2; i++) Box(t, new Vector3(i * w * 0.195f, 0.131f, 0f), new Vector3(w * 0.178f, 0.063f, l), i % 2 == 0 ? Timber : Wood, false); for (int s = -1; s <= 1; s++) Box(t, new Vector3(0f, 0.057f, s * l * 0.383f), new Vector3(w, 0.108f, l * 0.087f), Wood, false); }
    /// <summary>
    /// A carton with a tape strip down the front and over the top, a paper label and a thin rim at
    /// the top.
    /// </summary>
    void Crate(Transform t, Vector3 size, Color tape) { Box(t, Vector3.zero, size, Carton, false); Box(t, new Vector3(0f, 0f, -size.z * 0.5f - 0.003f), new Vector3(size.x * 0.34f, size.y * 0.99f, 0.008f), tape, false); Box(t, new Vector3(0f, size.y * 0.5f + 0.003f, 0f), new Vector3(size.x * 0.34f, 0.01f, size.z), tape, false); Box(t, new Vector3(0f, 0.013f, -size.z * 0.5f - 0.009f), new Vector3(size.x * 0.78f, size.y * 0.4f, 0.013f), Paper, false); Box(t, new Vector3(0f, size.y * 0.46f, -size.z * 0.5f - 0.003f), new Vector3(size.x * 1.01f, 0.022f, 0.012f), Timber, false); }
    /// <summary>
    /// The disguise is a deck with one large carton on it.
    /// </summary>
    void LoadedDummy(Transform t) { Deck(t, 1.17f, 0.87f); Crate(Node(t, "Картон", new Vector3(0f, 0.43f, 0f)), new Vector3(0.93f, 0.54f, 0.75f), Timber); }
    /// <summary>
    /// Builds a mimic on the same deck as the disguise and returns the jaw, whose pivot sits at the
    /// back edge so rotating it about x opens the lid.
    /// </summary>
    Transform BuildMimic(Transform t) {
        Deck(t, 1.17f, 0.87f); Box(t, new Vector3(0f, 0.288f, 0f), new Vector3(0.94f, 0.25f, 0.74f), Timber, false); Ball(t, new Vector3(0f, 0.455f, 0.058f), new Vector3(0.94f, 0.48f, 0.778f), Slate, false);
        var jaw = Node(t, "Верхняя челюсть", new Vector3(0f, 0.58f, -0.3f));
        Box(jaw, new Vector3(0f, 0.104f, 0.3f), new Vector3(1.01f, 0.22f, 0.78f), Carton, false); Box(jaw, new Vector3(0f, 0.221f, 0.31f), new Vector3(0.31f, 0.015f, 0.78f), Timber, false);
        for (int s = -1; s <= 1; s += 2) {
            Ball(jaw, new Vector3(s * 0.205f, 0.073f, 0.7f), new Vector3(0.14f, 0.107f, 0.039f), Violet, true); Ball(jaw, new Vector3(s * 0.205f, 0.073f, 0.717f), new Vector3(0.043f, 0.085f, 0.019f), Slate, false);
            // Adds three lower teeth, three upper teeth on the jaw and three splinter legs per
            // side.
            for (int p = 0; p < 3; p++) { Box(t, new Vector3(s * (0.085f + p * 0.137f), 0.37f, 0.367f - p * 0.018f), new Vector3(0.049f, 0.105f, 0.04f), Paper, false).localRotation = Quaternion.Euler(13f, 0f, s * (p * 8 + 4)); Box(jaw, new Vector3(s * (0.075f + p * 0.134f), -0.029f, 0.67f - p * 0.017f), new Vector3(0.052f, 0.095f, 0.045f), Paper, false).localRotation = Quaternion.Euler(-9f, 0f, s * (p * 6 + 3)); Box(t, new Vector3(s * (0.55f + p * 0.041f), 0.151f, -0.27f + p * 0.24f), new Vector3(0.25f, 0.081f, 0.103f), Wood, false).localRotation = Quaternion.Euler(0f, s * (p * 15 - 16), s * 19); }
        }
        return jaw;
    }
    Collider BuildForklift() {
        // The first two repair parts are new nodes at their fixed poses; the third is the front
        // right wheel.
        var spare = repairParts[0] = Node(forklift, "Кожух тяговой батареи", LiftCowl);
        var rams = repairParts[1] = Node(forklift, "Гидроцилиндры подъёма", LiftRams);
        for (int i = 0; i < 4; i++) {
            // The bit i & 1 mirrors x: i = 0 and 2 go left, 1 and 3 right; i below 2 are rear
            // wheels.
            Vector3 p = i < 2 ? LiftRearWheel : LiftFrontWheel; p.x *= ((i & 1) == 0) ? -1f : 1f;
            wheels[i] = Node(forklift, i < 2 ? "Заднее управляемое колесо" : "Переднее ведущее колесо", p);
            wheels[i].localRotation = Quaternion.Euler(0f, 0f, -90f);
        }
        // The fixed poses are read from the nodes as built; the broken poses below are where the
        // parts lie before the repair.
        repairParts[2] = wheels[3]; fixedAt[0] = spare.localPosition; fixedAt[1] = rams.localPosition; fixedAt[2] = wheels[3].localPosition; fixedRot[0] = fixedRot[1] = Quaternion.identity; fixedRot[2] = wheels[3].localRotation;
        brokenAt[0] = new Vector3(0.37f, 0.31f, -1.69f); brokenRot[0] = Quaternion.Euler(0f, -20f, 12f);
        brokenAt[1] = new Vector3(-0.86f, 0.235f, 0.63f); brokenRot[1] = Quaternion.Euler(-100f, 0f, 0f);
        brokenAt[2] = new Vector3(0.88f, 0.19f, 1.51f); brokenRot[2] = Quaternion.Euler(0f, 28f, 0f);
        forkArt = Node(forks, "Каретка и стальные вилы", Vector3.zero);
        // Loads the forklift mesh and spreads it over these eight nodes, so each moving part
        // carries its own geometry.
        Troll013Geometry.Mount("Opening/Forklift015/Forklift015", forklift, new[] { forklift, spare, rams, forkArt, wheels[0], wheels[1], wheels[2], wheels[3] }, material, false);
        var protection = forklift.gameObject.AddComponent<BoxCollider>();
        // The box collider covers the body and is enabled only after the repair (Reset and
        // TickProps).
        protection.center = new Vector3(0f, 0.83f, -0.245f); protection.size = new Vector3(1.24f, 1.50f, 2.10f);
        return protection;
    }
    /// <summary>
    /// Drops each wheel onto the floor below it plus its radius and spins it by meters / radius
    /// radians: 7 m on a front wheel of radius 0.268 gives about 1497 degrees.
    /// </summary>
    void PoseForkliftWheels(float meters, bool attached) {
        for (int i = 0; i < 4; i++) {
            if (i == 3 && !attached) continue;
            float radius = i < 2 ? LiftRearWheel.y : LiftFrontWheel.y; var w = wheels[i];
            // The probe starts at a fixed height above the floor so the floor query always looks
            // down from the same level.
            var probe = w.position; probe.y = 15.81f;
            var placed = probe; placed.y = play.FloorAt(probe).y + radius;
            float apron = Mathf.Max(123.2f - placed.x, Mathf.Max(0f, placed.x - 126.8f));
            // Inside that z band, a wheel whose x lies within its radius of the span from 123.2 to
            // 126.8 is lifted to ride over a rounded edge at 15.79: with radius 0.268 and distance
            // 0.1, it gives 15.79 + 0.249.
            if (placed.z >= 100.3f && placed.z <= 105.2f && apron < radius) placed.y = Mathf.Max(placed.y, 15.79f + Mathf.Sqrt(radius * radius - apron * apron));
            w.position = placed; w.localRotation = Quaternion.Euler(0f, 0f, -90f) * Quaternion.Euler(0f, meters / radius * Mathf.Rad2Deg, 0f);
        }
    }
    /// <summary>
    /// A gold key made of a glowing ring head and three bars for the shaft and bit.
    /// </summary>
    void BuildKey(Transform parent) {
        var ring = RingInto(parent, "Ушко ключа", Vector3.up * 0.14f, 0.096f, 14, Gold, 0.040f, true); ring.localRotation = Quaternion.Euler(90f, 0f, 0f);
        Box(parent, new Vector3(0f, -0.027f, 0f), new Vector3(0.039f, 0.248f, 0.036f), Gold, true); Box(parent, new Vector3(0.041f, -0.120f, 0f), new Vector3(0.101f, 0.039f, 0.033f), Gold, true); Box(parent, new Vector3(0.065f, -0.084f, 0f), new Vector3(0.034f, 0.048f, 0.034f), Gold, true);
    }
    Transform Ring(string n, Color tint, int sides, float size) => RingInto(root, n, Vector3.zero, 1f, sides, tint, size, true);
    /// <summary>
    /// Places `sides` boxes evenly on a circle of radius r, each turned to face outward. With r =
    /// 1, as Ring passes, localScale sets the world radius.
    /// </summary>
    Transform RingInto(Transform parent, string n, Vector3 p, float r, int sides, Color c, float size, bool emission = false) {
        var ring = Node(parent, n, p);
        for (int i = 0; i < sides; i++) { float deg = i * 360f / sides; Box(ring, Quaternion.Euler(0f, deg, 0f) * new Vector3(0f, 0f, r), new Vector3(size, size * 0.55f, size * 0.48f), c, emission).localRotation = Quaternion.Euler(0f, deg, 0f); }
        return ring;
    }
    /// <summary>
    /// Turns floor-relative y into world y.
    /// </summary>
    static Vector3 W(float x, float y, float z) => new Vector3(x, Floor + y, z);
    /// <summary>
    /// Positions are local, so child offsets are relative to the parent.
    /// </summary>
    static Transform Node(Transform parent, string n, Vector3 p) { var t = new GameObject(n).transform; t.SetParent(parent, false); t.localPosition = p; return t; }
    /// <summary>
    /// Skips SetActive when the state already matches.
    /// </summary>
    static void Show(Transform t, bool on) { if (t.gameObject.activeSelf != on) t.gameObject.SetActive(on); }
    /// <summary>
    /// One shared property block is cleared and refilled for each renderer, so colours vary without
    /// new material instances. The emission is 68% of the colour.
    /// </summary>
    void Paint(Renderer r, Color c, bool emission) { colorBlock.Clear(); colorBlock.SetColor("_Color", c); if (emission) colorBlock.SetColor("_EmissionColor", c * 0.68f); r.SetPropertyBlock(colorBlock); }
    Transform Box(Transform parent, Vector3 p, Vector3 size, Color color, bool emission = false) => Part(parent, PrimitiveType.Cube, p, size, color, emission);
    Transform Ball(Transform parent, Vector3 p, Vector3 size, Color color, bool emission = false) => Part(parent, PrimitiveType.Sphere, p, size, color, emission);
    /// <summary>
    /// Halves y because Unity's cylinder primitive is two units tall, so size.y is the full height.
    /// </summary>
    Transform Cylinder(Transform parent, Vector3 p, Vector3 size, Color color) => Part(parent, PrimitiveType.Cylinder, p, new Vector3(size.x, size.y * 0.5f, size.z), color, false);
    Transform Part(Transform parent, PrimitiveType type, Vector3 p, Vector3 size, Color c, bool emission) {
        var go = GameObject.CreatePrimitive(type); var t = go.transform; t.SetParent(parent, false); t.localPosition = p; t.localScale = size;
        // The collider is disabled at once because Destroy takes effect later; primitives must not
        // block linecasts or physics.
        var col = go.GetComponent<Collider>(); col.enabled = false; UnityEngine.Object.Destroy(col); var r = go.GetComponent<Renderer>();
        r.sharedMaterial = emission ? glow : material; Paint(r, c, emission);
        // Glowing parts cast and receive no shadows.
        if (emission) { r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; r.receiveShadows = false; }
        return t;
    }
    void Text(Transform p, string text, float size, Color col) {
        // A world-space text label using the built-in font, centred on its node.
        var m = p.gameObject.AddComponent<TextMesh>(); m.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf"); m.text = text; m.characterSize = size; m.fontSize = 56;
        m.anchor = TextAnchor.MiddleCenter; m.alignment = TextAlignment.Center; m.color = col; var r = m.GetComponent<Renderer>(); r.sharedMaterial = m.font.material; r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; r.receiveShadows = false;
    }
}
