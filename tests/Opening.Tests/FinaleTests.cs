/*
 * Plays the finale through OpeningPlay from a yard save and reads campaign.json to check the saved
 * checkpoint and reply. Continue must then restore the battle, and a new game must clear it to
 * Waiting with no boss object.
 */
using System;
using System.IO;
using UnityEngine;
using Xunit;

// The finale as the player reaches it: Continue from the save at the open finale yard (Seeds/finale-yard.campaign.json, see
// the README), walk into the yard, answer Presnomort, Continue again at the duel's checkpoint, then a new game.
public class FinaleTests
{
    static readonly Vector3 Yard = new Vector3(119f, 15.5f, 89.6f), Approach = new Vector3(118.5f, 15.5f, 93.4f);

    /// <summary>
    /// Each Continue here runs 30 more frames after the click before anything is asserted.
    /// </summary>
    static OpeningPlay Continue(string save = null)
    {
        var play = OpeningPlayTests.Continue(save);
        Player.Play("30");
        return play;
    }

    [Fact]
    public void ContinueAtTheYardWalksIntoTheDuelSavesItAndContinueRestoresIt()
    {
        var play = Continue(OpeningPlayTests.Seed("finale-yard.campaign.json"));
        string save = Path.Combine(Application.persistentDataPath, "campaign.json");
        Assert.Equal(FinalePhase.Yard, play.Finale.Phase);
        Assert.Contains("Выйти во двор Мануфактуры", play.Objective);
        Vector3 toward = OpeningPlay.Flat(Yard - Approach);
        // The hero is spawned on the floor at Approach, facing flat toward Yard, and the camera is
        // turned the same way so that W walks into the yard.
        play.Hero.Spawn(play.FloorAt(Approach), toward);
        play.Lens.Orient(toward, 2.5f);
        Player.Play("120 W");
        Assert.Equal(FinalePhase.Intro, play.Finale.Phase);
        // The key 2 pressed at the third choice is saved as reply 1, as the check below shows.
        foreach (string line in new[] { "20", "1 E", "20", "1 E", "20", "1 2", "20", "1 E", "20", "1 E", "20", "1 E", "20" }) Player.Play(line);
        Assert.Equal(FinalePhase.Battle, play.Finale.Phase);
        var saved = JsonUtility.FromJson<FacultySave05>(File.ReadAllText(save));
        Assert.Equal(((int)FinalePhase.Battle, 1), (saved.faculty.finale.checkpoint, saved.faculty.finale.reply));

        play = Continue();
        Assert.Equal(FinalePhase.Battle, play.Finale.Phase);
        // Continue puts Harry back within .1 of Yard with the full 100 health.
        Assert.True(play.Finale.BossCanBeHit && play.Finale.Health == 100f && OpeningPlay.Dist(play.Hero.Pos, Yard) < .1f);
        Assert.Equal("Победить Пресноморта", play.Objective);

        Player.Play("1 Esc");
        Player.Play("click Новая игра");
        Player.Play("click Нажми ещё раз");
        Player.Play("2");
        Assert.Equal(FinalePhase.Waiting, play.Finale.Phase);
        Assert.False(GameObject.Find("Лорд Пресноморт"));
    }
}
