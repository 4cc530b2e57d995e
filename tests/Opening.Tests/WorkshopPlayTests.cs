/*
 * Starts from the brew-hall door save in two ways. One replays workshop05.input in-process after
 * its Continue click; the other runs a child process with the fresh-lines regression flag. Each
 * then Continues from what was saved and checks the restored phase, hint or objective.
 */
using System;
using System.Diagnostics;
using System.IO;
using UnityEngine;
using Xunit;

// Stage 05 (the brew hall, filling line 07, Patokin) as OpeningPlay runs it, from a save at the brew hall's door:
// Seeds/workshop05-door.json (worksReached, before the brew battle), which the arrival writes when Harry walks through
// the door (player/arrival.input, see the README).
public class WorkshopPlayTests
{
    static string Door => OpeningPlayTests.Seed("workshop05-door.json");

    /// <summary>
    /// Continue here adds 2 frames after the click.
    /// </summary>
    static OpeningPlay Continue(string save = null)
    {
        var play = OpeningPlayTests.Continue(save);
        Player.Play("2");
        return play;
    }

    [Fact]
    public void FromTheDoorThePlayerWinsTheBrewBattleLightsTheBurnersGreetsPatokinAndContinueKeepsTheRecipe()
    {
        var play = Continue(Door);
        Assert.True(play.Faculty != null && play.Faculty.Phase == FacultyPhase05.Investigate && play.Hero.Pos.z < 100);
        string[] script = File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "workshop05.input"));
        // The script's lines up to and including its Continue click are skipped, because Continue
        // above has already done them.
        for (int i = Array.IndexOf(script, "click Продолжить") + 1; i < script.Length; i++) Player.Play(script[i]);
        var f = play.Story.Faculty;
        // Recipe phase, with brewDead 7, burners 3, recipe 0 and victoriaChoice 1, is the end
        // state the script must leave.
        Assert.Equal((FacultyPhase05.Recipe, 7, 3, 0, 1), (f.phase, f.brewDead, f.burners, f.recipe, f.victoriaChoice));
        Assert.StartsWith("Дед Патокин", play.Message);

        // With no save given, Continue reloads the one the script just wrote.
        play = Continue();
        Assert.Equal(FacultyPhase05.Recipe, play.Faculty.Phase);
        Assert.Equal("Акцио — мешок табачного листа", play.Hint);
        Assert.False(play.WorkshopCombat);
    }

    [Fact]
    public void RegressionFreshLinesPlaysTheWholeStageAndContinueKeepsTheRunningLines()
    {
        string dir = OpeningPlayTests.Fresh("workshop05-proof");
        File.Copy(Door, Path.Combine(dir, "campaign.json"));
        var run = Process.Start(new ProcessStartInfo("dotnet", $"Opening.Player.dll -frames 40000 -opening-proof \"{dir}\" -faculty-regression05 fresh-lines")
        { WorkingDirectory = AppContext.BaseDirectory, RedirectStandardOutput = true, Environment = { ["XDG_CONFIG_HOME"] = dir } });
        string log = run.StandardOutput.ReadToEnd();
        Assert.True(run.WaitForExit(300_000));
        Assert.True(run.ExitCode == 0 && File.Exists(Path.Combine(dir, "PASSED.txt")), log);

        // The child's save is copied into a new data folder before it is loaded.
        var play = Continue(Path.Combine(dir, "campaign.json"));
        Assert.True(play.Faculty.Phase == FacultyPhase05.Complete && play.Faculty.FillingLine.Running && play.Story.Faculty.HasAromatus);
        Assert.Equal("Пройти в цех упаковки", play.Objective);
        Assert.StartsWith("Варка и фасовка · 2 / 2", play.WorkshopTimeline);
    }
}
