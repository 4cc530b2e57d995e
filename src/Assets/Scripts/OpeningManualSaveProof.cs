/*
 * Runs a scripted manual-save check inside a player build launched with the proof flag. The
 * argument after the flag selects write, reload or failure. `Validate` demands a marked folder
 * distinct from `persistentDataPath` and a known mode. `Begin` starts `Guard`, which steps `Run`,
 * writes a PASS or FAIL result file and quits. `Run` drives `OpeningPlay` with fixed 30 Hz ticks
 * of synthetic input and asserts through `Need`, stopping at the first failed check. The write
 * mode leaves the expected checkpoint for a following reload run.
 */
using System;
using System.Collections;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>Loaded-player-only durability checks in an isolated campaign folder.
/// modes: write, reload, and failure.  Each writes a small result file and exits.</summary>
public sealed class OpeningManualSaveProof : MonoBehaviour
{
    private const float Dt = 1f / 30f;
    private const string Flag = "-opening-manual-save-proof";
    /// <summary>
    /// `JsonUtility` serialises objects only, so the position is wrapped.
    /// </summary>
    [Serializable] private sealed class Feet { public Vector3 pos; }
    private OpeningPlay play;
    private string folder;
    private string mode;

    internal static bool Requested =>
        Array.IndexOf(Environment.GetCommandLineArgs(), Flag) >= 0;

    private static string Mode()
    {
        string[] arg = Environment.GetCommandLineArgs();
        int i = Array.IndexOf(arg, Flag);
        // Returns the argument after the flag, or empty when the flag is last.
        return i + 1 < arg.Length ? arg[i + 1] : "";
    }

    internal static void Validate(string folder, bool campaign, bool otherMode)
    {
        string mode = Mode();
        // Paths are compared without trailing separators and case-insensitively, so "x/save/"
        // equals "x/save".
        if (!campaign || otherMode || string.IsNullOrWhiteSpace(folder)
            || !File.Exists(Path.Combine(folder, ".opening-manual-save-qa"))
            || Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar)
                 .Equals(Path.GetFullPath(Application.persistentDataPath)
                     .TrimEnd(Path.DirectorySeparatorChar),
                 StringComparison.OrdinalIgnoreCase)
            || (mode != "write" && mode != "reload" && mode != "failure"))
            throw new ArgumentException("-opening-manual-save-proof requires a marked isolated campaign directory and write, reload or failure mode");
    }

    internal void Begin(OpeningPlay game, string isolatedFolder)
    {
        play = game;
        folder = isolatedFolder;
        mode = Mode();
        StartCoroutine(Guard());
    }

    /// <summary>
    /// C# forbids `yield return` inside a try block that has a catch, so only `MoveNext` is
    /// wrapped, and exceptions from `Run` become a FAIL result.
    /// </summary>
    private IEnumerator Guard()
    {
        var proof = Run();
        Exception failure = null;
        for (;;)
        {
            bool moved = false;
            try { moved = proof.MoveNext(); }
            catch (Exception e) { failure = e; break; }
            if (!moved) break;
            yield return proof.Current;
        }
        string result = failure == null ? "PASS" : "FAIL " + failure;
        Debug.Log("MANUAL_SAVE_PLAYER " + mode + " " + result);
        File.WriteAllText(Path.Combine(folder, "manual-save-" + mode + ".result.txt"), result);
        // Exit code 0 means pass and 4 means any failure.
        Application.Quit(failure == null ? 0 : 4);
    }

    /// <summary>
    /// Throws on the first unmet condition. Passed checks are logged with their message.
    /// </summary>
    private static void Need(bool condition, string message)
    {
        if (!condition) throw new InvalidOperationException(message);
        Debug.Log("MANUAL_SAVE_PLAYER check: " + message);
    }

    /// <summary>One-tick wrapper with a fixed 30 Hz dt.</summary>
    private void Step(OpeningInput input = default) => play.Tick(input, Dt);

    /// <summary>
    /// One tick with pause input. It toggles, so the same call both opens and closes the pause
    /// menu.
    /// </summary>
    private void Pause() => Step(new OpeningInput { pause = true });

    private string SavePath => Path.Combine(folder, "campaign.json");
    private string StartupPoint => Path.Combine(folder, "expected-checkpoint-feet.json");

    private IEnumerator Run()
    {
        // Waits one frame before the first check.
        yield return null;
        Need(play.FullCampaign && play.ProofInput, "isolated campaign player ready");
        if (mode == "failure")
        {
            // A directory sitting at the save path forces a real I/O error on write.
            Need(Directory.Exists(SavePath) && !File.Exists(SavePath),
                 "filesystem failure fixture is a directory at the save path");
            Pause();
            Need(!play.SaveFromPause() && play.PauseSaveFeedback.StartsWith("Не удалось сохранить", StringComparison.Ordinal),
                 "pause reports failure after real I/O error");
            // No leftover *.tmp file shows the staging file was removed after the failed write.
            Need(Directory.Exists(SavePath) && Directory.GetFiles(folder, "*.tmp").Length == 0, "failure leaves destination intact and no staging file");
            yield break;
        }
        if (mode == "reload")
        {
            // This mode depends on the files left by a previous write run.
            Need(File.Exists(StartupPoint) && File.Exists(SavePath), "write run supplies the actual persisted checkpoint");
            var point = JsonUtility.FromJson<Feet>(File.ReadAllText(StartupPoint)).pos;
            Need(play.Story.State.gate && play.Story.State.gateReply == 1 && !play.IsInside && !play.Story.Talking,
                 "startup restores the completed courtyard dialogue");
            Need(Vector3.Distance(point, play.Hero.Pos) < 0.075f && !play.Hero.Broom && !play.Hero.Airborne,
                 "reload restores the authored ground checkpoint, not airborne position");
            // Fifteen forward ticks must move the hero more than 0.25.
            for (int i = 0; i < 15; i++)
            {
                Step(new OpeningInput { move = Vector2.up });
            }
            Need(OpeningPlay.Dist(point, play.Hero.Pos) > 0.25f && !play.Hero.Airborne, "grounded reload can move normally");
            yield break;
        }

        Need(mode == "write" && !File.Exists(SavePath) && !Directory.Exists(SavePath) && !play.Story.State.gate, "fresh isolated write fixture");
        var start = play.Hero.Pos;
        Pause();
        Need(play.Paused && play.SaveFromPause() && File.Exists(SavePath), "Esc opens pause and its save action creates a new file");
        Need(play.PauseSaveFeedback.StartsWith("Игра сохранена", StringComparison.Ordinal), "success feedback follows the write");
        // Skipped under the null graphics device used when running headless.
        if (SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null)
        {
            // Rendered pixels prove the player interface, while still excluding the
            // headless null renderer.
            var screenshot = Path.Combine(folder, "manual-save-pause.png");
            ScreenCapture.CaptureScreenshot(screenshot);
            // Waits up to 120 frames, because the capture is written to disk asynchronously.
            for (int i = 0; i < 120 && !File.Exists(screenshot); i++) yield return null;
            Need(File.Exists(screenshot), "captured pause with save feedback");
        }
        var durable = File.ReadAllText(SavePath);
        Need(!JsonUtility.FromJson<FacultySave05>(durable).gate, "Unity reads back the new file before the first autosave");

        // The second toggle closes the pause menu.
        Pause();
        Need(!play.Paused && play.Story.Begin(false), "Continue via Esc resumes gameplay and real dialogue can start");
        // Advances dialogue until a choice appears, at most 12 ticks.
        for (int i = 0; i < 12 && play.Story.ChoiceCount == 0; i++)
            Step(new OpeningInput { talk = true });
        Need(play.Story.ChoiceCount > 1, "real dialogue offers a pending choice");
        Step(new OpeningInput { choice = 2 });
        Pause();
        Need(!play.SaveFromPause() && play.PauseSaveFeedback.Contains("диалог") && File.ReadAllText(SavePath) == durable,
             "manual save refuses in-flight dialogue without modifying the checkpoint");
        // Closes the pause menu before the dialogue is finished.
        Pause();
        for (int i = 0; i < 20 && play.Story.Talking; i++) Step(new OpeningInput { talk = true });
        Need(!play.Story.Talking && JsonUtility.FromJson<FacultySave05>(File.ReadAllText(SavePath)).gate,
             "normal dialogue autosave still runs");

        // The appended newlines mark the old file. A save that replaces the whole file removes
        // them.
        File.AppendAllText(SavePath, "\n\n");
        for (int i = 0; i < 12; i++)
        {
            // Jump is pressed only on the first tick, so the hero is airborne while moving away
            // from the start.
            Step(new OpeningInput { move = Vector2.up, jump = i == 0 });
        }
        Need(play.Hero.Airborne && Vector3.Distance(start, play.Hero.Pos) > 0.35f, "save attempted from airborne movement away from the authored checkpoint");
        Pause();
        Need(play.SaveFromPause() && !File.ReadAllText(SavePath).EndsWith("\n", StringComparison.Ordinal),
             "manual save atomically replaces the previous file while airborne");
        var after = JsonUtility.FromJson<FacultySave05>(File.ReadAllText(SavePath));
        Need(after.schema == 1 && after.gate && after.gateReply == 1 && !after.inside,
             "Unity readback retains durable state in the original slot");
        // Records the starting position as the checkpoint a reload must restore, even though the
        // last save was made while airborne.
        File.WriteAllText(StartupPoint, JsonUtility.ToJson(new Feet { pos = start }));
    }
}
