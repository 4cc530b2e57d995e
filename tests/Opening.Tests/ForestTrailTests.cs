using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

// The forest trail as the player plays it: Continue from the end of the hall, then keyboard and mouse only.
public class ForestTrailTests
{
    [Fact]
    public void FromTheHallSaveHarryWalksTheTrailFightsTheSpidersAndReachesTheManufactory()
    {
        // Seeds/hall-complete.json is the campaign.json that `-opening-proof DIR` leaves in DIR.
        var play = OpeningPlayTests.Continue(OpeningPlayTests.Seed("hall-complete.json"));
        Player.Play("220");
        var encounter = play.GetComponent<OpeningSpiderEncounter>();
        Assert.True(play.Ready && !play.IsInside && encounter && play.Objective == "Идти по лесной тропе к Мануфактуре");
        var spiders = GameObject.Find("ForestFigures").GetComponentsInChildren<Transform>().Where(t => t.name.StartsWith("Тенётник")).ToArray();
        Assert.Equal(6, spiders.Length);
        int bites = 0, health = encounter.Health, frames = 0;

        void Frame(float yaw, float pitch, params KeyCode[] keys)
        {
            // Divides by the yaw and pitch factors so the lens turns by the given angles; pitch is
            // negated.
            InputFeed.Look(yaw / .265f, -pitch / .21f);
            InputFeed.Hold(keys);
            Player.Play("1");
            InputFeed.Release(keys);
            // A bite is any frame in which the encounter's health dropped.
            if (encounter.Health < health) bites++;
            health = encounter.Health;
            // Caps the run at 20000 frames, so a stuck hero fails and reports his position.
            Assert.True(++frames < 20000, "stuck at " + play.Hero.Pos);
        }
        // Fights the nearest living spider (its Spark receivers are on) that has come within reach.
        bool Fight()
        {
            var foe = spiders.Select(s => s.GetComponentInChildren<SphereCollider>()).Where(c => c && c.enabled)
                .OrderBy(c => OpeningPlay.Dist(c.transform.position, play.Hero.Pos)).FirstOrDefault();
            // Spiders farther than 3.5 are ignored and Walk steers instead.
            if (!foe || OpeningPlay.Dist(foe.transform.position, play.Hero.Pos) > 3.5f) return false;
            var look = play.Lens.InputToLook(foe.transform.position);
            // Fires only within 1.5° of the spider and when no cast is under way (CastPhase < 0);
            // otherwise it just turns.
            bool aimed = Mathf.Abs(look.x) < 1.5f && Mathf.Abs(look.y) < 1.5f && play.CastPhase < 0;
            if (aimed) Frame(look.x, look.y, KeyCode.Mouse0); else Frame(look.x, look.y);
            return true;
        }
        // False when three bites put Harry back on the trail at MARK_Forest_21; ends where Hagrim's briefing at the manufactory gate begins.
        bool Walk(Vector3 goal)
        {
            for (var from = play.Hero.Pos; OpeningPlay.Dist(goal, play.Hero.Pos) > .5f && !play.Story.Talking; from = play.Hero.Pos)
            {
                // Turns toward the goal's yaw and levels the pitch to -3 while holding W.
                if (!Fight()) Frame(Mathf.DeltaAngle(play.Lens.Yaw, Mathf.Atan2(goal.x - play.Hero.Pos.x, goal.z - play.Hero.Pos.z) * Mathf.Rad2Deg), -3 - play.Lens.Pitch, KeyCode.W);
                // A move of more than 2 in one frame is the respawn after three bites.
                if (OpeningPlay.Dist(from, play.Hero.Pos) > 2) return false;
            }
            return true;
        }

        for (int i = 0; i < play.Forest.Length; i++)
            if (!Walk(play.Forest[i].position)) i = 21;
        Walk(new Vector3(38.8f, 14, 89.2f));
        Player.Play("240");
        Assert.True(bites > 0, "no spider bit Harry");
        // A spider counts as killed once all its renderers are off.
        Assert.All(spiders, s => Assert.True(s.GetComponentsInChildren<MeshRenderer>().All(r => !r.enabled), s.name + " was not killed"));
        Assert.Equal(ManufactoryArrivalState.Briefing, play.Story.Line?.id); // Hagrim at the manufactory gate
    }
}
