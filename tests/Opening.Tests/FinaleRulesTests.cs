/*
 * Drives PresnomortFinaleRules, PresnomortChargeClock and PresnomortYardDuel directly, with no
 * scene. Each rules object is built over a PresnomortFinaleState and is stepped by calls, with the
 * phase, health, balance and checkpoint asserted after each step. A rules object built over an
 * existing state resumes from its checkpoint, and the tests use this to see what a reload
 * restores.
 */
using Xunit;

// The Presnomort finale's rules, its charge clock and the yard duel.
public class FinaleRulesTests
{
    [Fact]
    public void FinaleRunsFromUnlockToCompleteSavingOnlyCheckpoints()
    {
        var save = new PresnomortFinaleState();
        var r = new PresnomortFinaleRules(save);
        // Unlock and Begin refuse while their flag is false and accept once it is true.
        Assert.False(r.Unlock(false));
        Assert.True(r.Unlock(true));
        Assert.False(r.Begin(false));
        Assert.True(r.Begin(true));
        Assert.Equal((int)FinalePhase.Yard, save.checkpoint);
        // Advance fails in the yard until a reply is chosen. Choice 3 is refused and choice 1 is
        // accepted.
        Assert.False(r.Advance());
        Assert.False(r.Choose(3));
        Assert.True(r.Choose(1));
        Assert.True(r.Advance());
        Assert.Equal(FinalePhase.Battle, r.Phase);
        r.HitBoss(200f);
        Assert.Equal(FinalePhase.Beam, r.Phase);
        // Pushing at 1/60 s for at most 200 steps, about 3.3 s, must carry the beam to Aromantum.
        // The cap stops a beam that never finishes from looping forever.
        for (int i = 0; i < 200 && r.Phase == FinalePhase.Beam; i++) r.Push(1f / 60f, true);
        Assert.Equal(FinalePhase.Aromantum, r.Phase);
        Assert.True(r.Advance());
        Assert.Equal((int)FinalePhase.Rise, save.checkpoint);
        Assert.True(r.Advance());
        Assert.Equal(FinalePhase.Stand, r.Phase);
        Assert.True(r.Hurt(500f, false, false));
        // A 500 hit in Stand still leaves 12 health.
        Assert.Equal(12f, r.Health);
        r.StandTick(PresnomortFinaleRules.StandSeconds);
        Assert.Equal(FinalePhase.Charge, r.Phase);
        // Advance returns false once nothing follows, so the loop stops at Complete.
        while (r.Advance()) { }
        Assert.Equal(FinalePhase.Complete, r.Phase);
        Assert.Equal(FinalePhase.Complete, new PresnomortFinaleRules(save).Phase);
    }

    [Fact]
    public void FinaleBattleDefeatRestartsTheBattleAndUnsavedPhasesResumeWaiting()
    {
        var r = new PresnomortFinaleRules(new PresnomortFinaleState { checkpoint = (int)FinalePhase.Battle });
        // With the first flag set, Hurt returns false and takes nothing. With the second flag set,
        // a 10 hit takes only 1.5, giving 100 to 98.5.
        Assert.False(r.Hurt(10f, true, false));
        Assert.True(r.Hurt(10f, false, true));
        Assert.Equal(98.5f, r.Health, 3);
        r.Hurt(200f, false, false);
        Assert.Equal(FinalePhase.Defeat, r.Phase);
        // Advancing from Defeat restarts the battle at the full 100 health.
        Assert.True(r.Advance());
        Assert.Equal(100f, r.Health);
        Assert.Equal(FinalePhase.Battle, r.Phase);
        Assert.False(r.Rings);
        r.HitBoss(100f);
        Assert.True(r.Rings);
        // A state saved at Beam is not resumed there. It starts in Waiting.
        Assert.Equal(FinalePhase.Waiting, new PresnomortFinaleRules(new PresnomortFinaleState { checkpoint = (int)FinalePhase.Beam }).Phase);
    }

    [Fact]
    public void BeamSlipsBackWithoutPressesAndNeverBelowTheFloor()
    {
        var r = new PresnomortFinaleRules(new PresnomortFinaleState { checkpoint = (int)FinalePhase.Battle });
        r.HitBoss(250f);
        // With no presses the balance slips to .46 after 1 s. Ten more seconds bring it only to
        // the .12 floor, and the phase is still Beam.
        r.Push(1f, false);
        Assert.Equal(.46f, r.Balance, 4);
        r.Push(10f, false);
        Assert.Equal(.12f, r.Balance, 4);
        Assert.Equal(FinalePhase.Beam, r.Phase);
    }

    [Fact]
    public void ChargeClockDelaysTheRouteByTheAddedSecondsAtFullPaceAtBothEnds()
    {
        // Early on, route time equals elapsed time (2 gives 2). At 30 it lags by
        // AddedBattleSeconds. The rate is 1 at 0 and at 20 and drops to .43 at 9.6.
        Assert.Equal(2f, PresnomortChargeClock.RouteTime(2f));
        Assert.Equal(30f - PresnomortChargeClock.AddedBattleSeconds, PresnomortChargeClock.RouteTime(30f), 4);
        Assert.Equal(1f, PresnomortChargeClock.RouteRate(0f));
        Assert.Equal(1f, PresnomortChargeClock.RouteRate(20f));
        Assert.Equal(.43f, PresnomortChargeClock.RouteRate(9.6f), 3);
        float h = .01f, t = 7f;
        // A central difference over ±.01 s at t = 7 must match RouteRate to two places, so the
        // rate is the route time's derivative.
        Assert.Equal(PresnomortChargeClock.RouteRate(t), (PresnomortChargeClock.RouteTime(t + h) - PresnomortChargeClock.RouteTime(t - h)) / (2 * h), 2);
    }

    [Fact]
    public void YardDuelVolleyFissureAndParryWindow()
    {
        var d = new PresnomortYardDuel();
        // 2.9 s with the flag off gives no beat. A further .2 s with it on gives the warning, and
        // FissureSeconds more gives the rupture.
        Assert.Equal(YardBeat.None, d.Step(2.9f, false));
        Assert.Equal(YardBeat.FissureWarning, d.Step(.2f, true));
        Assert.Equal(YardBeat.FissureRupture, d.Step(PresnomortYardDuel.FissureSeconds, true));
        Assert.False(d.BetweenPatterns);
        Assert.Equal(YardBeat.VolleyStart, d.Step(1f, true));
        Assert.True(d.PreparingBolt);
        d.ReadShield(true, 10f);
        // With the shield read at 10, a contact at 10.1 reflects but one at 10.3 only blocks, so
        // the reflect window closes between .1 and .3 s. A first argument of 1 blocks even at
        // 10.1.
        Assert.Equal(YardContact.Reflect, d.Incoming(3, 10.1f, true, false));
        Assert.Equal(YardContact.Block, d.Incoming(3, 10.3f, true, false));
        Assert.Equal(YardContact.Block, d.Incoming(1, 10.1f, true, false));
        Assert.Equal(YardContact.Avoid, d.Incoming(3, 10.1f, false, true));
        Assert.Equal(YardContact.Hurt, d.Incoming(0, 10.1f, false, false));
        // FissureDamage gives 16 at .5, and nothing at .9 or when the last flag is set.
        Assert.Equal(16f, PresnomortYardDuel.FissureDamage(1f, .5f, 0f, 4f, false));
        Assert.Equal(0f, PresnomortYardDuel.FissureDamage(1f, .9f, 0f, 4f, false));
        Assert.Equal(0f, PresnomortYardDuel.FissureDamage(1f, .5f, 0f, 4f, true));
    }

    [Fact]
    public void YardDuelBoostsOnlyTheOneSparkStartedInsideTheExposure()
    {
        var d = new PresnomortYardDuel();
        // Only the spark begun at 1.5, after ReturnLanded at 1, is doubled to 20. Its second
        // BossSpark call is back to 10. The sparks begun at 0 and at 5.1 stay at 10.
        d.BeginSpark(0f, 4);
        d.ReleaseSpark(5, 4);
        Assert.Equal(10f, d.BossSpark(10f, 0f, 5));
        d.ReturnLanded(1f);
        d.BeginSpark(1.5f, 4);
        d.ReleaseSpark(5, 4);
        Assert.Equal(20f, d.BossSpark(10f, 1.6f, 5));
        Assert.Equal(10f, d.BossSpark(10f, 1.7f, 5));
        d.ReturnLanded(5f);
        d.BeginSpark(5.1f, 6);
        d.ReleaseSpark(7, 5);
        Assert.Equal(10f, d.BossSpark(10f, 5.2f, 7));
        // ContactDistance is 0 for (3, .5, 1) and 1 for (5, 9, 0), and it is infinity when the
        // first argument is negative.
        Assert.Equal(0f, PresnomortYardDuel.ContactDistance(3f, .5f, 1f));
        Assert.Equal(1f, PresnomortYardDuel.ContactDistance(5f, 9f, 0f), 4);
        Assert.Equal(float.PositiveInfinity, PresnomortYardDuel.ContactDistance(-3f, 4f, 1f));
    }
}
