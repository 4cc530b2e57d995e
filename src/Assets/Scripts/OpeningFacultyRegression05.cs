/*
 * Drives a scripted playthrough of the stage-05 workshop chapter, or one of several later-chapter
 * and reload checkpoints, by feeding OpeningInput values into OpeningPlay.Tick and asserting on
 * the story state after each step. The last command-line argument picks the mode. Begin hands
 * control to Guard, which steps Run and every coroutine it yields on its own stack, so an
 * exception at any depth ends the run. Walk, Aim, E and Dialogue advance the simulation
 * synchronously in fixed 1/30 s ticks, while Battle, ShootReceivers and the visual checks also
 * yield real frames for screenshots. Finish writes PASSED.txt or FAILED.txt and quits with exit
 * code 0 or 5.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

/// <summary>
/// Isolated live stage-05 regression. It starts Spark through its ordinary input,
/// moves with Harry's controller, and samples the shipped Shade receivers.
/// </summary>
public sealed class OpeningFacultyRegression05 : MonoBehaviour
{
    /// <summary>
    /// Fixed simulated step passed to every Tick, so 30 steps make one simulated second whatever
    /// the real frame rate; Wait(360) covers 12 seconds.
    /// </summary>
    const float Dt = 1f / 30f;
    /// <summary>
    /// True when the flag appears anywhere among the command-line arguments; its position does not
    /// matter.
    /// </summary>
    public static bool Requested => Array.IndexOf(Environment.GetCommandLineArgs(), "-faculty-regression05") >= 0;
    /// <summary>
    /// Turns on the extra dissolve captures in Battle and the portrait shot, fixes the capture
    /// frame rate in Begin, and makes Run demand the fresh-lines mode.
    /// </summary>
    bool ShadeProof => Array.IndexOf(Environment.GetCommandLineArgs(), "-workshop-shades-proof") >= 0;
    OpeningPlay g;
    /// <summary>
    /// Read through the story on every access rather than cached, so checks always see the current
    /// faculty progress object.
    /// </summary>
    FacultyProgress05 State => g.Story.Faculty;
    /// <summary>
    /// dir is the output folder for screenshots and result files; mode is the last command-line
    /// argument, set in Begin.
    /// </summary>
    string dir, mode;
    /// <summary>
    /// Root of the mechanism props, found by name at the start of Run; Prop and Food look names up
    /// under it.
    /// </summary>
    Transform props;
    /// <summary>
    /// Soft failures from Observe; Guard joins them for the final Finish, so any entry fails the
    /// run even though it kept going.
    /// </summary>
    readonly List<string> findings = new();
    /// <summary>
    /// Dialogue node ids reported by the game's NodeSeen event, used later to prove a node was
    /// actually reached.
    /// </summary>
    readonly List<int> seen = new();
    /// <summary>
    /// Entry point, called once with the running game and output folder; Run and all checks depend
    /// on g and dir being set here.
    /// </summary>
    public void Begin(OpeningPlay game, string output)
    {
        g = game; dir = output;
        // Example: with "-faculty-regression05 fresh" last, mode is "fresh"; if a flag came last
        // instead, no branch in Run matches and the final else fails its seed check.
        mode = Environment.GetCommandLineArgs().Last();
        // With captureFramerate set, Unity advances game time by exactly 1/30 s per rendered
        // frame, keeping captured frames evenly spaced.
        if (ShadeProof) Time.captureFramerate = 30;
        // The handler is never removed, so every node the game reports for the rest of the run is
        // logged and recorded.
        g.NodeSeen += n => { seen.Add(n); Log($"line={n}"); };
        StartCoroutine(Guard());
    }

    /// <summary>
    /// Trampoline for the whole run. A yielded IEnumerator is pushed and stepped here instead of
    /// being handed to Unity, so an exception thrown anywhere in the nested chain is caught at
    /// MoveNext and written as a failure. Other yielded values such as null or WaitForEndOfFrame
    /// pass up to Unity. When the outermost coroutine ends, the collected findings decide the
    /// result.
    /// </summary>
    IEnumerator Guard()
    {
        var stack = new Stack<IEnumerator>();
        stack.Push(Run());
        while (stack.Count > 0)
        {
            var current = stack.Peek();
            object yielded = null;
            bool moved = false;
            Exception error = null;
            // Only MoveNext sits inside try, because C# does not allow yield return inside a try
            // block that has a catch; the error is kept and handled after the block.
            try { moved = current.MoveNext(); if (moved) yielded = current.Current; }
            catch (Exception exception) { error = exception; }
            // yield break stops stepping after the failure file is written. Application.Quit is
            // ignored in the Editor, so without it the script would go on.
            if (error != null) { Finish(error.ToString()); yield break; }
            // A finished child is popped and its parent resumes on the next loop pass within the
            // same frame; a new child is pushed and stepped straight away.
            if (!moved) stack.Pop();
            else if (yielded is IEnumerator nested) stack.Push(nested);
            else yield return yielded;
        }
        // No findings joins to an empty string, which Finish treats as a pass.
        Finish(string.Join("\n", findings));
    }

    /// <summary>
    /// A null or empty argument means pass; any other text becomes the failure report.
    /// </summary>
    void Finish(string error)
    {
        bool ok = string.IsNullOrEmpty(error);
        string result = ok ? "PASS" : error;
        File.WriteAllText(Path.Combine(dir, ok ? "PASSED.txt" : "FAILED.txt"), result + "\n");
        Log(ok ? "PASS" : "FAIL " + result);
        // Exit code 5 marks failure to whatever launched the process; 0 means every Need held and
        // no Observe recorded a finding.
        Application.Quit(ok ? 0 : 5);
    }

    /// <summary>
    /// Hard assertion. The exception travels up to Guard and ends the run. On success it logs the
    /// check with a full status snapshot.
    /// </summary>
    void Need(bool ok, string name)
    {
        if (!ok) throw new InvalidOperationException(name + " | " + Status());
        Log("OK " + name + " | " + Status());
    }

    /// <summary>
    /// Soft assertion. A failure is stored in findings and logged as RED, and the script continues.
    /// </summary>
    void Observe(bool ok, string name)
    {
        if (!ok) findings.Add(name + " | " + Status());
        Log((ok ? "OK " : "RED ") + name + " | " + Status());
    }

    static void Log(string s) => Debug.Log("FACULTY05_REGRESSION " + s);

    /// <summary>
    /// One-line snapshot of phase, hero position, kill counters, burners, recipe progress, mana and
    /// on-screen hint and message; every OK, RED and failure line carries it.
    /// </summary>
    string Status() => $"phase={State.phase} hero={g.Hero.Pos:F2} brewDead={State.brewDead} fillDead={State.fillDead} " +
        $"burners={State.burners} recipe={State.recipe} mana={g.Mana:F1} hint=[{g.Hint}] message=[{g.Message}]";

    /// <summary>
    /// Transform.Find without a slash looks only at direct children of props; a missing name
    /// throws, so Guard reports it as a failure instead of a later null dereference.
    /// </summary>
    Transform Prop(string name) => props.Find(name) ?? throw new InvalidOperationException("Missing prop " + name);
    /// <summary>
    /// Ingredient prop chosen by its numeric suffix; Run uses indices 0 to 3.
    /// </summary>
    Transform Food(int i) => Prop("Ингредиент: " + i);

    /// <summary>
    /// Advances the game exactly one Dt tick; the default input is an idle frame with nothing
    /// pressed.
    /// </summary>
    void Step(OpeningInput input = default) => g.Tick(input, Dt);
    void Wait(int steps) { for (int i = 0; i < steps; i++) Step(); }
    /// <summary>
    /// One tick with the talk input set, which is the interact key used for pickups, levers and
    /// advancing dialogue.
    /// </summary>
    void E() => Step(new() { talk = true });

    /// <summary>
    /// Steers the hero to (x, z) on the ground plane, running while more than 1.25 away. Within
    /// 0.15 it idles 8 ticks to settle and logs the move. After 320 ticks (about 10.7 simulated
    /// seconds) it fails as blocked.
    /// </summary>
    void Walk(float x, float z)
    {
        var goal = new Vector3(x, 0, z); var before = g.Hero.Pos;
        for (int i = 0; i < 320; i++)
        {
            var delta = OpeningPlay.Flat(goal - g.Hero.Pos);
            if (delta.magnitude < .15f) { Wait(8); Log($"walk {before:F2} -> {g.Hero.Pos:F2}"); return; }
            // Move input is camera-relative, so the world offset is rotated by the negative lens
            // yaw; at yaw 0 it passes unchanged, with world x becoming move.x and world z becoming
            // move.y.
            var local = Quaternion.Euler(0, -g.Lens.Yaw, 0) * delta;
            Step(new() { move = new Vector2(local.x, local.z).normalized, run = delta.magnitude > 1.25f });
        }
        Need(false, $"Walk blocked: {before:F2} -> target ({x:F2},{z:F2})");
    }

    /// <summary>
    /// Each of the 20 ticks feeds the look input returned for the target, clamped to ±18 yaw and
    /// ±10 pitch, so a large turn converges over several ticks instead of jumping.
    /// </summary>
    void Aim(Vector3 where)
    {
        for (int i = 0; i < 20; i++)
        {
            var look = g.Lens.InputToLook(where);
            Step(new() { yaw = Mathf.Clamp(look.x, -18, 18), pitch = Mathf.Clamp(look.y, -10, 10) });
        }
    }

    /// <summary>
    /// Diagnostic only: logs the target's viewport position, its distance, and the first
    /// non-trigger collider on the line from 1.5 above the hero to the target.
    /// </summary>
    void TraceTag(string label, Vector3 point)
    {
        var screen = g.Lens.Cam.WorldToViewportPoint(point);
        string blocker = Physics.Linecast(g.Hero.Pos + Vector3.up * 1.5f, point, out var hit,
            Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore) ? hit.collider.name + " at " + hit.point.ToString("F2") : "none";
        Log($"{label} target={point:F2} screen={screen:F3} d={OpeningPlay.Dist(g.Hero.Pos, point):F2} blocker={blocker} | {Status()}");
    }

    /// <summary>
    /// Waits one frame and then the end of the next, so the screenshot is taken after that frame
    /// has fully rendered.
    /// </summary>
    IEnumerator Shot(string name)
    {
        yield return null;
        yield return new WaitForEndOfFrame();
        Capture(name);
    }

    /// <summary>
    /// Close-up check for an imported prop. It requires at least two mesh renderers, each with
    /// non-degenerate bounds and a supported shader. It then frames the prop from an offset of
    /// (0.35, 0.31, distance) at 36° field of view and shoots. The original camera pose and field
    /// of view are restored afterwards.
    /// </summary>
    IEnumerator PropDetail(Transform target, string name, float distance)
    {
        var meshes = target.GetComponentsInChildren<MeshRenderer>();
        // sqrMagnitude above 0.0001 means the bounds diagonal is longer than 0.01 units, so flat
        // or empty meshes fail.
        Need(meshes.Length >= 2 && meshes.All(r => r.bounds.size.sqrMagnitude > .0001f && r.sharedMaterial.shader.isSupported),
             "imported visible prop " + name);
        var cam = g.Lens.Cam; var pos = cam.transform.position; var rot = cam.transform.rotation; float fov = cam.fieldOfView;
        try
        {
            var center = target.position + Vector3.up * .015f;
            var camera = center + new Vector3(.35f, .31f, distance);
            cam.transform.SetPositionAndRotation(camera, Quaternion.LookRotation(center - camera));
            cam.fieldOfView = 36;
            yield return Shot(name);
        }
        finally { cam.transform.SetPositionAndRotation(pos, rot); cam.fieldOfView = fov; }
    }

    /// <summary>
    /// Grabs the current screen as a texture, requires both sides above 100 px, and saves it as a
    /// quality-92 JPEG; the finally destroys the texture even when Need throws.
    /// </summary>
    void Capture(string name)
    {
        var frame = ScreenCapture.CaptureScreenshotAsTexture();
        try
        {
            Need(frame && frame.width > 100 && frame.height > 100, "frame " + name);
            File.WriteAllBytes(Path.Combine(dir, name + ".jpg"), frame.EncodeToJPG(92));
        }
        finally { if (frame) Destroy(frame); }
    }

    /// <summary>
    /// Fights the three numbered enemies in the brewing room (fill false) or the filling room (fill
    /// true). Each of up to 40 attempts, while the phase is still the battle, picks the first
    /// active enemy, lines up in x, aims at its sphere receiver, casts once and tracks it for 25
    /// frames. At the end it requires the follow-up phase, a dead counter of 7, and exactly six
    /// Spark contacts in total.
    /// </summary>
    IEnumerator Battle(bool fill)
    {
        FacultyPhase05 start = fill ? FacultyPhase05.FillBattle : FacultyPhase05.BrewBattle,
                       end = fill ? FacultyPhase05.SeverinIntro : FacultyPhase05.VictoriaIntro;
        // The using declaration disposes the wave checker when Battle ends.
        using var wave = new OpeningWaveSparkCheck07(g.Magic,
            Enumerable.Range(1, 3).Select(j => Prop("Безвкусник " + j)).ToArray());
        int hits = 0; bool sawSwept = false;
        // Kept in a variable so the same delegate can be unsubscribed after the attempts.
        Action<SphereCollider> count = _ => hits++;
        g.Magic.SparkContact += count;
        for (int attempt = 0; attempt < 40 && State.phase == start; attempt++)
        {
            var target = Enumerable.Range(1, 3).Select(j => Prop("Безвкусник " + j)).First(t => t.gameObject.activeInHierarchy);
            // Each room has its own x band. Example: an enemy at x = 34 in the brewing room gives
            // lane 35.6, and the hero walks only if more than 0.42 from it, keeping its current z.
            float lane = fill ? Mathf.Clamp(target.position.x, 52.2f, 63.8f) : Mathf.Clamp(target.position.x, 35.6f, 47.6f);
            if (Mathf.Abs(g.Hero.Pos.x - lane) > .42f) Walk(lane, g.Hero.Pos.z);
            // Walking ticks the game, which can end the phase or remove the target, so both are
            // checked again before aiming.
            if (State.phase != start || !target.gameObject.activeInHierarchy) break;
            var receiver = target.GetComponent<SphereCollider>();
            var point = target.TransformPoint(receiver.center);
            Aim(point);
            // Extra screenshots on the first attempt only, under ShadeProof or the listed
            // application versions; 30 real frames let the view settle first.
            if (attempt == 0 && (ShadeProof || Application.version == "0.6.0" || Application.version.StartsWith("0.7.", StringComparison.Ordinal)))
            {
                for (int i = 0; i < 30; i++) { yield return null; }
                yield return Shot(fill ? "00-bezvkusnik-fasovka" : "00-bezvkusnik-varka");
                // Portrait framing for the filling room: the camera sits 1.74 ahead, 0.26 right
                // and 0.15 above a point 0.085 over the enemy, then pose and field of view are
                // restored.
                if (fill)
                {
                    var cam = g.Lens.Cam; var pos = cam.transform.position; var rot = cam.transform.rotation; float fov = cam.fieldOfView;
                    var center = target.position + Vector3.up * .085f;
                    var camera = center + target.forward * 1.74f + target.right * .26f + Vector3.up * .15f;
                    cam.transform.SetPositionAndRotation(camera, Quaternion.LookRotation(center - camera));
                    cam.fieldOfView = 51;
                    yield return Shot("00-bezvkusnik-portret");
                    cam.transform.SetPositionAndRotation(pos, rot); cam.fieldOfView = fov;
                }
            }
            // Snapshot so the log line can report how many Spark shots this attempt fired.
            int firedBefore = g.Magic.FiredCount;
            Step(new() { cast = true });
            // Tracking follows the receiver every tick without Aim's clamping, and each tick
            // yields a real frame so the dissolve sampler sees rendered state.
            for (int sweep = 0; sweep < 25; sweep++)
            {
                var look = g.Lens.InputToLook(target.TransformPoint(receiver.center));
                Step(new() { yaw = look.x, pitch = look.y });
                yield return null;
                bool dissolving = wave.SampleDissolves();
                // The loops here treat a true result as a dissolve in progress; the first one seen
                // under ShadeProof is captured at start, one frame later, and once sampling turns
                // false.
                if (ShadeProof && dissolving && !sawSwept)
                {
                    sawSwept = true;
                    string prefix = fill ? "shade-filling-" : "shade-brewing-";
                    yield return new WaitForEndOfFrame();
                    Capture(prefix + "dissolve-start");
                    yield return null;
                    wave.SampleDissolves();
                    yield return new WaitForEndOfFrame();
                    Capture(prefix + "dissolve-mid");
                    while (wave.SampleDissolves()) yield return null;
                    yield return new WaitForEndOfFrame();
                    Capture(prefix + "dissolve-gone");
                }
            }
            Log($"battle {attempt + 1} fire={g.Magic.FiredCount - firedBefore} hits={hits} aim={g.CastAim:F2} | {Status()}");
        }
        g.Magic.SparkContact -= count;
        // Idles 27 ticks after unsubscribing, then yields frames until no dissolve is sampled,
        // before the wave checker verifies.
        Wait(27);
        while (wave.SampleDissolves()) yield return null;
        wave.Verify();
        if (ShadeProof) Need(sawSwept, "shipped Shade rig, three fast dissolves in " + (fill ? "filling" : "brewing"));
        // Six contacts is the total across all three enemies; an extra or missed contact fails
        // even if the phase advanced.
        Need(State.phase == end && (fill ? State.fillDead : State.brewDead) == 7 && hits == 6,
             "three enemies down by swept Spark");
    }

    /// <summary>
    /// Requires the open line to have id first. Then, for up to 40 rounds while talking, it picks
    /// option choice if choices are shown, otherwise presses interact, and idles 2 ticks. Run pairs
    /// choice 2 with a stored choice of 1 afterwards. Still talking after 40 rounds fails.
    /// </summary>
    void Dialogue(int first, int choice = 1)
    {
        Need(g.Story.Line?.id == first, "opens canon dialogue " + first);
        for (int i = 0; i < 40 && g.Story.Talking; i++)
        {
            if (g.Story.ChoiceCount > 0) Step(new() { choice = choice }); else E();
            Wait(2);
        }
        Need(!g.Story.Talking, "exits canon dialogue " + first);
    }

    /// <summary>
    /// Checks the kettle visuals against a burner mask and whether a line has started. After 65
    /// ticks it aims at the kettles and lets 10 frames render. Each burner i must show its firebox
    /// exactly when bit i is set, with steam near 1 when started, 0.56 when lit but not started,
    /// and 0 when cold, within 0.035. Mismatches are recorded with Observe.
    /// </summary>
    IEnumerator NewBoilerVisuals(string name, int mask, bool started)
    {
        // The relational operator binds tighter than ==, so this reads (LinesRunning > 0) ==
        // started.
        Need(State.burners == mask && State.LinesRunning > 0 == started, "kettle visual checkpoint " + name);
        Wait(65); Aim(new(40.15f, 17.8f, 111.5f));
        for (int i = 0; i < 10; i++) yield return null;
        for (int i = 0; i < 2; i++)
        {
            // Example: mask 1 and started false expects burner 0 to show its firebox with steam
            // 0.56, and burner 1 no firebox with steam 0.
            bool hot = (mask & (1 << i)) != 0; float steam = g.Faculty.BurnerSteamOutput(i);
            bool firebox = g.Faculty.BurnerFireVisible(i, g.Lens.Cam);
            Observe(firebox == hot && Mathf.Abs(steam - (hot ? started ? 1 : .56f : 0)) < .035f,
                $"kettle {i + 1} rendered firebox={firebox}, steam={steam:F2}, expectedHot={hot}");
        }
        yield return Shot(name);
    }

    /// <summary>
    /// Requires two running lines, moves to a fixed viewpoint and samples the filling-line check
    /// every tick for 480 ticks (16 simulated seconds). It takes screenshots at ticks 110 and 230
    /// and otherwise yields a real frame every 30 ticks. The check's summary is logged, not
    /// asserted.
    /// </summary>
    IEnumerator NewLineVisuals(bool justStarted)
    {
        Need(State.LinesRunning == 2, "Fasovka running (not merely holding the first batch)");
        Walk(55.8f, 105.65f); Aim(new(58, 17.27f, 109.08f));
        var test = new FacultyFillingCheck07(g.Faculty.FillingLine);
        for (int frame = 0; frame < 480; frame++)
        {
            Step(); test.Sample(Dt);
            if (frame == 110 || frame == 230) yield return Shot((justStarted ? "12-fasovka-after-lever" : "12-fasovka-on-reload") + (frame == 230 ? "-moving" : ""));
            else if (frame % 30 == 0) yield return null;
        }
        Log(test.Finish());
    }

    /// <summary>
    /// Gear stage, then the taste dialogue and the lever. A probe beyond pickup reach must not
    /// collect. The ground gear then gives mask 1, the shelf gear 3 via the hinted pull, and the
    /// thief's dropped gear 7. The lever must start two lines, and the final dialogue must grant
    /// the reward before the line visuals run.
    /// </summary>
    IEnumerator FinishFilling()
    {
        Log(FacultyFillingCheck07.Cold(g.Faculty.FillingLine));
        Transform ground = Prop("Шестерня у ящиков");
        // Standing at z 106.85 is outside pickup reach, so one interact press must leave the gear
        // mask at 0.
        WalkGearProbe(52.45f, 106.85f); Aim(ground.position); E();
        Need(State.gears == 0, "E cannot collect a ground gear beyond pickup reach");
        WalkGearProbe(52.45f, 105.70f); CheckGroundGear(ground, "у ящиков", 1);
        Walk(62.95f, 105.15f); Walk(62.95f, 104.03f); Aim(Prop("Шестерня на полке").position);
        Need(g.Hint.Contains("Акцио"), "shelf gear still shows Accio");
        E(); Need(State.gears == 3, "pulled only the shelf gear with Accio");
        var thief = Prop("Безвкусник • шестерня"); var target = thief.GetComponent<SphereCollider>();
        Walk(57.5f, 103.9f);
        using var wave = new OpeningWaveSparkCheck07(g.Magic, new[] { thief });
        // Up to 32 casts of 23 tracking frames each, stopping as soon as the thief is marked
        // defeated.
        for (int attempt = 0; attempt < 32 && !State.thiefDefeated; attempt++)
        {
            Aim(thief.TransformPoint(target.center));
            Step(new() { cast = true });
            for (int sweep = 0; sweep < 23 && !State.thiefDefeated; sweep++)
            {
                var look = g.Lens.InputToLook(thief.TransformPoint(target.center));
                Step(new() { yaw = look.x, pitch = look.y });
                yield return null; wave.SampleDissolves();
            }
        }
        while (wave.SampleDissolves()) yield return null;
        wave.Verify();
        Need(State.thiefDefeated, "defeated the gear thief by actual casts");
        Transform dropped = Prop("Выпавшая шестерня");
        WalkGearProbe(57.5f, 105.15f);
        // Stands 2.5 units in x from the dropped gear, on the side away from x 57.5; a gear at x
        // 56 gives a probe at 58.5. CheckGroundGear then demands a distance above 1.8 and at most
        // 3.1.
        WalkGearProbe(dropped.position.x < 57.5f ? dropped.position.x + 2.5f : dropped.position.x - 2.5f, 105.15f);
        CheckGroundGear(dropped, "выпавшую", 7);
        Need(State.gears == 7 && State.phase == FacultyPhase05.Taste, "all three gears collected on foot");
        Walk(54.75f, 105.75f); Aim(g.ObjectivePoint); E();
        Dialogue(807);
        Need(State.phase == FacultyPhase05.FillLever && State.score == 3, "three canonical answers and lever unlocked");
        Walk(55.8f, 105.65f); Aim(new(58, 17.27f, 109.08f));
        Log(FacultyFillingCheck07.Cold(g.Faculty.FillingLine));
        yield return Shot("11-fasovka-before-lever");
        Walk(61.74f, 105.65f); Aim(g.ObjectivePoint);
        Need(g.Hint.Contains("рычаг"), "filling lever in reach");
        E();
        Need(State.phase == FacultyPhase05.SeverinResult && State.LinesRunning == 2, "filling started through real E input");
        // 49 idle ticks let the result dialogue open before it is walked through.
        Wait(49); Dialogue(828);
        Need(State.phase == FacultyPhase05.Complete && State.HasAromatus, "Fasovka final dialogue and reward");
        yield return NewLineVisuals(true);
    }

    /// <summary>
    /// Slower, more precise variant of Walk: it never runs and scales stick strength by the
    /// remaining distance clamped to 0.2 to 1. It stops within 0.12, idles 12 ticks and logs
    /// nothing on arrival. Used wherever the exact standing spot matters.
    /// </summary>
    void WalkGearProbe(float x, float z)
    {
        var goal = new Vector3(x, 0, z);
        for (int i = 0; i < 320; i++)
        {
            var delta = OpeningPlay.Flat(goal - g.Hero.Pos);
            if (delta.magnitude < .12f) { Wait(12); return; }
            var local = Quaternion.Euler(0, -g.Lens.Yaw, 0) * delta;
            // Example: 0.5 units left gives stick strength 0.5, and 3 units gives 1.
            Step(new() { move = new Vector2(local.x, local.z).normalized * Mathf.Clamp(delta.magnitude, .2f, 1) });
        }
        Need(false, $"Ground gear probe walkway blocked at ({x:F2},{z:F2})");
    }

    /// <summary>
    /// A single pickup from aisle distance. It requires a hero-to-gear distance above 1.8 and at
    /// most 3.1, a clear line of sight ignoring triggers, and a pickup hint containing hintPart.
    /// One interact press must then set the gear mask to exactly expectedMask.
    /// </summary>
    void CheckGroundGear(Transform target, string hintPart, int expectedMask)
    {
        Aim(target.position); TraceTag("ground gear " + target.name, target.position);
        float d = OpeningPlay.Dist(g.Hero.Pos, target.position);
        Need(d > 1.8f && d <= 3.1f, "walking probe is beyond the old reach but within the new reach");
        Need(!Physics.Linecast(g.Hero.Pos + Vector3.up * 1.5f, target.position, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore),
             "ground gear probe has clear hero line of sight: " + target.name);
        Need(g.Hint.Contains("Подобрать") && g.Hint.Contains(hintPart), "E shows the correct ground gear: " + target.name);
        E(); Need(State.gears == expectedMask, "one E collects only the indicated ground gear from aisle distance");
    }

    /// <summary>
    /// Checks that the isolated stage-05 world is ready, then branches on mode. The two warehouse
    /// modes, workshops08, complete-reload, reload and prop016-gear each end after their own
    /// checks. fresh, fresh-lines and seed all continue into the shared recipe, lever,
    /// filling-battle and dialogue sequence. Any other mode fails the seed check.
    /// </summary>
    IEnumerator Run()
    {
        // Waits one frame before the first check.
        yield return null;
        Need(g.ProofInput && !g.FacultyPhoto && g.Ready && g.Faculty != null && !g.IsInside, "isolated live stage-05, version " + Application.version);
        if (ShadeProof)
            Need(mode == "fresh-lines", "-workshop-shades-proof requires fresh-lines to cover both waves and the gear thief");
        // If the props root is not found, reading .transform throws, and Guard reports it as a
        // failure.
        props = GameObject.Find("Цеха I–II • игровые механизмы").transform;
        if (mode == "warehouse09-entry" || mode == "warehouse09")
        {
            Need(State.phase == FacultyPhase05.Complete && State.marking.Done && State.AllLinesRunning == 4,
                "WAREHOUSE09 loaded completed Marking with four lines");
            Need(g.Warehouse != null, "WAREHOUSE09 installed in playable world");
            // A checkpoint saved after delivery only has its restored state checked.
            if (State.warehouse.Done)
            {
                Need(State.warehouse.HasVaultKey && State.warehouse.onForks && State.warehouse.drove,
                    "WAREHOUSE09 loaded delivery and vault key from disk");
                yield break;
            }
            // A pending warehouse run must start west of x 114, so the arch crossing below is
            // really walked.
            Need(g.Hero.Pos.x < 114, "WAREHOUSE09 checkpoint starts before the warehouse arch");
            WalkGearProbe(113.85f, 106f); Aim(g.Warehouse.Face.position); E();
            Need(g.Story.Line?.who == "yuri", "WAREHOUSE09 dialogue opens through E");
            yield return Shot("01-yuri-dialogue");
            Dialogue(970, 2);
            Need(State.warehouse.briefed && State.warehouse.introChoice == 1, "WAREHOUSE09 second Yuri branch completed");
            WalkGearProbe(115.2f, 106f); WalkGearProbe(121.8f, 105.8f);
            // Crossing means x above 118.8 on foot, not on the broom and not in dialogue.
            Need(g.Hero.Pos.x > 118.8f && !g.Hero.Broom && !g.Story.Talking, "WAREHOUSE09 crossed the warehouse arch on foot without E");
            Aim(new(124.4f, 17.1f, 110.3f));
            yield return Shot("02-sebergotts-entry");
            Need((State.AllLinesRunning == 4), "WAREHOUSE09 storage is not a production line");
            if (mode == "warehouse09") yield return ProveWarehouse();
            yield break;
        }
        if (mode == "workshops08")
        {
            Need(State.phase == FacultyPhase05.Complete, "existing Fasovka checkpoint loads into the later chapters");
            // Each chapter runs only if not yet done, so a save made after packing resumes at
            // marking.
            if (!State.packing.Done) yield return ProvePacking();
            if (!State.marking.Done) yield return ProveMarking();
            Need(State.packing.Done && State.marking.Done && State.AllLinesRunning == 4,
                "four lines active; both new chapters saved");
            yield break;
        }
        if (mode == "complete-reload")
        {
            // Burners 3, recipe 4 and gears 7 are the values the fresh run reaches by the end of
            // filling.
            Need(State.phase == FacultyPhase05.Complete && State.burners == 3 && State.recipe == 4 && State.gears == 7 && State.HasAromatus,
                "the actual post-Fasovka save is fully retained");
            // Expects four silhouettes whose renderers, including those on inactive children, are
            // all disabled. No dissolve prop may exist, and all four enemies must be inactive with
            // their receivers disabled.
            var shades = props.Cast<Transform>().Where(t => t.name.StartsWith("Силуэт Безвкусника • ", StringComparison.Ordinal))
                            .ToArray();
            Need(shades.Length == 4 && !shades.SelectMany(t => t.GetComponentsInChildren<Renderer>(true)).Any(r => r.enabled) &&
                 !props.Find("Безвкусник • растворение") &&
                 Enumerable.Range(1, 3).Select(i => Prop("Безвкусник " + i)).Append(Prop("Безвкусник • шестерня"))
                     .All(t => !t.gameObject.activeSelf &&
                           !t.GetComponent<SphereCollider>().enabled),
                "completed checkpoint restores silent defeated Shades");
            yield return NewLineVisuals(false);
            // Waypoints back through the doorway to the kettle viewpoint.
            Walk(49, 105.3f); Walk(47, 105.3f); Walk(41.8f, 105.3f); Walk(40.1f, 106.95f);
            yield return NewBoilerVisuals("13-both-kettles-on-reload", 3, true);
            yield break;
        }
        if (mode == "reload")
        {
            // Seed saved at the gear stage: both battles, all recipes and both dialogue choices
            // must be restored, with only the first line running.
            Need(State.phase == FacultyPhase05.Gears && State.recipe == 4 && State.burners == 3 && State.fillDead == 7 &&
                 State.victoriaChoice == 1 && State.severinChoice == 1,
                "reloaded seed retains recipes, both battles, and both dialogue choices");
            Need(State.LinesRunning == 1 && !props.Find("Замес"),
                "no moving batch after load of a running first line");
            Walk(49, 105.3f); Walk(47, 105.3f); Walk(41.8f, 105.3f); Walk(40.1f, 106.95f);
            yield return NewBoilerVisuals("13-steam-on-reload", 3, true);
            // 360 ticks is 12 simulated seconds with nobody at the kettles; both must still steam
            // above 0.98.
            Wait(360);
            Need(!props.Find("Замес") && g.Faculty.BurnerSteamOutput(0) > .98f && g.Faculty.BurnerSteamOutput(1) > .98f,
                "both kettles keep steaming unattended after reload");
            yield break;
        }
        if (mode == "prop016-gear")
        {
            Need(State.phase == FacultyPhase05.Gears, "filling gear checkpoint");
            Transform gear = Prop("Шестерня у ящиков");
            Need(gear.gameObject.activeInHierarchy, "gear is available for pickup");
            // Close-up at 1.32 units, checked by PropDetail.
            yield return PropDetail(gear, "detail-gear-and-crates", 1.32f);
            yield break;
        }
        if (mode == "fresh" || mode == "fresh-lines")
        {
            // In a full campaign the chapter must be reached with the hero outside; otherwise no
            // chapter save file may exist in the output folder yet.
            Need(State.phase == FacultyPhase05.Investigate &&
                 (g.FullCampaign ? State.worksReached && !g.IsInside : !File.Exists(Path.Combine(dir, "opening-05.json"))), "fresh chapter start");
            Walk(40.1f, 103.75f); yield return Battle(false);
            Walk(38.7f, 106.45f); Aim(g.ObjectivePoint); E();
            Dialogue(645, 2);
            Need(State.phase == FacultyPhase05.Burners && State.victoriaChoice == 1 && State.incendio, "Victoria teaches Incendio with choice 1");
            Walk(37.1f, 106.7f); Walk(37.1f, 108.38f); Aim(g.ObjectivePoint);
            Need(g.Hint.Contains("топку"), "burner one E hint"); E(); Need(State.burners == 1, "burner one lit");
            // fresh-lines also checks the one-lit-kettle state, mask 1 and no line running, before
            // the second burner.
            if (mode == "fresh-lines")
            {
                Walk(40.1f, 106.8f);
                yield return NewBoilerVisuals("01a-first-kettle-only", 1, false);
            }
            Walk(37.1f, 106.7f); Walk(43, 106.7f); Walk(43, 108.68f); Aim(g.ObjectivePoint);
            // The second burner is lit here, but the check that burners reached 3 comes in the
            // shared section below.
            Need(g.Hint.Contains("топку"), "burner two E hint"); E();
        }
        else
        {
            // Seed mode: a save at the recipe stage with the brewing battle won and no ingredient
            // added yet.
            Need(mode == "seed" && State.phase == FacultyPhase05.Recipe && State.brewDead == 7 && State.recipe == 0 && State.victoriaChoice == 1,
                "exact user Recipe seed loaded");
            Observe(g.Hint.Contains("табачного листа") && g.Objective.Contains("ЛКМ"),
                "reopened checkpoint shows next ingredient and cast controls immediately");
            yield return Shot("00-resumed-recipe");
            // Optional close-ups of the four ingredients, only with the capture flag.
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "-opening-prop016-capture") >= 0)
                for (int i = 0; i < 4; i++) yield return PropDetail(Food(i), "detail-ingredient-" + (i + 1), 1.25f);
        }
        // Shared section for the fresh, fresh-lines and seed paths: both burner props must be
        // active.
        Need(State.phase == FacultyPhase05.Recipe && State.burners == 3 &&
            Prop("Топка 1").gameObject.activeSelf && Prop("Топка 2").gameObject.activeSelf,
            "both live burners");
        Walk(40.1f, 106.98f); Aim(new(40.15f, 16.68f, 111.25f));
        if (mode == "fresh-lines") yield return NewBoilerVisuals("01b-both-hot-before-lever", 3, false);
        yield return Shot("01-both-burners");
        // The wrong ingredient's start position is kept to prove it flies more than 1 unit away
        // and later returns within 0.015.
        Walk(40.1f, 104.45f); var wrong = Food(1).position;
        // A cast aimed at empty space must neither add an ingredient nor fire Spark.
        int before = g.Magic.FiredCount; Aim(new(40.1f, 17.3f, 112)); Step(new() { cast = true }); Wait(20);
        Observe(State.recipe == 0 && g.Magic.FiredCount == before, "off-target Recipe LMB does not select by distance or fire Spark");
        Aim(wrong); TraceTag("wrong ingredient E", wrong); Need(g.Hint.Contains("патоки"), "aim shows wrong ingredient E hint"); E(); Wait(15);
        Need(State.recipe == 0 && Vector3.Distance(Food(1).position, wrong) > 1, "wrong ingredient flies without advancing");
        yield return Shot("02-wrong-ingredient-flight"); Wait(24);
        Need(State.recipe == 0 && Food(1).gameObject.activeSelf && Vector3.Distance(Food(1).position, wrong) < .015f, "wrong ingredient returned to original shelf");
        Aim(wrong); yield return Shot("03-wrong-ingredient-returned");
        Aim(Food(0).position); TraceTag("first ingredient LMB", Food(0).position);
        int after = g.Magic.FiredCount; Step(new() { cast = true }); Wait(20);
        Observe(State.recipe == 1 && g.Magic.FiredCount == after, "aimed Accio should work on the ordinary cast input without firing Spark");
        // Fallbacks when the cast did not pull the first ingredient: ranged interact, then
        // interact from close range. The earlier Observe still records the cast failure, but only
        // the ingredient landing is mandatory.
        if (State.recipe == 0)
        {
            Aim(Food(0).position); TraceTag("first ingredient ranged E", Food(0).position); E();
            if (State.recipe == 0) { Walk(36.5f, 104.45f); Walk(36.5f, 103.85f); Aim(Food(0).position); TraceTag("first ingredient near E", Food(0).position); E(); }
        }
        Need(State.recipe == 1, "first ingredient in kettle");
        Wait(23); Need(!Food(0).gameObject.activeSelf, "tobacco consumed after flight");
        yield return Shot("04-first-ingredient");
        // Ingredients 1 to 3 in order: each press must raise recipe by exactly one, and after 24
        // ticks the ingredient must be gone.
        for (int i = 1; i < 4; i++)
        {
            var food = Food(i).position; Walk(food.x, 104.35f); Aim(food); TraceTag("ingredient " + i + " E", food); E(); Need(State.recipe == i + 1, "accepted correct ingredient " + i);
            Wait(24); Need(!Food(i).gameObject.activeSelf, "consumed ingredient " + i);
        }
        Need(State.phase == FacultyPhase05.BrewLever && !props.Find("Замес"), "recipe filled before lever, no batch object installed");
        yield return Shot("05-recipe-complete");
        Walk(45.65f, 106.45f); Walk(45.65f, 107.54f); Aim(g.ObjectivePoint);
        Need(g.Hint.Contains("рычаг"), "live lever in reach"); E();
        // Pulling the lever must start one line without creating any moving batch prop.
        Need(State.phase == FacultyPhase05.VictoriaResult && State.LinesRunning == 1 && !props.Find("Замес"),
            "brew starts through lever E without dispatching a prop");
        yield return Shot("06-lever-started");
        Wait(48); yield return Shot("07-victoria-result-dialogue");
        Dialogue(704);
        Need(State.phase == FacultyPhase05.FillApproach, "Victoria sends Harry to Fasovka, no travelling cargo required");
        Walk(40.1f, 106.95f);
        yield return NewBoilerVisuals("08-steam-after-start", 3, true);
        Wait(360);
        Need(State.phase == FacultyPhase05.FillApproach && State.LinesRunning == 1 && !props.Find("Замес") &&
             g.Faculty.BurnerSteamOutput(0) > .98f && g.Faculty.BurnerSteamOutput(1) > .98f,
            "both kettles keep steaming unattended; nothing travels to the next room");
        yield return Shot("08b-steam-keeps-going");
        // Walking into the filling room is what switches the phase to its battle.
        Walk(47.3f, 104.9f); Walk(49, 105.3f); Walk(52, 105.3f);
        Need(State.phase == FacultyPhase05.FillBattle, "walked from Varка into Fasovka battle");
        yield return Battle(true);
        Walk(54.75f, 105.75f); Aim(g.ObjectivePoint); E();
        // Both the open line and the NodeSeen record are required, so the dialogue must have been
        // reported through the event.
        Need(g.Story.Line?.id == 734 && seen.Contains(734), "canon Severin dialogue after real handoff");
        Wait(20); yield return Shot("09-severin-dialogue");
        Dialogue(734, 2);
        Need(State.phase == FacultyPhase05.Gears && State.severinChoice == 1, "Severin dialogue completed to gears, choice 1 persisted");
        // Only fresh-lines goes on through the gear stage and the filling lever.
        if (mode == "fresh-lines") yield return FinishFilling();
    }

    /// <summary>
    /// Warehouse chapter. Choice 3 reveals the disguised pallets, whose three receivers are shot
    /// until none are left. The invoice must reject an out-of-order carton and accept the three in
    /// order. Choices 2 and 4 then repair and load the forklift, and the lever dispatches it. The
    /// final dialogue must leave the vault key and four running lines.
    /// </summary>
    IEnumerator ProveWarehouse()
    {
        WorkshopWarehouse09 w = State.warehouse;
        Step(new() { choice = 3 }); Need(w.revealed, "WAREHOUSE09 Revelio reveals disguised pallets");
        var targets = Enumerable.Range(1, 3).Select(i => GameObject.Find("Паллета-мимик " + i)?.GetComponent<SphereCollider>()).ToArray();
        Need(targets.All(c => c), "WAREHOUSE09 three real Spark receivers");
        Aim(targets[1].transform.TransformPoint(targets[1].center)); yield return Shot("03-revelio-pallets");
        yield return ShootReceivers(targets, () => w.Left == 0);
        Wait(65); Dialogue(985);
        Need(w.invoice, "WAREHOUSE09 Yuri gives the invoice");
        var homes = OpeningWarehouse09.BoxHomes;
        // Carton 1 is picked first on purpose; the picked count must stay at 0.
        WalkGearProbe(119.8f, 105.6f); Aim(homes[1]); E(); Wait(56);
        Need(w.Picked == 0, "WAREHOUSE09 out-of-order carton does not advance invoice");
        for (int i = 0; i < 3; i++)
        {
            Aim(homes[i]); E(); Need(w.Picked == i + 1, "WAREHOUSE09 picked invoice carton " + (i + 1)); Wait(65);
        }
        Dialogue(995);
        Need(w.HasLeviosa, "WAREHOUSE09 Leviosa learned from Yuri");
        WalkGearProbe(122.1f, 106f); Aim(g.ObjectivePoint); Step(new() { choice = 2 }); Need(w.repaired, "WAREHOUSE09 Reparo restored forklift");
        Wait(65); Aim(g.ObjectivePoint); Step(new() { choice = 4 });
        Need(w.onForks, "WAREHOUSE09 Leviosa loaded the pallet"); Wait(70); yield return Shot("04-loaded-forklift");
        WalkGearProbe(126.7f, 103.2f); Aim(g.ObjectivePoint); E();
        Need(w.drove, "WAREHOUSE09 lever dispatches forklift"); Wait(180); Dialogue(1005);
        Need(w.Done && w.HasVaultKey && State.AllLinesRunning == 4, "WAREHOUSE09 delivered and received key; four production lines");
        Aim(new(121.2f, 16.5f, 104.3f)); yield return Shot("05-delivery-complete");
    }

    /// <summary>
    /// Packing chapter: crossing x 67.35 must move the phase from Approach to Battle. The four
    /// receivers are shot until the intro phase, followed by the dialogue, the aimed repair (choice
    /// 2), the three routing switches, the lever, a second dialogue, and checks that packages
    /// appear and move.
    /// </summary>
    IEnumerator ProvePacking()
    {
        WorkshopPacking08 st = State.packing;
        // WORKSHOP08 must remain inactive until the hero leaves Fasovka through the real arch.
        Need(st.phase == WorkshopPacking08.Approach, "packing is inactive until Harry enters through the arch");
        WalkGearProbe(67.35f, 106); Need(st.phase == WorkshopPacking08.Battle, "WORKSHOP08 crossed from Fasovka on foot");
        // The light input is set only when the scene is not lit; choice 1 is sent in the same tick
        // while aiming at receiver 0.
        WalkGearProbe(69.35f, 106); Aim(g.Packing.Receiver(0).transform.position); Step(new() { light = !g.Lit, choice = 1 });
        WalkGearProbe(65.9f, 106);
        yield return ShootReceivers(Enumerable.Range(0, 4).Select(g.Packing.Receiver).ToArray(), () => st.phase == WorkshopPacking08.Intro);
        WalkGearProbe(77.32f, 106.75f); Aim(g.Packing.Face.position); E();
        yield return Shot("01-hermi-on-packing");
        Dialogue(900);
        Need(st.reparo && st.phase == WorkshopPacking08.Puzzle, "Reparo learned from Hermi");
        WalkGearProbe(74.46f, 107.55f); Aim(OpeningPacking08.RepairAt); Step(new() { choice = 2 });
        Need(st.repaired, "aimed Reparo repaired the real rollers"); Wait(26);
        yield return Shot("02-repaired-packing");
        foreach (var sw in OpeningPacking08.SwitchAt) { WalkGearProbe(sw.x, 108.2f); Aim(sw); E(); }
        Need(st.Routed && st.phase == WorkshopPacking08.Ready, "all three arrow switches route toward the packer");
        var lever = OpeningPacking08.LeverAt;
        WalkGearProbe(lever.x, 107.68f); Aim(lever); E();
        Need(st.Running, "WORKSHOP08 starts packaging with the lever");
        WalkGearProbe(77.32f, 106.75f); Wait(86);
        // Presses interact only if the dialogue has not opened by itself after 86 ticks.
        if (!g.Story.Talking) E();
        Dialogue(910);
        Wait(180);
        Need(g.Packing.VisiblePackages > 0, "unbranded packages on the live line");
        // The first package must move more than 0.01 units over 12 ticks.
        var a = g.Packing.Package(0); var before = a.position; Wait(12);
        Need(Vector3.Distance(before, a.position) > .01f, "packages really move");
        Aim(new(77.3f, 16.95f, 110.5f)); yield return Shot("03-packing-line-running");
        WalkGearProbe(81.3f, 106); WalkGearProbe(83.75f, 106);
    }

    /// <summary>
    /// Marking chapter: dialogue and learning, reveal with choice 3, shooting the three mimics,
    /// pulling the roll from the shelf, the lever, and the closing dialogue.
    /// </summary>
    IEnumerator ProveMarking()
    {
        WorkshopMarking08 st = State.marking;
        WalkGearProbe(85f, 105.45f); Aim(g.Marking.Face.position); E();
        Need(g.Story.Line?.who == "worker_kodov", "WORKSHOP08 opens Sergio, not Ron");
        yield return Shot("04-sergio-marking"); Dialogue(930, 2);
        Need(st.briefed && st.learned && st.introChoice == 1 && !st.revealed, "preserved Sergio branch and learned Revelio");
        // The search includes inactive children, since disguised mimics may be inactive, and keeps
        // colliders by name prefix.
        var mimics = GameObject.Find("Цех маркировки • Сержио и рабочая линия").GetComponentsInChildren<SphereCollider>(true)
            .Where(c => c.name.StartsWith("Контрафактник ", StringComparison.Ordinal))
            .ToArray();
        // Each mimic must be unhittable, with either its collider disabled or its object inactive.
        Need(mimics.Length == 3 && mimics.All(c => !c.enabled || !c.gameObject.activeInHierarchy), "mimics are unhittable while disguised");
        WalkGearProbe(87.7f, 105.48f);
        Step(new() { choice = 3 });
        Need(st.revealed, "Revelio reveals mimics via key 3");
        yield return Shot("05-revelio-on-marking");
        yield return ShootReceivers(mimics, () => st.Left == 0);
        WalkGearProbe(92.65f, 104.95f); Aim(g.ObjectivePoint); E();
        Need(st.rollTaken, "Accio pulls the roll from the actual shelf"); Wait(48);
        WalkGearProbe(94.08f, 107); Aim(g.ObjectivePoint); E();
        Need(st.Running, "WORKSHOP08 marking starts with its lever"); Wait(90);
        Aim(new(91.3f, 17, 110.03f)); yield return Shot("06-marking-line-running");
        WalkGearProbe(85f, 105.45f); Aim(g.Marking.Face.position); E(); Dialogue(950);
    }

    /// <summary>
    /// Shoots a set of receivers until done() holds, counting Spark contacts per listed receiver
    /// and ignoring any others. Each of up to 26 attempts picks the nearest live receiver, casts at
    /// it and tracks it for up to 34 frames, sometimes strafing. It ends by requiring done() and
    /// exactly two contacts on every receiver.
    /// </summary>
    IEnumerator ShootReceivers(SphereCollider[] targets, Func<bool> done)
    {
        var hits = targets.ToDictionary(c => c, _ => 0);
        Action<SphereCollider> count = c => { if (hits.ContainsKey(c)) hits[c]++; };
        g.Magic.SparkContact += count;
        // Forces 30 fps capture timing during the fight; the finally resets it to 0 whatever value
        // Begin set.
        Time.captureFramerate = 30;
        try
        {
            for (int attempt = 0; attempt < 26 && !done(); attempt++)
            {
                SphereCollider target = targets.Where(c => c && c.enabled && c.gameObject.activeInHierarchy)
                    .OrderBy(t => OpeningPlay.Dist(g.Hero.Pos, t.transform.position)).FirstOrDefault();
                Need(target != null, "live spell target remains");
                // Four receivers with the hero still west of x 67.2 and at most two left active:
                // walk east to x 71.4 through x 66 first.
                if (targets.Length == 4 && g.Hero.Pos.x < 67.2f &&
                    targets.Count(t => t.gameObject.activeInHierarchy) <= 2)
                {
                    WalkGearProbe(66, 106); WalkGearProbe(71.4f, 106);
                }
                Vector3 point = target.transform.TransformPoint(target.center);
                Vector3 move = OpeningPlay.Flat(g.Hero.Pos - point);
                // Within 2.8 of the target, sidestep along z away from the middle, +z if z is at
                // least 106. Outside the z band 104.7 to 107.3, step in x away from the target
                // instead. Example: z 106.2 and 2 units away gives (0, 0, 1).
                Vector3 strafe = move.magnitude < 2.8f ? new Vector3(0, 0, g.Hero.Pos.z >= 106 ? 1 : -1) : Vector3.zero;
                if (g.Hero.Pos.z < 104.7f || g.Hero.Pos.z > 107.3f)
                    strafe = move.magnitude >= 2.8f ? Vector3.zero
                        : new Vector3(g.Hero.Pos.x < point.x ? -1 : 1, 0, 0);
                // Keeps the four-receiver fight from stepping west while the hero is west of x
                // 67.3.
                if (targets.Length == 4 && g.Hero.Pos.x < 67.3f && strafe.x < 0) strafe = Vector3.zero;
                if (mode == "warehouse09") strafe = Vector3.zero;
                var look = g.Lens.InputToLook(point); int fired = g.Magic.FiredCount;
                Step(new() { yaw = look.x, pitch = look.y, cast = true });
                yield return null;
                for (int sweep = 0; sweep < 34 && !done(); sweep++)
                {
                    look = g.Lens.InputToLook(target.transform.TransformPoint(target.center));
                    Vector3 movement = strafe;
                    // In the marking room, southward strafing stops once z is at or below 103.15.
                    if (mode == "workshops08" && targets.Length == 3 && movement.z < 0 && g.Hero.Pos.z <= 103.15f)
                        movement = Vector3.zero;
                    // Same camera-relative conversion as in Walk; the strafe vector is not
                    // normalized, so its length of 1 is full stick.
                    var local = Quaternion.Euler(0, -g.Lens.Yaw, 0) * movement;
                    Step(new() { yaw = look.x, pitch = look.y,
                        move = new Vector2(local.x, local.z) });
                    yield return null;
                }
                Log($"WORKSHOP08 cast {attempt} {string.Join(",", hits.Values)} fired={g.Magic.FiredCount - fired} aim={g.CastAim:F2} target={point:F2} hero={g.Hero.Pos:F2} health={g.WorkshopHealth:F0}");
            }
            // Every listed receiver must have exactly two contacts; one or three on any receiver
            // fails.
            Need(done() && hits.All(p => p.Value == 2), "WORKSHOP08 every receiver defeated by exactly two real Spark contacts: " + string.Join(",", hits.Values));
        }
        finally
        {
            // Restores real-time stepping and removes the contact counter even when a Need inside
            // throws.
            Time.captureFramerate = 0;
            g.Magic.SparkContact -= count;
        }
    }
}
