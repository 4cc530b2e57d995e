/*
 * Maps positions in the factory district to display area names and drives a scripted on-foot walk
 * through that district, checking each step and counting door crossings. It also provides a
 * character mount that switches between a human figure and a cat, and an offscreen portrait
 * session. Begin on the walk harness builds an ordered list of target legs in Configure.
 * LateUpdate then steers the hero toward each leg through TickControl, which validates every step
 * and updates crossing counters, and the run ends by writing PASSED.txt or FAILED.txt and quitting
 * with an exit code. The mount is bound by its workshop and forwards talk and photo requests to
 * it, which the portrait session uses before placing the hero and camera and saving frames.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

// Shared contract of the one finished factory district/route.  It has no scene
// graph dependency: the standalone proof script repeats the same coordinates,
// while OpeningPlay uses them for explicit locator trails.
public static class OpeningDistrictGuide {
    /// <summary>
    /// Its y is reused by At as the nominal height of every district leg; steering compares only
    /// flat distances.
    /// </summary>
    public static readonly Vector3 Door = new Vector3(40f, 15.7f, 100f);
    /// <summary>
    /// Six room labels, one per 16-unit slice of x starting at 34.
    /// </summary>
    static readonly string[] Rooms = { "ВАРКА", "ФАСОВКА", "УПАКОВКА", "МАРКИРОВКА", "ОТГРУЗКА", "СЕБЕРГОТТС" };

    /// <summary>
    /// Returns null outside the district box. Inside the inner band (x 34–130, z 100–116, below y
    /// 26) it picks a room label, and anywhere else in the box it picks the yard label.
    /// </summary>
    public static string Area(Vector3 p) {
        if (p.y < 11f || p.y > 36f || p.x < 32f || p.x > 134f || p.z < 88f || p.z > 120f) return null;
        if (p.x >= 34f && p.x < 130f && p.z >= 100f && p.z <= 116f && p.y < 26f) {
            // Example: x=60 gives (60-34)/16=1.625, floored to 1, the second room; x=129 gives
            // 5.9, so 5. The clamp keeps the index within 0..5.
            int i = Mathf.Clamp(Mathf.FloorToInt((p.x - 34f) / 16f), 0, 5);
            return "МАНУФАКТУРА  /  " + Rooms[i];
        }
        return "МАНУФАКТУРА  /  ДВОР";
    }
}

// Standalone harness.  Start from the hall checkpoint, walk the public
// work route out/through/back around every front+interior door, confirming
// each crossing exactly once before leaving the finished Manufactur district.
public sealed class OpeningDistrictProof : MonoBehaviour {
    /// <summary>
    /// Fixed simulation step of about one thirtieth of a second per tick.
    /// </summary>
    const float Dt = 0.033333335f;

    /// <summary>
    /// One route target: flat arrival radius, optional screenshot name, and the yaw and pitch to
    /// settle on before that screenshot.
    /// </summary>
    struct Leg {
        public Vector3 dest;
        public string name;
        public string capture;
        public float yaw, pitch, rad;
        public Leg(Vector3 q, string n, float radius, string shot, float look, float tilt) {
            dest = q; name = n; rad = radius; capture = shot; yaw = look; pitch = tilt;
        }
    }

    readonly List<Leg> legs = new List<Leg>();
    /// <summary>
    /// X positions of the six front doors. They serve both as route points (indices 1–5) and as the
    /// ±2.1 windows where z=100 crossings are counted.
    /// </summary>
    readonly float[] front = { 40f, 58f, 74f, 90f, 106f, 125f };
    /// <summary>
    /// Gallery stops along z=106. Consecutive stops straddle the internal doors at x=50+16i, so
    /// each hop crosses exactly one door.
    /// </summary>
    readonly float[] middles = { 42f, 58f, 74f, 90f, 106f, 122f };
    /// <summary>
    /// Per-door crossing counters. A pass requires every entry to be exactly 1.
    /// </summary>
    readonly int[] entered = new int[6], exited = new int[6], east = new int[5], west = new int[5];
    readonly List<string> log = new List<string>();
    OpeningPlay g; string dir; bool campaignRoute;
    /// <summary>
    /// index is the current leg, idles counts hold ticks before a capture, and noGain counts ticks
    /// without progress.
    /// </summary>
    int frame, index, idles, noGain; bool done, hasGraphics, holding;
    string pendingShot;
    /// <summary>
    /// Closest flat distance reached so far to the current leg. It is reset on each arrival.
    /// </summary>
    float best = float.PositiveInfinity, travel;

    /// <summary>
    /// LateUpdate does nothing until this assigns g, so this must run first.
    /// </summary>
    public void Begin(OpeningPlay play, string p) {
        g = play; dir = p;
        campaignRoute = System.Array.IndexOf(System.Environment.GetCommandLineArgs(),
            "-opening-campaign-route") >= 0;
        System.IO.Directory.CreateDirectory(System.IO.Path.Combine(dir, "shots"));
        // With a null graphics device no screenshots are taken, but the route and counters are
        // still checked.
        hasGraphics = SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null;
        g.HUD.Hide = false;
        // Any error, assert or exception logged anywhere fails the run through OnLog.
        Application.logMessageReceived += OnLog;
        Configure();
    }
    void OnDestroy() { Application.logMessageReceived -= OnLog; }
    /// <summary>
    /// Fail ignores calls once done is set, so errors after a pass or fail change nothing.
    /// </summary>
    void OnLog(string s, string trace, LogType kind) {
        if (!done && (kind == LogType.Exception || kind == LogType.Assert || kind == LogType.Error))
            Fail(new System.Exception(s + "\n" + trace));
    }

    void Add(Vector3 p, string n, float r = .27f, string shot = null,
              float yaw = 0f, float pitch = -3f) {
        legs.Add(new Leg(p, n, r, shot, yaw, pitch));
    }
    /// <summary>
    /// Builds a district leg at the door height. Only x and z matter, because arrival uses
    /// flattened distance.
    /// </summary>
    void At(float x, float z, string n, float r = .27f, string shot = null,
             float yaw = 0f, float pitch = -3f) {
        Add(new Vector3(x, OpeningDistrictGuide.Door.y, z), n, r, shot, yaw, pitch);
    }

    /// <summary>
    /// Requires an exterior after-hall checkpoint. It adds at most 11 courtyard points (i up to
    /// 10), every forest point, and a short trail to the brew front.
    /// </summary>
    void Configure() {
        try {
            if (!g.Story.State.hall || g.IsInside)
                throw new System.Exception("Use an isolated copy of the already verified exterior after-hall checkpoint");
            if (g.Forest.Length < 65)
                throw new System.Exception("forest route missing");
            for (int i = 0; i < g.Main.Length && i <= 10; i++)
                Add(g.Main[i].position, "courtyard-" + i, .5f);
            for (int i = 0; i < g.Forest.Length; i++)
                Add(g.Forest[i].position, "forest-" + i, .48f);
            At(38.8f, 89.2f, "trail-1", .3f, "01-From-Forest", 12f, -11f);
            At(37.9f, 92.5f, "trail-2");
            At(38.5f, 95.3f, "trail-3");
            At(40f, 98.4f, "brew-front");

            // The campaign variant stops at brew-front and is judged by story state rather than by
            // door counters.
            if (campaignRoute) {
                Note("CAMPAIGN physical route from courtyard through forest to workshop entrance");
                return;
            }

            // Going from brew-front at z=98.4 to z=103 at x=40 crosses z=100 near door 0, counting
            // entered[0] once.
            At(40f, 103f, "brew-crossed", .23f, "02-Inside-Brew", 38f, -5f);
            At(40f, 106f, "brew-turn");
            // East pass from x=42 to 122. It crosses 50, 66, 82, 98 and 114 once each, so east
            // becomes all ones.
            for (int i = 0; i < 6; i++) {
                float x = middles[i], z = 106f;
                string nm = "gallery-east-" + i;
                string shot = i == 5 ? "04-Warehouse" : i == 2 ? "03-Through-Workshops" : null;
                At(x, z, nm, .22f, shot, i == 5 ? -49f : 86f, -4f);
            }
            // West pass back from 106 to 42 crosses the same five doors once each in reverse.
            for (int i = 4; i >= 0; i--) At(middles[i], 106f, "gallery-west-" + i, .25f);
            At(40f, 106f, "brew-return-align");
            // Moving from z=106 to 94.1 at x=40 counts exited[0].
            At(40f, 94.1f, "brew-outside");
            // Each remaining door gets one entry (94.1 to 103.8) and one exit. Sideways moves stay
            // at z=94.1, so they never cross z=100.
            for (int i = 1; i < 6; i++) {
                // Close straight front crossings make both exit AND re-entry certain; full-width
                // perpendicular sweeps could happen to pass through doorways without crossing.
                At(front[i], 94.1f, "yard-" + i);
                At(front[i], 103.8f, "outside-in-" + i, .23f,
                    i == 4 ? "05-Shipping" : null, -13f);
                At(front[i], 94.1f, "inside-out-" + i);
            }
            At(118f, 94f, "last-yard", .25f, "06-Long-Facade", -64f, -9f);
            Note("START at ordinary spawn: " + g.Hero.Pos +
                ", no teleports; checkpoint finished hall; input=move/run/look only");
        } catch (System.Exception e) { Fail(e); }
    }
    /// <summary>
    /// Prefixes the current tick count; this log is written into PASSED.txt or FAILED.txt.
    /// </summary>
    void Note(string s) {
        log.Add(frame + " " + s);
        Debug.Log("DISTRICT_PROOF " + s);
    }
    /// <summary>
    /// Records the exception, the log, the tick, the leg index and the hero position, then exits
    /// with code 3.
    /// </summary>
    void Fail(System.Exception e) {
        if (done) return;
        done = true;
        System.IO.File.WriteAllText(System.IO.Path.Combine(dir, "FAILED.txt"),
            e + "\n" + string.Join("\n", log) + "\nframe=" + frame + ", leg=" + index +
            ", pos=" + g.Hero.Pos.ToString("F3"));
        Debug.LogError("DISTRICT_PROOF_FAIL " + e.Message);
        Application.Quit(3);
    }

    /// <summary>
    /// Advances the game by exactly one tick and rejects steps that leave the outdoor route, jump
    /// more than 0.58 in one tick, or leave the y range 7–24.
    /// </summary>
    void TickControl(OpeningInput input) {
        Vector3 a = g.Hero.Pos;
        g.Tick(input, Dt);
        Vector3 b = g.Hero.Pos;
        if (g.IsInside || g.Story.Talking || g.Hero.Broom)
            throw new System.Exception("factory route unexpectedly changed scene, opened dialogue, or mounted broom");
        if ((b - a).magnitude > .58f)
            throw new System.Exception("discontinuous movement at " + index + " from " + a + " to " + b);
        if (b.y < 7f || b.y > 24f)
            throw new System.Exception("escaped walkable height: " + b);
        travel += OpeningPlay.Dist(a, b);
        frame++;
        // A front crossing counts only when the step's midpoint x is within 2.1 of a door. Landing
        // exactly on z=100 counts as an entry, while an exit needs a start strictly above 100.
        for (int i = 0; i < 6; i++)
            if (Mathf.Abs((a.x + b.x) * .5f - front[i]) < 2.1f) {
                if (a.z < 100f && b.z >= 100f) entered[i]++;
                if (a.z > 100f && b.z <= 100f) exited[i]++;
            }
        // Internal doors count only while the step's midpoint z is within 2 of the gallery line at
        // 106.
        if (Mathf.Abs((a.z + b.z) * .5f - 106f) < 2f)
            for (int i = 0; i < 5; i++) {
                float x = 50 + i * 16f;
                if (a.x < x && b.x >= x) east[i]++;
                if (a.x > x && b.x <= x) west[i]++;
            }
    }

    /// <summary>
    /// Runs up to 10 ticks per rendered frame and pauses entirely while a screenshot is pending.
    /// </summary>
    void LateUpdate() {
        if (done || !g || !g.Ready || pendingShot != null) return;
        try {
            // Walk toward each leg; at capture legs hold still and look,
            // then take the screenshot before walking on.
            for (int burst = 0; burst < 10 && !done && pendingShot == null; burst++) {
                // After the last leg, the full route passes only if every front and internal door
                // was crossed exactly once in each direction.
                if (index >= legs.Count) {
                    if (campaignRoute) {
                        // The campaign route instead needs the workshop reached in its investigate
                        // phase and at least 90 m walked.
                        if (!g.FullCampaign || !g.Story.Faculty.worksReached ||
                            g.Story.Faculty.phase != FacultyPhase05.Investigate || travel < 90f)
                            throw new System.IO.InvalidDataException("Campaign route did not reach the first workshop checkpoint on foot");
                        Note("CAMPAIGN physical handoff to BrewApproach, no teleports, walked " + travel.ToString("F2") +
                            " m");
                        done = true;
                        System.IO.File.WriteAllText(System.IO.Path.Combine(dir, "PASSED.txt"), string.Join("\n", log));
                        Application.Quit(0);
                        return;
                    }
                    if (entered.Any(c => c != 1) || exited.Any(c => c != 1) ||
                        east.Any(c => c != 1) || west.Any(c => c != 1))
                        throw new System.Exception("missing or repeated crossing fronts+/−=" +
                            string.Join(",", entered) + "/" + string.Join(",", exited) +
                            ", internal+/−=" + string.Join(",", east) + "/" + string.Join(",", west));
                    Note("PASS front enter/exit 6/6, internal doors east/west 5/5. Walked=" + travel.ToString("F2") + " m; interaction/jump/flight=0");
                    done = true;
                    System.IO.File.WriteAllText(System.IO.Path.Combine(dir, "PASSED.txt"), string.Join("\n", log));
                    Application.Quit(0);
                    return;
                }
                Leg leg = legs[index];
                // While holding, the view turns at most 6° of yaw and 3° of pitch per tick with no
                // movement. After 48 ticks (about 1.6 s) the capture is queued and the leg
                // advances.
                if (holding) {
                    float h = Mathf.Clamp(Mathf.DeltaAngle(g.Lens.Yaw, leg.yaw), -6f, 6f);
                    float p = Mathf.Clamp(leg.pitch - g.Lens.Pitch, -3f, 3f);
                    TickControl(new OpeningInput { yaw = h, pitch = p });
                    if (++idles >= 48) {
                        holding = false;
                        if (hasGraphics) {
                            pendingShot = leg.capture;
                            StartCoroutine(Shot());
                        }
                        index++;
                    }
                    continue;
                }
                // Flattened offset, so height differences never block arrival.
                Vector3 d = OpeningPlay.Flat(leg.dest - g.Hero.Pos);
                float dist = d.magnitude;
                if (dist <= leg.rad) {
                    // Logs every non-forest arrival, but only the first leg and every eighth index
                    // among forest legs.
                    if (index == 0 || !leg.name.StartsWith("forest-") || index % 8 == 0)
                        Note(leg.name + " @ " + g.Hero.Pos.ToString("F2"));
                    if (leg.capture != null) { holding = true; idles = 0; }
                    else index++;
                    best = float.PositiveInfinity;
                    noGain = 0;
                    continue;
                }
                // Distance must improve by more than 0.05 within 100 ticks, otherwise the leg is
                // reported as unwalkable.
                if (dist < best - .05f) { best = dist; noGain = 0; }
                else if (++noGain > 100)
                    throw new System.Exception("Cannot walk through " + leg.name + " from " + g.Hero.Pos.ToString("F2") + " towards " + leg.dest.ToString("F2"));
                // Heading with 0° along +z. The turn is capped at 5° per tick, and the move vector
                // is expressed relative to the yaw after this tick's turn. Running is used when
                // farther than 1.25.
                float goal = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
                float dif = Mathf.Clamp(Mathf.DeltaAngle(g.Lens.Yaw, goal), -5f, 5f);
                Vector3 local = Quaternion.Euler(0f, -g.Lens.Yaw - dif, 0f) * d.normalized;
                TickControl(new OpeningInput {
                    move = new Vector2(local.x, local.z), yaw = dif,
                    pitch = Mathf.Clamp(-g.Lens.Pitch, -2f, 2f), run = dist > 1.25f
                });
            }
        } catch (System.Exception e) { Fail(e); }
    }

    /// <summary>
    /// Waits for end of frame so the captured image is the rendered one. A missing capture or one
    /// narrower than 900 pixels fails the run, and clearing pendingShot lets walking resume.
    /// </summary>
    System.Collections.IEnumerator Shot() {
        yield return new WaitForEndOfFrame();
        try {
            Texture2D tex = ScreenCapture.CaptureScreenshotAsTexture();
            if (tex == null || tex.width < 900)
                throw new System.Exception("no rendered player frame");
            System.IO.File.WriteAllBytes(
                System.IO.Path.Combine(dir, "shots", pendingShot + ".jpg"),
                tex.EncodeToJPG(94));
            Destroy(tex);
            pendingShot = null;
        } catch (System.Exception e) { Fail(e); }
    }
}

// Mount of a workshop character: switches between the human figure and
// the cat, and forwards talk and photo intros to the workshop.
[DisallowMultipleComponent]
public sealed class OpeningFaculty05 : MonoBehaviour {
    public string npcId;
    public Transform Eyes { get; private set; }
    Transform figure, cat; Collider[] body;
    internal OpeningFacultyWorkshop05 workshop;

    /// <summary>
    /// False when the figure is missing or inactive, for example while the cat is shown.
    /// </summary>
    public bool HumanVisible { get { return figure && figure.gameObject.activeSelf; } }
    public FacultyPhase05 Phase { get { return workshop.Phase; } }

    /// <summary>
    /// Figure and Eyes must be direct children, or this throws. Cat is optional and can be supplied
    /// later.
    /// </summary>
    internal void Bind(OpeningFacultyWorkshop05 owner) {
        workshop = owner; figure = transform.Find("Figure");
        Eyes = transform.Find("Eyes"); cat = transform.Find("Cat");
        body = GetComponents<Collider>();
        if (!figure || !Eyes) throw new System.InvalidOperationException(npcId + " needs direct Figure and Eyes children");
    }
    /// <summary>
    /// Keeps any cat found in Bind and uses the fallback only when none exists.
    /// </summary>
    internal void SupplyCat(Transform fallback) { if (!cat) cat = fallback; }
    internal bool HasCat { get { return cat; } }
    /// <summary>
    /// Falls back to the mount's own position when there is no cat.
    /// </summary>
    internal Vector3 CatPoint { get { return cat ? cat.position : transform.position; } }
    /// <summary>
    /// Shows exactly one of figure or cat, and enables the colliders only in human form. Each state
    /// is written only when it differs.
    /// </summary>
    internal void Display(bool human) {
        if (figure.gameObject.activeSelf != human) figure.gameObject.SetActive(human);
        if (cat && cat.gameObject.activeSelf == human) cat.gameObject.SetActive(!human);
        foreach (var c in body) if (c.enabled != human) c.enabled = human;
    }
    /// <summary>
    /// Talk is allowed only when the game's installed Faculty is this mount's workshop and the
    /// workshop agrees.
    /// </summary>
    public bool CanTalk(OpeningPlay g) {
        return workshop != null && g && g.Faculty == workshop && workshop.CanTalk(this);
    }
    /// <summary>
    /// The workshop's Talk is reached only after CanTalk succeeds.
    /// </summary>
    public bool TryTalk(OpeningPlay g) { return CanTalk(g) && workshop.Talk(this); }
    /// <summary>
    /// Prepare and Open share the same checks and differ only in the flag passed to the workshop's
    /// Photo.
    /// </summary>
    public System.Collections.IEnumerator PreparePhotoIntro(OpeningPlay g) {
        if (!g || workshop == null || g.Faculty != workshop)
            throw new System.InvalidOperationException("Faculty not installed");
        return workshop.Photo(this, false);
    }
    public System.Collections.IEnumerator OpenPhotoIntro(OpeningPlay g) {
        if (!g || workshop == null || g.Faculty != workshop)
            throw new System.InvalidOperationException("Faculty not installed");
        return workshop.Photo(this, true);
    }
}

// Isolated art proof using the shipped door, corridor, mounts, waypoints and
// the same tested OpeningPlay conversation.
public sealed class OpeningFacultyPhoto05 : MonoBehaviour {
    const float Dt = 0.033333335f;
    OpeningPlay g; string dir;
    Camera Cam { get { return g.Lens.Cam; } }
    /// <summary>
    /// Mutes audio for the whole session before the coroutine starts.
    /// </summary>
    public void Begin(OpeningPlay play, string output) {
        g = play; dir = output;
        AudioListener.volume = 0f;
        StartCoroutine(Photograph());
    }
    /// <summary>
    /// Places the camera directly, looking from origin toward target.
    /// </summary>
    void Frame(Vector3 origin, Vector3 target, float fov) {
        Cam.transform.SetPositionAndRotation(origin, Quaternion.LookRotation(target - origin));
        Cam.fieldOfView = fov;
    }
    /// <summary>
    /// The finally block destroys the texture even when encoding or writing throws.
    /// </summary>
    void Snap(string name) {
        Texture2D tex = ScreenCapture.CaptureScreenshotAsTexture();
        try { System.IO.File.WriteAllBytes(System.IO.Path.Combine(dir, name + ".jpg"), tex.EncodeToJPG(96)); }
        finally { Destroy(tex); }
    }
    /// <summary>
    /// Waits one frame, then picks the identity from the -severin switch. Single throws unless
    /// exactly one mount matches.
    /// </summary>
    System.Collections.IEnumerator Photograph() {
        yield return null;
        string[] args = System.Environment.GetCommandLineArgs();
        string id = System.Linq.Enumerable.Contains(args, "-severin") ? "severin" : "victoria";
        FacultyPortraitMount05 act = System.Linq.Enumerable.Single(Object.FindObjectsByType<FacultyPortraitMount05>(FindObjectsInactive.Include, FindObjectsSortMode.None), p => p.identity == id);
        // Runs the workshop's photo preparation to completion before any framing.
        yield return act.GetComponent<OpeningFaculty05>().PreparePhotoIntro(g);
        Vector3 pos = act.transform.position;
        Vector3 front = act.transform.forward;
        // Horizontal side axis of the character, used for the small sideways offsets below.
        Vector3 right = Vector3.Cross(Vector3.up, -front).normalized;
        Vector3 eye = act.eye.position;
        string who = id == "severin" ? "Северин" : "Виктория";
        // Visitor's view from an ordinary floor point and orientation.
        Vector3 visitor = g.FloorAt(pos + front * 1.86f - right * .57f);
        g.Hero.Spawn(visitor, -front);
        g.Lens.Orient(-front, 3f);
        // 160 ticks, about 5.3 s of simulation, let the hero and view settle before the first
        // shot.
        for (int i = 0; i < 160; i++) g.Tick(new OpeningInput(), Dt);
        for (int i = 0; i < 6; i++) yield return null;
        yield return new WaitForEndOfFrame();
        Snap(who + " — вид Гарри");
        Transform human = act.transform.Find("Figure");
        // Exits with code 4 if the human figure is not active after preparation.
        if (!human || !human.gameObject.activeInHierarchy) {
            Debug.LogError("FACULTY05_PHOTO checkpoint has no human " + id);
            Application.Quit(4);
            yield break;
        }
        g.HUD.Hide = true;
        // Moves the hero farther out before the camera is framed by hand for the in-workshop shot,
        // aimed at half the character's height.
        g.Hero.Spawn(g.FloorAt(pos + front * 4.98f + right * .93f), -front);
        yield return null;
        Frame(pos + front * 3.65f + right * .57f + Vector3.up * 1.11f, pos + Vector3.up * (act.height * .5f), 34.2f);
        yield return new WaitForEndOfFrame();
        Snap(who + " — в цехе");
        // Close portrait around the eyes.
        yield return null;
        Frame(eye + front * 1.12f + right * .18f + Vector3.up * .037f, eye - Vector3.up * .056f, 25.4f);
        yield return new WaitForEndOfFrame();
        Snap(who + " — портрет");
        yield return null;
        // Restores the visitor spot and HUD, then requests talk only if no conversation is already
        // open.
        g.Hero.Spawn(visitor, -front);
        g.Lens.Orient(-front, 3f);
        g.HUD.Hide = false;
        for (int i = 0; i < 40; i++) g.Tick(new OpeningInput(), Dt);
        if (!g.Story.Talking) g.Tick(new OpeningInput { talk = true }, Dt);
        for (int i = 0; i < 55; i++) g.Tick(new OpeningInput(), Dt);
        yield return null;
        yield return new WaitForEndOfFrame();
        if (g.Story.Talking) {
            Snap(who + " — разговор");
            Debug.Log("FACULTY05_LINE " + g.Story.Line.who + ": " + g.Story.Line.text);
            // Advance the conversation until a choice appears, at most seven steps.
            for (int step = 0; step < 7 && g.Story.Talking; step++) {
                OpeningNode line = g.Story.Line;
                if (line.opts != null && line.opts.Length > 0) {
                    yield return null;
                    yield return new WaitForEndOfFrame();
                    Snap(who + " — выбор ответа");
                    Debug.Log("FACULTY05_CHOICES " + id + " " + line.opts.Length);
                    break;
                }
                g.Next();
                for (int frames = 0; frames < 10; frames++)
                    g.Tick(new OpeningInput(), Dt);
            }
        } else Debug.Log("FACULTY05_NO_DIALOGUE_AT_CHECKPOINT " + id);
        Debug.Log("FACULTY05_PHOTO " + id + " " + dir);
        Application.Quit(0);
    }
}
