/*
 * Plays the opening as a player would: it feeds synthetic OpeningInput to OpeningPlay.Tick one
 * fixed 1/30 s step at a time, checks game state after each stage, and writes PASSED, RELOADED or
 * FAILED files under the folder given to Begin. Begin reads command-line flags, hooks node and log
 * events, and starts Run wrapped in Guard. Guard runs nested coroutines itself, so any failed
 * Check becomes a failure report and exit code 3. Every tick goes through One, which also counts
 * fades, room changes, wand-tip travel and, while watchEntry is set, crossings of the castle entry
 * plane; stages compare these counters before and after.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

// Walks the test as a player rather than asking state for convenient jumps.
public sealed class OpeningRunProof : MonoBehaviour
{
    /// <summary>
    /// shots holds named stills; film holds numbered per-tick frames when recording.
    /// </summary>
    OpeningPlay g; string folder, shots, film;
    /// <summary>
    /// skip selects the short route (no targets, locked castle and sideline visits), and entry013
    /// forces it. done stops OnLog from adding errors once a pass or failure has been written.
    /// </summary>
    bool record, skip, reload, done, graphics, entry013;
    /// <summary>
    /// frames counts ticks taken through One; handArc sums wand-tip travel over all casts.
    /// </summary>
    int frames, startFrame; float dt = 1f/30, handArc;
    /// <summary>
    /// tipValid is cleared between casts so the arc never bridges the gap from one cast's last tip
    /// position to the next cast's first.
    /// </summary>
    Vector3 prevTip; bool tipValid;
    /// <summary>
    /// Stages snapshot fades and roomChanges and require an exact difference afterwards; the entry
    /// fields record the oblique crossing's tick numbers.
    /// </summary>
    int fades, roomChanges, entryCrossings, entryCrossFrame, entryFadeFrame;
    /// <summary>
    /// fadeFeet is the hero's position on the tick a fade began; entryNormalFraction is the share
    /// of that step's length advanced along the door normal.
    /// </summary>
    Vector3 fadeFeet; float entryNormalFraction;
    /// <summary>
    /// part names the current stage for the failure report.
    /// </summary>
    bool watchEntry; string part = "boot";
    /// <summary>
    /// lines receives every node id from NodeSeen in order; Dialogue compares a slice of it against
    /// the storybook.
    /// </summary>
    List<string> notes = new List<string>(); List<int> lines = new List<int>();

    /// <summary>
    /// Must be called once, before any ticks, with the game and an output folder; the folder and
    /// its shots subfolder are created here.
    /// </summary>
    public void Begin(OpeningPlay game, string p)
    {
        g = game; folder = p; shots = Path.Combine(p, "shots");
        Directory.CreateDirectory(shots); var args = Environment.GetCommandLineArgs();
        record = Array.IndexOf(args, "-opening-film") >= 0;
        entry013 = Array.IndexOf(args, "-opening-entry013-proof") >= 0;
        skip = entry013 || Array.IndexOf(args, "-opening-skip-targets") >= 0;
        reload = Array.IndexOf(args, "-opening-reload") >= 0; film = Path.Combine(p, "frames");
        // A Null graphics device means a headless player, so no frames or stills are captured and
        // the capture rate is left alone.
        graphics = SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null;
        if (record) Directory.CreateDirectory(film);
        // captureFramerate makes Unity's time advance 1/30 s per rendered frame, matching dt
        // whatever the real speed.
        if (graphics) { Time.captureFramerate = 30; Application.targetFrameRate = 60; }
        AudioListener.volume = 0.62f;
        g.NodeSeen += id => lines.Add(id);
        Application.logMessageReceived += OnLog;
        StartCoroutine(Guard(Run()));
    }

    /// <summary>
    /// Unhooks the static log event so a destroyed proof is not left subscribed.
    /// </summary>
    void OnDestroy() { Application.logMessageReceived -= OnLog; }
    void OnLog(string t, string trace, LogType kind)
    {
        // Only errors, exceptions and asserts are kept; Pass refuses to succeed if any were noted.
        if (!done && (kind == LogType.Exception || kind == LogType.Error || kind == LogType.Assert))
            notes.Add("ENGINE: " + t + " " + trace);
    }

    void Note(string s) { notes.Add(frames + " " + s); Debug.Log("OPEN_PROOF " + s); }
    /// <summary>
    /// Throwing is the only failure path; Guard catches it wherever in the nested stages it
    /// happens.
    /// </summary>
    void Check(bool v, string s) { if (!v) throw new Exception(s); }

    /// <summary>
    /// C# forbids yield return inside a try that has a catch, so the step runs inside the try and
    /// the yield happens outside it. Yielded IEnumerators are pushed and driven here rather than
    /// handed to Unity; anything else, such as null or WaitForEndOfFrame, goes to Unity.
    /// </summary>
    IEnumerator Guard(IEnumerator root)
    {
        var stack = new Stack<IEnumerator>(); stack.Push(root);
        while (stack.Count > 0) {
            object yielded = null; bool alive = false; IEnumerator sub;
            try { var e = stack.Peek(); alive = e.MoveNext(); if (alive) yielded = e.Current; else stack.Pop(); }
            catch (Exception e) { done = true;
                File.WriteAllText(Path.Combine(folder, "FAILED.txt"),
                    part + " / tick " + frames + " / " + g.Hero.Pos.ToString("F3") + "\n" + e + "\n" + string.Join("\n", notes));
                Debug.LogError("OPEN_PROOF_FAIL " + e.Message); Application.Quit(3); yield break; }
            if (alive) { sub = yielded as IEnumerator; if (sub != null) stack.Push(sub); else yield return yielded; }
        }
    }

    IEnumerator One(OpeningInput input = default, string still = null)
    {
        // Room, curtain and position are taken before the tick so each counter below reacts to one
        // step's change.
        bool inside = g.IsInside; float curtain = g.Curtain;
        var fromFeet = g.Hero.Pos;
        g.Tick(input, dt); frames++;
        // Only steps that start and end outdoors are swept, so the step on which the room flips is
        // not measured.
        if (watchEntry && !inside && !g.IsInside) {
            var back = g.Main.Last(); var normal = back.parent.forward;
            // The entry plane sits CastleEntryOffset along the leaf parent's forward from the last
            // main node.
            var plane = back.position + OpeningPassages.CastleEntryOffset * normal;
            float before = Vector3.Dot(fromFeet - plane, normal), after = Vector3.Dot(g.Hero.Pos - plane, normal);
            if (before < 0 && after >= 0) {
                // For example, a 0.1 m step that advances 0.02 m along the normal gives a fraction
                // of 0.2.
                entryCrossings++; entryCrossFrame = frames; entryNormalFraction = (after - before) / OpeningPlay.Dist(fromFeet, g.Hero.Pos);
                // The lerp factor is where the signed distance reaches zero: before -0.01 and
                // after 0.03 give 0.25 of the step.
                var contact = Vector3.Lerp(fromFeet, g.Hero.Pos, -before / (after - before)) - plane;
                Note($"ENTRY013 sweep normal={entryNormalFraction:F3} height={contact.y:F3} lateral={Vector3.Dot(contact, Vector3.Cross(Vector3.up, normal)):F3} air={g.Hero.Airborne}");
            }
        }
        // A fade is counted only on the tick Curtain rises from exactly zero, so a fade lasting
        // several ticks counts once.
        if (curtain == 0 && g.Curtain > 0) { fades++; fadeFeet = g.Hero.Pos; if (watchEntry) entryFadeFrame = frames; }
        if (inside != g.IsInside) roomChanges++;
        // The tip is sampled only while CastPhase is non-negative.
        if (g.CastPhase >= 0) {
            var tip = g.Harry.WandTip.position;
            if (tipValid) handArc += Vector3.Distance(prevTip, tip);
            prevTip = tip; tipValid = true;
        } else tipValid = false;
        // WaitForEndOfFrame ensures the capture reads the rendered frame; the texture is destroyed
        // after encoding.
        if (graphics && (record || still != null)) {
            yield return new WaitForEndOfFrame();
            var shot = ScreenCapture.CaptureScreenshotAsTexture();
            if (!shot) throw new Exception("Could not read player frame");
            if (record) File.WriteAllBytes(Path.Combine(film, frames.ToString("D5") + ".jpg"), shot.EncodeToJPG(78));
            if (still != null) File.WriteAllBytes(Path.Combine(shots, still + ".png"), shot.EncodeToPNG());
            // The extra null yield keeps one rendered frame per tick after the end-of-frame wait.
            Destroy(shot); yield return null; yield break;
        }
        yield return null;
    }

    IEnumerator Idle(int count, string atEnd = null)
    {
        // Only the last tick of the idle stretch takes the still.
        for (int i = 0; i < count; i++) yield return One(default, i == count - 1 ? atEnd : null);
    }

    /// <summary>
    /// Steers like a stick and camera user: the yaw turn is rate-limited and movement is given in
    /// camera-local terms, so obstacles and collisions act as they would in play.
    /// </summary>
    IEnumerator Walk(Vector3 dest, float range, string mark, bool run = true)
    {
        part = mark; bool room = g.IsInside; int stall = 0; float last = 1e5f;
        for (int i = 0; i < 620; i++) {
            var wish = OpeningPlay.Flat(dest - g.Hero.Pos); float d = wish.magnitude;
            // A room change also ends the walk, since the destination may lie across a door.
            if (d < range || room != g.IsInside) break;
            float heading = Mathf.Atan2(wish.x, wish.z) * Mathf.Rad2Deg;
            // The turn is clamped to 142 degrees per second, about 4.73 degrees per tick.
            float yawStep = Mathf.Clamp(Mathf.DeltaAngle(g.Lens.Yaw, heading), -142 * dt, 142 * dt);
            // Rotating the world direction by the negative of the new yaw gives the stick vector
            // relative to where the camera will face.
            var local = Quaternion.Euler(0, -(g.Lens.Yaw + yawStep), 0) * wish.normalized;
            // Pitch eases toward 3 indoors or -1.5 outdoors at most 25 degrees per second; running
            // stops within 1.8 m.
            var input = new OpeningInput { yaw = yawStep, pitch = Mathf.Clamp((room ? 3 : -1.5f) - g.Lens.Pitch, -dt * 25, dt * 25),
                move = new Vector2(local.x, local.z), run = run && d > 1.8f };
            // Every 28 ticks the distance must have shrunk by at least 0.06 m; five failed checks
            // in a row, about 140 ticks, count as blocked. last starts huge so the first check
            // never stalls.
            if (i % 28 == 0) { if (d > last - .06f) stall++; else stall = 0; last = d;
                if (stall > 4) throw new Exception("Walk obstructed: " + mark + " at " + g.Hero.Pos + " toward " + dest + " dist " + d); }
            yield return One(input, mark == "first-run" && i == 19 ? "02-Run" : null);
        }
        // After the 620-tick cap the hero must be within range plus 0.12 m or have changed room.
        Check(room != g.IsInside || OpeningPlay.Dist(g.Hero.Pos, dest) < range + .12f, "did not physically reach " + mark);
    }

    Vector3 CastleApproach => g.Main.Last().position + 1.28f * g.Main.Last().parent.forward;
    Vector3 CastleFace => g.Main.Last().position + 2.42f * g.Main.Last().parent.forward;
    Vector3 HallFace => g.Hall.Exit.position + g.Hall.Exit.forward * 1.23f;

    /// <summary>
    /// The ray starts 1 m up and 0.25 m in front of the last node and runs 2.48 m along the normal,
    /// ignoring triggers. Open needs no hit; closed needs the named castle collider.
    /// </summary>
    void CastleLane(bool open)
    {
        var back = g.Main.Last(); var normal = back.parent.forward;
        bool hit = Physics.Raycast(back.position + Vector3.up + 0.25f * normal, normal, out var ray, 2.48f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
        Check(open ? !hit : hit && ray.collider.name == "SOL_Castle_Group_010", open ? "open castle still collides across its doorway" : "closed castle has no physical leaf");
        if (open) {
            var left = GameObject.Find("Левая створка замка"); var right = GameObject.Find("Правая створка замка");
            // Open leaves are found by name and must have enabled renderers.
            Check(left && right && left.GetComponentInChildren<MeshRenderer>().enabled && right.GetComponentInChildren<MeshRenderer>().enabled, "rotated castle leaves visible");
        }
    }

    IEnumerator CrossDoor(bool toHall)
    {
        string label = toHall ? "castle to hall" : "hall to courtyard";
        part = label; int rooms = roomChanges, curtains = fades;
        Check(g.IsInside != toHall, "wrong start side: " + label);
        if (toHall) {
            CastleLane(true);
            yield return Walk(g.Main.Last().position, .12f, "open castle approach", false);
            yield return Idle(6, "08a-Castle-Open");
        }
        var goal = toHall ? CastleFace : HallFace;
        // The oblique test runs only once, on the first hall entry with -opening-entry013-proof,
        // before any crossing has been recorded.
        bool oblique = entry013 && toHall && entryCrossFrame == 0;
        if (oblique) {
            var back = g.Main.Last(); var normal = back.parent.forward; var lateral = Vector3.Cross(Vector3.up, normal);
            var plane = back.position + normal * OpeningPassages.CastleEntryOffset;
            // The start point is 0.27 m short of the plane and 1.03 m to one side.
            var start = plane - normal * .27f - lateral * 1.03f;
            for (int i = 0; i < 180; i++) {
                var vector = OpeningPlay.Flat(start - g.Hero.Pos);
                if (vector.magnitude < .035f) break;
                // The stick is proportional to the remaining offset, scaled by 1.35 and capped at
                // 0.48, and the camera is not turned.
                var local = Quaternion.Euler(0, -g.Lens.Yaw, 0) * Vector3.ClampMagnitude(vector * 1.35f, .48f);
                yield return One(new OpeningInput { move = new Vector2(local.x, local.z) });
            }
            yield return Idle(16);
            Note($"ENTRY013 settled start {g.Hero.Pos:F3} plane {plane:F3}");
            Check(Vector3.Dot(g.Hero.Pos - plane, normal) < -.18f && OpeningPlay.Dist(g.Hero.Pos, start) < .1f,
                "oblique test must start on the courtyard side of the door");
            // The goal lies 0.57 m forward and 2 m sideways, a direction whose normal share is
            // 0.57/2.08, about 0.27, inside the 0.12 to 0.35 window checked below.
            goal = g.Hero.Pos + normal * .57f + lateral * 2f;
            watchEntry = true;
            yield return Walk(goal, .06f, label, false);
        } else yield return Walk(goal, .06f, label, true);
        // Holding forward for 21 ticks and then idling 36 shows that the passage happens once and
        // does not bounce back.
        for (int i = 0; i < 21; i++) yield return One(new OpeningInput { move = Vector2.up });
        yield return Idle(36);
        // Exactly one room change and one fade must result, with the curtain fully cleared.
        Check(g.IsInside == toHall && g.Story.State.inside == toHall && roomChanges == rooms + 1 && fades == curtains + 1 && g.Curtain == 0,
            "missing or bouncing passage: " + label);
        if (oblique) {
            watchEntry = false;
            // The swept crossing must happen once, and the fade must start on the same tick or
            // within 4 ticks after it.
            Check(entryCrossings == 1 && entryNormalFraction > .12f && entryNormalFraction < .35f &&
                entryFadeFrame >= entryCrossFrame && entryFadeFrame <= entryCrossFrame + 4,
                "First oblique crossing was lost, repeated or not exercised: crossings=" + entryCrossings + " advance=" + entryNormalFraction +
                " sweep=" + entryCrossFrame + " fade=" + entryFadeFrame);
            Note("ENTRY013 first oblique swept crossing frame=" + entryCrossFrame + " fade=" + entryFadeFrame +
                " normal fraction=" + entryNormalFraction);
        } else Check(OpeningPlay.Dist(fadeFeet, goal) < .45f && Mathf.Abs(fadeFeet.y - goal.y) < .45f,
            "fade started away from physical leaves: " + label + " at " + fadeFeet);
        Check(!g.Story.Talking, "door started a conversation"); Note("walk-only " + label + " at " + fadeFeet.ToString("F2") + "; one fade, held movement and idle spawn stable");
    }

    /// <summary>
    /// Follows the main nodes to the closed castle, pushes against the leaves, then walks the nodes
    /// back in reverse, so the keeper can still be reached afterwards.
    /// </summary>
    IEnumerator LockedCastle()
    {
        int rooms = roomChanges, curtains = fades;
        yield return Walk(g.Main[0].position, .45f, "locked courtyard lane");
        for (int i = 1; i < g.Main.Length; i++) yield return Walk(g.Main[i].position, .4f, "locked approach " + i);
        CastleLane(false);
        yield return Sight(g.Main.Last().position + Vector3.up * 1.35f + g.Main.Last().parent.forward * 1.8f, 35);
        yield return Idle(1, "03a-Castle-Closed");
        yield return Walk(CastleApproach, .07f, "locked leaves", false);
        // Holding ahead at the handle is the same verb: it never reaches the leaf and does not turn a node.
        var heading = g.Main.Last().parent.forward; var local = Quaternion.Euler(0, -g.Lens.Yaw, 0) * heading;
        // Forward is held for 24 ticks; afterwards the hero must be less than 1.7 m past the last
        // node along the door's heading.
        for (int i = 0; i < 24; i++) yield return One(new OpeningInput { move = new Vector2(local.x, local.z) });
        yield return Idle(12);
        Check(Vector3.Dot(g.Hero.Pos - g.Main.Last().position, heading) < 1.7f, "walk passed through locked castle leaves");
        Check(!g.IsInside && !g.Story.State.gate && !g.Story.Talking && roomChanges == rooms && fades == curtains, "castle bypassed keeper");
        for (int i = g.Main.Length - 2; i >= 0; i--) yield return Walk(g.Main[i].position, .42f, "locked return " + i);
        Note("closed castle: walked to leaves and returned without E or story unlock");
    }

    /// <summary>
    /// Approaches the door plane from beside the leaves, slides along the face onto the doorway,
    /// then backs off 1.6 m; none of this may change room, start a fade or start talking.
    /// </summary>
    IEnumerator Sideline(bool hall)
    {
        var n = hall ? g.Hall.Exit.forward : g.Main.Last().parent.forward;
        var goal = hall ? HallFace : g.Main.Last().position - n * .48f;
        // The side offset is 2.25 m at the hall and 2.55 m at the castle.
        var side = Vector3.Cross(Vector3.up, n) * (hall ? 2.25f : 2.55f);
        int rooms = roomChanges, curtains = fades;
        yield return Walk(goal + side - n * 1.45f, .12f, "beside door approach", false);
        // Walk sideways to the same plane instead of teleporting onto the leaves.
        yield return Walk(goal + side, .07f, "beside door leaves", false);
        yield return Idle(12);
        yield return Walk(goal, .08f, "along door face", false);
        yield return Idle(36);
        Check(g.IsInside == hall && roomChanges == rooms && fades == curtains && !g.Story.Talking, "sideways walk or standing at leaves activated door");
        yield return Walk(goal - n * 1.6f, .11f, "back away from leaves", false);
        yield return Idle(12);
        Check(g.IsInside == hall && roomChanges == rooms && fades == curtains, "retreat opened door");
        Note((hall ? "hall" : "castle") + ": sidelines, idle and retreat did not open door");
    }

    IEnumerator Sight(Vector3 pt, int ticks = 35)
    {
        for (int i = 0; i < ticks; i++) {
            var s = g.Lens.InputToLook(pt);
            // Look input is clamped to 7 yaw and 5 pitch per tick, so 35 ticks give the camera
            // time to settle on the point.
            yield return One(new OpeningInput { yaw = Mathf.Clamp(s.x, -7, 7), pitch = Mathf.Clamp(s.y, -5, 5) });
        }
    }

    IEnumerator Dialogue(bool director)
    {
        part = director ? "director branches" : "keeper branches";
        // The answer index is 2 for the director and 1 for the keeper on the full route, and 0 for
        // both on the short route; choices are sent 1-based.
        int first = lines.Count; int answer = director ? (skip ? 0 : 2) : (!skip ? 1 : 0);
        var op = new OpeningInput { talk = true }; yield return One(op);
        Check(g.Story.Talking, "E outside conversation radius at " + g.Hero.Pos);
        int guard = 0;
        // At most 26 lines are stepped through before the conversation must have ended.
        while (g.Story.Talking && guard++ < 26) {
            var line = g.Story.Line;
            string keyed = line.id == 438 ? "04-Hagrim-Choice" : line.id == 466 ? "11-Director-Choice"
                : line.id == 474 ? "12-Hermi" : line.id == 477 ? "13-Ron" : line.id == 436 ? "03-Hagrim-Greeting" : null;
            // When recording, a line is held for its length over 28 characters plus 0.35 s,
            // clamped to 65 to 132 ticks, with 22 more for choices: 56 characters give 2.35 s,
            // about 71 ticks.
            float cps = line.text.Length / 28f + .35f;
            int hold = record ? Mathf.Clamp(Mathf.CeilToInt(cps * 30), 65, 132) +
                (g.Story.ChoiceCount > 0 ? 22 : 0) : 9;
            yield return Idle(hold, keyed);
            if (g.Story.ChoiceCount > 0) {
                // The first press must not advance the choice; only an explicit choice is sent after it.
                int stay = line.id; op = new OpeningInput { talk = true }; yield return One(op);
                Check(g.Story.Line.id == stay, "choice advanced without decision"); op = new OpeningInput { choice = answer + 1 };
                yield return One(op);
            } else { op = new OpeningInput { talk = true }; yield return One(op); }
        }
        Check(!g.Story.Talking, "dialogue stuck");
        var expected = new List<int>();
        // The expected path starts at the stage's first node and follows to[answer] on option
        // nodes and next otherwise, until id 0.
        for (int id = director ? 462 : 436; id != 0;) {
            Check(!expected.Contains(id), "cycle in storybook"); expected.Add(id); var node = g.Story.Book.At(id);
            id = node.opts != null && node.opts.Length > 0 ? node.to[answer] : node.next;
        }
        // Only node ids seen since this dialogue began are compared.
        Check(lines.Skip(first).SequenceEqual(expected), "wrong canonical sequence: " + part);
    }

    IEnumerator FireAt(int id)
    {
        part = "aim target " + id; var p = g.Magic.TargetCentre(id);
        // The stand point lies 5.7 m from the target, on the flat line toward (3, 0, -4).
        var away = OpeningPlay.Flat(new Vector3(3, 0, -4) - p).normalized;
        // Stand near the marker, but not inside one of the courtyard's red-brick collision shells.
        var pos = p + away * 5.7f;
        yield return Walk(pos, .35f, "target stand " + id);
        yield return Idle(12); yield return Sight(p);
        var ray = g.Lens.Aim(); Note("aim " + id + " target=" + p.ToString("F2") + " ray=" + ray.ToString("F2") + " " + g.Hero.Pos.ToString("F2"));
        // Target 3 is cast while walking: forward is held on the cast tick and for the next 11,
        // and the hero must move more than 0.2 m.
        int before = g.Magic.FiredCount; bool onMove = id == 3; var beforeCast = g.Hero.Pos;
        var op = new OpeningInput { cast = true, move = onMove ? Vector2.up : Vector2.zero }; yield return One(op);
        for (int i = 0; i < 40; i++) {
            op = new OpeningInput { move = onMove && i < 11 ? Vector2.up : Vector2.zero };
            yield return One(op, id == 0 && i == 5 ? "05-Windup" : id == 0 && i == 8 ? "06-Spark"
                : id == 0 && i == 13 ? "07-Impact" : null);
        }
        if (onMove) { float drift = OpeningPlay.Dist(beforeCast, g.Hero.Pos); Check(drift > .2f, "casting locked the moving actor"); Note("moving cast distance=" + drift.ToString("F2")); }
        // Each target sets bit id of targetMask, so all four give 15.
        Check(g.Magic.FiredCount == before + 1, "no real shot"); bool hit = (g.Story.State.targetMask & 1 << id) != 0;
        Check(hit, "real projectile missed target " + id + " origin=" + g.CastOrigin + " aim=" + g.CastAim);
        Note("physical target hit " + id);
    }

    IEnumerator Run()
    {
        // One frame passes before any state is read.
        yield return null;
        var s = g.Story;
        Note("DEVICE " + SystemInfo.graphicsDeviceName + " / " + Application.unityVersion);
        // A reload run ends here after checking the flags and replies saved by an earlier full or
        // short run.
        if (reload) {
            Check(s.State.gate && s.State.hall && s.State.lumos && s.State.broom && !s.State.inside &&
                s.State.gateReply == (!skip ? 1 : 0) && s.State.hallReply == (skip ? 0 : 2) &&
                s.State.targetMask == (skip ? 0 : 15), "persistent state not restored in new player process");
            Note("fresh process: saved choice, target count, both rewards OK"); Pass(); yield break;
        }
        Check(!s.State.gate && !g.IsInside && !s.State.broom, "proof must start from a clean profile");
        Check(g.Harry.WandTip && g.Keeper.Face && g.Hall.DirectorFace, "no native actors");
        Check(g.Hero.Pos.y > 8, "not starting on gate approach");
        var original = g.Hero.Pos;
        yield return Idle(12, "01-Start");
        yield return Walk(g.KeeperRoot.position, 1.98f, "first-run");
        yield return Idle(11);
        Check(OpeningPlay.Dist(g.Hero.Pos, original) > 3, "first run too short");
        Check(!s.Talking, "keeper began without E");
        // On the short route the locked castle is visited before the keeper is spoken to.
        if (skip) {
            yield return LockedCastle();
            yield return Walk(g.KeeperRoot.position, 1.98f, "back to keeper");
            yield return Idle(12);
        }
        yield return Dialogue(false);
        Check(s.State.gate && s.State.gateReply == (!skip ? 1 : 0), "gate branch");
        Check(!lines.Contains(skip ? 441 : 439), "unselected Hagrim line played");
        Note("gate complete");
        if (!skip) {
            for (int i = 0; i < 4; i++) yield return FireAt(i);
            Check(s.State.TargetCount == 4 && s.State.SparkMultiplier == 1.25f && handArc > .08f, "four hit reward or actual wand swing absent: " + handArc);
            Note("wand tip integrated arc " + handArc.ToString("F3"));
        } else Check(s.State.TargetCount == 0, "optional targets mandatory");
        // Return by the same route to the inner courtyard, then continue into the hall by walking.
        yield return Walk(g.Main[0].position, .56f, "back to main lane");
        // The last two main nodes are left to CrossDoor's own approach walk.
        for (int i = 1; i < g.Main.Length - 2; i++) {
            yield return Walk(g.Main[i].position, .5f, "main " + i);
            if (i == 6) yield return One(default, "08-Courtyard");
        }
        if (skip) yield return Sideline(false);
        yield return CrossDoor(true); Note("entered hall after walking courtyard");
        yield return Idle(25, "09-Hall");
        // The short route leaves the hall before meeting the director, so the story must not
        // complete early, and then re-enters.
        if (skip) {
            yield return Sideline(true); yield return CrossDoor(false);
            Check(!s.State.hall && !s.State.lumos && !s.State.broom, "early return silently finished the director story");
            yield return CrossDoor(true);
        }
        yield return Walk(g.Hall.DirectorSpot.position, .92f, "director approach");
        yield return Idle(14, "10-Dais");
        if (g.FullCampaign) {
            yield return Sight(g.Hall.transform.TransformPoint(OpeningHallMonogram.Center), 20);
            yield return One(default, "10a-Hall-Monogram");
        }
        Check(!s.Talking, "director began without E"); yield return Dialogue(true);
        Check(s.State.hall && s.State.lumos && s.State.broom && s.State.ChoseKalyan == !skip &&
            lines.Contains(474) && lines.Contains(477), "director gifts or companion lines absent");
        var op = new OpeningInput { light = true }; yield return One(op);
        Check(g.Lit, "Lumos not functional");
        // The broom must not mount indoors; after the exit it must mount, and 24 ticks of lift
        // must raise the hero more than 1 m.
        op = new OpeningInput { broom = true }; yield return One(op);
        Check(!g.Hero.Broom, "can fly through hall");
        yield return CrossDoor(false);
        Check(s.State.gateReply == (!skip ? 1 : 0) && s.State.hallReply == (skip ? 0 : 2) &&
            s.State.targetMask == (skip ? 0 : 15) && g.Lit, "room change lost choices, targets or Lumos");
        op = new OpeningInput { broom = true }; yield return One(op);
        Check(g.Hero.Broom, "gift is only a label");
        float y0 = g.Hero.Pos.y;
        for (int i = 0; i < 24; i++) { op = new OpeningInput { lift = 1 }; yield return One(op, i == 23 ? "14-Broom" : null); }
        Check(g.Hero.Pos.y - y0 > 1, "broom altitude did not change");
        Note("room exit, actual walking distance " + g.Hero.Dist + " m; Lumos and outdoor broom working");
        Pass();
    }

    void Pass()
    {
        // Any logged engine error turns the pass into a failure, reported by Guard.
        Check(!notes.Any(v => v.StartsWith("ENGINE:", StringComparison.Ordinal)), "Errors in player log");
        // The output file name depends on the mode; it holds the notes, the node ids seen and the
        // tick count.
        done = true; File.WriteAllText(Path.Combine(folder, reload ? "RELOADED.txt" : "PASSED.txt"), string.Join("\n", notes) + "\nlines=" + string.Join(",", lines) + "\nframes=" + frames);
        Debug.Log("OPEN_PROOF_PASS frames=" + frames); Application.Quit(0);
    }
}
