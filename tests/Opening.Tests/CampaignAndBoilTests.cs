/*
 * Checks OpeningCampaignProgress.Next as a function of four numbers with tuple results, and
 * FacultyBoilFX07's steam output and fire visibility after a booted engine loop and a camera
 * placed near its two burners.
 */
using UnityEngine;
using Xunit;

// The campaign server's next action and the brew bay's burners.
public class CampaignAndBoilTests
{
    [Fact]
    public void CampaignSendsOneStepAtATimeThenMissingTinsThenTheLastStage()
    {
        Assert.Equal(("checkpoint", 2, 0), OpeningCampaignProgress.Next(3, 0, 1, 0));
        Assert.Equal(("checkpoint", 9, 0), OpeningCampaignProgress.Next(10, 15, 8, 15));
        // Wanted mask 0b0101 against held 0b0001 leaves bit 2 missing, so a jar with 2 as its
        // third value is sent; at 10,1,9,0 the missing bit 0 comes before the step to stage 10.
        Assert.Equal(("jar", 0, 2), OpeningCampaignProgress.Next(3, 0b0101, 3, 0b0001));
        Assert.Equal(("jar", 0, 0), OpeningCampaignProgress.Next(10, 1, 9, 0));
        Assert.Equal(("checkpoint", 10, 0), OpeningCampaignProgress.Next(10, 15, 9, 15));
        // Once stage and mask both match, Next returns the default tuple.
        Assert.Equal(default, OpeningCampaignProgress.Next(10, 15, 10, 15));
        Assert.Equal(default, OpeningCampaignProgress.Next(9, 0, 9, 0));
        var p = OpeningCampaignProgress.FromMask(0x1F);
        Assert.Equal(4, p.Count);
        Assert.False(p.Collect(2));
        Assert.False(p.Collect(4));
        Assert.Equal(6, p.Advance(true, true, true, true, true, true, false, false, 0).Stage);
        Assert.Equal(9, p.Advance(true, true, true, true, true, true, true, true, 12).Stage);
    }

    [Fact]
    public void BurnersLightTheirFireAndSteamRisesToTheBrewsHeat()
    {
        EngineLoop.Boot("BelnoraOpening");
        Transform root = new GameObject("Цех").transform;
        Transform[] fire = new Transform[2], steam = new Transform[2];
        var boil = new FacultyBoilFX07(root, root, new Material(Shader.Find("Standard")), fire, steam);
        Assert.All(fire, Assert.NotNull);
        Assert.All(steam, Assert.NotNull);
        boil.SetState(1, false, true);
        Assert.Equal((.56f, 0f), (boil.SteamOutput(0), boil.SteamOutput(1)));
        var camera = new GameObject("Камера").AddComponent<Camera>();
        // The camera sits one unit above and six behind the midpoint of the two fires; at state 1
        // only fire 0 counts as visible.
        camera.transform.position = (fire[0].position + fire[1].position) / 2 + new Vector3(0, 1, -6);
        Assert.True(boil.FireVisible(0, camera));
        Assert.False(boil.FireVisible(1, camera));
        boil.SetState(3, true, false);
        boil.Tick(.5f);
        // After state 3 and half a second of Tick, output 0 reaches about .96 and output 1 about
        // .4, and fire 1 becomes visible.
        Assert.Equal(.96f, boil.SteamOutput(0), 3);
        Assert.Equal(.4f, boil.SteamOutput(1), 3);
        Assert.True(boil.FireVisible(1, camera));
        boil.SetState(0, false, true);
        Assert.Equal(0f, boil.SteamOutput(0));
        Assert.False(boil.FireVisible(0, camera));
    }
}
