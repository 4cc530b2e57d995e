/*
 * Builds and runs one workshop bay: the constructor creates a student actor, four trigger spheres
 * that act as chasing enemies, a repair beam with orbiting motes, and a box target for the repair
 * spell, then subscribes to spark hits. Progress is kept in the shared packing state. This class
 * moves it forward through its Enter, Contact, Repair, Toggle and Lever calls, then persists it
 * with Save. Tick runs the per-frame animation, the enemy chase and the health drain. Act, Spell,
 * Hint, Objective and ObjectivePoint answer input and UI queries from the same phase and Focus
 * logic. Sync has to run after each state change so that visibility and the line visuals match the
 * phase.
 */
using System;
using UnityEngine;

/// <summary>Workshop-packing bay: a swarm of Flavour Bugs chases the hero while the packing line
/// is broken. Aromatus staggers the bugs, Reparo mends the rollers, and three switches plus the
/// lever start a correct run.</summary>
internal sealed class OpeningPacking08 {
    internal const string Relic = "Короб Основательницы";
    private readonly OpeningPlay play;
    private readonly OpeningPackingLine08 line;
    private readonly OpeningHallActor actor;
    private readonly Transform root, student, effects;
    /// <summary>
    /// Index i is shared by receivers, stagger, SpawnAt and bit i of the state's deadMask.
    /// </summary>
    private readonly SphereCollider[] receivers = new SphereCollider[4];
    /// <summary>
    /// Seconds left during which bug i neither moves nor counts as hurting the hero. Spark sets 0.4
    /// and Aromatus sets 3.2.
    /// </summary>
    private readonly float[] stagger = new float[4];
    private readonly MeshRenderer[] motes = new MeshRenderer[12];
    private readonly LineRenderer repairRay;
    private readonly BoxCollider repairReceiver;
    /// <summary>
    /// repairAge is -1 while no repair animation plays, otherwise the elapsed seconds. aromaAge is
    /// the Aromatus cooldown remaining. health runs from 0 to 100.
    /// </summary>
    private float clock, repairAge = -1f, resultAge, aromaAge, health = 100;
    /// <summary>
    /// The phase last applied by Sync. Starting at -1 means the first Tick always resyncs.
    /// </summary>
    private int visualPhase = -1;

    /// <summary>Bay-local coordinates of the packing bay.</summary>
    internal static Vector3 At(float x, float y, float z) => FacultyProps05.W(x, y, z);
    internal static readonly Vector3 Entry = At(66.8f, 0, 106), Exit = At(82.7f, 0, 106),
        HermiFeet = At(77.32f, 0, 107.77f), RepairAt = At(74.4632f, 1.25f, 110.49f),
        LeverAt = At(79.18f, 1.12f, 108.58f);
    internal static readonly Vector3[] SwitchAt = { At(70.18f, 1.34f, 109.22f), At(73.36f, 1.34f, 109.22f),
        At(76.47f, 1.34f, 109.22f) };
    private static readonly Vector3[] SpawnAt = { At(68.22f, 1.26f, 104.94f), At(72f, 1.26f, 107.33f),
        At(75.86f, 1.26f, 104.51f), At(80.07f, 1.26f, 106.74f) };

    internal Transform Face => actor.Face;
    private WorkshopPacking08 State => play.Story.Faculty.packing;
    private bool Open => play.Ready && play.Story.Faculty.phase == FacultyPhase05.Complete;
    private bool Idle => Open && !play.IsInside && !play.Paused && !play.Journal &&
        !play.Hero.Broom && play.Curtain < 0.001f && !play.Story.Talking;
    /// <summary>
    /// The x/z box is tested on the raw hero position, unlike the At-built points. Height must lie
    /// within 1.35 of the bay floor level given by At(0,0,0).
    /// </summary>
    private bool InBay => play.Hero.Pos is { x: >= 66.42f and < 81.87f, z: >= 100.5f and <= 115.65f } &&
        Mathf.Abs(play.Hero.Pos.y - At(0, 0, 0).y) < 1.35f;
    internal bool InCombat => Idle && InBay && State.phase == WorkshopPacking08.Battle;
    internal float CombatHealth => health;
    internal SphereCollider Receiver(int index) => receivers[index];
    internal Transform Package(int index) => line.Package(index);
    internal int PackageCount => line.PackageCount;
    internal Transform Product(int package, int slot) => line.Product(package, slot);
    internal int VisiblePackages => line.VisiblePackages;

    internal OpeningPacking08(OpeningPlay play, Transform env) {
        this.play = play;
        root = new GameObject("III • цех упаковки").transform;
        root.SetParent(env, true);
        line = new OpeningPackingLine08(env, root);
        student = new GameObject("Герми в цехе упаковки").transform;
        student.SetParent(root, false);
        actor = play.Hall.CreateWorkshopStudent(student, "hermi", play.FloorAt(HermiFeet), 0);
        play.Magic.IgnoreActor(student);
        var shades = new FacultyShade06.Set(root);
        // Each bug is a 0.55-radius trigger sphere registered as a spark receiver, so hits on it
        // reach Spark through SparkContact.
        for (int i = 0; i < receivers.Length; i++) {
            var node = new GameObject("Упаковка • Безвкусник " + (i + 1)).transform;
            node.SetParent(root, false);
            node.position = SpawnAt[i];
            var sphere = receivers[i] = node.gameObject.AddComponent<SphereCollider>();
            sphere.center = Vector3.up * 0.045f;
            sphere.radius = 0.55f;
            sphere.isTrigger = true;
            shades.Add(node, root, 8 + i, false);
            play.Magic.AddSparkReceiver(sphere);
        }
        // Репаро — golden wand-to-rollers thread plus sparks around the rollers.
        effects = new GameObject("Репаро • золотые нити").transform;
        effects.SetParent(root, false);
        repairRay = effects.gameObject.AddComponent<LineRenderer>();
        repairRay.sharedMaterial = line.Light;
        repairRay.useWorldSpace = true;
        // Five points match Tick's samples at s = 0, 0.25, 0.5, 0.75, 1.
        repairRay.positionCount = 5;
        repairRay.startWidth = 0.022f;
        repairRay.endWidth = 0.013f;
        for (int i = 0; i < motes.Length; i++)
            motes[i] = line.Piece(effects, "Искра Репаро", PrimitiveType.Sphere, Vector3.zero,
                Vector3.one * 0.034f, line.Light);
        var aim = new GameObject("Прицел • сломанные ролики").transform;
        aim.SetParent(root, false);
        aim.position = RepairAt;
        repairReceiver = aim.gameObject.AddComponent<BoxCollider>();
        repairReceiver.isTrigger = true;
        repairReceiver.size = new Vector3(0.87f, 0.57f, 1.32f);
        // Dispose removes this handler again. If Dispose is never called, Magic keeps calling into
        // this object.
        play.Magic.SparkContact += Spark;
        // Reset needs effects, receivers and line, so it must come after they are built.
        Reset();
    }

    internal void Dispose() {
        // Unity's bool check on the object skips unsubscribing once Magic has been destroyed.
        if (play.Magic) {
            play.Magic.SparkContact -= Spark;
            foreach (var sphere in receivers) play.Magic.RemoveSparkReceiver(sphere);
        }
        line.Dispose();
        if (root) UnityEngine.Object.Destroy(root.gameObject);
    }

    /// <summary>
    /// Resets only the transient fields and bug positions. Persistent progress in State is left as
    /// is and only passed on to line.Reset.
    /// </summary>
    internal void Reset() {
        clock = resultAge = aromaAge = 0;
        repairAge = -1;
        health = 100;
        Array.Clear(stagger, 0, stagger.Length);
        for (int i = 0; i < receivers.Length; i++) receivers[i].transform.position = SpawnAt[i];
        effects.gameObject.SetActive(false);
        line.Reset(State, play.Story.Faculty.marking.Running);
        Sync();
    }

    /// <summary>
    /// Bug i is active only while the bay is Open, the phase is Battle and bit i of deadMask is
    /// clear. For example, deadMask 0b0101 leaves bugs 1 and 3 active.
    /// </summary>
    private void Sync() {
        var packing = State;
        visualPhase = packing.phase;
        student.gameObject.SetActive(Open);
        for (int i = 0; i < receivers.Length; i++)
            receivers[i].gameObject.SetActive(Open && packing.phase == WorkshopPacking08.Battle &&
                (packing.deadMask & (1 << i)) == 0);
        // The repair target is enabled only during Puzzle before the repair, so AimRepair fails at
        // any other time.
        repairReceiver.enabled = Open && packing.phase == WorkshopPacking08.Puzzle && !packing.repaired;
        line.Apply(packing);
    }

    /// <summary>
    /// Syncs visuals first so they match the state being stored.
    /// </summary>
    private void Save() { Sync(); play.Story.Store(); }

    private void Say(string text, float time) {
        play.Toast("Герми  ·  " + text, time);
        play.Sound.Say("hermi", text);
    }

    /// <summary>
    /// State.Contact decides whether the hit counts. Only then is the bug frozen for 0.4 s and
    /// progress saved.
    /// </summary>
    private void Spark(SphereCollider collider) {
        if (!Idle || State.phase != WorkshopPacking08.Battle) return;
        int index = Array.IndexOf(receivers, collider);
        if (index < 0 || !State.Contact(index)) return;
        stagger[index] = 0.4f;
        Save();
    }

    internal void Tick(float dt) {
        if (!play.Ready || play.Paused || play.Journal || play.IsInside) return;
        // Catches phase changes made outside this class, for example by dialogue, and any change
        // in Open.
        if (visualPhase != State.phase || student.gameObject.activeSelf != Open) Sync();
        if (!Open) return;
        clock += dt;
        aromaAge = Mathf.Max(0, aromaAge - dt);
        actor.Pose(play.Story.Line?.who, student.InverseTransformPoint(play.Hero.Pos), dt);
        line.Tick(State, dt, play.Marking?.MarkedOutput == true);
        if (repairAge >= 0) {
            repairAge += dt;
            if (repairAge > 0.83f) { effects.gameObject.SetActive(false); repairAge = -1; }
            else {
                // strength = sin(πt) is 0 at the start and end of the 0.83 s effect and 1 at its
                // middle, so the motes swell out and collapse back. The ray shows only while t <
                // 0.48, about 0.4 s.
                float t = Mathf.Clamp01(repairAge / 0.83f), strength = Mathf.Sin(Mathf.PI * t);
                var wand = play.Harry.WandTip.position;
                repairRay.enabled = t < 0.48f;
                for (int i = 0; i < 5; i++) {
                    // The arch term 0.16·sin(sπ) is zero at s = 0 and s = 1, so the ray stays
                    // pinned to the wand tip and RepairAt while its middle wiggles.
                    float s = i * 0.25f;
                    repairRay.SetPosition(i, Vector3.Lerp(wand, RepairAt, s) +
                        Vector3.up * (0.16f * Mathf.Sin(s * Mathf.PI) * Mathf.Sin(s * 5 + clock * 22)));
                }
                for (int i = 0; i < motes.Length; i++) {
                    // 2.39996 rad is the golden angle, which spreads the 12 motes evenly around
                    // the rollers.
                    float a = i * 2.39996f + t * 7;
                    var mote = motes[i].transform;
                    mote.position = RepairAt + new Vector3(Mathf.Cos(a) * 0.47f,
                        0.08f + t * 0.63f + 0.14f * Mathf.Sin(a * 2), Mathf.Sin(a) * 0.49f) * strength;
                    mote.localScale = Vector3.one * (0.051f * (1 - t));
                }
            }
        }
        // Everything below needs the hero idle and inside the bay.
        if (!Idle || !InBay) return;
        // Entry triggers only while the hero is grounded.
        if (State.phase == WorkshopPacking08.Approach && !play.Hero.Airborne && State.Enter()) {
            Say("Гарри! Ароматус — клавиша 1! Их тут целая стая!", 4);
            Save();
        }
        if (State.phase == WorkshopPacking08.Result) {
            resultAge += dt;
            // After 2.3 s in Result, walking within 4.4 of the student starts the result dialogue
            // without a key press.
            if (resultAge >= 2.3f && Near(Face.position, 4.4f)) play.BeginFaculty(WorkshopPacking08.ResultNode);
        }
        if (!InCombat) return;
        // Counts bugs close enough to drain health this frame.
        int inside = 0;
        for (int i = 0; i < receivers.Length; i++) {
            var f = receivers[i].transform;
            if (!f.gameObject.activeSelf) continue;
            var p = f.position;
            var toHero = OpeningPlay.Flat(play.Hero.Pos - p);
            float d = toHero.magnitude;
            stagger[i] -= dt;
            // Staggered bugs skip movement and are never counted in inside.
            if (stagger[i] <= 0) {
                // Bugs stop advancing within 1.72 of the hero. Another active bug closer than
                // √1.12 ≈ 1.06 adds a 0.65 push away from it.
                var heading = d > 1.72f ? toHero.normalized : Vector3.zero;
                for (int j = 0; j < receivers.Length; j++)
                    if (j != i && receivers[j].gameObject.activeSelf) {
                        var separate = OpeningPlay.Flat(p - receivers[j].transform.position);
                        if (separate.sqrMagnitude < 1.12f) heading += separate.normalized * 0.65f;
                    }
                // The heading is clamped to length 1, so speed is at most 0.44 units/s when Lit
                // and 0.91 otherwise.
                var move = Vector3.ClampMagnitude(heading, 1) * (play.Lit ? 0.44f : 0.91f) * dt;
                p.x = Mathf.Clamp(p.x + move.x, 67.28f, 80.72f);
                p.z = Mathf.Clamp(p.z + move.z, 104.29f, 107.5f);
                // A rolling hero (RollPhase > 0) is not hurt.
                if (d < 2.16f && play.Hero.RollPhase <= 0) inside++;
            }
            // Bobs each bug around height 1.27, with a per-index phase offset so they do not move
            // in step.
            p.y = (At(0, 1.27f + 0.12f * Mathf.Sin(clock * 1.92f + i * 1.55f), 0)).y;
            f.position = p;
            if (toHero.sqrMagnitude > 0.01f) f.rotation = Quaternion.LookRotation(toHero);
        }
        // With no bug in range, health regenerates 3 per second up to 100.
        if (inside == 0) {
            health = Mathf.Min(100, health + 3 * dt);
            return;
        }
        // Drains 6 per bug per second. Two bugs take about 8.3 s to empty a full bar.
        health -= inside * dt * 6;
        play.Lens.Kinetic = Mathf.Max(play.Lens.Kinetic, 0.077f);
        // At zero, health refills and the hero respawns west of the entry facing +x. Bugs keep
        // their positions.
        if (health <= 0) {
            health = 100;
            var p = At(64.38f, 0, 106);
            play.Hero.Spawn(play.FloorAt(p), Vector3.right);
            play.Lens.Orient(Vector3.right, 3);
            play.Toast("Снова у входа в цех", 2.5f);
        }
    }

    private bool Near(Vector3 p, float r) => OpeningPlay.Dist(play.Hero.Pos, p) <= r &&
        Mathf.Abs(play.Hero.Pos.y - p.y) < 2.2f;
    /// <summary>
    /// Returns 0–2 for the nearest switch, 3 to talk, 4 for the lever, and -1 for nothing.
    /// &amp;&amp; binds tighter than ||, so talking is allowed in Intro, or in Result once 2.3 s
    /// have passed.
    /// </summary>
    private int Focus() {
        if (!Idle || !InBay) return -1;
        var packing = State;
        if ((packing.phase == WorkshopPacking08.Intro || packing.phase == WorkshopPacking08.Result && resultAge >= 2.3f) && Near(Face.position, 2.4f)) return 3;
        if (packing.phase == WorkshopPacking08.Puzzle) {
            // Keeps the closest switch within 1.45.
            int best = -1; float bd = 1.45f;
            for (int i = 0; i < 3; i++) {
                float d = OpeningPlay.Dist(play.Hero.Pos, SwitchAt[i]);
                if (d < bd && Near(SwitchAt[i], 1.45f)) { best = i; bd = d; }
            }
            return best;
        }
        // The lever is offered only in Ready, and only while no repair animation is playing.
        return repairAge < 0 && Near(LeverAt, 1.85f) && packing.phase == WorkshopPacking08.Ready ? 4 : -1;
    }

    internal bool Act() {
        int f = Focus();
        if (f < 0) return false;
        // The same focus value opens the intro or the result dialogue, depending on phase.
        if (f == 3) return play.BeginFaculty(State.phase == WorkshopPacking08.Result ? WorkshopPacking08.ResultNode : WorkshopPacking08.IntroNode);
        if (f == 4) {
            if (!State.Lever()) return false;
            resultAge = 0;
            Save();
            play.Sound.Note(false);
            play.Toast("Линия запущена: 3/5  ·  Реликвия: Короб Основательницы", 4);
            return true;
        }
        // State.Toggle validates the switch. A rejected toggle plays no sound and saves nothing.
        if (!State.Toggle(f)) return false;
        play.Sound.Note(false);
        Save();
        return true;
    }

    /// <summary>
    /// Casts 15 units from the lens. The mask skips layer 2, Unity's Ignore Raycast layer, and
    /// triggers are included because the target is one. The first hit must be the repair box
    /// itself.
    /// </summary>
    private bool AimRepair() =>
        repairReceiver.enabled && Near(RepairAt, 9) && Physics.Raycast(play.Lens.Ray, out var hit, 15,
            ~(1 << 2), QueryTriggerInteraction.Collide) && hit.collider == repairReceiver;

    /// <summary>
    /// Returning true means the key was consumed, even when cooldown or missing mana stopped the
    /// spell.
    /// </summary>
    internal bool Spell(int number) {
        if (!Idle || !InBay) return false;
        if (number == 1 && InCombat && play.Story.Faculty.HasAromatus) {
            if (aromaAge > 0 || !play.SpendFacultyMana(30)) return true;
            var aim = play.Lens.Aim();
            // If the aim point is more than 18 away, it falls back to 8 units ahead of the hero
            // and 1 up.
            if (Vector3.Distance(play.Hero.Pos, aim) > 18)
                aim = play.Hero.Pos + play.Hero.Root.forward * 8 + Vector3.up;
            for (int i = 0; i < receivers.Length; i++)
                if (Vector3.Distance(receivers[i].transform.position, aim) < 5.7f) stagger[i] = 3.2f;
            line.Aroma(aim);
            aromaAge = 5.8f;
            play.Sound.Note(false);
            return true;
        }
        if (number != 2 || !State.reparo || State.repaired || State.phase != WorkshopPacking08.Puzzle) return false;
        if (!AimRepair()) {
            play.Toast("Репаро [2]  ·  Наведи прицел на сломанные ролики", 2.2f);
            return true;
        }
        // Repair costs 9 mana. The animation and save run only if State.Repair accepts.
        if (!play.SpendFacultyMana(9) || !State.Repair()) return true;
        repairAge = 0;
        effects.gameObject.SetActive(true);
        line.StartRepair();
        play.Sound.Note(false);
        Save();
        return true;
    }

    /// <summary>
    /// Follows Focus priority: talk, lever, switch. The repair hint shows only when nothing else is
    /// focused and the target is under the crosshair.
    /// </summary>
    internal string Hint {
        get {
            int f = Focus();
            if (f == 3) return "Поговорить с Герми";
            if (f == 4) return "Потянуть рычаг упаковщика";
            if (f >= 0) return "Повернуть стрелку " + (f + 1) + " · " +
                    OpeningPackingLine08.Direction(f, State.Correct(f));
            return Idle && InBay && AimRepair() ? "Репаро [2] — починить ленту" : "";
        }
    }

    internal string Objective {
        get {
            var packing = State;
            switch (packing.phase) {
                case WorkshopPacking08.Approach: return "Пройти в цех упаковки";
                case WorkshopPacking08.Battle: return "Искра: Безвкусники · " + packing.Remaining;
                case WorkshopPacking08.Intro: return "Поговорить с Герми";
                case WorkshopPacking08.Puzzle:
                    return (packing.repaired ? "Лента починена" : "Починить ленту «Репаро» [2]") +
                        " · Стрелки " + packing.CorrectCount + "/3";
                case WorkshopPacking08.Ready: return "Запустить упаковщик рычагом";
                case WorkshopPacking08.Result: return "Герми · Короб Основательницы";
                default: return "Пройти в цех маркировки";
            }
        }
    }

    /// <summary>
    /// In Battle this points at the first active bug. In Puzzle it points at the rollers until they
    /// are repaired, then at the first wrong switch, then at the lever.
    /// </summary>
    internal Vector3 ObjectivePoint {
        get {
            var packing = State;
            switch (packing.phase) {
                case WorkshopPacking08.Approach: return Entry + Vector3.up * 1.6f;
                case WorkshopPacking08.Battle:
                    foreach (var collider in receivers) if (collider.gameObject.activeInHierarchy) return collider.bounds.center;
                    return Entry + Vector3.up;
                case WorkshopPacking08.Intro: case WorkshopPacking08.Result: return Face.position;
                case WorkshopPacking08.Puzzle:
                    if (!packing.repaired) return RepairAt;
                    for (int i = 0; i < 3; i++) if (!packing.Correct(i)) return SwitchAt[i];
                    return LeverAt;
                case WorkshopPacking08.Ready: return LeverAt;
                default: return Exit + Vector3.up * 1.6f;
            }
        }
    }
}
