/*
 * Runs the player process three times against a local CampaignServer on a free loopback port. Each
 * run uses a different menu-check mode, and all three share one temp folder holding campaign.json.
 * The save is then loaded in-process to check the Founder tin count and that every tin object is
 * hidden.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using UnityEngine;
using Xunit;

// The Founder tins and the campaign client through OpeningPlay, against the campaign server's stand-in.
// Seeds/open-workshops.json: the save -opening-proof then -opening-arrival-proof branch0 leave (README).
public class CampaignTinsTests
{
    [Fact]
    public void TinsAreFoundKeptOnContinueAndTheServerKeepsTheResumedRunOutOfThePrize()
    {
        // Binding port 0 lets the OS pick a free port. The listener is stopped at once so
        // CampaignServer can bind that number.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        int port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        using var server = new CampaignServer(port);
        server.Start();
        string dir = Path.Combine(Path.GetTempPath(), "opening-tests", "tins-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        File.Copy(OpeningPlayTests.Seed("open-workshops.json"), Path.Combine(dir, "campaign.json"));
        foreach (string mode in new[] { "tins", "tins-reload", "ineligible" })
        {
            var run = Process.Start(new ProcessStartInfo("dotnet",
                $"Opening.Player.dll -opening-proof \"{dir}\" -nographics -opening-menu-check {mode} -opening-campaign-test-server http://127.0.0.1:{port}/")
            { WorkingDirectory = AppContext.BaseDirectory, RedirectStandardOutput = true, Environment = { ["XDG_CONFIG_HOME"] = dir } });
            string log = run.StandardOutput.ReadToEnd();
            Assert.True(run.WaitForExit(120_000));
            string passed = Path.Combine(dir, "CAMPAIGN_PASSED.txt");
            // The mode must appear with a space on each side, so "tins" does not match a file that
            // only names "tins-reload".
            Assert.True(run.ExitCode == 0 && File.Exists(passed) && File.ReadAllText(passed).Contains(" " + mode + " "), mode + "\n" + log);
            // Deleting the marker makes the next mode's check fail unless that run writes its own.
            File.Delete(passed);
        }
        Assert.True(File.Exists(Path.Combine(dir, "qa-token")));

        // The in-process player then reads its data from dir/player, apart from the folder the
        // child processes used.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(dir, "player"));
        File.Copy(Path.Combine(dir, "campaign.json"), Path.Combine(Application.persistentDataPath, "campaign.json"));
        var play = Player.Load();
        Player.Play("3");
        Player.Play("click Продолжить");
        Player.Play("3");
        // 15 has the low four bits set, one per tin, which matches the "4 / 4" counter drawn on
        // screen.
        Assert.Equal(15, play.Story.State.founderMask);
        Assert.Contains(GUI.Drawn, d => d.text == "Банки    4 / 4");
        Assert.All(Enumerable.Range(0, 4), i => Assert.False(play.FounderTins.TinRoot(i).gameObject.activeSelf));
    }
}
