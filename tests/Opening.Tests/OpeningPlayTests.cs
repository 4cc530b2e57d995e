/*
 * Shared helpers for the other test classes, plus the whole-opening tests. Fresh makes a unique
 * temp folder, Seed points at a saved campaign under the build output, and Continue loads the
 * scene and clicks Continue, optionally from a copied save. In-process tests set XDG_CONFIG_HOME
 * first so Application.persistentDataPath, where campaign.json lives, is new for each test.
 * Process tests pass the same variable to the child and judge it by exit code and the files it
 * leaves, printing its stdout on failure.
 */
using System;
using System.Diagnostics;
using System.IO;
using UnityEngine;
using Xunit;

// The opening as the player runs it: the scene with OpeningPlay, the input script, and the proof flag.
public class OpeningPlayTests
{
    /// <summary>
    /// The GUID suffix keeps each test's folder apart, so no test sees another test's save.
    /// </summary>
    internal static string Fresh(string name)
    {
        string dir = Path.Combine(Path.GetTempPath(), "opening-tests", name + "-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }
    internal static string Seed(string name) => Path.Combine(AppContext.BaseDirectory, "Seeds", name);

    // The scene again and Continue on the title; with a save, first a fresh player's data folder that holds it.
    internal static OpeningPlay Continue(string save = null)
    {
        if (save != null)
        {
            // The folder is named after the save, for example hall-complete-<guid>.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Fresh(Path.GetFileNameWithoutExtension(save)));
            File.Copy(save, Path.Combine(Application.persistentDataPath, "campaign.json"));
        }
        var play = Player.Load();
        Player.Play("3");
        Player.Play("click Продолжить");
        return play;
    }

    [Fact]
    public void NewGamePlaysTheOpeningSavesAndContinueRestoresIt()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Fresh("data"));
        var play = Player.Load();
        string[] script = File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "opening.input"));
        int started = Array.IndexOf(script, "click Новая игра") + 2;
        for (int i = 0; i < started; i++) Player.Play(script[i]);
        Assert.True(play.Ready && !play.Story.State.gate);
        Assert.True(Vector3.Distance(play.Hero.Pos, new Vector3(5.95f, 11.75f, 2.45f)) < .5f);
        for (int i = started; i < script.Length; i++) Player.Play(script[i]);
        var s = play.Story.State;
        Assert.True(s.gate && s.hall && s.lumos && s.broom && play.Hero.Broom);
        // These are the replies and the full four-bit target mask that the input script leaves.
        Assert.Equal((0, 1, 15), (s.gateReply, s.hallReply, s.targetMask));
        Assert.True(play.PauseSaveSucceeded);

        // Loading again rebuilds the scene, so Continue can only restore what the pause save
        // wrote.
        play = Player.Load();
        Player.Play("3");
        Assert.True(play.ContinueAvailable);
        Player.Play("click Продолжить");
        Player.Play("30");
        s = play.Story.State;
        Assert.True(play.Ready && s.gate && s.hall && s.lumos && s.broom && !play.IsInside);
        Assert.Equal((0, 1, 15), (s.gateReply, s.hallReply, s.targetMask));
    }

    [Fact]
    public void OpeningProofFlagWritesPassed()
    {
        string dir = Fresh("proof");
        var run = Process.Start(new ProcessStartInfo("dotnet", $"Opening.Player.dll -frames 20000 -nographics -opening-proof \"{dir}\"")
        { WorkingDirectory = AppContext.BaseDirectory, RedirectStandardOutput = true, Environment = { ["XDG_CONFIG_HOME"] = dir } });
        // Reading stdout to the end before waiting keeps the child from blocking on a full pipe.
        // The wait then bounds the run at 300 s.
        string log = run.StandardOutput.ReadToEnd();
        Assert.True(run.WaitForExit(300_000));
        Assert.True(run.ExitCode == 0 && File.Exists(Path.Combine(dir, "PASSED.txt")), log);
    }

    // The QA captures, each started from its flag by OpeningPlay.Start (the cast capture by its own RuntimeInitializeOnLoadMethod)
    // and run to its own end on the rendered player. Seeds/hall-complete.json is the save `-opening-proof DIR` leaves.
    [Fact]
    public void QaCaptureFlagsRunTheirCapturesToTheEnd()
    {
        (string dir, string log) Run(string flags, bool seed, int frames = 3000)
        {
            // Every capture gets its own folder. Seeded runs start from the hall-complete save.
            string dir = Fresh("qa");
            if (seed) File.Copy(Seed("hall-complete.json"), Path.Combine(dir, "campaign.json"));
            var run = Process.Start(new ProcessStartInfo("dotnet", $"Opening.Player.dll -frames {frames} -screen-width 64 -screen-height 36 -opening-proof \"{dir}\" {flags}")
            { WorkingDirectory = AppContext.BaseDirectory, RedirectStandardOutput = true, Environment = { ["XDG_CONFIG_HOME"] = dir } });
            string log = run.StandardOutput.ReadToEnd();
            Assert.True(run.WaitForExit(300_000) && run.ExitCode == 0, flags + "\n" + log);
            return (dir, log);
        }
        var (review, _) = Run("-opening-motion-review", true);
        Assert.True(File.Exists(Path.Combine(review, "REVIEW_DONE.txt")) && File.Exists(Path.Combine(review, "broom-bank.jpg")));
        var (gait, _) = Run("-opening-gait-proof", false);
        Assert.True(File.Exists(Path.Combine(gait, "PASSED.txt")) && new FileInfo(Path.Combine(gait, "game.s16le")).Length > 0);
        var (album, said) = Run("-atelier-photo", true);
        // The atelier run must report in its log and leave exactly eight jpg files.
        Assert.True(said.Contains("ATELIER_PHOTO saved") && Directory.GetFiles(album, "*.jpg").Length == 8, said);
        var (reload, _) = Run("-opening-reload", true);
        Assert.True(File.Exists(Path.Combine(reload, "RELOADED.txt")));
        var (cast, _) = Run("-opening-cast-capture", false, 300);
        int filmed = Directory.GetFiles(Path.Combine(cast, "cast", "frames")).Length;
        // The frame count must be above zero and under 260, against the 300 frames the run allows.
        Assert.True(File.Exists(Path.Combine(cast, "cast", "Gate-pair.png")) && filmed > 0 && filmed < 260, "cast film ended at Hagrim's choice, frames: " + filmed);
    }

    [Fact]
    public void RenderedPlayerProofWritesAWindowSizedPicture()
    {
        string dir = Fresh("rendered");
        File.WriteAllText(Path.Combine(dir, ".opening-manual-save-qa"), "");
        // Player data goes to a separate fresh folder, so only the proof output lands in dir.
        var run = Process.Start(new ProcessStartInfo("dotnet", $"Opening.Player.dll -frames 600 -screen-width 960 -screen-height 540 -opening-proof \"{dir}\" -opening-manual-save-proof write")
        { WorkingDirectory = AppContext.BaseDirectory, RedirectStandardOutput = true, Environment = { ["XDG_CONFIG_HOME"] = Fresh("data") } });
        string log = run.StandardOutput.ReadToEnd();
        Assert.True(run.WaitForExit(300_000));
        Assert.True(run.ExitCode == 0, log);
        // StbImageSharp decodes the PNG so its size can be compared with the 960 by 540 window.
        var picture = StbImageSharp.ImageResult.FromMemory(File.ReadAllBytes(Path.Combine(dir, "manual-save-pause.png")));
        Assert.Equal((960, 540), (picture.Width, picture.Height));
    }
}
