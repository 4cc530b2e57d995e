/*
 * Drives OpeningPlay.Tick directly with hand-built OpeningInput instead of input scripts. Walk
 * steers toward a point, and Talk opens a conversation and clicks through it. After each saved
 * step, Saved reads campaign.json and a plain Continue reloads that same file, so both the written
 * and the restored state are checked. The three stages start from three seeds, in order.
 */
using System;
using System.IO;
using UnityEngine;
using Xunit;

// Warehouse 09 and dispatch 1.06 as the player reaches them: Continue from saves the game wrote (Seeds/, see README),
// walking, E and the number keys through OpeningPlay.Tick, and Continue again after each saved step.
public class WarehouseDispatchTests
{
    /// <summary>
    /// Every Tick advances by this fixed step, so a tick count is a count of 1/30 s.
    /// </summary>
    const float Dt = 1f / 30f;

    static OpeningPlay Continue(string seed = null)
    {
        // A seed name such as "marking08-done" resolves to Seeds/marking08-done.campaign.json. A
        // null seed reloads the save already in the data folder.
        var play = OpeningPlayTests.Continue(seed == null ? null : OpeningPlayTests.Seed(seed + ".campaign.json"));
        Assert.True(play.Ready);
        return play;
    }
    /// <summary>
    /// The file is read on each access, so it shows what was last written.
    /// </summary>
    static FacultyProgress05 Saved => JsonUtility.FromJson<FacultySave05>(File.ReadAllText(Path.Combine(Application.persistentDataPath, "campaign.json"))).faculty;
    static void Tick(OpeningPlay g, OpeningInput input = default, int times = 1) { for (int i = 0; i < times; i++) g.Tick(input, Dt); }
    static void Walk(OpeningPlay g, float x, float z)
    {
        for (int i = 0; i < 400; i++)
        {
            var d = OpeningPlay.Flat(new Vector3(x, 0, z) - g.Hero.Pos);
            if (d.magnitude < .15f) break;
            // Rotating the world offset by minus the camera yaw turns it into stick input relative
            // to the view. The length is clamped to .2 to 1, so the hero slows near the goal
            // without stalling.
            var local = Quaternion.Euler(0, -g.Lens.Yaw, 0) * d;
            Tick(g, new OpeningInput { move = new Vector2(local.x, local.z).normalized * Mathf.Clamp(d.magnitude, .2f, 1) });
        }
        // Eight idle ticks let the hero settle before the .2 check, after reaching .15 or after
        // 400 ticks.
        Tick(g, default, 8);
        Assert.True(OpeningPlay.Dist(g.Hero.Pos, new Vector3(x, 0, z)) < .2f, "walk blocked at " + g.Hero.Pos);
    }
    static void Talk(OpeningPlay g, int first, string who)
    {
        // Waits up to 40 ticks for the talk hint to appear.
        for (int i = 0; i < 40 && !g.Hint.StartsWith("Поговорить", StringComparison.Ordinal); i++) Tick(g);
        Tick(g, new OpeningInput { talk = true });
        // A missing line reads as id 0 and who null, so the failure shows what was opened instead.
        Assert.Equal((first, who), (g.Story.Line?.id ?? 0, g.Story.Line?.who));
        // For up to 20 ticks, choice 2 is picked whenever choices are shown; otherwise talk
        // advances the line.
        for (int i = 0; i < 20 && g.Story.Talking; i++) Tick(g, g.Story.ChoiceCount > 0 ? new OpeningInput { choice = 2 } : new OpeningInput { talk = true });
        Assert.False(g.Story.Talking);
    }

    [Fact]
    public void WarehouseHandsDispatchOnToTheFinaleYardAndContinueRestoresEachStep()
    {
        // After marking 08: the warehouse is built on Continue, before its arch, and Yuri briefs Harry on E.
        var g = Continue("marking08-done");
        Assert.True(g.Warehouse != null && g.Hero.Pos.x < 114 && g.Objective.StartsWith("Склад «Себерготтс»", StringComparison.Ordinal));
        Walk(g, 113.85f, 106f);
        Talk(g, WorkshopWarehouse09.Intro, "yuri");
        Assert.True(Saved.warehouse.briefed && Saved.warehouse.introChoice == 1);
        Walk(g, 121.8f, 105.8f);
        Tick(g, new OpeningInput { choice = 3 });
        Assert.True(g.Story.Faculty.warehouse.revealed && Saved.warehouse.revealed && g.WorkshopCombat);
        g = Continue();
        Assert.True(g.Story.Faculty.warehouse.revealed && g.Objective.Contains("Победить паллеты-мимики: 3"));

        // The cleared warehouse hands on dispatch 1.06: Continue stands Harry at the bay, walking in wakes the troll.
        g = Continue("warehouse09-done");
        Assert.True(g.Hero.Pos.x > 112.4f && g.Hero.Pos.x < 113.6f && g.Objective.Contains("Войти на склад отгрузки"));
        Walk(g, 109.65f, 105f);
        Assert.True(g.WorkshopCombat && Saved.warehouse.dispatch.Phase == Dispatch106Phase.Battle);
        g = Continue();
        Assert.Equal(Dispatch106Phase.Battle, g.Story.Faculty.warehouse.dispatch.Phase);

        // After the troll: Hagrim's brief, the lever, the loads and the truck, his report, Alexandra's cameo, the yard.
        g = Continue("dispatch106-brief");
        var d = g.Story.Faculty.warehouse.dispatch;
        Walk(g, 110.05f, 104.16f);
        Talk(g, WorkshopDispatch106.Brief, "hagrim");
        Walk(g, 110.08f, 103.53f);
        Assert.Equal("Потянуть рычаг", g.Hint);
        Tick(g, new OpeningInput { talk = true });
        // Waits up to 900 ticks, 30 s, for loading to finish.
        for (int i = 0; i < 900 && d.Phase == Dispatch106Phase.Loading; i++) Tick(g);
        Assert.True(d.Phase == Dispatch106Phase.Report && Saved.warehouse.dispatch.Loaded == 3);
        g = Continue();
        d = g.Story.Faculty.warehouse.dispatch;
        Assert.Equal(Dispatch106Phase.Report, d.Phase);
        Walk(g, 110.05f, 104.16f);
        Talk(g, WorkshopDispatch106.Result, "hagrim");
        Assert.True(d.Completed && g.Story.Faculty.AllLinesRunning == 5 && !d.BattlefieldReady);
        bool cameo = false;
        // The cameo object is looked for on every tick because the check only needs it to have
        // appeared once before the battlefield is ready.
        for (int i = 0; i < 300 && !d.BattlefieldReady; i++) { Tick(g); cameo |= GameObject.Find("Александра • приёмка отгрузки") != null; }
        Assert.True(cameo && d.BattlefieldReady && Saved.warehouse.dispatch.BattlefieldReady && g.Objective.Contains("Выйти во двор Мануфактуры"));
        g = Continue();
        Assert.True(g.Story.Faculty.warehouse.dispatch.BattlefieldReady && g.Objective.Contains("Выйти во двор Мануфактуры"));
    }
}
