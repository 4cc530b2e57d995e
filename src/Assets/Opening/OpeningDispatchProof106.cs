#if UNITY_EDITOR || UNITY_STANDALONE
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// Real warehouse-to-dispatch player proof.
///
/// Normal movement crosses the dispatch entry and wakes the active Paltletnik.
/// Every pallet is selected only by ordinary focused Leviosa; a deliberate
/// miss and seven total drops happen in one continuous free-fight transcript.
/// Defeat disables the encounter and leaves a grounded floor corpse. The parked
/// Gazelle's bed and cab walls stop ordinary Harry movement. The lever opens the
/// visible dock, all three real cargo pallets load in order through
/// campaign.json, and the truck departs and leaves the bay walkable. Ordinary
/// Hagrim E saves the result Wheel and completes lines five of five, exactly
/// one Sasha result cameo plays, and only then the finale Yard unlocks through
/// ordinary gameplay ticks.
/// </summary>
public sealed class OpeningDispatchProof106 : MonoBehaviour
{
    const float Dt = 1f / 30f;
    const string Flag = "-opening-dispatch-proof106";
    const string PassFile = "dispatch106.PASSED.txt";
    const string FailFile = "dispatch106.FAILED.txt";
    const string ReadySave = "dispatch106.campaign.json";
    static readonly int[] ExpectedLines = { 1050, 1051, 1052 };

    OpeningPlay g;
    string folder, save, stage = "startup";
    int ticks, warnAt = -1;
    bool finished, rolledThisWarning;
    Transform root, boss, truck, gate, lever, warning;
    Transform[] pallets, cargo;
    BoxCollider[] truckSolids;
    readonly List<string> notes = new List<string>(), engineErrors = new List<string>(), events = new List<string>();
    readonly List<int> lines = new List<int>();
    readonly List<string> shots = new List<string>();

    public static bool Requested
    {
        get { return Array.IndexOf(Environment.GetCommandLineArgs(), Flag) >= 0; }
    }

    WorkshopDispatch106 State { get { return g.Story.Faculty.warehouse.dispatch; } }

    public void Begin(OpeningPlay game, string proofFolder)
    {
        if (!Requested || game == null || !game.FullCampaign || !game.ProofInput ||
            game.FacultyPhoto || string.IsNullOrWhiteSpace(proofFolder) ||
            !Path.IsPathRooted(proofFolder) ||
            Path.GetFullPath(proofFolder).TrimEnd(Path.DirectorySeparatorChar) ==
            Path.GetFullPath(Application.persistentDataPath).TrimEnd(Path.DirectorySeparatorChar))
        {
            throw new ArgumentException("-opening-dispatch-proof106 requires a dedicated absolute -opening-proof directory in the campaign");
        }
        g = game; folder = Path.GetFullPath(proofFolder); save = Path.Combine(folder, "campaign.json");
        g.NodeSeen += OnLine; Application.logMessageReceived += OnLog;
        StartCoroutine(Guard(Run()));
    }

    void OnDestroy()
    {
        if (g != null) g.NodeSeen -= OnLine;
        Application.logMessageReceived -= OnLog;
    }

    void OnLine(int id) { lines.Add(id); }
    void OnLog(string text, string trace, LogType kind)
    {
        if (finished) return;
        if (kind == LogType.Exception || kind == LogType.Error || kind == LogType.Assert)
            engineErrors.Add(text + "\n" + trace);
        if (text.StartsWith("DISPATCH106_", StringComparison.Ordinal)) events.Add(text);
    }
    void Mark(string text) { notes.Add(ticks + " " + text); Debug.Log("OPEN_DISPATCH106 " + text); }
    static void Check(bool valid, string why) { if (!valid) throw new InvalidOperationException(why); }

    IEnumerator Guard(IEnumerator run)
    {
        Stack<IEnumerator> stack = new Stack<IEnumerator>(); stack.Push(run);
        while (stack.Count > 0)
        {
            object item = null; bool next = false; IEnumerator child;
            try
            {
                IEnumerator current = stack.Peek();
                next = current.MoveNext();
                if (next) item = current.Current;
                else stack.Pop();
            }
            catch (Exception error)
            {
                finished = true;
                string result = stage + " / tick " + ticks +
                                " / feet " + g.Hero.Pos.ToString("F3") + "\n" + error +
                                "\n" + string.Join("\n", notes.Concat(events).Concat(engineErrors));
                File.WriteAllText(Path.Combine(folder, FailFile), result);
                Debug.LogError("OPEN_DISPATCH106_FAIL " + result); Application.Quit(3); yield break;
            }
            if (next)
            {
                child = item as IEnumerator; if (child != null) stack.Push(child); else yield return item;
            }
        }
    }

    IEnumerator One(OpeningInput input = default(OpeningInput))
    { g.Tick(input, Dt); ticks++; yield return null; }

    IEnumerator Still(string name)
    {
        yield return new WaitForEndOfFrame();
        Texture2D captured = ScreenCapture.CaptureScreenshotAsTexture();
        Check(captured != null && captured.width > 0 && captured.height > 0, "no rendered frame for " + name);
        try
        {
            byte[] png = captured.EncodeToPNG();
            Check(png != null && png.Length > 64, "PNG encoding failed: " + name);
            string relative = Path.Combine("shots", name + ".png");
            File.WriteAllBytes(Path.Combine(folder, relative), png); shots.Add(relative);
        }
        finally { Destroy(captured); }
        yield return null;
    }

    IEnumerator Idle(int frames)
    { for (int i = 0; i < frames; i++) yield return One(); }

    Vector3 At(float x, float z) { return OpeningDispatch106.At(x, 0f, z); }
    Vector3 AimBoss { get { return boss.position + Vector3.up * 1.98f; } }
    Vector3 AimTruck { get { return truck.position + Vector3.up * 1.35f; } }

    Transform Need(string name)
    {
        Transform found = root.Find(name); Check(found, "missing dispatch object: " + name); return found;
    }

    OpeningInput Aim(Vector3 point)
    {
        Vector2 v = g.Lens.InputToLook(point);
        return new OpeningInput { yaw = Mathf.Clamp(v.x, -11f, 11f), pitch = Mathf.Clamp(v.y, -7f, 7f) };
    }

    Vector2 Move(Vector3 world, float yawDelta)
    {
        Vector3 local = Quaternion.Euler(0, -(g.Lens.Yaw + yawDelta), 0) * world;
        return new Vector2(local.x, local.z);
    }

    IEnumerator Walk(Vector3 dest, float range, string label)
    {
        stage = label;
        for (int tick = 0; tick < 380; tick++)
        {
            Vector3 delta = OpeningPlay.Flat(dest - g.Hero.Pos); float d = delta.magnitude;
            if (d < range && g.Hero.Speed < 0.3f && !g.Hero.Airborne) yield break;
            OpeningInput input = Aim(dest + Vector3.up * 1.42f);
            if (d >= range * .68f) input.move = Move(delta.normalized * Mathf.Clamp(d * 1.01f, .17f, 1f), input.yaw);
            yield return One(input);
        }
        Check(false, "could not walk to " + dest.ToString("F3"));
    }

    IEnumerator Sight(Vector3 p, int frames)
    { for (int i = 0; i < frames; i++) yield return One(Aim(p)); }

    void CameraOutsideTruck()
    {
        Vector3 eye = g.Lens.Cam.transform.position;
        Check(truckSolids.All(b => (b.ClosestPoint(eye) - eye).sqrMagnitude > 0.06f * 0.06f),
            "shoulder camera clipped the Gazelle at " + eye.ToString("F3"));
    }

    IEnumerator TruckWall(float z, float minX, float maxX, string section)
    {
        yield return Walk(At(109.35f, z), .18f, "approach parked Gazelle " + section);
        stage = "move straight into Gazelle " + section;
        for (int i = 0; i < 54; i++)
        {
            OpeningInput push = Aim(g.Hero.Pos + new Vector3(6f, 1.52f, 0f));
            push.move = Move(Vector3.left, push.yaw);
            yield return One(push);
            CameraOutsideTruck();
            Check(g.Hero.Pos.x >= minX, "Harry penetrated the parked Gazelle " + section);
        }
        Check(g.Hero.Pos.x <= maxX && g.Hero.Speed < .3f && !g.Hero.Airborne,
            "Harry never reached the " + section + " wall: " + g.Hero.Pos.ToString("F3"));
        Vector3 look = truck.position + Vector3.up * 1.25f;
        for (int i = 0; i < 25; i++) { yield return One(Aim(look)); CameraOutsideTruck(); }
        Mark("parked " + section + " stops Harry at " + g.Hero.Pos.ToString("F2") + "; rotated camera stayed outside");
        yield return Still("04b-gazelle-" + section + "-solid");
    }

    Vector3 AssertCorpse(float parkedBack)
    {
        Transform rig = boss.Find("Модель Паллетника");
        Transform shoulders = rig.Find("Плечи"), head = shoulders.Find("Голова");
        MeshRenderer[] all = rig.GetComponentsInChildren<MeshRenderer>();
        MeshRenderer[] pallet = Need("Паллета вместо дубины").GetComponentsInChildren<MeshRenderer>();
        Check(all.Length > 40 && all.Concat(pallet).All(r => r.bounds.min.z > parkedBack + .35f),
            "fallen troll, its head or dropped pallet projects into the Gazelle sweep");
        float lowest = rig.GetComponent<Troll013Geometry>().LowestWorldY(-1, new Rect(0, 0, 0, 0), 0f);
        Check(Mathf.Abs(lowest - 15.72f) < .025f && Mathf.Abs(rig.up.y) < .22f && head.position.y < 17.07f,
            "fallen troll is not lying on the floor: bottom=" + lowest.ToString("F3") + " head=" + head.position.ToString("F3"));
        Check(Quaternion.Angle(shoulders.Find("Левая рука").localRotation,
            shoulders.Find("Правая рука").localRotation) > 40f &&
              Quaternion.Angle(rig.Find("Левая нога").localRotation, rig.Find("Правая нога").localRotation) > 25f &&
              head.Find("upper eyelid").localPosition.y < -.12f &&
              !head.Find("large eye ivory").gameObject.activeSelf &&
              !head.Find("large eye ivory.001").gameObject.activeSelf,
            "fallen rig is stiff or its eyes are open");
        Mark("fallen rig and dropped pallet are grounded clear of the full truck sweep; asymmetric limbs and closed eyes");
        return Vector3.Lerp(shoulders.position, head.position, .38f);
    }

    bool Clear(Vector3 a, Vector3 b) { return !Physics.Linecast(a, b, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore); }

    float Focus(Vector3 at)
    {
        Camera cam = g.Lens.Cam;
        Vector3 v = cam.WorldToViewportPoint(at);
        if (v.z <= 0 || !Clear(cam.transform.position, at) || !Clear(g.Hero.Pos + Vector3.up * 1.4f, at))
            return float.PositiveInfinity;
        return new Vector2((v.x - .5f) * cam.aspect, v.y - .5f).magnitude;
    }

    void FightAlive()
    {
        Check(g.WorkshopCombat && g.WorkshopHealth > 0f,
            "left combat or died at " + g.Hero.Pos.ToString("F3"));
    }

    IEnumerator FightFrame(Vector3 aim, int spell = 0)
    {
        OpeningInput input = Aim(aim); input.choice = spell;
        bool active = warning.gameObject.activeInHierarchy;
        if (!active) { warnAt = -1; rolledThisWarning = false; }
        else if (warnAt < 0) warnAt = ticks;
        if (warnAt >= 0 && !rolledThisWarning && ticks - warnAt >= 10)
        {
            float x = g.Hero.Pos.x;
            float sign = x < 103.15f ? 1f : x > 108.85f ? -1f :
                (x < warning.position.x ? -1f : 1f);
            input.roll = true; input.move = Move(Vector3.right * sign, input.yaw);
            rolledThisWarning = true;
        }
        yield return One(input);
        if (State.Phase == Dispatch106Phase.Battle) FightAlive();
    }

    int Raised(float threshold)
    {
        for (int i = 0; i < pallets.Length; i++) if (pallets[i].position.y > 15.72f + threshold) return i;
        return -1;
    }

    Transform SelectPallet()
    {
        Vector3 eye = g.Hero.Pos + Vector3.up * 1.4f;
        return pallets.Where(p => p.gameObject.activeInHierarchy && OpeningPlay.Dist(p.position, g.Hero.Pos) < 8.6f &&
                Clear(eye, p.position + Vector3.up * .46f))
            .OrderBy(p => OpeningPlay.Dist(p.position, boss.position) + .32f * OpeningPlay.Dist(p.position, g.Hero.Pos))
            .FirstOrDefault();
    }

    IEnumerator Drop(int expected)
    {
        stage = "Leviosa contact " + expected;
        for (int before = State.Hits, attempt = 0; attempt < 5 && State.Hits == before; attempt++)
        {
            int selected = -1;
            for (int aimTick = 0; aimTick < 100 && selected < 0; aimTick++)
            {
                FightAlive();
                Transform target = SelectPallet();
                if (!target) { yield return FightFrame(AimBoss); continue; }
                Vector3 p = target.position + Vector3.up * .46f;
                bool cast = Focus(p) < .075f && g.Mana >= 15f && !g.Hero.Airborne;
                float mana = g.Mana; yield return FightFrame(p, cast ? 4 : 0);
                if (cast && g.Mana < mana - 10f)
                {
                    for (int r = 0; r < 7 && Raised(.04f) < 0; r++) yield return FightFrame(AimBoss);
                    selected = Raised(.04f);
                    Check(selected >= 0, "accepted Leviosa did not lift a rendered pallet");
                }
            }
            Check(selected >= 0, "no visible, focused Leviosa pallet within reach");
            bool high = false;
            for (int i = 0; i < 80 && Raised(.04f) >= 0; i++)
            {
                yield return FightFrame(AimBoss);
                if (!high && Raised(3.55f) == selected) { high = true; if (expected == 1 && attempt == 0) yield return Still("02-leviosa-airborne"); }
            }
            Check(high && Raised(.04f) < 0, "lift/fall animation did not resolve: pallet " + selected);
            if (State.Hits == before) Mark("missed drop " + (attempt + 1) + " at " + g.Hero.Pos.ToString("F2"));
        }
        Check(State.Hits == expected, "expected exactly one landed pallet, now hits=" + State.Hits);
        Check(events.Count(s => s.StartsWith("DISPATCH106_IMPACT ", StringComparison.Ordinal)) == expected, "impact log did not match contact count");
        Check(ReadSave().faculty.warehouse.dispatch.Hits == expected, "contact not committed to campaign.json");
        Mark("Leviosa impact " + expected + "/7 feet=" + g.Hero.Pos.ToString("F2"));
        if (expected == 1) yield return Still("03-first-impact");
    }

    FacultySave05 ReadSave() { return JsonUtility.FromJson<FacultySave05>(File.ReadAllText(save)); }

    IEnumerator Dialog(int first, int last, string screenshot)
    {
        stage = "Hagrim dialogue " + first;
        for (int i = 0; i < 42 && g.Hint != "Поговорить с Хагримом"; i++) yield return One();
        Check(g.Hint == "Поговорить с Хагримом" && !g.Story.Talking, "Hagrim is not interactable");
        yield return One(new OpeningInput { talk = true });
        Check(g.Story.Talking && g.Story.Line.id == first && g.Story.Line.who == "hagrim", "wrong dialogue after E");
        yield return Idle(24); yield return Still(screenshot);
        if (first != last)
        {
            yield return One(new OpeningInput { talk = true });
            Check(g.Story.Talking && g.Story.Line.id == last && g.Story.Line.who == "hagrim", "wrong briefing follow-up");
        }
        yield return One(new OpeningInput { talk = true });
        Check(!g.Story.Talking, "Hagrim dialogue did not finish through E");
    }

    IEnumerator Run()
    {
        Check(!File.Exists(Path.Combine(folder, PassFile)) && !File.Exists(Path.Combine(folder, FailFile)) &&
              !File.Exists(Path.Combine(folder, ReadySave)), "use a fresh run directory");
        Check(SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null, "rendered player required for screenshots");
        Directory.CreateDirectory(Path.Combine(folder, "shots"));
        Time.captureFramerate = 30; Application.targetFrameRate = 60; Application.runInBackground = true;
        yield return null;
        Check(File.Exists(save), "copy a real warehouse-complete campaign.json into -opening-proof before launch");
        FacultySave05 entry = ReadSave();
        FacultyProgress05 before = g.Story.Faculty;
        Check(entry.schema == 1 && !entry.inside && entry.faculty.DispatchReady &&
              entry.faculty.warehouse.leviosa && entry.faculty.warehouse.vaultKey &&
              entry.faculty.finale.checkpoint == 0 && before.DispatchReady && !g.IsInside &&
              before.worksReached && before.AllLinesRunning == 4 && State.Phase == Dispatch106Phase.Entry &&
              State.Hits == 0 && State.Loaded == 0 && !State.CameoSeen && !State.HasWheel,
            "not the pre-dispatch warehouse handoff");
        GameObject dispatchObject = GameObject.Find("Отгрузка • Паллетник и первая партия");
        Check(dispatchObject, "dispatch art root inactive or missing"); root = dispatchObject.transform;
        boss = Need("Тролль Паллетник"); truck = Need("Грузовик • Первая партия"); gate = Need("Створки отгрузочной рампы");
        lever = Need("Рычаг отгрузочной рампы"); warning = Need("Зона удара Паллетника");
        pallets = Enumerable.Range(1, 3).Select(q => Need("Боевая паллета · Левиоса " + q)).ToArray();
        cargo = Enumerable.Range(1, 3).Select(s => Need("Грузовая паллета · место " + s)).ToArray();
        SphereCollider receiver = boss.GetComponent<SphereCollider>();
        BoxCollider blocker = gate.GetComponent<BoxCollider>();
        truckSolids = truck.GetComponentsInChildren<BoxCollider>();
        Check(truckSolids.Length >= 3 && truckSolids.All(b => b.enabled && !b.isTrigger), "parked Gazelle does not have physical cab and bed sections");
        float parkedBack = truckSolids.Max(b => b.bounds.max.z);
        Check(receiver && !receiver.enabled && blocker && blocker.enabled && truck.gameObject.activeInHierarchy, "dispatch starting art is not asleep/closed/parked");
        float startingDist = g.Hero.Dist;
        yield return Walk(At(109.65f, 105f), .14f, "walk west through the real dispatch entry");
        Check(State.Phase == Dispatch106Phase.Battle && receiver.enabled && g.Hero.Dist - startingDist > 2.5f &&
              events.Contains("DISPATCH106_WAKE"), "walking did not wake the troll");
        Mark("warehouse checkpoint accepted; walked to active troll at " + g.Hero.Pos.ToString("F2"));
        for (int i = 0; i < 24; i++) yield return FightFrame(AimBoss);
        yield return Still("01-dispatch-awake");
        for (int i = 0; i < 24; i++) yield return FightFrame(g.Hero.Pos + new Vector3(0f, -2f, -4f));
        float beforeMana = g.Mana; yield return FightFrame(g.Hero.Pos + new Vector3(0f, -2f, -4f), 4);
        for (int i = 0; i < 18; i++) yield return FightFrame(AimBoss);
        Check(State.Hits == 0 && Raised(.04f) < 0 && g.Mana >= beforeMana - .1f, "wrong-aim Leviosa was accepted");
        Mark("wrong-aim [4] spent no mana and lifted nothing");
        for (int i = 1; i <= 7; i++) yield return Drop(i);
        Check(State.Phase == Dispatch106Phase.Brief && !receiver.enabled && pallets.All(p => !p.gameObject.activeInHierarchy), "troll defeat did not disarm boss/pallets");
        yield return Idle(27);
        Vector3 fallen = AssertCorpse(parkedBack);
        yield return Walk(At(109.15f, 106.56f), .15f, "walk to a view of the fallen troll outside the bed");
        yield return Sight(fallen, 24);
        Check(Focus(fallen) < .16f, "fallen troll was not visible from the normal gameplay camera");
        yield return Still("04-troll-defeated");
        yield return TruckWall(103.76f, 107.0f, 107.45f, "bed");
        yield return TruckWall(101.95f, 106.84f, 107.38f, "cab");
        yield return Walk(At(110.05f, 104.16f), .15f, "walk to Hagrim after troll fight");
        yield return Dialog(1050, 1051, "05-hagrim-briefing");
        Check(State.Phase == Dispatch106Phase.Lever && blocker.enabled && !State.HasWheel, "briefing skipped the required lever");
        yield return Walk(At(110.08f, 103.53f), .15f, "walk to dispatch lever");
        yield return Sight(lever.position + Vector3.up * 1.12f, 19);
        yield return Still("06-lever-closed");
        Check(g.Hint == "Потянуть рычаг" && State.Loaded == 0, "lever is not ready");
        Vector3 parked = truck.position;
        Vector3[] cargoHomes = cargo.Select(p => p.position).ToArray();
        yield return One(new OpeningInput { talk = true });
        Check(State.Phase == Dispatch106Phase.Loading && State.Loaded == 0,
            "E did not open the dock for loading");
        stage = "dock animation, cargo flights and truck departure";
        int attached = 0; bool cargoFlying = false, driving = false; float maxDrive = 0;
        for (int i = 0; i < 435 && State.Phase == Dispatch106Phase.Loading; i++)
        {
            yield return One(Aim(AimTruck));
            if (!cargoFlying && State.Loaded == 0 && cargo[0].position.y > cargoHomes[0].y + 1f)
            {
                Check(!blocker.enabled && truck.gameObject.activeInHierarchy &&
                      cargo[0].parent != truck, "cargo flight did not follow real gate opening");
                cargoFlying = true; yield return Still("07-gate-open-cargo-in-flight");
            }
            if (State.Loaded > attached)
            {
                Check(State.Loaded == attached + 1 && attached < 3 && cargo[attached].parent == truck,
                    "cargo not physically attached in order");
                attached++;
                Check(ReadSave().faculty.warehouse.dispatch.Loaded == attached, "loading slot was not committed");
                Mark("loaded cargo " + attached + "/3");
                if (attached == 3) yield return Still("08-three-pallets-on-truck");
            }
            if (State.Phase == Dispatch106Phase.Loading)
            {
                float drive = parked.z - truck.position.z;
                maxDrive = Mathf.Max(maxDrive, drive);
                if (drive > 1.8f && !driving)
                {
                    Check(attached == 3 && cargo.All(p => p.parent == truck) && truck.gameObject.activeInHierarchy,
                        "truck moved without full visible load");
                    driving = true; yield return Still("09-loaded-truck-driving");
                }
            }
        }
        Check(cargoFlying && attached == 3 && driving && maxDrive > 6f && State.Phase == Dispatch106Phase.Report &&
              !truck.gameObject.activeSelf && !blocker.enabled && !State.HasWheel && events.Contains("DISPATCH106_DEPARTED"),
            "truck did not physically load, drive down the ramp and depart");
        yield return Still("10-truck-departed");
        Check(ReadSave().faculty.warehouse.dispatch.Phase == Dispatch106Phase.Report, "departure not saved");
        Mark("truck travelled " + maxDrive.ToString("F2") + " m before disappearance; report awaits E");
        Check(truckSolids.All(b => !b.gameObject.activeInHierarchy), "departed Gazelle left physical obstacles behind");
        yield return Walk(At(109.35f, 103.76f), .13f, "return to the former bed approach after departure");
        yield return Walk(At(105.75f, 103.76f), .15f, "walk through the exact former bed wall after departure");
        Check(g.Hero.Pos.x < 106.05f, "the departed Gazelle still blocks the bay");
        Mark("ordinary walking crossed the same physical wall line after departure");
        yield return Walk(At(110.05f, 104.16f), .15f, "return to Hagrim after proving the cleared berth");
        yield return Dialog(1052, 1052, "11-hagrim-result");
        Check(lines.SequenceEqual(ExpectedLines) && State.Completed && State.HasWheel && before.AllLinesRunning == 5 &&
              !State.BattlefieldReady, "report did not award the Wheel, launch line five, or respect cameo gate");
        stage = "Sasha result cameo and finale checkpoint";
        bool cameo = false;
        for (int i = 0; i < 242 && before.finale.checkpoint != 1; i++)
        {
            Transform sasha = root.Find("Александра • приёмка отгрузки");
            yield return One(Aim(sasha ? sasha.position + Vector3.up * 1.35f : At(111.9f, 104.7f) + Vector3.up * 1.35f));
            if (!cameo && sasha && sasha.gameObject.activeInHierarchy && Focus(sasha.position + Vector3.up * 1.35f) < .18f)
            {
                Check(!State.BattlefieldReady, "battlefield unlocked before the cameo finished");
                Check(sasha.GetComponentsInChildren<MeshRenderer>().Any(r => r.enabled),
                    "Sasha model has no active renderer");
                cameo = true; yield return Still("12-sasha-dispatch-cameo");
            }
        }
        Check(cameo && State.BattlefieldReady && events.Contains("DISPATCH106_BATTLEFIELD_READY") &&
              before.finale.checkpoint == 1 && g.Objective.Contains("Выйти во двор Мануфактуры"),
            "did not unlock the untouched finale yard through ordinary ticks");
        Mark("result Wheel / lines 5/5 / Sasha cameo / finale Yard");
        yield return Still("13-finale-yard-checkpoint");
        yield return Walk(At(106f, 103.12f), .16f, "take the cleared dispatch exit towards the ramp");
        yield return Walk(At(106f, 99.6f), .16f, "cross the opened dock on foot");
        yield return Walk(At(106f, 93.4f), .17f, "leave the dispatch ramp for the courtyard");
        Check(before.finale.checkpoint == 1, "crossing the dock incorrectly started the finale");
        yield return Still("14-dispatch-exit-clear");
        FacultySave05 done = ReadSave();
        WorkshopDispatch106 past = done.faculty.warehouse.dispatch;
        Check(done.schema == 1 && !done.inside && done.faculty.DispatchReady && done.faculty.AllLinesRunning == 5 &&
              past.BattlefieldReady && past.HasWheel && past.Hits == 7 && past.Loaded == 3 &&
              done.faculty.finale.checkpoint == 1 && done.faculty.finale.reply == -1,
            "real campaign save did not contain the untouched finale Yard handoff");
        List<string> expectedEvents = new List<string> { "DISPATCH106_WAKE" };
        expectedEvents.AddRange(Enumerable.Range(1, 7).Select(n => "DISPATCH106_IMPACT " + n + "/7"));
        expectedEvents.AddRange(Enumerable.Range(1, 3).Select(n => "DISPATCH106_CARGO " + n + "/3"));
        expectedEvents.Add("DISPATCH106_DEPARTED");
        expectedEvents.Add("DISPATCH106_BATTLEFIELD_READY");
        Check(events.SequenceEqual(expectedEvents), "unexpected dispatch event sequence");
        Check(engineErrors.Count == 0, "engine errors: " + string.Join("\n", engineErrors));
        string checkpoint = Path.Combine(folder, ReadySave); File.Copy(save, checkpoint, false);
        Check(File.ReadAllBytes(save).SequenceEqual(File.ReadAllBytes(checkpoint)), "checkpoint copy differs from real player save");
        string result = "OPEN_DISPATCH106_PASS\n" + string.Join("\n", notes.Concat(events).ToArray()) +
            "\nlines=" + string.Join(",", lines.Select(n => n.ToString()).ToArray()) + "\nticks=" + ticks +
            "\ncheckpoint=" + checkpoint + "\n" + string.Join("\n", shots.ToArray()) + "\n";
        File.WriteAllText(Path.Combine(folder, PassFile), result);
        finished = true; Debug.Log("OPEN_DISPATCH106_PASS ticks=" + ticks + " checkpoint=" + checkpoint); Application.Quit();
    }
}
#endif
