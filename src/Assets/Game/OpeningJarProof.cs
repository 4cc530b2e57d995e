/*
 * Runs a command-line proof of the jar production lines and then quits the player with exit code 0
 * on success or 2 on failure. Begin starts Guard, which steps the Proof iterator by hand so that
 * any exception it throws is caught, written to FAILED.txt in the output directory and logged.
 * Proof either hands over to Chain when the chain flag is present, or simulates the filling line
 * for fourteen seconds, checks the jar geometry and photographs the conveyor, a capped jar and an
 * open jar. Chain checks a saved campaign checkpoint against the requested mode, simulates
 * thirty-six seconds and photographs the production stages. It also requires the save file's bytes
 * to stay unchanged. Success writes PASSED.txt with a result summary.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

public sealed class OpeningJarProof073 : MonoBehaviour
{
    /// <summary>
    /// The argument right after this flag picks the chain mode: cold, packer, start or reload.
    /// </summary>
    const string ChainFlag = "-opening-jar-chain-proof";
    OpeningPlay play;
    string dir;
    /// <summary>
    /// True when either proof flag appears anywhere in the process arguments.
    /// </summary>
    internal static bool Requested
    { get { return Array.IndexOf(Environment.GetCommandLineArgs(), "-opening-jar-proof") >= 0 || Array.IndexOf(Environment.GetCommandLineArgs(), ChainFlag) >= 0; } }
    /// <summary>
    /// The game and output directory are stored before the coroutine starts, because Proof, Chain
    /// and Photo all read them.
    /// </summary>
    internal void Begin(OpeningPlay game, string output) { play = game; dir = output; StartCoroutine(Guard()); }
    IEnumerator Guard()
    {
        var run = Proof();
        Exception error = null;
        // C# does not allow yield inside a try that has a catch, so the iterator is advanced
        // inside the try and its value is yielded outside it. An exception leaves next false and
        // ends the loop.
        for (;;)
        {
            bool next = false;
            try { next = run.MoveNext(); }
            catch (Exception e) { error = e; }
            if (!next) break;
            yield return run.Current;
        }
        (run as IDisposable)?.Dispose();
        if (error != null)
        {
            File.WriteAllText(Path.Combine(dir, "FAILED.txt"), error.ToString());
            Debug.LogError(error);
        }
        // Quits with 0 when no exception escaped and 2 otherwise, whether or not PASSED.txt was
        // written.
        Application.Quit(error == null ? 0 : 2);
    }
    IEnumerator Proof()
    {
        // Waits one frame before reading any state.
        yield return null;
        var args = Environment.GetCommandLineArgs();
        int chain = Array.IndexOf(args, ChainFlag);
        if (chain >= 0)
        {
            // Rejects the chain flag when it is the last argument and so has no mode after it.
            if (chain + 1 == args.Length)
                throw new ArgumentException("-opening-jar-chain-proof requires cold, packer, start or reload");
            foreach (var step in Chain(args[chain + 1])) yield return step;
            yield break;
        }
        var line = play.Faculty.FillingLine;
        // With a stopped line, the text from Cold becomes the whole PASSED report and nothing is
        // simulated.
        if (!line.Running)
        {
            File.WriteAllText(Path.Combine(dir, "PASSED.txt"), FacultyFillingCheck07.Cold(line));
            yield break;
        }
        if (!play.ProofInput || play.IsInside)
            throw new InvalidOperationException("Needs isolated outdoor checkpoint");
        var test = new FacultyFillingCheck07(line);
        // 14 × 60 = 840 fixed steps of 1/60 s, which is fourteen simulated seconds. The loop
        // yields only every 60th step, so about one real frame passes per simulated second.
        for (int i = 0; i < 14 * 60; i++)
        {
            play.Tick(default(OpeningInput), 1f / 60f);
            test.Sample(1f / 60f);
            if (i % 60 == 0) yield return null;
        }
        string result = test.Finish();
        play.HUD.enabled = false;
        var cam = play.Lens.Cam;

        // Every Photo follows a Pose and a WaitForEndOfFrame, so the capture shows the newly posed
        // frame.
        Pose(cam, new Vector3(58.83f, 17.61f, 107.63f), new Vector3(59.2f, 17f, 108.96f), 49f);
        yield return new WaitForEndOfFrame();
        Photo("01-conveyor");

        Transform jar = null;
        // Takes the first active bottle whose x lies strictly between 61 and 61.52.
        foreach (var b in line.Bottles)
            if (b.gameObject.activeInHierarchy && b.position.x > 61f && b.position.x < 61.52f) { jar = b; break; }
        // If none is there yet, the line runs up to 60 more ticks (one simulated second) and
        // rescans after each tick.
        for (int i = 0; jar == null && i < 60; i++)
        {
            play.Tick(default(OpeningInput), 1f / 60f);
            foreach (var b in line.Bottles)
                if (b.gameObject.activeInHierarchy && b.position.x > 61f && b.position.x < 61.52f) { jar = b; break; }
        }
        if (jar == null) throw new InvalidOperationException("No capped jar reached dispatch");
        var jarSize = jar.Find("Jar shell").GetComponent<MeshFilter>().sharedMesh.bounds.size;
        var lidR = jar.Find("Snap lid").GetComponent<Renderer>();
        // A low jar must have a mesh height under 0.65 of its width. For example, a width of 0.1
        // needs a height below 0.065. The lid must also be active.
        if (jarSize.y >= jarSize.x * .65f || !lidR.gameObject.activeInHierarchy)
            throw new InvalidOperationException("Expected a low, capped jar at dispatch");
        // Every bottle, including inactive children, must have exactly five renderers, no TextMesh
        // and no material with a main texture.
        foreach (var b in line.Bottles)
        {
            if (b.GetComponentsInChildren<TextMesh>(true).Length > 0 ||
                b.GetComponentsInChildren<Renderer>(true).Length != 5)
                throw new InvalidOperationException("Unexpected print or decal geometry on a jar");
            foreach (var r in b.GetComponentsInChildren<Renderer>(true))
                if (r.sharedMaterial.mainTexture)
                    throw new InvalidOperationException("Unexpected printed material on a jar");
        }
        var at = jar.position + Vector3.up * .061f;
        Pose(cam, at + new Vector3(-.28f, .31f, -.53f), at + new Vector3(.1f, 0f, 0f), 38f);
        yield return new WaitForEndOfFrame();
        Photo("02-jar-close");

        Transform open = null;
        for (int i = 0; i < line.Bottles.Count; i++)
        {
            var b = line.Bottles[i];
            // An open jar lies at x in [59.1, 60.55), is filled above 0.65, has its lid switched
            // off and has its filling mesh switched on.
            if (b.gameObject.activeInHierarchy && b.position.x >= 59.1f && b.position.x < 60.55f &&
                line.FillLevel(i) > .65f && !b.Find("Snap lid").gameObject.activeSelf &&
                b.Find("Filling mix").gameObject.activeSelf) { open = b; break; }
        }
        if (open == null) throw new InvalidOperationException("No open jar with visible contents");
        at = open.position + Vector3.up * .083f;
        Pose(cam, at + new Vector3(.20f, .42f, -.35f), at, 39f);
        yield return new WaitForEndOfFrame();
        Photo("03-jar-open");
        // After the photos, the lens is turned back and reframed on the hero.
        play.Lens.Orient(Vector3.forward, 3f);
        play.Lens.Frame(play.Hero, null, false, 1f / 60f, false);
        File.WriteAllText(Path.Combine(dir, "PASSED.txt"),
            result + "; plain side and lid; open jar contents and capped jar confirmed");
    }

    IEnumerable<object> Chain(string mode)
    {
        // Each need call pairs a condition with the message that explains its failure.
        Action<bool, string> need = ProductionJar013Check.Need;
        need(play.ProofInput && play.FullCampaign && play.FacultyActive && !play.IsInside && !play.FacultyPhoto,
              "needs an isolated outdoor campaign workshop checkpoint");
        string save = Path.Combine(dir, "campaign.json");
        // This snapshot of the save is compared byte for byte at the end.
        byte[] before = File.ReadAllBytes(save);
        var progress = play.Story.Faculty;
        bool start = mode == "start", reload = mode == "reload";
        need(mode == "cold" || mode == "packer" || start || reload, "unknown chain mode: " + mode);
        // The mode fixes the expected saved states. Marking runs only for reload, and packing runs
        // for every mode except cold. For packer, packing must be running and marking stopped.
        need(progress.marking.Running == reload && progress.packing.Running == (mode != "cold"),
              "seed does not match requested saved line states");
        if (start)
            need(progress.packing.Done && progress.marking.briefed && progress.marking.revealed &&
                  progress.marking.Left == 0 && progress.marking.rollTaken,
                  "start fixture must be at the real marking lever prerequisite");
        var test = new ProductionJar013Check(play);
        need(test.AnyLoaded() == reload && play.Marking.MarkedOutput == reload,
              "loaded running state not restored on the first frame");
        test.Sample();
        if (start)
        {
            // The hero is placed at the lever and ticked once so the interaction hint updates. The
            // next tick then presses talk to pull the lever.
            Vector3 lever = play.FloorAt(new Vector3(94.08f, 15.75f, 107.00f));
            play.Hero.Spawn(lever, Vector3.forward);
            play.Tick(default(OpeningInput), 1f / 60f);
            need(play.Hint == "Потянуть рычаг", "ordinary marking interaction unavailable");
            play.Tick(new OpeningInput { talk = true }, 1f / 60f);
            need(progress.marking.Running && !test.AnyLoaded() && !play.Marking.MarkedOutput,
                  "lever must start marking before any labelled output exists");
            var saved = JsonUtility.FromJson<FacultySave05>(File.ReadAllText(save));
            need(saved.faculty.marking.Running && !saved.faculty.marking.Done && saved.faculty.packing.Done,
                  "ordinary lever did not save its native checkpoint");
            // The lever writes its own save, so the snapshot is retaken here. The final comparison
            // then catches only writes made during the observation.
            before = File.ReadAllBytes(save);
        }
        play.Hero.Spawn(play.FloorAt(new Vector3(5.95f, 11.75f, 2.45f)), Vector3.forward);
        // 36 × 60 = 2160 steps, or thirty-six simulated seconds, yielding once per simulated
        // second.
        for (int i = 0; i < 36 * 60; i++)
        {
            play.Tick(default(OpeningInput), 1f / 60f);
            test.Sample();
            if (i % 60 == 0) yield return null;
        }
        string result = test.Finish(mode);
        play.HUD.enabled = false;
        var cam = play.Lens.Cam;
        if (start || reload)
        {
            Transform input = null, output = null, box = null, bottle = null;
            // Up to 400 ticks are allowed. All four slots are cleared on each tick, so the four
            // samples must all be present on the same frame.
            for (int tick = 0; tick < 400 && (input == null || output == null || box == null || bottle == null); tick++)
            {
                play.Tick(default(OpeningInput), 1f / 60f);
                bottle = null; box = null; output = null; input = null;
                for (int i = 0; i < play.Marking.MovingJarCount; i++)
                {
                    var bot = play.Marking.LineJar(i);
                    if (!bot.gameObject.activeInHierarchy) continue;
                    // For input and output, the last jar in range wins. Box and bottle instead
                    // take the first match.
                    if (bot.position.x > 87.95f && bot.position.x < 89.6f) input = bot;
                    if (bot.position.x > 90.65f && bot.position.x < 92.06f) output = bot;
                }
                for (int i = 0; i < play.Packing.PackageCount; i++)
                {
                    var p = play.Packing.Package(i);
                    if (p.position.x > 70.5f && p.position.x < 75.6f &&
                        play.Packing.Product(i, 0).gameObject.activeInHierarchy) { box = p; break; }
                }
                foreach (var b in play.Faculty.FillingLine.Bottles)
                    if (b.gameObject.activeInHierarchy && b.position.x > 61.06f && b.position.x < 61.46f)
                    { bottle = b; break; }
            }
            need(input != null && output != null && box != null && bottle != null,
                  "missing foreground sample for a production stage");
            var at = bottle.position + Vector3.up * .067f;
            Pose(cam, at + new Vector3(-.25f, .31f, -.53f), at, 38f);
            yield return new WaitForEndOfFrame(); Photo("01-filling-capped-plain");
            at = input.position + Vector3.up * .067f;
            Pose(cam, at + new Vector3(-.17f, .26f, -.48f), at, 38f);
            yield return new WaitForEndOfFrame(); Photo("02-marking-before");
            at = output.position + Vector3.up * .067f;
            Pose(cam, at + new Vector3(-.17f, .26f, -.48f), at, 38f);
            yield return new WaitForEndOfFrame(); Photo("03-marking-after");
            at = box.position + Vector3.up * .12f;
            Pose(cam, at + new Vector3(-.35f, 1.22f, -.64f), at, 40f);
            yield return new WaitForEndOfFrame(); Photo("04-packing-labelled-jars");
        }
        else
        {
            // Cold and packer modes have no labelled output, so only the first package position is
            // photographed.
            Vector3 table = play.Packing.Package(0).position;
            Pose(cam, table + new Vector3(-.35f, 1.12f, -.64f), table, 45f);
            yield return new WaitForEndOfFrame(); Photo("01-packing-without-marked-output");
        }
        // Fails if anything written during the run changed the checkpoint file since the snapshot.
        need(before.SequenceEqual(File.ReadAllBytes(save)), "observation changed the input checkpoint");
        File.WriteAllText(Path.Combine(dir, "PASSED.txt"), result);
        Debug.Log(result);
    }
    /// <summary>
    /// Aims the camera from one point toward another. The two points must differ, because
    /// LookRotation needs a nonzero direction.
    /// </summary>
    static void Pose(Camera cam, Vector3 from, Vector3 at, float fov)
    { cam.transform.SetPositionAndRotation(from, Quaternion.LookRotation(at - from)); cam.fieldOfView = fov; }
    void Photo(string name)
    {
        // A missing texture throws, which Guard reports as a failure. The texture is encoded as a
        // JPEG at quality 94, and it is destroyed even if the write fails.
        var target = ScreenCapture.CaptureScreenshotAsTexture();
        if (!target) throw new IOException("No jar image");
        try { File.WriteAllBytes(Path.Combine(dir, name + ".jpg"), target.EncodeToJPG(94)); }
        finally { Destroy(target); }
    }
}
