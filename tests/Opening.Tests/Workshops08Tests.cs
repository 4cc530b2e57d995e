/*
 * Plays packing 08 and marking 08 end to end through the real game loop, steering the hero with
 * synthetic input at 30 ticks a second and checking objectives, hints and FacultyProgress05 state
 * after each step. Each Continue replaces g with a game restored from the save, so the assertions
 * that follow prove that the step before it was saved. A second test runs the player as a separate
 * process with a capture flag and checks the pictures it writes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

// Packing 08 and marking 08 as the player reaches them: Continue from the save after filling line 07
// (Seeds/after-filling07.json; see the README for the run that writes it), both bays worked through OpeningPlay.Tick,
// each step back after a restart and Continue, the marked jars travelling on into the packing cartons.
public class Workshops08Tests
{
    OpeningPlay g;
    FacultyProgress05 F => g.Story.Faculty;
    /// <summary>
    /// Every tick advances a fixed 1/30 s, so a tick count below is seconds times 30.
    /// </summary>
    void Step(OpeningInput input = default) => g.Tick(input, 1f / 30);
    void E() => Step(new OpeningInput { talk = true });
    /// <summary>
    /// Steers for up to 400 ticks, rotating the world offset by the negative camera yaw so the
    /// stick direction is camera-relative. Speed is the remaining distance clamped to 0.2–1, so the
    /// hero slows on approach, and it runs beyond 3 units. Within 0.15 it idles 8 ticks to settle;
    /// if it never gets there, it throws with the position reached.
    /// </summary>
    void Walk(float x, float z)
    {
        for (int i = 0; i < 400; i++)
        {
            var d = OpeningPlay.Flat(new Vector3(x, 0, z) - g.Hero.Pos);
            if (d.magnitude < .15f) { for (int k = 0; k < 8; k++) Step(); return; }
            var local = Quaternion.Euler(0, -g.Lens.Yaw, 0) * d;
            Step(new OpeningInput { move = new Vector2(local.x, local.z).normalized * Mathf.Clamp(d.magnitude, .2f, 1), run = d.magnitude > 3 });
        }
        throw new Exception($"walk blocked at {g.Hero.Pos} towards ({x}, {z})");
    }
    /// <summary>
    /// Turns the camera over 20 ticks, clamping each tick's yaw to ±18 and pitch to ±10, so a large
    /// turn is spread across several ticks.
    /// </summary>
    void Aim(Vector3 at)
    {
        for (int i = 0; i < 20; i++)
        {
            var look = g.Lens.InputToLook(at);
            Step(new OpeningInput { yaw = Mathf.Clamp(look.x, -18, 18), pitch = Mathf.Clamp(look.y, -10, 10) });
        }
    }
    /// <summary>
    /// For at most 40 rounds, picks the given choice whenever options are shown and otherwise
    /// presses talk, with an idle tick after each.
    /// </summary>
    void Talk(int choice = 1) { for (int i = 0; i < 40 && g.Story.Talking; i++) { Step(g.Story.ChoiceCount > 0 ? new OpeningInput { choice = choice } : new OpeningInput { talk = true }); Step(); } }
    // Spark at the nearest live receiver from the given spot (back there after a fall); the bolt flies in the engine's frames.
    void Shoot(Vector3 from, SphereCollider[] targets, Func<bool> done)
    {
        // Each of up to 40 shots returns to the spot if it is more than 1 unit away, targets the
        // nearest enabled, active collider, and aims at its centre for up to 30 ticks. It casts
        // only on the first of those ticks, so one bolt flies per shot.
        for (int shot = 0; shot < 40 && !done(); shot++)
        {
            if (OpeningPlay.Dist(g.Hero.Pos, from) > 1) Walk(from.x, from.z);
            var target = targets.Where(c => c.enabled && c.gameObject.activeInHierarchy).OrderBy(c => OpeningPlay.Dist(g.Hero.Pos, c.transform.position)).First();
            for (int i = 0; i < 30 && !done(); i++)
            {
                var look = g.Lens.InputToLook(target.transform.TransformPoint(target.center));
                Step(new OpeningInput { yaw = look.x, pitch = look.y, cast = i == 0 });
                Player.Play("1");
            }
        }
        Assert.True(done());
    }
    void Continue(string save = null)
    {
        g = OpeningPlayTests.Continue(save);
        // Both bays must exist after every load, because the later steps use them.
        Assert.True(g.Ready && g.Packing != null && g.Marking != null);
    }
    /// <summary>
    /// True when any package has its first product object active.
    /// </summary>
    bool Loaded => Enumerable.Range(0, g.Packing.PackageCount).Any(i => g.Packing.Product(i, 0).gameObject.activeSelf);

    [Fact]
    public void BothBaysPlayFromTheFillingSaveAndContinueRestoresEachStep()
    {
        Continue(OpeningPlayTests.Seed("after-filling07.json"));
        Assert.Equal("Пройти в цех упаковки", g.Objective);
        // Walking into the bay starts the battle phase.
        Walk(40, 106); Walk(67.35f, 106);
        Assert.Equal(WorkshopPacking08.Battle, F.packing.phase);
        Step(new OpeningInput { light = true });
        // The four receivers are hit until the phase reaches Intro.
        Shoot(new Vector3(69.35f, 0, 106), Enumerable.Range(0, 4).Select(g.Packing.Receiver).ToArray(), () => F.packing.phase == WorkshopPacking08.Intro);
        Walk(77.32f, 106.75f); Aim(g.Packing.Face.position);
        Assert.Equal("Поговорить с Герми", g.Hint);
        E(); Talk();
        Assert.True(F.packing.reparo && F.packing.phase == WorkshopPacking08.Puzzle);
        Walk(74.46f, 107.55f); Aim(OpeningPacking08.RepairAt);
        // Choice 2 at the repair point sets the repaired flag.
        Step(new OpeningInput { choice = 2 });
        Assert.True(F.packing.repaired);

        // Reloading must keep the repair and the Puzzle phase.
        Continue();
        Assert.True(F.packing.repaired && F.packing.phase == WorkshopPacking08.Puzzle);
        Assert.Equal("Лента починена · Стрелки 0/3", g.Objective);
        Walk(40, 106); Walk(67.35f, 106);
        foreach (var at in OpeningPacking08.SwitchAt) { Walk(at.x, 108.2f); Aim(at); E(); }
        Walk(OpeningPacking08.LeverAt.x, 107.68f); Aim(OpeningPacking08.LeverAt);
        Assert.Equal("Потянуть рычаг упаковщика", g.Hint);
        E();
        Assert.True(F.packing.Running);
        Walk(77.32f, 106.75f);
        // Waits up to 90 ticks, 3 s, for the result talk to open.
        for (int i = 0; i < 90 && !g.Story.Talking; i++) Step();
        Talk();
        // Packing is done with packages visible, but none are loaded before the marking line has
        // run.
        Assert.True(F.packing.Done && g.Packing.VisiblePackages > 0 && !Loaded);
        Assert.Equal("Цех маркировки\n• Найти Сержио", g.Objective);

        Walk(81.3f, 106); Walk(85, 105.45f); Aim(g.Marking.Face.position); E();
        Assert.Equal("worker_kodov", g.Story.Line.who);
        // Input choice 2 is stored as introChoice 1.
        Talk(2);
        Assert.True(F.marking.briefed && F.marking.introChoice == 1);
        Walk(87.7f, 105.48f);
        Step(new OpeningInput { choice = 3 });
        Assert.True(F.marking.revealed);

        Continue();
        // The reveal survives the reload, while all three mimics remain to be beaten.
        Assert.True(F.marking.revealed && F.marking.Left == 3);
        Walk(40, 106);
        var mimics = Enumerable.Range(1, 3).Select(i => GameObject.Find("Контрафактник " + i).GetComponent<SphereCollider>()).ToArray();
        Shoot(new Vector3(87.7f, 0, 105.48f), mimics, () => F.marking.Left == 0);
        Walk(92.65f, 104.95f); Aim(g.ObjectivePoint);
        Assert.StartsWith("Акцио", g.Hint);
        // Casting at the objective point takes the roll; 48 idle ticks follow before the hero
        // walks on.
        Step(new OpeningInput { cast = true });
        Assert.True(F.marking.rollTaken);
        for (int i = 0; i < 48; i++) Step();
        Walk(94.08f, 107); Aim(g.ObjectivePoint);
        Assert.Equal("Потянуть рычаг", g.Hint);
        E();
        Assert.True(F.marking.Running && !g.Marking.MarkedOutput);
        // Waits up to 900 ticks, 30 s, for the marked output to show up as a loaded package.
        for (int i = 0; i < 30 * 30 && !Loaded; i++) Step();
        Assert.True(g.Marking.MarkedOutput && Loaded);
        Walk(85, 105.45f); Aim(g.Marking.Face.position); E(); Talk();
        Assert.True(F.marking.Done);

        Continue();
        // After the final reload both bays count as done, four lines run, and the marked output
        // and loaded packages are restored.
        Assert.True(F.packing.Done && F.marking.Done && F.AllLinesRunning == 4);
        Assert.True(g.Marking.MarkedOutput && Loaded);
    }

    [Fact]
    public void ControlCaptureFlagPicturesEachLeverAndSwitchInItsSavedState()
    {
        // Seeds a fresh folder with the filling save as campaign.json, then runs the player for 30
        // frames with the capture flag. XDG_CONFIG_HOME points at the folder so that the process
        // works from it.
        string dir = OpeningPlayTests.Fresh("control014");
        File.Copy(OpeningPlayTests.Seed("after-filling07.json"), Path.Combine(dir, "campaign.json"));
        var run = Process.Start(new ProcessStartInfo("dotnet", $"Opening.Player.dll -frames 30 -opening-proof \"{dir}\" -opening-control014-capture")
        { WorkingDirectory = AppContext.BaseDirectory, RedirectStandardOutput = true, Environment = { ["XDG_CONFIG_HOME"] = dir } });
        string log = run.StandardOutput.ReadToEnd();
        // Waits up to 300 s and needs exit code 0; the process output serves as the failure
        // message.
        Assert.True(run.WaitForExit(300_000) && run.ExitCode == 0, log);
        // Each of the five controls needs both a detail and an aisle picture in its off state.
        foreach (string id in new[] { "pack", "mark", "router1", "router2", "router3" })
            Assert.True(File.Exists(Path.Combine(dir, "control014", id + "-off-detail.png")) && File.Exists(Path.Combine(dir, "control014", id + "-off-aisle.png")), id + "\n" + log);
    }
}
