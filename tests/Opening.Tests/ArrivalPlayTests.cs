/*
 * Replays the arrival from a saved seed through OpeningPlay.Tick at a fixed step of 1/30 s,
 * feeding OpeningInput values and checking story flags, objective, hint and positions after each
 * stage. A final Continue(null) with no seed then expects the arrival to stay open and the hero to
 * start 5.9 units short of OpeningDistrictGuide.Door along z.
 */
using System;
using System.IO;
using UnityEngine;
using Xunit;

// The manufactory arrival as OpeningPlay runs it, from a save the game wrote once the gear was pulled
// (Seeds/arrival-after-key.json: the after-key.json that `-opening-proof DIR -opening-arrival-proof branch0`
// leaves in DIR, itself started from the campaign.json of `-opening-proof`).
public class ArrivalPlayTests
{
    const float Dt = 1f / 30;

    static OpeningPlay Continue(string seed)
    {
        var play = OpeningPlayTests.Continue(seed);
        Assert.True(play.Ready && play.ArrivalScene != null);
        return play;
    }

    static void Talk(OpeningPlay play, int choice = 0)
    {
        // Each pass sends a choice when choices are shown, otherwise a talk press, then a tick
        // with no input; 40 passes at most, so a conversation that never ends fails the assertion
        // below instead of looping.
        for (int i = 0; i < 40 && play.Story.Talking; i++)
        {
            play.Tick(play.Story.ChoiceCount > 0 ? new OpeningInput { choice = choice } : new OpeningInput { talk = true }, Dt);
            play.Tick(default, Dt);
        }
        Assert.False(play.Story.Talking);
    }

    [Fact]
    public void ContinueAtTheGateTalksToHagrimAndAlexandraOpensTheMapAndWalksIntoTheBrewHall()
    {
        var play = Continue(OpeningPlayTests.Seed("arrival-after-key.json"));
        var arrival = play.Story.Arrival;
        // Three facts check ManufactoryArrivalState's gates, its Migrate and EligibleCameos
        // helpers, and OpeningHallArchive.Decode, building each input in memory, so no save file
        // or engine boot is involved.
        Assert.True(arrival.gear && !arrival.handoff && OpeningPlay.Dist(play.Hero.Pos, OpeningManufactoryArrival.Approach) < .5f);
        Assert.Equal("Поговорить с Хагримом", play.Objective);

        // A single idle tick at the gate starts the Handoff line with no talk press.
        play.Tick(default, Dt);
        Assert.Equal(ManufactoryArrivalState.Handoff, play.Story.Line?.id);
        Talk(play);
        Assert.True(arrival.handoff && OpeningPlay.Dist(play.KeeperRoot.position, new Vector3(105.1f, 0, 96)) < .5f);
        // Thirty idle ticks, one second at Dt, after which the arrival scene must still be open.
        for (int i = 0; i < 30; i++) play.Tick(default, Dt);
        Assert.False(play.ArrivalScene.Closed);
        Assert.Equal("Поговорить с Александрой", play.Hint);

        play.Tick(new OpeningInput { talk = true }, Dt);
        Assert.True(play.Story.Line?.id == ManufactoryArrivalState.Meeting && play.Lens.DialogueView);
        // Choice 2 is expected to record reply 1 and also set introduced and map.
        Talk(play, 2);
        Assert.True(arrival.introduced && arrival.map && arrival.reply == 1 && !play.ArrivalScene.Face.gameObject.activeInHierarchy);
        play.Tick(new OpeningInput { map = true }, Dt);
        Assert.True(play.Map);
        play.Tick(new OpeningInput { map = true }, Dt);

        // Holding forward for up to 300 ticks (ten seconds) must carry the hero past z 100 into
        // the manufacture.
        for (int i = 0; i < 300 && !play.IsManufacture; i++) play.Tick(new OpeningInput { move = Vector2.up }, Dt);
        Assert.True(play.IsManufacture && play.Hero.Pos.z > 100);

        play = Continue(null);
        Assert.True(play.IsManufacture && play.Story.Arrival.CanEnter && !play.ArrivalScene.Closed);
        Assert.True(OpeningPlay.Dist(play.Hero.Pos, OpeningDistrictGuide.Door + new Vector3(0, 0, -5.9f)) < .5f);
    }
}
