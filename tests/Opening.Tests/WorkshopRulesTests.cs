/*
 * Unit tests drive each workshop rule object directly, without the engine, calling its methods in
 * the order play would and asserting which calls are refused at each point. Each test walks one
 * object from its first step to completion, so every assertion also depends on the state left by
 * the calls before it.
 */
using Xunit;

// The workshop state machines that the stages 08–1.06 rest on.
public class WorkshopRulesTests
{
    /// <summary>
    /// Each foe takes two contacts. The first four contacts land while the phase stays Battle, a
    /// third contact on foe 0 is refused, and the second contact on foe 3 leaves none, which moves
    /// the phase to Intro. Ending the intro talk advances to Puzzle only once LearnNode has been
    /// presented.
    /// </summary>
    [Fact]
    public void PackingNeedsTwoHitsOnEachFoeThenReparoRoutingAndLever()
    {
        var w = new WorkshopPacking08();
        Assert.False(w.Contact(0));
        Assert.True(w.Enter());
        Assert.False(w.Enter());
        for (int i = 0; i < 4; i++) { Assert.True(w.Contact(i)); Assert.Equal(WorkshopPacking08.Battle, w.phase); }
        for (int i = 0; i < 3; i++) w.Contact(i);
        Assert.False(w.Contact(0));
        Assert.Equal(1, w.Remaining);
        w.Contact(3);
        Assert.Equal(WorkshopPacking08.Intro, w.phase);
        Assert.True(w.CanBegin(WorkshopPacking08.IntroNode));
        w.EndTalk(WorkshopPacking08.IntroEnd);
        Assert.Equal(WorkshopPacking08.Intro, w.phase);
        w.OnPresented(WorkshopPacking08.LearnNode);
        w.EndTalk(WorkshopPacking08.IntroEnd);
        Assert.Equal(WorkshopPacking08.Puzzle, w.phase);
        // Only switches 0 to 2 exist, so index 3 is refused.
        Assert.False(w.Toggle(3));
        w.Toggle(0); w.Toggle(1); w.Toggle(2);
        // The lever stays refused until Repair, and Repair succeeds only once, after which the
        // phase is Ready.
        Assert.False(w.Lever());
        Assert.True(w.Repair());
        Assert.False(w.Repair());
        Assert.Equal(WorkshopPacking08.Ready, w.phase);
        Assert.True(w.Lever());
        // Pulling the lever starts the run, but completion waits for the result talk to end.
        Assert.False(w.Done);
        Assert.True(w.Running);
        w.EndTalk(WorkshopPacking08.ResultEnd);
        Assert.True(w.Done);
    }

    /// <summary>
    /// An answer of 5 to node 933 is rejected and leaves introChoice at -1. Ending talk 934 briefs
    /// only after that node was presented. Foes can't be hit before Reveal, the roll is taken once,
    /// and the lever stays refused while any foe still needs its second contact.
    /// </summary>
    [Fact]
    public void MarkingTeachesRevelioBeforeMimicsRollAndLever()
    {
        var w = new WorkshopMarking08();
        Assert.False(w.Reveal());
        w.OnAnswer(933, 5);
        Assert.Equal(-1, w.introChoice);
        w.OnAnswer(933, 1);
        w.EndTalk(934);
        Assert.False(w.briefed);
        w.OnPresented(934);
        w.EndTalk(934);
        Assert.True(w.HasRevelio && w.briefed && !w.CanBegin(WorkshopMarking08.Intro));
        Assert.False(w.Contact(0));
        Assert.True(w.Reveal());
        Assert.True(w.TakeRoll());
        Assert.False(w.TakeRoll());
        for (int i = 0; i < 3; i++) { w.Contact(i); Assert.False(w.Defeated(i)); Assert.False(w.PullLever()); w.Contact(i); }
        // A foe already beaten with two contacts refuses a further one.
        Assert.False(w.Contact(0));
        Assert.Equal(0, w.Left);
        Assert.True(w.PullLever());
        Assert.True(w.CanBegin(WorkshopMarking08.Result));
        w.EndTalk(952);
        Assert.True(w.Done);
        // After completion the result talk can't begin again.
        Assert.False(w.CanBegin(WorkshopMarking08.Result));
    }

    /// <summary>
    /// The briefing needs an answer at Intro + 2 before Intro + 7 ends. The invoice talk stays
    /// closed until the reveal and all three foes are beaten, boxes go in the order 0, 1, 2, Repair
    /// waits for the forklift briefing, and LoadPallet waits for Repair.
    /// </summary>
    [Fact]
    public void WarehouseGatesEachTalkOnTheStepBeforeIt()
    {
        var w = new WorkshopWarehouse09();
        Assert.True(w.CanBegin(WorkshopWarehouse09.Intro));
        w.EndTalk(WorkshopWarehouse09.Intro + 7);
        Assert.False(w.briefed);
        w.OnAnswer(WorkshopWarehouse09.Intro + 2, 1);
        w.EndTalk(WorkshopWarehouse09.Intro + 7);
        Assert.True(w.briefed);
        Assert.False(w.CanBegin(WorkshopWarehouse09.Invoice));
        Assert.True(w.Reveal());
        for (int i = 0; i < 3; i++) { w.Contact(i); w.Contact(i); }
        Assert.Equal(0, w.Left);
        w.EndTalk(WorkshopWarehouse09.Invoice + 2);
        Assert.True(w.invoice);
        Assert.False(w.TryBox(1));
        for (int i = 0; i < 3; i++) Assert.True(w.TryBox(i));
        Assert.False(w.Repair());
        w.OnPresented(WorkshopWarehouse09.Forklift + 2);
        w.EndTalk(WorkshopWarehouse09.Forklift + 2);
        Assert.True(w.HasLeviosa && w.forkliftBriefed);
        Assert.False(w.LoadPallet());
        Assert.True(w.Repair());
        Assert.True(w.LoadPallet());
        Assert.True(w.PullLever());
        Assert.False(w.PullLever());
        // Ending Finish + 2 does not complete the bay, whether or not it was presented; only
        // ending Finish + 3 sets Done and grants the vault key.
        w.EndTalk(WorkshopWarehouse09.Finish + 2);
        Assert.False(w.Done);
        w.OnPresented(WorkshopWarehouse09.Finish + 2);
        w.EndTalk(WorkshopWarehouse09.Finish + 2);
        Assert.False(w.Done);
        w.EndTalk(WorkshopWarehouse09.Finish + 3);
        Assert.True(w.Done && w.HasVaultKey);
    }

    /// <summary>
    /// StartDrop returns 0 before Enter and while a drop is live; otherwise it returns a nonzero
    /// token that LandDrop must match.
    /// </summary>
    [Fact]
    public void DispatchCountsOnlyTheLiveDropInsideTheImpactRadius()
    {
        var d = new WorkshopDispatch106();
        Assert.Equal(0, d.StartDrop(0));
        Assert.True(d.Enter());
        int token = d.StartDrop(0);
        Assert.NotEqual(0, token);
        Assert.Equal(0, d.StartDrop(1));
        // A wrong token, a landing beyond ImpactRadius or a NaN distance counts no hit. The
        // out-of-radius landing also ends the drop, so its token is refused even at distance 0
        // afterwards.
        Assert.False(d.LandDrop(token + 1, 0f));
        Assert.False(d.LandDrop(token, WorkshopDispatch106.ImpactRadius + .1f));
        Assert.False(d.LandDrop(token, 0f));
        Assert.False(d.LandDrop(d.StartDrop(1), float.NaN));
        // HitsToWin landings at distance 1, each from a fresh drop, switch the phase to Brief.
        for (int i = 0; i < WorkshopDispatch106.HitsToWin; i++) Assert.True(d.LandDrop(d.StartDrop(i % 3), 1f));
        Assert.Equal(Dispatch106Phase.Brief, d.Phase);
        // The lever waits for the brief talk to end; loading must go in the order 0 to 2, and
        // Departed needs all three loads.
        Assert.False(d.PullLever());
        d.EndTalk(WorkshopDispatch106.BriefEnd);
        Assert.True(d.PullLever());
        Assert.False(d.Load(1));
        Assert.False(d.Departed());
        for (int i = 0; i < 3; i++) Assert.True(d.Load(i));
        Assert.True(d.Departed());
        Assert.True(d.CanBegin(WorkshopDispatch106.Result));
        d.EndTalk(WorkshopDispatch106.Result);
        // Completion leaves the battlefield unready until FinishCameo, which succeeds only once.
        Assert.True(d.Completed && !d.BattlefieldReady);
        Assert.True(d.FinishCameo());
        Assert.False(d.FinishCameo());
        Assert.True(d.BattlefieldReady);
    }
}
